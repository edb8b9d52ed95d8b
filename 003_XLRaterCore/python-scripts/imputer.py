"""AI imputation and ML outlier handling for the Data Cleaner (called by PythonCleaningService).

stdin : {"mode": "preview"|"apply", "profile": {...},
         "imputations": [{"column", "strategy", "replacement_value"}], "rows": [{column: value}, ...]}
stdout: a CleaningResult: {"status", "preview": {...}} or {"status", "cleaned_data": {...}, "metrics": {...}},
        or {"status": "error", "error", "traceback"}.
"""
import json
import math
import sys
import traceback
import warnings

import numpy as np
import pandas as pd

warnings.filterwarnings("ignore")


def to_frame(columns, rows):
    """Rows (lists) -> DataFrame; columns whose non-blank values are all numbers become floats."""
    df = pd.DataFrame(rows, columns=columns, dtype=object)
    df = df.replace({"": None})
    for c in df.columns:
        num = pd.to_numeric(df[c], errors="coerce")
        if num.notna().sum() > 0 and num.notna().sum() == df[c].notna().sum():
            df[c] = num
    return df


def numeric_columns(df):
    return [c for c in df.columns if pd.api.types.is_numeric_dtype(df[c]) and df[c].notna().any()]


def impute_model(df, col, strategy):
    """Fill the missing values of one numeric column with a scikit-learn imputer over all numeric columns."""
    from sklearn.experimental import enable_iterative_imputer  # noqa: F401
    from sklearn.impute import IterativeImputer, KNNImputer
    from sklearn.linear_model import LinearRegression
    from sklearn.ensemble import RandomForestRegressor

    feats = numeric_columns(df)
    known = int(df[col].notna().sum())
    if strategy == "KnnImputation":
        imp = KNNImputer(n_neighbors=max(1, min(5, known)))
    elif strategy == "RegressionImputation":
        imp = IterativeImputer(estimator=LinearRegression(), max_iter=10, random_state=0)
    elif strategy == "MiceImputation":
        imp = IterativeImputer(sample_posterior=True, max_iter=10, random_state=0)
    elif strategy == "RandomForestImputation":
        imp = IterativeImputer(estimator=RandomForestRegressor(n_estimators=50, random_state=0),
                               max_iter=10, random_state=0)
    else:  # IterativeImputation
        imp = IterativeImputer(max_iter=10, random_state=0)
    filled = imp.fit_transform(df[feats].to_numpy(dtype=float))
    out = df[col].copy()
    missing = out.isna()
    out[missing] = filled[missing.to_numpy(), feats.index(col)]
    return out


def outlier_mask(series, strategy):
    """True where Isolation Forest / Local Outlier Factor marks the value an outlier."""
    from sklearn.ensemble import IsolationForest
    from sklearn.neighbors import LocalOutlierFactor

    present = series.dropna()
    mask = pd.Series(False, index=series.index)
    if len(present) < 3:
        return mask
    x = present.to_numpy(dtype=float).reshape(-1, 1)
    if strategy.startswith("IsolationForest"):
        labels = IsolationForest(contamination="auto", random_state=0).fit_predict(x)
    else:
        labels = LocalOutlierFactor(n_neighbors=min(20, max(2, len(present) // 2))).fit_predict(x)
    mask[present.index] = labels == -1
    return mask


def replace_outliers(series, strategy):
    mask = outlier_mask(series, strategy)
    inliers = series[~mask].dropna()
    out = series.copy()
    if not mask.any() or inliers.empty:
        return out
    if strategy.endswith("Clip"):
        out[mask] = series[mask].clip(inliers.min(), inliers.max())
    elif strategy.endswith("Mean"):
        out[mask] = inliers.mean()
    elif strategy.endswith("Median"):
        out[mask] = inliers.median()
    else:  # Mode
        out[mask] = inliers.mode().iloc[0]
    return out


PYTHON_STRATEGIES = {
    "KnnImputation", "RegressionImputation", "MiceImputation", "RandomForestImputation", "IterativeImputation",
    "IsolationForestReplaceMean", "IsolationForestReplaceMedian", "IsolationForestReplaceMode",
    "IsolationForestClip", "LofReplaceMean", "LofReplaceMedian", "LofReplaceMode", "LofClip",
}


def apply_python_strategy(df, col, strategy, replacement=None):
    """Returns the cleaned column for one of the Python strategies."""
    if strategy.startswith("IsolationForest") or strategy.startswith("Lof"):
        return replace_outliers(df[col], strategy)
    if col in numeric_columns(df):
        return impute_model(df, col, strategy)
    # a text column: no model applies; fill with the given value, else the most frequent one
    fill = replacement if replacement not in (None, "") else (df[col].mode().iloc[0] if df[col].notna().any() else None)
    return df[col].where(df[col].notna(), fill)


def plain(v):
    if v is None:
        return None
    if isinstance(v, (np.integer,)):
        return int(v)
    if isinstance(v, (np.floating, float)):
        return None if math.isnan(v) or math.isinf(v) else float(v)
    if isinstance(v, np.bool_):
        return bool(v)
    return v


def same(a, b):
    try:
        return float(a) == float(b)
    except (TypeError, ValueError):
        pass
    return ("" if a is None else str(a)) == ("" if b is None else str(b))


def missing_pct(rows):
    cells = [v for r in rows for v in r]
    if not cells:
        return 0.0
    return 100.0 * sum(1 for v in cells if v is None or str(v).strip() == "") / len(cells)


def build_result(columns, before, after, changed_cols, mode):
    """Preview (cell differences) or applied data, as a CleaningResult."""
    if mode == "preview":
        samples, cols = [], []
        for i, (b, a) in enumerate(zip(before, after)):
            changes = {}
            for c in changed_cols:
                j = columns.index(c)
                if not same(b[j], a[j]):
                    changes[c] = {"before": b[j], "after": a[j]}
                    if c not in cols:
                        cols.append(c)
            if changes:
                samples.append({"Row": i + 2, "Changes": changes})
        return {"status": "ok",
                "preview": {"rows_changed": len(samples), "columns_changed": cols, "samples": samples}}
    return {"status": "ok",
            "cleaned_data": {"columns": columns, "rows": after},
            "metrics": {"missing_before": missing_pct(before), "missing_after": missing_pct(after)}}


def clean(columns, rows, steps, mode, apply_step):
    """Runs apply_step(df, column, step) -> new column for each step; only touched columns are rewritten."""
    df = to_frame(columns, rows)
    touched = []
    for col, step in steps:
        if col not in df.columns:
            raise ValueError("Unknown column: %s" % col)
        df[col] = apply_step(df, col, step)
        if col not in touched:
            touched.append(col)
    after = [list(rows[i]) for i in df.index]  # rows an outlier strategy removed are gone
    for col in touched:
        j = columns.index(col)
        for i, v in enumerate(df[col].tolist()):
            after[i][j] = plain(v)
    return build_result(columns, rows, after, touched, mode)


def run(request):
    rows_in = request.get("rows") or []
    if not rows_in:
        return {"status": "error", "error": "No data rows supplied."}
    columns = list(rows_in[0].keys())
    rows = [[r.get(c) for c in columns] for r in rows_in]
    steps = []
    for imp in request.get("imputations") or []:
        if imp["strategy"] not in PYTHON_STRATEGIES:
            return {"status": "error", "error": "Not a Python strategy: %s" % imp["strategy"]}
        steps.append((imp["column"], imp))
    return clean(columns, rows, steps, str(request.get("mode", "preview")).lower(),
                 lambda df, col, imp: apply_python_strategy(df, col, imp["strategy"], imp.get("replacement_value")))


def main(run_fn):
    try:
        request = json.loads(sys.stdin.buffer.read().decode("utf-8") or "{}")
        result = run_fn(request)
    except Exception as ex:  # reported to the caller as a CleaningResult
        result = {"status": "error", "error": str(ex), "traceback": traceback.format_exc()}
    sys.stdout.buffer.write(json.dumps(result, default=plain).encode("utf-8"))


if __name__ == "__main__":
    main(run)
