/*
 * Wraps the SAP GUI status bar and reads the current message's type, text, id and number from the
 * live control on each access.
 */
using sapfewse;

namespace TaskRecorder.Core.Windows.Models.SAP;

[Serializable]
public class SapGuiStatusBarElement : SapGuiVComponentElement
{
    private readonly GuiStatusbar _guiStatusbar;

    public SapGuiStatusBarElement(GuiStatusbar element) : base(element)
    {
        _guiStatusbar = element;
    }

    public string MessageType => _guiStatusbar.MessageType;
    public string Text => _guiStatusbar.Text;
    public string MessageId => _guiStatusbar.MessageId;
    public string MessageNumber => _guiStatusbar.MessageNumber;
}
