using Avalonia.Data.Converters;
using Avalonia.Media;

namespace TaskRecorder.Controls;

public static class BoolBrush
{
    /// <summary>
    /// Green while the recorder is online, grey otherwise.
    /// </summary>
    public static readonly IValueConverter Online =
        new FuncValueConverter<bool, IBrush>(x => x ? Brushes.LimeGreen : Brushes.Gray);
}
