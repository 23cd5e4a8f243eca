/*
 * Defines an Entity Framework Core migration class with nullable reference annotations disabled.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddMonitorLicenseModel : Migration
    {
        /// <summary>
        /// Public parameterless constructor that EF Core can use to create the migration; it does
        /// nothing.
        /// </summary>
        public AddMonitorLicenseModel()
        {
        }
    }
}
