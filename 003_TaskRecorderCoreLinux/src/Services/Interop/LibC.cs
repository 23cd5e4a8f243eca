using System.Runtime.InteropServices;

namespace TaskRecorder.Core.Linux.Services.Interop;

internal static class LibC
{
    [DllImport("libc")]
    internal static extern int getpid();

    [DllImport("libc")]
    internal static extern int getppid();
}
