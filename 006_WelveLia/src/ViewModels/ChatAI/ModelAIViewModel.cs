/*
 * Integer id and name pair describing an AI model.
 */
namespace WelveLia.ViewModels.ChatAI;

public class ModelAIViewModel
{
    public int Id { get; set; }
    public string Name { get; set; }
}
