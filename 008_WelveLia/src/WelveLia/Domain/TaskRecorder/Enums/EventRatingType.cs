/*
 * Event ratings from Complete to Invalid; Complete is 0 and thus the default.
 */
namespace WelveLia.Domain.TaskRecorder.Enums;

public enum EventRatingType
{
    Complete,
    Partial,
    Broken,
    Invalid
}
