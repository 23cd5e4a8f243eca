/*
 * Makes the WorkTime column of general_v2.TaskRecorderWorkTime nullable and narrows its primary
 * key from (Id, WorkTime) to Id alone, while Down restores the composite key. Both directions drop
 * the key first and re-add it last, because PostgreSQL keeps every primary-key column NOT NULL.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260408074726_ChangeTaskRecorderWorkTimeToNullableType")]
    public partial class ChangeTaskRecorderWorkTimeToNullableType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // WorkTime cannot lose NOT NULL while it belongs to the key, so the key must go before
            // the column change.
            migrationBuilder.DropPrimaryKey(
                name: "TaskRecorderWorkTime_pkey",
                schema: "general_v2",
                table: "TaskRecorderWorkTime");

            // From here on, rows may store a null WorkTime.
            migrationBuilder.Sql("ALTER TABLE general_v2.\"TaskRecorderWorkTime\" ALTER COLUMN \"WorkTime\" DROP NOT NULL;");

            // Passing only oldComment leaves the new comment null, which removes the table
            // comment.
            migrationBuilder.AlterTable(
                name: "TaskRecorderWorkTime",
                schema: "general_v2",
                oldComment: "Работа пользователя в рамках конкретного проекта/задачи таскмайнинг (вспомогательная таблица)");

            // Id alone must now be unique, so rows that share an Id make this step fail.
            migrationBuilder.AddPrimaryKey(
                name: "TaskRecorderWorkTime_pkey",
                schema: "general_v2",
                table: "TaskRecorderWorkTime",
                column: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropPrimaryKey(
                name: "TaskRecorderWorkTime_pkey",
                schema: "general_v2",
                table: "TaskRecorderWorkTime");

            // Restores the table comment that Up removed.
            migrationBuilder.AlterTable(
                name: "TaskRecorderWorkTime",
                schema: "general_v2",
                comment: "Работа пользователя в рамках конкретного проекта/задачи таскмайнинг (вспомогательная таблица)",
                oldComment: "Работа пользователя в рамках конкретного проекта/задачи таскмайнинг (вспомогательная таблица)");

            // Adding this key sets WorkTime back to NOT NULL, so any row with a null WorkTime
            // makes this step fail.
            migrationBuilder.AddPrimaryKey(
                name: "TaskRecorderWorkTime_pkey",
                schema: "general_v2",
                table: "TaskRecorderWorkTime",
                columns: new[] { "Id", "WorkTime" });
        }
    }
}
