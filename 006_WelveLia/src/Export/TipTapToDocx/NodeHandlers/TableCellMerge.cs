namespace WelveLia.Export.TipTapToDocx.NodeHandlers;

/// <summary>
/// Состояние объединения ячейки таблицы шагов (только для stepsTable; в других таблицах всегда None).
/// Реализация через OpenXML: GridSpan для горизонтального, VMerge Restart/Continue для вертикального.
/// </summary>
public enum TableCellMerge
{
    /// <summary>
    /// None is 0 and the default, so an unset cell is unmerged.
    /// </summary>
    None,
    Restart,
    Continue
}
