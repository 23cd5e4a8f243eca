/*
 * Holds one changed data-set row as a list of column values, with dependency and org-structure
 * data for UI controls; IsDbRow stays out of JSON.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetChangeRow
{
    [JsonIgnore]
    public bool IsDbRow { get; set; } = false;

    public System.Collections.Generic.List<DataSetValueChange> Values { get; set; } = [];

    #region UI Controls information

    public DataSetRecordDependencyDto[] Dependencies { get; set; } = [];

    public DataSetRelatedOrgStructDto[] RelatedOrgStructData { get; set; } = [];

    #endregion
}
