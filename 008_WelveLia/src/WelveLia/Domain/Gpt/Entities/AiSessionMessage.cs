using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.Gpt.Enums;
using WelveLia.Domain.ProcessModeling.Entities;

namespace WelveLia.Domain.Gpt.Entities;

public class AiSessionMessage
{
    [Key]
    public Guid Id { get; set; }
    /// <summary>
    /// Text content of the message. Populated from the first Text block in <see cref="BlocksJson"/>;
    /// provided by the client for messages with <see cref="ContentType"/> = UiBlocks.
    /// </summary>
    public string? Message { get; set; }
    /// <summary>
    /// Raw UiBlockDto[] JSON. Populated for legacy client-facing messages with ContentType = UiBlocks
    /// and for debug-detailed rows (system / user / assistant / tool_call / tool_result);
    /// null on lightweight rows.
    /// For debug-detailed assistant rows the discriminator block (<c>&lcub;"type":"assistant-message"&rcub;</c>)
    /// is always the first element so consumers can locate it via Parse(RootElement[0]).
    /// </summary>
    public string? BlocksJson { get; set; }
    public AuthorRole Role { get; set; }
    /// <summary>
    /// ContentType decides where Message comes from: it is copied from the first Text block, or
    /// supplied by the client for UiBlocks.
    /// </summary>
    public MessageContentType ContentType { get; set; }
    /// <summary>OpenAI tool call id — preserved for tool_call and tool_result rows.</summary>
    public string? ToolCallId { get; set; }
    /// <summary>For tool_result rows, the originating tool name.</summary>
    public string? ToolName { get; set; }
    /// <summary>
    /// Null marks a root. Messages that share a parent form sibling branches; a cycle or a parent
    /// outside the session makes branch resolution throw.
    /// </summary>
    public Guid? ParentMessageId { get; set; }
    /// <summary>
    /// Client-provided JSON snapshot of the environment/props that made this
    /// message's callback's agent possible (Button actionType/data, Form dataType
    /// + config, menu ids). Populated once per callback, on its first
    /// lightweight row; null on continuation rows and client-facing rows.
    /// </summary>
    public string? RequestContextJson { get; set; }
    public AiSession? Session { get; set; }
    public Guid SessionId { get; set; }
    /// <summary>
    /// Null when the files are not loaded, which is different from an empty list.
    /// </summary>
    public List<StorageFile>? AttachedFiles { get; set; }
    /// <summary>
    /// This is nullable here, unlike AiSession.CreatedBy, so rows may have no author.
    /// </summary>
    public Guid? CreatedBy { get; set; }
    /// <summary>
    /// Set in UTC at construction; a stored value replaces it on load.
    /// </summary>
    public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
    public Guid? LastModifiedBy { get; set; }
    public DateTime? LastModifiedOn { get; set; }
    public DateTime? DeletedOn { get; set; }
    public Guid? DeletedBy { get; set; }
}
