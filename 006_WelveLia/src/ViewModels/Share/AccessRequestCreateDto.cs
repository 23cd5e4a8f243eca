namespace WelveLia.ViewModels.Share
{
    /// <summary>
    /// Data transfer object on access request creating
    /// </summary>
    /// <param name="Comment">Access request comment on shared entity</param>
    public record AccessRequestCreateDto(string? Comment = null);
}
