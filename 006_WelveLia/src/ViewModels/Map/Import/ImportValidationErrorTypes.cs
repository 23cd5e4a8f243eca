/*
 * Import validation error codes stored as string constants. Each one is set through nameof, so its
 * value equals its own member name; for example, MissingMap holds "MissingMap". Renaming a
 * constant therefore also changes the string it carries.
 */
namespace WelveLia.ViewModels.Map.Import;

public static class ImportValidationErrorTypes
{
    public const string MissingMap = nameof(MissingMap);
    public const string MissingNode = nameof(MissingNode);
    public const string InvalidNotation = nameof(InvalidNotation);
    public const string InvalidNotationVariant = nameof(InvalidNotationVariant);
    public const string InvalidStructure = nameof(InvalidStructure);
    public const string MissingDataSet = nameof(MissingDataSet);
    public const string MissingRecord = nameof(MissingRecord);
    public const string RecordChanged = nameof(RecordChanged);
    public const string MissingFile = nameof(MissingFile);
    public const string ChangedFile = nameof(ChangedFile);
    public const string MissingTemplate = nameof(MissingTemplate);
    public const string TemplateTypeChanged = nameof(TemplateTypeChanged);
    public const string TemplateUnlinked = nameof(TemplateUnlinked);
}
