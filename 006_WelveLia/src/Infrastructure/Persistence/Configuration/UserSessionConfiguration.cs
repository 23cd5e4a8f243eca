/*
 * Maps a session one-to-one to its token through the session's UserTokenId foreign key.
 * ClientSetNull means EF clears that key on tracked sessions when their token is deleted, while
 * the database takes no delete action itself.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using WelveLia.Domain.Core.Identity.Enitities;

namespace WelveLia.Infrastructure.Persistence.Configuration;

internal sealed class UserSessionConfiguration : IEntityTypeConfiguration<UserSession>
{
    public void Configure(EntityTypeBuilder<UserSession> builder)
    {
        builder.HasOne(session => session.UserToken)
            .WithOne(token => token.UserSession)
            .HasPrincipalKey<UserToken>(token => token.Id)
            .HasForeignKey<UserSession>(session => session.UserTokenId)
            .OnDelete(DeleteBehavior.ClientSetNull);

        builder.HasIndex(session => new { session.StartedAt, session.CompletedAt });
        builder.HasIndex(session => session.IpAddress);
    }
}
