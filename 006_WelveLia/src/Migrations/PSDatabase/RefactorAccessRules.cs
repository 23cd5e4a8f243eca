/*
 * Reverses the access-rule refactor in the BusinessKit schema of a PostgreSQL database. Down drops
 * the three AccessRule tables and rebuilds the earlier security-rule layout: five tables, then
 * their indexes. SecurityRulesAccess is created first because the other four tables hold foreign
 * keys to its Id. The indexes come last, after every table they name exists.
 */
#nullable disable

using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class RefactorAccessRules : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // AccessRules is dropped last, so the two tables dropped before it can no longer hold
            // foreign keys to it when it goes.
            migrationBuilder.DropTable(
                name: "AccessRulePermissions",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AccessRuleResources",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "AccessRules",
                schema: "BusinessKit");

            // Name (up to 255 chars), Enable, SecurityRuleType and the jsonb UserFilter list are
            // required. Description, DateModified and ModifiedBy may be null, so a rule that has
            // never been edited leaves the modification columns empty.
            migrationBuilder.CreateTable(
                name: "SecurityRulesAccess",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    DateCreated = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    DateModified = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Enable = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedBy = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: true),
                    Name = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    SecurityRuleType = table.Column<string>(type: "text", nullable: false),
                    UserFilter = table.Column<List<WelveLia.Shared.Models.PolicyFilter>>(type: "jsonb", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid key has no database default, so every insert must supply its own
                    // Id.
                    table.PrimaryKey("PK_SecurityRulesAccess", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "SecurityRulePermissions",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SecurityRulesId = table.Column<Guid>(type: "uuid", nullable: false),
                    PermissionKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecurityRulePermissions", x => x.Id);
                    // With Cascade, deleting a SecurityRulesAccess row also deletes every
                    // permission row that points to it through SecurityRulesId.
                    table.ForeignKey(
                        name: "FK_SecurityRulePermissions_SecurityRulesAccess_SecurityRulesId",
                        column: x => x.SecurityRulesId,
                        principalSchema: "BusinessKit",
                        principalTable: "SecurityRulesAccess",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AllowedResourceOperations is a nullable jsonb list of enum values, so one row can
            // carry several operations for a resource, or none. ResourceId is unbounded text here,
            // while UserResourceAccesses caps it at 255.
            migrationBuilder.CreateTable(
                name: "SecurityRuleResources",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SecurityRulesId = table.Column<Guid>(type: "uuid", nullable: false),
                    AllowedResourceOperations = table.Column<List<WelveLia.Shared.Enums.AllowedResourceOperationType>>(type: "jsonb", nullable: true),
                    ResourceId = table.Column<string>(type: "text", nullable: false),
                    SecurityRuleResourceType = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SecurityRuleResources", x => x.Id);
                    // Cascade again: removing a rule removes its resource rows as well.
                    table.ForeignKey(
                        name: "FK_SecurityRuleResources_SecurityRulesAccess_SecurityRulesId",
                        column: x => x.SecurityRulesId,
                        principalSchema: "BusinessKit",
                        principalTable: "SecurityRulesAccess",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // No primary key is declared, and none of this table's indexes is unique. The same
            // UserId, SecurityRuleId and PermissionKey triple can therefore be stored more than
            // once.
            migrationBuilder.CreateTable(
                name: "UserPermissionAccesses",
                schema: "BusinessKit",
                columns: table => new
                {
                    PermissionKey = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    UserId = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    SecurityRuleId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // No onDelete is given, so the MigrationBuilder default of NoAction applies.
                    // PostgreSQL rejects deleting a rule that rows here still reference, instead
                    // of removing those rows as the cascading tables do.
                    table.ForeignKey(
                        name: "FK_UserPermissionAccesses_SecurityRulesAccess_SecurityRuleId",
                        column: x => x.SecurityRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "SecurityRulesAccess",
                        principalColumn: "Id");
                });

            // Each row holds a single AllowedResourceOperation as text, unlike the jsonb list in
            // SecurityRuleResources. This table also has no primary key, so duplicate rows are
            // possible.
            migrationBuilder.CreateTable(
                name: "UserResourceAccesses",
                schema: "BusinessKit",
                columns: table => new
                {
                    ResourceId = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    UserId = table.Column<string>(type: "character varying(255)", maxLength: 255, nullable: false),
                    SecurityRuleId = table.Column<Guid>(type: "uuid", nullable: false),
                    SecurityRuleResourceType = table.Column<string>(type: "text", nullable: false),
                    AllowedResourceOperation = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    // Same NoAction default as UserPermissionAccesses: a referenced rule cannot be
                    // deleted while these rows exist.
                    table.ForeignKey(
                        name: "FK_UserResourceAccesses_SecurityRulesAccess_SecurityRuleId",
                        column: x => x.SecurityRuleId,
                        principalSchema: "BusinessKit",
                        principalTable: "SecurityRulesAccess",
                        principalColumn: "Id");
                });

            // This index is non-unique, so one rule can list the same PermissionKey twice. A
            // leading PermissionKey lets lookups by key alone use this index.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityRulePermissions_PermissionKey_SecurityRulesId",
                schema: "BusinessKit",
                table: "SecurityRulePermissions",
                columns: new[] { "PermissionKey", "SecurityRulesId" });

            migrationBuilder.CreateIndex(
                name: "IX_SecurityRulePermissions_SecurityRulesId",
                schema: "BusinessKit",
                table: "SecurityRulePermissions",
                column: "SecurityRulesId");

            // A lookup by ResourceId alone, or by ResourceId and type together, can use this
            // index; a lookup by type alone cannot, because type is not the leading column.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityRuleResources_ResourceId_SecurityRuleResourceType",
                schema: "BusinessKit",
                table: "SecurityRuleResources",
                columns: new[] { "ResourceId", "SecurityRuleResourceType" });

            // The trailing ~ marks a name shortened to fit PostgreSQL's 63-byte identifier limit.
            // The full column list still follows the ResourceId, type, rule order.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityRuleResources_ResourceId_SecurityRuleResourceType_S~",
                schema: "BusinessKit",
                table: "SecurityRuleResources",
                columns: new[] { "ResourceId", "SecurityRuleResourceType", "SecurityRulesId" });

            migrationBuilder.CreateIndex(
                name: "IX_SecurityRuleResources_SecurityRulesId",
                schema: "BusinessKit",
                table: "SecurityRuleResources",
                column: "SecurityRulesId");

            // This is the only unique index in Down. A second rule with an existing Name fails to
            // insert. Under PostgreSQL's default case-sensitive comparison, "Admins" and "admins"
            // can both exist.
            migrationBuilder.CreateIndex(
                name: "IX_SecurityRulesAccess_Name",
                schema: "BusinessKit",
                table: "SecurityRulesAccess",
                column: "Name",
                unique: true);

            // This index supports the SecurityRuleId foreign key. The composite indexes below lead
            // with UserId, so they cannot serve lookups by rule alone.
            migrationBuilder.CreateIndex(
                name: "IX_UserPermissionAccesses_SecurityRuleId",
                schema: "BusinessKit",
                table: "UserPermissionAccesses",
                column: "SecurityRuleId");

            // Covers lookups by UserId alone or by UserId with SecurityRuleId.
            migrationBuilder.CreateIndex(
                name: "IX_UserPermissionAccesses_UserId_SecurityRuleId",
                schema: "BusinessKit",
                table: "UserPermissionAccesses",
                columns: new[] { "UserId", "SecurityRuleId" });

            // Extends the previous column order with PermissionKey. A check for one user, rule and
            // key can be answered from this index without reading the table. It is not unique, so
            // it does not stop duplicates.
            migrationBuilder.CreateIndex(
                name: "IX_UserPermissionAccesses_UserId_SecurityRuleId_PermissionKey",
                schema: "BusinessKit",
                table: "UserPermissionAccesses",
                columns: new[] { "UserId", "SecurityRuleId", "PermissionKey" });

            migrationBuilder.CreateIndex(
                name: "IX_UserResourceAccesses_SecurityRuleId",
                schema: "BusinessKit",
                table: "UserResourceAccesses",
                column: "SecurityRuleId");

            // This index leads with resource type, so "all access rows of one type for one
            // resource" can be found without knowing the user.
            migrationBuilder.CreateIndex(
                name: "IX_UserResourceAccesses_SecurityRuleResourceType_ResourceId",
                schema: "BusinessKit",
                table: "UserResourceAccesses",
                columns: new[] { "SecurityRuleResourceType", "ResourceId" });

            // The ~1 suffix keeps this shortened name distinct from the similarly shortened name
            // created next. This index covers all five columns, so a full access check for one row
            // can be answered from the index alone.
            migrationBuilder.CreateIndex(
                name: "IX_UserResourceAccesses_UserId_ResourceId_SecurityRuleResourc~1",
                schema: "BusinessKit",
                table: "UserResourceAccesses",
                columns: new[] { "UserId", "ResourceId", "SecurityRuleResourceType", "AllowedResourceOperation", "SecurityRuleId" });

            // Three-column prefix of the index above. A lookup by user, resource and type matches
            // here without the operation or the rule.
            migrationBuilder.CreateIndex(
                name: "IX_UserResourceAccesses_UserId_ResourceId_SecurityRuleResource~",
                schema: "BusinessKit",
                table: "UserResourceAccesses",
                columns: new[] { "UserId", "ResourceId", "SecurityRuleResourceType" });

            // Finds every resource grant a user holds through one rule, for example to list what
            // that rule gives a user.
            migrationBuilder.CreateIndex(
                name: "IX_UserResourceAccesses_UserId_SecurityRuleId",
                schema: "BusinessKit",
                table: "UserResourceAccesses",
                columns: new[] { "UserId", "SecurityRuleId" });
        }
    }
}
