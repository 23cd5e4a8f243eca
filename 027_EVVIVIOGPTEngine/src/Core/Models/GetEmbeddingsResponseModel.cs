/*
 * One embedding reply item: the source text and its float vector.
 */
using System.Collections.Generic;

namespace EVVIVIO.GPT.Engine.Core.Models;

public struct GetEmbeddingsResponseModel
{
    public string Text { get; set; }
    public List<float> Embeddings { get; set; }
}
