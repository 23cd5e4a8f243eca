/*
 * Event trigger kinds; None is zero, the value an uninitialized field holds.
 */
namespace WelveLia.Shared.Constants
{
    public enum EventTrigger
    {
        None,
        Message,
        Timer,
        Condition,
        Signal,
        Cancel,
        Error,
        Link,
        Compensation,
        Escalation,
        Complex,
        ParallelComplex,
        Terminate
    }
}
