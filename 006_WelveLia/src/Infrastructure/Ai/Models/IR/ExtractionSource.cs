/*
 * Records where extracted IR data came from: the parser, an LLM, a multimodal model, or a merge of
 * these.
 */
namespace WelveLia.Infrastructure.Ai.Models.IR;

public enum ExtractionSource
{
    Parser,
    LLM,
    Multimodal,
    Merged
}
