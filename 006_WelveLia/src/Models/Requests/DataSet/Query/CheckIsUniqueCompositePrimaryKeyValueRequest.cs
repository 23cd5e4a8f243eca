/*
 * Holds only a composite key, names mapped to values, with no data set id in the request itself.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Query;

public class CheckIsUniqueCompositePrimaryKeyValueRequest
{
    /// <summary>
    /// CompositeKey ключ (Имя->Значение)
    /// </summary>
    [Required]
    public Dictionary<string,object> CompositeKey { get; set; }
}
