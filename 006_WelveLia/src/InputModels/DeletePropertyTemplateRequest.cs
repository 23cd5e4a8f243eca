/*
 * Pairs a process id with a property id for one template deletion.
 */
namespace WelveLia.InputModels;

public class DeletePropertyTemplateRequest
{
    public int Process_id { get; set; }
    public int Property_id { get; set; }
}
