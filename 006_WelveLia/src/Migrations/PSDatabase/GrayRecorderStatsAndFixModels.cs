/*
 * Adds a nullable SecondsCost column to two recorder node tables and to action templates, fills it
 * from recorded event times, then renames the node tables' start and end columns to event columns.
 * Up runs strictly in order. It adds the columns, links each type-20 node to its first and last
 * matching log event, turns the gap between those events into seconds, and copies each template's
 * largest node cost onto the template. It then repeats the node steps for the GrayRecorder tables,
 * empties GrayRecorderLogs and finally renames. Down drops the three columns and restores the old
 * column names.
 */
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using System;
using WelveLia.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20230912070349_GrayRecorderStatsAndFixModels")]
    public partial class GrayRecorderStatsAndFixModels : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows take NULL, and nodes the later updates do not fill stay
            // NULL.
            migrationBuilder.AddColumn<int>(
                name: "SecondsCost",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "SecondsCost",
                schema: "BusinessKit",
                table: "TaskRecorderProjectActionsTemplates",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "SecondsCost",
                schema: "BusinessKit",
                table: "GrayRecorderLogNodes",
                type: "integer",
                nullable: true);
            // The start event is the first template event by SortSequence whose Type, Info and
            // TargetName match an event of the node's own log. Only nodes with NodeType 20 are
            // updated. If nothing matches, the subquery returns no row and the column is set to
            // NULL.
            migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""TaskRecorderProjectLogNodes"" as trln
				SET ""StartTaskNodeId"" = 
				(SELECT tle.""Id"" FROM ""BusinessKit"".""TaskRecorderProjectLogNodes"" as tr
					JOIN ""BusinessKit"".""TaskRecorderProjectActionsTemplates"" tpa
					ON tpa.""Id"" = tr.""ActionTemplateId""
					JOIN ""BusinessKit"".""TaskRecordProjectTaskTemplateEvent"" tpe
					ON tpe.""ActionTemplateId"" = tpa.""Id""
				 	JOIN ""BusinessKit"".""TaskRecorderProjectLogEvents"" tle
				 	ON tle.""Type"" = tpe.""Type""
				 	AND tle.""Info"" = tpe.""Info""
				 	AND tle.""TargetName"" = tpe.""TargetName""
				 	AND tle.""SourceLogId"" = tr.""SourceLogId""
					WHERE tr.""Id"" = trln.""Id""
					ORDER BY tr.""Id"", tpe.""SortSequence""
					LIMIT 1)
				WHERE trln.""NodeType"" = 20;");
		 	// Same match as the start-event update, but SortSequence is sorted descending, so the
		 	// highest-sequence matching template event wins. For example, matches at sequences 1,
		 	// 2 and 3 give the start event for 1 and the end event for 3. With only one match,
		 	// start and end name the same event.
		 	migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""TaskRecorderProjectLogNodes"" as trln
				SET ""EndTaskNodeId"" = 
				(SELECT tle.""Id"" FROM ""BusinessKit"".""TaskRecorderProjectLogNodes"" as tr
					JOIN ""BusinessKit"".""TaskRecorderProjectActionsTemplates"" tpa
					ON tpa.""Id"" = tr.""ActionTemplateId""
					JOIN ""BusinessKit"".""TaskRecordProjectTaskTemplateEvent"" tpe
					ON tpe.""ActionTemplateId"" = tpa.""Id""
				 	JOIN ""BusinessKit"".""TaskRecorderProjectLogEvents"" tle
				 	ON tle.""Type"" = tpe.""Type""
				 	AND tle.""Info"" = tpe.""Info""
				 	AND tle.""TargetName"" = tpe.""TargetName""
				 	AND tle.""SourceLogId"" = tr.""SourceLogId""
					WHERE tr.""Id"" = trln.""Id""
					ORDER BY tr.""Id"", tpe.""SortSequence"" DESC
					LIMIT 1)
				WHERE trln.""NodeType"" = 20;");
		 	// Reads the StartTaskNodeId and EndTaskNodeId values just written, so it must run
		 	// after the two updates above. Each endpoint's time is taken from a UI click at the
		 	// same EventTime, or else from a keyboard input. The cost is the absolute gap, rounded
		 	// to whole seconds. For example, a start click at 10:00:05 and an end keyboard input
		 	// at 10:00:35 give 30, and the reversed pair also gives 30. If either endpoint has no
		 	// click or keyboard row at its time, COALESCE yields NULL and so does the cost.
		 	migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""TaskRecorderProjectLogNodes"" trpln
				SET ""SecondsCost""=(
					SELECT cast(ABS(EXTRACT(EPOCH FROM (COALESCE(uce2.""EventTime"", kce2.""EventTime"") - COALESCE(uce.""EventTime"", kce.""EventTime"")))) as bigint)
					FROM ""BusinessKit"".""TaskRecorderProjectLogNodes"" as ln
					LEFT JOIN ""BusinessKit"".""TaskRecorderProjectLogEvents"" ple
					on ln.""StartTaskNodeId"" = ple.""Id""
					LEFT JOIN ""BusinessKit"".""TaskRecorderProjectLogEvents"" plewq
					on ln.""EndTaskNodeId"" = plewq.""Id""
					FULL OUTER JOIN ""BusinessKit"".""UIClickEvents"" uce
					on ple.""EventTime"" = uce.""EventTime""
					FULL OUTER JOIN ""BusinessKit"".""KeyboardInputEvents"" kce
					on ple.""EventTime"" = kce.""EventTime""
					FULL OUTER JOIN ""BusinessKit"".""UIClickEvents"" uce2
					on plewq.""EventTime"" = uce2.""EventTime""
					FULL OUTER JOIN ""BusinessKit"".""KeyboardInputEvents"" kce2
					on plewq.""EventTime"" = kce2.""EventTime""
					WHERE ln.""Id"" = trpln.""Id""
					LIMIT 1
				)
				WHERE trpln.""NodeType"" = 20;");
			// Must follow the node cost update. Every template, whatever the node type, takes the
			// largest SecondsCost among TaskRecorderProjectLogNodes that reference it. NULLS LAST
			// keeps a NULL cost from sorting first under DESC. The template gets NULL only when no
			// referencing node has a cost or no node references it. GrayRecorder nodes do not feed
			// this value.
			migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""TaskRecorderProjectActionsTemplates"" as uat
				   SET ""SecondsCost""=(SELECT ""SecondsCost"" FROM ""BusinessKit"".""TaskRecorderProjectLogNodes"" trln
				   WHERE trln.""ActionTemplateId"" = uat.""Id""
				   ORDER BY trln.""SecondsCost"" DESC NULLS LAST
				   LIMIT 1);");
		 	// Same start-event match as for TaskRecorderProjectLogNodes. Node and event rows come
		 	// from the GrayRecorder tables, while templates and template events are shared with
		 	// the other node table.
		 	migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""GrayRecorderLogNodes"" as trln
				SET ""StartTaskNodeId"" = 
				(SELECT tle.""Id"" FROM ""BusinessKit"".""GrayRecorderLogNodes"" as tr
					JOIN ""BusinessKit"".""TaskRecorderProjectActionsTemplates"" tpa
					ON tpa.""Id"" = tr.""ActionTemplateId""
					JOIN ""BusinessKit"".""TaskRecordProjectTaskTemplateEvent"" tpe
					ON tpe.""ActionTemplateId"" = tpa.""Id""
				 	JOIN ""BusinessKit"".""GrayRecorderLogEvents"" tle
				 	ON tle.""Type"" = tpe.""Type""
				 	AND tle.""Info"" = tpe.""Info""
				 	AND tle.""TargetName"" = tpe.""TargetName""
				 	AND tle.""SourceLogId"" = tr.""SourceLogId""
					WHERE tr.""Id"" = trln.""Id""
					ORDER BY tr.""Id"", tpe.""SortSequence""
					LIMIT 1)
				WHERE trln.""NodeType"" = 20;");
		 	// End event for GrayRecorder nodes: the highest SortSequence match, as for the other
		 	// node table.
		 	migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""GrayRecorderLogNodes"" as trln
				SET ""EndTaskNodeId"" = 
				(SELECT tle.""Id"" FROM ""BusinessKit"".""GrayRecorderLogNodes"" as tr
					JOIN ""BusinessKit"".""TaskRecorderProjectActionsTemplates"" tpa
					ON tpa.""Id"" = tr.""ActionTemplateId""
					JOIN ""BusinessKit"".""TaskRecordProjectTaskTemplateEvent"" tpe
					ON tpe.""ActionTemplateId"" = tpa.""Id""
				 	JOIN ""BusinessKit"".""GrayRecorderLogEvents"" tle
				 	ON tle.""Type"" = tpe.""Type""
				 	AND tle.""Info"" = tpe.""Info""
				 	AND tle.""TargetName"" = tpe.""TargetName""
				 	AND tle.""SourceLogId"" = tr.""SourceLogId""
					WHERE tr.""Id"" = trln.""Id""
					ORDER BY tr.""Id"", tpe.""SortSequence"" DESC
					LIMIT 1)
				WHERE trln.""NodeType"" = 20;");
		 	// Depends on the GrayRecorder start and end ids set by the two updates above. The cost
		 	// is derived the same way as for TaskRecorderProjectLogNodes.
		 	migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""GrayRecorderLogNodes"" trpln
				SET ""SecondsCost""=(
					SELECT cast(ABS(EXTRACT(EPOCH FROM (COALESCE(uce2.""EventTime"", kce2.""EventTime"") - COALESCE(uce.""EventTime"", kce.""EventTime"")))) as bigint)
					FROM ""BusinessKit"".""GrayRecorderLogNodes"" as ln
					LEFT JOIN ""BusinessKit"".""GrayRecorderLogEvents"" ple
					on ln.""StartTaskNodeId"" = ple.""Id""
					LEFT JOIN ""BusinessKit"".""GrayRecorderLogEvents"" plewq
					on ln.""EndTaskNodeId"" = plewq.""Id""
					FULL OUTER JOIN ""BusinessKit"".""UIClickEvents"" uce
					on ple.""EventTime"" = uce.""EventTime""
					FULL OUTER JOIN ""BusinessKit"".""KeyboardInputEvents"" kce
					on ple.""EventTime"" = kce.""EventTime""
					FULL OUTER JOIN ""BusinessKit"".""UIClickEvents"" uce2
					on plewq.""EventTime"" = uce2.""EventTime""
					FULL OUTER JOIN ""BusinessKit"".""KeyboardInputEvents"" kce2
					on plewq.""EventTime"" = kce2.""EventTime""
					WHERE ln.""Id"" = trpln.""Id""
					LIMIT 1
				)
				WHERE trpln.""NodeType"" = 20;");
			
            // In PostgreSQL, CASCADE also truncates every table whose foreign keys reference
            // GrayRecorderLogs, so rows in those tables go too.
            migrationBuilder.Sql(@"TRUNCATE TABLE ""BusinessKit"".""GrayRecorderLogs"" CASCADE");
			
			// The renames come last because every raw SQL statement above still uses the
			// StartTaskNodeId and EndTaskNodeId names. A rename keeps the stored ids, so the event
			// ids written above survive under the new names.
			migrationBuilder.RenameColumn(
				name: "StartTaskNodeId",
				schema: "BusinessKit",
				table: "TaskRecorderProjectLogNodes",
				newName: "StartTaskEventId");
			
            migrationBuilder.RenameColumn(
				name: "EndTaskNodeId",
				schema: "BusinessKit",
				table: "TaskRecorderProjectLogNodes",
				newName: "EndTaskEventId");
				
			migrationBuilder.RenameColumn(
				name: "StartTaskNodeId",
				schema: "BusinessKit",
				table: "GrayRecorderLogNodes",
				newName: "StartTaskEventId");
			
            migrationBuilder.RenameColumn(
				name: "EndTaskNodeId",
				schema: "BusinessKit",
				table: "GrayRecorderLogNodes",
				newName: "EndTaskEventId");
        }

        /// <summary>
        /// Reverses the schema only. SecondsCost values are lost with their columns, and the
        /// renamed columns keep the event ids written by Up. Rows truncated from GrayRecorderLogs
        /// are not brought back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "SecondsCost",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogNodes");

            migrationBuilder.DropColumn(
                name: "SecondsCost",
                schema: "BusinessKit",
                table: "TaskRecorderProjectActionsTemplates");

            migrationBuilder.DropColumn(
                name: "SecondsCost",
                schema: "BusinessKit",
                table: "GrayRecorderLogNodes");
			
			// Restores the StartTaskNodeId and EndTaskNodeId names on both node tables. Dropping
			// SecondsCost first does not affect these renames.
			migrationBuilder.RenameColumn(
				name: "StartTaskEventId",
				schema: "BusinessKit",
				table: "TaskRecorderProjectLogNodes",
				newName: "StartTaskNodeId");
			
            migrationBuilder.RenameColumn(
				name: "EndTaskEventId",
				schema: "BusinessKit",
				table: "TaskRecorderProjectLogNodes",
				newName: "EndTaskNodeId");
				
			migrationBuilder.RenameColumn(
				name: "StartTaskEventId",
				schema: "BusinessKit",
				table: "GrayRecorderLogNodes",
				newName: "StartTaskNodeId");
			
            migrationBuilder.RenameColumn(
				name: "EndTaskEventId",
				schema: "BusinessKit",
				table: "GrayRecorderLogNodes",
				newName: "EndTaskNodeId");

        }
    }
}
