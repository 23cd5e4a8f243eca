/*
 * Lists the data type keys allowed for simple dataset columns, with a pattern to validate them.
 */
namespace WelveLia.Shared.Constants.BaseTypes;

public static class SimpleDataSetDataTypes
{
    public const string Text = "text";
    public const string Integer = "integer";
    public const string Decimal = "decimal";
    public const string Boolean = "boolean";
    public const string Link = "link";
    public const string Icon = "icon";
    public const string List = "list";
    /// <summary>
    /// Anchored and case-sensitive by default: "integer" passes, while "Integer" or "integer2"
    /// fails.
    /// </summary>
    public static readonly string DataTypeRegExPattern = "^(text|integer|decimal|boolean|link|icon|list)$";

    public static readonly string[] NumericTypes = { Integer, Decimal };
}
