/*
 * Localization keys for the steps table in the export. Six keys cover event labels, the separator,
 * the parallel text and the truncation warning. Nine keys cover the column headers, from step
 * number to performer.
 */
namespace WelveLia.Export.TipTapToDocx.StepsTable;

/// <summary>
/// Ключи локализации для таблицы шагов (ExportLocalizations.resx / ExportLocalizationsService).
/// </summary>
public static class StepsTableResourceKeys
{
    /// <summary>
    /// Every key starts with the StepsTable. prefix.
    /// </summary>
    public const string IntermediateEventPrefix = "StepsTable.IntermediateEventPrefix";
    public const string StartEvent = "StepsTable.StartEvent";
    public const string LabelSeparator = "StepsTable.LabelSeparator";
    public const string BoundaryEventCondition = "StepsTable.BoundaryEventCondition";
    public const string Parallel = "StepsTable.Parallel";
    public const string TruncationWarning = "StepsTable.TruncationWarning";

    /// <summary>
    /// Column headers add a further Column. segment, as in StepsTable.Column.StepNumber.
    /// </summary>
    public const string ColumnStepNumber = "StepsTable.Column.StepNumber";
    public const string ColumnStepName = "StepsTable.Column.StepName";
    public const string ColumnPreviousStep = "StepsTable.Column.PreviousStep";
    public const string ColumnNextStep = "StepsTable.Column.NextStep";
    public const string ColumnCondition = "StepsTable.Column.Condition";
    public const string ColumnInput = "StepsTable.Column.Input";
    public const string ColumnOutput = "StepsTable.Column.Output";
    public const string ColumnItSystems = "StepsTable.Column.ItSystems";
    public const string ColumnPerformer = "StepsTable.Column.Performer";
}
