/*
 * Creates the EntityAccessRequests table in the BusinessKit schema, together with its foreign keys
 * and unique indexes, when this Entity Framework Core migration is applied to PostgreSQL. One
 * table holds access requests for six kinds of target. A discriminator column marks each row's
 * kind, and each kind has its own nullable foreign-key column. Inside Up, the table must be
 * created before the indexes that refer to its columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20250811133346_AddAccessRequest")]
public partial class AddAccessRequest : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Id, RequestedAt, Role, RequestedBy and discriminator are required on every row. Comment
        // is optional and capped at 250 characters. The six target columns are nullable, so a row
        // can fill only the one that matches its kind.
        migrationBuilder.CreateTable(
            name: "EntityAccessRequests",
            schema: "BusinessKit",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                RequestedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                Role = table.Column<int>(type: "integer", nullable: false),
                RequestedBy = table.Column<string>(type: "text", nullable: false),
                Comment = table.Column<string>(type: "character varying(250)", maxLength: 250, nullable: true),
                discriminator = table.Column<string>(type: "character varying(21)", maxLength: 21, nullable: false),
                E2EProcessProjectId = table.Column<int>(type: "integer", nullable: true),
                DataSetId = table.Column<Guid>(type: "uuid", nullable: true),
                MapId = table.Column<Guid>(type: "uuid", nullable: true),
                PropertyTemplateId = table.Column<int>(type: "integer", nullable: true),
                TaskRecordSeriesId = table.Column<int>(type: "integer", nullable: true),
                TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                // The uuid Id is the only key, so a row is identified without reference to its
                // target.
                table.PrimaryKey("PK_EntityAccessRequests", x => x.Id);
                // Cascade delete removes a data set's access requests in the same statement that
                // deletes the data set, so no request is left pointing at a missing row. The other
                // five foreign keys below behave the same way for their own tables.
                table.ForeignKey(
                    name: "FK_EntityAccessRequests_DataSets_DataSetId",
                    column: x => x.DataSetId,
                    principalSchema: "BusinessKit",
                    principalTable: "DataSets",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_EntityAccessRequests_E2EProcessProjects_E2EProcessProjectId",
                    column: x => x.E2EProcessProjectId,
                    principalSchema: "BusinessKit",
                    principalTable: "E2EProcessProjects",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // This key points at the MapId column of MapHierarchies rather than an Id column,
                // so that column must hold unique values in MapHierarchies.
                table.ForeignKey(
                    name: "FK_EntityAccessRequests_MapHierarchies_MapId",
                    column: x => x.MapId,
                    principalSchema: "BusinessKit",
                    principalTable: "MapHierarchies",
                    principalColumn: "MapId",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_EntityAccessRequests_PropertyTemplates_PropertyTemplateId",
                    column: x => x.PropertyTemplateId,
                    principalSchema: "BusinessKit",
                    principalTable: "PropertyTemplates",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_EntityAccessRequests_TaskRecordSeriesList_TaskRecordSeriesId",
                    column: x => x.TaskRecordSeriesId,
                    principalSchema: "BusinessKit",
                    principalTable: "TaskRecordSeriesList",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // The full name, ending in TaskRecorderProjectId, is 64 characters long, one over
                // PostgreSQL's 63-character identifier limit, so it is cut short and ends with
                // "~".
                table.ForeignKey(
                    name: "FK_EntityAccessRequests_TaskRecorderProjects_TaskRecorderProje~",
                    column: x => x.TaskRecorderProjectId,
                    principalSchema: "BusinessKit",
                    principalTable: "TaskRecorderProjects",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Stops a user from requesting the same role twice on one data set. For example, if a row
        // with DataSetId X, Role 1 and RequestedBy "a" exists, a second row with those values is
        // rejected. PostgreSQL treats NULLs as distinct in unique indexes by default, so rows for
        // other target kinds, whose DataSetId is null, never clash here.
        migrationBuilder.CreateIndex(
            name: "IX_EntityAccessRequests_DataSetId_Role_RequestedBy",
            schema: "BusinessKit",
            table: "EntityAccessRequests",
            columns: new[] { "DataSetId", "Role", "RequestedBy" },
            unique: true);

        // Applies the same no-duplicate-request rule to E2E process projects, keyed on project,
        // role and requester.
        migrationBuilder.CreateIndex(
            name: "IX_EntityAccessRequests_E2EProcessProjectId_Role_RequestedBy",
            schema: "BusinessKit",
            table: "EntityAccessRequests",
            columns: new[] { "E2EProcessProjectId", "Role", "RequestedBy" },
            unique: true);

        // Applies the same rule to maps, keyed on MapId.
        migrationBuilder.CreateIndex(
            name: "IX_EntityAccessRequests_MapId_Role_RequestedBy",
            schema: "BusinessKit",
            table: "EntityAccessRequests",
            columns: new[] { "MapId", "Role", "RequestedBy" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_EntityAccessRequests_PropertyTemplateId_Role_RequestedBy",
            schema: "BusinessKit",
            table: "EntityAccessRequests",
            columns: new[] { "PropertyTemplateId", "Role", "RequestedBy" },
            unique: true);

        // Applies the same rule to task recorder projects; its uuid key differs from the integer
        // key of task record series below.
        migrationBuilder.CreateIndex(
            name: "IX_EntityAccessRequests_TaskRecorderProjectId_Role_RequestedBy",
            schema: "BusinessKit",
            table: "EntityAccessRequests",
            columns: new[] { "TaskRecorderProjectId", "Role", "RequestedBy" },
            unique: true);

        // Last of the six unique indexes, one per target kind, each ending in Role and
        // RequestedBy.
        migrationBuilder.CreateIndex(
            name: "IX_EntityAccessRequests_TaskRecordSeriesId_Role_RequestedBy",
            schema: "BusinessKit",
            table: "EntityAccessRequests",
            columns: new[] { "TaskRecordSeriesId", "Role", "RequestedBy" },
            unique: true);
    }
}
