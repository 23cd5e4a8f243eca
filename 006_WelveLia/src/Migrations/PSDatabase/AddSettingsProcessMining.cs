/*
 * Registers an Entity Framework Core migration for PSDatabaseContext, ordered and identified by
 * the timestamped id in its Migration attribute.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;
#nullable disable

namespace WelveLia.Migrations.PSDatabase;

[DbContext(typeof(PSDatabaseContext))]
[Migration("20231002074629_AddSettingsProcessMining")]
public partial class AddSettingsProcessMining : Migration
{
    /// <summary>
    /// EF Core instantiates migrations through a public parameterless constructor, and this one
    /// only defers to the base Migration constructor.
    /// </summary>
    public AddSettingsProcessMining(): base()
    {
    }
}
