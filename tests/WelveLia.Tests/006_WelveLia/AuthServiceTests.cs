using System.Reflection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.Application.Exceptions;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Auth.AD;
using WelveLia.Infrastructure.Auth.Kerberos;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.SerializationTypes;
using WelveLia.Services.Core.Audit;
using Xunit;

namespace WelveLia.Tests.Server;

public class AuthServiceTests
{
    public interface IUserStoreAll : IUserPasswordStore<ApplicationUser>, IUserEmailStore<ApplicationUser>;

    // Answers every call with an empty value; localizers echo the key, the AD login setting is off.
    public class Fake : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? m, object?[]? args)
        {
            var t = m!.ReturnType;
            if (t == typeof(LocalizedString)) return new LocalizedString((string)args![0]!, (string)args[0]!);
            if (t == typeof(Task)) return Task.CompletedTask;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var r = t.GetGenericArguments()[0];
                object? v = r == typeof(Settings)
                    ? new Settings { Setting = { ["EnableAdLogin"] = new Setting { Value = "false" } } }
                    : r.IsValueType ? Activator.CreateInstance(r) : null;
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(r).Invoke(null, [v]);
            }
            return t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;
        }
    }

    // Keeps the security-log entries written.
    public class SecurityLog : WelveLia.Services.Interfaces.Audit.ISecurityAuditService
    {
        public List<object> Entries { get; } = [];
        public Task<WelveLia.Models.Audit.AuditSecurityRecordsResponse> GetSecurityRecords(WelveLia.Models.Audit.AuditSecurityRecordsRequest r, CancellationToken c = default) => throw new NotSupportedException();
        public Task LogInfo<T>(WelveLia.Models.Audit.SecurityLogArguments<T> a, CancellationToken c = default) where T : struct, Enum { Entries.Add(a); return Task.CompletedTask; }
        public Task LogWarning<T>(WelveLia.Models.Audit.SecurityLogArguments<T> a, CancellationToken c = default) where T : struct, Enum => LogInfo(a, c);
        public Task LogError<T>(WelveLia.Models.Audit.SecurityLogArguments<T> a, CancellationToken c = default) where T : struct, Enum => LogInfo(a, c);
    }

    // Credentials that no account and no directory accepts: Login answers with the localized
    // InvalidCredentials error and writes the failed login to the security log.
    [Fact]
    public async Task Login_WrongCredentials_InvalidCredentialsError()
    {
        var log = new SecurityLog();
        object Make(Type t)
        {
            if (t == typeof(WelveLia.Services.Interfaces.Audit.ISecurityAuditService)) return log;
            if (t == typeof(UserManager<ApplicationUser>))
                return new UserManager<ApplicationUser>((IUserStoreAll)Make(typeof(IUserStoreAll)), null!, new PasswordHasher<ApplicationUser>(),
                    [], [], new UpperInvariantLookupNormalizer(), new IdentityErrorDescriber(), null!, NullLogger<UserManager<ApplicationUser>>.Instance);
            if (t == typeof(ActiveDirectoryProvider)) return new ActiveDirectoryProvider();
            if (t == typeof(KerberosAuthTicketValidator))
                return new KerberosAuthTicketValidator(new ConfigurationBuilder().Build(), NullLogger<KerberosAuthTicketValidator>.Instance);
            if (t == typeof(PSDatabaseContext))
                return Activator.CreateInstance(t, new DbContextOptionsBuilder<PSDatabaseContext>().UseNpgsql("Host=127.0.0.1").Options)!;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Microsoft.Extensions.Logging.ILogger<>))
                return Activator.CreateInstance(typeof(NullLogger<>).MakeGenericType(t.GetGenericArguments()))!;
            return DispatchProxy.Create(t, typeof(Fake));
        }
        var ctor = typeof(AuthService).GetConstructors().Single();
        var auth = (AuthService)ctor.Invoke(ctor.GetParameters().Select(p => Make(p.ParameterType)).ToArray());

        var error = await Assert.ThrowsAsync<BusinessValidationException>(() =>
            auth.Login(new LoginViewModel { UserName = "nobody", Password = "wrong" }));

        Assert.Equal("InvalidCredentials", error.Message);
        var entry = Assert.IsType<WelveLia.Models.Audit.SecurityLogArguments<WelveLia.Domain.Core.Audit.Enums.SecurityLoggableAction>>(Assert.Single(log.Entries));
        Assert.Equal(WelveLia.Domain.Core.Audit.Enums.AuditOperationResult.Failed, entry.ActionResult);
    }
}
