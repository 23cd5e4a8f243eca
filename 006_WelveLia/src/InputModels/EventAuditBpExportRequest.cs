/*
 * Positional record naming one operation object by its name and id.
 */
namespace WelveLia.InputModels;

public record EventAuditBpExportRequest(
    string OperationObjectName,
    string OperationObjectId
);
