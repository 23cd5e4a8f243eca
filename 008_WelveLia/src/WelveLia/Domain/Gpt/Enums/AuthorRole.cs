/*
 * Roles a message author can hold, numbered one to five.
 */
namespace WelveLia.Domain.Gpt.Enums
{
    public enum AuthorRole
    {
        System = 1,
        Assistant = 2,
        User = 3,
        Tool = 4,
        Unknown = 5
    }
}
