/*
 * Extends the resource access rule creation record with separate read and edit license flags,
 * passing type, role and resource id to the base constructor.
 */
using WelveLia.Application.DTOs.ProcessModeling.Security;
using WelveLia.Shared.Enums;

namespace WelveLia.DTOs.Core.AccessAudit;

public record AccessResourceAuditDto(AccessRuleResourceType Type, AccessRole Role, string ResourceId, bool IsReadingUnavailableByLicense, bool IsEditingUnavailableByLicense) : CreateAccessRuleResourceDto(Type, Role, ResourceId);
