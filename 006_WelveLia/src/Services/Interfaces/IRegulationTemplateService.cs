/*
 * Contract for regulation templates: list, read, create, update and delete templates, manage style
 * files and their folder, and export a template for a map and branch. Reads and exports take a
 * UserDto, while writes identify the user by id, as a Guid on create and a string elsewhere.
 * Export also takes a JWT string alongside the user, and create and upload return the new Guid.
 */
using Microsoft.AspNetCore.Http;
using WelveLia.InputModels.RegulationTemplates;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels;
using WelveLia.ViewModels.Storage;

namespace WelveLia.Services.Interfaces;

public interface IRegulationTemplateService
{
    Task<RegulationTemplateListItem[]> GetAllAsync(CancellationToken cancellationToken = default);
    Task<RegulationTemplateDetailResponse> GetByIdAsync(Guid id, UserDto user, CancellationToken cancellationToken = default);
    Task<Guid> CreateAsync(Guid userId, CreateRegulationTemplateRequest request, CancellationToken cancellationToken = default);
    Task UpdateAsync(Guid id, string userId, UpdateRegulationTemplateRequest request, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, string userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyCollection<StorageFileGetDto>> GetStyleFilesAsync(string userId, CancellationToken cancellationToken = default);
    Task<Guid> UploadStyleFileAsync(string userId, IFormFile file, CancellationToken cancellationToken = default);
    Task DeleteStyleFileAsync(string userId, Guid fileId, CancellationToken cancellationToken = default);
    Task<Guid> GetStyleFolderIdAsync(string userId, CancellationToken cancellationToken = default);
    Task<RegulationExportResult> ExportAsync(Guid id, Guid mapId, Guid branchId, UserDto user, string jwtToken, CancellationToken cancellationToken = default);
}
