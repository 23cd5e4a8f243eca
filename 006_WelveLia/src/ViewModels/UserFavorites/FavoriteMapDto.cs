/*
 * Favourite map record that passes Id and Title to its base. Number defaults to null and is left
 * out of the JSON when null.
 */
using System.Text.Json.Serialization;
using WelveLia.Shared.Models;

namespace WelveLia.ViewModels.UserFavorites
{
    public record FavoriteMapDto(
        Guid Id,
        int Version,
        string Title,
        bool IsSpace,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Number = null) : IdTitleDto<Guid>(Id, Title);
}
