/*
 * Wraps an SAP GUI tree so its nodes can be listed as child elements.
 */
using sapfewse;
using TaskRecorder.Shared.Models.UIElement;

namespace TaskRecorder.Core.Windows.Models.SAP;

public class SapGuiTreeElement : SapGuiVComponentElement
{
    private readonly GuiTree _guiTree;

    public SapGuiTreeElement(GuiTree guiTree) : base(guiTree)
    {
        _guiTree = guiTree ?? throw new ArgumentNullException(nameof(guiTree));
    }

    /// <inheritdoc />
    public override List<UIElement> GetChildElements()
    {
        var list = new List<UIElement>();

        // Every node key becomes one child in a flat list with no nesting. If the call does not
        // return a GuiCollection, the list is empty.
        if (_guiTree.GetAllNodeKeys() is GuiCollection nodeKeys)
            foreach (string key in nodeKeys)
            {
                var node = new SapGuiTreeNodeElement(_guiTree, key);

                list.Add(node);
            }

        return list;
    }
}
