/*
 * Adds a nullable text column MachineName to BusinessKit.TaskRecorders and fills it from each
 * row's Name, while Down drops the column again.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
    {
        [DbContext(typeof(PSDatabaseContext))]
        [Migration("20240327081151_AddMaschineNameToTaskRecorder")]
        public partial class AddMaschineNameToTaskRecorder : Migration
        {
            protected override void Up(MigrationBuilder migrationBuilder)
            {
                // The column is nullable, so existing rows can receive it without a default value
                // before the backfill below runs.
                migrationBuilder.AddColumn<string>(
                    name: "MachineName",
                    schema: "BusinessKit",
                    table: "TaskRecorders",
                    type: "text",
                    nullable: true);

                // Runs after AddColumn because the column must exist first, and the double-quoted
                // identifiers keep their exact case.
                migrationBuilder.Sql(@"UPDATE ""BusinessKit"".""TaskRecorders"" SET ""MachineName"" = ""Name""");
            }

            protected override void Down(MigrationBuilder migrationBuilder)
            {
                // Dropping the column discards any MachineName values, while Name stays as it was.
                migrationBuilder.DropColumn(
                    name: "MachineName",
                    schema: "BusinessKit",
                    table: "TaskRecorders");
            }
        }
    }
