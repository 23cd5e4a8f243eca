namespace WelveLia.TaskMining.Engine.Showcase;

/// <summary>One <c>letters</c> array element.</summary>
/// <param name="LocalId">Dense, ascending, from 0.</param>
/// <param name="Size">Occurrence count.</param>
/// <param name="UniqueSize">Distinct-vocabulary count.</param>
/// <param name="SampleEventTexts">Up to the five first-occurrence texts, in event order.</param>
/// <param name="Name">The user-assigned letter name.</param>
/// <param name="IsMute">Whether the letter is a mute set.</param>
/// <param name="LetterRole">The letter-role code.</param>
public sealed record LetterRow(int LocalId, int Size, int UniqueSize, IReadOnlyList<string> SampleEventTexts, string Name, bool IsMute, string LetterRole);

/// <summary>One <c>letterTexts</c> array element — texts in letter-vocabulary order.</summary>
/// <param name="LetterLocalId">The letter's dense local id.</param>
/// <param name="Texts">All letter-local texts with their counts, in letter-vocabulary order.</param>
public sealed record LetterTextsRow(int LetterLocalId, IReadOnlyList<(string Text, int Count)> Texts);
