/*
 * Gives this partial EF Core migration class an explicit public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddFlagNotificationsToRecorderSettings : Migration
    {
        /// <summary>
        /// Empty body, so construction runs only the base Migration constructor.
        /// </summary>
        public AddFlagNotificationsToRecorderSettings()
        {
        }
    }
}
