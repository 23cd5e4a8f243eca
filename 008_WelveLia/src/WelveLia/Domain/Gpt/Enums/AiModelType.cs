/*
 * AI model choices with explicit values 10, 13, 14 and 15; Descriptions give display names.
 */
using System.ComponentModel;

namespace WelveLia.Domain.Gpt.Enums
{
    public enum AiModelType
    {
        [Description("ChatGPT")] ChatGPT = 10,
        [Description("YaGPT")] YaGPT = 13,
        [Description("GigaChat")] GigaChat = 14,
        [Description("BeldaVio")] BeldaVio = 15
    }
}
