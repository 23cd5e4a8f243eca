namespace GPT.Core.Models;

/// <summary>
/// With nullable fields, default(GPTQueryOptions) sets nothing; Default gives TopP 1, 2048 tokens
/// and temperature 0, built fresh on each access.
/// </summary>
public struct GPTQueryOptions
{
    /// <summary>
    /// Un número entre 0 y 1. Un número más alto significa que el mensaje se enfoca más en respuestas probables.
    /// </summary>
    public float? TopP { get; set; }
    /// <summary>
    /// El número máximo de tokens a generar en la finalización del chat
    /// </summary>
    public int? MaxTokens { get; set; }

    /// <summary>
    /// Un número entre 0 y 2. Un número más alto hará que el mensaje sea más aleatorio.
    /// Se recomienda que este o top_p esté en cero o cerca, pero no ambos.
    /// </summary>
    public float? Temperature { get; set; }
    /// <summary>
    /// Valores predefinidos más utilizados para GPT
    /// </summary>
    public static GPTQueryOptions Default => 
        new() { TopP = 1f, MaxTokens = 2048, Temperature = 0f };

}
