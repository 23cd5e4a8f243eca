/*
 * Removes the nullable ArchivedAt timestamp from ai.BusinessProcesses after copying the ids of
 * archived rows into a purge queue table. The Observability index, which Down shows filtered on
 * ArchivedAt, is dropped and rebuilt without a filter around the column change, and Down reverses
 * each step.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.AI.Migrations;
[DbContext(typeof(WelveLia.AI.Persistence.AiDbContext))]
[Migration("20261021212304_RemoveBusinessProcessArchive")]
public partial class RemoveBusinessProcessArchive : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // This must run before the column is dropped because it reads ArchivedAt. The queue table
        // is created only when at least one row is archived, and ON CONFLICT skips ids that are
        // already queued.
        migrationBuilder.Sql(
            """
            DO $$
            BEGIN
                IF EXISTS (SELECT 1 FROM ai."BusinessProcesses" WHERE "ArchivedAt" IS NOT NULL) THEN
                    CREATE TABLE IF NOT EXISTS ai."ArchivedBusinessProcessPurgeQueue" (
                        "BusinessProcessId" uuid NOT NULL PRIMARY KEY
                    );

                    INSERT INTO ai."ArchivedBusinessProcessPurgeQueue" ("BusinessProcessId")
                    SELECT "Id" FROM ai."BusinessProcesses" WHERE "ArchivedAt" IS NOT NULL
                    ON CONFLICT DO NOTHING;
                END IF;
            END $$;
            """);

        // The index's filter references ArchivedAt, so it is removed before the column and
        // recreated afterwards without a filter, now covering every row.
        migrationBuilder.DropIndex(
            name: "IX_BusinessProcesses_Observability",
            table: "BusinessProcesses",
            schema: "ai");

        migrationBuilder.DropColumn(
            name: "ArchivedAt",
            table: "BusinessProcesses",
            schema: "ai");

        migrationBuilder.CreateIndex(
            name: "IX_BusinessProcesses_Observability",
            table: "BusinessProcesses",
            column: "Observability",
            schema: "ai");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Queued ids are discarded here, and archive state is not restored from them.
        migrationBuilder.Sql(
            """
            DROP TABLE IF EXISTS ai."ArchivedBusinessProcessPurgeQueue";
            """);

        migrationBuilder.DropIndex(
            name: "IX_BusinessProcesses_Observability",
            table: "BusinessProcesses",
            schema: "ai");

        // The column is nullable with no default, so every row, including those archived before
        // Up, comes back with ArchivedAt null.
        migrationBuilder.AddColumn<DateTime>(
            name: "ArchivedAt",
            table: "BusinessProcesses",
            type: "timestamp with time zone",
            schema: "ai",
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_BusinessProcesses_Observability",
            table: "BusinessProcesses",
            column: "Observability",
            schema: "ai",
            filter: "\"ArchivedAt\" IS NULL");
    }
}
