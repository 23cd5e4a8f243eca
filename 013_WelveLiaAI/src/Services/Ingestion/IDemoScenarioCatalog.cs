/*
 * Catalog of demo scenarios. A stream is opened for one scenario journal, not for a whole
 * scenario.
 */
namespace WelveLia.AI.Services.Ingestion;

public interface IDemoScenarioCatalog
{
    IReadOnlyList<DemoScenario> List();
    DemoScenario? Find(string key);
    Stream OpenStream(DemoScenarioJournal journal);
}
