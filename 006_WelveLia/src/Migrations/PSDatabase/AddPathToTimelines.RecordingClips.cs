/*
 * Adds a nullable text column named Path to the Uploadfile, Timelines and RecordingClips tables,
 * and Down drops those same three columns to undo it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

public partial class AddPathToTimelines : Migration
{
    /// <inheritdoc />
    protected override void Up( MigrationBuilder migrationBuilder )
    {
        // Nullable, so existing rows need no default and simply hold null in Path until written.
        migrationBuilder.AddColumn<string>(
            name: "Path",
            table: "Uploadfile",
            type: "Character varying",
            nullable: true );

        migrationBuilder.AddColumn<string>(
            name: "Path",
            table: "Timelines",
            type: "Character varying",
            nullable: true );

        migrationBuilder.AddColumn<string>(
            name: "Path",
            table: "RecordingClips",
            type: "Character varying",
            nullable: true );
    }

    /// <inheritdoc />
    protected override void Down( MigrationBuilder migrationBuilder )
    {
        // Dropping the column discards any Path values stored since Up ran, so a rollback loses
        // that data.
        migrationBuilder.DropColumn(
            name: "Path",
            table: "Uploadfile" );

        migrationBuilder.DropColumn(
            name: "Path",
            table: "Timelines" );

        migrationBuilder.DropColumn(
            name: "Path",
            table: "RecordingClips" );
    }
}
