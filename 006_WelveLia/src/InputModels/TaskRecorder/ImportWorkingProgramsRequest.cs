/*
 * Working-programs import that adds nothing to the shared file import fields.
 */
namespace WelveLia.InputModels.TaskRecorder;

using WelveLia.InputModels.Shared;

public class ImportWorkingProgramsRequest : FileImportRequest;
