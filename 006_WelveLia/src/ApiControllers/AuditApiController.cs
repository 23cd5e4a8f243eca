namespace WelveLia.ApiControllers;

using Application.Interfaces.Core.Utilits;
using Domain.Core.Audit.Entities;
using Domain.Core.Audit.Enums;
using DTOs.Core;
using Infrastructure.Auth.ActionFilters;
using Infrastructure.Auth.Licence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Models.Audit;
using Services.Interfaces;
using Services.Interfaces.Audit;
using SerializationTypes;
using SerializationTypes.Responses;
using ViewModels.Audit;

/// <summary>
/// Controller for <see cref="AuditRecord"/> and <see cref="AuditSecurityRecord"/> entities.
/// </summary>
[Authorize]
[BaseLicensedResource]
[Route("api/v0/audits/[action]")]
[Produces("application/json")]
[Consumes("application/json")]
[Tags("Audit API")]
[ApiController]
public class AuditApiController : ControllerBase
{
    /// <summary>
    /// Actions are addressed by their ActionName under api/v0/audits/, so get-records is served at
    /// api/v0/audits/get-records.
    /// </summary>
    private IAuditService auditService;

    private ISecurityAuditService securityAuditService;

    private ISettingsService settingsService;

    private IDateTimeProvider dateTimeProvider;

    private IAuditArchivingService archivingService;

    /// <summary>
    /// Initializes a new instance of the <see cref="AuditApiController"/> class.
    /// </summary>
    /// <param name="auditService"><see cref="IAuditService"/> instance.</param>
    /// <param name="securityAuditService"><see cref="ISecurityAuditService"/> instance.</param>
    /// <param name="settingsService"><see cref="ISettingsService"/> instance.</param>
    /// <param name="dateTimeProvider"><see cref="IDateTimeProvider"/> instance.</param>
    /// <param name="auditArchivingService"><see cref="IAuditArchivingService"/> instance.</param>
    public AuditApiController(
        IAuditService auditService,
        ISecurityAuditService securityAuditService,
        ISettingsService settingsService,
        IDateTimeProvider dateTimeProvider,
        IAuditArchivingService auditArchivingService)
    {
        this.auditService = auditService;
        this.securityAuditService = securityAuditService;
        this.settingsService = settingsService;
        this.dateTimeProvider = dateTimeProvider;
        this.archivingService = auditArchivingService;
    }

    /// <summary>
    /// Returns all audit records per specified page.
    /// </summary>
    /// <remarks>
    /// Request body type: <see cref="AuditRecordsPaginator"/>.
    /// </remarks>
    /// <returns>On successful operation returns audit records object
    /// with audit records per page and total pages count.</returns>
    /// <response code="200">Successful operation returns <see cref="AuditRecordsPaginator"/> object.</response>
    /// <response code="403">Action is rejected with <see cref="ErrorResponse"/> object with error code and message.</response>
    [HttpPost]
    [ActionName("get-records")]
    [ActionAccessByPermission("ModuleAdminSubModulesLogsPrefixModuleActionsViewKey")]
    [ProducesResponseType(200, Type = typeof(AuditRecordsPaginator))]
    [ProducesResponseType(403, Type = typeof(ErrorResponse))]
    public async Task<IActionResult> GetAuditRecords([FromBody] AuditRecordsPaginator input, CancellationToken cancellationToken)
    {
        // ArchivingAvailable is not part of the page query. It is checked separately against the
        // current UTC time from the injected provider.
        var result = await this.auditService.GetAuditRecords(input);
        // Each log endpoint checks archiving for its own log type: Audit here, Security and Api in
        // the two endpoints below.
        result.ArchivingAvailable = await this.archivingService.HasRecordsForArchiving(AuditLogType.SessionsLog, dateTimeProvider.UtcNow, cancellationToken);
        return this.Ok(result);
    }

    /// <summary>
    /// Returns all audit records per specified page.
    /// </summary>
    /// <remarks>
    /// Request query type: <see cref="AuditSecurityRecordsRequest"/>.
    /// </remarks>
    /// <returns>On successful operation returns security audit records object
    /// with audit records per page and total pages count.</returns>
    /// <response code="200">Successful operation returns <see cref="SecurityAuditRecordsPaginator"/> object.</response>
    /// <response code="403">Action is rejected with <see cref="ErrorResponse"/> object with error code and message.</response>
    [HttpGet]
    [ActionName("get-security-records")]
    [ActionAccessByPermission("ModuleAdminSubModulesLogsPrefixModuleActionsViewKey")]
    [ProducesResponseType(200, Type = typeof(SecurityAuditRecordsPaginator))]
    [ProducesResponseType(403, Type = typeof(ErrorResponse))]
    public async Task<IActionResult> GetSecurityAuditRecords([FromQuery] AuditSecurityRecordsRequest input, CancellationToken cancellationToken)
    {
        // The filter is bound from the query string of a GET. The other two log endpoints read a
        // JSON body from a POST instead.
        var result = await this.securityAuditService.GetSecurityRecords(input, cancellationToken);
        // Same archiving check as above, for the security log.
        result.ArchivingAvailable = await this.archivingService.HasRecordsForArchiving(AuditLogType.SecurityLog, dateTimeProvider.UtcNow, cancellationToken);
        return this.Ok(result);
    }

    /// <summary>
    /// Returns all audit records per specified page.
    /// </summary>
    /// <remarks>
    /// Request body type: <see cref="ApiAuditRecordsPaginator"/>.
    /// </remarks>
    /// <returns>On successful operation returns api audit records object
    /// with audit records per page and total pages count.</returns>
    /// <response code="200">Successful operation returns <see cref="ApiAuditRecordsPaginator"/> object.</response>
    /// <response code="403">Action is rejected with <see cref="ErrorResponse"/> object with error code and message.</response>
    [HttpPost]
    [ActionName("get-api-calls-records")]
    [ActionAccessByPermission("ModuleAdminSubModulesLogsPrefixModuleActionsViewKey")]
    [ProducesResponseType(200, Type = typeof(ApiAuditRecordsPaginator))]
    [ProducesResponseType(403, Type = typeof(ErrorResponse))]
    public async Task<IActionResult> GetApiAuditRecords([FromBody] ApiAuditRecordsPaginator input, CancellationToken cancellationToken)
    {
        var result = await this.auditService.GetApiAuditRecords(input);
        // Same archiving check as above, for the API-call log.
        result.ArchivingAvailable = await this.archivingService.HasRecordsForArchiving(AuditLogType.ApiCallsLog, dateTimeProvider.UtcNow, cancellationToken);
        return this.Ok(result);
    }

    /// <summary>
    /// Collects all necessary technical data.
    /// </summary>
    /// <returns>.Zip file.</returns>
    /// <response code="200">It returns .zip file.</response>
    /// <response code="403">Action is rejected with <see cref="ErrorResponse"/> object with error code and message.</response>
    [ProducesResponseType(200, Type = typeof(FileContentResult))]
    [ProducesResponseType(403, Type = typeof(ErrorResponse))]
    [HttpGet]
    [ProLicensedResource]
    [ActionName("upload-technical-data")]
    public async Task<IActionResult> UploadTechnicalData()
    {
        // Takes a snapshot of all settings. They are serialized with default System.Text.Json
        // options, so property names keep their .NET casing in the string handed to the service.
        var settings = await this.settingsService.GetAllSettingsAsync();
        var settingsJson = System.Text.Json.JsonSerializer.Serialize(settings);

        // The service returns the bytes, content type and file name. FileDownloadName sends the
        // response as an attachment under that name.
        var upload = await this.auditService.UploadTechnicalData(settingsJson);
        return new FileContentResult(upload.Data, upload.Type)
        {
            FileDownloadName = upload.Name,
        };
    }
}
