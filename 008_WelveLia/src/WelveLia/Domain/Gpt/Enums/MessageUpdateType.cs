/*
 * Whether an update appends to a message or replaces it.
 */
namespace WelveLia.Domain.Gpt.Enums
{
    public enum MessageUpdateType
    {
        Append = 1,
        Replace = 2
    }
}
