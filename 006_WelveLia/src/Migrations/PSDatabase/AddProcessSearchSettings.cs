/*
 * Declares an EF Core migration tied to PSDatabaseContext; EF Core orders migrations by the id in
 * the Migration attribute.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240523121907_AddProcessSearchSettings")]
    public partial class AddProcessSearchSettings : Migration
    {
        /// <summary>
        /// Creating this migration runs no setup of its own.
        /// </summary>
        public AddProcessSearchSettings()
        {
        }
    }
}
