/*
 * Identifies a user and a resource together with its resource type and access role, and both enum
 * properties are read and written in JSON as their names rather than as numbers.
 */
using WelveLia.Shared.Enums;
using System.Text.Json.Serialization;


namespace WelveLia.DTOs.Core.AccessAudit;

public record AccessFilterByResourceDto(
    string UserId,
    string ResourceId, 
    [property: JsonConverter(typeof(JsonStringEnumConverter))] AccessRuleResourceType ResourceType,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] AccessRole AccessRole);
