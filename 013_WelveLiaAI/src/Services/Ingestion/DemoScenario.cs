namespace WelveLia.AI.Services.Ingestion;

// Self-contained demo-сценарий: набор журналов и метаданных одного
// направления — схема объектов, а при наличии карта намерений и
// оргструктура.
public sealed record DemoScenario(
    string Key,
    string Direction,
    string Title,
    string Description,
    IReadOnlyList<DemoScenarioJournal> Journals,
    IReadOnlyList<DemoScenarioObjectType> ObjectTypes,
    DemoIntentMap? IntentMap = null,
    DemoOrgStructure? OrgStructure = null);
