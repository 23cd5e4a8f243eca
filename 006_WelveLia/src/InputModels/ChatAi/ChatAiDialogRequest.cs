/*
 * Holds one integer model selector for a chat dialog request.
 */
using WelveLia.Domain.Gpt;
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.InputModels.ChatAi
{
    public class ChatAiDialogRequest
    {
        public int Model { get; set; }
    }
}
