"""Runs a CleaningRequest (called by XLRater.ML CleaningExecutor) and answers with a CleaningResult.

stdin : {"version", "operation", "dataset_id", "columns": [...], "rows": [[...], ...],
         "actions": [{"column", "action", "strategy", "params"}], "options": {"mode": "Preview"|"Apply"}}
stdout: {"status": "ok", "preview": {...}} / {"status": "ok", "cleaned_data": {...}, "metrics": {...}}
        / {"status": "error", "error", "traceback"}
Strategy names are those of XLRaterContracts CleaningStrategy.
"""
import os
import sys

import pandas as pd

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
from imputer import PYTHON_STRATEGIES, apply_python_strategy, clean, main  # noqa: E402


def replace_with(s, how):
    if how == "Mean":
        return s.fillna(s.mean())
    if how == "Median":
        return s.fillna(s.median())
    if how == "Mode":
        return s.fillna(s.mode().iloc[0]) if s.notna().any() else s
    if how == "ForwardFill":
        return s.ffill()
    if how == "BackwardFill":
        return s.bfill()
    raise ValueError("Unknown replacement: %s" % how)


def iqr_bounds(s):
    q1, q3 = s.quantile(0.25), s.quantile(0.75)
    return q1 - 1.5 * (q3 - q1), q3 + 1.5 * (q3 - q1)


def zscore_bounds(s):
    return s.mean() - 3 * s.std(), s.mean() + 3 * s.std()


def apply_action(df, col, action):
    strategy = action.get("strategy") or action.get("action")
    params = action.get("params") or {}
    s = df[col]
    if strategy in PYTHON_STRATEGIES:
        return apply_python_strategy(df, col, strategy, params.get("value"))
    if strategy in ("Mean", "Median", "Mode", "ForwardFill", "BackwardFill"):
        return replace_with(s, strategy)
    if strategy == "LinearInterpolation":
        return s.interpolate(limit_direction="both")
    if strategy == "Constant":
        return s.where(s.notna(), params.get("value", ""))
    if strategy == "TextClean":
        t = s.dropna().astype(str).str.replace(r"\s+", " ", regex=True).str.strip()
        return s.where(s.isna(), t.str[:1].str.upper() + t.str[1:].str.lower())
    if strategy == "LabelEncoding":
        codes = {v: i for i, v in enumerate(sorted(s.dropna().astype(str).unique()))}
        return s.map(lambda v: None if pd.isna(v) else codes[str(v)])
    if strategy == "BinaryEncoding":
        top = s.dropna().astype(str).value_counts().index[:2].tolist()
        if len(top) < 2:
            return s
        return s.map(lambda v: 1 if str(v) == top[0] else 0 if str(v) == top[1] else None)
    if strategy.startswith("Iqr") or strategy.startswith("ZScore") or strategy == "Winsorize":
        if strategy == "Winsorize":
            return s.clip(s.quantile(0.05), s.quantile(0.95))
        lo, hi = iqr_bounds(s) if strategy.startswith("Iqr") else zscore_bounds(s)
        if strategy.endswith("Clip"):
            return s.clip(lo, hi)
        outlier = (s < lo) | (s > hi)
        if strategy == "IqrRemove":
            df.drop(index=s[outlier].index, inplace=True)
            return df[col]
        return replace_with(s.mask(outlier), strategy.replace("IqrReplace", "").replace("ZScoreReplace", ""))
    raise ValueError("Unsupported strategy: %s" % strategy)


def run(request):
    columns = request.get("columns") or []
    rows = request.get("rows") or []
    if not rows:
        return {"status": "error", "error": "No data rows supplied."}
    mode = str((request.get("options") or {}).get("mode", "Preview")).lower()
    steps = [(a["column"], a) for a in request.get("actions") or []]
    return clean(columns, rows, steps, mode, apply_action)


if __name__ == "__main__":
    main(run)
