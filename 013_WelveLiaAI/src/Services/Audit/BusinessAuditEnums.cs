namespace WelveLia.AI.Services.Audit;

public enum BusinessAuditAction
{
    ProcessCreated, ProcessDeleted, EventLogUploaded, EventLogUploadQueued, DataSourceDeleted,
    BiExportGenerated, BiExportDeleted, CaseCreated, CaseApproved, CaseRejected,
    DuplicateClusterFound, ExplanationRequested, IntegrationAction, RecommendationCreated
}

public enum BusinessAuditOutcome { Success, Failure }
