/*
 * Pairs a data set column, by alias and name, with a file column alias and index.
 */
namespace WelveLia.Application.DTOs.DataSets
{
    public class MatchDataSetField
    {
        public string ColumnAlias { get; set; }

        public string ColumnName { get; set; }

        public string FileColumnAlias { get; set; }
        public int FileIndexColumn { get; set; }
    }
}
