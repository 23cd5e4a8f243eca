/*
 * Obsolete message entity tied to one ChatAiDialog through ChatAiDialogId, carrying data, context,
 * role, rating and date.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.Domain.Gpt.Entities;

[Obsolete]
public class ChatAiMessage
{
    [Key]
    public Guid Id { get; set; }
    public string? Data { get; set; }
    public string? Context { get; set; }
    public MessageContextType ContextType { get; set; }
    public MessageRoleType RoleType { get; set; }
    public MessageRateType RateType { get; set; }
    public DateTime Date { get; set; }
    public Guid? RequestId { get; set; }

    public Guid ChatAiDialogId { get; set; }

    /// <summary>
    /// The null-forgiving initializer only silences the warning; the value stays null until
    /// assigned.
    /// </summary>
    public ChatAiDialog ChatAiDialog { get; set; } = null!;
}
