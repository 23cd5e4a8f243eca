/*
 * Gives this partial Entity Framework Core migration an explicit public parameterless constructor.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Infrastructure.Persistence.Context;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace WelveLia.Migrations.PSDatabase;

public partial class RemoveUnusedFieldsInProcessSearchSetting : Migration {
    /// <summary>
    /// Adds no setup beyond the base Migration constructor.
    /// </summary>
    public RemoveUnusedFieldsInProcessSearchSetting() {
    }
}
