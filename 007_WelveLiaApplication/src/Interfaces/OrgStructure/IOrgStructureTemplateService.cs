/*
 * Declares one synchronous call that builds an OrgStructTemplateDto from a template and the
 * business-roles flag.
 */
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.Interfaces.OrgStructure;

public interface IOrgStructureTemplateService
{
    OrgStructTemplateDto BuildTemplate(OrgStructureTemplate template, bool isBusinessRolesEnabled);
}
