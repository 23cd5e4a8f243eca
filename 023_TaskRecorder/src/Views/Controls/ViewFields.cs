using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TaskRecorder.Views.Controls;

// What Avalonia's name generator would give these two views; it is off because the other views write
// their own InitializeComponent.
public partial class RecordingView
{
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}

public partial class TaskListView
{
    private ScrollViewer ScrollViewerBlock = null!;

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        ScrollViewerBlock = this.FindControl<ScrollViewer>("ScrollViewerBlock")!;
    }
}
