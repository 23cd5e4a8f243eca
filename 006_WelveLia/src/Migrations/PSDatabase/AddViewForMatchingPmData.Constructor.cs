/*
 * Declares one part of an Entity Framework Core migration class, giving it an empty public
 * parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
public partial class AddViewForMatchingPmData : Migration
{
    /// <summary>
    /// Entity Framework Core creates migration instances through this parameterless constructor.
    /// </summary>
    public AddViewForMatchingPmData()
    {
    }
}
