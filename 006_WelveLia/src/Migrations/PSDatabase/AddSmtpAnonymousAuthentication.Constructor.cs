/*
 * Gives the partial Entity Framework Core migration class an explicit, empty parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddSmtpAnonymousAuthentication : Migration
    {
        public AddSmtpAnonymousAuthentication()
        {
        }
    }
}
