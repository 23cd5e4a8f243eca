using System.Reflection;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;
using WelveLia.Infrastructure.Identity;
using WelveLia.SerializationTypes;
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
}
