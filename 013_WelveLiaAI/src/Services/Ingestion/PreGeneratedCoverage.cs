using System;
using System.Collections.Generic;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Классификация файла по карте предварительной генерации:
/// покрыт ли путь файла предварительной проекцией процесса и совпадает ли
/// её хэш источника с расчётным хэшом файла (без учёта регистра).
/// Путь файла перед поиском в карте нормализуется до полного имени.
/// </summary>
/// <param name="SourceHash">Хэш источника из карты; null — файл не покрыт.</param>
/// <param name="SourceMatches">Хэш источника совпал с расчётным хэшем файла.</param>
internal readonly record struct PreGeneratedCoverage(
    string? SourceHash,
    bool SourceMatches)
{
    public bool IsCovered => SourceHash is not null;

    public static PreGeneratedCoverage Classify(
        IReadOnlyDictionary<string, string> preGeneratedSources,
        string filePath,
        string fileHash)
    {
        // The map's keys must be full paths, since relative and absolute forms of a path are
        // normalized to the same key. Key case sensitivity depends on the dictionary's comparer.
        if (!preGeneratedSources.TryGetValue(System.IO.Path.GetFullPath(filePath), out var hash))
            return new PreGeneratedCoverage(null, false);

        // The hashes are compared ignoring case, so upper- and lower-case spellings of the same
        // hash match.
        return new PreGeneratedCoverage(
            hash,
            string.Equals(hash, fileHash, StringComparison.OrdinalIgnoreCase));
    }
}
