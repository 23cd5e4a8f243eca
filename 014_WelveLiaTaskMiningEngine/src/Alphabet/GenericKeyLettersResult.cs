/*
 * Bundles an integer label array with application, letter and split-key counts.
 */
namespace WelveLia.TaskMining.Engine.Alphabet;

internal sealed record GenericKeyLettersResult(int[] Labels, int ApplicationCount, int LetterCount, int SplitKeyCount);
