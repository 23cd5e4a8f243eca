/*
 * Adds a nullable DefaultValue text column to the AdditionalProperty table and then seeds one
 * checkbox property with the explicit key 3 through raw SQL, turning IDENTITY_INSERT on so that
 * SQL Server accepts the supplied identity value. Down undoes the two steps in reverse order: it
 * deletes the seeded row and then drops the column. Up only succeeds once on a given database,
 * because a second insert of key 3 would collide with the existing row.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddAdditionalPropertyValue : Migration
    {
        #region public methods

        #region Up
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This must run before the raw insert below, because that statement writes to
            // DefaultValue. Rows already in the table get NULL here, since the column is nullable
            // and has no default.
            migrationBuilder.AddColumn<string>(
                name: "DefaultValue",
                table: "AdditionalProperty",
                type: "nvarchar(max)",
                nullable: true);


            // Insert default AdditionalProperty ForecastModeId manually selected
            migrationBuilder.Sql(@"
                SET IDENTITY_INSERT [dbo].[AdditionalProperty] ON;

                INSERT INTO [dbo].[AdditionalProperty] (
                    [Id], [Title], [PropertyName], [Required], [ControlType],
                    [Enable], [DefaultValue], [Rank], [ParentId], [LayoutProperties],
                    [SystemService], [AdditionalPropertyGroupId], [AdditionalPropertyType]
                )
                VALUES (
                    3, 
                    N'ForecastModeId manually selected', 
                    N'manuallySelected', 
                    0, 
                    N'CheckBox', 
                    1, 
                    N'false', 
                    CAST(0 AS decimal(18,2)), 
                    NULL, 
                    N'{""column"":12}', 
                    1, 
                    N'7ac7f176-727c-4b24-8cf0-8bed9f532e26',
                    2
                );

                SET IDENTITY_INSERT [dbo].[AdditionalProperty] OFF;
            ");

        }
        #endregion Up

        #region Down
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Delete the inserted row to revert the migration
            migrationBuilder.Sql(@"
                SET IDENTITY_INSERT [dbo].[AdditionalProperty] ON;
                DELETE FROM [dbo].[AdditionalProperty] WHERE [Id] = 3;
                SET IDENTITY_INSERT [dbo].[AdditionalProperty] OFF;
            ");

            // The row with key 3 is removed first. Dropping the column discards every row's
            // DefaultValue.
            migrationBuilder.DropColumn(
                name: "DefaultValue",
                table: "AdditionalProperty");
        }
        #endregion Down

        #endregion public methods
    }
}
