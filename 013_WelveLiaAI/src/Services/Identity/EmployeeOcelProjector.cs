/*
 * Rebuilds the Employee overlay of one business process's OCEL log from scratch. RebuildAsync
 * pages through the distinct event resource values and asks the identity service which of them
 * have confirmed employee bindings in the process's source systems. It then deletes every existing
 * Employee object, links each event whose resource is confirmed to its employee as performer, and
 * stores one card per distinct employee. Card attributes come from one batched summary read in
 * BuildAttributesAsync. The delete runs before any insert, so an empty result leaves the process
 * with no Employee overlay.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Services.Graph;
using WelveLia.Application.Identity;

namespace WelveLia.AI.Services.Identity;

/// <summary>
/// Проекция Employee overlay: Confirmed-привязки → object type «Employee»
/// и performer-связи событий с сотрудниками. Rebuildable: overlay строится ПОЛНОСТЬЮ с нуля
/// (DELETE + INSERT).
/// </summary>
public sealed class EmployeeOcelProjector : IEmployeeOcelProjector
{
    /// <summary>
    /// Ключ метаданных OCEL-события с исходным ресурсом.
    /// </summary>
    private const string ResourceMetadataKey = "resource";
    /// <summary>
    /// Passed as the limit to the event read in RebuildAsync, so it caps how many events are
    /// scanned for performer links in one rebuild.
    /// </summary>
    private const int ReadLimit = 5_000_000;
    /// <summary>
    /// Page size for the resource value search; a page shorter than this ends the paging loop.
    /// </summary>
    private const int ResourcePageSize = 10_000;

    private readonly IOcelEventStore _ocelStore;
    private readonly IEmployeeIdentityService _identityService;
    private readonly IEmployeePropertyReader _propertyReader;
    private readonly ILogger<EmployeeOcelProjector> _logger;

    public EmployeeOcelProjector(
        IOcelEventStore ocelStore,
        IEmployeeIdentityService identityService,
        IEmployeePropertyReader propertyReader,
        ILogger<EmployeeOcelProjector> logger)
    {
        _ocelStore = ocelStore;
        _identityService = identityService;
        _propertyReader = propertyReader;
        _logger = logger;
    }

    public async Task RebuildAsync(Guid businessProcessId, CancellationToken cancellationToken = default)
    {
        var resources = await ReadDistinctResourcesAsync(businessProcessId, cancellationToken)
            .ConfigureAwait(false);

        var schema = await _ocelStore.GetEventLogSchemaAsync(businessProcessId, cancellationToken)
            .ConfigureAwait(false);
        // Blank or whitespace source system names are dropped; if none remain, the binding lookup
        // below is skipped.
        var sources = schema.SourceSystems.Where(source => !string.IsNullOrWhiteSpace(source)).ToList();

        // The map goes from raw resource value to employee row id. It is empty when there are no
        // resources or no sources, and that path clears the overlay.
        var confirmedByResource = resources.Count > 0 && sources.Count > 0
            ? await _identityService.GetConfirmedEmployeeRowIdsAsync(sources, resources, cancellationToken)
                .ConfigureAwait(false)
            : new Dictionary<string, string>();

        // The delete comes before the emptiness check, so old Employee objects are removed even
        // when nothing is confirmed any more.
        await _ocelStore.DeleteObjectTypeAsync(businessProcessId, "Employee", cancellationToken)
            .ConfigureAwait(false);

        if (confirmedByResource.Count == 0)
        {
            _logger.LogInformation(
                "EmployeeOverlay: BP {BusinessProcessId} — нет Confirmed-привязок, overlay очищен",
                businessProcessId);
            return;
        }

        var attributes = await BuildAttributesAsync(confirmedByResource, cancellationToken).ConfigureAwait(false);

        var events = await _ocelStore.GetAllEventsAsync(businessProcessId, limit: ReadLimit, cancellationToken).ConfigureAwait(false);
        var links = new List<OcelEventObject>();
        foreach (var ocelEvent in events)
        {
            // An event is linked only if its metadata has a non-empty resource value present in
            // the confirmed map. For example, resource "a" confirmed to row r1 yields a direct
            // performer link from that event to r1 with both weights 1, while an unconfirmed
            // resource "b" yields nothing.
            if (ocelEvent.Metadata.TryGetValue(ResourceMetadataKey, out var resource)
                && !string.IsNullOrEmpty(resource)
                && confirmedByResource.TryGetValue(resource, out var employeeRowId))
            {
                links.Add(new OcelEventObject(businessProcessId, ocelEvent.EventId, employeeRowId, "Employee", "performer", 1f, 1f, AttributionTier.Direct));
            }
        }

        // When no event matches, the method returns without writing cards, so the overlay stays
        // empty after the delete.
        if (links.Count == 0)
        {
            return;
        }

        // One timestamp serves as both created and updated time on every card. Every distinct
        // confirmed employee gets a card, even one whose resources matched no event, and an
        // employee with no summary gets an empty attribute map.
        var now = DateTime.UtcNow;
        // Карточки: ключи только Employee-шаблона (employeeRowId/displayName/position/department).
        var objects = confirmedByResource.Values
            .Distinct(StringComparer.Ordinal)
            .Select(employeeRowId => new OcelObject(
                businessProcessId, employeeRowId, "Employee",
                attributes.TryGetValue(employeeRowId, out var source) ? source : new Dictionary<string, string>(),
                now, now))
            .ToList();

        // Links are written first and the cards are upserted after them.
        await _ocelStore.BulkInsertEventObjectsAsync(links, cancellationToken).ConfigureAwait(false);
        await _ocelStore.UpsertObjectsAsync(objects, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "EmployeeOverlay: BP {BusinessProcessId} перестроен — {LinkCount} performer-связей, {EmployeeCount} сотрудников",
            businessProcessId, links.Count, objects.Count);
    }

    /// <summary>
    /// Все уникальные значения ресурса событий, читаемые постранично.
    /// </summary>
    private async Task<List<string>> ReadDistinctResourcesAsync(Guid businessProcessId, CancellationToken cancellationToken)
    {
        var resources = new List<string>();
        // The offset advances by one page per loop and stops at the first short page. With 25,000
        // values the offsets are 0, 10,000 and 20,000, and the last page holds 5,000. With exactly
        // 20,000 values a third, empty page ends the loop. An empty query string is passed on
        // every call.
        var offset = 0;
        while (true)
        {
            var page = await _ocelStore.SearchAttributeValuesAsync(
                businessProcessId, ResourceMetadataKey, query: string.Empty, ResourcePageSize, offset, cancellationToken)
                .ConfigureAwait(false);
            resources.AddRange(page);
            if (page.Count < ResourcePageSize)
            {
                break;
            }

            offset += ResourcePageSize;
        }

        return resources;
    }

    // Один batch по DISTINCT confirmed-rowId: N rowId сводятся к ≤ M сотрудникам, каждый
    // читается ровно один раз; карточка сотрудника одна на все его ресурсы процесса.
    private async Task<IReadOnlyDictionary<string, Dictionary<string, string>>> BuildAttributesAsync(
        IReadOnlyDictionary<string, string> confirmedByResource,
        CancellationToken cancellationToken)
    {
        var employeeRowIds = confirmedByResource.Values.Distinct(StringComparer.Ordinal).ToList();
        var summaries = await _propertyReader.GetSummariesBatchAsync(employeeRowIds, cancellationToken).ConfigureAwait(false);

        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var (employeeRowId, summary) in summaries)
        {
            // Every card holds employeeRowId, and the other three keys only when the summary value
            // is non-empty. Row ids missing from the summaries get no entry here.
            var source = new Dictionary<string, string> { ["employeeRowId"] = employeeRowId };
            if (!string.IsNullOrEmpty(summary.DisplayName)) source["displayName"] = summary.DisplayName;
            if (!string.IsNullOrEmpty(summary.Position)) source["position"] = summary.Position;
            if (!string.IsNullOrEmpty(summary.Department)) source["department"] = summary.Department;
            result[employeeRowId] = source;
        }

        return result;
    }
}
