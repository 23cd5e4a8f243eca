/*
 * Maps processing start records to the ProcessingStart table with Id as the key and declares no
 * other indexes or constraints.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class ProcessingStartRecordConfiguration : IEntityTypeConfiguration<ProcessingStartRecord>
{
    public void Configure(EntityTypeBuilder<ProcessingStartRecord> builder)
    {
        builder.ToTable("ProcessingStart");
        builder.HasKey(record => record.Id);
    }
}
