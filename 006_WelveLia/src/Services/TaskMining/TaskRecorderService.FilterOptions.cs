namespace WelveLia.Services.TaskMining;

public partial class TaskRecorderService
{
    // Values of TaskRecorderFilter.DialogMode and .DarkRecorderMode, in the order the filters name them.
    internal static class DialogModeOptions
    {
        public const int HasTaskRecording = 0;
        public const int HasNoTaskRecording = 1;
    }

    internal static class DarkRecorderModeOptions
    {
        public const int TickMode = 0;
        public const int ScreenLogging = 1;
        public const int Disabled = 2;
    }
}
