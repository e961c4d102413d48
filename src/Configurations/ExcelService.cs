using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Reflection;
namespace CustomSharedLib.Configurations
{


    public static class ExcelService
    {

        /// <summary>
        /// Rewrites the whole file. It creates the file if it is missing and reuses or creates the
        /// named sheet, adding the records below the rows it already holds.
        /// </summary>
        public static async Task ExportDataToExcelAsync<TResponse>(string filePath, string sheetName, List<TResponse> lstRecords, CancellationToken stoppingToken) where TResponse : class
        {

            bool fileExists = File.Exists(filePath);

            await Task.FromResult(true); // This line is a placeholder for async operation

            IWorkbook workbook;


            if (fileExists)
            {
                // The read stream is closed before the same path is reopened with FileMode.Create
                // below.
                using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    workbook = new XSSFWorkbook(file);
                }
            }
            else
            {
                workbook = new XSSFWorkbook();
            }

            var sheet = workbook.GetSheet(sheetName);
            if (sheet == null)
            {
                sheet = workbook.CreateSheet(sheetName);
            }


            // Header and data cells index the same array, so columns stay aligned in reflection
            // order.
            PropertyInfo[] properties = typeof(TResponse).GetProperties(BindingFlags.Public | BindingFlags.Instance);

            int newRowIndex = sheet.LastRowNum + 1;

            // The header goes in row 0 for a new file, or for a sheet that has no rows yet.
            if (sheet.PhysicalNumberOfRows == 0 || !fileExists)
            {
                var headerRow = sheet.CreateRow(0);
                for (int j = 0; j < properties.Length; j++)
                {
                    headerRow.CreateCell(j).SetCellValue(properties[j].Name);
                }
                newRowIndex = 1;
            }

            // Data rows go below the sheet's last row, or directly under a new header row.
            WriteDataToSheet(sheet, lstRecords, properties, newRowIndex);
            newRowIndex += lstRecords.Count;

            // Sizing runs after the data is written so widths fit the written values.
            for (int i = 0; i < properties.Length; i++)
            {
                sheet.AutoSizeColumn(i);
            }

            // FileMode.Create truncates the file, and FileShare.None blocks other access while
            // writing.
            using (var file = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                workbook.Write(file, false);
            }
        }



        /// <summary>
        /// Writes one row per record. DateTime, double, int and bool become typed cells, other
        /// values become ToString text, and null becomes an empty string.
        /// </summary>
        private static void WriteDataToSheet<T>(ISheet sheet, List<T> data, PropertyInfo[] properties, int startRow)
        {
            for (int i = 0; i < data.Count; i++)
            {
                var row = sheet.CreateRow(startRow + i);
                for (int j = 0; j < properties.Length; j++)
                {
                    var value = properties[j].GetValue(data[i]);
                    var cell = row.CreateCell(j);
                    if (value is DateTime)
                    {
                        var dateTimeValue = (DateTime)value;
                        cell.SetCellValue(dateTimeValue);
                    }
                    else if (value is double)
                    {
                        var doubleValue = (double)value;
                        cell.SetCellValue(doubleValue);
                    }
                    else if (value is int)
                    {
                        var intValue = (int)value;
                        cell.SetCellValue(intValue);
                    }
                    else if (value is bool)
                    {
                        var boolValue = (bool)value;
                        cell.SetCellValue(boolValue);
                    }
                    else
                    {
                        cell.SetCellValue(value?.ToString() ?? string.Empty);
                    }
                }
            }
        }
    }
}
