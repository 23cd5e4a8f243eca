/*
 * Repoints node styling colors that use CSS variables by rewriting the text, fill and border color
 * columns of the styling table with plain SQL. Up and Down each run three independent updates, one
 * per column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240506105103_ChangeNodeColors")]
    public partial class ChangeNodeColors : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {  
            // Only values containing "var" are replaced, so 'var(--text-black)' becomes
            // 'var(--fg-gray-primary)', while a literal color such as '#000' is left unchanged.
            migrationBuilder.Sql(
        """
            UPDATE "BusinessKit"."Styling"
            SET "TextColor" = 'var(--fg-gray-primary)'
            WHERE "TextColor" LIKE '%var%';
        """
    );

    
            // Fill colors get a background variable, not the foreground one used for text and
            // border.
            migrationBuilder.Sql(
        """
            UPDATE "BusinessKit"."Styling"
            SET "FillColor" = 'var(--bg-accent)'
            WHERE "FillColor" LIKE '%var%';
        """
    );

            // Borders share the text color's variable, matching the pairing in Down.
            migrationBuilder.Sql(
        """
            UPDATE "BusinessKit"."Styling"
            SET "BorderColor" = 'var(--fg-gray-primary)'
            WHERE "BorderColor" LIKE '%var%';
        """
       );

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            
            // Every matching value collapses to one variable per column, so values that differed
            // before Up come back identical.
            migrationBuilder.Sql(
       """
           UPDATE "BusinessKit"."Styling"
           SET "TextColor" = 'var(--text-black)'
           WHERE "TextColor" LIKE '%var%';
       """
   );

            // Same pattern as the text column, with the fill column's own fallback variable.
            migrationBuilder.Sql(
        """
            UPDATE "BusinessKit"."Styling"
            SET "FillColor" = 'var(--gray-background-default)'
            WHERE "FillColor" LIKE '%var%';
        """
            );

            // Also matches any value containing "var", not only those written by Up.
            migrationBuilder.Sql(
          """
              UPDATE "BusinessKit"."Styling"
              SET "BorderColor" = 'var(--text-black)'
              WHERE "BorderColor" LIKE '%var%';
          """
      );

        }
    }
}
