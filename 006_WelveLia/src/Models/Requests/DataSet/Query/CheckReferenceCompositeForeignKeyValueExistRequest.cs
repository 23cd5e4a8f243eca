/*
 * Holds only a composite key, required both by the C# required modifier and by the validation
 * attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Query;

public class CheckReferenceCompositeForeignKeyValueExistRequest
{
    /// <summary>
    /// CompositeKey ключ (Имя->Значение)
    /// </summary>
    [Required]
    public required Dictionary<string, object> CompositeKey { get; set; }
}
