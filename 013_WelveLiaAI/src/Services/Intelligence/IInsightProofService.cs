/*
 * Builds a proof dossier for one insight over a business process's UTC window. ProofFactStatus
 * grades single facts, and ProofVerdict grades the overall outcome.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Narration;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Discovery;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

public interface IInsightProofService
{
    Task<InsightProofDossier> BuildAsync(
        PigInsight insight, Guid businessProcessId, DateTime fromUtc, DateTime toUtc, CancellationToken cancellationToken);
}

public enum ProofFactStatus { Info, Holds, Weakened, Failed }

public enum ProofVerdict { Unknown, Confirmed, Weakened, NotConfirmed }
