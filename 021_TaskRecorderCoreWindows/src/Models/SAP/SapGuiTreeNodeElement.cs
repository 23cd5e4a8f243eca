/*
 * Represents one node of an SAP GUI tree by its key. Its children are one SapGuiTreeCellElement
 * per tree column, and all of them share the node's key.
 */
using System.Collections;
using System.Drawing;
using sapfewse;
using TaskRecorder.Shared.Models.UIElement;

namespace TaskRecorder.Core.Windows.Models.SAP;

public class SapGuiTreeNodeElement : SapGuiVComponentElement
{
    private readonly GuiTree _guiTree;

    public SapGuiTreeNodeElement(GuiTree guiTree, string key) : base(guiTree)
    {
        _guiTree = guiTree ?? throw new ArgumentNullException(nameof(guiTree));

        // ColumnsName stays null when the tree does not return a GuiCollection, and
        // GetChildElements then returns an empty list.
        if (_guiTree.GetColumnNames() is GuiCollection columns) ColumnsName = columns.Cast<string>();

        Key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public string Key { get; }

    public IEnumerable<string> ColumnsName { get; }

    public string Name => GetText();

    public override Rectangle GetRectangle()
    {
        // Node offsets are relative to the tree, so the tree's screen origin is added to give
        // screen coordinates.
        return new Rectangle(_guiTree.ScreenLeft + _guiTree.GetNodeLeft(Key),
            _guiTree.ScreenTop + _guiTree.GetNodeTop(Key),
            _guiTree.GetNodeWidth(Key),
            _guiTree.GetNodeHeight(Key));
    }

    public override string GetText()
    {
        return _guiTree.GetNodeTextByKey(Key);
    }

    public override string GetXPathToElement()
    {
        return $"/SapGuiElement[@Id='{Id}' and @Key='{Key}']";
    }

    public override void Highlight(int milliseconds = 0)
    {
        // Returns before the highlight ends. With the default 0 ms, the highlight turns off right
        // after it turns on.
        Task.Run(async () =>
        {
            _guiTree.Visualize(true, Key);
            await Task.Delay(milliseconds);
            _guiTree.Visualize(false, Key);
        });
    }

    /// <inheritdoc />
    public override List<UIElement> GetChildElements()
    {
        var list = new List<UIElement>();

        if (ColumnsName == null) return list;
        // Null column names are skipped, so they produce no cell.
        foreach (var column in ColumnsName.Where(n => n != null))
        {
            var cell = new SapGuiTreeCellElement(_guiTree, Key, column);

            list.Add(cell);
        }

        return list;
    }
}
