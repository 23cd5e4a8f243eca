/*
 * Holds a fixed, in-memory registry of two demo scenarios, order-to-cash and mortgage origination,
 * and hands out the embedded CSV logs behind them. The static initializer builds the registry
 * once. BuildCatalog assembles each scenario from its journals, object types, a reference BPMN
 * graph and an org structure, then runs ValidateScenario on each. A malformed entry therefore
 * stops the type from initializing instead of surfacing later. Callers enumerate with List or look
 * up with Find, then pass a scenario's journal to OpenStream to read the resource. No member
 * changes the registry after it is built, and every instance shares the same scenario objects.
 */
using WelveLia.AI.Models.Ocel;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Каталог готовых демо-сценариев — эмбеддед-ресурсы WelveLia.AI/DemoEventLogs. Реестр
/// журнала/объектов — данные; конкретные сценарии живут ТОЛЬКО здесь. Каждый журнал несёт
/// собственный заголовок, часть объектов общая между журналами — реестр согласован.
/// </summary>
public sealed class DemoScenarioCatalog : IDemoScenarioCatalog
{
    /// <summary>
    /// Built when the type is first used. If any validation in BuildCatalog throws, the runtime
    /// wraps it in a TypeInitializationException, and every later use of the class fails the same
    /// way.
    /// </summary>
    private static readonly IReadOnlyList<DemoScenario> Catalog = BuildCatalog();
    /// <summary>
    /// Being a const, its value is compiled in and available to BuildCatalog even though Catalog is
    /// declared and initialized above it. A static readonly field here would still be null while
    /// that initializer runs, because static initializers run in textual order.
    /// </summary>
    private const string ResourcePrefix = "WelveLia.AI.DemoEventLogs.";

    /// <summary>
    /// Returns the shared list itself, in declaration order with order-to-cash first and mortgage
    /// second; no copy is made per call.
    /// </summary>
    public IReadOnlyList<DemoScenario> List() => Catalog;

    /// <summary>
    /// Matches the key ordinally while ignoring case, so "O2C-Order-Management" finds the first
    /// scenario. An unknown key gives null rather than an exception, and if two entries shared a
    /// key the earlier one in the list would win.
    /// </summary>
    public DemoScenario? Find(string key) =>
        Catalog.FirstOrDefault(scenario => string.Equals(scenario.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Looks up the resource in this class's own assembly by its full manifest name; for example,
    /// the ERP journal resolves to "WelveLia.AI.DemoEventLogs.o2c-erp-order-to-cash.csv".
    /// GetManifestResourceStream yields null for an unknown name, which is turned into an
    /// InvalidOperationException carrying that name. Each call opens a new stream that the caller
    /// must dispose.
    /// </summary>
    public Stream OpenStream(DemoScenarioJournal journal) =>
        typeof(DemoScenarioCatalog).Assembly.GetManifestResourceStream(journal.ResourceName)
        ?? throw new InvalidOperationException($"Демо-ресурс сценария не найден: {journal.ResourceName}");

    /// <summary>
    /// Builds both scenarios as literal records and validates them before returning. Resource names
    /// are the prefix plus the file name, so each CSV must be embedded under exactly that name or
    /// OpenStream will throw. Each scenario marks exactly one object type as the case identifier
    /// (Order, Заявка), which ValidateScenario enforces; the Events counts are stored as given and
    /// not checked here.
    /// </summary>
    private static IReadOnlyList<DemoScenario> BuildCatalog()
    {
        // Журнал o2c-erp-order-to-cash.csv: order-to-cash (счета, оплата, отгрузка, доставка) + ревью.
        // Журнал o2c-wms-fulfillment.csv: параллельный склад (комплектование тех же заказов).
        // Журнал o2c-crm-customer.csv: параллельная работа с клиентом (подтверждение заказа).
        var catalog = new List<DemoScenario>
        {
            new(
                Key: "o2c-order-management",
                Direction: "Управление заказами (O2C)",
                Title: "Управление заказами (Order-to-Cash)",
                Description: "Сквозной цикл «заказ → оплата → отгрузка → доставка» из трёх систем "
                    + "(ERP, WMS, CRM). Объекты Order/Item/Package/Customer/Product/Employee — "
                    + "демонстрация мульти-объектной OCPM-перспективы, конвергенции и "
                    + "дивергенции.",
                Journals: new[]
                {
                    new DemoScenarioJournal(
                        SourceSystemTag: "ERP",
                        FileName: "o2c-erp-order-to-cash.csv",
                        ResourceName: ResourcePrefix + "o2c-erp-order-to-cash.csv",
                        Events: 56),
                    new DemoScenarioJournal(
                        SourceSystemTag: "WMS",
                        FileName: "o2c-wms-fulfillment.csv",
                        ResourceName: ResourcePrefix + "o2c-wms-fulfillment.csv",
                        Events: 58),
                    new DemoScenarioJournal(
                        SourceSystemTag: "CRM",
                        FileName: "o2c-crm-customer.csv",
                        ResourceName: ResourcePrefix + "o2c-crm-customer.csv",
                        Events: 29),
                },
                ObjectTypes: new[]
                {
                    new DemoScenarioObjectType(
                        TypeName: "Order",
                        IdAttribute: "order_id",
                        Category: ObjectTypeCategory.Artifact,
                        IsCaseIdentifier: true,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Item",
                        IdAttribute: "item_id",
                        Category: ObjectTypeCategory.Artifact,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Package",
                        IdAttribute: "package_id",
                        Category: ObjectTypeCategory.Artifact,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Customer",
                        IdAttribute: "customer_id",
                        Category: ObjectTypeCategory.Participant,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Product",
                        IdAttribute: "product_id",
                        Category: ObjectTypeCategory.Artifact,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Employee",
                        IdAttribute: "employee_id",
                        Category: ObjectTypeCategory.Organizational,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                },
                IntentMap: BuildO2cIntentMap(),
                OrgStructure: BuildO2cOrgStructure()),
            new(
                Key: "mortgage-origination",
                Direction: "Кредитование (ипотека)",
                Title: "Ипотечный конвейер (Loan Origination)",
                Description: "Сквозная выдача ипотеки из пяти систем (CRM, скоринг/БКИ, "
                    + "андеррайтинг/АБС, залоговая служба, казначейство). Объекты "
                    + "Заявка/Заёмщик/Залог/Документ/Оценка/Решение/Транш/Сотрудник — OCPM-конвергенция и "
                    + "дивергенция, узкое место на андеррайтинге, петля дозапроса документов, "
                    + "нарушение разделения обязанностей (SoD), отклонения от регламента.",
                Journals: new[]
                {
                    new DemoScenarioJournal(
                        SourceSystemTag: "CRM",
                        FileName: "mortgage-crm-frontoffice.csv",
                        ResourceName: ResourcePrefix + "mortgage-crm-frontoffice.csv",
                        Events: 370),
                    new DemoScenarioJournal(
                        SourceSystemTag: "Scoring",
                        FileName: "mortgage-scoring-bki.csv",
                        ResourceName: ResourcePrefix + "mortgage-scoring-bki.csv",
                        Events: 140),
                    new DemoScenarioJournal(
                        SourceSystemTag: "Underwriting",
                        FileName: "mortgage-underwriting-abs.csv",
                        ResourceName: ResourcePrefix + "mortgage-underwriting-abs.csv",
                        Events: 425),
                    new DemoScenarioJournal(
                        SourceSystemTag: "Collateral",
                        FileName: "mortgage-collateral.csv",
                        ResourceName: ResourcePrefix + "mortgage-collateral.csv",
                        Events: 166),
                    new DemoScenarioJournal(
                        SourceSystemTag: "Treasury",
                        FileName: "mortgage-treasury.csv",
                        ResourceName: ResourcePrefix + "mortgage-treasury.csv",
                        Events: 173),
                },
                ObjectTypes: new[]
                {
                    new DemoScenarioObjectType(
                        TypeName: "Заявка",
                        IdAttribute: "application_id",
                        Category: ObjectTypeCategory.Artifact,
                        IsCaseIdentifier: true,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Заёмщик",
                        IdAttribute: "borrower_id",
                        Category: ObjectTypeCategory.Participant,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Залог",
                        IdAttribute: "collateral_id",
                        Category: ObjectTypeCategory.Artifact,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Документ",
                        IdAttribute: "document_id",
                        Category: ObjectTypeCategory.Artifact,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Оценка",
                        IdAttribute: "appraisal_id",
                        Category: ObjectTypeCategory.Artifact,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Решение",
                        IdAttribute: "decision_id",
                        Category: ObjectTypeCategory.Artifact,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Транш",
                        IdAttribute: "disbursement_id",
                        Category: ObjectTypeCategory.Artifact,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                    new DemoScenarioObjectType(
                        TypeName: "Сотрудник",
                        IdAttribute: "employee_id",
                        Category: ObjectTypeCategory.Organizational,
                        IsCaseIdentifier: false,
                        IsInScope: true),
                },
                IntentMap: BuildMortgageIntentMap(),
                OrgStructure: BuildMortgageOrgStructure()),
        };

        // Validation runs over the whole list before it is published through Catalog, so no caller
        // can observe a scenario that fails these checks. The first failing scenario aborts the
        // loop.
        foreach (var scenario in catalog)
        {
            ValidateScenario(scenario);
        }

        return catalog;
    }

    // Эталон: нормативный O2C-процесс — развилка кредита и все обязательные шаги. Отклоняющиеся
    // кейсы (ожидание/доработка/отказ) — конформанс относительно него. Метки — те же, что и в
    // журналах CSV, чтобы @mode-конформанса сматчил активности на графе процесса.
    private static DemoIntentMap BuildO2cIntentMap()
    {
        // Sixteen nodes: one start, one end, two exclusive gateways and twelve tasks. Node ids
        // serve only to wire the flows, while the task labels are what must equal activity names
        // in the CSV logs. Start, end and gateway nodes carry empty labels, which
        // ValidateIntentMap allows because it checks labels on Task nodes alone.
        var nodes = new List<BpmnGraphNode>
        {
            new("start", BpmnNodeType.StartEvent, ""),
            new("create", BpmnNodeType.Task, "Создать заказ"),
            new("credit", BpmnNodeType.Task, "Проверить кредит"),
            new("gw_credit", BpmnNodeType.ExclusiveGateway, ""),
            new("confirm", BpmnNodeType.Task, "Подтвердить заказ"),
            new("crm_confirm", BpmnNodeType.Task, "Отправить подтверждение заказа"),
            new("invoice", BpmnNodeType.Task, "Сформировать счёт"),
            new("pay", BpmnNodeType.Task, "Получить оплату"),
            new("pick", BpmnNodeType.Task, "Скомплектовать позицию"),
            new("pack", BpmnNodeType.Task, "Упаковать позицию"),
            new("ship", BpmnNodeType.Task, "Отгрузить упаковку"),
            new("deliver", BpmnNodeType.Task, "Доставить упаковку"),
            new("review", BpmnNodeType.Task, "Запросить отзыв"),
            new("reject", BpmnNodeType.Task, "Отклонить заказ"),
            new("gw_merge", BpmnNodeType.ExclusiveGateway, ""),
            new("end", BpmnNodeType.EndEvent, ""),
        };

        // The flows form one chain with a single XOR split after the credit check. Traced, the
        // accepted path visits eleven tasks: create, credit, confirm, crm_confirm, invoice, pay,
        // pick, pack, ship, deliver and review. The rejection path visits three: create, credit
        // and reject. Both paths rejoin at gw_merge before end, so the graph keeps a single end
        // event.
        var flows = new List<BpmnGraphFlow>
        {
            new("start", "create"),
            new("create", "credit"),
            new("credit", "gw_credit"),
            new("gw_credit", "confirm"),
            new("gw_credit", "reject"),
            new("confirm", "crm_confirm"),
            new("crm_confirm", "invoice"),
            new("invoice", "pay"),
            new("pay", "pick"),
            new("pick", "pack"),
            new("pack", "ship"),
            new("ship", "deliver"),
            new("deliver", "review"),
            new("review", "gw_merge"),
            new("reject", "gw_merge"),
            new("gw_merge", "end"),
        };

        return new DemoIntentMap(
            Title: "Эталон O2C (Order-to-Cash)",
            Graph: new BpmnGraph(nodes, flows));
    }

    // Эталон ипотеки: нормативный конвейер — этапы в нужном порядке (скоринг до проверки кредитной
    // истории, проверка документов до оценки залога, серия согласований внутри андеррайтинга,
    // развилка решения) и все обязательные шаги. Отклонения — конформанс относительно него.
    // Метки — ровно те же, что в журналах CSV, чтобы @mode-конформанса сматчил их на графе.
    private static DemoIntentMap BuildMortgageIntentMap()
    {
        // Twenty-five nodes: twenty-one tasks, one start, one end and two exclusive gateways. The
        // twelve tasks from intake through decision are strictly sequential, so a log that swaps,
        // for instance, scoring and the credit-history check deviates from this reference.
        var nodes = new List<BpmnGraphNode>
        {
            new("start", BpmnNodeType.StartEvent, ""),
            new("intake", BpmnNodeType.Task, "Принять заявку"),
            new("register_borrower", BpmnNodeType.Task, "Зарегистрировать заёмщика"),
            new("request_docs", BpmnNodeType.Task, "Запросить документы"),
            new("scoring", BpmnNodeType.Task, "Скоринг заявки"),
            new("credit_history", BpmnNodeType.Task, "Проверить кредитную историю"),
            new("check_docs", BpmnNodeType.Task, "Проверить документы"),
            new("order_appraisal", BpmnNodeType.Task, "Заказать оценку залога"),
            new("assign_appraiser", BpmnNodeType.Task, "Назначить оценщика"),
            new("inspect", BpmnNodeType.Task, "Осмотреть объект"),
            new("appraise", BpmnNodeType.Task, "Оценить залог"),
            new("underwrite", BpmnNodeType.Task, "Провести андеррайтинг"),
            new("decision", BpmnNodeType.Task, "Принять кредитное решение"),
            new("gw_decision", BpmnNodeType.ExclusiveGateway, ""),
            new("approve_limit", BpmnNodeType.Task, "Одобрить лимит"),
            new("insurance", BpmnNodeType.Task, "Оформить страхование"),
            new("contract", BpmnNodeType.Task, "Подготовить договор"),
            new("agree_terms", BpmnNodeType.Task, "Согласовать условия"),
            new("register_deal", BpmnNodeType.Task, "Зарегистрировать сделку"),
            new("disburse", BpmnNodeType.Task, "Выдать транш"),
            new("confirm_disburse", BpmnNodeType.Task, "Подтвердить выдачу"),
            new("reject", BpmnNodeType.Task, "Отказать в кредите"),
            new("gw_merge", BpmnNodeType.ExclusiveGateway, ""),
            new("notify", BpmnNodeType.Task, "Уведомить о решении"),
            new("end", BpmnNodeType.EndEvent, ""),
        };

        // Twenty-five flows. After gw_decision, the approval branch runs seven tasks
        // (approve_limit to confirm_disburse) and the refusal branch one (reject); both rejoin at
        // gw_merge, so notify lies on every path. Traced, an approved application passes 12 + 7 +
        // 1 = 20 tasks and a refused one 12 + 1 + 1 = 14.
        var flows = new List<BpmnGraphFlow>
        {
            new("start", "intake"),
            new("intake", "register_borrower"),
            new("register_borrower", "request_docs"),
            new("request_docs", "scoring"),
            new("scoring", "credit_history"),
            new("credit_history", "check_docs"),
            new("check_docs", "order_appraisal"),
            new("order_appraisal", "assign_appraiser"),
            new("assign_appraiser", "inspect"),
            new("inspect", "appraise"),
            new("appraise", "underwrite"),
            new("underwrite", "decision"),
            new("decision", "gw_decision"),
            new("gw_decision", "approve_limit"),
            new("gw_decision", "reject"),
            new("approve_limit", "insurance"),
            new("insurance", "contract"),
            new("contract", "agree_terms"),
            new("agree_terms", "register_deal"),
            new("register_deal", "disburse"),
            new("disburse", "confirm_disburse"),
            new("confirm_disburse", "gw_merge"),
            new("reject", "gw_merge"),
            new("gw_merge", "notify"),
            new("notify", "end"),
        };

        return new DemoIntentMap(
            Title: "Эталон ипотечного конвейера",
            Graph: new BpmnGraph(nodes, flows));
    }

    // ОШС O2C — одна операционная модель на все три журнала: продажи, кредитный контроль,
    // склад, клиентский сервис.
    private static DemoOrgStructure BuildO2cOrgStructure()
    {
        // Units form a two-level tree: a null parent marks a root (OU-1, OU-4, OU-6), and every
        // other unit names a parent that ValidateOrgStructure requires to exist in this same list.
        // Ids are scoped to one scenario, which is why the mortgage structure can reuse OU-1 and
        // the rest with other meanings.
        var orgUnits = new System.Collections.Generic.List<DemoOrgUnit>
        {
            new("OU-1", "Коммерческий блок", null),
            new("OU-2", "Отдел продаж", "OU-1"),
            new("OU-3", "Кредитный контроль", "OU-1"),
            new("OU-4", "Логистика", null),
            new("OU-5", "Склад", "OU-4"),
            new("OU-6", "Клиентский сервис", null),
        };

        // Positions are plain id/name pairs and are tied to a unit only through the assignments
        // below.
        var positions = new System.Collections.Generic.List<DemoPosition>
        {
            new("POS-1", "Менеджер по продажам"),
            new("POS-2", "Кредитный аналитик"),
            new("POS-3", "Кладовщик"),
            new("POS-4", "Специалист поддержки"),
        };

        // Employee ids must be unique within this list; ValidateOrgStructure compares the set size
        // to the list size to detect repeats.
        var employees = new System.Collections.Generic.List<DemoEmployee>
        {
            new("E-01", "Орлов А.И."),
            new("E-02", "Соколова М.В."),
            new("E-03", "Кузнецов Д.С."),
            new("E-04", "Морозова Е.П."),
            new("E-05", "Лебедев И.Н."),
            new("E-06", "Волкова О.А."),
        };

        // Each triple ties one employee to one position inside one unit, and all three ids must
        // exist in the lists above. The root units OU-1 and OU-4 receive no one directly and
        // appear only as parents. With six employees and six assignments, each employee holds
        // exactly one post here.
        var assignments = new System.Collections.Generic.List<DemoAssignment>
        {
            new("OU-2", "POS-1", "E-01"),
            new("OU-2", "POS-1", "E-02"),
            new("OU-3", "POS-2", "E-03"),
            new("OU-5", "POS-3", "E-04"),
            new("OU-5", "POS-3", "E-05"),
            new("OU-6", "POS-4", "E-06"),
        };

        return new DemoOrgStructure(orgUnits, positions, employees, assignments);
    }

    // ОШС ипотеки — фронт-офис, риск-блок (андеррайтинг, залоговая служба) и казначейство.
    private static DemoOrgStructure BuildMortgageOrgStructure()
    {
        // Three roots (OU-1, OU-4, OU-7). OU-7 has no children and receives staff directly, unlike
        // the other two roots.
        var orgUnits = new System.Collections.Generic.List<DemoOrgUnit>
        {
            new("OU-1", "Фронт-офис", null),
            new("OU-2", "Кредитный отдел", "OU-1"),
            new("OU-3", "Клиентский сервис", "OU-1"),
            new("OU-4", "Риск-блок", null),
            new("OU-5", "Андеррайтинг", "OU-4"),
            new("OU-6", "Залоговая служба", "OU-4"),
            new("OU-7", "Казначейство", null),
        };

        var positions = new System.Collections.Generic.List<DemoPosition>
        {
            new("POS-1", "Кредитный менеджер"),
            new("POS-2", "Специалист поддержки"),
            new("POS-3", "Андеррайтер"),
            new("POS-4", "Оценщик залога"),
            new("POS-5", "Казначей"),
        };

        // Twelve employees. The ids E-01 to E-05 repeat those of the order-to-cash structure,
        // which is allowed because uniqueness is checked only within this list.
        var employees = new System.Collections.Generic.List<DemoEmployee>
        {
            new("E-01", "Орлов А.И."),
            new("E-02", "Соколова М.В."),
            new("E-03", "Кузнецов Д.С."),
            new("E-04", "Морозова Е.П."),
            new("E-05", "Лебедев И.Н."),
            new("E-11", "Волков О.А."),
            new("E-12", "Зайцева Н.К."),
            new("E-13", "Павлов Р.Г."),
            new("E-21", "Никитин С.В."),
            new("E-22", "Фролова А.Д."),
            new("E-31", "Тарасов В.М."),
            new("E-32", "Белова Ю.С."),
        };

        // Twelve assignments, one per employee: three credit managers and two support staff in the
        // front office, three underwriters, two collateral appraisers and two treasurers. Each
        // position is used in only one unit here; POS-3, for example, appears only with OU-5.
        var assignments = new System.Collections.Generic.List<DemoAssignment>
        {
            new("OU-2", "POS-1", "E-01"),
            new("OU-2", "POS-1", "E-02"),
            new("OU-2", "POS-1", "E-03"),
            new("OU-3", "POS-2", "E-04"),
            new("OU-3", "POS-2", "E-05"),
            new("OU-5", "POS-3", "E-11"),
            new("OU-5", "POS-3", "E-12"),
            new("OU-5", "POS-3", "E-13"),
            new("OU-6", "POS-4", "E-21"),
            new("OU-6", "POS-4", "E-22"),
            new("OU-7", "POS-5", "E-31"),
            new("OU-7", "POS-5", "E-32"),
        };

        return new DemoOrgStructure(orgUnits, positions, employees, assignments);
    }

    /// <summary>
    /// Checks run in a fixed order: journals, case identifier, then the optional reference graph
    /// and org structure. Each check throws InvalidOperationException naming the scenario key, so
    /// only the first problem found is reported.
    /// </summary>
    private static void ValidateScenario(DemoScenario scenario)
    {
        if (scenario.Journals.Count == 0)
        {
            throw new InvalidOperationException($"Демо-сценарий '{scenario.Key}': нет журналов.");
        }

        // Counts the flag across all object types. Marking both Order and Item as case identifiers
        // gives 2 and fails, and so does marking none, which gives 0; the message includes the
        // count found.
        var caseIdTypes = scenario.ObjectTypes.Count(type => type.IsCaseIdentifier);
        if (caseIdTypes != 1)
        {
            throw new InvalidOperationException(
                $"Демо-сценарий '{scenario.Key}': ожидается ровно один тип с IsCaseIdentifier=true, найдено {caseIdTypes}.");
        }

        // Эталон сценария (если есть) не может быть сломан при перенастройке реестров:
        // ровно один start, хотя бы один end, и у каждой задачи непустая метка — иначе
        // @mode-конформанс молча сматчит ноль активностей и не сработает.
        if (scenario.IntentMap is { } intentMap)
        {
            ValidateIntentMap(scenario.Key, intentMap);
        }

        // ОШС согласована внутренне: уникальные id сущностей, родители и назначения ссылаются на
        // существующие сущности.
        if (scenario.OrgStructure is { } org)
        {
            ValidateOrgStructure(scenario.Key, org);
        }
    }

    /// <summary>
    /// Works in two passes, uniqueness first and then references checked against the id sets built
    /// here. Lookups therefore never depend on list order, and a parent may appear after its
    /// children in the list.
    /// </summary>
    private static void ValidateOrgStructure(string scenarioKey, DemoOrgStructure org)
    {
        var unitIds = org.OrgUnits.Select(unit => unit.Id).ToHashSet();
        var positionIds = org.Positions.Select(position => position.Id).ToHashSet();
        var employeeIds = org.Employees.Select(employee => employee.Id).ToHashSet();

        // A HashSet drops repeats, so a set smaller than its list means duplicates. For example,
        // units OU-1, OU-2, OU-1 give a set of two against a list of three and fail. One combined
        // message covers all three kinds of id.
        if (unitIds.Count != org.OrgUnits.Count
            || positionIds.Count != org.Positions.Count
            || employeeIds.Count != org.Employees.Count)
        {
            throw new InvalidOperationException(
                $"Демо-сценарий '{scenarioKey}': дублирующиеся id в ОШС.");
        }

        foreach (var unit in org.OrgUnits)
        {
            // A null parent marks a root and is accepted; a non-null parent must be one of this
            // scenario's unit ids.
            if (unit.ParentId is not null && !unitIds.Contains(unit.ParentId))
            {
                throw new InvalidOperationException(
                    $"Демо-сценарий '{scenarioKey}': оргединица '{unit.Id}' ссылается на несуществующего родителя '{unit.ParentId}'.");
            }
        }

        foreach (var assignment in org.Assignments)
        {
            // All three ids of an assignment must resolve. The message prints the whole triple
            // rather than naming which part failed.
            if (!unitIds.Contains(assignment.OrgUnitId)
                || !positionIds.Contains(assignment.PositionId)
                || !employeeIds.Contains(assignment.EmployeeId))
            {
                throw new InvalidOperationException(
                    $"Демо-сценарий '{scenarioKey}': назначение ссылается на несуществующие сущности ОШС "
                    + $"({assignment.OrgUnitId}/{assignment.PositionId}/{assignment.EmployeeId}).");
            }
        }
    }

    /// <summary>
    /// Inspects node types and task labels of the reference graph.
    /// </summary>
    private static void ValidateIntentMap(string scenarioKey, DemoIntentMap intentMap)
    {
        var nodes = intentMap.Graph.Nodes;
        // Gateways and tasks count toward neither total; only StartEvent and EndEvent nodes are
        // tallied.
        var startCount = nodes.Count(node => node.Type == BpmnNodeType.StartEvent);
        var endCount = nodes.Count(node => node.Type == BpmnNodeType.EndEvent);

        // Exactly one start is required; zero or two both fail, with the count in the message.
        if (startCount != 1)
        {
            throw new InvalidOperationException(
                $"Демо-сценарий '{scenarioKey}': эталон должен иметь ровно одно start-событие, найдено {startCount}.");
        }

        // Any number of end events from one upward is accepted; both graphs built above have one.
        if (endCount < 1)
        {
            throw new InvalidOperationException(
                $"Демо-сценарий '{scenarioKey}': эталон должен иметь хотя бы одно end-событие.");
        }

        // IsNullOrWhiteSpace rejects null, empty and spaces-only labels, but only on Task nodes,
        // so start, end and gateway nodes with empty labels pass.
        if (nodes.Any(node => node.Type == BpmnNodeType.Task && string.IsNullOrWhiteSpace(node.Label)))
        {
            throw new InvalidOperationException(
                $"Демо-сценарий '{scenarioKey}': у задачи эталона пустая метка (конформанс не сматчит активность).");
        }
    }
}
