namespace TaskRecorder.Shared.Models;

public interface IPicture
{
    ReadOnlyMemory<byte>? RawImageData { get; }
    void Save(Stream stream);
    void Save(string filePath);
}
