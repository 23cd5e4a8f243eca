using Avalonia.Controls;
using Avalonia.Controls.Templates;
using TaskRecorder.ViewModels;

namespace TaskRecorder;

/// <summary>
/// Shows a view model through the view of the same name in Views.Controls (InfoViewModel → InfoView).
/// </summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        var name = data!.GetType().Name.Replace("ViewModel", "View");
        var type = Type.GetType("TaskRecorder.Views.Controls." + name);
        return type is null ? new TextBlock { Text = "Not found: " + name } : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
