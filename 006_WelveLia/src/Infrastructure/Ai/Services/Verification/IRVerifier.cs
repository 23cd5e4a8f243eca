/*
 * Checks a process graph of step and gateway nodes and repairs some of its faults in place, then
 * scores its quality. VerifyAndFix runs the repair passes in a fixed order on the same node and
 * edge lists, and each pass appends its findings to one shared ProcessIRMetrics warning list.
 * Metrics are computed last, so the scores and the warning count reflect the graph after all
 * repairs. The result is both returned and stored on the graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.AI.Models;
using WelveLia.Infrastructure.Ai.Models.IR;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Ai.Services.Verification
{
    /// <summary>
    /// Верификатор и исправитель IR-графа. Сервер отвечает за качество финального графа, не LLM.
    /// </summary>
    public class IRVerifier
    {
        /// <summary>
        /// Only CalculateMetrics writes to the log, which is why it is the one instance method
        /// here.
        /// </summary>
        private readonly ILogger<IRVerifier> _logger;

        public IRVerifier(ILogger<IRVerifier> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Верифицирует и исправляет IR-граф
        /// </summary>
        public ProcessIRMetrics VerifyAndFix(ProcessIR ir, List<DocFragment> sourceFragments)
        {
            // A fresh metrics object is created per call, so warnings from an earlier run never
            // carry over.
            var metrics = new ProcessIRMetrics();

            // Правило 2: Все Step должны быть связаны
            FixIsolatedSteps(ir, metrics);

            // Правило 3: Gateway должен иметь минимум 2 исхода
            FixSingleOutcomeGateways(ir, metrics);

            // Правило 4: У каждого шага должна быть роль
            FixOrphanedRoles(ir, metrics);

            // Удаляем висячие связи
            RemoveDanglingEdges(ir, metrics);

            // Расчет метрик
            CalculateMetrics(ir, sourceFragments, metrics);

            ir.Metrics = metrics;
            return metrics;
        }

        /// <summary>
        /// Правило 2: Проверка изолированных шагов
        /// </summary>
        private static void FixIsolatedSteps(ProcessIR ir, ProcessIRMetrics metrics)
        {
            // Snapshot of steps; this pass only reports isolated steps and never changes the
            // graph.
            var allSteps = ir.Nodes.Where(node => node.Type == IRNodeType.Step).ToList();

            foreach (var step in allSteps)
            {
                var hasIncoming = ir.Edges.Any(edge => edge.ToNodeId == step.Id);
                var hasOutgoing = ir.Edges.Any(edge => edge.FromNodeId == step.Id);

                // A graph with a single step is not flagged, since that step has nothing to
                // connect to.
                if (!hasIncoming && !hasOutgoing && allSteps.Count > 1)
                {
                    // Изолированный шаг
                    metrics.Warnings.Add($"Изолированный шаг: '{step.Name}'");
                }
            }
        }

        /// <summary>
        /// Правило 3: Исправление Gateway с 1 исходом
        /// </summary>
        private static void FixSingleOutcomeGateways(ProcessIR ir, ProcessIRMetrics metrics)
        {
            // The list is a copy, so removing gateways from ir.Nodes inside the loop does not
            // disturb the iteration.
            var gateways = ir.Nodes.Where(node => node.Type == IRNodeType.Gateway).ToList();

            foreach (var gateway in gateways)
            {
                var outgoingEdges = ir.Edges.Where(edge => edge.FromNodeId == gateway.Id).ToList();
                var incomingEdges = ir.Edges.Where(edge => edge.ToNodeId == gateway.Id).ToList();

                if (outgoingEdges.Count < 2)
                {
                    // Удаляем gateway
                    ir.Nodes.Remove(gateway);

                    // A gateway with one outgoing edge but no incoming edges falls to the else
                    // branch, so all of its edges are removed rather than rewired.
                    if (outgoingEdges.Count == 1 && incomingEdges.Count > 0)
                    {
                        // Понижаем до прямой связи
                        var directTarget = outgoingEdges[0].ToNodeId;
                        // Rewiring example: edges A→G and B→G with the single edge G→C become A→C
                        // and B→C, and G→C is then dropped.
                        foreach (var incomingEdge in incomingEdges)
                        {
                            incomingEdge.ToNodeId = directTarget;
                        }
                        ir.Edges.Remove(outgoingEdges[0]);
                        metrics.Warnings.Add($"Gateway '{gateway.Name}' понижен до прямой связи (был 1 исход)");
                    }
                    else
                    {
                        // Удаляем все связанные ребра
                        ir.Edges.RemoveAll(edge => edge.FromNodeId == gateway.Id || edge.ToNodeId == gateway.Id);
                        metrics.Warnings.Add($"Gateway '{gateway.Name}' удалён (0 исходов)");
                    }
                }
            }
        }

        /// <summary>
        /// Правило 4: Исправление шагов без роли
        /// </summary>
        private static void FixOrphanedRoles(ProcessIR ir, ProcessIRMetrics metrics)
        {
            var stepsWithoutRole = ir.Nodes
                .Where(node => node.Type == IRNodeType.Step && string.IsNullOrEmpty(node.ResponsibleRoleId))
                .ToList();

            // Roles assigned earlier in this loop are visible to later steps, because the neighbor
            // query reads current values. For a chain A–B–C where only C has a role, processing B
            // first lets A inherit C's role through B. Processing A first leaves A with a warning.
            foreach (var step in stepsWithoutRole)
            {
                // Ищем роль у соседних шагов
                var connectedStepIds = ir.Edges
                    .Where(edge => edge.FromNodeId == step.Id || edge.ToNodeId == step.Id)
                    .SelectMany(edge => new[] { edge.FromNodeId, edge.ToNodeId })
                    .Where(id => id != step.Id)
                    .Distinct();

                // Any node type with a role counts as a neighbor, and the first match in ir.Nodes
                // order wins.
                var neighborRole = ir.Nodes
                    .Where(node => connectedStepIds.Contains(node.Id) && !string.IsNullOrEmpty(node.ResponsibleRoleId))
                    .Select(node => node.ResponsibleRoleId)
                    .FirstOrDefault();

                if (neighborRole != null)
                {
                    step.ResponsibleRoleId = neighborRole;
                }
                else
                {
                    metrics.Warnings.Add($"Шаг '{step.Name}' без роли");
                }
            }
        }

        /// <summary>
        /// Удаление висячих связей (ссылающихся на несуществующие узлы)
        /// </summary>
        private static void RemoveDanglingEdges(ProcessIR ir, ProcessIRMetrics metrics)
        {
            // Runs after the gateway pass, so edges that pass rewired to a missing target are
            // cleaned up here.
            var nodeIds = new HashSet<string>(ir.Nodes.Select(node => node.Id));
            // An edge is kept with an empty target only when it carries UnresolvedTargetRef, so
            // unresolved references survive for later handling.
            var danglingEdges = ir.Edges.RemoveAll(edge =>
                !nodeIds.Contains(edge.FromNodeId)
                || (string.IsNullOrEmpty(edge.ToNodeId) && edge.UnresolvedTargetRef == null)
                || (!string.IsNullOrEmpty(edge.ToNodeId) && !nodeIds.Contains(edge.ToNodeId!))
            );

            if (danglingEdges > 0)
            {
                metrics.Warnings.Add($"Удалено {danglingEdges} висячих связей");
            }
        }

        /// <summary>
        /// Расчет метрик качества IR
        /// </summary>
        private void CalculateMetrics(ProcessIR ir, List<DocFragment> sourceFragments, ProcessIRMetrics metrics)
        {
            var steps = ir.Nodes.Where(node => node.Type == IRNodeType.Step).ToList();

            // ConnectivityScore: доля Step-узлов с ≥1 входящей/исходящей связью
            if (steps.Count > 0)
            {
                // For example, 3 of 4 steps with any edge gives 0.75. With no steps, the score is
                // left unassigned.
                var connectedSteps = steps.Count(step =>
                    ir.Edges.Any(edge => edge.FromNodeId == step.Id || edge.ToNodeId == step.Id));
                metrics.ConnectivityScore = (float)connectedSteps / steps.Count;
            }

            // ParserCoverage: доля узлов от парсера
            var totalNodes = ir.Nodes.Count;
            if (totalNodes > 0)
            {
                var parsedNodes = ir.Nodes.Count(node => node.Source == ExtractionSource.Parser);
                metrics.ParserCoverage = (float)parsedNodes / totalNodes;
            }

            // CompletenessScore: сравнение с заголовками в исходных фрагментах
            var stepHeaderPattern = new System.Text.RegularExpressions.Regex(
                @"^(Шаг|Этап|Подэтап|Процедура)\s+\d+", 
                System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            var expectedStepsInFragments = sourceFragments.Sum(fragment =>
                stepHeaderPattern.Matches(fragment.ContentPlain).Count);

            if (expectedStepsInFragments > 0)
            {
                // Capped at 1, so extra steps do not raise the score. 5 steps against 4 headers
                // gives 1.0, and 2 steps against 4 headers gives 0.5.
                metrics.CompletenessScore = Math.Min(1.0f, (float)steps.Count / expectedStepsInFragments);
            }
            else
            {
                // Without headers there is nothing to compare against, so any steps at all earn a
                // fixed 0.5.
                metrics.CompletenessScore = steps.Count > 0 ? 0.5f : 0.0f; // Нет заголовков - частичное покрытие
            }

            // WarningsCount
            metrics.WarningsCount = metrics.Warnings.Count;

            // The P0 format prints each fraction as a whole percentage, for example 0.75 as 75%.
            _logger.LogInformation("IR Verification: {StepCount} шагов, completeness={Completeness:P0}, connectivity={Connectivity:P0}, parserCoverage={Coverage:P0}, warnings={Warnings}",
                steps.Count, metrics.CompletenessScore, metrics.ConnectivityScore, metrics.ParserCoverage, metrics.WarningsCount);
        }
    }
}
