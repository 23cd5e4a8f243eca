/*
 * Rates one AI response, given by id and model type; the dislike reasons, themes and comment are
 * optional and may be null.
 */
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.InputModels.ChatAi
{
    public class ChatAiMessageRateRequest
    {
        public AiModelType AiModelType { get; set; }

        public Guid ResponseId { get; set; }

        public MessageRateType RateType { get; set; }

        public List<string>? DislikeReasons { get; set; }

        public List<string>? DislikeThemes { get; set; }

        public string? Comment { get; set; }
    }
}
