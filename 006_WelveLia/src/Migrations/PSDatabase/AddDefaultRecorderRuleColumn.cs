/*
 * Declares an Entity Framework Core migration class with an empty public constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddDefaultRecorderRuleColumn : Migration
    {
        /// <summary>
        /// Runs only the base Migration constructor.
        /// </summary>
        public AddDefaultRecorderRuleColumn()
        {
        }
    }
}
