namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// A rewindable view of an upload stream: a seekable stream is used as it is, any other one is
/// copied to a temporary file that is deleted on dispose. The caller's stream is never disposed here.
/// </summary>
public sealed class SeekableUploadStream : IAsyncDisposable
{
    private readonly bool _owned;

    private SeekableUploadStream(Stream stream, bool owned)
    {
        Stream = stream;
        _owned = owned;
    }

    public Stream Stream { get; }

    public static async Task<SeekableUploadStream> WrapAsync(Stream source, CancellationToken cancellationToken)
    {
        if (source.CanSeek)
            return new SeekableUploadStream(source, owned: false);

        var copy = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 81920,
            FileOptions.DeleteOnClose | FileOptions.Asynchronous);
        await source.CopyToAsync(copy, cancellationToken);
        copy.Position = 0;
        return new SeekableUploadStream(copy, owned: true);
    }

    public ValueTask DisposeAsync() => _owned ? Stream.DisposeAsync() : ValueTask.CompletedTask;
}
