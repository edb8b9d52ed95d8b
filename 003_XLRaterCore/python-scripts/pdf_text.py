"""The text of a PDF (called by PythonPdfTextExtractor for the PDF sources of the Advanced SQL workspace).

stdin : {"pdf_path"}
stdout: the PDF's text as pdfminer lays it out, page after page.
"""
import json
import sys

from pdfminer.high_level import extract_text

req = json.loads(sys.stdin.buffer.read().decode("utf-8"))
sys.stdout.buffer.write(extract_text(req["pdf_path"]).encode("utf-8"))
