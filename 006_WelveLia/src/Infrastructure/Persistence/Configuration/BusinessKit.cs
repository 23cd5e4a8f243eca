/*
 * Configures how Entity Framework Core maps the access-rule, canvas display, data set, matrix,
 * published version and regulation template entities onto a PostgreSQL schema, as seen from the
 * jsonb columns, now() defaults and the num_nonnulls check constraints. Each nested class
 * implements IEntityTypeConfiguration for one entity and sets keys, lengths, indexes,
 * relationships with their delete behaviour, and value conversions. The classes share no state;
 * the only shared pieces are the outer static helpers that build check constraint SQL for the two
 * matrix configurations. Several relationships are configured from both ends, so a change on one
 * side should be matched on the other.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Entities.RegulationTemplates;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class BusinessKit
{
    /// <summary>
    /// PostgreSQL built-in that counts how many of its arguments are not null; used to require a
    /// value in exactly one, or at most one, of two alternative source columns.
    /// </summary>
    private const string NumNonNullsFunction = "num_nonnulls";
    private const int SingleSourceCount = 1;

    /// <summary>
    /// Builds SQL that passes only when exactly one of the two columns is set. For example,
    /// ExactlyOneSource("A", "B") yields num_nonnulls("A", "B") = 1, so a row with both null (0) or
    /// both set (2) is rejected by the database. Column names are double-quoted so PostgreSQL keeps
    /// their case.
    /// </summary>
    private static string ExactlyOneSource(string propertyTemplateColumn, string systemPropertyColumn) =>
        $"{NumNonNullsFunction}(\"{propertyTemplateColumn}\", \"{systemPropertyColumn}\") = {SingleSourceCount}";

    /// <summary>
    /// Same as above but with &lt;= 1, so both columns may be null while setting both still fails:
    /// counts 0 and 1 pass, 2 fails.
    /// </summary>
    private static string AtMostOneSource(string propertyTemplateColumn, string systemPropertyColumn) =>
        $"{NumNonNullsFunction}(\"{propertyTemplateColumn}\", \"{systemPropertyColumn}\") <= {SingleSourceCount}";

    public class AccessRulesConfig : IEntityTypeConfiguration<AccessRule>
    {
        public void Configure(EntityTypeBuilder<AccessRule> builder)
        {
            // Настройка полей
            builder.Property(x => x.Name)
                .HasMaxLength(255)
                .IsRequired();
            // Duplicate rule names are rejected by the database on save, not by EF Core
            // validation.
            builder.HasIndex(x => x.Name)
                .IsUnique();
                
            builder.Property(x => x.Description)
                .HasMaxLength(1000);
            
            builder.Property(x => x.ModifiedBy)
                .HasMaxLength(255);
            
            // Stored as the enum member name, so renaming a member leaves existing rows that no
            // longer convert back.
            builder.Property(x => x.AccessRuleType)
                .IsRequired()
                .HasConversion<string>();
            
            // Required jsonb column, so a null filter value cannot be saved.
            builder.Property(x => x.UserFilters)
                .HasColumnType("jsonb")
                .IsRequired();
            
            // Deleting a rule also deletes its permission rows and, below, its resource-access
            // rows.
            builder.HasMany(x => x.Permissions)
                .WithOne(x => x.AccessRule)
                .HasForeignKey(x => x.AccessRuleId)
                .OnDelete(DeleteBehavior.Cascade);
            
            builder.HasMany(x => x.ResourceAccesses)
                .WithOne(x => x.AccessRule)
                .HasForeignKey(x => x.AccessRuleId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
    
    public class ModuleAccessConfig : IEntityTypeConfiguration<AccessRulePermission>
    {
        public void Configure(EntityTypeBuilder<AccessRulePermission> builder)
        {
            builder.Property(x => x.PermissionKey)
                .HasMaxLength(255)
                .IsRequired();
        }
    }
    
    public class ResourceAccessConfig : IEntityTypeConfiguration<AccessRuleResource>
    {
        public void Configure(EntityTypeBuilder<AccessRuleResource> builder)
        {
            builder.Property(x => x.AccessRuleResourceType)
                .IsRequired()
                .HasConversion<string>();
            builder.Property(x => x.ResourceId)
                .IsRequired();
            
            // EF Core leaves the column out of the insert when the property holds the enum's CLR
            // default, so the database default Reader is stored in that case.
            builder.Property(x => x.Role)
                .IsRequired()
                .HasDefaultValue(Shared.Enums.AccessRole.Reader);
            
            // The list is stored as one jsonb array, and the element conversion writes each
            // operation as its enum name rather than its number.
            builder.PrimitiveCollection(p => p.AllowedResourceOperations)
                .HasColumnType("jsonb")
                .ElementType(b =>
                {
                    b.HasConversion<string>();
                });
        }
    }
    
    public class CanvasPropertyDisplaySettingConfig : IEntityTypeConfiguration<CanvasPropertyDisplaySetting>
    {
        public void Configure(EntityTypeBuilder<CanvasPropertyDisplaySetting> builder)
        {
            builder.HasKey(setting => setting.Id);

            builder.Property(setting => setting.Position)
                .HasMaxLength(32)
                .IsRequired();

            // Allows at most one display setting per notation and level setting pair.
            builder.HasIndex(setting => new { setting.NotationId, setting.LevelSettingId })
                .IsUnique();

            // Deleting either the notation or the level setting removes the setting, and through
            // Items below, its display items too.
            builder.HasOne(setting => setting.Notation)
                .WithMany()
                .HasForeignKey(setting => setting.NotationId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasOne(setting => setting.LevelSetting)
                .WithMany()
                .HasForeignKey(setting => setting.LevelSettingId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasMany(setting => setting.Items)
                .WithOne(item => item.Setting)
                .HasForeignKey(item => item.SettingId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }

    public class CanvasPropertyDisplayItemConfig : IEntityTypeConfiguration<CanvasPropertyDisplayItem>
    {
        public void Configure(EntityTypeBuilder<CanvasPropertyDisplayItem> builder)
        {
            builder.HasKey(item => item.Id);

            builder.Property(item => item.Color)
                .HasMaxLength(64)
                .IsRequired();

            // Within one setting each property template may have only one display item.
            builder.HasIndex(item => new { item.SettingId, item.PropertyTemplateId })
                .IsUnique();

            // Deleting a property template removes every display item that points to it.
            builder.HasOne(item => item.PropertyTemplate)
                .WithMany()
                .HasForeignKey(item => item.PropertyTemplateId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
    
    public class DataSetConfiguration : IEntityTypeConfiguration<DataSet>
    {
        public void Configure(EntityTypeBuilder<DataSet> builder)
        {
            builder.HasKey(ds => ds.Id);
            
            builder.Property(ds => ds.Name)
                .IsRequired()
                .HasMaxLength(100);
            
            builder.Property(ds => ds.Description)
                .HasMaxLength(1000);
            
            // Связь с полями
            builder.HasMany(ds => ds.Fields)
                .WithOne(f => f.DataSet)
                .HasForeignKey(f => f.DataSetId)
                .OnDelete(DeleteBehavior.Cascade);
            
            // Связи отношений (родительские и дочерние)
            // Используем ParentDataSetId и ChildDataSetId вместо только DataSetId
            
            // Отношения, где этот набор является родительским
            builder.HasMany(ds => ds.ChildRelationships)
                .WithOne(r => r.ParentDataSet)
                .HasForeignKey(r => r.ParentDataSetId)
                .OnDelete(DeleteBehavior.Restrict); // Ограничить удаление, чтобы избежать проблем с циклами
                
            // Отношения, где этот набор является дочерним
            builder.HasMany(ds => ds.ParentRelationships)
                .WithOne(r => r.ChildDataSet)
                .HasForeignKey(r => r.ChildDataSetId)
                .OnDelete(DeleteBehavior.Restrict);

            // Deleting a property type deletes the data sets that reference it, which in turn
            // cascades to their fields.
            builder.HasOne(ds => ds.PropertyType)
                .WithMany()
                .HasForeignKey(ds => ds.PropertyTypeId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
    
    public class DataSetFieldConfiguration : IEntityTypeConfiguration<DataSetField>
    {
        public void Configure(EntityTypeBuilder<DataSetField> builder)
        {
            builder.HasKey(f => f.Id);
            
            builder.Property(f => f.Name)
                .IsRequired()
                .HasMaxLength(100);
            
            builder.Property(f => f.Alias)
                .IsRequired()
                .HasMaxLength(100);
            
            builder.Property(f => f.IsRequired)
                .IsRequired();
            
            // Same relationship as Fields in the data set configuration, described here from the
            // field side.
            builder.HasOne(f => f.DataSet)
                .WithMany(ds => ds.Fields)
                .HasForeignKey(f => f.DataSetId)
                .OnDelete(DeleteBehavior.Cascade);
            
            // Field names must be unique within one data set, while two data sets may reuse a
            // name; the index name is fixed so it does not depend on EF Core naming conventions.
            builder.HasIndex(f => new { f.DataSetId, f.Name })
                .IsUnique()
                .HasDatabaseName("IX_DataSetField_DataSetId_Name");
        }
    }
    
    public class DataSetRelationshipConfiguration : IEntityTypeConfiguration<DataSetRelationship>
    {
        public void Configure(EntityTypeBuilder<DataSetRelationship> builder)
        {
            // Described from this side with ClientSetNull while the data set side uses Restrict;
            // with either, the database itself does not remove relationship rows when a data set
            // is deleted.
            builder.HasKey(r => r.Id);
            
            // Два отдельных внешних ключа
            builder.HasOne(r => r.ParentDataSet)
                .WithMany(ds => ds.ChildRelationships)
                .HasForeignKey(r => r.ParentDataSetId)
                .OnDelete(DeleteBehavior.ClientSetNull);
            
            builder.HasOne(r => r.ChildDataSet)
                .WithMany(ds => ds.ParentRelationships)
                .HasForeignKey(r => r.ChildDataSetId)
                .OnDelete(DeleteBehavior.ClientSetNull);
            
            // Each of the four field lists gets its own join table, so a field can take part in
            // several relationships and in several roles without the link sets mixing.
            builder.HasMany(r => r.ParentFields)
                .WithMany(f => f.ParentRelationships)
                .UsingEntity(j => j.ToTable("DataSetRelationshipParentFields"));
            
            builder.HasMany(r => r.ChildFields)
                .WithMany(f => f.ChildRelationships)
                .UsingEntity(j => j.ToTable("DataSetRelationshipChildFields"));

            builder.HasMany(r => r.RelationDatasetParentFields)
                .WithMany(f => f.RelationDatasetParentFieldRelationships)
                .UsingEntity(j => j.ToTable("RelationDatasetParentFields"));

            builder.HasMany(r => r.RelationDatasetChildFields)
                .WithMany(f => f.RelationDatasetChildFieldRelationships)
                .UsingEntity(j => j.ToTable("RelationDatasetChildFields"));
            
            // Stored as the enum's numeric value, so reordering or renumbering RelationshipType
            // members changes the meaning of stored rows.
            builder.Property(r => r.RelationshipType).HasConversion<int>();
        }
    }
    /// <summary>
    /// Unlike the other entities here, this table is placed explicitly in the BusinessKit schema.
    /// </summary>
    public class OrganizationalStructureConfiguration : IEntityTypeConfiguration<OrganizationalStructure>
    {
        public void Configure(EntityTypeBuilder<OrganizationalStructure> builder)
        {
            builder.HasKey(r => r.Id);
            
            builder.ToTable("OrganizationalStructure", "BusinessKit");
            
            // Deleting a structure keeps its data sets and clears their OrgStructureId instead.
            builder.HasMany(r => r.DataSets)
                .WithOne(ds => ds.OrgStructure)
                .HasForeignKey(ds => ds.OrgStructureId)
                .OnDelete(DeleteBehavior.SetNull);
        }
    }
    
    public class DataSetTagConfig : IEntityTypeConfiguration<DataSetTag>
    {
        public void Configure(EntityTypeBuilder<DataSetTag> builder)
        {
            // Tag names are unique across all data sets.
            builder.HasIndex(e => e.Name).IsUnique();
            
            // The join is a property-bag entity with no CLR class; its table
            // DataSetTagRelationships holds the DataSetId and DataSetTagId foreign keys.
            builder.HasMany(tg => tg.DataSets)
                .WithMany(dt => dt.Tags)
                .UsingEntity<Dictionary<string, object>>(
                    "DataSetTagRelationships",
                    j => j.HasOne<DataSet>("DataSet").WithMany().HasForeignKey("DataSetId"),
                    j => j.HasOne<DataSetTag>().WithMany().HasForeignKey("DataSetTagId"));
        }
    }
    
    public class DataSetPropertyTemplateConfiguration : IEntityTypeConfiguration<DataSetPropertyTemplate>
    {
        public void Configure(EntityTypeBuilder<DataSetPropertyTemplate> builder)
        {
            builder.HasKey(x => x.Id);

            // A data set cannot be deleted while a property template row still references it.
            builder.HasOne(dt => dt.DataSet)
                .WithMany()
                .HasForeignKey(dt => dt.DataSetId)
                .OnDelete(DeleteBehavior.Restrict);
        }
    }

    public class DataSetObjectSourceConfiguration : IEntityTypeConfiguration<DataSetObjectSource>
    {
        public void Configure(EntityTypeBuilder<DataSetObjectSource> builder)
        {
            builder.HasKey(source => source.Id);

            // One-to-one link with no back-navigation on DataSet; deleting the data set removes
            // its object source and, through the two collections below, its notation elements and
            // property mappings.
            builder.HasOne(source => source.DataSet)
                .WithOne()
                .HasForeignKey<DataSetObjectSource>(source => source.DataSetId)
                .OnDelete(DeleteBehavior.Cascade);

            // The unique index is what limits each data set to a single object source at the
            // database level.
            builder.HasIndex(source => source.DataSetId)
                .IsUnique()
                .HasDatabaseName("IX_DataSetObjectSource_DataSetId");

            builder.HasMany(source => source.NotationElements)
                .WithOne(pair => pair.DataSetObjectSource)
                .HasForeignKey(pair => pair.DataSetObjectSourceId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasMany(source => source.PropertyMappings)
                .WithOne(mapping => mapping.DataSetObjectSource)
                .HasForeignKey(mapping => mapping.DataSetObjectSourceId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }

    public class DataSetObjectSourcePropertyMappingConfiguration : IEntityTypeConfiguration<DataSetObjectSourcePropertyMapping>
    {
        public void Configure(EntityTypeBuilder<DataSetObjectSourcePropertyMapping> builder)
        {
            builder.HasKey(mapping => mapping.Id);

            // Deleting the property template removes the mapping, whereas deleting the mapped
            // field only clears DataSetFieldId and keeps the mapping.
            builder.HasOne(mapping => mapping.PropertyTemplate)
                .WithMany()
                .HasForeignKey(mapping => mapping.PropertyTemplateId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasOne(mapping => mapping.DataSetField)
                .WithMany()
                .HasForeignKey(mapping => mapping.DataSetFieldId)
                .OnDelete(DeleteBehavior.SetNull);

            // A source maps each property template at most once.
            builder.HasIndex(mapping => new { mapping.DataSetObjectSourceId, mapping.PropertyTemplateId })
                .IsUnique()
                .HasDatabaseName("IX_DataSetObjectSourcePropertyMapping_SourceId_PropertyTemplateId");
        }
    }
    
    public class DataSetObjectSourceNotationElementConfiguration : IEntityTypeConfiguration<DataSetObjectSourceNotationElement>
    {
        public void Configure(EntityTypeBuilder<DataSetObjectSourceNotationElement> builder)
        {
            builder.HasKey(pair => pair.Id);

            builder.HasOne(pair => pair.Notation)
                .WithMany()
                .HasForeignKey(pair => pair.NotationId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasOne(pair => pair.NotationElement)
                .WithMany()
                .HasForeignKey(pair => pair.NotationElementId)
                .OnDelete(DeleteBehavior.Cascade);

            // A source holds at most one notation element per notation; the element itself is
            // chosen by NotationElementId.
            builder.HasIndex(pair => new { pair.DataSetObjectSourceId, pair.NotationId })
                .IsUnique()
                .HasDatabaseName("IX_DataSetObjectSourceNotationElement_SourceId_NotationId");
        }
    }
    
    /// <summary>
    /// The type is spelled out in full because Matrix is also the last segment of a namespace
    /// imported above.
    /// </summary>
    public class MatrixConfiguration : IEntityTypeConfiguration<Domain.ProcessModeling.Entities.Matrix.Matrix>
    {
        public void Configure(EntityTypeBuilder<Domain.ProcessModeling.Entities.Matrix.Matrix> builder)
        {
            builder.HasKey(m => m.Id);

            builder.Property(m => m.Name)
                .HasMaxLength(255)
                .IsRequired();

            builder.Property(m => m.Description)
                .HasMaxLength(700);

            builder.HasMany(m => m.AdditionalProperties)
                .WithOne(p => p.Matrix)
                .HasForeignKey(p => p.MatrixId)
                .OnDelete(DeleteBehavior.Cascade);

            // The constraints name database columns as plain strings, so renaming the matching
            // properties or columns means updating these names as well.
            builder.ToTable(t =>
            {
                // The row axis is optional: a matrix may have neither a row property template nor
                // a row system property, but not both.
                t.HasCheckConstraint(
                    "CK_Matrix_RowAxis",
                    AtMostOneSource("RowPropertyTemplateId", "RowSystemProperty"));
                // The column and cell axes each need exactly one source, either a property
                // template or a system property.
                t.HasCheckConstraint(
                    "CK_Matrix_ColumnAxis",
                    ExactlyOneSource("ColumnPropertyTemplateId", "ColumnSystemProperty"));
                t.HasCheckConstraint(
                    "CK_Matrix_CellAxis",
                    ExactlyOneSource("CellPropertyTemplateId", "CellSystemProperty"));
            });
        }
    }

    public class MatrixAdditionalPropertyConfiguration : IEntityTypeConfiguration<MatrixAdditionalProperty>
    {
        public void Configure(EntityTypeBuilder<MatrixAdditionalProperty> builder)
        {
            builder.HasKey(p => p.Id);

            builder.ToTable(t =>
            {
                // Each additional property must name exactly one source; a row with neither or
                // with both fails the insert or update.
                t.HasCheckConstraint(
                    "CK_MatrixAdditionalProperty_Source",
                    ExactlyOneSource("PropertyTemplateId", "SystemProperty"));
            });
        }
    }
    
    public class PublishedVersionEntityConfig : IEntityTypeConfiguration<PublishedVersionEntity>
    {
        public void Configure(EntityTypeBuilder<PublishedVersionEntity> builder)
        {
            builder.HasKey(e => e.Id);
            // Each published version number occurs once per map.
            builder.HasIndex(e => new { e.MapId, e.PublishedVersionNumber }).IsUnique();
            // Non-unique index for looking up a map's versions by MainStreamVersion; many
            // published versions may share one value.
            builder.HasIndex(e => new { e.MapId, e.MainStreamVersion });
        }
    }
    
    public class RegulationTemplateConfig : IEntityTypeConfiguration<RegulationTemplate>
    {
        public void Configure(EntityTypeBuilder<RegulationTemplate> builder)
        {
            builder.Property(template => template.Name)
                .HasMaxLength(2000)
                .IsRequired();

            builder.Property(template => template.Description)
                .HasMaxLength(1000);

            // Mapped to unbounded text, so no length limit applies to template content.
            builder.Property(template => template.Content)
                .HasColumnType("text")
                .IsRequired();

            builder.Property(template => template.StyleFileName)
                .HasMaxLength(255);

            // Both timestamps get now() only when the insert leaves the column out; this
            // configuration does not refresh UpdatedAt on later updates.
            builder.Property(template => template.CreatedAt)
                .HasDefaultValueSql("now()");

            builder.Property(template => template.UpdatedAt)
                .HasDefaultValueSql("now()");
        }
    }
    
}
