/*
 * Input for building a process map from a user request, defaulting to BPMN notation and Russian.
 */
using WelveLia.AI.Models;

namespace WelveLia.AI.Models;

public class ProcessMapCreationRequest
{
    public string UserRequest { get; set; } = string.Empty;
    public string Notation { get; set; } = "BPMN";
    public string Language { get; set; } = "ru";
    public List<DocFragment>? Fragments { get; set; }
    public string? Context { get; set; }
}
