/*
 * Reshapes the database for the PSDatabaseContext model in the BusinessKit schema by replacing the
 * table named EventLogAttributes with a new table named EventLogsAttributes. Up drops the old
 * table, then creates the new one with a Guid key, two bigint reference columns and one hundred
 * nullable text columns, Attribute1 to Attribute100. It then adds one index on each reference
 * column. EF Core runs Up when this migration is applied, and the Migration attribute's id places
 * it in sequence with the context's other migrations. No rows are copied, so anything stored in
 * the old table is gone once Up has run.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20241111083847_AddEventLogsAttributes")]
    public partial class AddEventLogsAttributes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes its rows with it, and nothing here saves or moves them
            // first. The old and new table names differ only by the letter s, so a rename is not
            // enough. Any query, view or constraint that still refers to EventLogAttributes stops
            // working once this step has run.
            migrationBuilder.DropTable(
                name: "EventLogAttributes",
                schema: "BusinessKit");

            // Each row holds up to one hundred free text values. Attribute1 to Attribute100 are
            // all nullable text with no length limit, so a row may fill any subset of them and
            // leave the rest null. EventLogId and ProcessProjectId are non-nullable bigint
            // columns, so every insert must supply both. No foreign key is declared for either, so
            // the database does not check that they point at existing rows. Id is a uuid column
            // with no database default, so each insert must also supply its own key value.
            migrationBuilder.CreateTable(
                name: "EventLogsAttributes",
                schema: "BusinessKit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    EventLogId = table.Column<long>(type: "bigint", nullable: false),
                    ProcessProjectId = table.Column<long>(type: "bigint", nullable: false),
                    Attribute1 = table.Column<string>(type: "text", nullable: true),
                    Attribute2 = table.Column<string>(type: "text", nullable: true),
                    Attribute3 = table.Column<string>(type: "text", nullable: true),
                    Attribute4 = table.Column<string>(type: "text", nullable: true),
                    Attribute5 = table.Column<string>(type: "text", nullable: true),
                    Attribute6 = table.Column<string>(type: "text", nullable: true),
                    Attribute7 = table.Column<string>(type: "text", nullable: true),
                    Attribute8 = table.Column<string>(type: "text", nullable: true),
                    Attribute9 = table.Column<string>(type: "text", nullable: true),
                    Attribute10 = table.Column<string>(type: "text", nullable: true),
                    Attribute11 = table.Column<string>(type: "text", nullable: true),
                    Attribute12 = table.Column<string>(type: "text", nullable: true),
                    Attribute13 = table.Column<string>(type: "text", nullable: true),
                    Attribute14 = table.Column<string>(type: "text", nullable: true),
                    Attribute15 = table.Column<string>(type: "text", nullable: true),
                    Attribute16 = table.Column<string>(type: "text", nullable: true),
                    Attribute17 = table.Column<string>(type: "text", nullable: true),
                    Attribute18 = table.Column<string>(type: "text", nullable: true),
                    Attribute19 = table.Column<string>(type: "text", nullable: true),
                    Attribute20 = table.Column<string>(type: "text", nullable: true),
                    Attribute21 = table.Column<string>(type: "text", nullable: true),
                    Attribute22 = table.Column<string>(type: "text", nullable: true),
                    Attribute23 = table.Column<string>(type: "text", nullable: true),
                    Attribute24 = table.Column<string>(type: "text", nullable: true),
                    Attribute25 = table.Column<string>(type: "text", nullable: true),
                    Attribute26 = table.Column<string>(type: "text", nullable: true),
                    Attribute27 = table.Column<string>(type: "text", nullable: true),
                    Attribute28 = table.Column<string>(type: "text", nullable: true),
                    Attribute29 = table.Column<string>(type: "text", nullable: true),
                    Attribute30 = table.Column<string>(type: "text", nullable: true),
                    Attribute31 = table.Column<string>(type: "text", nullable: true),
                    Attribute32 = table.Column<string>(type: "text", nullable: true),
                    Attribute33 = table.Column<string>(type: "text", nullable: true),
                    Attribute34 = table.Column<string>(type: "text", nullable: true),
                    Attribute35 = table.Column<string>(type: "text", nullable: true),
                    Attribute36 = table.Column<string>(type: "text", nullable: true),
                    Attribute37 = table.Column<string>(type: "text", nullable: true),
                    Attribute38 = table.Column<string>(type: "text", nullable: true),
                    Attribute39 = table.Column<string>(type: "text", nullable: true),
                    Attribute40 = table.Column<string>(type: "text", nullable: true),
                    Attribute41 = table.Column<string>(type: "text", nullable: true),
                    Attribute42 = table.Column<string>(type: "text", nullable: true),
                    Attribute43 = table.Column<string>(type: "text", nullable: true),
                    Attribute44 = table.Column<string>(type: "text", nullable: true),
                    Attribute45 = table.Column<string>(type: "text", nullable: true),
                    Attribute46 = table.Column<string>(type: "text", nullable: true),
                    Attribute47 = table.Column<string>(type: "text", nullable: true),
                    Attribute48 = table.Column<string>(type: "text", nullable: true),
                    Attribute49 = table.Column<string>(type: "text", nullable: true),
                    Attribute50 = table.Column<string>(type: "text", nullable: true),
                    Attribute51 = table.Column<string>(type: "text", nullable: true),
                    Attribute52 = table.Column<string>(type: "text", nullable: true),
                    Attribute53 = table.Column<string>(type: "text", nullable: true),
                    Attribute54 = table.Column<string>(type: "text", nullable: true),
                    Attribute55 = table.Column<string>(type: "text", nullable: true),
                    Attribute56 = table.Column<string>(type: "text", nullable: true),
                    Attribute57 = table.Column<string>(type: "text", nullable: true),
                    Attribute58 = table.Column<string>(type: "text", nullable: true),
                    Attribute59 = table.Column<string>(type: "text", nullable: true),
                    Attribute60 = table.Column<string>(type: "text", nullable: true),
                    Attribute61 = table.Column<string>(type: "text", nullable: true),
                    Attribute62 = table.Column<string>(type: "text", nullable: true),
                    Attribute63 = table.Column<string>(type: "text", nullable: true),
                    Attribute64 = table.Column<string>(type: "text", nullable: true),
                    Attribute65 = table.Column<string>(type: "text", nullable: true),
                    Attribute66 = table.Column<string>(type: "text", nullable: true),
                    Attribute67 = table.Column<string>(type: "text", nullable: true),
                    Attribute68 = table.Column<string>(type: "text", nullable: true),
                    Attribute69 = table.Column<string>(type: "text", nullable: true),
                    Attribute70 = table.Column<string>(type: "text", nullable: true),
                    Attribute71 = table.Column<string>(type: "text", nullable: true),
                    Attribute72 = table.Column<string>(type: "text", nullable: true),
                    Attribute73 = table.Column<string>(type: "text", nullable: true),
                    Attribute74 = table.Column<string>(type: "text", nullable: true),
                    Attribute75 = table.Column<string>(type: "text", nullable: true),
                    Attribute76 = table.Column<string>(type: "text", nullable: true),
                    Attribute77 = table.Column<string>(type: "text", nullable: true),
                    Attribute78 = table.Column<string>(type: "text", nullable: true),
                    Attribute79 = table.Column<string>(type: "text", nullable: true),
                    Attribute80 = table.Column<string>(type: "text", nullable: true),
                    Attribute81 = table.Column<string>(type: "text", nullable: true),
                    Attribute82 = table.Column<string>(type: "text", nullable: true),
                    Attribute83 = table.Column<string>(type: "text", nullable: true),
                    Attribute84 = table.Column<string>(type: "text", nullable: true),
                    Attribute85 = table.Column<string>(type: "text", nullable: true),
                    Attribute86 = table.Column<string>(type: "text", nullable: true),
                    Attribute87 = table.Column<string>(type: "text", nullable: true),
                    Attribute88 = table.Column<string>(type: "text", nullable: true),
                    Attribute89 = table.Column<string>(type: "text", nullable: true),
                    Attribute90 = table.Column<string>(type: "text", nullable: true),
                    Attribute91 = table.Column<string>(type: "text", nullable: true),
                    Attribute92 = table.Column<string>(type: "text", nullable: true),
                    Attribute93 = table.Column<string>(type: "text", nullable: true),
                    Attribute94 = table.Column<string>(type: "text", nullable: true),
                    Attribute95 = table.Column<string>(type: "text", nullable: true),
                    Attribute96 = table.Column<string>(type: "text", nullable: true),
                    Attribute97 = table.Column<string>(type: "text", nullable: true),
                    Attribute98 = table.Column<string>(type: "text", nullable: true),
                    Attribute99 = table.Column<string>(type: "text", nullable: true),
                    Attribute100 = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key covers Id alone. Two rows can carry the same EventLogId and
                    // ProcessProjectId as long as their Id values differ. Inserting an Id that
                    // already exists fails with a key violation.
                    table.PrimaryKey("PK_EventLogsAttributes", x => x.Id);
                });

            // The index is not unique, so several attribute rows may share one EventLogId. It
            // speeds up finding rows by event log, for example all rows where EventLogId equals
            // 42. Because no foreign key is declared, this index is the only database object tied
            // to the EventLogId column.
            migrationBuilder.CreateIndex(
                name: "IX_EventLogsAttributes_EventLogId",
                schema: "BusinessKit",
                table: "EventLogsAttributes",
                column: "EventLogId");

            // This second non-unique index serves lookups by ProcessProjectId, such as fetching or
            // deleting all attribute rows of one project, independently of the EventLogId index. A
            // query that filters on both columns can use either index but has no composite index
            // that covers both at once.
            migrationBuilder.CreateIndex(
                name: "IX_EventLogsAttributes_ProcessProjectId",
                schema: "BusinessKit",
                table: "EventLogsAttributes",
                column: "ProcessProjectId");
        }
    }
}
