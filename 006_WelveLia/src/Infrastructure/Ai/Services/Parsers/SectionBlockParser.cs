/*
 * Turns an ordered list of document fragments into step nodes, roles, data objects, gateways and
 * edges in a shared ProcessIR, using numbered step headers and labelled lines beneath them. Parse
 * groups the fragments into blocks, each opened by a header fragment and holding the non-header
 * fragments that follow it. Each block becomes a step node with an optional responsible role,
 * input data objects, and either an exclusive gateway with one edge per variant or plain reference
 * edges. After all blocks, steps with no outgoing edge are linked to the next step by number.
 * Edges carrying a step-number reference are then pointed at the node with that number.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models;
using WelveLia.Infrastructure.Ai.Models.IR;

namespace WelveLia.Infrastructure.Ai.Services.Parsers;

public class SectionBlockParser : IRegulationParser
{
    private readonly ILogger<SectionBlockParser> _logger;

    public SectionBlockParser(ILogger<SectionBlockParser> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Only the fragment kind and the header pattern are checked here; GroupIntoStepBlocks applies
    /// the same pattern to fragments of any kind.
    /// </summary>
    public bool CanParse(DocFragment fragment)
    {
        // Применяется к фрагментам, начинающимся со структурных маркеров
        return (fragment.Kind == "heading" || fragment.Kind == "paragraph")
               && StepHeaderRegex.IsMatch(fragment.ContentPlain.Trim());
    }

    /// <summary>
    /// The IR is only appended to and patched, never cleared. Reference resolution must run after
    /// every block is parsed so that references to later steps, such as step 2 pointing at step 9,
    /// can find their node.
    /// </summary>
    public void Parse(List<DocFragment> fragments, ProcessIR ir)
    {
        var stepBlocks = GroupIntoStepBlocks(fragments);

        foreach (var block in stepBlocks)
        {
            ParseStepBlock(block, ir);
        }

        // Постобработка: создание последовательных переходов
        CreateSequentialEdges(ir);
        
        // Разрешение неразрешенных ссылок вперед
        ResolveForwardReferences(ir);
    }

    /// <summary>
    /// Fragments before the first header match belong to no block and are dropped; a header with no
    /// following fragments still yields a block with an empty body.
    /// </summary>
    private List<StepBlock> GroupIntoStepBlocks(List<DocFragment> fragments)
    {
        var blocks = new List<StepBlock>();
        StepBlock? currentBlock = null;

        foreach (var frag in fragments)
        {
            var text = frag.ContentPlain.Trim();
            var headerMatch = StepHeaderRegex.Match(text);

            if (headerMatch.Success)
            {
                if (currentBlock != null) blocks.Add(currentBlock);

                currentBlock = new StepBlock
                {
                    HeaderFragment = frag,
                    StepType = headerMatch.Groups[1].Value, // "Шаг", "Этап", "Подэтап"
                    StepNumber = headerMatch.Groups[2].Value, // "1", "3.1", "4.2"
                    StepName = headerMatch.Groups[3].Value.Trim(),
                    BodyFragments = new List<DocFragment>()
                };
            }
            else if (currentBlock != null)
            {
                currentBlock.BodyFragments.Add(frag);
            }
        }

        if (currentBlock != null) blocks.Add(currentBlock);
        return blocks;
    }

    private void ParseStepBlock(StepBlock block, ProcessIR ir)
    {
        // Builds the short reference from type and number, e.g. type "Шаг" and number "3.1" give
        // "шаг_3_1".
        var shortRef = block.StepType.ToLower() + "_" + block.StepNumber.Replace('.', '_');

        // 1. Создание узла Шага
        var stepNode = new IRNode
        {
            Type = IRNodeType.Step,
            Name = $"{block.StepType} {block.StepNumber} {block.StepName}",
            Description = block.StepName,
            ShortRef = shortRef,
            StepNumber = block.StepNumber,
            Source = ExtractionSource.Parser,
            Confidence = 0.95f,
            FragmentIds = new List<string> { block.HeaderFragment.Id.ToString() }
        };

        // The last responsible line in the body wins, since each match overwrites this value.
        string? responsibleName = null;
        var participants = new List<string>();
        var inputs = new List<string>();
        var variants = new List<(int Index, string Text, string? TargetRef)>();

        // Анализ тела шага
        foreach (var frag in block.BodyFragments)
        {
            stepNode.FragmentIds.Add(frag.Id.ToString());
            
            // Разбиваем текст фрагмента на строки (параграфы от PDF)
            var lines = frag.ContentPlain.Split('\n');
            foreach (var rawLine in lines)
            {
                // Leading bullets, dashes and tabs are stripped so the anchored label patterns
                // below can match list items.
                var line = rawLine.Trim().TrimStart('•', '-', '*', '\t', ' ');
                if (string.IsNullOrWhiteSpace(line)) continue;

                // The labels are tried in a fixed order and the first match ends processing of the
                // line, so a line is counted at most once.
                var respMatch = ResponsibleRegex.Match(line);
                if (respMatch.Success)
                {
                    responsibleName = NormalizeRoleName(respMatch.Groups[1].Value);
                    continue;
                }

                var partMatch = ParticipantsRegex.Match(line);
                if (partMatch.Success)
                {
                    // Participant lists are split on commas and semicolons, and lone dashes and
                    // blanks are removed.
                    var names = partMatch.Groups[1].Value.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
                        .Select(part => NormalizeRoleName(part))
                        .Where(part => part != "-" && !string.IsNullOrWhiteSpace(part));
                    participants.AddRange(names);
                    continue;
                }

                var inMatch = InputsRegex.Match(line);
                // The input pattern allows an empty capture, so a bare input label with nothing
                // after it adds nothing.
                if (inMatch.Success && !string.IsNullOrWhiteSpace(inMatch.Groups[1].Value)) 
                {
                    inputs.Add(inMatch.Groups[1].Value.Trim());
                    continue;
                }

                var outMatch = OutputsRegex.Match(line);
                // Output lines are consumed here only so they cannot fall through to the
                // unlabelled-line check below.
                if (outMatch.Success) continue;

                var varMatch = VariantRegex.Match(line);
                if (varMatch.Success)
                {
                    var variantText = varMatch.Groups[2].Value;
                    // Ищем внутренние ссылки в варианте (напр. "подготовка документов (далее Шаг 3.1)")
                    var insideFwd = ForwardRefRegex.Match(variantText);
                    var insideRet = ReturnRefRegex.Match(variantText);
                    // A forward reference takes precedence over a return reference; group 2 of
                    // either pattern is the bare step number.
                    string? target = insideFwd.Success ? insideFwd.Groups[2].Value : (insideRet.Success ? insideRet.Groups[2].Value : null);
                    
                    // The index comes from the digits after the variant label; int.Parse throws if
                    // those digits exceed the int range.
                    variants.Add((int.Parse(varMatch.Groups[1].Value), variantText, target));
                    continue;
                }

                // Если строка не распознана как стандартный маркер, но содержит длинный текст,
                // проверяем, не является ли она продолжением действия (например, перенос строки в вызове из БД)
                if (line.Length > 2 && !line.Contains(':')) 
                {
                    // Это может быть просто действие: "Сбор данных из ОЦО"
                    // Проверяем ссылки
                    var inlineFwd = ForwardRefRegex.Match(line);
                    // An unlabelled line with a forward reference counts as one more variant,
                    // numbered after those already collected, e.g. the third entry gets index 3.
                    if (inlineFwd.Success)
                    {
                        variants.Add((variants.Count + 1, line, inlineFwd.Groups[2].Value));
                    }
                }
            }
        }

        // 2. Поиск или создание Роли
        ir.Nodes.Add(stepNode);
        // Roles are matched by name case-insensitively across the whole IR, so steps sharing a
        // responsible name share one role; a new role copies only this step's fragment ids.
        if (!string.IsNullOrWhiteSpace(responsibleName))
        {
            var role = ir.Roles.FirstOrDefault(existingRole => string.Equals(existingRole.Name, responsibleName, StringComparison.OrdinalIgnoreCase));

            if (role == null)
            {
                role = new IRRole
                {
                    Name = responsibleName,
                    Source = ExtractionSource.Parser,
                    Confidence = 0.95f,
                    FragmentIds = new List<string>(stepNode.FragmentIds)
                };
                ir.Roles.Add(role);
            }
            stepNode.ResponsibleRoleId = role.Id;
        }

        // 3. Привязка входов к DataObject
        foreach (var input in inputs)
        {
            AddDataObject(ir, input, stepNode.Id, "input");
        }

        // 4. Анализ логики (variants → шлюз или переходы из текста)
        if (variants.Count >= 2)
        {
            // A gateway is built only for two or more variants; with fewer, the else branch
            // handles references instead and a single variant line is not turned into an edge
            // here.
            var gateway = new IRNode
            {
                Type = IRNodeType.Gateway,
                GatewayKind = GatewayKind.Exclusive,
                Name = "Решение после " + block.StepType + " " + block.StepNumber,
                ShortRef = "gw_" + block.StepNumber.Replace('.', '_'),
                Source = ExtractionSource.Parser,
                Confidence = 0.95f,
                ResponsibleRoleId = stepNode.ResponsibleRoleId,
                FragmentIds = new List<string>(stepNode.FragmentIds)
            };
            ir.Nodes.Add(gateway);
            // The step always leads into its gateway, and the variant edges leave from the
            // gateway.
            ir.Edges.Add(new IREdge { FromNodeId = stepNode.Id, ToNodeId = gateway.Id, Source = ExtractionSource.Parser, Confidence = 0.95f });

            foreach (var variant in variants)
            {
                var fullText = variant.Text;
                var condition = fullText;
                
                // Removes the reference from the condition text, e.g. "подготовка документов
                // (далее Шаг 3.1)" loses "далее Шаг 3.1", becomes "подготовка документов ()", and
                // the trailing "()" is then trimmed off.
                if (variant.TargetRef != null)
                {
                    // Умная очистка: удаляем "(или переход к Шаг X)", если модель поставила его в скобки или добавила в конец
                    condition = ForwardRefRegex.Replace(condition, "").Trim();
                    condition = ReturnRefRegex.Replace(condition, "").Trim();
                    condition = condition.TrimEnd('(', ')', ' ', ',');
                }

                // The target node is not set here; ResolveForwardReferences fills it from the
                // stored reference, and a variant without a reference keeps no target at all.
                var edge = new IREdge
                {
                    FromNodeId = gateway.Id,
                    Condition = $"Вариант {variant.Index}: {condition}",
                    Source = ExtractionSource.Parser,
                    Confidence = 0.95f,
                    UnresolvedTargetRef = variant.TargetRef // Сохраняем как неразрешенную ссылку для post-processing
                };
                ir.Edges.Add(edge);

                // Results в вариантах как DataObject
                var maybeOutput = ExtractDataObjectFromVariant(condition);
                // Only a condition with a parenthesised tail yields an output object, so a
                // condition already stripped of its reference usually yields none.
                if (maybeOutput != null) AddDataObject(ir, maybeOutput, stepNode.Id, "output");
            }
        }
        else
        {
            // Tail: "если есть основания для отвода, далее - Шаг 9"
            foreach (var frag in block.BodyFragments)
            {
                // Scans raw fragment text, so it finds the first forward reference in each
                // fragment, including one on a line already handled above; return references are
                // not looked for here.
                var fwdMatch = ForwardRefRegex.Match(frag.ContentPlain);
                if (fwdMatch.Success)
                {
                    ir.Edges.Add(new IREdge { FromNodeId = stepNode.Id, Source = ExtractionSource.Parser, Confidence = 0.90f, UnresolvedTargetRef = fwdMatch.Groups[2].Value });
                }
            }
        }
    }

    private static void CreateSequentialEdges(ProcessIR ir)
    {
        // All step nodes in the IR with a number are ordered numerically, e.g. "2", "3", "3.1",
        // "10", not as strings.
        var steps = ir.Nodes
            .Where(node => node.Type == IRNodeType.Step && node.StepNumber != null)
            .OrderBy(node => node.StepNumber, new StepNumberComparer())
            .ToList();

        for (int i = 0; i < steps.Count - 1; i++)
        {
            var current = steps[i];
            var next = steps[i + 1];

            // Any outgoing edge, even an unresolved reference edge, suppresses the sequential
            // edge; the last step in order never gets one.
            bool hasOutgoing = ir.Edges.Any(edge => edge.FromNodeId == current.Id);
            if (!hasOutgoing)
            {
                ir.Edges.Add(new IREdge
                {
                    FromNodeId = current.Id,
                    ToNodeId = next.Id,
                    Source = ExtractionSource.Parser,
                    Confidence = 0.85f
                });
            }
        }
    }

    private static void ResolveForwardReferences(ProcessIR ir)
    {
        // Only edges that carry a reference and still have no target are considered; edges whose
        // number matches no node keep their reference.
        var unresolvedEdges = ir.Edges.Where(edge => edge.UnresolvedTargetRef != null && string.IsNullOrEmpty(edge.ToNodeId));

        foreach (var edge in unresolvedEdges)
        {
            // Matching is by exact step number only, so a reference to "Этап 3" resolves to any
            // node numbered "3", whatever its type, and the first such node wins.
            var targetNode = ir.Nodes.FirstOrDefault(node =>
                node.StepNumber == edge.UnresolvedTargetRef);

            if (targetNode != null)
            {
                edge.ToNodeId = targetNode.Id;
                edge.UnresolvedTargetRef = null;
            }
        }
    }

    private static void AddDataObject(ProcessIR ir, string name, string stepId, string relationType)
    {
        // Trailing periods and commas are removed so "Акт." and "акт" merge into one object
        // through the case-insensitive lookup below.
        var normalized = name.Trim().TrimEnd('.', ',');
        if (string.IsNullOrWhiteSpace(normalized) || normalized == "-") return;

        var existing = ir.DataObjects.FirstOrDefault(dataObj =>
            string.Equals(dataObj.Name, normalized, StringComparison.OrdinalIgnoreCase));

        if (existing != null)
        {
            // TryAdd keeps the first relation recorded for a step, so a name already marked input
            // for this step stays input if it is later seen as output.
            existing.StepRelations.TryAdd(stepId, relationType);
            return;
        }

        var dataObj = new IRDataObject
        {
            Name = normalized,
            Source = ExtractionSource.Parser,
            Confidence = 0.95f
        };
        dataObj.StepRelations[stepId] = relationType;
        ir.DataObjects.Add(dataObj);
    }

    private static string NormalizeRoleName(string raw)
    {
        // Applies the same bullet stripping as the line loop, for names taken from comma-separated
        // lists.
        return raw.Trim().TrimStart('•', '-', '*', '\t', ' ').Trim();
    }

    private static string? ExtractDataObjectFromVariant(string text)
    {
        var trimmed = text.Trim();
        // Returns null for texts under three characters and for texts without a parenthesis after
        // the third character.
        if (trimmed.Length < 3) return null;

        // "заключение (рекомендации)" -> "заключение"
        int parenIdx = trimmed.IndexOf('(');
        if (parenIdx > 2)
        {
            // Keeps the text before the first parenthesis, e.g. "акт (копия)" gives "акт".
            return trimmed[..parenIdx].Trim();
        }

        return null;
    }

    // Паттерны
    private static readonly Regex StepHeaderRegex = new(@"^(Шаг|Этап|Подэтап|Процедура)\s+(\d+(?:\.\d+)*)\s*\.?\s+(.+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The label patterns accept any ending after the stem and capture everything after the colon;
    /// the input and output patterns also accept an empty capture.
    /// </summary>
    private static readonly Regex ResponsibleRegex = new(@"^Ответственн\w*:\s*(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ParticipantsRegex = new(@"^Участву\w*:\s*(.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex InputsRegex = new(@"^Вход\w*:\s*(.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex OutputsRegex = new(@"^Выход\w*:\s*(.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the variant number; the separator after it may be a colon, period, hyphen, en
    /// dash or em dash.
    /// </summary>
    private static readonly Regex VariantRegex = new(@"^Вариант\s+(\d+)\s*[:\.\-–—]\s*(.+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    
    /// <summary>
    /// Group 1 is the step type and group 2 the dotted number; "Процедура" is accepted as a header
    /// type but not as a reference target type.
    /// </summary>
    private static readonly Regex ForwardRefRegex =
        new(@"(?:далее|переход(?:\s+к)?|см\.?)\s+(Шаг|Этап|Подэтап)\s+(\d+(?:\.\d+)*)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ReturnRefRegex =
        new(@"(?:возврат|вернуть)\s+(?:на\s+|к\s+)?(Шаг|Этап|Подэтап)\s+(\d+(?:\.\d+)*)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Holds one header fragment with its parsed type, number and name, plus the fragments up to
    /// the next header.
    /// </summary>
    private class StepBlock
    {
        public DocFragment HeaderFragment { get; set; } = new();
        public string StepType { get; set; } = string.Empty;
        public string StepNumber { get; set; } = string.Empty;
        public string StepName { get; set; } = string.Empty;
        public List<DocFragment> BodyFragments { get; set; } = new();
    }

    private class StepNumberComparer : IComparer<string>
    {
        /// <summary>
        /// Nulls sort first; segments are compared as integers, a non-numeric segment counts as 0
        /// and missing segments count as 0, so "3" and "3.0" are equal and "3.9" precedes "3.10".
        /// </summary>
        public int Compare(string? first, string? second)
        {
            if (first == null && second == null) return 0;
            if (first == null) return -1;
            if (second == null) return 1;

            var firstParts = first.Split('.').Select(segment => int.TryParse(segment, out var value) ? value : 0).ToArray();
            var secondParts = second.Split('.').Select(segment => int.TryParse(segment, out var value) ? value : 0).ToArray();

            var maxLength = Math.Max(firstParts.Length, secondParts.Length);
            for (int i = 0; i < maxLength; i++)
            {
                var left = i < firstParts.Length ? firstParts[i] : 0;
                var right = i < secondParts.Length ? secondParts[i] : 0;
                if (left != right) return left.CompareTo(right);
            }

            return 0;
        }
    }
}
