/*
 * Defines the JSON shape of a file of fragments whose embeddings were computed ahead of time, with
 * JsonPropertyName fixing camelCase wire names whatever the C# names are. The envelope records the
 * source file and its hash, the embedding model, the vector size, the document and the language.
 * Each fragment carries its content, section path, meta string and a raw float array.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelveLia.AI.Models;

public class PreGeneratedEmbeddings
{
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("generatedAt")]
    public DateTime GeneratedAt { get; set; }

    [JsonPropertyName("sourceHash")]
    public string SourceHash { get; set; } = "";

    [JsonPropertyName("sourceFileName")]
    public string SourceFileName { get; set; } = "";

    [JsonPropertyName("embeddingModel")]
    public string EmbeddingModel { get; set; } = "";

    /// <summary>
    /// Nothing here checks that each fragment's Embedding length equals this value; it defaults to
    /// 0.
    /// </summary>
    [JsonPropertyName("embeddingDimensions")]
    public int EmbeddingDimensions { get; set; }

    [JsonPropertyName("documentId")]
    public Guid DocumentId { get; set; }

    [JsonPropertyName("language")]
    public string Language { get; set; } = "ru";

    [JsonPropertyName("fragments")]
    public List<PreGeneratedFragment> Fragments { get; set; } = new();
}

public class PreGeneratedFragment
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    // 'paragraph' | 'row' | 'table' | 'item' | 'step' | 'normative' | 'act' | 'decision' | 'court' | 'role' ('table' = Postgres table sentinel)
    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "paragraph";

    [JsonPropertyName("contentMd")]
    public string ContentMd { get; set; } = "";

    [JsonPropertyName("contentPlain")]
    public string ContentPlain { get; set; } = "";

    [JsonPropertyName("sectionPath")]
    public string[] SectionPath { get; set; } = Array.Empty<string>();

    [JsonPropertyName("meta")]
    public string Meta { get; set; } = "{}";

    [JsonPropertyName("embedding")]
    public float[] Embedding { get; set; } = Array.Empty<float>();
}
