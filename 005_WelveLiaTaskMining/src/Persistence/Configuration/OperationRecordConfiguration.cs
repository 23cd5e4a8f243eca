/*
 * Maps operation records to the Operations table with indexes on run and on department. The step
 * sequence is stored as a text array and variant sequences as JSONB.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class OperationRecordConfiguration : IEntityTypeConfiguration<OperationRecord>
{
    public void Configure(EntityTypeBuilder<OperationRecord> builder)
    {
        builder.ToTable("Operations");

        builder.HasKey(operation => operation.Id);

        builder.HasIndex(operation => operation.RunId);
        builder.HasIndex(operation => operation.Department);

        builder.Property(operation => operation.Sequence)
            .HasColumnType("text[]");

        builder.Property(operation => operation.VariantSequencesJson)
            .HasColumnType("jsonb");
    }
}
