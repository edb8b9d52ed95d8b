using System;
using System.Data;
using System.IO;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace XLRaterUI
{
	/// <summary>
	/// Extension methods that copy a DataTable into a CSV file or an Excel range.
	/// </summary>
	public static class DataTableExtension
	{
		/// <summary>
		/// Writes the data table to a CSV file
		/// </summary>
		/// <param name="dataTable">passing datatable</param>
		/// <param name="filePath">passing file path with file name </param>
		public static void ToCsv(this DataTable dataTable, string filePath)
		{
			// Passing false overwrites any existing file at filePath.
			StreamWriter fileWriter = new StreamWriter(filePath, false);
			for (int i = 0; i < dataTable.Columns.Count; i++)
			{
				fileWriter.Write(dataTable.Columns[i]);
				if (i < dataTable.Columns.Count - 1)
				{
					fileWriter.Write(",");
				}
			}
			fileWriter.Write(fileWriter.NewLine);
			foreach (DataRow dr in dataTable.Rows)
			{
				for (int i = 0; i < dataTable.Columns.Count; i++)
				{
					// A DBNull cell writes nothing, so it becomes an empty field between commas
					// rather than a quoted "".
					if (!Convert.IsDBNull(dr[i]))
					{
						// Embedded quotes are doubled before the value is wrapped, so say "hi" is
						// written as "say ""hi""".
						string value = dr[i].ToString().Replace("\"", "\"\"");
						value = "\"" + value + "\"";
						fileWriter.Write(value);
					}
					if (i < dataTable.Columns.Count - 1)
					{
						fileWriter.Write(",");
					}
				}
				fileWriter.Write(fileWriter.NewLine);
			}
			fileWriter.Close();
		}

		/// <summary>Writes the column names across, starting at the range's first cell.</summary>
		public static void GetHeadersFromDataTable(this DataTable dataTable, Range range)
		{
			var headers = new object[1, dataTable.Columns.Count];
			for (int c = 0; c < dataTable.Columns.Count; c++)
			{
				headers[0, c] = dataTable.Columns[c].ColumnName;
			}
			WriteValues(range, headers);
		}

		/// <summary>Writes the rows (without headers) from the range's first cell down and across.</summary>
		public static void DataTableToExcel(this DataTable dataTable, Range range)
		{
			var values = new object[dataTable.Rows.Count, dataTable.Columns.Count];
			for (int r = 0; r < dataTable.Rows.Count; r++)
			{
				for (int c = 0; c < dataTable.Columns.Count; c++)
				{
					values[r, c] = ToExcelValue(dataTable.Rows[r][c]);
				}
			}
			WriteValues(range, values);
		}

		/// <summary>Writes the rows as columns: each DataTable column becomes one Excel row.</summary>
		public static void TransposedDataTableToExcel(this DataTable dataTable, Range range)
		{
			// The dimensions are swapped, so 3 rows by 5 columns produce a 5 by 3 block.
			var values = new object[dataTable.Columns.Count, dataTable.Rows.Count];
			for (int r = 0; r < dataTable.Rows.Count; r++)
			{
				for (int c = 0; c < dataTable.Columns.Count; c++)
				{
					values[c, r] = ToExcelValue(dataTable.Rows[r][c]);
				}
			}
			WriteValues(range, values);
		}

		private static void WriteValues(Range range, object[,] values)
		{
			// An empty table writes nothing, because Resize needs at least one row and one column.
			if (values.GetLength(0) == 0 || values.GetLength(1) == 0)
			{
				return;
			}
			Range firstCell = range.Cells[1, 1];
			// The whole array goes out in a single Value2 assignment, sized to the array. A 3 by 4
			// array starting at A1 fills A1:D3.
			firstCell.Resize[values.GetLength(0), values.GetLength(1)].Value2 = values;
		}

		private static object ToExcelValue(object value)
		{
			// DBNull becomes null so the cell is left empty.
			return value == DBNull.Value ? null : value;
		}
	}
}
