/*
 * Maps task mining models to the Models table and makes Version a required column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class TaskMiningModelConfiguration : IEntityTypeConfiguration<TaskMiningModel>
{
    public void Configure(EntityTypeBuilder<TaskMiningModel> builder)
    {
        builder.ToTable("Models");
        builder.HasKey(model => model.Id);
        // The CreatedAt index lets queries order or filter models by creation time without
        // scanning the table.
        builder.HasIndex(model => model.CreatedAt);
        builder.Property(model => model.Version).IsRequired();
    }
}
