/*
 * Tracks failures per API name and acts as a circuit breaker. RecordFailure counts failures and
 * opens the circuit on the tenth without an intervening success. CanMakeRequest refuses calls
 * while the circuit is open and closes it once more than five minutes have passed. RecordSuccess
 * resets it at any time. State for a name is created on first use by any method.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services;

public class ApiHealthMonitor
{
    private readonly ILogger<ApiHealthMonitor> _logger;
    private readonly ConcurrentDictionary<string, ApiStatus> _apiStatuses = new();

    private class ApiStatus
    {
        public int FailureCount;
        public DateTime LastFailure;
        public bool IsCircuitOpen;
        public DateTime CircuitOpenedAt;
    }

    public ApiHealthMonitor(ILogger<ApiHealthMonitor> logger)
    {
        _logger = logger;
    }

    public bool CanMakeRequest(string apiName)
    {
        // For example, a circuit opened four minutes ago returns false here. One opened five
        // minutes and one second ago is closed, its count is reset to zero, and true is returned.
        var status = _apiStatuses.GetOrAdd(apiName, _ => new ApiStatus());

        if (status.IsCircuitOpen)
        {
            var openDuration = DateTime.UtcNow - status.CircuitOpenedAt;
            // Circuit breaker is open, check if enough time has passed to retry
            if (openDuration > TimeSpan.FromMinutes(5))
            {
                // Close the circuit and reset the failure count
                status.IsCircuitOpen = false;
                status.FailureCount = 0;
                _logger.LogInformation("Circuit breaker for {ApiName} is now closed after {Duration}", apiName, openDuration);
                return true;
            }

            return false;
        }

        return true;
    }

    public void RecordSuccess(string apiName)
    {
        var status = _apiStatuses.GetOrAdd(apiName, _ => new ApiStatus());
        status.FailureCount = 0;
        status.IsCircuitOpen = false;
    }

    public void RecordFailure(string apiName, Exception exception)
    {
        var status = _apiStatuses.GetOrAdd(apiName, _ => new ApiStatus());
        status.FailureCount++;
        status.LastFailure = DateTime.UtcNow;

        _logger.LogWarning(exception, "API {ApiName} failure #{FailureCount}",
            apiName, status.FailureCount);

        // Open circuit breaker after 10 consecutive failures
        if (status.FailureCount >= 10 && !status.IsCircuitOpen)
        {
            status.IsCircuitOpen = true;
            status.CircuitOpenedAt = DateTime.UtcNow;
            _logger.LogError("Circuit breaker for {ApiName} is now OPEN after {FailureCount} failures",
                apiName, status.FailureCount);
        }
    }

    public (int requests, bool isCircuitOpen, DateTime? lastFailure) GetApiStats(string apiName)
    {
        var status = _apiStatuses.GetOrAdd(apiName, _ => new ApiStatus());
        // The first element is the failure count, and a LastFailure still at its default value is
        // reported as null.
        return (status.FailureCount, status.IsCircuitOpen,
                status.LastFailure != default ? status.LastFailure : null);
    }
}
