/*
 * Wraps an SAP GUI table control so its rows can be reached through the vertical scrollbar.
 */
using sapfewse;

namespace TaskRecorder.Core.Windows.Models.SAP;

[Serializable]
public sealed class SapGuiTableControlElement : SapGuiVComponentElement
{
    private GuiTableControl _tableControl;
    private readonly GuiFrameWindow _window;

    internal SapGuiTableControlElement(GuiTableControl element, GuiFrameWindow window) : base(element)
    {
        _tableControl = element;
        _window = window;
        Id = _tableControl.Id;
    }

    public string Id { get; }

    public int VerticalScrollBarPosition
    {
        get => _tableControl.VerticalScrollbar.Position;
        set
        {
            _tableControl.VerticalScrollbar.Position = value;
            // After scrolling, the control is looked up again by the Id captured in the
            // constructor, and every later read uses that object; this is why _tableControl is not
            // readonly.
            _tableControl = (GuiTableControl)_window.FindById(Id);
        }
    }

    public int VerticalScrollBarMinPosition => _tableControl.VerticalScrollbar.Minimum;

    public int VerticalScrollBarMaxPosition => _tableControl.VerticalScrollbar.Maximum;

    public int VerticalScrollBarPageSize => _tableControl.VerticalScrollbar.PageSize;

    public int VisibleRowCount => _tableControl.VisibleRowCount;

    /// <summary>
    /// Adds one to the scrollbar maximum, so a maximum of 49 gives 50 rows.
    /// </summary>
    public int CountRow => VerticalScrollBarMaxPosition + 1;
}
