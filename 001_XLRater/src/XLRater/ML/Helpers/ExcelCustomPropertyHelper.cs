using Excel = Microsoft.Office.Interop.Excel;

namespace XLRater.ML.Helpers
{
    /// <summary>
    /// Stores and retrieves string values inside the Excel workbook
    /// as worksheet-level custom properties, so the values
    /// travel with the file.
    /// </summary>
    public static class ExcelCustomPropertyHelper
    {
        public static void Set(Excel.Worksheet sheet, string key, string value)
        {
            // Update an existing property with the same name if present
            foreach (Excel.CustomProperty prop in sheet.CustomProperties)
            {
                // Names are compared case-sensitively, and only the first match is updated. A key
                // with no match is added as a new property.
                if (prop.Name == key)
                {
                    prop.Value = value;
                    return;
                }
            }
            sheet.CustomProperties.Add(key, value);
        }

        public static string Get(Excel.Worksheet sheet, string key)
        {
            foreach (Excel.CustomProperty prop in sheet.CustomProperties)
                if (prop.Name == key) return prop.Value?.ToString();
            return null;
        }
    }
}
