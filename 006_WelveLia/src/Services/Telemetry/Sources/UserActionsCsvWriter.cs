/*
 * Writes user action rows as a semicolon-separated UTF-8 CSV with a byte-order mark and a
 * five-column header. Instances come only from CreateAsync, which writes the mark and the header
 * before returning. Callers then add rows, flush and dispose; disposing releases the writer but
 * leaves the destination stream open.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NReco.Csv;

namespace WelveLia.Services.Telemetry.Sources;

internal sealed class UserActionsCsvWriter : IAsyncDisposable
{
    private readonly StreamWriter _writer;
    private readonly CsvWriter _csvWriter;
    private static readonly byte[] Bom = Encoding.UTF8.GetPreamble();

    private UserActionsCsvWriter(Stream destination)
    {
        _writer = new StreamWriter(destination, leaveOpen: true);
        _csvWriter = new CsvWriter(_writer, ";");
    }

    public static async Task<UserActionsCsvWriter> CreateAsync(
        Stream destination,
        CancellationToken cancelToken)
    {
        var writer = new UserActionsCsvWriter(destination);
        // The mark goes straight to the stream before anything the StreamWriter buffers, so it
        // lands first in the output.
        await destination.WriteAsync(Bom, cancelToken);
        writer.WriteHeader();
        return writer;
    }

    /// <summary>
    /// The count arrives already formatted as text. The timestamp is formatted with the invariant
    /// culture so the output does not depend on the server locale.
    /// </summary>
    public void WriteRow(string clientId,
        string userHash,
        string actionName,
        string count,
        DateTimeOffset updatedOn)
    {
        _csvWriter.WriteField(clientId);
        _csvWriter.WriteField(userHash);
        _csvWriter.WriteField(actionName);
        _csvWriter.WriteField(count);
        _csvWriter.WriteField(updatedOn.ToString(CultureInfo.InvariantCulture));
        _csvWriter.NextRecord();
    }

    public Task FlushAsync(CancellationToken cancelToken) => _writer.FlushAsync(cancelToken);

    public ValueTask DisposeAsync() => _writer.DisposeAsync();

    private void WriteHeader()
    {
        _csvWriter.WriteField("ИД клиента");
        _csvWriter.WriteField("Хэш пользователя");
        _csvWriter.WriteField("Действие");
        _csvWriter.WriteField("Количество повторений");
        _csvWriter.WriteField("Дата последнего повторения");
        _csvWriter.NextRecord();
    }
}
