/*
 * Roles an event can take; None is the default zero value.
 */
namespace WelveLia.Shared.Constants
{
    public enum EventFunction
    {
        None,
        Initiator,
        Handler,
        BoundaryInterrupting,
        BoundaryNonInterrupting
    }
}
