/*
 * Extends the log-node table of the BusinessKit schema with an optional link to a task-recorder
 * project. Up adds a nullable ProcessId column, indexes it, then constrains it to
 * TaskRecorderProjects.Id; Down removes these in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20230912082150_AddProcessField")]
public partial class AddProcessField : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so rows already in the table stay valid with no value.
        migrationBuilder.AddColumn<Guid>(
            name: "ProcessId",
            schema: "BusinessKit",
            table: "GrayRecorderLogNodes",
            type: "uuid",
            nullable: true);

        // Gives lookups and joins on ProcessId an index.
        migrationBuilder.CreateIndex(
            name: "IX_GrayRecorderLogNodes_ProcessId",
            schema: "BusinessKit",
            table: "GrayRecorderLogNodes",
            column: "ProcessId");

        // With NoAction, deleting a project that log nodes still reference fails instead of
        // cascading or nulling them.
        migrationBuilder.AddForeignKey(
            name: "FK_GrayRecorderLogNodes_TaskRecorderProjects_ProcessId",
            schema: "BusinessKit",
            table: "GrayRecorderLogNodes",
            column: "ProcessId",
            principalSchema: "BusinessKit",
            principalTable: "TaskRecorderProjects",
            principalColumn: "Id",
            onDelete: ReferentialAction.NoAction);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The constraint goes first, since it depends on the column dropped below.
        migrationBuilder.DropForeignKey(
            name: "FK_GrayRecorderLogNodes_TaskRecorderProjects_ProcessId",
            schema: "BusinessKit",
            table: "GrayRecorderLogNodes");

        migrationBuilder.DropIndex(
            name: "IX_GrayRecorderLogNodes_ProcessId",
            schema: "BusinessKit",
            table: "GrayRecorderLogNodes");

        // Dropping the column discards any stored ProcessId values.
        migrationBuilder.DropColumn(
            name: "ProcessId",
            schema: "BusinessKit",
            table: "GrayRecorderLogNodes");
    }
}
