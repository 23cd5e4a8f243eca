using System.Reflection;
using FluentValidation;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Identity.UserCrud;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Utilities;
using WelveLia.InputModels;
using WelveLia.ViewModels.Paginator;
using Xunit;

namespace WelveLia.Tests.Server;

public class UserCrudServiceTests
{
    static T Fake<T>() => DispatchProxy.Create<T, AuthServiceTests.Fake>();

    // A user created through the service is found by Search; a second user with the same name is
    // refused by the identity validators and nothing of it is kept.
    [Fact]
    public async Task User_CreatedAndFound_DuplicateNameRefused()
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return;
        var name = "ucr_" + Guid.NewGuid().ToString("N")[..12];
        await using (var c = new NpgsqlConnection(cs)) { await c.OpenAsync(); await new NpgsqlCommand($"CREATE DATABASE {name}", c).ExecuteNonQueryAsync(); }
        try
        {
            await using var db = new PSDatabaseContext(new DbContextOptionsBuilder<PSDatabaseContext>()
                .UseNpgsql(new NpgsqlConnectionStringBuilder(cs) { Database = name }.ConnectionString).Options);
            await db.Database.EnsureCreatedAsync();
            var users = new UserManager<ApplicationUser>(
                new UserStore<ApplicationUser, ApplicationRole, PSDatabaseContext, string, IdentityUserClaim<string>,
                    IdentityUserRole<string>, IdentityUserLogin<string>, IdentityUserToken<string>, ApplicationRoleClaim>(db),
                null!, new PasswordHasher<ApplicationUser>(), [new UserValidator<ApplicationUser>()], [new PasswordValidator<ApplicationUser>()],
                new UpperInvariantLookupNormalizer(), new IdentityErrorDescriber(), null!, NullLogger<UserManager<ApplicationUser>>.Instance);
            var roles = new RoleManager<ApplicationRole>(
                new RoleStore<ApplicationRole, PSDatabaseContext, string, IdentityUserRole<string>, ApplicationRoleClaim>(db),
                [], new UpperInvariantLookupNormalizer(), new IdentityErrorDescriber(), NullLogger<RoleManager<ApplicationRole>>.Instance);
            await roles.CreateAsync(new ApplicationRole("Viewer"));
            var roleId = (await roles.FindByNameAsync("Viewer"))!.Id;
            var service = new UserCrudService(users, db, new DateTimeProvider(), new AuthServiceTests.SecurityLog(),
                Fake<WelveLia.Application.Interfaces.Core.Security.IAccessEvaluationService>(), NullLogger<UserCrudService>.Instance,
                Fake<Microsoft.Extensions.Localization.IStringLocalizer<SharedResource>>(),
                Fake<WelveLia.AI.Services.Identity.IUserEmployeeLinkService>(),
                Fake<WelveLia.Application.DTOs.Core.Identity.IUsersService>(),
                Fake<WelveLia.Services.Interfaces.Telemetry.ILicenseTelemetryRecorder>());
            UserCreateDto Dto(string email) => new("Passw0rd!", "Passw0rd!", false, false, "", "", "Anna K", "anna", email, false, roleId, []);

            var id = await service.Create(Dto("anna@example.org"), new InlineValidator<UserCreateDto>(), roles);
            var page = await service.Search(new UserFilterRequest { SearchText = "ann", Pager = { CurrentPage = 1, CountOnPage = 10 } });
            var found = Assert.Single(page.Users);
            Assert.Equal((id, "anna", "Anna K", 1L), (found.Id, found.UserName, found.DisplayName, page.TotalCount));
            Assert.Equal(["Viewer"], found.AdminRoles);

            await Assert.ThrowsAsync<System.ComponentModel.DataAnnotations.ValidationException>(() =>
                service.Create(Dto("other@example.org"), new InlineValidator<UserCreateDto>(), roles));
            db.ChangeTracker.Clear();
            Assert.Equal(1, await db.Users.CountAsync());
        }
        finally
        {
            NpgsqlConnection.ClearAllPools();
            await using var c = new NpgsqlConnection(cs); await c.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", c).ExecuteNonQueryAsync();
        }
    }
}
