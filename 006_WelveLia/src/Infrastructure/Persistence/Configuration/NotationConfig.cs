/*
 * Puts a unique index on Notation.Name, so saving a second notation with an existing name fails in
 * the database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class NotationConfig : IEntityTypeConfiguration<Notation>
{
    public void Configure(EntityTypeBuilder<Notation> builder)
    {
        builder.HasIndex(at => at.Name).IsUnique();
    }
}
