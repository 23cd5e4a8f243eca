using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TaskRecorder.Views.Controls;

public partial class RecordingView : UserControl
{
	public RecordingView() 
	{
		// Loads the markup, whose bindings need IsPaused, IsMinimizeWindow and the commands.
		InitializeComponent();
	}
}
