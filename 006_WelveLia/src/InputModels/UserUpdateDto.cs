/*
 * Carries the editable profile fields of a user.
 */
namespace WelveLia.InputModels;

public record UserUpdateDto(
    string DisplayName,
    string UserName,
    string Email,
    bool Inactive,
    string Role,
    int[] Groups)
{
    /// <summary>
    /// Replaces a null Groups argument with an empty array, so a missing group list reads as empty.
    /// </summary>
    public int[] Groups { get; init; } = Groups ?? [];
}
