/*
 * Fixed lowercase role names for chat messages, exposed as static properties of a nested class.
 */
namespace GPT.Core;

public class StaticValues
{
    public static class ChatMessageRoles
    {
        public static string System => "system";
        public static string User => "user";
        public static string Assistant => "assistant";
        public static string Tool => "tool";
        public static string Function => "function";
    }
}
