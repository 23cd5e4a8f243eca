/*
 * Checks whether a connection string parses for a provider, which defaults to Npgsql. Any parsing
 * exception is logged and reported as false instead of being thrown.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Application.Common.Persistence;
using Npgsql;
using WelveLia.Infrastructure.Persistence.Common;

namespace WelveLia.Infrastructure.Persistence.ConnectionString;

internal class ConnectionStringValidator : IConnectionStringValidator
{
    private readonly DatabaseSettings _dbSettings;
    private readonly ILogger<ConnectionStringValidator> _logger;


    public ConnectionStringValidator(IOptions<DatabaseSettings> dbSettings, ILogger<ConnectionStringValidator> logger)
    {
        _dbSettings = dbSettings.Value;
        _logger = logger;
    }

    public bool TryValidate(string connectionString, string? dbProvider = null)
    {
        try
        {
            NpgsqlConnectionStringBuilder builder;
            // A null provider falls back to the Npgsql key, and the comparison is made on the
            // lowercased name.
            var inputDbProvider = (dbProvider ?? DbProviderKeys.Npgsql).ToLowerInvariant();

                if (inputDbProvider == DbProviderKeys.Npgsql)
                {
                    // The builder parses the string as it is constructed, so a malformed
                    // connection string throws here and the catch returns false.
                    builder = new NpgsqlConnectionStringBuilder(connectionString);
                }

            // For any provider other than Npgsql, no parsing happens and the string is reported as
            // valid.
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            _logger.LogError("Connection String Validation Exception : " + ex.Message);
            return false;
        }
    }
}
