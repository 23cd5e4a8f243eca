/*
 * Base type for SAP GUI element wrappers, with a factory that turns a SAP scripting object into
 * the matching wrapper.
 */
using System.Diagnostics.CodeAnalysis;

using TaskRecorder.Shared.Models.UIElement;

namespace TaskRecorder.Core.Windows.Models.SAP;

[Serializable]
public abstract class SapGuiElement : UIElement
{
    protected SapGuiElement()
    {
    }

    /// <summary>
    /// Reports false for every SAP element unless a subclass overrides it.
    /// </summary>
    public override bool Exist()
    {
        return false;
    }

    public abstract string Type { get; }

    internal static bool TryParse([NotNullWhen(true)] object? obj, [NotNullWhen(true)] out SapGuiElement? element)
    {
        // Cases are tried top to bottom, so an object that matches several types gets the first
        // listed wrapper. An object that matches none gives null and false.
        element = obj switch
        {
            sapfewse.GuiTree tree => new SapGuiTreeElement(tree),
            sapfewse.GuiGridView view => new SapGuiGridElement(view),
            sapfewse.GuiComboBox comboBox => new SapGuiComboBoxElement(comboBox),
            sapfewse.GuiVComponent component => new SapGuiVComponentElement(component),
            _ => null
        };

        return element != null;
    }
}
