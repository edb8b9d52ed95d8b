"""Turns a CSV file, or the table in a PDF, into a Parquet file (called by PythonIngestionPreprocessor).

stdin : {"input_path", "output_path", "operation": "csv_to_parquet" | "pdf_table_to_parquet"}
stdout: {"status": "ok", "output_path", "rows"}; on failure a message on stderr and exit code 1.
Parquet is written by DuckDB: the native libduckdb that ships beside the program (loaded with ctypes).
"""
import csv
import ctypes
import ctypes.util
import json
import os
import sys
import tempfile
from collections import Counter


class DuckDb:
    """The few calls of DuckDB's C API this script needs."""

    class Result(ctypes.Structure):
        _fields_ = [("column_count", ctypes.c_uint64), ("row_count", ctypes.c_uint64),
                    ("rows_changed", ctypes.c_uint64), ("columns", ctypes.c_void_p),
                    ("error_message", ctypes.c_char_p), ("internal_data", ctypes.c_void_p)]

    def __init__(self):
        self.lib = ctypes.CDLL(self.find_library())
        self.lib.duckdb_result_error.restype = ctypes.c_char_p
        self.lib.duckdb_value_int64.restype = ctypes.c_int64
        self.lib.duckdb_value_int64.argtypes = [ctypes.POINTER(self.Result), ctypes.c_uint64, ctypes.c_uint64]
        self.db, self.con = ctypes.c_void_p(), ctypes.c_void_p()
        if self.lib.duckdb_open(None, ctypes.byref(self.db)) != 0 or \
                self.lib.duckdb_connect(self.db, ctypes.byref(self.con)) != 0:
            raise RuntimeError("DuckDB could not be opened.")

    @staticmethod
    def find_library():
        d = os.path.dirname(os.path.abspath(__file__))
        while True:  # the program folder that holds python-scripts/, or one above it
            for name in ("libduckdb.so", "libduckdb.dylib", "duckdb.dll"):
                if os.path.isfile(os.path.join(d, name)):
                    return os.path.join(d, name)
            if os.path.dirname(d) == d:
                break
            d = os.path.dirname(d)
        found = ctypes.util.find_library("duckdb")
        if not found:
            raise RuntimeError("libduckdb not found beside the program.")
        return found

    def scalar(self, sql):
        res = self.Result()
        try:
            if self.lib.duckdb_query(self.con, sql.encode("utf-8"), ctypes.byref(res)) != 0:
                raise RuntimeError((self.lib.duckdb_result_error(ctypes.byref(res)) or b"query failed").decode())
            return self.lib.duckdb_value_int64(ctypes.byref(res), 0, 0)
        finally:
            self.lib.duckdb_destroy_result(ctypes.byref(res))


def lit(path):
    return "'" + path.replace("'", "''") + "'"


def csv_to_parquet(duck, src, dest):
    return duck.scalar("COPY (SELECT * FROM read_csv_auto(%s, header=true)) TO %s (FORMAT PARQUET)"
                       % (lit(src), lit(dest)))


def pdf_rows(path):
    """Lines of text as cells: characters on one baseline, split where the gap is wider than two spaces."""
    from pdfminer.high_level import extract_pages
    from pdfminer.layout import LTChar

    def chars(obj):
        if isinstance(obj, LTChar):
            yield obj
        elif hasattr(obj, "__iter__"):
            for child in obj:
                yield from chars(child)

    rows = []
    for page in extract_pages(path):
        lines = {}
        for ch in chars(page):
            lines.setdefault(round(ch.y0), []).append(ch)
        for y in sorted(lines, reverse=True):
            cells, text, last = [], "", None
            for ch in sorted(lines[y], key=lambda c: c.x0):
                if last is not None and ch.x0 - last.x1 > 2 * max(ch.width, 1.0) and text.strip():
                    cells.append(text.strip())
                    text = ""
                elif last is not None and ch.x0 - last.x1 > 0.25 * max(ch.width, 1.0):
                    text += " "
                text += ch.get_text()
                last = ch
            if text.strip():
                cells.append(text.strip())
            rows.append(cells)
    return rows


def pdf_table_to_parquet(duck, src, dest):
    """The table is the run of lines with the most common number (>= 2) of cells; its first line is the header."""
    rows = pdf_rows(src)
    widths = Counter(len(r) for r in rows if len(r) >= 2)
    if not widths:
        raise RuntimeError("No table found in %s" % src)
    width = widths.most_common(1)[0][0]
    table = [r for r in rows if len(r) == width]
    header, body = table[0], [r for r in table[1:] if r != table[0]]
    fd, tmp = tempfile.mkstemp(suffix=".csv")
    try:
        with os.fdopen(fd, "w", newline="", encoding="utf-8") as f:
            csv.writer(f).writerows([header] + body)
        return csv_to_parquet(duck, tmp, dest)
    finally:
        os.remove(tmp)


def main():
    req = json.loads(sys.stdin.buffer.read().decode("utf-8"))
    ops = {"csv_to_parquet": csv_to_parquet, "pdf_table_to_parquet": pdf_table_to_parquet}
    op = ops.get(req.get("operation"))
    if op is None:
        raise ValueError("Unknown operation: %s" % req.get("operation"))
    os.makedirs(os.path.dirname(os.path.abspath(req["output_path"])), exist_ok=True)
    rows = op(DuckDb(), req["input_path"], req["output_path"])
    print(json.dumps({"status": "ok", "output_path": req["output_path"], "rows": rows}))


if __name__ == "__main__":
    try:
        main()
    except Exception as ex:
        sys.stderr.write("ingest_preprocessor: %s\n" % ex)
        sys.exit(1)
