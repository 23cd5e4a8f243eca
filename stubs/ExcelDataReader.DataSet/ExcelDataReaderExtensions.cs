// Stand-in for ExcelDataReader.DataSet (not served by the package list): AsDataSet reads every sheet
// of an IExcelDataReader into a DataTable, optionally taking column names from the first row.
using System.Data;

namespace ExcelDataReader;

public class ExcelDataTableConfiguration
{
    public bool UseHeaderRow { get; set; }
}

public class ExcelDataSetConfiguration
{
    public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
}

public static class ExcelDataReaderExtensions
{
    public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
    {
        var result = new DataSet();
        do
        {
            var header = configuration?.ConfigureDataTable?.Invoke(reader)?.UseHeaderRow ?? false;
            var table = new DataTable(reader.Name);
            var first = true;
            while (reader.Read())
            {
                if (first)
                {
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        var name = header ? Convert.ToString(reader.GetValue(i)) : null;
                        if (string.IsNullOrEmpty(name) || table.Columns.Contains(name)) name = $"Column{i}";
                        table.Columns.Add(name, typeof(object));
                    }
                    first = false;
                    if (header) continue;
                }
                var row = table.NewRow();
                for (var i = 0; i < Math.Min(reader.FieldCount, table.Columns.Count); i++)
                    row[i] = reader.GetValue(i) ?? DBNull.Value;
                table.Rows.Add(row);
            }
            result.Tables.Add(table);
        } while (reader.NextResult());
        return result;
    }
}
