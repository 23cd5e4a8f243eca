using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TaskRecorder.Views.Controls;

public class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
