/*
 * Base wrapper that exposes an SAP GUI visual component through the shared UIElement model. The
 * subclasses in this document pass their control here and override what differs. GetText picks
 * readable text according to the kind of control. GetPropertyValue answers known names directly
 * and reads any other property from the COM object through TypeDescriptor.
 */
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using sapfewse;
using Splat;
using TaskRecorder.Shared.Models.UIElement;

namespace TaskRecorder.Core.Windows.Models.SAP;

[Serializable]
public class SapGuiVComponentElement : SapGuiElement, IEnableLogger
{
    private readonly GuiVComponent _element;

    public SapGuiVComponentElement(GuiVComponent element)
    {
        _element = element ?? throw new ArgumentNullException(nameof(element));
    }

    public override bool IsEnabled => _element.Changeable;

    public override bool IsOffScreen { get; }

    /// <summary>
    /// Only shells, status bars and frame windows give a window handle. Every other component
    /// reports IntPtr.Zero.
    /// </summary>
    public override nint NWHandle => _element switch
    {
        GuiShell shell => new IntPtr(shell.Handle),
        GuiStatusbar sap => new IntPtr(sap.Handle),
        GuiFrameWindow window => new IntPtr(window.Handle),
        _ => IntPtr.Zero
    };


    public string Id => _element.Id;

    public string Name => _element.Name;

    public override string Type => _element.Type;

    public string SubType => _element is GuiShell shell ? shell.SubType : null;

    public string Text => _element.Text;
    public string Tooltip => _element.Tooltip;

    public override List<UIElement> GetChildElements()
    {
        var list = new List<UIElement>();

        // Only containers have children, so other components return an empty list. Children that
        // TryParse does not accept are left out.
        if (_element is GuiVContainer sapGuiVContainer)
            foreach (var o in sapGuiVContainer.Children)
                if (TryParse(o, out var element))
                    list.Add(element);

        return list;
    }

    public override UIElement GetParent()
    {
        TryParse(_element.Parent, out var parentElement);

        return parentElement;
    }

    public override Rectangle GetRectangle()
    {
        return new Rectangle(_element.ScreenLeft, _element.ScreenTop, _element.Width, _element.Height);
    }

    public override string GetText()
    {
        switch (_element)
        {
            case GuiButton button:
                return string.IsNullOrEmpty(button.Text) ? button.Tooltip : button.Text;
            case GuiTextField textFieldElement:
                // An empty text field is described by its left label, then its right label, then
                // its accessibility text. A field that has text breaks out to the element's Text.
                if (string.IsNullOrEmpty(textFieldElement.Text))
                {
                    if (textFieldElement.LeftLabel != null)
                        return textFieldElement.LeftLabel.Text;

                    if (textFieldElement.RightLabel != null)
                        return textFieldElement.RightLabel.Text;

                    return textFieldElement.AccText;
                }

                break;
            case GuiShell shell:
                this.Log().Info("Shell element");
                this.Log().Info("Subtype: " + shell.SubType);
                this.Log().Info("Text: " + shell.Text);

                // Toolbars return their tooltip, text edits their content and grid views the
                // current cell's value. Other shells, and these when the cast fails, return Text
                // if SubType is empty and Tooltip otherwise.
                switch (shell.SubType)
                {
                    case "Toolbar":
                        return shell.Tooltip;
                    case "TextEdit":
                        if (shell is GuiTextedit textedit) return textedit.Text;

                        break;
                    case "GridView":
                        if (shell is GuiGridView gridView)
                            return gridView.GetCellValue(gridView.CurrentCellRow, gridView.CurrentCellColumn);

                        break;
                }

                return string.IsNullOrEmpty(shell.SubType) ? shell.Text : shell.Tooltip;
        }

        return _element.Text;
    }

    public override string GetXPathToElement()
    {
        return "/SapGuiElement[@Id='" + Id + "']";
    }

    public override void Highlight(int milliseconds = 0)
    {
        Task.Run(async () =>
        {
            _element.Visualize(true);
            await Task.Delay(milliseconds);
            _element.Visualize(false);
        });
    }

    public void Dispose()
    {
        // Releases the runtime wrapper of the COM object. Members read afterwards still go through
        // that released object.
        Marshal.ReleaseComObject(_element);
    }

    protected override string GetPropertyValue(string propertyName)
    {
        // ControlType joins the type and subtype, so GuiShell with GridView gives "GuiShell
        // (GridView)". Names not matched here, ProcessId among them, go to GetComProperty.
        return propertyName switch
        {
            "ControlType" => SubType == null ? Type : Type + " (" + SubType + ")",
            "Id" => Id,
            "Text" => Text,
            _ => GetComProperty(propertyName)
        };
    }

    protected override IEnumerable<string> GetPropertyNames()
    {
        yield return "ControlType";
        yield return "ProcessId";
        yield return "Id";
    }


    private string GetComProperty(string name)
    {
        var descriptors = TypeDescriptor.GetProperties(_element);
        if (descriptors.Count == 0)
            return null;

        // The name is matched case-insensitively. A missing property or a null value gives null.
        var property = descriptors.Find(name, true);
        if (property == null)
            return null;

        return property.GetValue(_element)?.ToString();
    }
}
