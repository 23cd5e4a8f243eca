/*
 * Wraps an SAP GUI grid view as rows of cell wrappers and can export it to a DataTable. The
 * constructor fills Rows at once. AllRows is filled lazily by ParseAllGridView, which scrolls the
 * live grid page by page, caches the result in _allRows and restores the scroll position.
 * ToDataTable reads through AllRows, so its first call scrolls the grid. Every path takes column
 * keys from ColumnOrder.
 */
using System.Collections.ObjectModel;
using System.Data;
using sapfewse;

namespace TaskRecorder.Core.Windows.Models.SAP;

[Serializable]
public class SapGuiGridElement : SapGuiVComponentElement
{
    private readonly GuiGridView _gridView;
    private ReadOnlyCollection<ReadOnlyCollection<SapGuiGridCellElement>> _allRows;

    public SapGuiGridElement(GuiGridView gridView) : base(gridView)
    {
        _gridView = gridView ?? throw new ArgumentNullException(nameof(gridView));
        Rows = ParseVisibleGridView();
    }

    public int RowCount => _gridView.RowCount;

    public int ColumnCount => _gridView.ColumnCount;

    public int ToolbarButtonCount => _gridView.ToolbarButtonCount;

    public ReadOnlyCollection<ReadOnlyCollection<SapGuiGridCellElement>> Rows { get; }

    /// <summary>
    /// The first access runs ParseAllGridView, which sets _allRows, and later accesses reuse that
    /// cache.
    /// </summary>
    public ReadOnlyCollection<ReadOnlyCollection<SapGuiGridCellElement>> AllRows => _allRows ?? ParseAllGridView();

    public IEnumerable<SapGuiGridCellElement> VisibleCells => Rows.SelectMany(row => row);

    public IEnumerable<SapGuiGridCellElement> AllCells => AllRows.SelectMany(row => row);

    public ReadOnlyCollection<SapGuiGridCellElement> this[int index] => Rows[index];

    /// <summary>
    ///     Converta o SapGrid em DataTable
    /// </summary>
    /// <returns></returns>
    public DataTable ToDataTable()
    {
        var table = new DataTable();

        // Columns
        foreach (var columnKey in EnumerateColumnKeys())
        {
            var displayName = _gridView.GetDisplayedColumnTitle(columnKey);
            // A repeated title gets a numbered name from CreateColumnName, because Columns.Add
            // would throw on a duplicate.
            if (table.Columns.Contains(displayName))
                table.Columns.Add(CreateColumnName(displayName, table.Columns));
            else
                table.Columns.Add(displayName);
        }

        // Rows
        var rowCount = RowCount;
        var columnCount = ColumnCount;
        for (var y = 0; y < rowCount; y++)
        {
            var row = table.NewRow();
            // Cells are matched by position, so table column x holds the x-th key of ColumnOrder.
            for (var x = 0; x < columnCount; x++) row[x] = AllRows[y][x].GetText();

            table.Rows.Add(row);
        }

        return table;
    }

    public ReadOnlyCollection<ReadOnlyCollection<SapGuiGridCellElement>> ParseAllGridView()
    {
        var rowCount = RowCount;
        var columnCount = ColumnCount;
        var initialFirstVisibleRow = _gridView.FirstVisibleRow;
        var rowIndex = 0;
        var newResultList = new ReadOnlyCollection<SapGuiGridCellElement>[rowCount];
        while (rowIndex < rowCount)
        {
            // Scrolls so that rowIndex is the first visible row. The inner loop takes one row per
            // visible line and advances rowIndex, so the next outer pass scrolls to the following
            // page.
            _gridView.FirstVisibleRow = rowIndex;

            for (var visibleRowIndex = 0; visibleRowIndex < _gridView.VisibleRowCount; visibleRowIndex++)
            {
                var gridColumnList = new List<SapGuiGridCellElement>(columnCount);

                foreach (var columnKey in EnumerateColumnKeys())
                    gridColumnList.Add(new SapGuiGridCellElement(_gridView, rowIndex, columnKey));

                // On the last page the inner loop can run past rowCount, and the array write then
                // throws. Example: with 25 rows and 10 visible, pages start at 0, 10 and 20, and
                // rowIndex 25 throws, so the catch breaks and both loops end. Any other failure is
                // rethrown.
                try
                {
                    newResultList[rowIndex] = gridColumnList.AsReadOnly();
                }
                catch
                {
                    if (rowIndex >= rowCount)
                        break;

                    throw;
                }

                rowIndex++;
            }
        }

        _allRows = Array.AsReadOnly(newResultList);

        // restore first visible row after all the scrolling
        _gridView.FirstVisibleRow = initialFirstVisibleRow;

        return AllRows;
    }

    /// <summary>
    /// Builds a cell wrapper for every row index below RowCount without scrolling the grid.
    /// </summary>
    private ReadOnlyCollection<ReadOnlyCollection<SapGuiGridCellElement>> ParseVisibleGridView()
    {
        var rowCount = RowCount;
        var columnCount = ColumnCount;
        var resultList = new ReadOnlyCollection<SapGuiGridCellElement>[rowCount];

        for (var row = 0; row < rowCount; row++)
        {
            var gridColumnList = new List<SapGuiGridCellElement>(columnCount);

            foreach (var columnKey in EnumerateColumnKeys())
                gridColumnList.Add(new SapGuiGridCellElement(_gridView, row, columnKey));

            resultList[row] = gridColumnList.AsReadOnly();
        }

        return Array.AsReadOnly(resultList);
    }

    private IEnumerable<string> EnumerateColumnKeys()
    {
        return ((GuiCollection)_gridView.ColumnOrder).Cast<string>();
    }

    /// <summary>
    /// Appends the smallest free counter starting at 1. If Amount and Amount1 exist, the result is
    /// Amount2.
    /// </summary>
    private string CreateColumnName(string columnName, DataColumnCollection dataColumns)
    {
        var i = 0;
        do
        {
            i++;
        } while (dataColumns.Contains(columnName + i));

        return columnName + i;
    }
}
