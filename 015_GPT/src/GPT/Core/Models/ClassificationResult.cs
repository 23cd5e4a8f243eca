/*
 * A class label paired with an integer accuracy value.
 */
namespace GPT.Core.Models;

public struct ClassificationResult
{
    public int Accuracy;
    public string Class;
}
