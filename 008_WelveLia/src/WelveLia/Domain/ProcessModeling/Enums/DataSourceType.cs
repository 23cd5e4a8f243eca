/*
 * Data source kinds numbered one to six; MSSQL and QVD carry Description display names.
 */
using System.ComponentModel;

namespace WelveLia.Domain.ProcessModeling.Enums
{
    public enum DataSourceType
    {
        PostgreSQL = 1,
        Clickhouse = 2,
        [Description("Microsoft SQL Server")]
        MSSQL = 3,
        Excel = 4,
        CSV = 5,
        [Description("Qlik Files")]
        QVD = 6
    }
}
