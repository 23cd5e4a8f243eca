/*
 * Creates the PropertyIdMappings table in the BusinessKit schema, which maps each integer
 * OldPropertyId to a unique uuid NewPropertyId. It also adds a nullable FK_PropertyGuid uuid
 * column, with an index, to ProperyTable in the DataSets schema. Every statement is guarded with
 * IF NOT EXISTS or IF EXISTS, so Up and Down can run where part of the change already exists or is
 * missing.
 */
using FluentMigrator;
using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Shared.Constants;

namespace WelveLia.Migrations.EventSourcing
{
    [Migration(5)]
    public partial class AddPropertyIdMappingAndGuidColumn: Migration
    {
        public override void Up()
        {
            Execute.Sql
            (
                $@"    CREATE TABLE IF NOT EXISTS ""{SchemaNames.BusinessKit}"".""PropertyIdMappings"" (
        ""OldPropertyId"" integer NOT NULL,
        ""NewPropertyId"" uuid NOT NULL,
        ""MigratedAt"" timestamptz NOT NULL DEFAULT (now() at time zone 'UTC'),
        CONSTRAINT ""PK_PropertyIdMappings"" PRIMARY KEY (""OldPropertyId"")
    );"
            );

            // This unique index lets a new uuid be mapped from at most one old id, just as the
            // primary key allows each old id only one row.
            Execute.Sql
            (
    $@"    CREATE UNIQUE INDEX IF NOT EXISTS ""IX_PropertyIdMappings_NewPropertyId""
    ON ""{SchemaNames.BusinessKit}"".""PropertyIdMappings""(""NewPropertyId"");"
            );

            // The DO block adds the column only when ProperyTable exists in the DataSets schema,
            // so databases without that table pass this step unchanged.
            Execute.Sql
            (
                $@"    DO $$
    BEGIN
        IF EXISTS (
            SELECT 1 FROM information_schema.tables
            WHERE table_schema = '{SchemaNames.DataSets}' AND table_name = 'ProperyTable'
        ) THEN
            ALTER TABLE ""{SchemaNames.DataSets}"".""ProperyTable""
            ADD COLUMN IF NOT EXISTS ""FK_PropertyGuid"" UUID NULL;
        END IF;
    END $$;"
            );

            // This is guarded by the same check, so the index is created only where the column
            // above could have been added.
            Execute.Sql
            (
                $@"    DO $$
    BEGIN
        IF EXISTS (
            SELECT 1 FROM information_schema.tables
            WHERE table_schema = '{SchemaNames.DataSets}' AND table_name = 'ProperyTable'
        ) THEN
            CREATE INDEX IF NOT EXISTS ""IX_ProperyTable_FK_PropertyGuid""
            ON ""{SchemaNames.DataSets}"".""ProperyTable""(""FK_PropertyGuid"");
        END IF;
    END $$;"
            );

        }

        /// <summary>
        /// Down removes objects in the reverse order of Up: each index before its column or table.
        /// </summary>
        public override void Down()
        {
            Execute.Sql(
                @$"    DROP INDEX IF EXISTS ""{SchemaNames.DataSets}"".""IX_ProperyTable_FK_PropertyGuid"";"
            );

            Execute.Sql($@"    ALTER TABLE IF EXISTS ""{SchemaNames.DataSets}"".""ProperyTable""
    DROP COLUMN IF EXISTS ""FK_PropertyGuid"";"
            );

            Execute.Sql
            (
                $@"    DROP INDEX IF EXISTS ""{SchemaNames.BusinessKit}"".""IX_PropertyIdMappings_NewPropertyId"";"
            );

            Execute.Sql
            (
                $@"    DROP TABLE IF EXISTS ""{SchemaNames.BusinessKit}"".""PropertyIdMappings"";"
            );
        }
    }
}
