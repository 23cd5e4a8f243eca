/*
 * Maps personal access tokens for Entity Framework Core, with required columns, length limits, and
 * indexes for lookups by user, expiry and token hash.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.Core.Identity.Enitities;

namespace WelveLia.Infrastructure.Persistence.Configuration
{
    internal sealed class PersonalAccessTokenConfiguration : IEntityTypeConfiguration<PersonalAccessToken>
    {
        public void Configure(EntityTypeBuilder<PersonalAccessToken> builder)
        {
            builder.HasKey(pat => pat.Id);

            // The key is generated when a token is added, so callers need not set Id.
            builder.Property(pat => pat.Id)
                .ValueGeneratedOnAdd()
                .IsRequired();

            // Both user columns are limited to 36 characters.
            builder.Property(pat => pat.UserId)
                .HasMaxLength(36)
                .IsRequired();

            builder.Property(pat => pat.CreatorId)
                .HasMaxLength(36)
                .IsRequired();

            builder.Property(pat => pat.TokenHash)
                .HasMaxLength(256)
                .IsRequired();

            builder.Property(pat => pat.CreationDate)
                .IsRequired();

            builder.Property(pat => pat.ExpirationDate)
                .IsRequired();

            builder.Property(pat => pat.Status)
                .IsRequired();

            // These non-unique indexes support filtering tokens by owner or by expiry.
            builder.HasIndex(pat => pat.UserId);
            builder.HasIndex(pat => pat.ExpirationDate);
            // Token lookups go by hash, and the database rejects a second token whose hash matches
            // an existing one.
            builder.HasIndex(pat => pat.TokenHash).IsUnique();
        }
    }
}
