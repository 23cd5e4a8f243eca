/*
 * Creates the PostgreSQL tables for security rules in the BusinessKit schema when the migration is
 * applied through PSDatabaseContext. A SecurityRulesAccess row is the parent rule.
 * SecurityRulePermissions and SecurityRuleResources hold that rule's permission keys and
 * resources, and each references it by a foreign key with cascade delete. UserPermissionAccesses
 * and UserResourceAccesses store per-user entries that point back to a rule only through a plain
 * SecurityRuleId column. The parent table is created first so the child foreign keys can resolve,
 * and every index is added after all tables exist.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250404100230_UpdateSecurityRules")]
    public partial class UpdateSecurityRules : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Parent rule table. UserFilter is a required jsonb column holding a serialized
            // List<PolicyFilter>, so the filters live inside the row rather than in a separate
            // table. SecurityRuleType is stored as an integer, while Description, DateModified and
            // ModifiedBy may be null.
            migrationBuilder.CreateTable(
                name: "SecurityRulesAccess",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    SecurityRuleType = table.Column<int>(type: "integer", nullable: false),
                    UserFilter = table.Column<List<PolicyFilter>>(type: "jsonb", nullable: false),
                    Enable = table.Column<bool>(type: "boolean", nullable: false),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DateModified = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ModifiedBy = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid Id is the only key, and the child tables reference it through their
                    // SecurityRulesId columns.
                    table.PrimaryKey("PK_SecurityRulesAccess", x => x.Id);
                });

            // Each row links one permission key to one rule, and a rule can own many rows.
            migrationBuilder.CreateTable(
                name: "SecurityRulePermissions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PermissionKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    SecurityRulesId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecurityRulePermissions", x => x.Id);
                    // Cascade delete means removing a rule row also deletes all of its permission
                    // rows, so no permission row can outlive its rule.
                    table.ForeignKey(
                        name: "FK_SecurityRulePermissions_SecurityRulesAccess_SecurityRulesId",
                        column: x => x.SecurityRulesId,
                        principalSchema: "BusinessKit",
                        principalTable: "SecurityRulesAccess",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Lists the resources a rule covers. The resource type and id are free text.
            // AllowedResourceOperations is an optional jsonb list of AllowedResourceOperationType
            // values, and null means the row carries no operation list.
            migrationBuilder.CreateTable(
                name: "SecurityRuleResources",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SecurityRuleResourceType = table.Column<string>(type: "text", nullable: false),
                    ResourceId = table.Column<string>(type: "text", nullable: false),
                    AllowedResourceOperations = table.Column<List<AllowedResourceOperationType>>(type: "jsonb", nullable: true),
                    SecurityRulesId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecurityRuleResources", x => x.Id);
                    // Uses the same cascade as the permissions table, so deleting the rule removes
                    // its resource rows.
                    table.ForeignKey(
                        name: "FK_SecurityRuleResources_SecurityRulesAccess_SecurityRulesId",
                        column: x => x.SecurityRulesId,
                        principalSchema: "BusinessKit",
                        principalTable: "SecurityRulesAccess",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Per-user permission entries. This migration declares no primary key and no foreign
            // key for the table, so nothing here ties SecurityRuleId to a row in
            // SecurityRulesAccess.
            migrationBuilder.CreateTable(
                name: "UserPermissionAccesses",
                schema: "BusinessKit",
                columns: table => new
                {
                    PermissionKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    UserId = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    SecurityRuleId = table.Column<Guid>(type: "uuid", nullable: false)
                });

            // Per-user resource entries, one row per allowed operation. AllowedResourceOperation
            // is a single text value, unlike the jsonb list on SecurityRuleResources. As with
            // UserPermissionAccesses, no key or foreign key is declared here.
            migrationBuilder.CreateTable(
                name: "UserResourceAccesses",
                schema: "BusinessKit",
                columns: table => new
                {
                    ResourceId = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    SecurityRuleResourceType = table.Column<string>(type: "text", nullable: false),
                    AllowedResourceOperation = table.Column<string>(type: "text", nullable: false),
                    UserId = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    SecurityRuleId = table.Column<Guid>(type: "uuid", nullable: false)
                });

            // None of the indexes below pass unique: true, so they speed up lookups but do not
            // stop duplicate rows. This one serves searches by permission key, optionally narrowed
            // to one rule.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityRulePermissions_PermissionKey_SecurityRulesId",
                schema: "BusinessKit",
                table: "SecurityRulePermissions",
                columns: new[] { "PermissionKey", "SecurityRulesId" });

            // Serves lookups and cascade deletes by rule id. The composite index above cannot
            // serve these because it leads with PermissionKey.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityRulePermissions_SecurityRulesId",
                schema: "BusinessKit",
                table: "SecurityRulePermissions",
                column: "SecurityRulesId");

            // Finds every rule row that touches a given resource id and type.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityRuleResources_ResourceId_SecurityRuleResourceType",
                schema: "BusinessKit",
                table: "SecurityRuleResources",
                columns: new[] { "ResourceId", "SecurityRuleResourceType" });

            // The tilde-shortened name is the identifier the database stores, so any later
            // migration that drops or renames this index must use it exactly. Adding
            // SecurityRulesId lets the resource lookup be narrowed to a single rule.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityRuleResources_ResourceId_SecurityRuleResourceType_S~",
                schema: "BusinessKit",
                table: "SecurityRuleResources",
                columns: new[] { "ResourceId", "SecurityRuleResourceType", "SecurityRulesId" });

            // Indexes the foreign key column that cascade deletes and rule-to-resource lookups
            // filter on.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityRuleResources_SecurityRulesId",
                schema: "BusinessKit",
                table: "SecurityRuleResources",
                column: "SecurityRulesId");

            // Finds all user permission entries that carry a given rule id.
            migrationBuilder.CreateIndex(
                name: "IX_UserPermissionAccesses_SecurityRuleId",
                schema: "BusinessKit",
                table: "UserPermissionAccesses",
                column: "SecurityRuleId");

            // Serves queries by user alone, or by user and rule together.
            migrationBuilder.CreateIndex(
                name: "IX_UserPermissionAccesses_UserId_SecurityRuleId",
                schema: "BusinessKit",
                table: "UserPermissionAccesses",
                columns: new[] { "UserId", "SecurityRuleId" });

            // Covers all three columns, so a check such as whether user U holds permission P
            // through rule R can be answered from the index alone.
            migrationBuilder.CreateIndex(
                name: "IX_UserPermissionAccesses_UserId_SecurityRuleId_PermissionKey",
                schema: "BusinessKit",
                table: "UserPermissionAccesses",
                columns: new[] { "UserId", "SecurityRuleId", "PermissionKey" });

            // Finds all user resource entries that carry a given rule id.
            migrationBuilder.CreateIndex(
                name: "IX_UserResourceAccesses_SecurityRuleId",
                schema: "BusinessKit",
                table: "UserResourceAccesses",
                column: "SecurityRuleId");

            // Leads with the resource type, so it serves queries filtered by type alone or by type
            // and resource id.
            migrationBuilder.CreateIndex(
                name: "IX_UserResourceAccesses_SecurityRuleResourceType_ResourceId",
                schema: "BusinessKit",
                table: "UserResourceAccesses",
                columns: new[] { "SecurityRuleResourceType", "ResourceId" });

            // Covers all five columns, so an exact check for one user, resource, type, operation
            // and rule can be answered from the index alone. Its tilde-shortened name must also be
            // matched exactly by any later change.
            migrationBuilder.CreateIndex(
                name: "IX_UserResourceAccesses_UserId_ResourceId_SecurityRuleResourc~1",
                schema: "BusinessKit",
                table: "UserResourceAccesses",
                columns: new[] { "UserId", "ResourceId", "SecurityRuleResourceType", "AllowedResourceOperation", "SecurityRuleId" });

            // Serves checks of whether a user has any entry for a resource and type, regardless of
            // operation or rule.
            migrationBuilder.CreateIndex(
                name: "IX_UserResourceAccesses_UserId_ResourceId_SecurityRuleResource~",
                schema: "BusinessKit",
                table: "UserResourceAccesses",
                columns: new[] { "UserId", "ResourceId", "SecurityRuleResourceType" });

            // Serves user resource queries by user alone, or by user and rule together.
            migrationBuilder.CreateIndex(
                name: "IX_UserResourceAccesses_UserId_SecurityRuleId",
                schema: "BusinessKit",
                table: "UserResourceAccesses",
                columns: new[] { "UserId", "SecurityRuleId" });
        }
    }
}
