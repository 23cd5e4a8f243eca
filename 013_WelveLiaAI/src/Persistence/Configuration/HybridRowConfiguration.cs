/*
 * Declares HybridRow as a keyless type with no table or view, so it serves only as the shape of
 * raw query results. Its pgvector embedding travels through the vector's text form.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Pgvector;
using WelveLia.AI.Models;

namespace WelveLia.AI.Persistence.Configuration;

public class HybridRowConfiguration : IEntityTypeConfiguration<HybridRow>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<HybridRow> builder)
    {
        // Keyless result row, not mapped to any table or view.
        builder.HasNoKey().ToView(null);

        // On write the vector is turned into its string form, and on read the string is parsed
        // back with new Vector.
        builder.Property(r => r.Embedding)
            .HasColumnType("vector(1024)")
            .HasConversion<string>(
                v => v.ToString(),
                v => new Vector(v));
    }
}
