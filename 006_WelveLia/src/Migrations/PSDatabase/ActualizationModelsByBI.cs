/*
 * Reverts a database schema change for EF Core with PostgreSQL by running the steps in Down in the
 * order written. It removes the AppVersions, SecurityAuditRecords and UsersAuditLogs tables, and
 * strips token, login and status columns from UserTokens, Users and Groups. It renames a
 * UserTokens column in place and adds key and audit columns back to Settings. Each call names its
 * schema explicitly, because the tables sit in three different schemas.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class ActualizationModelsByBI : Migration
    {
        /// <summary>
        /// Dropping a table or column here discards its data, so rolling back loses whatever those
        /// columns held.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        
migrationBuilder.DropTable(
name: "AppVersions",
schema: "BusinessKit");

migrationBuilder.DropTable(
name: "SecurityAuditRecords",
schema: "Auditing");

migrationBuilder.DropTable(
name: "UsersAuditLogs",
schema: "BusinessKit");

migrationBuilder.DropColumn(
name: "AccessToken",
table: "UserTokens",
schema: "BusinessKit");

migrationBuilder.DropColumn(
name: "DateCreated",
table: "Users",
schema: "Identity");

migrationBuilder.DropColumn(
name: "Inactive",
table: "Users",
schema: "Identity");

migrationBuilder.DropColumn(
name: "IsActive",
table: "Users",
schema: "Identity");

migrationBuilder.DropColumn(
name: "LastLoginDate",
table: "Users",
schema: "Identity");

migrationBuilder.DropColumn(
name: "ObjectId",
table: "Users",
schema: "Identity");

migrationBuilder.DropColumn(
name: "RefreshToken",
table: "Users",
schema: "Identity");

migrationBuilder.DropColumn(
name: "RefreshTokenExpiryTime",
table: "Users",
schema: "Identity");

migrationBuilder.DropColumn(
name: "ActiveDirectorySid",
table: "Groups",
schema: "BusinessKit");

// A rename, unlike a drop and re-add, keeps the values already stored in the column, now under the
// name TokenData.
migrationBuilder.RenameColumn(
name: "RefreshToken",
table: "UserTokens",
schema: "BusinessKit",
newName: "TokenData");

migrationBuilder.AddColumn<int>(
name: "Key",
schema: "BusinessKit",
table: "Settings",
type: "text",
nullable: true);

// A non-nullable column added to a table that already has rows needs a default, or PostgreSQL
// rejects the change, so existing Settings rows receive this value.
migrationBuilder.AddColumn<Guid>(
name: "CreatedBy",
schema: "BusinessKit",
table: "Settings",
type: "uuid",
nullable: false,
defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

migrationBuilder.AddColumn<DateTime>(
name: "CreatedOn",
schema: "BusinessKit",
table: "Settings",
type: "timestamp with time zone",
nullable: false,
defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));

migrationBuilder.AddColumn<Guid>(
name: "DeletedBy",
schema: "BusinessKit",
table: "Settings",
type: "uuid",
nullable: true);

migrationBuilder.AddColumn<DateTime>(
name: "DeletedOn",
schema: "BusinessKit",
table: "Settings",
type: "timestamp with time zone",
nullable: true);

migrationBuilder.AddColumn<Guid>(
name: "LastModifiedBy",
schema: "BusinessKit",
table: "Settings",
type: "uuid",
nullable: false,
defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

// LastModifiedOn is nullable, unlike LastModifiedBy, so existing rows are left null and no default
// is given.
migrationBuilder.AddColumn<DateTime>(
name: "LastModifiedOn",
schema: "BusinessKit",
table: "Settings",
type: "timestamp with time zone",
nullable: true);
        }
    }
}
