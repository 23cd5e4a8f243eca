/*
 * Rewrites every step ID in a process map to a canonical lowercase GUID string and carries the
 * change into group parents, two relationship properties and connection endpoints. It first builds
 * a lookup from each step's canonical key to its new ID, throwing on empty or duplicate IDs. It
 * then resolves every reference into new values before writing any of them back, so an unknown
 * reference throws while the map is still untouched.
 */
using System.Linq;
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Infrastructure.Ai.Services.Layout;

/// <summary>Canonicalizes graph node IDs used for layout.</summary>
public static class ProcessMapLayoutIdentifiers
{
    /// <summary>Returns canonical GUID strings while preserving graph-local role identifiers.</summary>
    public static void Normalize(ProcessMapDto map)
    {
        Dictionary<string, string> ids = new(StringComparer.Ordinal);
        // GUIDs already used by steps are reserved so that generated IDs cannot collide with them.
        HashSet<Guid> reserved = map.Steps.Select(static step => step.Id)
            .Where(static id => Guid.TryParse(id, out _))
            .Select(Guid.Parse)
            .ToHashSet();
        foreach (var step in map.Steps)
        {
            if (string.IsNullOrWhiteSpace(step.Id))
            {
                throw new InvalidOperationException("A process node has an empty ID.");
            }
            // A step ID such as "start" gets a fresh GUID, while an uppercase braced GUID keeps
            // its value and is stored in the default lowercase hyphenated form.
            Guid id = Guid.TryParse(step.Id, out Guid parsed) ? parsed
                : NewUniqueIdentifier();
            // Key maps different spellings of one GUID to the same entry, so they are reported as
            // duplicates.
            if (!ids.TryAdd(Key(step.Id), id.ToString()))
            {
                throw new InvalidOperationException(
                    $"Duplicate process node ID '{step.Id}'.");
            }
        }

        var converted = map.Steps.Select(step =>
        {
            string id = Resolve(step.Id);
            // The group GUID must itself be a step ID, otherwise Resolve throws.
            Guid? parent = step.GroupId is Guid guid
                ? Guid.Parse(Resolve(guid.ToString())) : null;
            // The copy keeps the step's own dictionary unchanged until the write-back phase and
            // keeps its key comparer.
            var properties = step.Properties is null ? null
                : new Dictionary<string, object>(step.Properties, step.Properties.Comparer);
            if (properties is not null)
            {
                foreach (string name in new[] { "related_step_id", "from_step_id" })
                {
                    if (properties.TryGetValue(name, out object? relationship) &&
                        !string.IsNullOrWhiteSpace(relationship?.ToString()))
                    {
                        properties[name] = Resolve(relationship!.ToString()!);
                    }
                }
            }
            return new
            {
                Step = step,
                Id = id,
                Parent = parent,
                Properties = properties
            };
        }).ToList();
        var edges = map.Connections.Select(edge => new
        {
            Edge = edge,
            From = Resolve(edge.FromStepId),
            To = Resolve(edge.ToStepId)
        }).ToList();

        // Mutation starts only here, after ToList has forced every Resolve call above.
        foreach (var item in converted)
        {
            item.Step.Id = item.Id;
            item.Step.GroupId = item.Parent;
            item.Step.Properties = item.Properties;
        }
        foreach (var item in edges)
        {
            item.Edge.FromStepId = item.From;
            item.Edge.ToStepId = item.To;
        }

        string Resolve(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || !ids.TryGetValue(Key(id), out string? resolved))
            {
                throw new InvalidOperationException(
                    $"Process graph references an unknown node '{id}'.");
            }
            return resolved;
        }

        Guid NewUniqueIdentifier()
        {
            Guid id;
            // Each generated GUID is added to the reserved set, so later calls skip it too.
            do { id = Guid.NewGuid(); } while (!reserved.Add(id));
            return id;
        }
    }

    private static string Key(string id) => Guid.TryParse(id, out Guid guid) ? guid.ToString() : id;
}
