/*
 * Extends the ProcessMaps table with fifteen nullable columns that hold event-log settings, job
 * tracking and timestamps, and removes the same fifteen columns again on rollback. Up and Down are
 * run by the Entity Framework Core migrations runner; Up adds each column in turn and Down drops
 * each one by name. The column types are PostgreSQL type names, so the migration targets a
 * PostgreSQL database. Every added column allows NULL, so rows already in ProcessMaps keep their
 * data and read NULL in each new column until something writes to it.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddProcessMapEventLogSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Free-form text column; because it is nullable, existing rows need no default value
            // when it is added.
            migrationBuilder.AddColumn<string>(
                name: "EventLogActivityAttributeSettings",
                table: "ProcessMaps",
                type: "text",
                nullable: true);

            // The "timestamp without time zone" type stores the DateTime with no offset, so
            // everything that reads or writes this column must agree on which clock the value is
            // in.
            migrationBuilder.AddColumn<DateTime>(
                name: "EventLogAppliedAt",
                table: "ProcessMaps",
                type: "timestamp without time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EventLogClusteringAlgorithm",
                table: "ProcessMaps",
                type: "text",
                nullable: true);

            // PostgreSQL double precision is an 8-byte floating-point type, matching the C#
            // double.
            migrationBuilder.AddColumn<double>(
                name: "EventLogClusteringThreshold",
                table: "ProcessMaps",
                type: "double precision",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "EventLogCompletedAt",
                table: "ProcessMaps",
                type: "timestamp without time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EventLogFailureReason",
                table: "ProcessMaps",
                type: "text",
                nullable: true);

            // This is a nullable integer, so a distance that was never set reads as NULL rather
            // than zero.
            migrationBuilder.AddColumn<int>(
                name: "EventLogHandoverLookbackDistance",
                table: "ProcessMaps",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EventLogJobId",
                table: "ProcessMaps",
                type: "text",
                nullable: true);

            // A nullable boolean has three states: true, false and NULL. Every existing row holds
            // NULL after Up.
            migrationBuilder.AddColumn<bool>(
                name: "EventLogMinePatterns",
                table: "ProcessMaps",
                type: "boolean",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EventLogNodeMinimumType",
                table: "ProcessMaps",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "EventLogRunClustering",
                table: "ProcessMaps",
                type: "boolean",
                nullable: true);

            // The value is stored as plain text, so the database itself does not restrict which
            // values may appear here.
            migrationBuilder.AddColumn<string>(
                name: "EventLogState",
                table: "ProcessMaps",
                type: "text",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "EventLogSuppressFusionExclusiveSibling",
                table: "ProcessMaps",
                type: "boolean",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "EventLogTrackUserCenters",
                table: "ProcessMaps",
                type: "boolean",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "EventLogUploadedAt",
                table: "ProcessMaps",
                type: "timestamp without time zone",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards every value stored in it, so running Down loses all data
            // written to these fifteen columns since Up ran.
            migrationBuilder.DropColumn(
                name: "EventLogActivityAttributeSettings",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogAppliedAt",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogClusteringAlgorithm",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogClusteringThreshold",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogCompletedAt",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogFailureReason",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogHandoverLookbackDistance",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogJobId",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogMinePatterns",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogNodeMinimumType",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogRunClustering",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogState",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogSuppressFusionExclusiveSibling",
                table: "ProcessMaps");

            migrationBuilder.DropColumn(
                name: "EventLogTrackUserCenters",
                table: "ProcessMaps");

            // Down drops exactly the fifteen columns that Up added, in the same order. None of
            // them depends on another, so the order has no effect.
            migrationBuilder.DropColumn(
                name: "EventLogUploadedAt",
                table: "ProcessMaps");
        }
    }
}
