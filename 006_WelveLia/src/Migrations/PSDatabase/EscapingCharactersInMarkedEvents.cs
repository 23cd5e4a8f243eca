/*
 * Escapes regex metacharacters in every stored EventMask in the BusinessKit task template event
 * table so that each is matched literally; Down leaves the data unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20240620081359_EscapingCharactersInMarkedEvents")]
public partial class EscapingCharactersInMarkedEvents : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Each listed metacharacter, including the backslash itself, gets a backslash placed
        // before it, and 'g' applies this to every match, so a.b(1) becomes a\.b\(1\).
        migrationBuilder.Sql(
            """
                UPDATE "BusinessKit"."TaskRecordProjectTaskTemplateEvent" SET "EventMask"=regexp_replace("EventMask", '([\.\[\]\(\)\{\}\|\+\*\?\^\$\\])', '\\\1', 'g');
            """);
    }
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
