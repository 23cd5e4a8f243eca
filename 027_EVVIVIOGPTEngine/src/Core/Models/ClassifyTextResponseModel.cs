/*
 * Holds a class label and an integer accuracy for text classification.
 */
namespace EVVIVIO.GPT.Engine.Core.Models;

public struct ClassifyTextResponseModel
{
    public string Class { get; set; }
    public int Accuracy { get; set; }
}
