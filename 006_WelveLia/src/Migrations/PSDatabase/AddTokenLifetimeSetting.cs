/*
 * Seeds one JSON settings row into the BusinessKit Settings table and removes it on rollback; Up
 * and Down are linked only by the Key value 11.
 */
using System;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231208093602_AddTokenLifetimeSetting")]
    public partial class AddTokenLifetimeSetting : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The Id is a new GUID on each run, so rows have no fixed Id; the JSON sets defaults
            // of 15 minutes inactivity (min 2) and 30 minutes token lifetime (min 1), stored as
            // strings.
            migrationBuilder.InsertData(table: "Settings"
                                      , columns: ["Id", "Key", "Value"]
                                      , values: [Guid.NewGuid(), 11, "{\"title\":\"Токен\",\"settings\":{\"InactivityTime\":{\"type\":\"number\",\"value\":\"15\",\"min\":\"2\",\"title\":\"Время неактивности, мин\"},\"TokenLifeTime\":{\"type\":\"number\",\"value\":\"30\",\"min\":\"1\",\"title\":\"Время жизни токена, мин\"}}}"]
                                      , schema: "BusinessKit");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deletes by Key because Up's GUID is unknown here, so every row with Key 11 is
            // removed.
            migrationBuilder.DeleteData(table: "Settings"
                                      , keyColumn: "Key"
                                      , keyValue: 11
                                      , schema: "BusinessKit");
        }
    }
}
