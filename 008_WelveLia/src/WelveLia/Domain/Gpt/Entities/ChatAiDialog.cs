/*
 * Obsolete entity holding one user's dialog, with its date, context, model type and ChatAiMessage
 * rows.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Domain.Gpt.Entities;

[Obsolete]
public class ChatAiDialog
{
    [Key]
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public DateTime Date { get; set; }
    public string? Context { get; set; }
    public AiModelType AiModelType { get; set; }

    public List<ChatAiMessage> Messages { get; set; } = null!;
}
