/*
 * Extension that throws OperationCanceledException once cancellation of the token is requested.
 */
namespace WelveLia.Helpers;

public static class CancellationTokenHelper
{
    public static void CheckCancellationRequest(this CancellationToken cToken)
    {
        if (cToken.IsCancellationRequested)
        {
            cToken.ThrowIfCancellationRequested();
        }
    }
}
