/*
 * Declares paged query data reads wrapped in an OperationResult, and a check of a file name's
 * extension against a data source type.
 */
using WelveLia.DTOs.Core.DownloadWizard;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.InputModels.DownloadWizard;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.Interfaces;

public interface IDownloadWizardService
{
    Task<OperationResult<QueryDataPagedDTO>> GetPagedQueryData(GetPagedFileDataRequest request);
    Task<bool> CheckFileExtensions(string nameWithExtension, DataSourceType fileType);
}
