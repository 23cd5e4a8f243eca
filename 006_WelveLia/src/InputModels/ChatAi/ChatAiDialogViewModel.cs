/*
 * Pairs a chat dialog's Guid id with its title for display.
 */
using WelveLia.Domain.Gpt;

namespace WelveLia.InputModels.ChatAi
{
    public class ChatAiDialogViewModel
    {
        public Guid Id { get; set; }

        public string Title { get; set; }
    }
}
