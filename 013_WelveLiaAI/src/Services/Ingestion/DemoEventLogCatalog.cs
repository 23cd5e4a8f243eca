/*
 * Serves a fixed, in-memory list of demo event logs and opens each entry's CSV as an embedded
 * resource stream of this assembly. Callers list the entries or look one up by key, then pass it
 * to OpenStream. The entry's ResourceName must equal a manifest resource name, or opening throws.
 * The Cases and Events counts are hard-coded metadata and are not computed from the CSV.
 */
namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Метаданные демо-журнала: один раздел = одна предметная область (производство,
/// банк, ИТ, страхование, госсектор, ритейл). CSV читается через
/// <see cref="DemoEventLogCatalog.OpenStream"/> — потоком из встроенного ресурса.
/// </summary>
public sealed record DemoEventLog(
    string Key,
    string Domain,
    string Title,
    string Description,
    string FileName,
    string ResourceName,
    int Cases,
    int Events);

/// <summary>
/// The catalog keeps no per-instance state, so every instance returns the same shared static list.
/// </summary>
public sealed class DemoEventLogCatalog : IDemoEventLogCatalog
{
    /// <summary>
    /// Six entries with lowercase keys. Keys should stay unique because Find returns the first
    /// case-insensitive match, so a duplicate key would hide the later entry.
    /// </summary>
    private static readonly IReadOnlyList<DemoEventLog> Catalog =
    [
        new(
            "manufacturing",
            "Производство",
            "Производственный заказ",
            "Жизненный цикл производственного заказа: от планирования материалов до отгрузки. С петлёй доработки после контроля качества и узким местом на сборке.",
            "manufacturing-production-orders.csv",
            "WelveLia.AI.DemoEventLogs.manufacturing-production-orders.csv",
            38,
            324),
        new(
            "banking",
            "Банковское дело",
            "Обработка заявки на кредит",
            "Кредитный конвейер: приём заявки, скоринг, проверка документов, андеррайтинг и решение. С петлёй запроса документов и ранним отказом.",
            "banking-loan-applications.csv",
            "WelveLia.AI.DemoEventLogs.banking-loan-applications.csv",
            42,
            326),
        new(
            "itsm",
            "ИТ и телеком",
            "Обработка ИТ-инцидента",
            "Жизненный цикл инцидента service desk: регистрация, классификация, диагностика, решение. С ping-pong переназначений между группами, эскалацией на 2-ю линию и возвратами на доработку.",
            "itsm-incident-tickets.csv",
            "WelveLia.AI.DemoEventLogs.itsm-incident-tickets.csv",
            40,
            374),
        new(
            "insurance",
            "Страхование",
            "Урегулирование страхового убытка",
            "Цикл выплаты по убытку: регистрация, проверка полиса, экспертиза, расчёт и выплата возмещения. С петлями дозапроса документов, поздними выплатами и отказами.",
            "insurance-claims.csv",
            "WelveLia.AI.DemoEventLogs.insurance-claims.csv",
            40,
            401),
        new(
            "government",
            "Госсектор",
            "Оказание государственной услуги",
            "Сквозное оказание госуслуги: приём заявления, проверка, межведомственный запрос, согласование и выдача результата. С узким местом на ответе смежного ведомства и возвратами на доработку.",
            "government-public-service.csv",
            "WelveLia.AI.DemoEventLogs.government-public-service.csv",
            40,
            423),
        new(
            "retail",
            "Ритейл и e-commerce",
            "Обработка возврата товара",
            "Цикл возврата товара: оформление, приёмка, проверка состояния, решение и возврат средств. С петлёй доосмотра по фото, задержками возврата средств и отказами.",
            "retail-returns.csv",
            "WelveLia.AI.DemoEventLogs.retail-returns.csv",
            42,
            377)
    ];

    /// <summary>
    /// Returns the shared static list itself rather than a copy, in catalog order.
    /// </summary>
    public IReadOnlyList<DemoEventLog> List() => Catalog;

    /// <summary>
    /// Matching ignores case, so "Banking" finds the "banking" entry. An unknown key yields null,
    /// and so does a null key, because static string.Equals compares null without throwing.
    /// </summary>
    public DemoEventLog? Find(string key) =>
        Catalog.FirstOrDefault(demo => string.Equals(demo.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Looks the resource up in the assembly that declares this class. A null stream means the name
    /// was not embedded and becomes an InvalidOperationException naming the resource. The caller
    /// owns the returned stream and must dispose it.
    /// </summary>
    public Stream OpenStream(DemoEventLog demo) =>
        typeof(DemoEventLogCatalog).Assembly.GetManifestResourceStream(demo.ResourceName)
            ?? throw new InvalidOperationException("Демо-ресурс не найден: " + demo.ResourceName);
}
