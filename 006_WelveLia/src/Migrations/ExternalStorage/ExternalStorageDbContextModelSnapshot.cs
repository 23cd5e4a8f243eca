/*
 * Holds the EF Core model snapshot for ExternalStorageDbContext, which the migration tooling
 * compares with the current model to generate the next migration. It describes one entity,
 * BinaryData, with a uuid key and a required bytea Data column in the ExternalStorage schema.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.ExternalStorage
{
    [DbContext(typeof(ExternalStorageDbContext))]
    partial class ExternalStorageDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
            modelBuilder
                .HasDefaultSchema("ExternalStorage")
                .HasAnnotation("ProductVersion", "8.0.6")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("WelveLia.Domain.ProcessModeling.Entities.BinaryData", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key lets EF Core generate the Id when an
                    // entity is added, and column order 0 places Id first in the table.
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
        }
    }
}
