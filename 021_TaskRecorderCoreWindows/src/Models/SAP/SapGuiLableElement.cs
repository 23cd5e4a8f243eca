/*
 * Wraps an SAP GUI label so its text and tooltip can be read.
 */
using sapfewse;

namespace TaskRecorder.Core.Windows.Models.SAP;

public class SapGuiLableElement : SapGuiVComponentElement
{
    private readonly GuiLabel _label;

    public SapGuiLableElement(GuiLabel element) : base(element)
    {
        _label = element;
    }

    public string Text => _label.Text;
    public string Tooltip => _label.Tooltip;
}
