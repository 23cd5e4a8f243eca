/*
 * Declares an explicit public parameterless constructor for the partial UpdateSettings migration
 * class, adding no setup of its own.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class UpdateSettings : Migration
    {
        /// <summary>
        /// The empty body leaves all initialization to the base Migration constructor.
        /// </summary>
        public UpdateSettings()
        {
        }
    }
}
