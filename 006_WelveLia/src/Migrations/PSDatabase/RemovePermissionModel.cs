/*
 * Declares an Entity Framework Core migration for PSDatabaseContext; the attributes bind it to
 * that context and give the identifier by which migrations are ordered.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20241209142612_RemovePermissionModel")]
    public partial class RemovePermissionModel : Migration
    {
        /// <summary>
        /// EF Core creates migration instances through this parameterless constructor.
        /// </summary>
        public RemovePermissionModel()
        {
        }
    }
}
