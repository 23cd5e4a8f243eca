/*
 * Maps excluded applications to their table, keyed by Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class ExcludedApplicationConfiguration : IEntityTypeConfiguration<ExcludedApplication>
{
    public void Configure(EntityTypeBuilder<ExcludedApplication> builder)
    {
        builder.ToTable("ExcludedApplications");
        builder.HasKey(application => application.Id);
        // ProcessName is required, so a row without one is rejected. No uniqueness is declared, so
        // the same name may appear more than once.
        builder.Property(application => application.ProcessName).IsRequired();
    }
}
