using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;
using Kerberos.NET;
using Kerberos.NET.Crypto;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Auth.Kerberos
{
	public sealed class KerberosAuthTicketValidator
	{
		private readonly IConfiguration _configuration;
		private readonly ILogger<KerberosAuthTicketValidator> _logger;

		public KerberosAuthTicketValidator(IConfiguration configuration, ILogger<KerberosAuthTicketValidator> logger)
		{
			_configuration = configuration;
			_logger = logger;
		}

		/// <summary>
		/// The function of verifying the received Kerberos in the HTTP header.
		/// </summary>
		/// <returns>If the function succeeds, will be returned the ClaimsIdentity of the user</returns>
		public async Task<ClaimsIdentity> IsValid(string ticket)
		{
			var keytabPath = _configuration["KeyTabPath"];
			// Returns null instead of throwing when no keytab path is configured or no ticket was
			// received, so callers must treat null as "not authenticated".
			if (string.IsNullOrEmpty(keytabPath) || string.IsNullOrEmpty(ticket))
			{
				return null;
			}

			// The keytab is read from disk on every call, so a replaced file is used by the next
			// request.
			var keytab = await File.ReadAllBytesAsync(keytabPath);
			var ka = new KerberosAuthenticator(new KeyTable(keytab));
			var identity = await ka.Authenticate(ticket);
			
			return identity;
		}
	}

}
