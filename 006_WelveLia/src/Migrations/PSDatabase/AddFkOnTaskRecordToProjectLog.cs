/*
 * An Entity Framework Core migration that turns TaskRecorderProjectLogs.SourceRecordId into an
 * optional reference to UserTaskRecords. Up makes the column nullable, clears values that match no
 * record, indexes the column and then adds the foreign key. Down undoes these steps in reverse
 * order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250930100738_AddFkOnTaskRecordToProjectLog")]
    /// <inheritdoc />
    public partial class AddFkOnTaskRecordToProjectLog : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This must run before the UPDATE below, because setting the column to NULL is
            // rejected while it is still NOT NULL. It also drops the old default of 0.
            migrationBuilder.AlterColumn<int>(
                name: "SourceRecordId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer",
                oldDefaultValue: 0);
            
            // 清除无效引用
            migrationBuilder.Sql(
                @"UPDATE ""BusinessKit"".""TaskRecorderProjectLogs"" TRPL 
SET ""SourceRecordId"" = NULL
WHERE
    NOT EXISTS (
        SELECT 1
        FROM ""BusinessKit"".""UserTaskRecords"" UTR 
        WHERE UTR.""Id"" = TRPL.""SourceRecordId""
    );"
            );

            // The index supports lookups and the ON DELETE SET NULL checks along the new foreign
            // key.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjectLogs_SourceRecordId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs",
                column: "SourceRecordId");

            // This only succeeds because of the UPDATE above: PostgreSQL checks existing rows when
            // it adds a constraint. With SetNull, deleting a UserTaskRecords row clears this
            // column instead of deleting the log.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjectLogs_UserTaskRecords_SourceRecordId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs",
                column: "SourceRecordId",
                principalSchema: "BusinessKit",
                principalTable: "UserTaskRecords",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key is dropped before its index and before the column becomes NOT NULL
            // again.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorderProjectLogs_UserTaskRecords_SourceRecordId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs");

            migrationBuilder.DropIndex(
                name: "IX_TaskRecorderProjectLogs_SourceRecordId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs");

            // This brings back NOT NULL with a default of 0. Ids that Up set to NULL are not
            // restored.
            migrationBuilder.AlterColumn<int>(
                name: "SourceRecordId",
                schema: "BusinessKit",
                table: "TaskRecorderProjectLogs",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);
        }
    }
}
