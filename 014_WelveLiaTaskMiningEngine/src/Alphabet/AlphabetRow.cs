namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>One signature assigned a letter.</summary>
/// <param name="UniqueHash">The signature, an <c>eventHash</c>.</param>
/// <param name="ClusterId">The signature's cluster in the report's hierarchy.</param>
/// <param name="IsMute"><c>true</c> when the signature is <em>MUTE</em> (the body of a modal dialog).</param>
/// <param name="LetterRole">One of the <c>LetterRole</c> constants.</param>
/// <param name="LetterKey">The letter's key.</param>
/// <param name="LetterCaption">The letter's caption.</param>
public sealed record AlphabetRow(
    string UniqueHash,
    int ClusterId,
    bool IsMute,
    string LetterRole,
    string LetterKey,
    string LetterCaption);

/// <summary>The table of every signature and the letter it carries.</summary>
/// <param name="Rows">One row per signature.</param>
public sealed record AlphabetTable(IReadOnlyList<AlphabetRow> Rows);

/// <summary>How the alphabet's letters break down by source.</summary>
/// <param name="LetterCount">Every letter, the alphabet's size.</param>
/// <param name="CaptionLetterCount">Letters that name a word of a control's caption.</param>
/// <param name="PrefixLetterCount">Letters that name a <c>TextKeyPath</c> prefix.</param>
/// <param name="SplitKeyCount">Letters on a single key, unconfirmed against an application.</param>
/// <param name="MuteLetterCount">The single <em>MUTE</em> letter, or 0.</param>
/// <param name="GenericLetterCount">Letters on a generic control's stable key.</param>
/// <param name="NoiseCount">Signatures left with no letter.</param>
/// <param name="CaptionOccurrenceShare">The share of letterable occurrences a caption word names.</param>
/// <param name="MuteOccurrenceShare">The share a <em>MUTE</em> letter names.</param>
/// <param name="GenericOccurrenceShare">The share a generic key letter names.</param>
public sealed record AlphabetSummary(
    int LetterCount,
    int CaptionLetterCount,
    int PrefixLetterCount,
    int SplitKeyCount,
    int MuteLetterCount,
    int GenericLetterCount,
    int NoiseCount,
    double CaptionOccurrenceShare,
    double MuteOccurrenceShare,
    double GenericOccurrenceShare);
