/*
 * Entity Framework mappings for recording prohibition exceptions, automation candidates and their
 * hidden events.
 */
namespace WelveLia.Infrastructure.Persistence.Configuration;

using WelveLia.Domain.TaskMining.Entities;

using Common;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Shared.Models;
using System.Text.Json.Nodes;


public class RecordingProhibitionExceptionConfiguration : IEntityTypeConfiguration<RecordingProhibitionException>
{
    public void Configure(EntityTypeBuilder<RecordingProhibitionException> builder)
    {
        builder.HasKey(p => p.Id);

        // The database and EF generate no Id here, so one must be assigned before insert.
        builder.Property(p => p.Id).ValueGeneratedNever();

        // The filter is stored as PostgreSQL jsonb and may not be null.
        builder.Property(p => p.ExceptionFilter)
            .HasColumnType("jsonb")
            .IsRequired();
    }
}

public class AutomationCandidateConfiguration : IEntityTypeConfiguration<AutomationCandidate>
{
    public void Configure(EntityTypeBuilder<AutomationCandidate> entity)
    {
        entity.Property(candidate => candidate.SourceSnapshotJson)
            .HasColumnType("jsonb");

        // At most one candidate may exist for each combination of source kind, run and local id.
        entity.HasIndex(candidate => new
            {
                candidate.SourceKind,
                candidate.SourceRunId,
                candidate.SourceLocalId
            })
            .IsUnique();

        entity.HasMany(candidate => candidate.Series)
            .WithOne(series => series.AutomationCandidate)
            .HasForeignKey(series => series.AutomationCandidateId)
            .OnDelete(DeleteBehavior.SetNull);

        entity.HasMany(candidate => candidate.HiddenEvents)
            .WithOne()
            .HasForeignKey(hidden => hidden.AutomationCandidateId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}

public class AutomationCandidateHiddenEventConfiguration : IEntityTypeConfiguration<AutomationCandidateHiddenEvent>
{
    public void Configure(EntityTypeBuilder<AutomationCandidateHiddenEvent> entity)
    {
        // A given user event can be hidden at most once per candidate.
        entity.HasIndex(hidden => new
        {
            hidden.AutomationCandidateId,
            hidden.UserEventId
        })
            .IsUnique();
    }
}
