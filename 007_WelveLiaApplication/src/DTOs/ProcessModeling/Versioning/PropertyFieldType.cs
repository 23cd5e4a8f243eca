/*
 * Kinds of value source a property field can draw on in versioning DTOs.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Validation;
using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.Application.DTOs.TaskRecorder.RecordingRules;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

public enum PropertyFieldType
{
    /// <summary>
    /// Values start at 0 and are explicit, so reordering members does not change their numeric
    /// values.
    /// </summary>
    Catalog = 0,
    OrgStruct = 1,
    File = 2,
    Template = 3,
}
