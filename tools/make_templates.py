#!/usr/bin/python3
"""Makes the workbooks that 001_XLRater embeds (ExcelTemplate/InsertConfigTemplate.cs opens them):
xlRaterTemplate.xlsx (config sheets and the data sheet template, with the header rows their config readers
expect), chartTemplate.xlsx (sheet "config" listing the chart sheets) and RunTask.xlsm (the workbook a
scheduled task opens; its VBA project cannot be made here, see README).
Run: /usr/bin/python3 tools/make_templates.py   (Debian's python3-openpyxl)"""
import io, os, zipfile
from openpyxl import Workbook
from openpyxl.chart import BarChart, LineChart, PieChart, Reference
from openpyxl.styles import Font

OUT = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "001_XLRater", "src", "ExcelTemplate")
ORANGE = "FFA500"

# sheet -> (row of the header, headers from column A); the named range of each sheet is its first header cell
CONFIG_SHEETS = {
    "XL_Input": (2, ["File Path", "Sheet Name[Header]", "Range", "Columns", "Conditions", "Unique Key",
                     "Output Sheet", "Message"]),
    "XL_DatabaseImport": (2, ["Database", "Data Source", "Query", "Output Sheet", "Message"]),
    "XL_Process": (1, ["Data Sheet", "Query", "Refresh Method[Rows/Columns]", "Clear Method", "Message"]),
    "XL_Export": (2, ["Create File (Y/N)", "Output File", "Output Sheet", "Output Range", "Source Sheet",
                      "Source Range", "Message"]),
    "XL_PPT": (2, ["PowerPoint File", "Slide Number", "Left (in)", "Top (in)", "Height (in)", "Width (in)",
                   "Excel File", "Sheet Name", "Range / Chart Name", "Chart (Yes)[B]", "Message"]),
    "XL_Mail": (2, ["To", "Cc", "Bcc", "Subject", "Body", "Range Names", "Attachments", "Send Mail", "Message"]),
    "XL_SharePoint": (2, ["File Path", "Site URL", "Library Path", "Message"]),
    "XL_SFTP": (2, ["Local File", "Server Folder", "Host", "Port", "User Name", "Private Key File", "Message"]),
}


def header(ws, row, names):
    for col, name in enumerate(names, start=1):
        cell = ws.cell(row=row, column=col, value=name)
        cell.font = Font(bold=True)


def config_template():
    wb = Workbook()
    wb.remove(wb.active)
    for name, (row, names) in CONFIG_SHEETS.items():
        ws = wb.create_sheet(name)
        ws.sheet_properties.tabColor = ORANGE
        if row == 2:
            ws["A1"] = name
            ws["A1"].font = Font(bold=True)
        header(ws, row, names)
    # the "import all rows" flags read by the import readers (bImportFlag = XL_Input!H1, bImportDbFlag = XL_DatabaseImport!E1)
    wb["XL_Input"]["G1"] = "Import all rows"
    wb["XL_Input"]["H1"] = False
    wb["XL_DatabaseImport"]["D1"] = "Import all rows"
    wb["XL_DatabaseImport"]["E1"] = False
    # data sheet: formulas in row 1 (rFormulaN = B1:AZ1), filter/sort in rows 2-4 (rFilterSortN = A2),
    # the data's header row at row 5 (rDataSheetN = A5) with the query's rows below it
    ws = wb.create_sheet("Template")
    ws.sheet_properties.tabColor = ORANGE
    for cell, text in (("A1", "Formula"), ("A2", "Filter/Sort"), ("A3", "Filter Value"), ("A4", "Columns")):
        ws[cell] = text
        ws[cell].font = Font(bold=True)
    wb.save(os.path.join(OUT, "xlRaterTemplate.xlsx"))


def chart_template():
    wb = Workbook()
    config = wb.active
    config.title = "config"
    header(config, 1, ["Sheet Name", "Chart Name", "Range Address"])
    data = [("Month", "Sales"), ("Jan", 120), ("Feb", 150), ("Mar", 90), ("Apr", 180), ("May", 160)]
    for row, (sheet, chart) in enumerate((("Column", BarChart()), ("Line", LineChart()), ("Pie", PieChart())), start=2):
        ws = wb.create_sheet(sheet)
        for r in data:
            ws.append(r)
        chart.title = sheet
        chart.add_data(Reference(ws, min_col=2, min_row=1, max_row=len(data)), titles_from_data=True)
        chart.set_categories(Reference(ws, min_col=1, min_row=2, max_row=len(data)))
        ws.add_chart(chart, "D2")
        config.append([sheet, "Chart 1", f"A1:B{len(data)}"])
    wb.save(os.path.join(OUT, "chartTemplate.xlsx"))


def run_task_workbook():
    wb = Workbook()
    ws = wb.active
    ws.title = "RunTask"
    ws["A1"] = "XLRater scheduled task runner"
    ws["A2"] = "Macro RunTask(sXLRaterFile, sTask) runs the task sTask of the XLRater workbook sXLRaterFile."
    buffer = io.BytesIO()
    wb.save(buffer)
    # same parts, typed as a macro-enabled workbook
    with zipfile.ZipFile(buffer) as src, zipfile.ZipFile(os.path.join(OUT, "RunTask.xlsm"), "w", zipfile.ZIP_DEFLATED) as dst:
        for item in src.infolist():
            data = src.read(item.filename)
            if item.filename == "[Content_Types].xml":
                data = data.replace(b"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml",
                                    b"application/vnd.ms-excel.sheet.macroEnabled.main+xml")
            dst.writestr(item, data)


if __name__ == "__main__":
    config_template()
    chart_template()
    run_task_workbook()
