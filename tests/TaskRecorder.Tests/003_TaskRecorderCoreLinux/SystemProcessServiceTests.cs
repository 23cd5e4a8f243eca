using System.Diagnostics;
using TaskRecorder.Core.Linux.Services;
using Xunit;

namespace TaskRecorder.Tests.TaskRecorderCoreLinux;

public class SystemProcessServiceTests
{
    [Fact]
    public void ParentOfAChildProcessIsThisProcess()
    {
        using var child = Process.Start("sleep", "5");
        try
        {
            var service = new SystemProcessService();

            Assert.Equal(Environment.ProcessId, service.GetParent(child).Id);
            Assert.Equal(Environment.UserName, service.GetProcessOwner(child.Id));
            Assert.NotNull(service.GetParent(Process.GetCurrentProcess()));
        }
        finally
        {
            child.Kill();
        }
    }
}
