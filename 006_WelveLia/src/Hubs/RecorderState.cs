/*
 * Recorder lifecycle states numbered 0 to 5. Ready is the default value.
 */
namespace WelveLia.Hubs;

public enum RecorderState
{
    Ready = 0,
    Recording = 1,
    Paused = 2,
    Stopped = 3,
    SendingData = 4,
    WaitForSend = 5
}
