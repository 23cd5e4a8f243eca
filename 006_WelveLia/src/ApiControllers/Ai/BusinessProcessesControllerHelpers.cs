using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.ApiControllers.Ai;

/// <summary>Helpers the business-process controller's pieces call.</summary>
public partial class BusinessProcessesController
{
    private static readonly JsonSerializerOptions EvidenceJsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true };

    /// <summary>True when the text parses as a JSON array (of conditions).</summary>
    private static bool IsValidConditionsJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Array;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>PostgreSQL unique violation (SQLSTATE 23505).</summary>
    private static bool IsUniqueViolation(DbUpdateException exception) =>
        exception.InnerException is Npgsql.PostgresException { SqlState: "23505" };
}

/// <summary>A plain response body carrying one value (an error text for the 404/400 answers).</summary>
public sealed record ApiResponse<T>(T Message);

public sealed record SuppressionRuleDto(
    Guid Id, string? FindingKey, string? Category, string? RelatedEntityId, string Action, string Reason,
    string Source, string Status, int TimesApplied, DateTime CreatedAt);

/// <summary>The map-version policies of a business process ("WindowEnd" is the default).</summary>
public static class BusinessProcessMapVersionPolicy
{
    public const string WindowEnd = "WindowEnd";
    public static readonly IReadOnlyList<string> All = [WindowEnd];
}
