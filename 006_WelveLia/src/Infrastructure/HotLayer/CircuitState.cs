/*
 * Circuit breaker states: closed, open and half-open. Closed is the default value.
 */
namespace WelveLia.Infrastructure.HotLayer;

public enum CircuitState
{
    Closed,
    Open,
    HalfOpen
}
