using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabaseSchema
{
    /// <inheritdoc />
    public partial class LdapUserConnectorBindType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "BindType",
                schema: "BusinessKit",
                table: "LdapUserConnectorSettings",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "BindType",
                schema: "BusinessKit",
                table: "LdapUserConnectorSettings");
        }
    }
}
