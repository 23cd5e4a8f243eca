/*
 * Creates the EntityShares table in the BusinessKit schema, where each row records that one
 * principal (SharedBy) gave another (SharedTo) an integer Role on some target entity at SharedAt.
 * There are six nullable foreign-key columns, one per target table, each cascading on delete. A
 * string discriminator column sits alongside them, which is how EF Core tells row types apart when
 * one table holds several entity classes. Six unique indexes each pair one of those keys with Role
 * and SharedTo, so the same grant cannot be stored twice for a target.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations
{
    /// <summary>
    /// AddSharing
    /// </summary>
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250627143008_AddSharing")]
    public partial class AddSharing : Migration
    {
        /// <summary>Up</summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column types (uuid, timestamp with time zone, text) are PostgreSQL types. Id is
            // a uuid with no default, so each row's key must be supplied on insert. The target-key
            // columns keep the key types of their principal tables, which is why some are int and
            // others Guid.
            migrationBuilder.CreateTable(
                name: "EntityShares",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SharedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SharedBy = table.Column<string>(type: "text", nullable: false),
                    SharedTo = table.Column<string>(type: "text", nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    discriminator = table.Column<string>(type: "character varying(21)", maxLength: 21, nullable: false),
                    E2EProcessProjectId = table.Column<int>(type: "integer", nullable: true),
                    DynamicTableId = table.Column<Guid>(type: "uuid", nullable: true),
                    MapId = table.Column<Guid>(type: "uuid", nullable: true),
                    PropertyTemplateId = table.Column<int>(type: "integer", nullable: true),
                    TaskRecordSeriesId = table.Column<int>(type: "integer", nullable: true),
                    TaskRecorderProjectId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // Id alone is the primary key, so uniqueness of grants relies on the indexes
                    // created below.
                    table.PrimaryKey("PK_EntityShares", x => x.Id);
                    // Cascade means deleting a DynamicTables row also deletes every share row that
                    // points to it. The same holds for the other five targets.
                    table.ForeignKey(
                        name: "FK_EntityShares_DynamicTables_DynamicTableId",
                        column: x => x.DynamicTableId,
                        principalSchema: "BusinessKit",
                        principalTable: "DynamicTables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EntityShares_E2EProcessProjects_E2EProcessProjectId",
                        column: x => x.E2EProcessProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "E2EProcessProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Unlike the other five keys, this one references MapHierarchies.MapId rather
                    // than an Id column, so MapId must be a primary or alternate key in that
                    // table.
                    table.ForeignKey(
                        name: "FK_EntityShares_MapHierarchies_MapId",
                        column: x => x.MapId,
                        principalSchema: "BusinessKit",
                        principalTable: "MapHierarchies",
                        principalColumn: "MapId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EntityShares_PropertyTemplates_PropertyTemplateId",
                        column: x => x.PropertyTemplateId,
                        principalSchema: "BusinessKit",
                        principalTable: "PropertyTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EntityShares_TaskRecordSeriesList_TaskRecordSeriesId",
                        column: x => x.TaskRecordSeriesId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecordSeriesList",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EntityShares_TaskRecorderProjects_TaskRecorderProjectId",
                        column: x => x.TaskRecorderProjectId,
                        principalSchema: "BusinessKit",
                        principalTable: "TaskRecorderProjects",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL treats NULLs as distinct in unique indexes by default. So rows whose
            // DynamicTableId is null never collide here, and each index only constrains shares of
            // its own target type. For example, a second row with DynamicTableId G, Role 1 and
            // SharedTo "u" is rejected. A row with the same Role and SharedTo but a different
            // DynamicTableId is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_DynamicTableId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "DynamicTableId", "Role", "SharedTo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_E2EProcessProjectId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "E2EProcessProjectId", "Role", "SharedTo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_MapId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "MapId", "Role", "SharedTo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_PropertyTemplateId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "PropertyTemplateId", "Role", "SharedTo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_TaskRecorderProjectId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "TaskRecorderProjectId", "Role", "SharedTo" },
                unique: true);

            // Same pattern as the indexes above for the last target type. This index also serves
            // lookups that filter by TaskRecordSeriesId, because it is the leading column.
            migrationBuilder.CreateIndex(
                name: "IX_EntityShares_TaskRecordSeriesId_Role_SharedTo",
                schema: "BusinessKit",
                table: "EntityShares",
                columns: new[] { "TaskRecordSeriesId", "Role", "SharedTo" },
                unique: true);
        }
    }
}
