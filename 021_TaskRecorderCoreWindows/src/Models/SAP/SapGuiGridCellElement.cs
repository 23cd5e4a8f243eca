/*
 * Represents one cell of a SAP GUI grid view, identified by the grid, a row index of zero or more
 * and a non-blank column key. Text, screen rectangle, type and id are all read from the grid on
 * demand, and the parent is a new grid wrapper. The cell has no window handle, children or
 * highlight of its own. Its XPath and property set carry the row and column so that the cell can
 * be found again within its grid.
 */
using System.Drawing;

using sapfewse;

using TaskRecorder.Shared.Models.UIElement;

namespace TaskRecorder.Core.Windows.Models.SAP;

/// <summary>
///     Representing a grid cell in SAP GUI.
/// </summary>
public class SapGuiGridCellElement : SapGuiElement
{
    /// <summary>
    ///     Attribute: row index of the cell.
    /// </summary>
    internal const string RowIndexAttribute = "RowIndex";

    /// <summary>
    ///     Attribute: column of the cell.
    /// </summary>
    internal const string ColumnKeyAttribute = "ColumnKey";

    private readonly GuiGridView _guiGridView;


    /// <summary>
    /// The arguments are checked in the order grid, row, column, so the first bad one decides the
    /// exception. A negative row throws ArgumentOutOfRangeException, and a null, empty or
    /// whitespace column key throws ArgumentException.
    /// </summary>
    public SapGuiGridCellElement(GuiGridView guiGridView, int rowIndex, string columnKey)
    {
        if (guiGridView == null)
        {
            throw new ArgumentNullException(nameof(guiGridView));
        }

        if (rowIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rowIndex));
        }

        if (string.IsNullOrWhiteSpace(columnKey))
        {
            throw new ArgumentException("Column name cannot be null or whitespace", nameof(columnKey));
        }

        _guiGridView = guiGridView;

        RowIndex = rowIndex;
        ColumnKey = columnKey;
    }

    public override bool IsEnabled => true;

    public override bool IsOffScreen { get; }

    public override nint NWHandle => nint.Zero;

    public int RowIndex { get; }

    public string ColumnKey { get; }

    public override List<UIElement> GetChildElements()
    {
        return new List<UIElement>();
    }

    /// <summary>
    /// Each call builds a new grid wrapper, so repeated calls return separate objects.
    /// </summary>
    public override UIElement GetParent()
    {
        return new SapGuiGridElement(_guiGridView);
    }

    /// <summary>
    /// The cell's offsets within the grid are added to the grid's screen origin. For example,
    /// ScreenLeft 100 and GetCellLeft 40 give X 140. Width and height are used as the grid returns
    /// them.
    /// </summary>
    public override Rectangle GetRectangle()
    {
        return new Rectangle(_guiGridView.ScreenLeft + _guiGridView.GetCellLeft(RowIndex, ColumnKey),
            _guiGridView.ScreenTop + _guiGridView.GetCellTop(RowIndex, ColumnKey),
            _guiGridView.GetCellWidth(RowIndex, ColumnKey), _guiGridView.GetCellHeight(RowIndex, ColumnKey));
    }

    public override string GetText()
    {
        // The value is read from the grid on each call, so it reflects edits made after this
        // object was created.
        return _guiGridView.GetCellValue(RowIndex, ColumnKey);
    }

    /// <summary>
    /// The cell reports the grid's type string here, while its ControlType property gives
    /// GuiGridViewCell.
    /// </summary>
    public override string Type => _guiGridView.Type;

    public override string GetXPathToElement()
    {
        return $"/SapGuiElement[@Id='{_guiGridView.Id}' and @{RowIndexAttribute}='{RowIndex}' and @{ColumnKeyAttribute}='{ColumnKey}']";
    }

    public override void Highlight(int milliseconds = 0)
    {
        // Nothing to highlight
    }

    /// <summary>
    /// Any property name not matched below returns null.
    /// </summary>
    protected override string? GetPropertyValue(string propertyName)
    {
        return propertyName switch
        {
            "ControlType" => "GuiGridViewCell",
            "Id" => _guiGridView.Id,
            RowIndexAttribute => RowIndex.ToString(),
            ColumnKeyAttribute => ColumnKey,
            _ => null,
        };
    }

    protected override IEnumerable<string> GetPropertyNames()
    {
        yield return "ControlType";
        yield return "ProcessId";
        yield return "Id";
        yield return RowIndexAttribute;
        yield return ColumnKeyAttribute;
    }
}
