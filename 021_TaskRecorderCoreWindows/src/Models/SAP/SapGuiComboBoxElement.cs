/*
 * Wraps a SAP GUI combo box, copying its entries into a read-only list of key/value pairs at
 * construction and reporting its shown value as its text.
 */
using System.Collections.ObjectModel;

using sapfewse;

namespace TaskRecorder.Core.Windows.Models.SAP;

public class SapGuiComboBoxElement : SapGuiVComponentElement
{
    private readonly GuiComboBox _guiComboBox;

    public SapGuiComboBoxElement(GuiComboBox guiComboBox) : base(guiComboBox)
    {
        _guiComboBox = guiComboBox ?? throw new ArgumentNullException(nameof(guiComboBox));

        // The entries are copied once here, so Entries holds this snapshot and does not follow
        // later changes to the combo box.
        List<KeyValuePair<string, string>> entries = new(_guiComboBox.Entries.Count);
        foreach (GuiComboBoxEntry entry in _guiComboBox.Entries)
        {
            entries.Add(CreatePairFromEntry(entry));
        }

        Entries = entries.AsReadOnly();
    }

    public ReadOnlyCollection<KeyValuePair<string, string>> Entries { get; }

    public override string GetText()
    {
        // Falls back to the selected key when the value is null or empty.
        return string.IsNullOrEmpty(_guiComboBox.Value) ? _guiComboBox.Key : _guiComboBox.Value;
    }

    private static KeyValuePair<string, string> CreatePairFromEntry(GuiComboBoxEntry entry)
    {
        return KeyValuePair.Create(entry.Key, entry.Value);
    }
}
