using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.SerializationTypes;

namespace WelveLia.Application.Handlers.DataHandlers;

public abstract class AbstractFileHandler : AbstractDataHandler
{
    /// <summary>
    /// Fixed for every file-based handler.
    /// </summary>
    public Category DataSourceCategory => Category.File;

    /// <summary>
    /// Optain a full file path.
    /// </summary>
    /// <param name="file_name">Name of the processed file.</param>
    /// <returns>Full file path.</returns>
    public string GetFilePath(string file_name)
    {
        var file_path = FilesService.GetTempFilePath(file_name);
        return file_path;
    }

    /// <summary>
    /// Modify QueryData object, by adding new named columns (with unique names and DataType = String);
    /// </summary>
    public void FillQueryDataEmptyColumns(QueryData queryData, int columnsCount)
    {
        // For columnsCount 3 this gives the localized "Column" word with suffixes _1, _2 and _3.
        var columns = GetEmptyFields(columnsCount);
        for (int i = 0; i < columnsCount; i++)
        {
            queryData.FieldData.Add(new QueryFieldData
            {
                ColumnName = columns[i],
                ColumnAlias = columns[i],
                FieldType = DataSetFieldType.Column,
                DataType = DataSetFieldDataType.String
            });
        }
    }
    public string[] GetEmptyFields(long fieldsCount)
    {
        List<string> fields = new List<string>();
        for (int i = 0; i < fieldsCount; i++)
        {
            // The suffix is 1-based, so index 0 becomes _1.
            string column_name = $"{Localizer["Column"]}_{i + 1}";
            fields.Add(column_name);
        }
        return fields.ToArray();
    }

    /// <summary>
    /// Get all filenames from directory by path.
    /// </summary>
    public abstract string[] GetFilesInPath(string path);
}
