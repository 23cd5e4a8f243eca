namespace WelveLia.ViewModels
{
    /// <summary>
    /// Ячейка динамической таблицы бизнес-процесса.
    /// </summary>
    public record BusinessProcessDynamicCell(Guid CellId, uint RowIndex, Guid TableId);
}
