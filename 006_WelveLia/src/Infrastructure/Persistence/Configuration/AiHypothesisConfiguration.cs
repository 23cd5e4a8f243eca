/*
 * Maps the AI hypothesis entity for Entity Framework Core, with caller-supplied keys,
 * table-per-concrete-type inheritance and length limits on its text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.Common.Entities.Hypothesis;

namespace WelveLia.Infrastructure.Persistence.Configuration
{
    internal sealed class AiHypothesisConfiguration
        : IEntityTypeConfiguration<EntityAiHypothesis>
    {
        public void Configure(EntityTypeBuilder<EntityAiHypothesis> builder)
        {
            builder.HasKey(p => p.Id);
            // The database never generates the key, so each instance needs its Id set before it is
            // added.
            builder.Property(p => p.Id).ValueGeneratedNever();

            // With TPC each concrete type in the hierarchy gets its own table holding every
            // column.
            builder.UseTpcMappingStrategy();

            builder.Property(h => h.Title).IsRequired().HasMaxLength(300);
            builder.Property(h => h.Recommendation).IsRequired().HasMaxLength(2000);
            builder.Property(h => h.Justification).IsRequired().HasMaxLength(2000);
            builder.Property(h => h.IsAI).IsRequired();
        }
    }
}
