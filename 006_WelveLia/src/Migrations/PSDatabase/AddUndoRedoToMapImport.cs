/*
 * Adds a nullable PostgreSQL uuid column named CreationId to ten tables in the BusinessKit schema,
 * and Down drops those same ten columns again. The Migration attribute id places this step in EF
 * Core's ordered migration history for PSDatabaseContext. Up runs when the database is updated
 * past this migration, and Down runs when it is rolled back below it. No index, key or default
 * value is created, so the ten columns do not depend on one another.
 */
using System;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240219145953_AddUndoRedoToMapImport")]
    public partial class AddUndoRedoToMapImport : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable is true, so existing rows just receive NULL; a non-nullable column without
            // a default would fail on a table that already holds rows.
            migrationBuilder.AddColumn<Guid>(
                name: "CreationId",
                schema: "BusinessKit",
                table: "TaskRecordSeriesList",
                type: "uuid",
                nullable: true);

            // The uuid type is PostgreSQL's native 16-byte type and matches the Guid type given as
            // the generic argument.
            migrationBuilder.AddColumn<Guid>(
                name: "CreationId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreationId",
                schema: "BusinessKit",
                table: "PropertyTemplates",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreationId",
                schema: "BusinessKit",
                table: "Property",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreationId",
                schema: "BusinessKit",
                table: "Nodes",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreationId",
                schema: "BusinessKit",
                table: "GrayRecorderRules",
                type: "uuid",
                nullable: true);

            // AddColumn issues a plain add-column statement, so the migration fails if a table
            // already has a column named CreationId.
            migrationBuilder.AddColumn<Guid>(
                name: "CreationId",
                schema: "BusinessKit",
                table: "DynamicTables",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreationId",
                schema: "BusinessKit",
                table: "Connectors",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CreationId",
                schema: "BusinessKit",
                table: "Callout",
                type: "uuid",
                nullable: true);
			// Allocations is the last of the ten tables, and each table listed here is matched by
			// a drop in Down so that a rollback leaves no column behind.
			migrationBuilder.AddColumn<Guid>(
                name: "CreationId",
                schema: "BusinessKit",
                table: "Allocations",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards every CreationId value written since Up ran, so a
            // rollback loses that data for good.
            migrationBuilder.DropColumn(
                name: "CreationId",
                schema: "BusinessKit",
                table: "TaskRecordSeriesList");

            // The drops follow the same order as Up rather than reversing it; because the columns
            // have no dependencies on one another, the order has no effect.
            migrationBuilder.DropColumn(
                name: "CreationId",
                schema: "BusinessKit",
                table: "TaskRecorderProjects");

            migrationBuilder.DropColumn(
                name: "CreationId",
                schema: "BusinessKit",
                table: "PropertyTemplates");

            migrationBuilder.DropColumn(
                name: "CreationId",
                schema: "BusinessKit",
                table: "Property");

            migrationBuilder.DropColumn(
                name: "CreationId",
                schema: "BusinessKit",
                table: "Nodes");

            migrationBuilder.DropColumn(
                name: "CreationId",
                schema: "BusinessKit",
                table: "GrayRecorderRules");

            migrationBuilder.DropColumn(
                name: "CreationId",
                schema: "BusinessKit",
                table: "DynamicTables");

            migrationBuilder.DropColumn(
                name: "CreationId",
                schema: "BusinessKit",
                table: "Connectors");

            migrationBuilder.DropColumn(
                name: "CreationId",
                schema: "BusinessKit",
                table: "Callout");

            // After this last drop, the ten tables have the same columns as before Up, provided
            // nothing else altered them in between.
            migrationBuilder.DropColumn(
                name: "CreationId",
                schema: "BusinessKit",
                table: "Allocations");
        }
    }
}
