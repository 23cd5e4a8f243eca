namespace WelveLia.TaskMining.Engine.Apply;

/// <summary>
/// Длина векторов эмбеддера или центроидов не совпадает с той, на которой
/// обучалась модель: назначение букв по векторам невозможно, нужно переобучение.
/// </summary>
public sealed class EmbedderChangedException : Exception
{
    /// <summary>
    /// Raised by DayLetters when vector or centroid length differs from training.
    /// </summary>
    public EmbedderChangedException(string message)
        : base(message)
    {
    }
}
