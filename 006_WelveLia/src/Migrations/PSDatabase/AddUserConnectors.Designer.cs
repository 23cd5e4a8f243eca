using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddUserConnectors : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "LdapUserConnectorSettings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "OpenIdUserConnectorSettings",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserConnectorReferences",
                schema: "BusinessKit");

            migrationBuilder.DropTable(
                name: "UserConnectors",
                schema: "BusinessKit");
        }
    }
}
