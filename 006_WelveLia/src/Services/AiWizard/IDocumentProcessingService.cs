/*
 * Contract for asynchronously processing a job's documents under the given options.
 */
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Services.AiWizard;

public interface IDocumentProcessingService
{
    Task ProcessDocumentsAsync(
        ProcessingJobDto job,
        ProcessingOptionsDto options,
        CancellationToken ct);
}
