/*
 * Gives the partial EF Core migration class an empty parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddPropertyQueryAdditionalField : Migration
    {
        public AddPropertyQueryAdditionalField()
        {
        }
    }
}
