/*
 * Builds names for the property table, its foreign key columns and its indexes, and holds string
 * keys for dataset fields such as depth and child flags.
 */
namespace WelveLia.Shared.Constants;

public static class DataSetConstants
{
  public const string DataSetNamePrefix = "dataset_";

  public static class PropertyTable
  {
    public const string TableName = "ProperyTable";
    public const string IdColumnName = "Id";
    private const string FkPrefix = "FK_";
    private const string PropertyTableIdName = "PropertyId";
    private const string PropertyTableGuidName = "PropertyGuid";

    /// <summary>
    /// Yields "FK_" plus the guid in its default hyphenated 36-character form, giving one column
    /// name per property guid.
    /// </summary>
    public static string FkColumnName(Guid guid)
      => FkPrefix + guid.ToString();

    public static string FkColumnName()
      => FkPrefix + PropertyTableIdName;

    public static string FkGuidColumnName()
      => FkPrefix + PropertyTableGuidName;

    /// <summary>
    /// Joins with a dot and adds no quoting, so names that need quotes must be quoted by the
    /// caller.
    /// </summary>
    public static string GetPropertyTableNameWithSchema(string schema, string tableName)
      => schema + "." + tableName;

    /// <summary>
    /// For table "t" and column "c" this gives "t_c_key", while GetDefaultIndex gives "IX_t_c".
    /// </summary>
    public static string GetDefaultUniqIndex(string tableName, string column)
      => $"{tableName}_{column}_key";

    public static string GetDefaultIndex(string tableName, string column)
      => $"IX_{tableName}_{column}";
  }

  public static class DataSet
  {
    public const string DepthKey = "depth";
    public const string JoinKey = "_Join";
    public const string HasChildrenKey = "HasChildren";
    public const string HasSelfReferenceChildrenKey = "HasSelfReferenceChildren";
    public const string PositionIdKey = "PositionId";
    public const string OrgStructIdKey = "OrgStructId";
  }
}
