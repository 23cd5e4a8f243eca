/*
 * Reads Excel workbooks through ExcelDataReader into QueryData. One sheet is chosen by name, or
 * every sheet when the name is null, and column naming uses the same duplicate-suffix rule as the
 * CSV handler. Rows whose cells are all empty are dropped. Each entry point registers
 * CodePagesEncodingProvider before opening a reader, which ExcelDataReader needs on .NET Core for
 * legacy workbook encodings. Sheets are walked with do/while over NextResult, because a new reader
 * already stands on the first sheet. GetFileParameters offers the workbook's sheet names as
 * choices, and ActionWithData exposes one sheet row by row with a reset callback.
 */
using ExcelDataReader;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.SerializationTypes;
using System.Text;
using System.Collections.Generic;

namespace WelveLia.Application.Handlers.DataHandlers.Implementation
{
   public class ExcelDataHandler : AbstractFileHandler, IDataSource
   {
      #region Constants

      /// <summary>
      /// Shared key between the parameter list and the choices returned by GetFileParameters.
      /// </summary>
      private const string SHEET_NAME_PARAMETER_NAME = "sheet_name";
      private const string FIRST_COLUMN_NAME = "Имя файла";

      #endregion

      #region Properties

      public override DataSourceType Type => DataSourceType.Excel;

      #endregion

      #region Methods

      /// <summary>
      /// Same three inputs as the CSV handler, except that the second one names the sheet.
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
               Name = SHEET_NAME_PARAMETER_NAME,
               LocalizedName = Localizer["SheetName"],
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

      public async Task<QueryData> GetDataSourceQueryResult(string fileName, string sheetName, int? maxRows, bool withoutHeaderRow = false, bool useCache = false)
      {
         string filePath = GetFilePath(fileName);
         Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
         using (var stream = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read))
         {
            var result = GetDataSourceQueryResultFromStream(stream, sheetName, maxRows, withoutHeaderRow, useCache);
            return result;
         }
      }

      /// <summary>
      /// Paged read of the sheet named sourceParameter, or of every sheet when it is null; in that
      /// case each sheet's header fields are appended to the same FieldData.
      /// </summary>
      public async Task<QueryData> GetDataSourceQueryResultPaged(string fileName, string sourceParameter, bool withoutHeaderRow = false, int? pageSize = null, int? page = null)
      {
         QueryData result = new QueryData();

         var filePath = GetFilePath(fileName);
         Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
         using (var stream = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read))
         {
            using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
            {
               Dictionary<string, int> existsFieldsCount = new Dictionary<string, int>();
               do
               {
                  if (sourceParameter == null || reader.Name == sourceParameter)
                  {
                     if (withoutHeaderRow)
                     {
                        FillQueryDataEmptyColumns(result, reader.FieldCount);
                     }
                     else
                     {
                        reader.Read();

                        for (int columnIndex = 0; columnIndex < reader.FieldCount; columnIndex++)
                        {
                           string columnName = (reader.GetValue(columnIndex) ?? "").ToString().Trim();
                           var exists = existsFieldsCount.TryGetValue(columnName, out int fieldIndex);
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
                     }

                     int rowNumber = 1;
                     // Example: page 3, pageSize 10 skips 20 raw rows, blank rows included. A null
                     // page or pageSize makes the count null, so nothing is skipped.
                     int? skippedRowsCount = (page - 1) * pageSize;

                     while (skippedRowsCount > 0)
                     {
                        reader.Read();
                        skippedRowsCount--;
                     }

                     // Read runs before the page-size test, so when the page is full one more row
                     // is consumed and dropped. With a null pageSize the test is always true.
                     while (reader.Read() && result.QueryResult.Count != pageSize)
                     {
                        List<string> row = new List<string>();
                        for (int columnIndex = 0; columnIndex < reader.FieldCount; columnIndex++)
                        {
                           string value = (reader.GetValue(columnIndex) ?? "").ToString();
                           row.Add(value);
                        }
                        // A row whose cells are all null or empty is left out but still advances
                        // rowNumber, so keys can have gaps.
                        if (string.Join("", row) != string.Empty)
                        {
                           result.QueryResult.Add(rowNumber, row.ToArray());
                        }
                        rowNumber++;
                     }
                  }
               } while (reader.NextResult());

               return result;
            }
         }
      }

      /// <summary>
      /// Passing maxRows 0 makes the row loop stop at once, so only FieldData is built and its
      /// aliases are returned.
      /// </summary>
      public async Task<string[]> GetDataSourceFields(string fileName, string sourceParameter, bool withoutHeaderRow = false)
      {
         string filePath = GetFilePath(fileName);
         Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
         using (var stream = System.IO.File.Open(filePath, FileMode.Open, FileAccess.Read))
         {
            var result = GetDataSourceQueryResultFromStream(stream, sourceParameter, 0, withoutHeaderRow);
            return result.FieldData.Select(x => x.ColumnAlias).ToArray();
         }
      }

      public QueryData GetDataSourceQueryResultFromStream(Stream stream, string sheetName, int? maxRows, bool withoutHeaderRow = false, bool useCache = false)
      {
         QueryData result = new QueryData();

         Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
         using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
         using (var reader2 = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
         {
            Dictionary<string, int> existsFieldsCount = new Dictionary<string, int>();
            // rowNumber is shared across sheets, so keys keep rising from sheet to sheet and
            // maxRows caps the total, counting blank rows that were dropped.
            int rowNumber = 0;
            do
            {
               if (sheetName == null || reader2.Name == sheetName)
               {
                  // create columns for output
                  if (withoutHeaderRow)
                  {
                     FillQueryDataEmptyColumns(result, reader2.FieldCount);
                  }
                  else
                  {
                     reader2.Read();

                     for (int columnIndex = 0; columnIndex < reader2.FieldCount; columnIndex++)
                     {
                        // Null header cells become "", so three blank headers yield "", "_2" and
                        // "_3".
                        string columnName = (reader2.GetValue(columnIndex) ?? "").ToString().Trim();
                        var exists = existsFieldsCount.TryGetValue(columnName, out int fieldIndex);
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
                  }

                  // add rows
                  while (reader2.Read() && (!maxRows.HasValue || rowNumber < maxRows))
                  {
                     List<string> row = new List<string>();
                     for (int columnIndex = 0; columnIndex < reader2.FieldCount; columnIndex++)
                     {
                        string value = (reader2.GetValue(columnIndex) ?? "").ToString();
                        row.Add(value);
                     }
                     if (string.Join("", row) != string.Empty)
                     {
                        result.QueryResult.Add(rowNumber, row.ToArray());
                     }
                     rowNumber++;
                  }
               }
            } while (reader2.NextResult());

            return result;
         }
      }

      /// <summary>
      /// UnauthorizedAccessException becomes AccessValidationException, and other exceptions are
      /// rethrown unchanged.
      /// </summary>
      public Dictionary<string, List<string>> GetFileParameters(string fileName, bool fromTempFolder = true)
      {
         try
         {
            var result = new Dictionary<string, List<string>> {
               [SHEET_NAME_PARAMETER_NAME] = GetSheetNamesFromFile(fileName, fromTempFolder)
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
         using (var fs = System.IO.File.Open(GetFilePath(fileName), FileMode.Open, FileAccess.Read, FileShare.Read))
         using (var stream = new BufferedStream(fs))
         {
            // RowCount belongs to the sheet the reader stands on, the first one, and includes its
            // header row.
            var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream);
            return reader.RowCount;
         }
      }

      /// <summary>
      /// Moves to the sheet named SourceParameter and throws ArgumentException if the workbook has
      /// no such sheet.
      /// </summary>
      public async Task ActionWithData(BufferedStream bufferedStream, InputModels.SourceRequest sourceConfig,
         Func<Func<bool>, Func<Task<string[]>>, Func<Task>, Task> actionForData)
      {
         using var reader = ExcelReaderFactory.CreateReader(bufferedStream);

         while (reader.Name != sourceConfig.SourceParameter)
         {
            if (!reader.NextResult())
            {
               throw new ArgumentException($"Sheet {sourceConfig.SourceParameter} not found in Excel-file.");
            }
         }

         // The end test calls Read, so it both checks and advances. The caller must call it once
         // before each row read. Null cells come back as null here, not "".
         await actionForData(() => !reader.Read(), async () => {
            string[] row = new string[reader.FieldCount];
            for (int i = 0; i < row.Length; i++)
            {
               row[i] = reader.GetValue(i)?.ToString();
            }
            return row;
         }, async () => {
            // Reset returns the reader to the first sheet, so it walks forward to the target sheet
            // again; the search above has already shown that the sheet exists.
            reader.Reset();
            while (reader.Name != sourceConfig.SourceParameter && reader.NextResult()) { }
         });
      }


      /// <summary>
      /// Collects every sheet name in workbook order; the do/while includes the first sheet.
      /// </summary>
      private List<string> GetSheetNamesFromFile(string fileName, bool fromTempFolder = true)
      {
         var path = fromTempFolder ? FilesService.GetTempFilePath(fileName) : fileName.Replace("\"", string.Empty);
         var result = new List<string>();

         Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
         using (var stream = System.IO.File.Open(path, FileMode.Open, FileAccess.Read))
         using (var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream))
         {
            do
            {
               result.Add(reader.Name);
            } while (reader.NextResult());

            return result;
         }
      }

      /// <summary>
      /// Converts a 1-based column number to letters in bijective base 26. For 26: modulo 25 gives
      /// Z and (26-25)/26 is 0, so the result is "Z". For 27: modulo 0 gives A, the number becomes
      /// 1, then A again, giving "AA". Zero or negative input returns "".
      /// </summary>
      private string GetExcelColumnName(int columnNumber)
      {
         string columnName = "";

         while (columnNumber > 0)
         {
            int modulo = (columnNumber - 1) % 26;
            char character = Convert.ToChar('A' + modulo);
            columnName = character + columnName;
            columnNumber = (columnNumber - modulo) / 26;
         }

         return columnName;
      }

      public override string[] GetFilesInPath(string path)
      {
         string[] fileList = Array.Empty<string>();

         // The "xls" test also matches "xlsx". Quotes are trimmed and '#' becomes the '?'
         // wildcard, then the path is split at the last separator into directory and search
         // pattern.
         if (path.Contains("xls") || path.Contains("xlsx"))
         {
            path = path.Trim('"');
            path = path.Contains('#') ? path.Replace('#', '?') : path;

            fileList = Directory.GetFiles(path[..(path.LastIndexOf(Path.DirectorySeparatorChar) + 1)], path[(path.LastIndexOf(Path.DirectorySeparatorChar) + 1)..]);
         }
         return fileList;
      }

      #endregion
   }
}
