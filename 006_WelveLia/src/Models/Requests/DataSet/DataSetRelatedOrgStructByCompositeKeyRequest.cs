/*
 * Identifies one row of a data set by a composite key given as name-to-value strings.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet;

public class DataSetRelatedOrgStructByCompositeKeyRequest
{
    [Required]
    public Guid DataSetId { get; set; }

    [Required]
    public Dictionary<string,string> CompositeKey { get; set; } = [];
}
