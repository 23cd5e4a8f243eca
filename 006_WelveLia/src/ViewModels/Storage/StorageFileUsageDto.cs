
namespace WelveLia.ViewModels.Storage;

/// <summary>
/// A <see cref="SchemeStorageFile"/> or <see cref="DmnStorageFile"/> record
/// and its <see cref="SchemeEditorHistory"/> or <see cref="DmnEditorHistory"/> references
/// </summary>
public record StorageFileUsageDto(
    Guid Id, 
    string Title, 
    string Extension, 
    StorageFileUsageElementDto[] Elements);

/// <summary>
/// A <see cref="SchemeEditorHistory"/> snapshot (with title and map info)
/// or <see cref="DmnEditorHistory"/> snapshot (with title and map info)
/// </summary>
public record StorageFileUsageElementDto(Guid Id, string Title, StorageFileUsageMapDto Map);

/// <summary>
/// <see cref="SchemeStorageFile"/> with Title and Number 
/// or <see cref="DmnStorageFile"/> with Title and Number 
/// </summary>
public record StorageFileUsageMapDto(
    Guid Id, 
    string Title, 
    string Number);
