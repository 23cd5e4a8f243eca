/*
 * Catalog of demo event logs: list them, find one by key (may return null), or open one as a
 * stream.
 */
namespace WelveLia.AI.Services.Ingestion;

public interface IDemoEventLogCatalog
{
    IReadOnlyList<DemoEventLog> List();
    DemoEventLog? Find(string key);
    Stream OpenStream(DemoEventLog demo);
}
