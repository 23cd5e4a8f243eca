/*
 * Rolls back a schema change on the BusinessKit.EventLogsAttributes table: Down removes the single
 * Attributes column and puts back one hundred nullable text columns named Attribute1 through
 * Attribute100. Entity Framework Core calls Down when this migration is reverted. MigrationBuilder
 * keeps each operation in the order it is called, so the drop runs before any of the adds. No data
 * is carried between the old and new shapes. The add calls follow the string order of the column
 * names rather than their numeric order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;
/// <inheritdoc />
public partial class ChangeAttributes : Migration {
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder) {
        // Whatever the Attributes column holds is discarded here, and Down has no step that copies
        // those values into the restored columns. Reverting this migration on a populated table
        // therefore loses that data for good. The drop comes first, but no restored name equals
        // "Attributes", so it could move later without a name clash. Keeping it first does mean
        // the table never holds both shapes at once while the operations run.
        migrationBuilder.DropColumn(
            name: "Attributes",
            table: "EventLogsAttributes",
            schema: "BusinessKit");

        // This is the first of one hundred AddColumn calls, and they differ only in the name
        // string. Every one of them targets the same table and schema, uses the store type "text"
        // and allows null. Because no default value is given, each row already in the table gets
        // null in each new column. For example, a table with 500 rows ends with 500 × 100 = 50,000
        // null cells across the restored columns.
        migrationBuilder.AddColumn<string>(
            name: "Attribute1",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // The names come in ordinal string order, not numeric order. "Attribute1" sorts before
        // "Attribute10" because it is a prefix of it. "Attribute10" sorts before "Attribute100"
        // for the same reason. "Attribute100" then sorts before "Attribute11" because, at the
        // first character where they differ, '0' comes before '1'. That is why 10 and 100 follow 1
        // here instead of 2.
        migrationBuilder.AddColumn<string>(
            name: "Attribute10",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Attribute100 is the largest suffix in the set. The calls cover each whole number from 1
        // to 100 exactly once, with no gaps and no repeats. It is the third call, so on databases
        // that append added columns at the end of the row, it lands third among the restored
        // columns rather than last.
        migrationBuilder.AddColumn<string>(
            name: "Attribute100",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // After the 1, 10, 100 prefix run, the block for 11 through 19 follows in plain numeric
        // order. Within a group of names of the same length, string order and number order agree.
        migrationBuilder.AddColumn<string>(
            name: "Attribute11",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Each name is a plain string literal with no constant behind it. A typo such as
        // "Atribute12" still compiles and would simply create a column under that spelling. Only
        // running the migration against a database would show the mistake.
        migrationBuilder.AddColumn<string>(
            name: "Attribute12",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute13",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute14",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute15",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute16",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute17",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute18",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute19",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Attribute2 is the 13th call. The first twelve are 1, 10, 100 and then 11 through 19.
        // Every later leading digit follows the same pattern: one single-digit name and then its
        // ten two-digit names, eleven calls in all.
        migrationBuilder.AddColumn<string>(
            name: "Attribute2",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // The 20 to 29 run fills calls 14 through 23, so the next single-digit name, Attribute3,
        // comes 24th.
        migrationBuilder.AddColumn<string>(
            name: "Attribute20",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute21",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute22",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute23",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute24",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute25",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute26",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute27",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute28",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute29",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Attribute3 is the 24th call, which is 13 + 11 by the pattern above. Applying the same
        // step gives Attribute4 at 35, Attribute5 at 46, Attribute6 at 57, Attribute7 at 68,
        // Attribute8 at 79 and Attribute9 at 90.
        migrationBuilder.AddColumn<string>(
            name: "Attribute3",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // The schema argument is passed on every call. If it were left null, the provider would
        // use its default schema. The column would then be looked for on a table of the same name
        // outside BusinessKit, and the call would fail unless such a table exists.
        migrationBuilder.AddColumn<string>(
            name: "Attribute30",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute31",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute32",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute33",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute34",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute35",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute36",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute37",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute38",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute39",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Attribute4 is the 35th call, as worked out above. Reordering these calls leaves the set
        // of columns unchanged, and only changes their physical position on databases that append
        // new columns.
        migrationBuilder.AddColumn<string>(
            name: "Attribute4",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // The store type is given as the literal "text" instead of being left to the provider's
        // default mapping for string. This keeps these columns on that exact type no matter how
        // the provider would map string on its own.
        migrationBuilder.AddColumn<string>(
            name: "Attribute40",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute41",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute42",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute43",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute44",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute45",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute46",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute47",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute48",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute49",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Attribute5 is the 46th call. The 50 to 59 run follows as calls 47 through 56.
        migrationBuilder.AddColumn<string>(
            name: "Attribute5",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute50",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute51",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute52",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute53",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute54",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute55",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute56",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute57",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute58",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute59",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Attribute6 is the 57th call. Its ten two-digit names take calls 58 through 67.
        migrationBuilder.AddColumn<string>(
            name: "Attribute6",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Every call passes nullable: true, and that is what allows a column to be added to a
        // table that already holds rows without a default. A NOT NULL column with no default would
        // be rejected there, because the existing rows would have no value for it.
        migrationBuilder.AddColumn<string>(
            name: "Attribute60",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute61",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute62",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute63",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute64",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute65",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute66",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute67",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute68",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute69",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Attribute7 is the 68th call, followed by 70 to 79 as calls 69 through 78.
        migrationBuilder.AddColumn<string>(
            name: "Attribute7",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // If a column of the same name is already on the table when Down runs, the database
        // rejects this call. The calls after it are then never reached.
        migrationBuilder.AddColumn<string>(
            name: "Attribute70",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute71",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute72",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute73",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute74",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute75",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute76",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute77",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute78",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute79",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Attribute8 is the 79th call, and the 80 to 89 run fills calls 80 through 90 minus one,
        // ending at 89.
        migrationBuilder.AddColumn<string>(
            name: "Attribute8",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute80",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute81",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute82",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute83",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute84",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute85",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute86",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute87",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute88",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute89",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Attribute9 is the 90th call. Only the ten names from 90 to 99 remain after it.
        migrationBuilder.AddColumn<string>(
            name: "Attribute9",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // The final run, 90 through 99, fills calls 91 to 100. Since 100 already appeared third,
        // no name is left to follow Attribute99.
        migrationBuilder.AddColumn<string>(
            name: "Attribute90",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute91",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute92",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute93",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute94",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute95",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute96",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute97",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Attribute98",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);

        // Attribute99 is the 100th and last call. Once it completes, the table has no Attributes
        // column and has all one hundred AttributeN text columns, each holding null for every row
        // that existed before the revert.
        migrationBuilder.AddColumn<string>(
            name: "Attribute99",
            table: "EventLogsAttributes",
            schema: "BusinessKit",
            type: "text",
            nullable: true);
    }
}
