using System;
using System.Data;
using System.IO;

namespace XLRaterUI
{
	public static class DataTableExtension
	{
		/// <summary>
		/// Writes the data table to a CSV file
		/// </summary>
		/// <param name="dataTable">passing datatable</param>
		/// <param name="filePath">passing file path with file name </param>
		public static void ToCsv(this DataTable dataTable, string filePath)
		{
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
					if (!Convert.IsDBNull(dr[i]))
					{
						string value = dr[i].ToString();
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
	}
}
