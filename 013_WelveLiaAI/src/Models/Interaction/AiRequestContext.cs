/*
 * Holds per-request state for an AI call: the user, a checked and normalized copy of the
 * selection, the message, the resolved UI culture and a result slot. Initialize must run first;
 * until then User is null despite its non-nullable type. Initialize checks structure, then values,
 * then duplicates, and only then overwrites state, so a rejected call leaves the earlier state in
 * place.
 */
using WelveLia.Services.Interfaces.Core.Identity.Users;
using System.Globalization;

namespace WelveLia.AI.Models.Interaction;

public sealed class AiRequestContext
{
    public Guid RequestId { get; private set; } = Guid.NewGuid();
    public UserDto User { get; private set; } = null!;
    public AiInteractionContext Selection { get; private set; } = new();

    public AiOperationResult? Result { get; set; }

    public string UserMessage { get; private set; } = string.Empty;

    public string UiCulture { get; private set; } = CultureInfo.InvariantCulture.Name;

    public void Initialize(
        UserDto user,
        AiInteractionContext selection,
        string userMessage)
    {
        ArgumentNullException.ThrowIfNull(user);

        // A null selection becomes a default chat context with no maps, which passes every check
        // below.
        selection ??= new AiInteractionContext();

        // Nulls are rejected first so the later checks can safely read each map's fields.
        if (selection.Maps is null ||
            selection.Maps.Any(map =>
                map is null ||
                map.NodeIds is null ||
                map.ConnectorIds is null))
        {
            throw new ArgumentException(
                "Invalid AI selection.",
                nameof(selection));
        }

        // Version 0 passes here and becomes null below; only negative versions fail.
        if (!Enum.IsDefined(selection.Action) ||
            !Enum.IsDefined(selection.Detail) ||
            selection.Maps.Any(map =>
                map.MapId == Guid.Empty ||
                map.BranchId == Guid.Empty ||
                map.PublishedVersionNumber < 0))
        {
            throw new ArgumentException(
                "Invalid AI interaction context.",
                nameof(selection));
        }

        // Two targets with the same map and branch count as duplicates even if their node lists
        // differ.
        if (selection.Maps
                .Select(map => (map.MapId, map.BranchId))
                .Distinct()
                .Count() != selection.Maps.Count)
        {
            throw new ArgumentException(
                "Duplicate map selection.",
                nameof(selection));
        }

        // Underscore forms such as en_US become en-US; an unrecognized name makes GetCultureInfo
        // throw.
        var culture = selection.UiCulture?.Replace('_', '-') ??
            CultureInfo.CurrentUICulture.Name;

        var normalized = CultureInfo.GetCultureInfo(culture);
        UiCulture = normalized.Name;

        // Each Initialize call gets a new id, replacing the one set at construction.
        RequestId = Guid.NewGuid();
        User = user;

        // Stores a copy in which version 0 is replaced by null and repeated node and connector ids
        // are removed, keeping first-seen order.
        Selection = selection with
        {
            Maps = selection.Maps
                .Select(map => map with
                {
                    PublishedVersionNumber =
                        map.PublishedVersionNumber == 0
                            ? null
                            : map.PublishedVersionNumber,
                    NodeIds = map.NodeIds!.Distinct().ToArray(),
                    ConnectorIds = map.ConnectorIds!.Distinct().ToArray()
                })
                .ToArray()
        };

        UserMessage = userMessage ?? string.Empty;
        // Clears any result left from an earlier request on this instance.
        Result = null;
    }
}
