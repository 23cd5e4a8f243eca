/*
 * Declares a partial Entity Framework Core migration class whose only member is a parameterless
 * constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using NpgsqlTypes;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Migrations.PSDatabase;

public partial class AddedAllocationItems : Migration
{
    /// <summary>
    /// The empty body means construction only runs the base Migration constructor.
    /// </summary>
    public AddedAllocationItems()
    {
        
    }
}
