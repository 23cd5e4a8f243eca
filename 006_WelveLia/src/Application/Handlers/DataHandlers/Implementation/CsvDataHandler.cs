/*
 * Reads delimited text files from the file store into QueryData, which holds a list of
 * string-typed column fields plus rows keyed by a long. Column names come from the first line
 * unless the caller says there is no header row; in that case the column count is passed to
 * FillQueryDataEmptyColumns or GetEmptyFields. Repeated header names get a numeric suffix so that
 * field names differ. Full reads run one CsvReader over the whole stream. The paged read splits
 * the header line itself and then parses each later line with its own CsvReader. ActionWithData
 * hands a caller line-by-line access and a rewind callback, and GetFileParameters offers the
 * delimiter choices.
 */
using Microsoft.Extensions.Localization;
using NReco.Csv;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.SerializationTypes;
using System.Collections.Generic;

namespace WelveLia.Application.Handlers.DataHandlers.Implementation
{
   public class CsvDataHandler : AbstractFileHandler, IDataSource
   {
      #region Constants

      /// <summary>
      /// Used both as a parameter name in GetDataSourceParameters and as the key GetFileParameters
      /// fills with choices, so the two stay matched.
      /// </summary>
      private const string DELIMITER_PARAMETER_NAME = "delimiter";
      private const string FILE_COLUMN_NAME = "FileName";

      #endregion

      #region Properties

      public override DataSourceType Type => DataSourceType.CSV;

      #endregion

      #region Methods

      /// <summary>
      /// Lists the three inputs a CSV source asks for. Name is the key the client sends back, and
      /// LocalizedName is the label looked up through Localizer.
      /// </summary>
      public List<ParameterWithLocalization> GetDataSourceParameters()
      {
         return new List<ParameterWithLocalization> {
            new ParameterWithLocalization {
               Name = "file_name",
               LocalizedName = Localizer["FilePath"],
               Type = "file",
               Required = true
            },
            new ParameterWithLocalization {
               Name = DELIMITER_PARAMETER_NAME,
               LocalizedName = Localizer["Delimiter"],
               Type = "text",
               Required = true
            },
            new ParameterWithLocalization {
               Name = "is_shared",
               LocalizedName = Localizer["IsShared"],
               Type = "checkbox",
               Required = true
            }
         };
      }

      /// <summary>
      /// The sheetName argument is passed into the delimiter slot of
      /// GetDataSourceQueryResultFromStream, so for CSV that slot carries the delimiter string.
      /// </summary>
      public async Task<QueryData> GetDataSourceQueryResult(string fileName, string sheetName, int? maxRows, bool withoutHeaderRow = false, bool useCache = false)
      {
         var filePath = GetFilePath(fileName);
         using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
         var result = GetDataSourceQueryResultFromStream(stream, sheetName, maxRows, withoutHeaderRow);
         return result;
      }

      /// <summary>
      /// Paged read. If page or pageSize is null, the skip count is null and the comparison at the
      /// skip check is false, so no rows are skipped; Count != null is also always true, so the
      /// whole file is read.
      /// </summary>
      public async Task<QueryData> GetDataSourceQueryResultPaged(string fileName, string sourceParameter, bool withoutHeaderRow = false, int? pageSize = null, int? page = null)
      {
         var filePath = GetFilePath(fileName);
         long index = 1;
         QueryData result = new QueryData
         {
            FieldData = new List<QueryFieldData>(),
            QueryResult = new Dictionary<long, string[]>()
         };
         Dictionary<string, int> existsFieldsCount = new Dictionary<string, int>();
         using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
         using (BufferedStream bufferedStream = new BufferedStream(fileStream))
         using (StreamReader streamRdr = new StreamReader(bufferedStream))
         {
            // The first line is split on the delimiter string rather than parsed as CSV; the only
            // quote handling is stripping one pair of quotes at the ends of each item.
            var column = await streamRdr.ReadLineAsync();
            var items = ReplaceQuotationMarks(column.Split(sourceParameter));
            if (withoutHeaderRow)
            {
               FillQueryDataEmptyColumns(result, items.Length);
               // Without a header the first line is data, and it is kept as row 0 only on page 1
               // (or when page or pageSize is null), because on later pages it belongs to the
               // skipped range.
               if (!((page - 1) * pageSize > 0))
               {
                  result.QueryResult.Add(0, items);
               }
            }
            else
            {
               foreach (var item in items)
               {
                  string columnName = item;
                  // The first "Name" keeps its text, the second becomes Name_2 (stored count 1,
                  // pre-incremented) and the third becomes Name_3.
                  bool exists = existsFieldsCount.TryGetValue(columnName, out int fieldIndex);
                  if (exists)
                  {
                     existsFieldsCount[columnName]++;
                     columnName = $"{columnName}_{++fieldIndex}";
                  }
                  else
                  {
                     existsFieldsCount.Add(columnName, 1);
                  }
                  var field = new QueryFieldData
                  {
                     ColumnName = columnName,
                     ColumnAlias = columnName,
                     FieldType = DataSetFieldType.Column,
                     DataType = DataSetFieldDataType.String
                  };

                  result.FieldData.Add(field);
               }
               index++;
            }
            long? skippedRowsCount = (page - 1) * pageSize;
            long counter = withoutHeaderRow ? 1 : 0;
            // Stops once the page holds pageSize rows. Row keys are 0-based positions within the
            // page, not file line numbers.
            while (!streamRdr.EndOfStream && result.QueryResult.Count != pageSize)
            {
               var row = await streamRdr.ReadLineAsync();
               counter++;
               if (skippedRowsCount >= counter)
               {
                  continue;
               }
               // Each line is parsed as one complete record with its own reader, so quoted fields
               // inside the line are handled by CsvReader.
               var rowReader = new CsvReader(new StringReader(row), sourceParameter);
               rowReader.Read();
               var values = GetValuesFromCsvReader(rowReader);
               result.QueryResult.Add(result.QueryResult.Count, values);
            }
         }

         return result;
      }

      /// <summary>
      /// Returns header names with the same _2/_3 suffixing. Without a header, it returns
      /// GetEmptyFields sized to the first record's field count.
      /// </summary>
      public async Task<string[]> GetDataSourceFields(string fileName, string sourceParameter, bool withoutHeaderRow = false)
      {
         var columnNameCounts = new Dictionary<string, int>();
         long index = 1;
         var filePath = GetFilePath(fileName);
         List<string> fieldsName = new List<string>();
         using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
         using (BufferedStream bufferedStream = new BufferedStream(fileStream))
         using (StreamReader streamRdr = new StreamReader(bufferedStream))
         {
            var csvReader = new CsvReader(streamRdr, sourceParameter);

            csvReader.Read();
            var columns = GetValuesFromCsvReader(csvReader);
            if (withoutHeaderRow)
            {
               return GetEmptyFields(columns.Length);
            }
            var values = GetValuesFromCsvReader(csvReader);
            index++;
            for (int i = 0; i < columns.Length; i++)
            {
               string column = columns[i];

               var exists = columnNameCounts.TryGetValue(column, out int seenCount);
               if (exists)
               {
                  columnNameCounts[column]++;
                  column = $"{column}_{++seenCount}";
               }
               else
               {
                  columnNameCounts.Add(column, 1);
               }

               fieldsName.Add(column);
            }
         }
         return fieldsName.ToArray();
      }

      /// <summary>
      /// Full read. maxRows null means no limit, and 0 returns only fields. With a header, row keys
      /// start at 1; without one, the first record is row 0 and counts against maxRows.
      /// </summary>
      public QueryData GetDataSourceQueryResultFromStream(Stream stream, string delimiter, int? maxRows, bool withoutHeaderRow = false, bool useCache = false)
      {
         int index = 0;
         QueryData result = new QueryData
         {
            FieldData = new List<QueryFieldData>(),
            QueryResult = new Dictionary<long, string[]>()
         };
         Dictionary<string, int> existsFieldsCount = new Dictionary<string, int>();
         // Disposing these readers also disposes the caller's stream, so the stream cannot be
         // reused after this call.
         using (BufferedStream bufferedStream = new BufferedStream(stream))
         using (StreamReader streamRdr = new StreamReader(bufferedStream))
         {
            var csvReader = new CsvReader(streamRdr, delimiter);

            csvReader.Read();
            var columns = GetValuesFromCsvReader(csvReader);
            if (withoutHeaderRow)
            {
               FillQueryDataEmptyColumns(result, columns.Length);
               result.QueryResult.Add(index, columns);
               index++;
            }
            else
            {
               var values = GetValuesFromCsvReader(csvReader);
               index++;
               for (int i = 0; i < columns.Length; i++)
               {
                  string column = columns[i];

                  var exists = existsFieldsCount.TryGetValue(column, out int seenCount);
                  if (exists)
                  {
                     existsFieldsCount[column]++;
                     column = $"{column}_{++seenCount}";
                  }
                  else
                  {
                     existsFieldsCount.Add(column, 1);
                  }
                  var field = new QueryFieldData
                  {
                     ColumnName = column,
                     ColumnAlias = column,
                     FieldType = DataSetFieldType.Column,
                     DataType = DataSetFieldDataType.String
                  };

                  result.FieldData.Add(field);
               }
            }
            // The limit is tested before Read, so once maxRows rows are stored no further record
            // is consumed.
            while ((maxRows == null || result.QueryResult.Count < maxRows) && csvReader.Read())
            {
               result.QueryResult.Add(index, GetValuesFromCsvReader(csvReader));
               index++;
            }
         }

         return result;
      }

      /// <summary>
      /// The path is either resolved in the temp folder or taken as given with double quotes
      /// removed. The extension check is case-insensitive. UnauthorizedAccessException becomes
      /// AccessValidationException, and every other exception is rethrown unchanged.
      /// </summary>
      public Dictionary<string, List<string>> GetFileParameters(string fileName, bool fromTempFolder = true)
      {
         try
         {
            var result = new Dictionary<string, List<string>>();
            var path = fromTempFolder ? FilesService.GetTempFilePath(fileName) : fileName.Replace("\"", string.Empty);
            if (!File.Exists(path))
            {
               throw new Exceptions.NotFoundException("File is not found");
            }
            if (Path.GetExtension(path).ToLower() != ".csv")
            {
               throw new ArgumentException(Localizer["ExtensionRequired", "CSV"].ToString());
            }
            result[DELIMITER_PARAMETER_NAME] = new List<string> {
               ";", ",", "|"
            };

            return result;
         }
         catch (System.UnauthorizedAccessException exception)
         {
            throw new Exceptions.AccessValidationException();
         }
         catch (System.Exception exception)
         {
            throw;
         }
      }
      public async Task<long> GetTotalRowsCount(string fileName) //for queries with pagination
      {
         // Counts every line, including the header and blank lines, streaming through
         // File.ReadLines without loading the file.
         return File.ReadLines(GetFilePath(fileName)).Count();
      }

      /// <summary>
      /// Acts only when the path contains "csv". After surrounding quotes are trimmed, '#' becomes
      /// the '?' wildcard, and the text after the last separator is used as the search pattern. For
      /// example, "/data/rep#.csv" searches "/data/" with pattern "rep?.csv". An empty directory
      /// part falls back to the root separator.
      /// </summary>
      public override string[] GetFilesInPath(string path)
      {
         string[] fileList = Array.Empty<string>();
         if (path.Contains("csv"))
         {
            path = path.Trim('"');
            path = path.Contains('#') ? path.Replace('#', '?') : path;
            fileList = Directory.GetFiles((string.IsNullOrEmpty(path[..(path.LastIndexOf(Path.DirectorySeparatorChar) + 1)]) ? Path.DirectorySeparatorChar.ToString() : path[..(path.LastIndexOf(Path.DirectorySeparatorChar) + 1)]), path[(path.LastIndexOf(Path.DirectorySeparatorChar) + 1)..]);
         }
         return fileList;
      }


      /// <summary>
      /// Gives the caller three callbacks: an end-of-stream test, a next-line reader that splits on
      /// SourceParameter and strips quotes, and a rewind. The StreamReader is disposed when the
      /// caller's task completes.
      /// </summary>
      public async Task ActionWithData(BufferedStream bufferedStream, InputModels.SourceRequest sourceConfig,
         Func<Func<bool>, Func<Task<string[]>>, Func<Task>, Task> actionForData)
      {
         using var streamReader = new StreamReader(bufferedStream);

         await actionForData(() => streamReader.EndOfStream, async () => {
            var row = await streamReader.ReadLineAsync();
            return ReplaceQuotationMarks(row.Split(sourceConfig.SourceParameter));
         }, async () => {
            // Read-ahead is discarded before seeking, or else lines buffered before the rewind
            // would be returned again. The base stream must be seekable.
            streamReader.DiscardBufferedData();
            streamReader.BaseStream.Seek(0, SeekOrigin.Begin);
         });
      }

      /// <summary>
      /// Replaces quotation marks at the beginning and end of each element to comply with CSV standards.
      /// Accordingly, if the value of the column does not begin and end with quotation marks - it will remain unchanged.
      /// </summary>
      /// <param name="values">Array of string, with values</param>
      /// <returns>Array of string without quotation marks</returns>
      private string[] ReplaceQuotationMarks(string[] values)
      {
         return values.Select(x =>
         {
            // Only one outer pair is removed, so inner doubled quotes stay as they are. For
            // example, "a""b" becomes a""b.
            if (x.StartsWith('"') && x.EndsWith('"'))
            {
               x = x.Substring(1, x.Length - 2);
            }

            return x;
         }).ToArray();
      }
      /// <summary>
      /// Copies the current record only, and FieldsCount is per record, so rows can have different
      /// lengths.
      /// </summary>
      private string[] GetValuesFromCsvReader(CsvReader reader)
      {
         string[] array = new string[reader.FieldsCount];
         for (int i = 0; i < reader.FieldsCount; i++)
         {
            var value = reader[i];
            array[i] = value;
         }
         return array;
      }

      #endregion
   }
}
