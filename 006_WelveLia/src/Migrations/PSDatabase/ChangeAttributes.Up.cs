/*
 * Reshapes the BusinessKit.EventLogsAttributes table of the database tied to PSDatabaseContext by
 * replacing one hundred separate columns, Attribute1 through Attribute100, with a single nullable
 * jsonb column named Attributes. Up queues one DropColumn operation for each old column and then
 * one AddColumn operation, and EF Core turns the queued operations into SQL in that same order
 * when the migration is applied. Nothing in Up reads or copies the old column values, so once it
 * has run every existing row holds null in Attributes. EF Core identifies and orders this
 * migration by the string in its Migration attribute, not by its class name, and records that
 * string once the migration has been applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20241111142958_ChangeAttributes")]
    public partial class ChangeAttributes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A DropColumn call only adds an operation to migrationBuilder and touches no database
            // by itself; the SQL comes later, when EF Core applies the migration. The drops are
            // listed in text order of the column names, not numeric order, so Attribute1 is
            // followed by Attribute10 and Attribute100 before Attribute11 appears. Each drop
            // stands alone, so this order does not change the final shape of the table.
            migrationBuilder.DropColumn(
                name: "Attribute1",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            // Each call must name the schema, the table and the column exactly as they exist in
            // the target database. If the BusinessKit schema, the EventLogsAttributes table or
            // this column is absent, the database rejects the generated statement and the
            // migration stops at that operation.
            migrationBuilder.DropColumn(
                name: "Attribute10",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            // Attribute100 is the highest number dropped. Together with Attribute1 it marks the
            // range: every number from 1 to 100 appears exactly once among the hundred DropColumn
            // calls, with no gaps and no repeats.
            migrationBuilder.DropColumn(
                name: "Attribute100",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute11",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute12",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute13",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute14",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute15",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute16",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute17",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute18",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute19",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            // Attribute2 comes only after Attribute19 because the names are sorted as text. To
            // find a column AttributeN, look for the single-digit name with the same leading
            // digit; for example, Attribute2 is followed by Attribute20 through Attribute29 and
            // then Attribute3.
            migrationBuilder.DropColumn(
                name: "Attribute2",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute20",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute21",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute22",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute23",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute24",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute25",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute26",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute27",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute28",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute29",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            // Dropping a column discards its stored value in every row. The AddColumn at the end
            // of Up does not bring those values back, so any data in Attribute1 through
            // Attribute100 that is still needed must be read out before this migration runs.
            migrationBuilder.DropColumn(
                name: "Attribute3",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute30",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute31",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute32",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute33",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute34",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute35",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute36",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute37",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute38",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute39",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            // Each call passes the schema explicitly. Without it, the operation would resolve
            // against the default schema instead of BusinessKit and would miss this table.
            migrationBuilder.DropColumn(
                name: "Attribute4",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute40",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute41",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute42",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute43",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute44",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute45",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute46",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute47",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute48",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute49",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            // DropColumn needs only a name, a schema and a table, so the SQL types the old columns
            // had cannot be learned from this method.
            migrationBuilder.DropColumn(
                name: "Attribute5",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute50",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute51",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute52",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute53",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute54",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute55",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute56",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute57",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute58",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute59",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            // Text order makes each single-digit name open its own block. Here that is Attribute6,
            // then Attribute60 through Attribute69, then Attribute7.
            migrationBuilder.DropColumn(
                name: "Attribute6",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute60",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute61",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute62",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute63",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute64",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute65",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute66",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute67",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute68",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute69",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute7",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute70",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute71",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute72",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute73",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute74",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute75",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute76",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute77",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute78",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute79",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute8",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute80",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute81",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute82",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute83",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute84",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute85",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute86",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute87",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute88",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute89",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            // Attribute9 is the last single-digit name. It sorts after Attribute89 and opens the
            // final block, Attribute90 through Attribute99, which is why Attribute99 rather than
            // Attribute100 ends the list of drops.
            migrationBuilder.DropColumn(
                name: "Attribute9",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute90",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute91",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute92",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute93",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute94",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute95",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute96",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute97",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            migrationBuilder.DropColumn(
                name: "Attribute98",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            // This is the last of the hundred drops. All of them are queued before the AddColumn
            // below, so by the time Attributes is created, none of the numbered columns remain on
            // the table.
            migrationBuilder.DropColumn(
                name: "Attribute99",
                schema: "BusinessKit",
                table: "EventLogsAttributes");

            // The store type is given as the literal string jsonb, a PostgreSQL column type, so
            // the generated statement expects a PostgreSQL database. The string type parameter is
            // the CLR type EF Core uses for this operation. Setting nullable to true lets the
            // column be added to a table that already has rows without a default value, and those
            // rows receive null. A non-null column with no default would be rejected on a table
            // that holds data.
            migrationBuilder.AddColumn<string>(
                name: "Attributes",
                schema: "BusinessKit",
                table: "EventLogsAttributes",
                type: "jsonb",
                nullable: true);
        }
    }
}
