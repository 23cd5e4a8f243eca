using System.Runtime.InteropServices;

namespace TaskRecorder.Core.Windows.Abstract.External;

/// <summary>
/// WTS_INFO_CLASS, up to the values the code asks for.
/// </summary>
public enum WtsInfoClass
{
    WTSInitialProgram,
    WTSApplicationName,
    WTSWorkingDirectory,
    WTSOEMId,
    WTSSessionId,
    WTSUserName,
    WTSWinStationName,
    WTSDomainName
}

public static class Wtsapi32
{
    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
    public static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, WtsInfoClass infoClass, out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    public static extern void WTSFreeMemory(IntPtr memory);
}
