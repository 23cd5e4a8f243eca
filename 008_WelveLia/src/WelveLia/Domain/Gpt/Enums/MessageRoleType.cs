/*
 * Role of a message sender: User is 0, Assistent is 1.
 */
namespace WelveLia.Domain.Gpt.Enums
{
    public enum MessageRoleType
    {
        User = 0,
        Assistent = 1
    }
}
