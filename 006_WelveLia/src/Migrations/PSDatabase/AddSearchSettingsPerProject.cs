/*
 * Replaces the single global search-settings row with one settings row per project, each with its
 * own event mask, and links every project to its row. Up first drops the old mask foreign key,
 * renames and adds columns, and adds a nullable SearchSettingsId to projects. A PL/pgSQL block
 * then copies the old mask flags, deletes the old rows and creates a mask and a settings row for
 * every project. Up ends by making SearchSettingsId NOT NULL and unique and adding cascading
 * foreign keys, while Down undoes the schema changes in roughly reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20260507140048_AddSearchSettingsPerProject")]
    public partial class AddSearchSettingsPerProject : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1. Снимаем FK — иначе нельзя удалить строки из UserEventMaskSetting
            migrationBuilder.DropForeignKey(
                name: "FK_ProcessSearchSettings_UserEventMaskSetting_EventMaskSetting~",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            // Dropped without carrying values over, since the data step below deletes every
            // ProcessSearchSettings row anyway.
            migrationBuilder.DropColumn(
                name: "EnabledNotifications",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            // The data step inserts into EnabledAutoUpdate by this name, so the rename must run
            // before it; every row created there sets the column to true.
            migrationBuilder.RenameColumn(
                name: "IsRequireAdminForExit",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                newName: "EnabledAutoUpdate");

            // Both the SQL join on pss.EventMaskId and the new foreign key use this name, so the
            // rename has to come first.
            migrationBuilder.RenameColumn(
                name: "EventMaskSettingId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                newName: "EventMaskId");

            // Keeps the index name in step with the renamed column; Down renames it back under
            // this exact name.
            migrationBuilder.RenameIndex(
                name: "IX_ProcessSearchSettings_EventMaskSettingId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                newName: "IX_ProcessSearchSettings_EventMaskId");

            // Added as nullable so existing project rows can take the column before any settings
            // row exists for them; the data step fills it and the AlterColumn below then makes it
            // NOT NULL.
            migrationBuilder.AddColumn<int>(
                name: "SearchSettingsId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "integer",
                nullable: true);

            // A NOT NULL column added to a table that may hold rows needs a default; existing rows
            // get 0 here, though the data step deletes them right after and writes explicit values
            // in its inserts.
            migrationBuilder.AddColumn<long>(
                name: "MaxDurationSeconds",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // Same default-0 pattern; the per-project inserts also write 0.
            migrationBuilder.AddColumn<int>(
                name: "MaxEventsLength",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Unlike the other limits, the data step seeds this one with 5 rather than 0.
            migrationBuilder.AddColumn<int>(
                name: "MaxGapEventsLength",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<long>(
                name: "MinDurationSeconds",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            migrationBuilder.AddColumn<int>(
                name: "MinEventsLength",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Nullable text array, but the data step stores an empty array '{}' rather than NULL
            // in every row it creates.
            migrationBuilder.AddColumn<string[]>(
                name: "ProcessNames",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "text[]",
                nullable: true);

            // The DO block after this column reads the flags of the first joined mask (LIMIT 1, no
            // ORDER BY). With no settings row or no linked mask, it falls back to true, true,
            // false, true, true for EventType, ProcessName, WindowTitle, ControlType and
            // ControlContent. It then deletes the referenced masks and all settings rows, and for
            // each project inserts a mask and a settings row and stores the new id, so three
            // projects yield three masks and three settings rows.
            migrationBuilder.AddColumn<int>(
                name: "SimilarityThreshold",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // 2. Мигрируем данные
            migrationBuilder.Sql(@"DO $$
DECLARE
    v_event_type      boolean;
    v_process_name    boolean;
    v_window_title    boolean;
    v_control_type    boolean;
    v_control_content boolean;
    proj_id           uuid;
    new_mask_id       integer;
    new_settings_id   integer;
BEGIN
    -- Читаем значения маски из глобальной настройки (если есть)
    SELECT
        ems.""EventType"", ems.""ProcessName"", ems.""WindowTitle"",
        ems.""ControlType"", ems.""ControlContent""
    INTO
        v_event_type, v_process_name, v_window_title,
        v_control_type, v_control_content
    FROM ""BusinessKit"".""ProcessSearchSettings"" pss
    LEFT JOIN ""BusinessKit"".""UserEventMaskSetting"" ems ON pss.""EventMaskId"" = ems.""Id""
    LIMIT 1;

    -- Дефолты, если глобальной настройки не было
    v_event_type      := COALESCE(v_event_type, true);
    v_process_name    := COALESCE(v_process_name, true);
    v_window_title    := COALESCE(v_window_title, false);
    v_control_type    := COALESCE(v_control_type, true);
    v_control_content := COALESCE(v_control_content, true);

    -- Удаляем старые глобальные строки (FK уже снят выше)
    DELETE FROM ""BusinessKit"".""UserEventMaskSetting""
    WHERE ""Id"" IN (
        SELECT ""EventMaskId"" FROM ""BusinessKit"".""ProcessSearchSettings""
        WHERE ""EventMaskId"" IS NOT NULL
    );
    DELETE FROM ""BusinessKit"".""ProcessSearchSettings"";

    -- Создаём настройки для каждого проекта
    FOR proj_id IN SELECT ""Id"" FROM ""BusinessKit"".""TaskRecorderProjects"" LOOP
        INSERT INTO ""BusinessKit"".""UserEventMaskSetting""
            (""EventType"", ""ProcessName"", ""WindowTitle"", ""ControlType"", ""ControlContent"")
        VALUES (v_event_type, v_process_name, v_window_title, v_control_type, v_control_content)
        RETURNING ""Id"" INTO new_mask_id;

        INSERT INTO ""BusinessKit"".""ProcessSearchSettings""
            (""EnabledAutoUpdate"", ""MinDurationSeconds"", ""MaxDurationSeconds"",
             ""MinEventsLength"", ""MaxEventsLength"", ""MaxGapEventsLength"",
             ""ProcessNames"", ""SimilarityThreshold"", ""EventMaskId"")
        VALUES (true, 0, 0, 0, 0, 5, '{}', 0, new_mask_id)
        RETURNING ""Id"" INTO new_settings_id;

        UPDATE ""BusinessKit"".""TaskRecorderProjects""
        SET ""SearchSettingsId"" = new_settings_id
        WHERE ""Id"" = proj_id;
    END LOOP;
END $$;");

            // Succeeds because the loop above set an id on every project row that existed; any row
            // still NULL would make this ALTER fail.
            migrationBuilder.AlterColumn<int>(
                name: "SearchSettingsId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "integer",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);

            // Unique, so no two projects can share a settings row, matching the
            // one-row-per-project layout the data step built.
            migrationBuilder.CreateIndex(
                name: "IX_TaskRecorderProjects_SearchSettingsId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "SearchSettingsId",
                unique: true);

            // Re-adds the mask link under the new column name once the data is in place, now with
            // cascade: deleting a UserEventMaskSetting row deletes the settings row pointing to
            // it.
            migrationBuilder.AddForeignKey(
                name: "FK_ProcessSearchSettings_UserEventMaskSetting_EventMaskId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                column: "EventMaskId",
                principalSchema: "BusinessKit",
                principalTable: "UserEventMaskSetting",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            // Cascade runs from settings to project: deleting a ProcessSearchSettings row deletes
            // the project that references it. Together with the key above, deleting a mask also
            // reaches the project.
            migrationBuilder.AddForeignKey(
                name: "FK_TaskRecorderProjects_ProcessSearchSettings_SearchSettingsId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                column: "SearchSettingsId",
                principalSchema: "BusinessKit",
                principalTable: "ProcessSearchSettings",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys go first, because the index and columns they depend on are removed
            // or renamed next.
            migrationBuilder.DropForeignKey(
                name: "FK_ProcessSearchSettings_UserEventMaskSetting_EventMaskId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            // This key references SearchSettingsId, which is dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_TaskRecorderProjects_ProcessSearchSettings_SearchSettingsId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            // The unique index is on SearchSettingsId, so it is dropped before the column.
            migrationBuilder.DropIndex(
                name: "IX_TaskRecorderProjects_SearchSettingsId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            // Removes the per-project link; the ProcessSearchSettings and UserEventMaskSetting
            // rows created in Up stay in their tables.
            migrationBuilder.DropColumn(
                name: "SearchSettingsId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            // The search limits added in Up are removed together with their stored values.
            migrationBuilder.DropColumn(
                name: "MaxDurationSeconds",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropColumn(
                name: "MaxEventsLength",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropColumn(
                name: "MaxGapEventsLength",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropColumn(
                name: "MinDurationSeconds",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropColumn(
                name: "MinEventsLength",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropColumn(
                name: "ProcessNames",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            migrationBuilder.DropColumn(
                name: "SimilarityThreshold",
                schema: "BusinessKit",
                table: "ProcessSearchSettings");

            // Undoes Up's rename so the old foreign key at the end can attach to
            // EventMaskSettingId.
            migrationBuilder.RenameColumn(
                name: "EventMaskId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                newName: "EventMaskSettingId");

            // The column keeps the values written as EnabledAutoUpdate, now under its old name.
            migrationBuilder.RenameColumn(
                name: "EnabledAutoUpdate",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                newName: "IsRequireAdminForExit");

            // Restores the index name that goes with EventMaskSettingId.
            migrationBuilder.RenameIndex(
                name: "IX_ProcessSearchSettings_EventMaskId",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                newName: "IX_ProcessSearchSettings_EventMaskSettingId");

            // Existing rows get false, since this NOT NULL column has no earlier data to restore.
            migrationBuilder.AddColumn<bool>(
                name: "EnabledNotifications",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Added last, after the rename it depends on, and with NoAction instead of Up's
            // cascade, so deleting a referenced mask is rejected rather than removing settings
            // rows.
            migrationBuilder.AddForeignKey(
                name: "FK_ProcessSearchSettings_UserEventMaskSetting_EventMaskSetting~",
                schema: "BusinessKit",
                table: "ProcessSearchSettings",
                column: "EventMaskSettingId",
                principalSchema: "BusinessKit",
                principalTable: "UserEventMaskSetting",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
