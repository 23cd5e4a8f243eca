using System.Collections.Generic;

namespace WelveLia.Application.DTOs.Intelligence
{
    public sealed record AiStructuredMessage
    {
        public required string MessageId { get; init; }
        public required string SessionId { get; init; }
        /// <summary>
        /// Surface and Priority fall back to Chat and Normal when a sender omits them.
        /// </summary>
        public AiSurface Surface { get; init; } = AiSurface.Chat;
        public AiPriority Priority { get; init; } = AiPriority.Normal;
        public required IReadOnlyList<AiBlock> Blocks { get; init; }
        public AiMessageContext? Context { get; init; }
    }
}
