using Avalonia.Controls;
using Avalonia.Markup.Xaml;


namespace TaskRecorder.Views.Controls;

/// <summary>
/// Only SendRecordStats is bound; the heading comes from a static resource.
/// </summary>
public class RecordingFinishedView : UserControl
{
    public RecordingFinishedView()
        => InitializeComponent();

    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
