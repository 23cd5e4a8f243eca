using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Models.Graph.Enums;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

// ---------------------------------------------------------------------------
// 7.1 PIG ENTITY CONFIGURATIONS
// Explicit ToTable() mapping, HasKey(), HasIndex(), and delete behaviors.
// ---------------------------------------------------------------------------

/// <summary>Maps PigProcessMap entity to PigProcessMaps.</summary>
public class PigProcessMapConfiguration : IEntityTypeConfiguration<PigProcessMap>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigProcessMap> builder)
    {
        // Deleting a map removes its steps, variants and anomalies and clears ParentVersionId on
        // child versions. It is refused while any PigCase still references the map.
        builder.ToTable("PigProcessMaps");
        builder.HasKey(m => m.Id);
        builder.Property(m => m.Name).IsRequired().HasMaxLength(512);
        // Not unique, so several maps may share a Name.
        builder.HasIndex(m => m.Name);

        // Versioning: self-referential for parent process map versions.
        builder.HasOne(m => m.ParentVersion)
            .WithMany()
            .HasForeignKey(m => m.ParentVersionId)
            .OnDelete(DeleteBehavior.SetNull);

        // Steps are cascade deleted when a ProcessMap is deleted.
        builder.HasMany(m => m.Steps)
            .WithOne(s => s.ProcessMap)
            .HasForeignKey(s => s.ProcessMapId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>Maps PigProcessStep entity to PigProcessSteps.</summary>
public class PigProcessStepConfiguration : IEntityTypeConfiguration<PigProcessStep>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigProcessStep> builder)
    {
        // Deleting a step clears NextStepId on steps that point to it and removes its rules and
        // its SLA definition.
        builder.ToTable("PigProcessSteps");
        builder.HasKey(s => s.Id);
        builder.Property(s => s.Name).IsRequired().HasMaxLength(512);
        // Not unique, so two steps of one map may share a StepOrder value.
        builder.HasIndex(s => new { s.ProcessMapId, s.StepOrder });

        // NextStep is self-referential — SetNull to avoid cascade loops.
        builder.HasOne(s => s.NextStep)
            .WithMany()
            .HasForeignKey(s => s.NextStepId)
            .OnDelete(DeleteBehavior.SetNull);

        // Rules cascade delete with their step.
        builder.HasMany(s => s.Rules)
            .WithOne(r => r.ProcessStep)
            .HasForeignKey(r => r.ProcessStepId)
            .OnDelete(DeleteBehavior.Cascade);

        // SLA cascade delete with their step (one-to-one).
        builder.HasOne(s => s.SlaDefinition)
            .WithOne(sla => sla.ProcessStep)
            .HasForeignKey<PigSLADefinition>(sla => sla.ProcessStepId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>Maps PigBusinessRule entity to PigBusinessRules.</summary>
public class PigBusinessRuleConfiguration : IEntityTypeConfiguration<PigBusinessRule>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigBusinessRule> builder)
    {
        builder.ToTable("PigBusinessRules");
        builder.HasKey(r => r.Id);
        builder.Property(r => r.Name).IsRequired().HasMaxLength(256);
        builder.Property(r => r.Expression).IsRequired();
        // Stored as the enum member name with no length limit, so renaming a member leaves
        // existing rows unreadable.
        builder.Property(r => r.RuleType).HasConversion<string>();
    }
}

/// <summary>Maps PigSLADefinition entity to PigSLADefinitions.</summary>
public class PigSLADefinitionConfiguration : IEntityTypeConfiguration<PigSLADefinition>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigSLADefinition> builder)
    {
        builder.ToTable("PigSLADefinitions");
        // The one-to-one mapping puts a unique index on ProcessStepId, so a step has at most one
        // SLA definition.
        builder.HasKey(s => s.Id);
    }
}

/// <summary>Maps PigCase entity to PigCases.</summary>
public class PigCaseConfiguration : IEntityTypeConfiguration<PigCase>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigCase> builder)
    {
        // Deleting a variant leaves its cases in place with a null ProcessVariantId.
        builder.ToTable("PigCases");
        builder.HasKey(c => c.Id);
        builder.Property(c => c.CaseExternalId).IsRequired().HasMaxLength(512);
        builder.Property(c => c.Status).HasConversion<string>();
        // Not unique, so the same external case id may occur more than once, including under
        // different maps.
        builder.HasIndex(c => c.CaseExternalId);
        builder.HasIndex(c => c.ProcessMapId);

        // Cases restrict process map deletion (Cases are the primary data).
        builder.HasOne(c => c.ProcessMap)
            .WithMany()
            .HasForeignKey(c => c.ProcessMapId)
            .OnDelete(DeleteBehavior.Restrict);

        // Variant can be null; SetNull prevents blocking variant deletion.
        builder.HasOne(c => c.ProcessVariant)
            .WithMany()
            .HasForeignKey(c => c.ProcessVariantId)
            .OnDelete(DeleteBehavior.SetNull);

        // Duration is not persisted as a column.
        builder.Ignore(c => c.Duration);
    }
}

/// <summary>Maps PigProcessVariant entity to PigProcessVariants.</summary>
public class PigProcessVariantConfiguration : IEntityTypeConfiguration<PigProcessVariant>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigProcessVariant> builder)
    {
        builder.ToTable("PigProcessVariants");
        builder.HasKey(v => v.Id);
        builder.Property(v => v.Fingerprint).IsRequired().HasMaxLength(256);
        builder.Property(v => v.StepSequence).IsRequired();
        // Fingerprints are unique within one map only, so the same fingerprint may exist under
        // other maps.
        builder.HasIndex(v => new { v.ProcessMapId, v.Fingerprint }).IsUnique();

        // Variants are deleted with their ProcessMap.
        builder.HasOne(v => v.ProcessMap)
            .WithMany()
            .HasForeignKey(v => v.ProcessMapId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>Maps PigActor entity to PigActors.</summary>
public class PigActorConfiguration : IEntityTypeConfiguration<PigActor>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigActor> builder)
    {
        builder.ToTable("PigActors");
        builder.HasKey(a => a.Id);
        builder.Property(a => a.ExternalId).IsRequired().HasMaxLength(256);
        builder.Property(a => a.Name).IsRequired().HasMaxLength(256);
        builder.Property(a => a.ActorType).HasConversion<string>();
        // ExternalId is unique across the whole table, so a second actor with an existing
        // ExternalId fails on save.
        builder.HasIndex(a => a.ExternalId).IsUnique();
    }
}

/// <summary>Maps PigDriftReport entity to PigDriftReports.</summary>
public class PigDriftReportConfiguration : IEntityTypeConfiguration<PigDriftReport>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigDriftReport> builder)
    {
        builder.ToTable("PigDriftReports");
        builder.HasKey(r => r.Id);

        // Every drift report belongs to a business process; restrict
        // deletion so a process with reports cannot be removed without first
        // cleaning up the reports.
        builder.Property(r => r.BusinessProcessId).IsRequired();
        builder.HasOne(r => r.BusinessProcess)
            .WithMany()
            .HasForeignKey(r => r.BusinessProcessId)
            .OnDelete(DeleteBehavior.Restrict);

        // Index for efficient per-process recall sorted by recency.
        builder.HasIndex(r => new { r.BusinessProcessId, r.CreatedAt })
            .IsDescending(false, true);
    }
}

/// <summary>Maps PigAnomaly entity to table PigAnomalies.</summary>
public class PigAnomalyConfiguration : IEntityTypeConfiguration<PigAnomaly>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigAnomaly> builder)
    {
        builder.ToTable("PigAnomalies");
        builder.HasKey(a => a.Id);
        builder.Property(a => a.Type).IsRequired().HasMaxLength(64);
        // Type and Severity are plain strings, not enum conversions. Values longer than 64 and 16
        // characters do not fit.
        builder.Property(a => a.Severity).IsRequired().HasMaxLength(16);
        builder.Property(a => a.AffectedEntity).IsRequired();
        builder.Property(a => a.Description).IsRequired();
        builder.HasIndex(a => a.ProcessMapId);

        // Anomalies are deleted with their ProcessMap.
        builder.HasOne(a => a.ProcessMap)
            .WithMany()
            .HasForeignKey(a => a.ProcessMapId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

/// <summary>Maps PigSystemEntity config to PigSystems.</summary>
public class PigSystemEntityConfiguration : IEntityTypeConfiguration<PigSystemEntity>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<PigSystemEntity> builder)
    {
        builder.ToTable("PigSystems");
        builder.HasKey(s => s.Id);
        builder.Property(s => s.Name).IsRequired().HasMaxLength(256);
        // Stored as the enum member name, so renaming a member leaves existing rows unreadable.
        builder.Property(s => s.SystemType).HasConversion<string>();
        // Names are unique across all systems, so adding a system with an existing name fails on
        // save.
        builder.HasIndex(s => s.Name).IsUnique();
    }
}
