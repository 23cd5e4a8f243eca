/*
 * EF Core migration that merges duplicate dynamic cells in PostgreSQL. Cells sharing the same
 * Value, DynamicFieldId and RowIndex form a group, and the first id in each group's aggregated
 * array becomes the kept cell. Property links are repointed to that cell, and only then are the
 * group's other cells deleted.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Linq;

namespace WelveLia.Migrations.PSDatabase
{
	[DbContext(typeof(PSDatabaseContext))]
	[Migration("20240610092519_DeleteDirectoryDublicates")]
	public partial class DeleteDirectoryDublicates : Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// Groups with a NULL Value are never merged, because COUNT("Value") ignores NULLs and
			// the HAVING needs at least two. Example: cells 7, 9 and 12 share a value, field and
			// row, and aggregate as {7,9,12}. Links to 9 and 12 move to 7 unless that property
			// already links 7, which avoids a duplicate pair. The DELETE rebuilds the same
			// grouping and removes 9 and 12, skipping the kept id.
			migrationBuilder.Sql(
				"""
					UPDATE "BusinessKit"."DynamicCellProperty" dcp
					SET "KeyCellsId" = subquery2.NewCellId
					FROM (
						SELECT
    						unnest(ExistCellIds) AS OldCellId,
    						ReplaceId AS NewCellId
						FROM (
  							SELECT
								ARRAY_AGG(dc."Id") AS ExistCellIds,
								(ARRAY_AGG(dc."Id"))[1] AS ReplaceId,
								"Value",
								"DynamicFieldId",
								"RowIndex",
								COUNT("Value") AS Count
							FROM
							"BusinessKit"."DynamicCells" dc
      						JOIN
							"BusinessKit"."DynamicFields" df ON df."Id" = dc."DynamicFieldId"
      						GROUP BY
								"Value",
								"DynamicFieldId",
								"RowIndex"
      						HAVING
								COUNT("Value") >= 2
  							ORDER BY
								COUNT("Value") DESC
  						) AS subquery
					) AS subquery2
					WHERE
						dcp."KeyCellsId" = subquery2.OldCellId
  						AND NOT EXISTS (
							SELECT 1
							FROM "BusinessKit"."DynamicCellProperty" dcp_existing
							WHERE dcp_existing."PropertiesId" = dcp."PropertiesId"
							  AND dcp_existing."KeyCellsId" = subquery2.NewCellId
					    );
					    
					DELETE FROM "BusinessKit"."DynamicCells"
					WHERE "Id" IN (
						select oldcellid
						from (
							SELECT
								unnest(ExistCellIds) as OldCellId,
					            ReplaceId            as NewCellId
 							from (
 								SELECT
 									ARRAY_AGG(dc."Id") as ExistCellIds,
           							(ARRAY_AGG(dc."Id"))[1] as ReplaceId,
									"Value",
									"DynamicFieldId",
									"RowIndex",
									COUNT("Value") as Count
           						FROM "BusinessKit"."DynamicCells" dc
	      						JOIN "BusinessKit"."DynamicFields" df on df."Id" = dc."DynamicFieldId"
           						group by
					               "Value",
					               "DynamicFieldId",
					               "RowIndex"
           						having
					               COUNT ("Value") >= 2
           						order by
					               COUNT ("Value") DESC
					       ) as subquery
					   ) as subquery2
					   where OldCellId != NewCellId
					);
"""
				);
		}

		/// <summary>
		/// Rolling back does nothing, so merged links and deleted cells are not restored.
		/// </summary>
		protected override void Down(MigrationBuilder migrationBuilder)
		{

		}
	}
}
