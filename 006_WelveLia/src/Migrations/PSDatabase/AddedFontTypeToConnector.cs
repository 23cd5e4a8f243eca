/*
 * Declares an Entity Framework Core migration class with a public parameterless constructor, which
 * the migrations tooling needs in order to create it.
 */
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddedFontTypeToConnector : Migration
    {
        /// <summary>
        /// The body is empty, so construction only runs the Migration base constructor.
        /// </summary>
        public AddedFontTypeToConnector()
        {
        }
    }
}
