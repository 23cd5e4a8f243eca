/*
 * Carries a restriction scope and its process-name filters, and writes the scope to JSON as its
 * enum name rather than a number.
 */
using System.Text.Json.Serialization;
using WelveLia.Shared.Models;

namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public record RecordingRestrictionDto(
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    RestrictionScope Scope,
    PolicyFilter[] ProcessNameFilters);
