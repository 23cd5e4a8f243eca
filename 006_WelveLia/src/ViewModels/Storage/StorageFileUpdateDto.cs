/*
 * Record carrying only the alias value used to update a stored file.
 */
namespace WelveLia.ViewModels.Storage;

public record StorageFileUpdateDto(string Alias);
