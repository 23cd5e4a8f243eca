/*
 * Gives this Entity Framework Core migration a public parameterless constructor that adds no setup
 * of its own.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

public partial class AddEventLogsAttributes : Migration
{
    /// <summary>
    /// The body is empty, but the base Migration constructor still runs implicitly.
    /// </summary>
    public AddEventLogsAttributes()
    {
    }
}
