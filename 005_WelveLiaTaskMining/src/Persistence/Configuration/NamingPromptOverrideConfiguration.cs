/*
 * Maps naming prompt overrides to their table and requires both Key and Text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.TaskMining.Models;

namespace WelveLia.TaskMining.Persistence.Configuration;

public class NamingPromptOverrideConfiguration : IEntityTypeConfiguration<NamingPromptOverride>
{
    public void Configure(EntityTypeBuilder<NamingPromptOverride> builder)
    {
        builder.ToTable("NamingPromptOverrides");
        builder.HasKey(prompt => prompt.Id);
        builder.Property(prompt => prompt.Key).IsRequired();
        builder.Property(prompt => prompt.Text).IsRequired();
        // The unique index allows at most one override per Key, so saving a second override with
        // the same Key fails.
        builder.HasIndex(prompt => prompt.Key).IsUnique();
    }
}
