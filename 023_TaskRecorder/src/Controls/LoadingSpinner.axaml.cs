/*
 * Code-behind for a user control whose layout is loaded from its XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TaskRecorder.Controls
{
    public class LoadingSpinner : UserControl
    {
        public LoadingSpinner()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
