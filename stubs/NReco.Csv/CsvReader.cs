// Stand-in for NReco.Csv's CsvReader (the library is not served by any registry): the members the
// project calls, reading real CSV through CsvHelper's parser.
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;

namespace NReco.Csv;

public class CsvReader
{
    private readonly CsvParser _parser;

    public CsvReader(TextReader reader, string delimiter = ",")
    {
        _parser = new CsvParser(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = delimiter,
            BadDataFound = null,
            MissingFieldFound = null
        });
    }

    /// <summary>Moves to the next record; false at the end of the input.</summary>
    public bool Read() => _parser.Read();

    /// <summary>Number of fields in the current record.</summary>
    public int FieldsCount => _parser.Count;

    public string this[int index] => _parser[index];
}
