using WelveLia.Shared.Operations;
using Xunit;

namespace WelveLia.Tests.WelveLiaShared;

public class OperationResultTests
{
    [Fact]
    public void Factories_set_the_status_that_callers_switch_on()
    {
        var ex = new InvalidOperationException();
        IOperationResult<string> failed = OperationResult.Error<string>(ex);
        Assert.Equal(StatusOperation.Exception, failed.Status);
        Assert.Same(ex, failed.Exception);
        Assert.Null(failed.Result);

        IOperationResult<int> ok = OperationResult.Success(5);
        Assert.Equal((StatusOperation.Success, 5), (ok.Status, ok.Result));
        Assert.Null(ok.Exception);

        Assert.Equal(StatusOperation.NotFound, OperationResult.NotFound<int>().Status);
        Assert.Equal(StatusOperation.Aborted, OperationResult.Abort().Status);
    }
}
