/*
 * Builds the data-source list for one business process. It checks reader access, loads the
 * process's ingestion jobs newest first, and recounts events and distinct cases from stored
 * ingestion events for manual-upload jobs only. The recounted figures then replace the job's
 * recorded counts when the DTOs are built.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Shared;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers.Ai;

public partial class BusinessProcessesController : ControllerBase
{
    /// <summary>
    /// Returns the Data sources linked to the specified business process, based on the ingestion
    /// jobs recorded for it. Ordered newest first.
    /// </summary>
    /// <param name="id">Business process identifier.</param>
    [HttpGet("{id:guid}/data-sources", Name = "GetBusinessProcessDataSources")]
    public async Task<IActionResult> GetDataSources(Guid id)
    {
        // The access check skips the licence test, and a failed check returns 403 before either
        // query runs.
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
            return Forbid();

        // The projection to an anonymous type fetches only the columns the DTO needs.
        var jobs = await _aiDbContext.IngestionJobs
            .AsNoTracking()
            .Where(job => job.BusinessProcessId == id)
            .OrderByDescending(job => job.CreatedAt)
            .Select(job => new
            {
                job.Id,
                job.UploadedFileName,
                job.SourceSystemTag,
                job.Source,
                job.Status,
                job.CreatedAt,
                job.EventsWritten,
                job.CasesCount
            })
            .ToListAsync(HttpContext.RequestAborted);

        // One grouped query counts events and distinct case ids for each manual-upload job of this
        // process. GroupBy gives unique JobId keys, so ToDictionary cannot hit duplicates.
        var countByJob = (await _aiDbContext.IngestionEvents
            .AsNoTracking()
            .Where(item => _aiDbContext.IngestionJobs.Any(job =>
                job.Id == item.JobId
                && job.BusinessProcessId == id
                && job.Source == IngestionSource.ManualUpload))
            .GroupBy(item => item.JobId)
            .Select(group => new
            {
                JobId = group.Key,
                Events = group.Count(),
                Cases = group.Select(item => item.CaseId).Distinct().Count()
            })
            .ToListAsync(HttpContext.RequestAborted))
            .ToDictionary(entry => entry.JobId);

        // A manual job with 5 stored events over 2 case ids reports 5 and 2. A job with no entry,
        // such as EventsWritten 120 and CasesCount null, reports 120 and 0.
        var response = jobs
            .Select(job => new BusinessProcessDataSourceDto(
                job.Id,
                job.UploadedFileName,
                job.SourceSystemTag,
                countByJob.TryGetValue(job.Id, out var counted) ? counted.Events : (int)job.EventsWritten,
                countByJob.TryGetValue(job.Id, out counted) ? counted.Cases : job.CasesCount ?? 0,
                job.CreatedAt,
                job.Source.ToString(),
                job.Status.ToString()
            ))
            .ToList();

        // The list may be empty when the process has no jobs.
        return Ok(response);
    }
}
