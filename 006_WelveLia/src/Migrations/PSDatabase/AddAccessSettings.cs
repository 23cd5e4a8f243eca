/*
 * EF Core migration that seeds one row into the BusinessKit Settings table under Key 14, holding
 * JSON for a settings group with a single boolean "Enabled" entry; Down removes rows with that
 * key.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(Infrastructure.Persistence.Context.PSDatabaseContext))]
    [Migration("20231109085543_AddAccessSettings")]
    public partial class AddAccessSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Id comes from Guid.NewGuid() at run time, so it is not known afterwards; the
            // JSON stores the boolean as the string "false".
            migrationBuilder.InsertData("Settings",
                ["Id", "Key", "Value"],
                [Guid.NewGuid(), 14, 
                    """{"title":"Настройки правил безопасности","settings":{"Enabled":{"type":"bool","value":"false","title":"Включить правила безопасности"}}}"""],
                schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Matches on Key rather than Id because the inserted Id was random; any other row with
            // Key 14 is deleted too.
            migrationBuilder.DeleteData("Settings", "Key", 14, schema: "BusinessKit");
        }
    }
}
