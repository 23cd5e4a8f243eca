/*
 * Brings the database up to its baseline data by creating roles, a first administrator account and
 * a single licence configuration row, and then running every registered custom seeder, in that
 * order. Each step first checks for existing data and inserts only what is missing, so a repeated
 * start-up adds nothing new. Roles are created before the admin user so that they exist when the
 * user is assigned one, and the custom seeders run last against the same context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.UserAuth;

namespace WelveLia.Infrastructure.Persistence.Initialization
{
    public class ApplicationDbSeeder
    {
        private readonly CustomSeederRunner _seederRunner;
        private readonly IStringLocalizer<SharedResource> _t;
        private readonly UserManager<ApplicationUser> _userManager;
        private readonly ILogger<ApplicationDbSeeder> _logger;
        private readonly IConfiguration _configuration;

        public ApplicationDbSeeder(CustomSeederRunner seederRunner, IStringLocalizer<SharedResource> t,
            UserManager<ApplicationUser> userManager, ILogger<ApplicationDbSeeder> logger, IConfiguration configuration)
        {
            _seederRunner = seederRunner;
            _t = t;
            _userManager = userManager;
            _logger = logger;
            _configuration = configuration;
        }

        public async Task SeedDatabaseAsync(PSDatabaseContext dbContext, CancellationToken cancellationToken)
        {
            await SeedRolesAsync(dbContext);
            await SeedAdminUserAsync();
            await SeedLicenseConfigAsync(dbContext);
            await _seederRunner.RunSeedersAsync(dbContext, cancellationToken);
        }

        private async Task SeedLicenseConfigAsync(PSDatabaseContext dbContext)
        {
            // Only the first row is inspected, so this step adds at most one config row per run.
            var config = dbContext.PSLicenseConfigs.FirstOrDefault();
            if (config is null)
            {
                // LicenseUID keeps the first 32 characters of the 36-character hyphenated GUID
                // text (8-4-4-4-12), so it contains four hyphens and only 8 of the final 12 hex
                // digits.
                config = new PSLicenseConfig
                {
                    LicenseUID = Guid.NewGuid().ToString().Substring(0, 32),
                };
                dbContext.PSLicenseConfigs.Add(config);
                await dbContext.SaveChangesAsync();
            }
        }

        private async Task SeedRolesAsync(PSDatabaseContext dbContext)
        {
            // The RoleManager is built by hand over the supplied context rather than resolved from
            // DI, so role inserts go through the same PSDatabaseContext as the rest of the
            // seeding.
            var roleStore = new RoleStore<ApplicationRole>(dbContext);
            var roleManager = new RoleManager<ApplicationRole>(roleStore,
                new List<IRoleValidator<ApplicationRole>> { new RoleValidator<ApplicationRole>() },
                new UpperInvariantLookupNormalizer(),
                new IdentityErrorDescriber(),
                null);

            foreach (string roleName in PSRoles.DefaultRoles)
            {
                // The lookup matches the exact Name. SingleOrDefaultAsync throws if two roles
                // already share that name, and an existing role is left unchanged.
                var role = await roleManager.Roles
                    .SingleOrDefaultAsync(r => r.Name == roleName);
                if (role is null)
                {
                    role = new ApplicationRole(roleName);
                    await roleManager.CreateAsync(role);
                }
            }
        }

        private async Task SeedAdminUserAsync()
        {
            // Any existing user, not only an admin, makes this step do nothing, so the default
            // account is created only when the user table is empty.
            bool doAny = await _userManager.Users.AnyAsync();
            if (doAny) { return; }

            string password = _configuration["SecuritySettings:DefaultAdminPassword"];
            var adminUser = new ApplicationUser()
            {
                UserName = "admin",
                DisplayName = "admin",
                Email = "admin@admin.ru",
                EmailConfirmed = true
            };

            await _userManager.CreateAsync(adminUser, password);

            var claimHelper = new UserClaimsHelper(_userManager, adminUser);
            await claimHelper.AddPassChangeRequiredClaim(true);

            // The membership check avoids adding the role twice. "Admin" can be assigned only if
            // SeedRolesAsync created a role by that name.
            bool isAdminRoleExists = await _userManager.IsInRoleAsync(adminUser, "Admin");
            if (!isAdminRoleExists)
            {
                await _userManager.AddToRoleAsync(adminUser, "Admin");
            }
        }

    }
}
