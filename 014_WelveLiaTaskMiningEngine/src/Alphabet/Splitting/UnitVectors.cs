using System.Runtime.CompilerServices;
using System.Numerics.Tensors;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Alphabet.Splitting;

/// <summary>Span arithmetic for the unit vectors, kept bitwise reproducible.</summary>
internal static class UnitVectors
{
    /// <summary>
    /// A floor for the divisor, so a zero vector normalizes to zeros instead of NaN.
    /// </summary>
    public const double MinNorm = 1e-12;

    /// <summary>
    /// Squares are summed in double in a fixed sequential order, so the norm is the same on every
    /// run.
    /// </summary>
    public static double Norm(ReadOnlySpan<float> vector)
    {
        double sum = 0;
        foreach (float value in vector)
        {
            sum += (double)value * value;
        }

        return Math.Sqrt(sum);
    }

    public static double Norm(ReadOnlySpan<double> vector)
    {
        double sum = 0;
        foreach (double value in vector)
        {
            sum += value * value;
        }

        return Math.Sqrt(sum);
    }

    /// <summary>
    /// The vector scaled onto the unit sphere. Dividing each coordinate by the norm
    /// (rather than multiplying by its reciprocal) keeps this bitwise identical to
    /// normalizing by construction, so persisted vectors stay reproducible.
    /// </summary>
    public static float[] Normalized(ReadOnlySpan<float> vector)
    {
        double norm = Math.Max(Norm(vector), MinNorm);
        var result = new float[vector.Length];
        for (int index = 0; index < vector.Length; index++)
        {
            result[index] = (float)(vector[index] / norm);
        }

        return result;
    }

    public static IReadOnlyList<float[]> NormalizedAll(IReadOnlyList<float[]> vectors, CancellationToken cancellationToken)
    {
        var result = new float[vectors.Count][];
        for (int index = 0; index < vectors.Count; index++)
        {
            DistinctRows.CheckCancellation(index, cancellationToken);
            result[index] = Normalized(vectors[index]);
        }

        return result;
    }

    /// <summary>
    /// The same MinNorm floor as Normalized applies, so an all-zero vector stays zero.
    /// </summary>
    public static void NormalizeInPlace(Span<double> vector)
    {
        double norm = Math.Max(Norm(vector), MinNorm);
        for (int index = 0; index < vector.Length; index++)
        {
            vector[index] /= norm;
        }
    }
}
