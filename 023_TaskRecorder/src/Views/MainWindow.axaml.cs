using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TaskRecorder.Views;

public class MainWindow : Window
{
    public MainWindow() => AvaloniaXamlLoader.Load(this);
}
