/*
 * Recalculates the SecondsCost column in two PostgreSQL tables with raw SQL, as an EF Core
 * migration for PSDatabaseContext. Up first walks every action template and stores the span in
 * whole seconds between its earliest and latest linked log events, or 0 when none are linked. Each
 * template runs in its own exception block, so an error rolls back only that row and the loop
 * continues. Up then sets each log node's cost from its start and end events.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20260611120720_FixSecondsCostFields")]
public partial class FixSecondsCostFields : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Вычисляем разницу (MAX-MIN) между событиями в шаблоне для поля SecondsCost.
        migrationBuilder.Sql(@"DO $$
DECLARE
    r RECORD;
    v_new_seconds INTEGER;
    v_error_msg TEXT;
    v_count INTEGER := 0;
BEGIN
    FOR r IN (SELECT ""Id"" FROM ""BusinessKit"".""TaskRecorderProjectActionsTemplates"") LOOP
        BEGIN
            SELECT COALESCE(
                EXTRACT(EPOCH FROM (MAX(le.""EventTime"") - MIN(le.""EventTime"")))::INTEGER, 
                0
            )
            INTO v_new_seconds
            FROM ""BusinessKit"".""TaskRecordProjectTaskTemplateEvent"" tte
            JOIN ""BusinessKit"".""TaskRecorderProjectLogEvents"" le ON tte.""EventId"" = le.""Id""
            WHERE tte.""ActionTemplateId"" = r.""Id"";

            UPDATE ""BusinessKit"".""TaskRecorderProjectActionsTemplates""
            SET ""SecondsCost"" = v_new_seconds
            WHERE ""Id"" = r.""Id"";

            v_count := v_count + 1;

        EXCEPTION WHEN OTHERS THEN
            GET STACKED DIAGNOSTICS v_error_msg = MESSAGE_TEXT;
        END;
    END LOOP;
END $$;");

        // ABS keeps the cost positive when the end event precedes the start. Nodes lacking either
        // matching event row are left unchanged by the join.
        migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""TaskRecorderProjectLogNodes"" ln
SET ""SecondsCost"" = ABS(EXTRACT(EPOCH FROM (le_end.""EventTime"" - le_start.""EventTime"")))::INTEGER 
FROM ""BusinessKit"".""TaskRecorderProjectLogEvents"" le_start,
     ""BusinessKit"".""TaskRecorderProjectLogEvents"" le_end
WHERE ln.""StartTaskEventId"" = le_start.""Id""
  AND ln.""EndTaskEventId"" = le_end.""Id"";");
    }

    /// <summary>
    /// Down is empty, so rolling back keeps the recalculated values instead of restoring the
    /// earlier ones.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
