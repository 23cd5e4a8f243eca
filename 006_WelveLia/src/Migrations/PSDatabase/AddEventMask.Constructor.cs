/*
 * Declares an empty public parameterless constructor for this partial EF Core migration class.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

public partial class AddEventMask : Migration
{
    public AddEventMask()
    {
    }
}
