/*
 * Data-only PostgreSQL migration: Up runs two raw SQL updates, filling empty password-change
 * claims with the current time and adding a password-lifetime entry to one settings row's JSON.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240112135721_UpdateSettings")]
    public partial class UpdateSettings : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only null or empty values are overwritten, so claims that already hold a date keep
            // it.
            migrationBuilder.Sql("update \"Identity\".\"UserClaims\" set \"ClaimValue\" = NOW()::TEXT WHERE \"ClaimType\" = 'LastPasswordChange' AND (\"ClaimValue\" IS NULL OR \"ClaimValue\" = '');");
            // The doubled braces become single braces, and {2} is interpolated as the number 2,
            // which selects the row; the entry is added under the settings object with a default
            // of 30 days and a minimum of 0.
            migrationBuilder.Sql($@"update ""BusinessKit"".""Settings"" set ""Value"" = jsonb_insert(""Value""::jsonb, '{{settings,PasswordLifetime}}', '{{""title"": ""Срок жизни пароля, дни"", ""value"": ""30"", ""type"": ""number"", ""min"": ""0""}}'::jsonb, false) WHERE ""Key"" = (SELECT ""Key"" FROM ""BusinessKit"".""Settings"" WHERE ""Key"" = {2}); ");
        }

        /// <summary>
        /// Rollback leaves both data changes in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
