/*
 * Maps ingestion jobs, each tied to a business process and optionally to an operator connection.
 * Source and stage have database defaults, the request and warnings are stored as jsonb, and a
 * content hash is kept. Named indexes support listing jobs by process, source and creation time,
 * scanning by status, and finding jobs by hash within a process.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Persistence.Configuration;

/// <summary>
/// EF Core configuration for <see cref="IngestionJob"/>. Pairs with <see cref="IngestionEventConfiguration"/>,
/// which maps the event rows that belong to a job.
/// </summary>
public class IngestionJobConfiguration : IEntityTypeConfiguration<IngestionJob>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<IngestionJob> builder)
    {
        builder.ToTable("IngestionJobs");
        builder.HasKey(job => job.Id);

        builder.HasIndex(job => job.OperatorConnectionId);
        builder.HasIndex(job => job.Status);
        builder.HasIndex(job => new { job.BusinessProcessId, job.Source, job.CreatedAt })
            .HasDatabaseName("IX_IngestionJobs_BusinessProcessId_Source_CreatedAt");

        // When the Source property holds its CLR default at insert, EF leaves the column out and
        // the database default OperatorPush applies. Stage below works the same way with Queued.
        builder.Property(job => job.Source).HasDefaultValue(IngestionSource.OperatorPush);
        builder.Property(job => job.SourceSystemTag).HasMaxLength(256);
        builder.Property(job => job.UploadedFileName).HasMaxLength(255);
        builder.Property(job => job.ContentHash).HasMaxLength(64); // sha256 hex
        // Non-unique and filtered to rows that have a hash, so jobs without a hash stay out of the
        // index and duplicate hashes within a process are allowed.
        builder.HasIndex(job => new { job.BusinessProcessId, job.ContentHash })
            .HasDatabaseName("IX_IngestionJobs_BusinessProcessId_ContentHash")
            .HasFilter("\"ContentHash\" IS NOT NULL");

        builder.Property(job => job.Stage).HasDefaultValue(IngestionStage.Queued);
        builder.Property(job => job.RequestJson).HasColumnType("jsonb");
        builder.Property(job => job.WarningsJson).HasColumnType("jsonb");
        builder.Property(job => job.SpoolId).HasMaxLength(128);

        // Leads with Status, then Source and CreatedAt, so a query for jobs in one status and
        // source can read them in creation order.
        builder.HasIndex(job => new { job.Status, job.Source, job.CreatedAt })
            .HasDatabaseName("IX_IngestionJobs_Status_Source_CreatedAt");

        // Optional FK to OperatorConnection.
        builder.HasOne(job => job.OperatorConnection).WithMany().HasForeignKey(job => job.OperatorConnectionId).IsRequired(false);
    }
}
