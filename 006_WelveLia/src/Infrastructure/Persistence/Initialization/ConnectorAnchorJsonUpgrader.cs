/*
 * Converts a connector stored as JSON from the legacy SourceHandle/TargetHandle strings to
 * SourceAnchor/TargetAnchor objects holding RelX and RelY, with the coordinates taken from
 * ConnectorAnchors.FromLegacyHandle. UpgradeSameLevel writes the anchors onto the connector
 * itself, while UpgradeIntoData writes them into its Data object. Both return true only when the
 * JSON was changed. Input that already has any anchor key is treated as upgraded, and only
 * leftover handle keys are dropped, so a second run changes nothing further.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using WelveLia.Domain.ProcessModeling.Aggregates;

namespace WelveLia.Infrastructure.Persistence.Initialization;

public static class ConnectorAnchorJsonUpgrader
{
    private const string SourceHandleKey = "SourceHandle";
    private const string TargetHandleKey = "TargetHandle";
    private const string SourceAnchorKey = "SourceAnchor";
    private const string TargetAnchorKey = "TargetAnchor";
    private const string DataKey = "Data";
    private const string RelXKey = "RelX";
    private const string RelYKey = "RelY";

    public static bool UpgradeSameLevel(JsonObject connector)
    {
        var hasSourceAnchor = connector.ContainsKey(SourceAnchorKey);
        var hasTargetAnchor = connector.ContainsKey(TargetAnchorKey);
        // If only one anchor exists, the missing one is not filled in; the method just strips the
        // handle keys.
        if (hasSourceAnchor || hasTargetAnchor)
        {
            return RemoveHandleKeys(connector);
        }

        if (!connector.ContainsKey(SourceHandleKey) && !connector.ContainsKey(TargetHandleKey))
        {
            return false;
        }

        var sourceHandle = ReadHandle(connector, SourceHandleKey);
        var targetHandle = ReadHandle(connector, TargetHandleKey);

        // Both anchors are written even when only one handle key exists, and the missing side
        // passes null to FromLegacyHandle.
        connector[SourceAnchorKey] = BuildAnchor(sourceHandle);
        connector[TargetAnchorKey] = BuildAnchor(targetHandle);
        RemoveHandleKeys(connector);
        return true;
    }

    public static bool UpgradeIntoData(JsonObject connector)
    {
        // A Data value that is absent or is not a JSON object gives null here and is replaced
        // below by a new empty object.
        var dataObj = connector[DataKey] as JsonObject;
        var dataHasSourceAnchor = dataObj is not null && dataObj.ContainsKey(SourceAnchorKey);
        var dataHasTargetAnchor = dataObj is not null && dataObj.ContainsKey(TargetAnchorKey);
        var dataIsAnchorised = dataHasSourceAnchor || dataHasTargetAnchor;

        if (dataIsAnchorised)
        {
            return RemoveHandleKeys(connector);
        }

        if (!connector.ContainsKey(SourceHandleKey) && !connector.ContainsKey(TargetHandleKey))
        {
            return false;
        }

        if (dataObj is null)
        {
            dataObj = new JsonObject();
            connector[DataKey] = dataObj;
        }

        var sourceHandle = ReadHandle(connector, SourceHandleKey);
        var targetHandle = ReadHandle(connector, TargetHandleKey);

        dataObj[SourceAnchorKey] = BuildAnchor(sourceHandle);
        dataObj[TargetAnchorKey] = BuildAnchor(targetHandle);
        RemoveHandleKeys(connector);
        return true;
    }

    private static JsonObject BuildAnchor(string? handle)
    {
        var anchor = ConnectorAnchors.FromLegacyHandle(handle);

        return new JsonObject
        {
            [RelXKey] = anchor.RelX,
            [RelYKey] = anchor.RelY,
        };
    }

    private static string? ReadHandle(JsonObject connector, string key)
    {
        // A missing key, a JSON null and a non-string value such as a number all read as null.
        if (!connector.TryGetPropertyValue(key, out var value) || value is null)
        {
            return null;
        }

        return value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;
    }

    private static bool RemoveHandleKeys(JsonObject connector)
    {
        var removed = connector.Remove(SourceHandleKey);
        // The non-short-circuiting |= makes sure both keys are removed even when the first removal
        // succeeds.
        removed |= connector.Remove(TargetHandleKey);
        return removed;
    }
}
