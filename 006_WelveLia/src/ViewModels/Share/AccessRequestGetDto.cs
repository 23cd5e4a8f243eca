using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Share
{
    /// <summary>
    /// Data transfer object on access request getting
    /// </summary>
    /// <param name="AccessRequestId">Access request identifier</param>
    /// <param name="UserId">Access request requestor user identifier</param>
    /// <param name="Comment">Access request comment on shared entity</param>
    public record AccessRequestGetDto(Guid AccessRequestId, string UserId, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Comment = null);
}
