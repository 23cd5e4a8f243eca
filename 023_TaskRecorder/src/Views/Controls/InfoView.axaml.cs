using Avalonia.Controls;
using Avalonia.Markup.Xaml;


namespace TaskRecorder.Views.Controls;

/// <summary>
/// The markup binds Title, Description and ShowSpinner of an InfoViewModel.
/// </summary>
public class InfoView : UserControl
{
    public InfoView()
        => InitializeComponent();

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
