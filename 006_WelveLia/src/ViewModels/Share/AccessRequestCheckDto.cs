using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Share
{
    /// <summary>
    /// Data transfer object on access request creating check result
    /// </summary>
    /// <param name="IsRequestCreated">Is request creating process finished successfully</param>
    /// <param name="Request">Created request</param>
    public record AccessRequestCheckDto(bool IsRequestCreated, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] AccessRequestGetDto? Request = null);
}
