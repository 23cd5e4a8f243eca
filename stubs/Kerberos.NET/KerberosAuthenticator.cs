// Stand-in for Kerberos.NET (the library is not served by any registry). It cannot decrypt service
// tickets, so it authenticates none: every ticket yields an identity that is not authenticated,
// which the caller rejects.
using System.Security.Claims;
using Kerberos.NET.Crypto;

namespace Kerberos.NET.Crypto
{
    /// <summary>The service's keytab file, kept as read.</summary>
    public class KeyTable(byte[] keytab)
    {
        public byte[] Data { get; } = keytab;
    }
}

namespace Kerberos.NET
{
    public class KerberosAuthenticator(KeyTable keytab)
    {
        public KeyTable KeyTable { get; } = keytab;

        public Task<ClaimsIdentity> Authenticate(string requestAuthorization) => Task.FromResult(new ClaimsIdentity());
    }
}
