using System.Text.Json.Nodes;

namespace TaskRecorder.Shared.Models.JsonServices;

public static class JsonExtensions
{
    /// <summary>
    /// Any failure, including a type mismatch, collapses to default, so 0 or false cannot be told
    /// from missing.
    /// </summary>
    public static T? GetValueOrDefault<T>(this JsonNode node)
    {
        try
        {
            return node == null ? default : node.GetValue<T>();
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Use this when a default value must be told apart from failure.
    /// </summary>
    public static bool TryGetValue<T>(this JsonNode node, out T? result)
    {
        result = default;
        try
        {
            if (node == null)
            {
                return false;
            }

            result = node.GetValue<T>();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool HasValue(this JsonNode node)
    {
        return node != null;
    }
}
