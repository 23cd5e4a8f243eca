using GPT.Core.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GPT.Core;

/// <summary>
/// Every operation returns the model's reply as plain text.
/// </summary>
public interface IGPTEngine
{
    /// <summary>
    /// Procesa una operacion de chat con entrada singular
    /// </summary>
    /// <param name="query">Consulta</param>
    /// <param name="options">Opciones para el motor de chat de GPT</param>
    /// <param name="systemContext">Contexto de la consulta, los parámetros dan una mejor dirección al modelo GPT</param>
    /// <returns>Respuesta del modelo</returns>
    Task<string> CompleteQuery(string query, GPTQueryOptions options, string systemContext = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Procesa una sesión de chat de múltipes mensajes
    /// </summary>
    /// <returns>Respuesta del modelo</returns>
    Task<string> CompleteQueryChat(IEnumerable<ChatMessageModel> messages, GPTQueryOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Operación encargada de resumir y contestar preguntas sobre un texto dado
    /// </summary>
    Task<string> SummaryText(string text, string questions, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a prompt already serialized as JSON; the token has no default, so callers must pass
    /// one.
    /// </summary>
    Task<string> GetHypotheses(string jsonPrompt, CancellationToken cancellationToken);

    /// <summary>
    /// Construcción del mapa de proceso
    /// </summary>
    /// <param name="text">Descripción del proceso actual</param>
    /// <param name="notation">Notación del mapa de proceso</param>
    Task<string> BuildProcessMap(string text, string notation, Dictionary<string, string> entitites, CancellationToken cancellationToken = default);

    /// <summary>
    /// The process map is passed as plain strings, namely its notation and its elements.
    /// </summary>
    Task<string> AnswerQuestionByMap(string question, string processName, string notation, string elements, CancellationToken cancellationToken = default);

    Task<string> AnswerQuestionAboutProduct(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Like GetHypotheses, expects a JSON prompt and requires an explicit cancellation token.
    /// </summary>
    Task<string> ClassifyUserEvents(string jsonPrompt, CancellationToken cancellationToken);
}
