using System.Runtime.CompilerServices;
using ClickHouse.Client.ADO;
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Orchestration;

namespace WelveLia.TaskMining.Events;

/// <summary>
/// Streams the raw event rows for the Task Mining scope window straight out of
/// ClickHouse, implementing the Engine's <see cref="IEventSource"/> port.
///
/// <para>The connection is opened and the scope query is run on the first pull; rows are
/// then emitted one at a time as the consumer asks for them.</para>
///
/// <para>The query timeout defaults to <see cref="DefaultQueryTimeout"/> unless the
/// connection string sets one; see <see cref="WithGenerousTimeout"/>.</para>
///
/// <para>One connection is held for the whole query. The three finally blocks below nest
/// reader → command → connection, so disposal order is reader, then command, then
/// connection.</para>
/// </summary>
public sealed class ClickHouseEventSource(string connectionString, DateOnly fromDate, DateOnly toDate)
    : IEventSource
{
    /// <summary>
    /// One hour, used when the connection string does not set its own timeout.
    /// </summary>
    private static readonly TimeSpan DefaultQueryTimeout = TimeSpan.FromHours(1);

    /// <summary>
    /// Nothing runs until the first MoveNextAsync. A token passed through WithCancellation also
    /// reaches this method.
    /// </summary>
    public async IAsyncEnumerable<WelveLia.TaskMining.Engine.Events.RawEvent> ReadAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Built outside the try, so if construction throws there is nothing to dispose.
        var connection = new ClickHouseConnection(WithGenerousTimeout(connectionString));
        try
        {
            await connection.OpenAsync(cancellationToken);
            var command = connection.CreateCommand();
            try
            {
                command.CommandText = WelveLia.TaskMining.Orchestration.ClickHouseScope.BuildScopeQuery(
                    fromDate, toDate);
                var reader = await command.ExecuteReaderAsync(cancellationToken);
                try
                {
                    // Resolve ordinals once per result set.
                    var ordinals = RawEventOrdinals.Resolve(reader);
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        // The connection stays open while the consumer handles each row. Stopping
                        // enumeration early still runs the finally blocks and closes everything.
                        yield return RawEventRecord.Read(reader, in ordinals);
                    }
                }
                finally
                {
                    if (reader is not null)
                    {
                        await reader.DisposeAsync();
                    }
                }
            }
            finally
            {
                if (command is not null)
                {
                    await command.DisposeAsync();
                }
            }
        }
        finally
        {
            // Disposed last, after the reader and command that depend on it.
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Appends the generous query timeout to the configured connection string unless the
    /// caller already set one explicitly.
    ///
    /// If the connection string already carries a <c>Timeout</c> key, it wins unchanged;
    /// this only fills the gap when no such key is present. Parsing with
    /// <see cref="ClickHouseConnectionStringBuilder"/> (rather than naive string
    /// concatenation) is what lets "already set it" be detected robustly.
    /// </summary>
    public static string WithGenerousTimeout(string connectionString)
    {
        var builder = new ClickHouseConnectionStringBuilder(connectionString);

        // Key lookup on the builder is case-insensitive, so one check covers every spelling.
        if (builder.ContainsKey("Timeout"))
        {
            // Returned as given, so an explicit timeout and the other keys keep their exact text.
            return connectionString;
        }

        builder.Timeout = DefaultQueryTimeout;
        // Rebuilt from the parsed keys, so the text may differ in form from the input even where
        // the values match.
        return builder.ConnectionString;
    }
}
