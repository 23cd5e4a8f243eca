using System.Drawing;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Tmds.DBus.Protocol;
using TaskRecorder.Core.Linux.Helpers;
using TaskRecorder.Shared.Extensions;
using TaskRecorder.Shared.Models.UIElement;

namespace TaskRecorder.Core.Linux;

/// <summary>
/// A desktop element of an accessible application, read over AT-SPI. Its XPath is the one
/// DbusXpathNavigator walks: roles as element names (spaces as '_'), and a Name, else an Index, attribute.
/// </summary>
[SupportedOSPlatform("linux")]
public class LinuxUIElement : UIElement
{
    private const string NullPath = "/org/a11y/atspi/null";
    private const int StateEnabled = 8, StateShowing = 25;

    private readonly LinuxApplication _application;
    private readonly IAccessible _accessible;
    private readonly Component _component;

    internal LinuxUIElement(LinuxApplication application, ObjectPath path)
    {
        _application = application;
        _accessible = application.RootAccessible.Service.CreateAccessible(path);
        _component = new Component(_accessible.Service, path);
    }

    private bool HasState(int state)
    {
        var states = _component.GetStateAsync().GetTaskResultSync();
        return states.Length > state / 32 && (states[state / 32] & (1u << (state % 32))) != 0;
    }

    public override bool IsEnabled => HasState(StateEnabled);

    public override bool IsOffScreen => !HasState(StateShowing);

    public override IntPtr NWHandle => _application.XWindow.Value;

    public override string Name => _accessible.GetNameAsync().GetTaskResultSync();

    public override string GetText() => Name ?? string.Empty;

    public override Rectangle GetRectangle() => _component.GetExtentsAsync().GetTaskResultSync();

    public override bool Exist()
    {
        try
        {
            return _accessible.GetRoleNameAsync().GetTaskResultSync() is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Shows a red frame over the element for the given time (1 s when 0).
    /// </summary>
    public override void Highlight(int milliseconds = 0)
    {
        var rect = GetRectangle();
        using var timeout = new CancellationTokenSource(milliseconds > 0 ? milliseconds : 1000);
        WindowHelper.ShowWindowAsync(() => new Avalonia.Controls.Window
        {
            Position = new PixelPoint(rect.X, rect.Y), Width = rect.Width, Height = rect.Height,
            WindowDecorations = WindowDecorations.None, Topmost = true, ShowActivated = false,
            Background = Avalonia.Media.Brushes.Transparent, BorderBrush = Avalonia.Media.Brushes.Red, BorderThickness = new Thickness(2),
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent]
        }, timeout.Token).GetAwaiter().GetResult();
    }

    public override string GetXPathToElement()
    {
        var steps = new List<UIElement> { this };
        steps.AddRange(GetAncestorsList());
        steps.Reverse();
        return string.Concat(steps.Select(step => ((LinuxUIElement)step).GetStep()));
    }

    private string GetStep()
    {
        var role = _accessible.GetRoleNameAsync().GetTaskResultSync().Replace(' ', '_');
        var name = Name;
        if (string.IsNullOrEmpty(name))
            return $"/{role}[@Index='{_accessible.GetIndexInParentAsync().GetTaskResultSync()}']";
        return name.Contains('\'') ? $"/{role}[@Name=\"{name}\"]" : $"/{role}[@Name='{name}']";
    }

    public override List<UIElement> GetChildElements() => _accessible.GetChildrenAsync().GetTaskResultSync()
        .Where(child => child.service == _accessible.Service.Destination && child.Reference.ToString() != NullPath)
        .Select(child => (UIElement)new LinuxUIElement(_application, child.Reference))
        .ToList();

    /// <summary>
    /// Null at the application's root, which the XPath starts below.
    /// </summary>
    public override UIElement GetParent()
    {
        if (_accessible.Path.ToString() == _application.RootPath.ToString())
            return null;
        var (_, path) = _accessible.GetParentAsync().GetTaskResultSync();
        var parent = path.ToString();
        return parent == NullPath || parent == _application.RootPath.ToString() ? null : new LinuxUIElement(_application, path);
    }

    protected override string GetPropertyValue(string propertyName) => propertyName switch
    {
        "Name" => Name,
        "Role" => _accessible.GetRoleNameAsync().GetTaskResultSync(),
        "AccessibleId" => _accessible.GetAccessibleIdAsync().GetTaskResultSync(),
        "Index" => _accessible.GetIndexInParentAsync().GetTaskResultSync().ToString(),
        _ => null
    };

    protected override IEnumerable<string> GetPropertyNames() => ["Name", "Role", "AccessibleId", "Index"];
}
