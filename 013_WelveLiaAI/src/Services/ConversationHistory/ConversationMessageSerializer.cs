/*
 * Converts chat messages to stored session-message rows and back. ToEntity picks one of four
 * storage shapes: a lone function call, a lone function result, a mixed message kept as a JSON
 * content list, or plain text. ToChatMessage undoes this, choosing the shape from ContentType and
 * from whether ToolCallId is null. Roles map both ways over the same four values, and any other
 * role throws. Arguments are written as a JSON object and read back as a dictionary.
 */
using Microsoft.Extensions.AI;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Domain.Gpt.Enums;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WelveLia.AI.Services.ConversationHistory;

/// <summary>
/// Конвертирует ChatMessage (MEAI) в AiSessionMessage и обратно.
/// </summary>
public static class ConversationMessageSerializer
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public static AiSessionMessage ToEntity(ChatMessage chatMessage, Guid sessionId)
    {
        // Every call creates a new Id and a UTC timestamp, so converting the same message twice
        // gives two separate rows.
        var entity = new AiSessionMessage
        {
            Id = Guid.NewGuid(),
            SessionId = sessionId,
            CreatedOn = DateTime.UtcNow
        };

        // A lone call or result is stored in its own columns. A call or result with other content
        // beside it (parallel calls, text) is stored whole as the JSON of the content list, with no
        // ToolCallId; a call wins over a result for the content type.
        var functionCall = chatMessage.Contents.OfType<FunctionCallContent>().FirstOrDefault();
        var functionResult = chatMessage.Contents.OfType<FunctionResultContent>().FirstOrDefault();

        if (chatMessage.Contents.Count > 1 && (functionCall is not null || functionResult is not null))
        {
            entity.ContentType = functionCall is not null ? MessageContentType.FunctionCall : MessageContentType.FunctionResult;
            entity.Role = MapToAuthorRole(chatMessage.Role);
            // The role is kept from the message here, not forced. These options must match the
            // ones used in ToChatMessage so the list comes back with its concrete AIContent types.
            entity.Message = JsonSerializer.Serialize(chatMessage.Contents, AIJsonUtilities.DefaultOptions);
        }
        else if (functionCall is not null)
        {
            entity.ContentType = MessageContentType.FunctionCall;
            entity.Role = AuthorRole.Assistant;
            entity.ToolCallId = functionCall.CallId;
            entity.ToolName = functionCall.Name;
            // Null or empty arguments are stored as "{}", which DeserializeArguments reads back as
            // null arguments.
            entity.Message = SerializeArguments(functionCall.Arguments);
        }
        else if (functionResult is not null)
        {
            entity.ContentType = MessageContentType.FunctionResult;
            entity.Role = AuthorRole.Tool;
            entity.ToolCallId = functionResult.CallId;
            // Results are read back as the stored string. A non-string result therefore comes back
            // as its JSON text, not as the original object.
            entity.Message = SerializeResult(functionResult.Result);
        }
        else
        {
            entity.ContentType = MessageContentType.Text;
            entity.Role = MapToAuthorRole(chatMessage.Role);
            entity.Message = chatMessage.Text ?? "";
        }

        return entity;
    }

    public static ChatMessage ToChatMessage(AiSessionMessage entity)
    {
        // Arm order matters. The `when` guard covers both types in the `or` pattern, so a
        // FunctionCall row with a null ToolCallId goes to the JSON-list arm. If the arms were
        // reordered, the FunctionCall arm would catch it and try to read a content list as
        // arguments.
        return entity.ContentType switch
        {
            MessageContentType.FunctionCall or MessageContentType.FunctionResult when entity.ToolCallId is null => new ChatMessage(
                MapToChatRole(entity.Role),
                JsonSerializer.Deserialize<List<AIContent>>(entity.Message ?? "[]", AIJsonUtilities.DefaultOptions)),

            MessageContentType.FunctionCall => new ChatMessage(
                ChatRole.Assistant,
                [new FunctionCallContent(
                    entity.ToolCallId ?? "",
                    entity.ToolName ?? "",
                    DeserializeArguments(entity.Message))]),

            MessageContentType.FunctionResult => new ChatMessage(
                ChatRole.Tool,
                [new FunctionResultContent(
                    entity.ToolCallId ?? "",
                    entity.Message)]),

            _ => new ChatMessage(
                MapToChatRole(entity.Role),
                entity.Message ?? "")
        };
    }

    /// <summary>
    /// An if-chain is used because ChatRole is a struct compared by equality, not an enum with
    /// constants a switch could match. Any role other than these four throws.
    /// </summary>
    private static AuthorRole MapToAuthorRole(ChatRole chatRole)
    {
        if (chatRole == ChatRole.User)
            return AuthorRole.User;

        if (chatRole == ChatRole.Assistant)
            return AuthorRole.Assistant;

        if (chatRole == ChatRole.System)
            return AuthorRole.System;

        if (chatRole == ChatRole.Tool)
            return AuthorRole.Tool;

        throw new ArgumentOutOfRangeException(nameof(chatRole), chatRole, "Неподдерживаемая роль ChatRole");
    }

    private static ChatRole MapToChatRole(AuthorRole authorRole) => authorRole switch
    {
        AuthorRole.User => ChatRole.User,
        AuthorRole.Assistant => ChatRole.Assistant,
        AuthorRole.System => ChatRole.System,
        AuthorRole.Tool => ChatRole.Tool,
        _ => throw new ArgumentOutOfRangeException(nameof(authorRole), authorRole, "Неподдерживаемая роль AuthorRole")
    };

    private static string SerializeArguments(IDictionary<string, object?>? arguments)
    {
        if (arguments is null || arguments.Count == 0)
            return "{}";

        return JsonSerializer.Serialize(arguments, JsonOptions);
    }

    /// <summary>
    /// A string is returned as is, so it is not wrapped in quotes. Any other value is serialized
    /// with default options, not JsonOptions.
    /// </summary>
    private static string SerializeResult(object? result)
    {
        if (result is null)
            return "";

        if (result is string stringResult)
            return stringResult;

        return JsonSerializer.Serialize(result);
    }

    /// <summary>
    /// "{}" and empty input both give null, matching what SerializeArguments writes for no
    /// arguments. Parse failures also give null. Parsed values come back as JsonElement, not their
    /// original CLR types.
    /// </summary>
    private static IDictionary<string, object?>? DeserializeArguments(string? json)
    {
        if (string.IsNullOrEmpty(json) || json == "{}")
            return null;

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, object?>>(json);
        }
        catch
        {
            return null;
        }
    }
}
