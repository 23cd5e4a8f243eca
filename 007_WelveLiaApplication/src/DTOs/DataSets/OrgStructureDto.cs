/*
 * Describes an org structure by id, data sets, template and business-roles flag; all four are
 * required, so every object initializer must set each one.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using System;
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.DataSets
{
    public class OrgStructureDto
    {
        public required Guid Id { get; set; }

        public required List<DataSetDto> DataSets { get; set; }

        public required OrgStructureTemplate OrgStructureTemplate { get; set; }

        public required bool IsBusinessRolesEnabled { get; set; }
    }
}
