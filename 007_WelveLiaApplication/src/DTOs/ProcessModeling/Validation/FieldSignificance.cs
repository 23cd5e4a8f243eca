using System.Xml.Schema;
using MongoDB.Bson;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

namespace WelveLia.Application.DTOs.ProcessModeling.Validation;

/// <summary>
/// Значимость поля при валидации импорта.
/// </summary>
public enum FieldSignificance { Main, Additional }
