/*
 * Turns an uploaded Excel workbook or CSV file into a list of named tables whose rows map column
 * names or aliases to typed values. Both public methods buffer the whole upload in memory before
 * parsing, build a FileTableSpecification per sheet or per file, and drop blank rows. Excel cells
 * go through ParseExcelValue, while CSV fields go through CreateCsvRowData and then
 * ParseStringValue. As a result, numeric text becomes int, long or double, boolean text becomes
 * bool, and blank cells become null. The methods keep no shared state.
 */
using WelveLia.Application.Specifications.OHS.FileOhsTables;
using System.Data;
using Microsoft.AspNetCore.Http;
using System.Text;
using ExcelDataReader;
using WelveLia.Application.DTOs.DataSets;
using System.Globalization;
using NReco.Csv;

namespace WelveLia.Helpers.DataSets.Import;

public static class ConvertDataSetsFile
{
    /// <summary>
    /// Chooses one of two modes: when dataSetExcelComparisons is given, sheets are picked by index
    /// and named by CatalogName, and matchColumn, sheetName and dataSetListName are ignored;
    /// otherwise sheets are picked by name and columns can be filtered through matchColumn.
    /// </summary>
    public static async Task<List<FileTableSpecification>> ConvertExcelFileToData(
        IFormFile excelFile,
        CancellationToken cToken,
        DataSetExcelComparison[] dataSetExcelComparisons = null,
        MatchDataSetField[] matchColumn = null,
        bool firstRowIsNotHeader = false,
        string dataSetListName = null,
        string sheetName = null)
    {
        var excelOhsTablesData = new List<FileTableSpecification>();
        // Registers the code-page encodings so ExcelDataReader can decode workbooks that rely on
        // them; without this, reading such files fails on .NET Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = new MemoryStream();
        await excelFile.CopyToAsync(stream, cToken);
        // The copy leaves the position at the end, so it must be rewound or the reader would see
        // an empty stream.
        stream.Position = 0;

        using var reader = ExcelReaderFactory.CreateReader(stream);
        // With UseHeaderRow the first row supplies the DataColumn names and is not returned as
        // data; firstRowIsNotHeader turns this off.
        var result = reader.AsDataSet(new ExcelDataSetConfiguration
        {
            ConfigureDataTable = _ => new ExcelDataTableConfiguration
            {
                UseHeaderRow = !firstRowIsNotHeader
            }
        });

        if (dataSetExcelComparisons != null)
        {
            foreach (var comparison in dataSetExcelComparisons)
            {
                // Comparisons without a sheet index are skipped silently and produce no table.
                if (comparison.ExcelSheet.HasValue)
                {
                    var dataTable = result.Tables[comparison.ExcelSheet.GetValueOrDefault()];
                    var element = new FileTableSpecification
                    {
                        Name = comparison.CatalogName,
                    };

                    foreach (DataRow row in dataTable.Rows)
                    {
                        // Пропускаем полностью пустые строки (где все ячейки DBNull)
                        if (row.ItemArray.All(item => item is DBNull))
                            continue;

                        var rowData = new ExcelRowDataSpecification();

                        for (var i = 0; i < dataTable.Columns.Count; i++)
                        {
                            var value = row[i];
                            var processedValue = ParseExcelValue(value);
                            rowData.Columns.Add(dataTable.Columns[i].ColumnName, processedValue);
                        }

                        element.Rows.Add(rowData);
                    }
                    
                    excelOhsTablesData.Add(element);
                }
            }
        }
        else
        {
            foreach (DataTable table in result.Tables)
            {
                // A null sheetName takes every sheet. With a sheetName that matches no sheet, the
                // result is an empty list rather than an error.
                if (sheetName == null || table.TableName == sheetName)
                {
                    var element = new FileTableSpecification
                    {
                        Name = dataSetListName ?? $"{table.TableName}",
                    };

                    foreach (DataRow row in table.Rows)
                    {
                        // Пропускаем полностью пустые строки (где все ячейки DBNull)
                        if (row.ItemArray.All(item => item is DBNull))
                            continue;

                        var rowData = new ExcelRowDataSpecification();

                        // Если matchColumn не задан, используем все колонки из таблицы
                        if (matchColumn == null || matchColumn.Length == 0)
                        {
                            for (var i = 0; i < table.Columns.Count; i++)
                            {
                                var value = row[i];
                                var processedValue = ParseExcelValue(value);
                                rowData.Columns.Add(table.Columns[i].ColumnName, processedValue);
                            }
                        }
                        else
                        {
                            // Обрабатываем только колонки, указанные в matchColumn
                            for (var i = 0; i < table.Columns.Count; i++)
                            {
                                // Maps file column positions to aliases, taking the first mapping
                                // when several share one index. Mappings whose index is past the
                                // last column never match, and unmapped columns are dropped.
                                var matchColumnMapping = matchColumn.FirstOrDefault(x => x.FileIndexColumn == i);
                                if (matchColumnMapping != null)
                                {
                                    var value = row[i];
                                    var processedValue = ParseExcelValue(value);
                                    rowData.Columns.Add(matchColumnMapping.ColumnAlias, processedValue);
                                }
                            }
                        }

                        element.Rows.Add(rowData);
                    }
                    
                    excelOhsTablesData.Add(element);        
                }
            }
        }
        return excelOhsTablesData;

   }
    
    /// <summary>
    /// Reads the whole file as a single table, so the result always holds exactly one element
    /// unless an exception is thrown. Parsing failures inside the try block are rethrown wrapped,
    /// but a cancellation during the read happens before it and is not wrapped.
    /// </summary>
    public static async Task<List<FileTableSpecification>> ConvertCsvFileToData(
        IFormFile csvFile,
        CancellationToken cToken,
        MatchDataSetField[] matchColumn = null,
        bool firstRowIsNotHeader = false,
        string dataSetListName = null,
        string delimiter = ",",
        Encoding encoding = null)
    {
        var csvOhsTablesData = new List<FileTableSpecification>();
        using var stream = new MemoryStream();
        await csvFile.CopyToAsync(stream, cToken);
        stream.Position = 0;

        encoding = encoding ?? Encoding.UTF8;

        // Falls back to UTF-8 when no encoding is given; a byte order mark in the file can still
        // override the chosen encoding.
        using var reader = new StreamReader(stream, encoding);
        string csvContent = await reader.ReadToEndAsync(cToken);
        
        // For example, an upload named "staff.csv" with no dataSetListName produces a table named
        // "staff".
        var tableName = dataSetListName ?? Path.GetFileNameWithoutExtension(csvFile.FileName);
        
        var element = new FileTableSpecification
        {
            Name = tableName,
        };

        try
        {
            // Преобразуем строку в поток для CsvReader
            var csvReader = new NReco.Csv.CsvReader(
                new StringReader(csvContent), 
                delimiter
            );
            
            var rows = new List<string[]>();
            var headers = new List<string>();
            
            // Читаем все строки
            while (csvReader.Read())
            {
                // Records may differ in field count, so each array is sized from its own record
                // rather than from the header.
                string[] rowValues = new string[csvReader.FieldsCount];
                for (int i = 0; i < csvReader.FieldsCount; i++)
                {
                    rowValues[i] = csvReader[i] ?? string.Empty;
                }
                rows.Add(rowValues);
            }
            
            // An empty file still yields one named table with no rows.
            if (rows.Count == 0)
            {
                csvOhsTablesData.Add(element);
                return csvOhsTablesData;
            }

            // Обработка заголовков
            if (!firstRowIsNotHeader && rows.Count > 0)
            {
                // Первая строка содержит заголовки
                headers = rows[0].ToList();
                // The header row is removed so it is not also imported as data. Its names are used
                // only when matchColumn is empty.
                rows.RemoveAt(0);
            }
            else
            {
                // Создаем автоматические заголовки
                int maxColumns = rows.Max(r => r.Length);
                // The generated names are 1-based and cover the widest row, for example Column1 to
                // Column4 when the longest record has four fields.
                headers = Enumerable.Range(1, maxColumns)
                    .Select(i => $"Column{i}")
                    .ToList();
            }

            // Обработка данных
            foreach (var rowValues in rows)
            {
                if (rowValues.All(string.IsNullOrWhiteSpace))
                    continue; // Пропускаем пустые строки
                    
                var rowData = CreateCsvRowData(rowValues, headers, matchColumn);
                // A row can end up with no columns when matchColumn is given but none of its
                // indices fall inside the row; such rows are left out.
                if (rowData.Columns.Count > 0)
                {
                    element.Rows.Add(rowData);
                }
            }
        }
        catch (Exception ex)
        {
            // Keeps the original exception as the inner exception, so the stack trace and type of
            // the NReco or parsing failure stay available.
            throw new InvalidOperationException($"Ошибка при обработке CSV файла: {ex.Message}", ex);
        }

        csvOhsTablesData.Add(element);
        return csvOhsTablesData;
    }

    // Вспомогательный метод для создания строки данных CSV
    private static ExcelRowDataSpecification CreateCsvRowData(
        string[] rowValues, 
        List<string> headers, 
        MatchDataSetField[] matchColumn)
    {
        var rowData = new ExcelRowDataSpecification();

        // With a mapping, the header names are ignored and each kept field is stored under its
        // ColumnAlias.
        if (matchColumn != null && matchColumn.Length > 0)
        {
            // Обрабатываем только указанные колонки
            for (int i = 0; i < rowValues.Length; i++)
            {
                var columnMapping = matchColumn.FirstOrDefault(x => x.FileIndexColumn == i);
                if (columnMapping != null && i < rowValues.Length)
                {
                    var processedValue = ParseStringValue(rowValues[i]);
                    rowData.Columns.Add(columnMapping.ColumnAlias, processedValue);
                }
            }
        }
        else
        {
            // Используем все колонки
            for (int i = 0; i < rowValues.Length; i++)
            {
                // A row longer than the header row gets generated names for the extra fields; with
                // headers A and B, a 3-field row produces keys A, B and Column3.
                string columnName = i < headers.Count 
                    ? headers[i] 
                    : $"Column{i + 1}";
                    
                var processedValue = ParseStringValue(rowValues[i]);
                rowData.Columns.Add(columnName, processedValue);
            }
        }

        return rowData;
    }

    // Парсинг строковых значений из CSV
    private static object? ParseStringValue(string value)
    {
        // Blank or whitespace-only text becomes null rather than an empty string.
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // NumberStyles.Number with the invariant culture accepts a sign, a dot decimal point and
        // comma thousands separators but no exponent, so "1,234" parses as 1234 and "1e3" stays
        // text. Text that is not a number then becomes a bool if bool.TryParse accepts it,
        // ignoring case; otherwise it is returned as the trimmed string.
        value = value.Trim();


        // Пробуем парсинг чисел
        if (double.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out double number))
        {
            // Для целых чисел
            if (number % 1 == 0)
            {
                // Whole numbers are narrowed to int when they fit and to long otherwise: "42.0"
                // gives int 42, "3000000000" gives long, and "2.5" stays a double.
                if (number >= int.MinValue && number <= int.MaxValue)
                    return (int)number;
                if (number >= short.MinValue && number <= short.MaxValue)
                    return (short)number;
                return (long)number;
            }
            
            // Для дробных чисел
            return number;
        }

        // Пробуем парсинг boolean
        if (bool.TryParse(value, out bool boolValue))
            return boolValue;

        // Проверяем на специальные значения
        switch (value.ToLowerInvariant())
        {
            case "true":
            case "1":
                return true;
            case "false":
            case "0":
                return false;
        }

        // Возвращаем как строку
        return value;
    }
    
    /// <summary>
    /// Handles cell values as ExcelDataReader returns them. DBNull and blank text become null, and
    /// text is parsed the same way as CSV fields.
    /// </summary>
    private static object? ParseExcelValue(object? value)
    {
        if (value is DBNull)
            return null;

        switch (value)
        {
            case string str:
                var trimmedStr = str.Trim();
                return string.IsNullOrWhiteSpace(trimmedStr) ? null : ParseStringValue(trimmedStr);

            case double number:
                // Округляем числа с плавающей точкой
                var roundedNumber = Math.Round(number, 2, MidpointRounding.AwayFromZero);
                // Rounding to two decimals happens before the whole-number test, so 7.999 becomes
                // 8 and is returned as int 8, while 3.14159 becomes the double 3.14.
                if (roundedNumber % 1 == 0)
                {
                    // Определяем подходящий тип для целых чисел
                    if (roundedNumber >= int.MinValue && roundedNumber <= int.MaxValue)
                        return (int)roundedNumber;
                    if (roundedNumber >= short.MinValue && roundedNumber <= short.MaxValue)
                        return (short)roundedNumber;
                    return (long)roundedNumber;
                }
                return roundedNumber;
        }

        // Any other cell type, such as a bool or DateTime, is returned unchanged.
        return value;
    }
}
