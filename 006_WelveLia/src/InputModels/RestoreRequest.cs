/*
 * Names an item to restore by its Guid and a type string.
 */
namespace WelveLia.InputModels;

public class RestoreRequest
{
    public Guid Id { get; set; }

    public string Type { get; set; }
}
