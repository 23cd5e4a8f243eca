/*
 * Declares removing, restoring and checking imported maps by creation id.
 */
namespace WelveLia.Services.Interfaces;

public interface IMapImportService
{
    Task RemoveImportedMap(Guid creationId);
    Task RestoreImportedMap(Guid creationId);
    Task<bool> CheckForCreationId(Guid creationId);
}
