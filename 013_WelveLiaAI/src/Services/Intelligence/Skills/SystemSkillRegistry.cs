/*
 * Holds a fixed catalogue of thirteen assistant skills for a process-mining platform and answers
 * two queries over it: which skills apply to a given context, and which skill has a given
 * identifier. Each entry pairs display data (name, icon, description, trigger phrases, category)
 * with the tool names it relies on and a predicate over SkillContext flags. Each entry also
 * carries a prompt text that tells the model which tools to call, in what order, and which calls
 * need the user's explicit confirmation. Both query methods read the same static list and never
 * modify it, so the results depend only on the list order and the context passed in.
 */
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Services;
using WelveLia.Application;

namespace WelveLia.AI.Services.Intelligence.Skills;

/// <summary>
/// Системные скиллы для платформы process mining.
/// </summary>
public sealed class SystemSkillRegistry : ISkillRegistry
{
    /// <summary>
    /// Static read-only catalogue, built once for the type and shared by every instance. Entry
    /// order matters in two ways: GetAvailableSkillsAsync returns skills in this order, and
    /// GetByIdAsync returns the first entry whose Id matches. Each IsAvailableFunc reads only
    /// SkillContext flags. configure-project needs HasConfiguredLevels false, while
    /// configure-properties, connect-data, explain-map, create-map-from-text and
    /// analyze-business-area need it true, so no context satisfies both sides. The prompt strings
    /// are raw string literals, so the column of each closing triple quote decides how much leading
    /// whitespace is stripped from every line.
    /// </summary>
    private static readonly IReadOnlyList<IntelligenceSkill> AllSkills =
    [
        new()
        {
            // Ids are the lookup keys for GetByIdAsync, which compares them with ordinal,
            // case-sensitive string equality, so "Configure-Project" would not find this entry.
            // All thirteen Ids shown are distinct. A new entry that reused an Id would never be
            // returned by that lookup, because the earlier entry matches first. Skill prompts also
            // name other skills by these Ids, such as connect-data or federate-event-logs, so
            // renaming an Id leaves those prompt references pointing at nothing. Some
            // RequiredTools entries carry a tool-class prefix such as "BusinessProcessTool." and
            // others are bare names, and each string is kept exactly as written.
            Id = "configure-project",
            Name = "Настроить проект",
            Icon = "CompassOutlined",
            Description = "Настройка уровней и нотаций проекта под методологию",
            Triggers = ["настрой проект", "выбери методологию", "создай уровни", "какие нотации использовать"],
            Category = SkillCategory.Setup,
            RequiredTools = ["ConfigureLevels", "SetNotation", "GetProjectConfig"],
            IsAvailableFunc = ctx => !ctx.HasConfiguredLevels,
            Instruction = """
                Цель: помочь пользователю настроить проект — уровни декомпозиции и нотации.

                Шаги:
                1. СРАЗУ вызови GetProjectConfig чтобы узнать текущее состояние и доступные нотации
                2. Спроси, какие процессы описывает пользователь (бизнес, операционные, IT-архитектура)
                3. Спроси желаемую глубину декомпозиции (2-4 уровня)
                4. Предложи подходящую методологию:
                   - VAD + BPMN (бизнес: VAD на верхних уровнях, BPMN на нижних)
                   - Archimate + BPMN (IT-архитектура + процессы)
                   - BPMN на всех уровнях (детальное моделирование)
                   - EPC + BPMN (для SAP-ориентированных организаций)
                5. После подтверждения вызови ConfigureLevels для создания каждого уровня
                6. Вызови SetNotation для установки нотации на каждом уровне
                7. Подтверди пользователю что проект настроен
                """
        },
        new()
        {
            Id = "configure-properties",
            Name = "Настроить свойства элементов",
            Icon = "TagsOutlined",
            Description = "Создание шаблонов свойств и массовая привязка их к элементам нотаций на уровнях",
            Triggers = ["создай свойство", "создай шаблон свойства", "добавь свойства элементам", "настрой свойства", "привяжи свойства", "массово добавь свойства"],
            Category = SkillCategory.Setup,
            RequiredTools = ["GetPropertyConfig", "ListNotationElements", "CreatePropertyTemplate", "BindPropertyTemplates"],
            IsAvailableFunc = ctx => ctx.HasConfiguredLevels,
            Instruction = """
                Цель: помочь пользователю настроить свойства элементов — создать шаблоны
                свойств и массово привязать их к элементам нотаций на нужных уровнях.

                Шаги:
                1. СРАЗУ вызови GetPropertyConfig чтобы узнать существующие шаблоны и доступные типы свойств
                2. Уточни у пользователя, какие свойства он хочет добавить и к каким элементам
                3. Если нужного шаблона свойства ещё нет — создай его через CreatePropertyTemplate
                   (передай отображаемое название и тип из списка GetPropertyConfig)
                4. Вызови ListNotationElements чтобы увидеть элементы нотации и уровни, на которых они активны
                5. Вызови BindPropertyTemplates для привязки шаблонов:
                   - applyToAllElements=true — навесить свойства на ВСЕ элементы нотации на уровне
                   - applyToAllElements=false + elementNames — навесить точечно на конкретные элементы
                6. Подтверди пользователю, какие свойства и к каким элементам привязаны
                """
        },
        new()
        {
            Id = "connect-data",
            Name = "Подключить данные",
            Icon = "LinkOutlined",
            Description = "Подключение источника данных (EVVIVIO Оператор или CSV/XLSX в чат)",
            Triggers = ["подключи данные", "загрузи лог", "подключи jira", "подключи оператор", "загрузи csv", "загрузи файл", "upload event log", "ingest csv"],
            Category = SkillCategory.Analysis,
            RequiredTools = [
                "ListOperatorConnections", "ListDataSources", "StartDiscovery",
                "EventLogAttachmentTool.PreviewEventLogColumns",
                "EventLogAttachmentTool.IngestEventLogFromAttachment",
                "BusinessProcessTool.ListBusinessProcesses",
                "BusinessProcessTool.CreateBusinessProcess"
            ],
            IsAvailableFunc = ctx => ctx.HasConfiguredLevels,
            Instruction = """
                Цель: подключить источник данных для process mining. Два пути —
                подключение EVVIVIO Оператора (continuous push) либо ручная загрузка CSV/XLSX
                в чат (быстрый ad-hoc анализ, multi-source federation).

                Принципы выполнения (read/write boundary):
                - READ-операции (ListOperatorConnections, ListDataSources, PreviewEventLogColumns)
                  auto-run без подтверждения.
                - WRITE-операции (IngestEventLogFromAttachment, StartDiscovery, CreateBusinessProcess)
                  требуют явного «да»/«применить»/«yes»/«apply».

                Шаги:

                1. Определи путь:
                   - Если у пользователя в сообщении прикреплены attachments (chat-upload) —
                     выбирай Branch A (CSV/XLSX ingestion).
                   - Иначе спроси: «Подключим EVVIVIO Оператор (рекомендуется для continuous)
                     или загрузим CSV/XLSX прямо в чат?»

                BRANCH A — chat-upload (CSV/XLSX):
                  A1. Для КАЖДОГО attachmentId из контекста вызови
                      EventLogAttachmentTool.PreviewEventLogColumns(attachmentId).
                      Получишь sniff: columns, sample rows и — если стандартные имена
                      совпали — предложенный mapping case-id/activity/timestamp.
                      Если Preview сообщил, что auto-detect НЕ нашёл обязательные колонки —
                      определи соответствие сам по списку колонок и sample rows
                      (какая колонка = case-id, какая = activity, какая = timestamp).
                  A2. Покажи пользователю summary и предложенный/определённый мэппинг столбцов,
                      дай подтвердить или поправить.
                      Спроси sourceSystemTag (например «SAP», «Salesforce») — это критично
                      для federation если файлов несколько.
                  A3. Найди/создай BusinessProcess через BusinessProcessTool.ListBusinessProcesses /
                      CreateBusinessProcess. Если активный BP уже есть в контексте — используй его.
                  A4. После подтверждения пользователя — вызови
                      EventLogAttachmentTool.IngestEventLogFromAttachment(attachmentId,
                      businessProcessId, sourceSystemTag, processName, mappingJson).
                      mappingJson — опционально: передавай его ТОЛЬКО если стандартный auto-detect
                      неверен или не сработал; формат — JSON-объект
                      {"caseIdColumn":"...","activityColumn":"...","timestampColumn":"...",
                      "endTimestampColumn":null,"resourceColumn":"..."} с именами колонок из Preview.
                      Если auto-detect верен — опусти mappingJson (null). Получишь ingestionJobId.
                  A5. Если файлов было несколько и теги разные — упомяни что доступен
                      federate-event-logs skill для cross-system entity resolution.
                  A6. Предложи запустить analyze-process skill (он сам поднимет discovery
                      pipeline по полученным OCEL event-ам).

                BRANCH B — EVVIVIO Оператор (push pipeline):
                  B1. ListOperatorConnections — auto-run.
                  B2. Если нет healthy подключений — запроси URL и PAT.
                  B3. ListDataSources(connectionId) — auto-run.
                  B4. Сообщи пользователю что данные будут собраны Operator-ом push-pipeline-ом,
                      далее можно запустить analyze-process.

                ВАЖНО:
                - НЕ упоминай конкретные продукты (Jira/SAP/GitLab) если пользователь сам их
                  не назвал — используй generic-терминологию.
                - sourceSystemTag для chat-upload должен быть короткой меткой системы
                  (≤ 32 символа), без расширения файла.
                """
        },
        new()
        {
            Id = "analyze-process",
            Name = "Загрузить данные и запустить Discovery",
            Icon = "BarChartOutlined",
            Description = "Извлечение новых событий из EVVIVIO Оператора и запуск Discovery. Для вопросов по существующим результатам используй инструменты чтения.",
            Triggers = ["загрузи события из источника", "выгрузи журнал из Оператора", "запусти Discovery для новых данных"],
            Category = SkillCategory.Analysis,
            RequiredTools = ["BusinessProcessTool.ListBusinessProcesses", "BusinessProcessTool.CreateBusinessProcess", "ListOperatorConnections", "ListDataSources", "StartDiscovery", "QueryDfg", "QueryVariants"],
            AutoInvokeAfterRouting = "BusinessProcessTool.ListBusinessProcesses",
            IsAvailableFunc = ctx => ctx.HasConfiguredLevels && !ctx.HasActiveDiscovery,
            Instruction = """
                Цель: запустить Discovery pipeline и показать результаты, начиная с поиска
                или создания бизнес-процесса.

                ВАЖНО — различай бизнес-процесс и ИСТОЧНИК ДАННЫХ. Название системы/компании/
                выгрузки, упомянутое рядом со словами «журнал событий», «майнинг», «из …», «по …»
                (например «майнинг по журналу событий Norrenix» → источник = «Norrenix») — это
                ИСТОЧНИК ДАННЫХ для шага 4 (ListDataSources / EVVIVIO Оператор), а НЕ имя бизнес-
                процесса. Не подставляй его как nameFilter в ListBusinessProcesses и не предлагай
                ручную загрузку CSV/XLSX первым вариантом — для источника из Оператора иди по
                шагам 3–5 (подключение Оператора → источник → StartDiscovery).

                Принципы выполнения (read/write boundary):
                - READ-операции (ListBusinessProcesses, ListOperatorConnections, ListDataSources,
                  QueryDfg, QueryVariants) — auto-run без подтверждения.
                - WRITE-операции (CreateBusinessProcess, StartDiscovery) — требуют явного
                  «да»/«применить»/«yes»/«apply».

                Шаги:
                1. Найти или создать BusinessProcess.
                   - Вызови BusinessProcessTool.ListBusinessProcesses БЕЗ фильтра (auto-run после
                     router-а) — получи полный список процессов.
                   - Сопоставляй с существующим BP ТОЛЬКО если пользователь явно назвал именно
                     процесс. Имя источника данных (см. note выше) под BP не подставляй и по нему
                     ListBusinessProcesses не фильтруй.
                   - Если подходящего BP нет — предложи создать новый с осмысленным именем (по сути
                     процесса либо по источнику, например «Аналитика процессов — Norrenix»); НЕ
                     дефолти на ручную загрузку файла, источник придёт из Оператора (шаги 3–4).
                   - Если несколько BP подходят — попроси пользователя уточнить какой использовать.

                2. Подтверждение для CreateBusinessProcess (если нужно создать новый).
                   - Покажи предложение: «Создать BP с именем "..."?» — жди явного подтверждения.
                   - После подтверждения — CreateBusinessProcess(name, description).

                3. Подключение Оператора.
                   - ListOperatorConnections — auto-run.
                   - Если нет подключений — попроси настроить через connect-data skill.
                   - Если несколько — выбери основное (либо предложи пользователю).

                4. Источник данных.
                   - ListDataSources(connectionId) — auto-run.
                   - Если в запросе пользователя упомянута конкретная система — попробуй найти
                     подходящий dataSource по имени.
                   - Если несколько подходят — спроси пользователя.
                   - Multi-source federation (P8): если пользователь хочет анализировать
                     несколько систем одновременно (например SAP + Salesforce), это поддерживается:
                     · последовательно ingest-им каждый источник (connect-data skill либо
                       Operator push с разными dataSourceId);
                     · после второго источника становится доступен federate-event-logs skill —
                       он матчит объекты Customer/Order/… между системами через embedding-based
                       resolution и пишет canonical_match relations;
                     · затем analyze-process / ocpm-analysis работают с union-ом источников
                       (perspectives внутри tools принимают sourceSystem-фильтр).

                5. StartDiscovery (WRITE — требует подтверждения).
                   - **Период обязателен**: разбери фразу пользователя и преврати её в
                     явные ISO-даты dateFrom/dateTo. Примеры:
                       · «за последний месяц» → dateFrom = today − 30 дней, dateTo = today
                       · «за последнюю неделю» → dateFrom = today − 7 дней, dateTo = today
                       · «за май» → dateFrom = первый день мая, dateTo = последний день мая
                     Не передавай dateFrom/dateTo как null — Оператор должен видеть диапазон
                     явно, чтобы выгружать только нужное окно событий.
                   - Покажи предложение: «Запустить Discovery: BP=..., source=...,
                     период=YYYY-MM-DD..YYYY-MM-DD, описание=...?» — жди подтверждения.
                   - StartDiscovery(connectionId, businessProcessId, processName, description,
                     dataSourceId, dateFrom, dateTo).

                6. Дождаться завершения и показать результаты.
                   - После успешного StartDiscovery получи contextId из результата.
                   - Вызови QueryDfg(contextId) — auto-run.
                   - Вызови ShowGraph(contextId) — auto-run, чтобы пользователь увидел граф процесса.
                   - Дай summary: число cases, variants, activities, явный bottleneck.

                ВАЖНО: Никаких упоминаний конкретных продуктов в твоих ответах (Jira/Atlassian/
                GitLab/ServiceNow и т.п.) если пользователь сам их не упомянул — используй
                generic-терминологию «источник данных», «event log», «business process».
                """
        },
        new()
        {
            Id = "investigate-finding",
            Name = "Расследовать находку",
            Icon = "SearchOutlined",
            Description = "Drill-down в конкретную проблему — bottleneck, anomaly, drift",
            Triggers = ["почему", "разбери", "расследуй", "объясни проблему"],
            Category = SkillCategory.Analysis,
            RequiredTools = ["QueryDfg", "QueryVariants"],
            IsAvailableFunc = ctx => ctx.HasAnalysisResults,
            Instruction = """
                Цель: детальный разбор конкретной проблемы в процессе.

                Шаги:
                1. Определи что именно пользователь хочет исследовать
                2. Используй QueryDfg и QueryVariants для получения данных
                3. Разбей по перспективам: ресурсы, время, варианты
                4. Дай конкретные цифры, не абстрактные выводы
                5. Предложи рекомендации и действия
                """
        },
        new()
        {
            Id = "create-rule",
            Name = "Создать правило мониторинга",
            Icon = "SafetyOutlined",
            Description = "Создание Standing Directive — SLA, алерты",
            Triggers = ["создай правило", "создай sla", "мониторь", "настрой алерт"],
            Category = SkillCategory.Monitoring,
            RequiredTools = ["CreateDirective", "ListDirectives"],
            IsAvailableFunc = ctx => ctx.HasAnalysisResults,
            Instruction = """
                Цель: создать Standing Directive для автоматического мониторинга.

                Шаги:
                1. Узнай что пользователь хочет мониторить
                2. Сформулируй условие на естественном языке
                3. Вызови CreateDirective с описанием
                4. Покажи созданное правило (условие, действие, метрика)
                5. Предложи настроить уведомления
                """
        },
        new()
        {
            Id = "compare-periods",
            Name = "Сравнить периоды",
            Icon = "DiffOutlined",
            Description = "Эффект изменений между периодами: метрики «до/после», drift графа, тренды",
            Triggers = ["сравни периоды", "что изменилось", "drift", "тренд", "стало лучше", "стало хуже",
                        "до и после", "эффект изменения", "больше ли стало", "меньше ли стало", "возвратов стало"],
            Category = SkillCategory.Analysis,
            RequiredTools = ["CompareMetricAcrossPeriods", "CompareProcessGraphs", "QueryDfg", "QueryVariants"],
            IsAvailableFunc = ctx => ctx.HasAnalysisResults,
            Instruction = """
                Цель: честно сравнить процесс между двумя периодами (или сегментами) и показать
                эффект изменения. Главный инструмент — CompareMetricAcrossPeriods: он считает
                ОДНУ меру по ДВУМ периодам единым семантическим слоем и рисует график «до/после»
                с вердиктом. НЕ считай дельты вручную из двух QueryDfg — это и есть его работа.

                Шаги:
                1. Определи из вопроса меру и периоды:
                   - «возвраты на доработку после <шага>» → measure=ReworkReturnRate,
                     activity = реальная активность-веха процесса. Сопоставь формулировку
                     пользователя (на любом языке) с точной меткой данных из раздела «Открытый
                     процесс» системного контекста; не выдумывай метку, которой нет в списке.
                   - «как часто <A> возвращается на <B>» / «переход A→B» →
                     measure=TransitionFrequency, fromActivity=A, toActivity=B.
                   - «доля повторов / переделок» → measure=ReworkRate.
                   - «длительность/время шага» → Sojourn*-меры; «сколько кейсов» → CaseCount.
                2. Период: если пользователь назвал дату-водораздел («до 1 апреля / после») —
                   передай splitDate=YYYY-MM-DD (окна «до» и «после» построятся сами). Если назвал
                   два явных интервала — передай beforeFrom/beforeTo/afterFrom/afterTo.
                3. Вызови CompareMetricAcrossPeriods — он вернёт график; нарративь его заголовок
                   (там точные числа «до → после (дельта)») и сделай честный вывод: подтвердилась
                   ли гипотеза пользователя, в какую сторону и насколько.
                4. Если вопрос про структуру маршрута («какие шаги/переходы добавились/ушли») —
                   дополнительно вызови CompareProcessGraphs (явные окна обоих периодов).
                5. Не выдумывай причинность: показывай корреляцию изменения с введением статусов,
                   но оговаривай, что это наблюдение, а не доказанная причинно-следственная связь.
                """
        },
        new()
        {
            Id = "explain-map",
            Name = "Объяснить карту процесса",
            Icon = "SearchOutlined",
            Description = "Анализ и объяснение структуры карты процесса",
            Triggers = ["объясни карту", "что на карте", "расскажи про процесс", "разбери карту"],
            Category = SkillCategory.Analysis,
            RequiredTools = ["ReadSelectedModelOverview", "ReadSelectedModelFragment", "GetMapSummary", "GetElementsByType", "GetElementDetails"],
            IsAvailableFunc = ctx => ctx.HasConfiguredLevels,
            Instruction = """
                Цель: помочь пользователю понять структуру карты процесса.

                Шаги:
                1. Для карт, прикреплённых к текущему сообщению, вызови ReadSelectedModelOverview с mapIndex=0 для полной структуры.
                   Для свойств и комментариев читай ReadSelectedModelFragment по mapCount/fragmentCount. Выбранные ветки имеют приоритет над историей и открытой страницей.
                2. Если явного вложения карты нет, используй GetMapSummary и GetElementsByType для карты из контекста страницы.
                3. Объясни структуру: сколько шагов, какие гейтвеи, где начало и конец
                4. Обрати внимание на потенциальные проблемы
                5. Предложи улучшения если видишь проблемы
                """,
            InstructionFactory = (ctx, entity) =>
            {
                // The lambda parameter entity may be null, and the null-conditional call then
                // gives a null mapId without calling GetString. Both the conditional sentence and
                // the GetMapSummary argument below treat only null as "no map known". Any non-null
                // value, whatever GetString produced for the key, is inserted into the prompt text
                // as is.
                var mapId = entity?.GetString("mapId");
                // Read the same way as mapId. When either entity or this value is null, the
                // process sentence in the template becomes an empty string, but its line still
                // remains in the output as a blank line.
                var processName = entity?.GetString("processName");
                // Builds the context-aware variant of this skill's prompt; the static Instruction
                // above is the same text without the page-specific lines. It is a single-dollar
                // interpolated raw string, so every brace pair is an interpolation hole, and
                // literal braces such as JSON examples cannot be added here without switching to a
                // double-dollar form. Worked example: with mapId "m1" and no processName, the
                // second line reads "Карта на открытой странице: mapId=m1.", the third line is
                // blank, and step 2 contains "GetMapSummary(m1)". With mapId null, step 2 shows
                // the fallback phrase instead of an identifier.
                return $"""
                    Цель: помочь пользователю понять структуру карты процесса.
                    {(mapId != null ? $"Карта на открытой странице: mapId={mapId}." : "")}
                    {(processName != null ? $"Процесс: {processName}." : "")}

                    Шаги:
                    1. Для карт, прикреплённых к текущему сообщению, вызови ReadSelectedModelOverview с mapIndex=0 для полной структуры.
                       Для свойств и комментариев читай ReadSelectedModelFragment по mapCount/fragmentCount. Используй выбранные ветки, даже если открыта другая карта.
                    2. Если явного вложения карты нет, используй GetMapSummary({mapId ?? "mapId из контекста"}) и GetElementsByType.
                    3. Объясни структуру: сколько шагов, какие гейтвеи, где начало и конец
                    4. Обрати внимание на потенциальные проблемы
                    5. Предложи улучшения если видишь проблемы
                    """;
            }
        },
        new()
        {
            Id = "create-map-from-text",
            Name = "Создать карту по описанию",
            Icon = "PlusCircleOutlined",
            Description = "Генерация карты процесса из текстового описания",
            Triggers = ["создай карту", "нарисуй процесс", "сгенерируй карту", "создай процесс по описанию"],
            Category = SkillCategory.Setup,
            RequiredTools = ["CreateProcessMap"],
            IsAvailableFunc = ctx => ctx.HasConfiguredLevels,
            Instruction = """
                Цель: создать карту процесса из текстового описания пользователя.

                Шаги:
                1. Названия процесса достаточно: например «производство булочек с изюмом на пекарне».
                   Не требуй минимальной длины или 2-3 предложений. Если даже тема не указана — спроси её.
                2. Используй BPMN и русский язык по умолчанию, без дополнительных вопросов.
                   Если пользователь указал другие нотацию или язык — используй их.
                3. Сразу вызови CreateProcessMap, передав исходное описание без самостоятельно добавленных шагов.
                   Инструмент сам построит типовой черновик для темы и явно пометит допущения.
                4. Сообщи фактический результат. Не называй описание слишком коротким при ошибке генерации.
                   Если получен типовой черновик — назови его черновиком и предложи сверить с реальным процессом.
                """
        },
        new()
        {
            Id = "analyze-business-area",
            Name = "Анализ бизнес-области",
            Icon = "ScanOutlined",
            Description = "Анализ выбранной области процессов: поиск ИТ-систем на картах, сопоставление с источниками данных, запуск Discovery",
            Triggers = ["проанализируй область", "анализ бизнес-области", "анализ поддерева", "найди системы на картах"],
            Category = SkillCategory.Analysis,
            RequiredTools = ["GetSubtreeMaps", "GetSubtreeElements", "ListDataSources", "StartDiscovery"],
            IsAvailableFunc = ctx => ctx.HasConfiguredLevels,
            Instruction = """
                Цель: проанализировать выбранную область бизнес-процессов (поддерево карт),
                найти ИТ-системы, сопоставить с доступными источниками данных и предложить
                запуск Discovery для сквозного анализа.

                Шаг 1: Уточни у пользователя какую область (ветку дерева) он хочет проанализировать.
                Если пользователь уже указал конкретную карту или название — используй это.
                Вызови GetSubtreeMaps(rootMapId) чтобы получить структуру поддерева.
                Покажи пользователю краткую сводку: сколько карт, какие нотации, глубина.

                Шаг 2: Вызови GetSubtreeElements(rootMapId) с подсказкой по типам элементов.
                Для разных нотаций ИТ-системы представлены разными элементами:
                - BPMN: dataStorage, dataObject, inputData, outputData
                - EPC: it_system, database, document
                - ArchiMate: app_component, app_object, techno_system_po, techno_artifact
                - VAD: product_service, info_service
                - DFD: dfd_data_storage
                Передай подходящие типы через elementTypes для оптимизации.

                Шаг 3: Из полученных элементов определи какие из них — реальные ИТ-системы и ПО.
                Учитывай: "Архив документов" — скорее хранилище, не ПО. "Jira", "SAP", "1С" — ПО.
                Используй свои знания для классификации. Составь список найденных систем.

                Шаг 4: Вызови ListDataSources(connectionId) чтобы получить доступные источники данных от EVVIVIO Оператора.
                Сопоставь найденные ИТ-системы с data sources.
                Учитывай вариации имён: "Jira" = "Atlassian Jira", "1С" = "1C:Enterprise".
                Запомни ID (dataSourceId) каждого matched источника — он понадобится для StartDiscovery.

                Шаг 5: Представь результат пользователю:
                - Какие ИТ-системы найдены на картах (с указанием на каких именно картах)
                - Какие из них доступны через Оператор (matched) — готовы к выгрузке данных
                - Какие НЕ подключены (unmatched) — предложи подключить через ConnectOperator
                - Какие карты не содержат ИТ-систем — возможно стоит дополнить модель
                - Предложи план запуска Discovery: какие процессы проанализировать, из каких источников

                Шаг 6: После подтверждения пользователя — вызови StartDiscovery для каждого
                согласованного процесса. ОБЯЗАТЕЛЬНО передавай dataSourceId из шага 4 —
                без него Оператор может неверно определить источник данных.
                """
        },
        new()
        {
            Id = "federate-event-logs",
            Name = "Объединить логи нескольких систем",
            Icon = "MergeCellsOutlined",
            Description = "Cross-system entity resolution: матчинг объектов (Customer/Order/…) между источниками через embedding-based similarity",
            Triggers = new[]
            {
                "объедини логи", "federation", "сматчи объекты", "соедини системы",
                "OCPM из нескольких систем", "match across sources", "cross-system",
                "канонизируй объекты", "найди общих клиентов"
            },
            Category = SkillCategory.Setup,
            RequiredTools = [
                "OcdmConfigurationTool.ListObjectTypeDefinitions",
                "OcdmConfigurationTool.SuggestObjectTypes",
                "OcdmConfigurationTool.SaveObjectTypeDefinition",
                "OcdmConfigurationTool.MatchObjectsAcrossSources"
            ],
            IsAvailableFunc = ctx => ctx.HasMultipleSources && !ctx.HasFederatedObjectMatches,
            AutoInvokeAfterRouting = "OcdmConfigurationTool.ListObjectTypeDefinitions",
            Instruction = """
                Цель: объединить event logs из разных систем для cross-system OCPM —
                найти соответствия объектов одного типа (Customer/Order/…) между
                источниками и записать canonical_match relations.

                Контекст:
                - В BP есть >1 IngestionJob с разными SourceSystemTag (например «SAP», «Salesforce»).
                - До federation perspectives и OCPM не видят cross-system handoffs —
                  объекты «Customer» из SAP и Salesforce считаются разными сущностями.
                - После federation OCPM может строить unified-перспективы.

                Принципы выполнения (read/write boundary):
                - READ-операции (ListObjectTypeDefinitions, SuggestObjectTypes) — auto-run.
                - WRITE-операции (SaveObjectTypeDefinition, MatchObjectsAcrossSources) —
                  требуют явного «да»/«применить»/«yes»/«apply».

                Шаги:

                1. ListObjectTypeDefinitions — auto-run. Покажи пользователю что уже настроено
                   per source (composite uniqueness: (BP, SourceSystem, TypeName) — P3).

                2. Если для какой-то системы нет определений — вызови
                   SuggestObjectTypes(sourceSystem: "<тег системы>"). Тул сам выберет сэмпл
                   уже загруженных событий этого источника из OCEL и предложит типы по их
                   атрибутам — JSON руками собирать не нужно. (Для до-ingest сценария можно
                   вместо этого передать sampleEventsJson.) После подтверждения вызови
                   SaveObjectTypeDefinition(...) с явным sourceSystem для каждого типа.

                3. Покажи пользователю список **общих** type names между источниками
                   (intersection). Это кандидаты на cross-system match (типичные: Customer,
                   Order, Invoice, Contract).

                4. Для каждого общего type name спроси пользователя нужен ли federation:
                   - Объясни: «Сопоставлю объекты {TypeName} между {SourceA} и {SourceB} —
                     по embedding-similarity».
                   - После подтверждения вызови
                     OcdmConfigurationTool.MatchObjectsAcrossSources(canonicalType, sourceA, sourceB,
                     strategy, threshold) — именно в таком порядке аргументов.
                   - Покажи результат: сколько matched / unmatched / ambiguous, top-10 примеров.

                5. После завершения сообщи: «Federation готова. Теперь доступны cross-system
                   perspectives — запусти ocpm-analysis для unified view».

                ВАЖНО:
                - threshold: tool-дефолт 0.7. Для меньшего числа ложных совпадений
                  рекомендуется передавать 0.85 явно; ниже 0.7 не опускай.
                - strategy: 'Normalized' (tool-дефолт — нормализованный ключ),
                  'Embedding' (cosine + greedy 1:1) либо 'Exact' (строгий матчинг по
                  общему external_id). Передавай значение с заглавной буквы.
                - НЕ запускай federation без явного подтверждения пользователя —
                  canonical_match relations меняют семантику последующих OCPM-вызовов.
                """
        },
        new()
        {
            Id = "ocpm-analysis",
            Name = "Анализ объектов процесса",
            Icon = "AppstoreOutlined",
            Description = "Object-Centric Process Mining — анализ по типам объектов, перспективы, жизненные циклы, multi-source federation",
            Triggers = ["объекты", "objects", "OCPM", "object-centric", "perspective", "перспектива", "lifecycle", "жизненный цикл", "типы объектов", "анализ нескольких систем", "multi-source ocpm"],
            Category = SkillCategory.Analysis,
            RequiredTools = ["GetObjectTypes", "GetOcDfg", "GetPerspective", "GetObjectLifecycle"],
            IsAvailableFunc = ctx => ctx.HasObjectTypeDefinitions || ctx.HasMultipleSources,
            Instruction = """
                Цель: провести object-centric анализ процесса по типам объектов
                (включая cross-system perspectives при multi-source ingestion).

                Шаги:
                0. (P8) Multi-source detection. Контекст содержит DistinctSourceSystemCount
                   и HasFederatedObjectMatches.
                   - Если DistinctSourceSystemCount > 1 и !HasFederatedObjectMatches —
                     сразу сообщи пользователю: «У процесса N источников ({список тегов}).
                     Для cross-system OCPM сначала нужна federation» и предложи
                     federate-event-logs skill. Не пытайся строить perspectives до federation —
                     результаты будут раздроблены по системам.
                   - Если HasFederatedObjectMatches=true — federation выполнена, можно
                     строить cross-system perspectives и упоминать canonical_match relations.

                1. Вызови GetObjectTypes чтобы узнать какие типы объектов настроены и их количество.
                   Если ObjectTypeDefinitions пуст, но HasMultipleSources=true — предложи
                   завести типы через SaveObjectTypeDefinition (короткая интерактивная сессия).
                2. Покажи пользователю обзор: какие объекты участвуют в процессе.
                3. Вызови GetOcDfg для построения OC-DFG — typed multigraph (опционально
                   передай sourceSystem для конкретной системы).
                4. Для каждого интересного типа вызови GetPerspective — DFG с точки зрения
                   этого типа. При federation сравнивай perspectives across sources.
                5. Вызови GetObjectLifecycle для анализа жизненного цикла ключевых типов объектов.
                6. Покажи состояния, переходы, bottlenecks по типам.
                7. При необходимости вызови GetObjectInteractions для анализа взаимодействий
                   между типами (особенно полезно после federation — видны cross-system handoffs).
                8. Дай рекомендации на основе найденных паттернов.
                """
        },
        new()
        {
            Id = "discover-from-map",
            Name = "Process Mining по карте",
            Icon = "DashboardOutlined",
            Description = "Запуск Discovery pipeline для процесса, изображённого на текущей карте",
            Triggers = ["процесс майнинг для карты", "запусти discovery по карте", "майнинг по карте", "проведи анализ данных по карте", "майнинг для этой карты"],
            Category = SkillCategory.Analysis,
            RequiredTools = ["ReadSelectedModelOverview", "ReadSelectedModelFragment", "GetMapSummary", "GetElementsByType", "ListDataSources", "StartDiscovery"],
            IsAvailableFunc = ctx => ctx.HasOperatorConnection && ctx.HasAttachedMap,
            Instruction = "Запусти Discovery pipeline для процесса на прикреплённой карте.",
            InstructionFactory = (ctx, entity) =>
            {
                // Same null-tolerant read as in explain-map. Here mapId is the only value taken
                // from entity, and it fills the GetMapSummary, GetElementsByType and
                // GetSubtreeMaps call hints in the template below.
                var mapId = entity?.GetString("mapId");
                // Expands this skill's one-line Instruction into a full step plan. It uses the
                // same single-dollar raw interpolation as explain-map, so braces stay reserved for
                // holes. Each of the three `mapId ?? "mapId"` holes falls back to the bare word
                // mapId when no identifier is known. With mapId "m7", the first two steps read
                // GetMapSummary(m7), GetElementsByType(m7) and GetSubtreeMaps(m7). With mapId
                // null, they read GetMapSummary(mapId) and so on, which leaves the model to
                // resolve the identifier from the prompt context.
                return $"""
                    Цель: запустить process mining (Discovery) для процесса на прикреплённой карте.

                    Системный промпт содержит выбор прикреплённых карт или контекст открытой страницы.

                    Шаги:
                    1. Изучи карты, прикреплённые к сообщению, через ReadSelectedModelOverview, начиная с mapIndex=0.
                       Для свойств читай ReadSelectedModelFragment по mapCount/fragmentCount. Если явных вложений нет, вызови GetMapSummary({mapId ?? "mapId"})
                       и GetElementsByType({mapId ?? "mapId"}) для полного понимания структуры.
                    2. При необходимости исследуй иерархию — GetSubtreeMaps({mapId ?? "mapId"})
                       покажет вложенные карты, если процесс многоуровневый
                    3. Определи из контекста карты и запроса пользователя:
                       - Название процесса для анализа
                       - Период данных (dateFrom / dateTo) если пользователь указал
                    4. Вызови ListOperatorConnections → ListDataSources(connectionId)
                       чтобы получить доступные источники данных
                    5. Сопоставь элементы карты с доступными источниками.
                       Предложи пользователю конкретный план: какой источник, за какой период
                    6. После подтверждения — вызови StartDiscovery с dataSourceId, processName,
                       dateFrom, dateTo
                    7. Если подходящих источников нет — сообщи какие элементы данных найдены
                       на карте и предложи подключить нужный источник

                    ВАЖНО: Всегда передавай dataSourceId в StartDiscovery.
                    """;
            }
        }
    ];

    /// <summary>
    /// Returns the skills that pass the per-skill IsAvailable check for this context, as an already
    /// completed task; no asynchronous work or I/O happens. Callers get a fresh list on every call,
    /// in catalogue order. Worked example: when only HasConfiguredLevels is true, the predicates in
    /// the catalogue admit configure-properties, connect-data, analyze-process, explain-map,
    /// create-map-from-text and analyze-business-area, six entries. analyze-process passes there
    /// only because HasActiveDiscovery is false.
    /// </summary>
    public Task<IReadOnlyList<IntelligenceSkill>> GetAvailableSkillsAsync(
        SkillContext context, CancellationToken cancellationToken = default)
    {
        // Where filters lazily, and ToList materialises the result at once, so the returned list
        // is a snapshot of this context. Later changes to the context object do not alter it. When
        // no skill passes, the result is an empty list rather than null.
        var available = AllSkills
            .Where(skill => skill.IsAvailable(context))
            .ToList();

        // Task.FromResult needs the explicit type argument because the inferred type would be
        // Task<List<IntelligenceSkill>>, which does not convert to the declared
        // Task<IReadOnlyList<IntelligenceSkill>>.
        return Task.FromResult<IReadOnlyList<IntelligenceSkill>>(available);
    }

    /// <summary>
    /// Looks a skill up by Id without consulting any availability predicate, so a skill hidden by
    /// GetAvailableSkillsAsync for the current context can still be fetched here. The search is a
    /// linear scan of the thirteen entries.
    /// </summary>
    public Task<IntelligenceSkill?> GetByIdAsync(string skillId, CancellationToken cancellationToken = default)
    {
        // FirstOrDefault gives the first entry whose Id equals skillId, or null when none does. A
        // null or unknown skillId therefore yields null, because every Id in the catalogue is a
        // non-null literal. Callers must handle that null, which the nullable return type signals.
        var result = AllSkills.FirstOrDefault(registeredSkill => registeredSkill.Id == skillId);
        // Wraps the lookup result in an already completed task, so awaiting this method never
        // yields. The returned object is the shared catalogue instance itself, not a copy.
        return Task.FromResult(result);
    }
}
