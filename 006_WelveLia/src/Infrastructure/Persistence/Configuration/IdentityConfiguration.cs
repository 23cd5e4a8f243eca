/*
 * Maps the ASP.NET Core Identity entity types onto named tables in the Identity schema, with one
 * configuration class per entity type. Every Configure method only calls ToTable, so keys,
 * columns, indexes and relationships for these types come from EF Core conventions or from
 * configuration applied elsewhere. The classes share no state and can be applied in any order once
 * they are registered with the model builder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Infrastructure.Identity;
using WelveLia.Domain.Core.Identity.Enitities;

namespace WelveLia.Infrastructure.Persistence.Configuration
{
    #region ApplicationUser Configuration

    public class ApplicationUserConfig : IEntityTypeConfiguration<ApplicationUser>
    {
        public void Configure(EntityTypeBuilder<ApplicationUser> builder)
        {
            builder.ToTable("Users", SchemaNames.Identity);
        }
    }

    #endregion

    #region ApplicationRole Configuration

    public class ApplicationRoleConfig : IEntityTypeConfiguration<ApplicationRole>
    {
        public void Configure(EntityTypeBuilder<ApplicationRole> builder)
        {
            builder.ToTable("Roles", SchemaNames.Identity);
        }
    }
    #endregion
    /// <summary>
    /// Role claims use the application's own ApplicationRoleClaim type, so the table mapping is
    /// attached to that class rather than to the framework's IdentityRoleClaim&lt;string&gt;.
    /// </summary>
    public class ApplicationRoleClaimConfig : IEntityTypeConfiguration<ApplicationRoleClaim>
    {
        public void Configure(EntityTypeBuilder<ApplicationRoleClaim> builder)
        {
            builder.ToTable("RoleClaims", SchemaNames.Identity);
        }
    }
    #region IdentityUserRole Configuration
    /// <summary>
    /// Built on the framework type IdentityUserRole&lt;string&gt; rather than an application
    /// subclass, so it configures exactly that closed generic type; a model whose users and roles
    /// use another key type would need this type argument changed to match, and the same holds for
    /// the claim, login and token classes below.
    /// </summary>
    public class IdentityUserRoleConfig : IEntityTypeConfiguration<IdentityUserRole<string>>
    {
        public void Configure(EntityTypeBuilder<IdentityUserRole<string>> builder)
        {
            builder.ToTable("UserRoles", SchemaNames.Identity);
        }
    }
    #endregion

    #region IdentityUserClaim Cnfiguration
    public class IdentityUserClaimConfig : IEntityTypeConfiguration<IdentityUserClaim<string>>
    {
        public void Configure(EntityTypeBuilder<IdentityUserClaim<string>> builder)
        {
            builder.ToTable("UserClaims", SchemaNames.Identity);
        }
    }
    #endregion

    #region IdentityUserLogin Cnfiguration
    public class IdentityUserLoginConfig : IEntityTypeConfiguration<IdentityUserLogin<string>>
    {
        public void Configure(EntityTypeBuilder<IdentityUserLogin<string>> builder)
        {
            builder.ToTable("UserLogins", SchemaNames.Identity);
        }
    }
    #endregion

    #region IdentityUserToken Cnfiguration

    public class IdentityUserTokenConfig : IEntityTypeConfiguration<IdentityUserToken<string>>
    {
        public void Configure(EntityTypeBuilder<IdentityUserToken<string>> builder)
        {
            builder.ToTable("UserTokens", SchemaNames.Identity);
        }
    }
    #endregion
}
