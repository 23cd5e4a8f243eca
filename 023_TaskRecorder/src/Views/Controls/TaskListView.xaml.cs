/*
 * Caps the list's scroll area height to the screen holding the main window so the control fits on
 * a desktop display.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace TaskRecorder.Views.Controls
{
    public partial class TaskListView : UserControl
    {
        public TaskListView()
        {
            InitializeComponent();
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // The height falls back to 640 when there is no main window or screen, so a
                // 1040-high working area gives 840.
                var workingArea = desktop.MainWindow?.Screens.ScreenFromVisual(desktop.MainWindow)?.WorkingArea;
                ScrollViewerBlock.MaxHeight = workingArea.HasValue ? workingArea.Value.Height - 200 : 640;
            }
        }
    }
}
