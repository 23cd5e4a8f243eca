using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
[DbContext(typeof(PSDatabaseContext))]
[Migration("20240322103720_AddedLabelPosition")]
public partial class AddedLabelPosition : Migration {
    /// <inheritdoc />
    protected override void Up( MigrationBuilder migrationBuilder ) =>
        migrationBuilder.AddColumn<double>(
            name: "LabelPosition",
            table: "Connectors",
            schema: "BusinessKit",
            type: "double precision",
            nullable: false,
            defaultValue: 50.0 );

    /// <inheritdoc />
    protected override void Down( MigrationBuilder migrationBuilder ) =>
        migrationBuilder.DropColumn(
            name: "LabelPosition",
            schema: "BusinessKit",
            table: "Connectors");
}
