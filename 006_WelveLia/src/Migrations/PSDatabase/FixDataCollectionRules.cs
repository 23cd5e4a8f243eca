using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <summary>
    /// FixDataCollectionRules.
    /// </summary>
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20250903112452_FixDataCollectionRules")]
    public partial class FixDataCollectionRules : Migration
    {
        /// <summary>
        /// The reset must run before the insert, since the new rows also have DefaultRule true and
        /// would otherwise be cleared by the same WHERE.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            // Reset the existing default rules.
            migrationBuilder.Sql(@"
                UPDATE ""BusinessKit"".""DataCollectionRules""
                SET ""Name"" = null, ""DefaultRule"" = false
                WHERE ""DefaultRule"" = true;
            ");

            // Insert a new values.
            Guid keyboardDefaultId = Guid.NewGuid();
            // Ids come from Guid.NewGuid each time Up runs, so every database or generated script
            // gets different ids for the three default rules.
            Guid mouseDefaultId = Guid.NewGuid();
            Guid minimalDefaultId = Guid.NewGuid();

            // Columns:
            // "Id", "Name",       "Mode",      "MouseWheelAction", "Screenshot", "ProcessName", "ExecutablePath", "VersionApp", "ActiveWindow", "CpuUsage", "MemoryUsage", "CurrenUrl", "InputKeyboard", "HashInputKeyboard", "DefaultRule"

            migrationBuilder.InsertData(table: "DataCollectionRules", columns: new[] { "Id", "Name", "Mode", "MouseWheelAction", "Screenshot", "ProcessName", "ExecutablePath", "VersionApp", "ActiveWindow", "CpuUsage", "MemoryUsage", "CurrenUrl", "InputKeyboard", "HashInputKeyboard", "DefaultRule" },
                values: new object[,]{
                    { keyboardDefaultId, "Default", 0, true, true, false, false, false, false, false, false, false, true, true, true }, // Keyboard
                    { mouseDefaultId, "Default", 1, true, false, true, false, false, true, false, false, true, true, true, true },  // Mouse
                    { minimalDefaultId, "Default", 2, false, false, true, false, false, true, false, false, true, false, false, true } // Minimal
                });
        }

        /// <summary>
        /// Rolling back keeps the three new rows and does not restore the cleared names and flags.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
