/*
 * Immutable record describing one stored file, with an optional alias.
 */
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Storage;

public record StorageFileGetDto(
    Guid Id,
    string Title,
    string Extension,
    DateTime DateCreated,
    long Length,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string Alias = null);
