#pragma warning disable CS0612  
#pragma warning disable CA1510
#pragma warning disable CA1861

using System;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    partial class AddDynamicTableTagModel
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasDefaultSchema("BusinessKit")
                .HasAnnotation("ProductVersion", "8.0.2")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("LevelSettingNodeTemplate", b =>
                {
                    b.Property<Guid>("LevelSettingsId")
                        .HasColumnType("uuid");

                    b.Property<Guid>("NodeTemplatesId")
                        .HasColumnType("uuid");

                    b.HasKey("LevelSettingsId", "NodeTemplatesId")
                        .HasName("PK_LevelSettingNodeTemplate");

                    b.HasIndex("NodeTemplatesId")
                        .HasDatabaseName("IX_LevelSettingNodeTemplate_NodeTemplatesId");

                    b.ToTable("LevelSettingNodeTemplate", "BusinessKit");
                });

            modelBuilder.Entity("WelveLia.Domain.Entities.DynamicTableTagRelationship", b =>
                {
                    b.Property<Guid>("DynamicTableId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uuid");

                    b.Property<Guid>("DynamicTableTagId")
                        .HasColumnType("uuid");

                    b.HasKey("DynamicTableId", "DynamicTableTagId");

                    b.HasIndex("DynamicTableTagId");

                    b.ToTable("DynamicTableTagRelationships", "BusinessKit");
                });

            modelBuilder.Entity("LevelSettingNodeTemplate", b =>
                {
                    b.HasOne("WelveLia.Domain.Entities.LevelSetting", null)
                        .WithMany()
                        .HasForeignKey("LevelSettingsId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("WelveLia.Domain.Entities.Node", null)
                        .WithMany()
                        .HasForeignKey("NodeTemplatesId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("WelveLia.Domain.Entities.DynamicTableTagRelationship", b =>
                {
                    b.HasOne("WelveLia.Domain.Entities.DynamicTableTag", "DynamicTableTag")
                        .WithMany("DynamicTableRelationships")
                        .HasForeignKey("DynamicTableTagId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("WelveLia.Domain.Entities.Entit.DynamicTable", "DynamicTable")
                        .WithMany("DynamicTableRelationships")
                        .HasForeignKey("DynamicTableId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("DynamicTable");

                    b.Navigation("DynamicTableTag");
                });
#pragma warning restore 612, 618
        }
    }
}
