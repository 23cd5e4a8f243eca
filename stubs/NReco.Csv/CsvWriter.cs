// Stand-in for NReco.Csv's CsvWriter (the library is not served by any registry): writes each field
// straight to the TextWriter, quoting it when it holds the delimiter, a quote or a line break.
namespace NReco.Csv;

public class CsvWriter
{
    private readonly TextWriter _writer;
    private readonly string _delimiter;
    private bool _recordStarted;

    public CsvWriter(TextWriter writer, string delimiter = ",")
    {
        _writer = writer;
        _delimiter = delimiter;
    }

    public void WriteField(string? value)
    {
        if (_recordStarted)
            _writer.Write(_delimiter);
        _recordStarted = true;
        value ??= string.Empty;
        if (value.Contains(_delimiter) || value.IndexOfAny(['"', '\r', '\n']) >= 0)
            value = "\"" + value.Replace("\"", "\"\"") + "\"";
        _writer.Write(value);
    }

    public void NextRecord()
    {
        _writer.WriteLine();
        _recordStarted = false;
    }
}
