/*
 * Adds two partial unique indexes on DataSets in the BusinessKit schema. A Name must be unique
 * among rows without an OrgStructureId, and a Name and OrgStructureId pair must be unique among
 * rows that have one.
 */
using FluentMigrator;
using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Shared.Constants;

namespace WelveLia.Migrations.DataSet
{
    /// <summary>
    /// Миграция, которая создает для DataSet два уникальных индекса: Name и Name-OrgStructureId
    /// </summary>
    [Migration(2)]
    public partial class SeparateDataSetNameIndex : Migration
    {
        public override void Up()
        {
            string columnName = "Name";
            string orgColumn = "OrgStructureId";

            // Example: two rows named A with NULL OrgStructureId conflict, while A with NULL and A
            // with 1 do not, since each row falls under only one of the two indexes.
            Execute.Sql(@$"CREATE UNIQUE INDEX ""IX_DataSet_Name_OrgStructureNull"" 
ON ""{SchemaNames.BusinessKit}"".""DataSets"" (""{columnName}"") 
WHERE ""{orgColumn}"" IS NULL");

            Execute.Sql(@$"CREATE UNIQUE INDEX ""IX_DataSet_Name_OrgStructureNotNull"" 
ON ""{SchemaNames.BusinessKit}"".""DataSets"" (""{columnName}"", ""{orgColumn}"") 
WHERE ""{orgColumn}"" IS NOT NULL");
        }

        public override void Down()
        {
            Execute.Sql(@$"DROP INDEX IF EXISTS ""{SchemaNames.BusinessKit}"".""IX_DataSet_Name_OrgStructureNull""");
            Execute.Sql(@$"DROP INDEX IF EXISTS ""{SchemaNames.BusinessKit}"".""IX_DataSet_Name_OrgStructureNotNull""");
        }
    }
}
