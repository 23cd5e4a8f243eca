using WelveLia.Shared.Enums;

namespace WelveLia.ViewModels.Share
{
    /// <summary>
    /// Shared entity information
    /// </summary>
    /// <param name="SharedBy">Shared by user name</param>
    /// <param name="SharedAt">Shared at date time</param>
    /// <param name="Role">Share role</param>
    public record class SharedEntityInfoDto(string SharedBy, DateTime SharedAt, AccessRole Role);
}
