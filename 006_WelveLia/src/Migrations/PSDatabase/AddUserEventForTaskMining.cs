/*
 * Extends the BusinessKit schema with per-user event capture: a table of boolean mask settings, a
 * table of task records linked to TaskRecordSeriesList, and a table of user events that can point
 * at a task record and at a MatadataEvents row. The Up steps run in sequence and the order
 * matters. The default mask row is seeded and every existing ProcessSearchSettings row is pointed
 * at it before the foreign key on that column is added. Tables are created before anything
 * references them, and the foreign keys added to existing tables come last.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20240710132914_AddUserEventForTaskMining")]
public partial class AddUserEventForTaskMining : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing ProcessSearchSettings rows stay valid until the UPDATE below fills
        // the column in.
        migrationBuilder.AddColumn<int>(
            name: "EventMaskSettingId",
            schema: "BusinessKit",
            table: "ProcessSearchSettings",
            type: "integer",
            nullable: true);

        // Nullable, so existing MatadataEvents rows need no task record; rows left null are not
        // checked by the foreign key added at the end.
        migrationBuilder.AddColumn<int>(
            name: "UserTaskRecordId",
            schema: "BusinessKit",
            table: "MatadataEvents",
            type: "integer",
            nullable: true);

        // Each boolean column shares its name with one of the UserEvents columns created below;
        // the table holds flags for those fields.
        migrationBuilder.CreateTable(
            name: "UserEventMaskSetting",
            schema: "BusinessKit",
            columns: table => new
            {
                Id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                EventType = table.Column<bool>(type: "boolean", nullable: false),
                ProcessName = table.Column<bool>(type: "boolean", nullable: false),
                WindowTitle = table.Column<bool>(type: "boolean", nullable: false),
                ControlType = table.Column<bool>(type: "boolean", nullable: false),
                ControlContent = table.Column<bool>(type: "boolean", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_UserEventMaskSetting", x => x.Id);
            });

        // Seeds the mask row with explicit Id 1, which the UPDATE below relies on, with EventType,
        // ControlType and ControlContent set to true and ProcessName and WindowTitle set to false.
        migrationBuilder.InsertData(
            schema: "BusinessKit",
            table: "UserEventMaskSetting",
            columns: new[] { "Id", "EventType", "ProcessName", "WindowTitle", "ControlType", "ControlContent" },
            values: new object[] { 1, true, false, false, true, true });

        // Inserting an explicit Id does not advance the identity sequence, so without this the
        // first generated Id would again be 1 and fail on the primary key. Here MAX("Id") is 1, so
        // the next generated Id becomes 2.
        migrationBuilder.Sql("SELECT setval(pg_get_serial_sequence('\"BusinessKit\".\"UserEventMaskSetting\"', 'Id'), (SELECT MAX(\"Id\") FROM \"BusinessKit\".\"UserEventMaskSetting\"))");

        // Has no WHERE clause, so every existing ProcessSearchSettings row gets mask 1. Rows
        // inserted later keep null unless the application sets the column, because no column
        // default is defined.
        migrationBuilder.Sql("UPDATE \"BusinessKit\".\"ProcessSearchSettings\" SET \"EventMaskSettingId\" = 1");

        // Created before UserEvents and before the MatadataEvents foreign key, because both refer
        // to this table's Id.
        migrationBuilder.CreateTable(
            name: "UserTaskRecords",
            schema: "BusinessKit",
            columns: table => new
            {
                Id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                TaskRecordSeriesId = table.Column<int>(type: "integer", nullable: true),
                IsGrayRecord = table.Column<bool>(type: "boolean", nullable: false),
                IsEnrich = table.Column<bool>(type: "boolean", nullable: false),
                StartTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                EndTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                SynchronisationId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_UserTaskRecords", x => x.Id);
                // No delete action is given, so a TaskRecordSeriesList row cannot be deleted while
                // a task record still refers to it.
                table.ForeignKey(
                    name: "FK_UserTaskRecords_TaskRecordSeriesList_TaskRecordSeriesId",
                    column: x => x.TaskRecordSeriesId,
                    principalSchema: "BusinessKit",
                    principalTable: "TaskRecordSeriesList",
                    principalColumn: "Id");
            });

        // X and Y are non-nullable, while every text field, the jsonb AdditionalInfo and both
        // links are nullable. This allows an event to be stored without metadata or a task record.
        migrationBuilder.CreateTable(
            name: "UserEvents",
            schema: "BusinessKit",
            columns: table => new
            {
                Id = table.Column<int>(type: "integer", nullable: false)
                    .Annotation("Npgsql:ValueGenerationStrategy", Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                EventType = table.Column<int>(type: "integer", nullable: false),
                EventTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                ProcessName = table.Column<string>(type: "text", nullable: true),
                WindowTitle = table.Column<string>(type: "text", nullable: true),
                ControlType = table.Column<string>(type: "text", nullable: true),
                ControlContent = table.Column<string>(type: "text", nullable: true),
                ScreenshotId = table.Column<Guid>(type: "uuid", nullable: true),
                AdditionalInfo = table.Column<string>(type: "jsonb", nullable: true),
                XPath = table.Column<string>(type: "text", nullable: true),
                EventMask = table.Column<string>(type: "text", nullable: true),
                X = table.Column<int>(type: "integer", nullable: false),
                Y = table.Column<int>(type: "integer", nullable: false),
                MetadataId = table.Column<int>(type: "integer", nullable: true),
                UserTaskRecordId = table.Column<int>(type: "integer", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_UserEvents", x => x.Id);
                // References the existing MatadataEvents table. MatadataEvents also gains a link
                // to UserTaskRecords, so both tables can point at the same task record.
                table.ForeignKey(
                    name: "FK_UserEvents_MatadataEvents_MetadataId",
                    column: x => x.MetadataId,
                    principalSchema: "BusinessKit",
                    principalTable: "MatadataEvents",
                    principalColumn: "Id");
                // Requires UserTaskRecords to exist already, which is why that table is created
                // first.
                table.ForeignKey(
                    name: "FK_UserEvents_UserTaskRecords_UserTaskRecordId",
                    column: x => x.UserTaskRecordId,
                    principalSchema: "BusinessKit",
                    principalTable: "UserTaskRecords",
                    principalColumn: "Id");
            });

        // Each of these indexes covers a foreign key column, so lookups and integrity checks from
        // the referenced side do not need to scan the whole table.
        migrationBuilder.CreateIndex(
            name: "IX_ProcessSearchSettings_EventMaskSettingId",
            schema: "BusinessKit",
            table: "ProcessSearchSettings",
            column: "EventMaskSettingId");

        migrationBuilder.CreateIndex(
            name: "IX_MatadataEvents_UserTaskRecordId",
            schema: "BusinessKit",
            table: "MatadataEvents",
            column: "UserTaskRecordId");

        migrationBuilder.CreateIndex(
            name: "IX_UserEvents_MetadataId",
            schema: "BusinessKit",
            table: "UserEvents",
            column: "MetadataId");

        migrationBuilder.CreateIndex(
            name: "IX_UserEvents_UserTaskRecordId",
            schema: "BusinessKit",
            table: "UserEvents",
            column: "UserTaskRecordId");

        migrationBuilder.CreateIndex(
            name: "IX_UserTaskRecords_TaskRecordSeriesId",
            schema: "BusinessKit",
            table: "UserTaskRecords",
            column: "TaskRecordSeriesId");

        // Added only after UserTaskRecords exists. Existing rows pass the check because their new
        // UserTaskRecordId is null.
        migrationBuilder.AddForeignKey(
            name: "FK_MatadataEvents_UserTaskRecords_UserTaskRecordId",
            schema: "BusinessKit",
            table: "MatadataEvents",
            column: "UserTaskRecordId",
            principalSchema: "BusinessKit",
            principalTable: "UserTaskRecords",
            principalColumn: "Id");

        // Existing rows pass the check only because row 1 was seeded and assigned above. The name
        // ends in "~" because it is shortened to PostgreSQL's 63-character identifier limit.
        migrationBuilder.AddForeignKey(
            name: "FK_ProcessSearchSettings_UserEventMaskSetting_EventMaskSetting~",
            schema: "BusinessKit",
            table: "ProcessSearchSettings",
            column: "EventMaskSettingId",
            principalSchema: "BusinessKit",
            principalTable: "UserEventMaskSetting",
            principalColumn: "Id");
    }
}
