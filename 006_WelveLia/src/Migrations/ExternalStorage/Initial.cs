/*
 * Initial EF Core migration for ExternalStorageDbContext. Up ensures the ExternalStorage schema
 * and creates the BinaryData table with a uuid primary key and a non-null bytea Data column, and
 * Down drops that table. BuildTargetModel records the model as it stands after this migration and
 * matches the snapshot, so the tooling can compare later changes against it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.ExternalStorage
{
    [DbContext(typeof(ExternalStorageDbContext))]
    [Migration("20250226121323_Initial")]
    public partial class Initial : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // EnsureSchema creates the schema only when it is missing, so the table below has a
            // schema to go into.
            migrationBuilder.EnsureSchema(
                name: "ExternalStorage");

            migrationBuilder.CreateTable(
                name: "BinaryData",
                schema: "ExternalStorage",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Data = table.Column<byte[]>(type: "bytea", nullable: false)
                },
                constraints: table =>
                {
                    // The key constraint is named PK_BinaryData, and any later migration that
                    // alters or drops the key has to use this name.
                    table.PrimaryKey("PK_BinaryData", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops only the table and leaves the ExternalStorage schema in place.
            migrationBuilder.DropTable(
                name: "BinaryData",
                schema: "ExternalStorage");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // The schema, annotations and entity here must stay the same as in the snapshot;
            // otherwise the tooling would see a model difference that no migration accounts for.
            modelBuilder
                .HasDefaultSchema("ExternalStorage")
                .HasAnnotation("ProductVersion", "8.0.6")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("WelveLia.Domain.ProcessModeling.Entities.BinaryData", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnOrder(0)
                        .HasColumnType("uuid");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("bytea");

                    b.HasKey("Id");

                    b.ToTable("BinaryData", "ExternalStorage");
                });
#pragma warning restore 612, 618
        }
    }
}
