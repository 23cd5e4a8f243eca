/*
 * Represents one cell of an SAP GUI tree, addressed by a node key and a column name, for its text,
 * screen position, XPath and highlighting.
 */
using System.Drawing;
using sapfewse;

namespace TaskRecorder.Core.Windows.Models.SAP;

public class SapGuiTreeCellElement : SapGuiVComponentElement
{
    private readonly GuiTree _guiTree;

    public SapGuiTreeCellElement(GuiTree guiTree, string key, string columnName) : base(guiTree)
    {
        _guiTree = guiTree ?? throw new ArgumentNullException(nameof(guiTree));
        ColumnName = columnName ?? throw new ArgumentNullException(nameof(columnName));
        Key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public string Key { get; }

    public string ColumnName { get; }

    public string Name => GetText();

    public override Rectangle GetRectangle()
    {
        // The tree reports item offsets relative to itself, so the tree's screen origin is added
        // to place the rectangle in screen coordinates.
        return new Rectangle(_guiTree.ScreenLeft + _guiTree.GetItemLeft(Key, ColumnName),
            _guiTree.ScreenTop + _guiTree.GetItemTop(Key, ColumnName),
            _guiTree.GetItemWidth(Key, ColumnName),
            _guiTree.GetItemHeight(Key, ColumnName));
    }

    public override string GetText()
    {
        return _guiTree.GetItemText(Key, ColumnName);
    }

    public override string GetXPathToElement()
    {
        return $"/SapGuiElement[@Id='{Id}' and @Key='{Key}' and @ColumnName='{ColumnName}']";
    }

    public override void Highlight(int milliseconds = 0)
    {
        // Runs on a background task and returns at once. Visualize identifies the cell as "Key,
        // ColumnName", and with the default 0 ms the highlight is switched off right after it is
        // switched on.
        Task.Run(async () =>
        {
            _guiTree.Visualize(true, Key + ", " + ColumnName);
            await Task.Delay(milliseconds);
            _guiTree.Visualize(false, Key + ", " + ColumnName);
        });
    }
}
