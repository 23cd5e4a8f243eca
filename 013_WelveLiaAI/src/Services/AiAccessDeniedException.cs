namespace WelveLia.AI.Services;

/// <summary>Thrown when the AI action authorizer refuses an action; the message is the refusal text for the user.</summary>
public sealed class AiAccessDeniedException(string message) : Exception(message);
