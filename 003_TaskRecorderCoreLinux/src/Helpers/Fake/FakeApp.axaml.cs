/*
 * Minimal Avalonia application whose Initialize loads its companion XAML.
 */
using Avalonia;
using Avalonia.Markup.Xaml;

namespace TaskRecorder.Core.Linux.Helpers.Fake;

public class FakeApp : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
