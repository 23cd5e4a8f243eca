/*
 * Export request that must list at least one project id; Format is serialized as the enum name and
 * defaults to Xlsx.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

public record ExportEventLogRequestDto(
	[property: MinLength(1)]
	List<Guid> ProjectsIds,
	[property: JsonConverter(typeof(JsonStringEnumConverter))]
	ExportEventLogFormat Format = ExportEventLogFormat.Xlsx);
