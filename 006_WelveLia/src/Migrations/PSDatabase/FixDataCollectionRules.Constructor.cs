/*
 * Supplies an empty public constructor for the EF Core migration FixDataCollectionRules.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class FixDataCollectionRules : Migration
    {
        /// <summary>
        /// Runs only the base Migration constructor.
        /// </summary>
        public FixDataCollectionRules()
        {
        }
    }
}
