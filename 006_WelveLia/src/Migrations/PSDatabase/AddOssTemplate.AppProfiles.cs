/*
 * Reshapes the PostgreSQL AppProfiles table as an Entity Framework Core migration, where Up runs
 * on apply and Down on rollback. Up renames four existing columns so their stored values carry
 * over under new names, adds twenty new columns, and then indexes Image. Down undoes this in
 * reverse: it drops the index, then the added columns, then renames the four columns back. Each
 * step refers only to AppProfiles, so the table must already exist with the four original column
 * names before Up runs.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddOssTemplate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // RenameColumn keeps the column's type and every row's value, so existing displayName
            // data reads as Spinner afterwards instead of being lost, as it would be with a drop
            // and an add.
            migrationBuilder.RenameColumn(
                name: "displayName",
                table: "AppProfiles",
                newName: "Spinner");

            migrationBuilder.RenameColumn(
                name: "customRedirectUri",
                table: "AppProfiles",
                newName: "Splash");

            migrationBuilder.RenameColumn(
                name: "customIdpName",
                table: "AppProfiles",
                newName: "Styles");

            // Status takes over the authMode column as is, so any code reading Status gets the old
            // authMode values and their type.
            migrationBuilder.RenameColumn(
                name: "authMode",
                table: "AppProfiles",
                newName: "Status");

            // New string columns are nullable with no default, so every row already in the table
            // gets NULL here rather than causing the add to fail.
            migrationBuilder.AddColumn<string>(
                name: "AppName",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Branding",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Branding20",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Credits",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Identity",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            // Image is the only length-bounded new column, at 200 characters, and PostgreSQL
            // rejects longer values on insert or update; IX_AppProfiles_Image is built over this
            // column.
            migrationBuilder.AddColumn<string>(
                name: "Image",
                table: "AppProfiles",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Labels",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Name",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "NextAppName",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "NextItemName",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Overrides",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PrevAppName",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PrevItemName",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Profiling",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RedirectTitle",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            // A NOT NULL column added to a table that already holds rows needs a default to fill
            // them, so each existing profile gets RedirectType 0.
            migrationBuilder.AddColumn<int>(
                name: "RedirectType",
                table: "AppProfiles",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "RedirectUrl",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            // As with RedirectType, the false default fills existing rows, so each profile present
            // before the migration ends up with SideBar false.
            migrationBuilder.AddColumn<bool>(
                name: "SideBar",
                table: "AppProfiles",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // TenantId is nullable, so profiles that existed before this migration keep NULL until
            // something writes a value.
            migrationBuilder.AddColumn<string>(
                name: "TenantId",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Version",
                table: "AppProfiles",
                type: "text",
                nullable: true);

            // The index must come after the AddColumn for Image, since PostgreSQL cannot index a
            // column that does not yet exist.
            migrationBuilder.CreateIndex(
                name: "IX_AppProfiles_Image",
                table: "AppProfiles",
                column: "Image");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first so Down mirrors Up in reverse order and no named index remains
            // pointing at Image when that column is dropped below.
            migrationBuilder.DropIndex(
                name: "IX_AppProfiles_Image",
                table: "AppProfiles");

            // Each DropColumn discards that column's data for all rows, so rolling back loses any
            // values written to these twenty columns after Up ran.
            migrationBuilder.DropColumn(
                name: "AppName",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "Branding",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "Branding20",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "Credits",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "Identity",
                table: "AppProfiles");

            // Image is dropped only after its index was removed at the start of Down.
            migrationBuilder.DropColumn(
                name: "Image",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "Labels",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "Name",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "NextAppName",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "NextItemName",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "Overrides",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "PrevAppName",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "PrevItemName",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "Profiling",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "RedirectTitle",
                table: "AppProfiles");

            // RedirectType and SideBar had defaults in Up, but dropping them removes those
            // defaults along with the data.
            migrationBuilder.DropColumn(
                name: "RedirectType",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "RedirectUrl",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "SideBar",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "TenantId",
                table: "AppProfiles");

            migrationBuilder.DropColumn(
                name: "Version",
                table: "AppProfiles");

            // The renames run after the drops, and none of the restored names match an added
            // column, so their order among themselves does not matter.
            migrationBuilder.RenameColumn(
                name: "Styles",
                table: "AppProfiles",
                newName: "customIdpName");

            migrationBuilder.RenameColumn(
                name: "Status",
                table: "AppProfiles",
                newName: "authMode");

            migrationBuilder.RenameColumn(
                name: "Spinner",
                table: "AppProfiles",
                newName: "displayName");

            // After this last rename the four original columns hold the values they held under
            // their new names, so data written to Spinner, Splash, Styles or Status survives the
            // rollback.
            migrationBuilder.RenameColumn(
                name: "Splash",
                table: "AppProfiles",
                newName: "customRedirectUri");
        }
    }
}
