/*
 * Declares, in part of an Entity Framework Core migration class, the names of two
 * RegulationTemplates indexes: one keyed on TenantId and NameLower, one on NameLower alone.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase
{
    public partial class RestoreRegulationTemplateUniqueNameIndex : Migration
    {
        /// <summary>
        /// Index name whose key pairs TenantId with NameLower.
        /// </summary>
        private const string OldIndexName = "IX_RegulationTemplates_TenantId_NameLower";
        /// <summary>
        /// Index name whose key is NameLower without TenantId.
        /// </summary>
        private const string IndexName = "IX_RegulationTemplates_NameLower";
    }
}
