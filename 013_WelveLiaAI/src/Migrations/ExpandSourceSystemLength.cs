#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional.

namespace WelveLia.AI.Migrations
{
    using WelveLia.AI.Persistence;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(AiDbContext))]
    [Migration("20261112103000_ExpandSourceSystemLength")]
    /// <inheritdoc />
    public partial class ExpandSourceSystemLength : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ConsolidatePmAiEngineSchema created these columns 128 characters long.
            migrationBuilder.AlterColumn<string>(
                name: "SourceSystem",
                schema: "ai",
                table: "ObjectTypeDefinitions",
                type: "character varying(256)",
                maxLength: 256,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(128)",
                oldMaxLength: 128);

            migrationBuilder.AlterColumn<string>(
                name: "SourceSystem",
                schema: "ai",
                table: "EmployeeExternalIdentities",
                type: "character varying(256)",
                maxLength: 256,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(128)",
                oldMaxLength: 128);

            migrationBuilder.AlterColumn<string>(
                name: "SourceSystem",
                schema: "ai",
                table: "UnmappedResources",
                type: "character varying(256)",
                maxLength: 256,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(128)",
                oldMaxLength: 128);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Fails where a stored value is longer than 128 characters.
            migrationBuilder.AlterColumn<string>(
                name: "SourceSystem",
                schema: "ai",
                table: "ObjectTypeDefinitions",
                type: "character varying(128)",
                maxLength: 128,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(256)",
                oldMaxLength: 256);

            migrationBuilder.AlterColumn<string>(
                name: "SourceSystem",
                schema: "ai",
                table: "EmployeeExternalIdentities",
                type: "character varying(128)",
                maxLength: 128,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(256)",
                oldMaxLength: 256);

            migrationBuilder.AlterColumn<string>(
                name: "SourceSystem",
                schema: "ai",
                table: "UnmappedResources",
                type: "character varying(128)",
                maxLength: 128,
                nullable: false,
                oldClrType: typeof(string),
                oldType: "character varying(256)",
                oldMaxLength: 256);
        }
    }
}
