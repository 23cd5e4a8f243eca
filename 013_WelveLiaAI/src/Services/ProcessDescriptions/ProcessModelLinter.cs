using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;

namespace WelveLia.AI.Services.ProcessDescriptions;

/// <summary>
/// One thing the model looks wrong: a diagram fact, never a prose claim. The composer renders each
/// into the one review point the user sees, so a finding carries a machine code and the concrete
/// elements that triggered it - no model phrasing rides along.
/// </summary>
public sealed record OutlineFinding(
    string Code,
    IReadOnlyList<string> Elements,
    string? Detail = null);

/// <summary>
/// Diagram-fact checks: unnamed steps, a stray foreign-language label, empty properties, isolated
/// or dead-end steps, multi-instance steps with no data and unlabelled gateway branches. Deterministic,
/// pure model-to-facts - the same input always yields the same findings, so the review point stays
/// diff-able across the outline's regenerations.
/// </summary>
public static class ProcessModelLinter
{
    private static readonly HashSet<string> MultiInstanceMarkers =
    [
        "ParallelMultiInstance",
        "SequentialMultiInstance",
    ];

    private static readonly HashSet<string> EndEventTypes =
        WelveLia.Shared.Constants.NotationElements.BpmnElements.EndEventElements
            .ToHashSet(StringComparer.Ordinal);

    private static readonly HashSet<string> GatewayTypes =
        WelveLia.Shared.Constants.NotationElements.BpmnElements.GatewayElements
            .ToHashSet(StringComparer.Ordinal);

    // A script that holds at least this share of the labels is taken as the language the author
    // wrote the model in; a stray label in a different script than that is the finding.
    private const double DominantScriptShare = 0.7;

    // Under this many labels the dominant script is noise (one Latin label in a Cyrillic diagram is
    // not a model-wide convention worth flagging) - the check stays silent.
    private const int MinimumLabelsForScriptCheck = 3;

    public static IReadOnlyList<OutlineFinding> Inspect(
        ProcessModelSnapshot snapshot,
        ProcessOutline outline)
    {
        var findings = new List<OutlineFinding>();

        // The checks run in a fixed order and each adds at most one finding, so the same input
        // always produces the same list.
        AddUnnamed(outline, findings);
        AddForeignLanguage(outline, findings);
        AddEmptyProperties(snapshot, findings);
        AddFlowBreaks(outline, findings);
        AddMultiInstanceWithoutCollection(outline, findings);
        AddUnlabeledBranches(outline, findings);

        // The detail is the number of parts, formatted the same way in every culture. A count of 0
        // or 1 adds nothing.
        if (outline.ComponentCount > 1)
        {
            findings.Add(new OutlineFinding(
                "disconnected-model",
                [],
                outline.ComponentCount.ToString(CultureInfo.InvariantCulture)));
        }

        return findings;
    }

    private static void AddUnnamed(ProcessOutline outline, List<OutlineFinding> findings)
    {
        // Unnamed end events get their own code so they stay apart from other unnamed steps. A
        // name made only of whitespace counts as missing.
        string[] unnamedEnds = outline.Steps
            .Where(step => EndEventTypes.Contains(step.Kind) && string.IsNullOrWhiteSpace(step.Name))
            .Select(step => step.Alias)
            .ToArray();
        if (unnamedEnds.Length > 0)
        {
            findings.Add(new OutlineFinding("unnamed-end-event", unnamedEnds));
        }

        // Gateways legitimately ship unlabelled (the unlabeled-branch rule below judges their
        // outgoing flows instead); every other step kind needs a name, end events told apart.
        string[] unnamedSteps = outline.Steps
            .Where(step => !EndEventTypes.Contains(step.Kind)
                           && !GatewayTypes.Contains(step.Kind)
                           && string.IsNullOrWhiteSpace(step.Name))
            .Select(step => step.Alias)
            .ToArray();
        if (unnamedSteps.Length > 0)
        {
            findings.Add(new OutlineFinding("unnamed-element", unnamedSteps));
        }
    }

    private static void AddForeignLanguage(ProcessOutline outline, List<OutlineFinding> findings)
    {
        var labeled = outline.Steps
            .Where(step => !string.IsNullOrWhiteSpace(step.Name))
            .Select(step => (step.Alias, Script: DetectScript(step.Name)))
            .Where(item => item.Script is not null)
            .ToArray();

        if (labeled.Length < MinimumLabelsForScriptCheck)
        {
            return;
        }

        var dominant = labeled.GroupBy(item => item.Script!)
            .OrderByDescending(group => group.Count())
            .First();
        // With 10 labels, 7 in one script gives exactly 0.7, which passes, and the other 3 become
        // strays. With 3 labels, 2 of 3 is only 0.67, so a stray is first reported at 4 labels, 3
        // against 1. Two scripts with equal counts never pass this share.
        if ((double)dominant.Count() / labeled.Length < DominantScriptShare)
        {
            return;
        }

        string[] strays = labeled.Where(item => item.Script != dominant.Key)
            .Select(item => item.Alias)
            .ToArray();
        if (strays.Length > 0)
        {
            findings.Add(new OutlineFinding("foreign-language-label", strays, dominant.Key));
        }
    }

    /// <summary>
    /// The letter script of a label, judged on its letters alone: digits, spaces and punctuation
    /// carry no script. A mixed-script label (a typo like "Old Резерв") counts as the script it
    /// carries more of; a label with no letters at all is scriptless and skipped.
    /// </summary>
    private static string? DetectScript(string label)
    {
        // The range covers the basic Cyrillic capitals and small letters, but Ё and ё lie outside
        // it and are listed separately. A label such as "Old Резерв" counts 3 Latin against 6
        // Cyrillic letters and is judged Cyrillic.
        int cyrillic = label.Count(symbol => symbol is >= 'А' and <= 'я' or 'Ё' or 'ё');
        int latin = label.Count(symbol => symbol is >= 'A' and <= 'Z' or >= 'a' and <= 'z');

        if (cyrillic == 0 && latin == 0)
        {
            return null;
        }

        // A tie in letter counts is judged Cyrillic.
        return latin > cyrillic ? "Latin" : "Cyrillic";
    }

    private static void AddEmptyProperties(
        ProcessModelSnapshot snapshot,
        List<OutlineFinding> findings)
    {
        var properties = snapshot.Nodes.SelectMany(node => node.Properties)
            .Concat(snapshot.Connectors.SelectMany(connector => connector.Properties));

        // Properties are grouped by name across nodes and connectors; a name that no property
        // fills with a value is reported along with how many properties carry it.
        foreach (var slot in properties.GroupBy(property => property.Name, StringComparer.Ordinal))
        {
            // Properties without a name cannot be reported by name, so they are skipped.
            if (string.IsNullOrWhiteSpace(slot.Key))
            {
                continue;
            }

            // Judged by Values: a property counts as filled once any of its values is non-blank.
            int valuesRecorded = slot.Count(property
                => property.Values.Any(value => !string.IsNullOrWhiteSpace(value)));
            // Detail reads as "Name (count)", for example "Priority (4)": four properties carry
            // that name and none holds a non-blank value. The finding names no elements.
            if (valuesRecorded == 0)
            {
                findings.Add(new OutlineFinding(
                    "empty-property",
                    [],
                    $"{slot.Key} ({slot.Count().ToString(CultureInfo.InvariantCulture)})"));
            }
        }
    }

    private static void AddFlowBreaks(ProcessOutline outline, List<OutlineFinding> findings)
    {
        // This holds every alias that some flow targets. A step whose only incoming flow is its
        // own loop still counts as reached.
        var reachable = outline.Steps
            .SelectMany(step => step.Next.Select(branch => branch.ToAlias))
            .ToHashSet(StringComparer.Ordinal);

        // Isolated means no flow in or out, whatever the kind, so an end event with nothing
        // leading to it is reported here too.
        string[] isolated = outline.Steps
            .Where(step => step.Next.Count == 0 && !reachable.Contains(step.Alias))
            .Select(step => step.Alias)
            .ToArray();
        if (isolated.Length > 0)
        {
            findings.Add(new OutlineFinding("isolated-step", isolated));
        }

        // A step that is reached but leads nowhere is a dead end, unless it is an end event. A
        // step with outgoing flows but no incoming one, such as a start, is never reported by
        // either check.
        string[] deadEnds = outline.Steps
            .Where(step => step.Next.Count == 0
                           && reachable.Contains(step.Alias)
                           && !EndEventTypes.Contains(step.Kind))
            .Select(step => step.Alias)
            .ToArray();
        if (deadEnds.Length > 0)
        {
            findings.Add(new OutlineFinding("dead-end-step", deadEnds));
        }
    }

    private static void AddMultiInstanceWithoutCollection(
        ProcessOutline outline,
        List<OutlineFinding> findings)
    {
        // A multi-instance step that neither reads nor writes any data has nothing to iterate
        // over. Markers match the two names exactly and case-sensitively.
        string[] aliases = outline.Steps
            .Where(step => step.Markers.Any(MultiInstanceMarkers.Contains)
                           && step.ReadsData.Count == 0
                           && step.WritesData.Count == 0)
            .Select(step => step.Alias)
            .ToArray();

        if (aliases.Length > 0)
        {
            findings.Add(new OutlineFinding("multi-instance-without-collection", aliases));
        }
    }

    private static void AddUnlabeledBranches(ProcessOutline outline, List<OutlineFinding> findings)
    {
        // A gateway with a single outgoing flow needs no condition. Among several, the default
        // flow is exempt, and a gateway is reported once however many of its branches lack a
        // condition.
        string[] aliases = outline.Steps
            .Where(step => GatewayTypes.Contains(step.Kind)
                           && step.Next.Count > 1
                           && step.Next.Any(branch => branch.Condition is null && !branch.IsDefault))
            .Select(step => step.Alias)
            .ToArray();

        if (aliases.Length > 0)
        {
            findings.Add(new OutlineFinding("unlabeled-branch", aliases));
        }
    }
}
