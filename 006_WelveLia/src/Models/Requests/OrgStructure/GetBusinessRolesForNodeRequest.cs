/*
 * Asks for business roles of nodes in a data set; MinLength requires at least one node key.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.OrgStructure;

public class GetBusinessRolesForNodeRequest
{
    [Required]
    public Guid NodeDatasetId { get; set; }

    [Required]
    [MinLength(1)]
    public string[] NodeKeys { get; set; } = [];
}
