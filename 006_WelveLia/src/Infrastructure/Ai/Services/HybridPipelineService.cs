/*
 * Builds a process map from document fragments in three stages that all work on one ProcessIR.
 * ExtractProcess keeps only the fragments in the boundary's scope. Each parser that accepts at
 * least one of them adds to the IR. The IR and scoped fragments then go to the verifier's
 * VerifyAndFix. Finally the mapper turns the IR into a ProcessMapDto in the requested notation.
 * IsStructuredDocument lets callers check first whether any parser accepts any fragment.
 */
using WelveLia.AI.Models;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Infrastructure.Ai.Models;
using WelveLia.Infrastructure.Ai.Models.IR;
using WelveLia.Infrastructure.Ai.Services.Mappers;
using WelveLia.Infrastructure.Ai.Services.Parsers;
using WelveLia.Infrastructure.Ai.Services.Verification;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>Оркестрирует hybrid pipeline: Parsers → Verifier → Mapper.</summary>
public class HybridPipelineService
{
    private readonly IEnumerable<IRegulationParser> _parsers;
    private readonly Verification.IRVerifier _verifier;
    private readonly IRToBpmnMapper _mapper;
    private readonly ILogger<HybridPipelineService> _logger;

    public HybridPipelineService(
        IEnumerable<IRegulationParser> parsers,
        Verification.IRVerifier verifier,
        IRToBpmnMapper mapper,
        ILogger<HybridPipelineService> logger)
    {
        _parsers = parsers;
        _verifier = verifier;
        _mapper = mapper;
        _logger = logger;
    }

    /// <summary>Полный hybrid pipeline: парсинг → верификация → маппинг в BPMN.</summary>
    public ProcessMapDto ExtractProcess(ProcessBoundary boundary, List<DocFragment> fragments, string notation)
    {
        // Keeps fragments whose Id is listed in InScopeFragmentIds, in their original order.
        var scopedFragments = fragments
            .Where(fragment => boundary.InScopeFragmentIds.Contains(fragment.Id))
            .ToList();

        _logger.LogInformation("Hybrid pipeline: '{ProcessName}', {FragmentCount} фрагментов",
            boundary.SubprocessName, scopedFragments.Count);

        var ir = new ProcessIR
        {
            ProcessName = boundary.SubprocessName,
            ProcessDescription = boundary.Goal,
            SourceBoundaryId = boundary.Id,
        };

        int totalParsed = 0;
        // Parsers run in the order the injected sequence yields them, and each writes into the
        // same ir, so later parsers see what earlier ones added.
        foreach (var parser in _parsers)
        {
            var matching = scopedFragments.Where(fragment => parser.CanParse(fragment)).ToList();
            if (matching.Count > 0)
            {
                // The matching list only gates the call and feeds the count; Parse receives all
                // scoped fragments and picks what it reads itself.
                parser.Parse(scopedFragments, ir);
                // A fragment accepted by two parsers is counted twice; the total only goes to the
                // log.
                totalParsed += matching.Count;
            }
        }

        _logger.LogInformation("Парсеры: {NodeCount} узлов, {EdgeCount} связей, {RoleCount} ролей из {ParsedCount} фрагментов",
            ir.Nodes.Count, ir.Edges.Count, ir.Roles.Count, totalParsed);

        // Runs after every parser, so it works on the combined IR.
        _verifier.VerifyAndFix(ir, scopedFragments);

        var result = _mapper.Map(ir, notation);
        // Language is always set to "ru" whatever the fragments contain, and Confidence is read
        // from the IR metrics after verification.
        result.Language = "ru";
        result.Confidence = ir.Metrics.CompletenessScore;

        _logger.LogInformation(
            "Hybrid pipeline завершён: '{ProcessName}', {StepCount} элементов, completeness={Completeness:P0}, parserCoverage={Coverage:P0}",
            boundary.SubprocessName, result.Steps.Count, ir.Metrics.CompletenessScore, ir.Metrics.ParserCoverage);

        return result;
    }

    /// <summary>Проверяет, подходит ли документ для hybrid pipeline (есть хотя бы один подходящий парсер).</summary>
    public bool IsStructuredDocument(List<DocFragment> fragments)
    {
        // True as soon as any parser accepts any fragment; an empty list gives false.
        return fragments.Any(fragment => _parsers.Any(parser => parser.CanParse(fragment)));
    }
}
