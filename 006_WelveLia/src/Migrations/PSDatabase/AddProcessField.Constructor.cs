/*
 * Gives this Entity Framework Core migration class an explicit, empty public parameterless
 * constructor.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase;

public partial class AddProcessField : Migration
{
    /// <summary>
    /// The body is empty, so only the implicit base Migration constructor runs.
    /// </summary>
    public AddProcessField()
    {
    }
}
