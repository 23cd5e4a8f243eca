/*
 * Turns recorded action sequences into a process graph. Each project log adds its matching action
 * nodes in time order, then each gray recorder process adds its matched actions. Both kinds of
 * sequence go through InsertNodesIntoGraph, which chains each sequence from a localized Start node
 * to a localized End node. Project-log nodes take their cost from the action template and are
 * marked non-gray; gray nodes take their duration as cost and are marked gray. The graph is built
 * synchronously and returned as a completed task.
 */
using Microsoft.Extensions.Localization;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.ProcessGraph;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.GraphBuilders
{
    public class ActionsProcessGraphBuilder : IProcessGraphBuilder
    {
        private readonly IReadOnlyList<TaskRecorderProjectLog> _projectLogs;
        private readonly IReadOnlyList<UniversalRecorderProcess> _grayRecorderProcesses;
        private readonly IReadOnlyList<TaskRecorderProjectActionViewModel> _projectActions;
        private readonly IStringLocalizer<SharedResource> _localizer;

        public ActionsProcessGraphBuilder(
            IReadOnlyList<TaskRecorderProjectLog> projectLogs,
            IReadOnlyList<UniversalRecorderProcess> grayRecorderProcesses,
            IReadOnlyList<TaskRecorderProjectActionViewModel> projectActions, IStringLocalizer<SharedResource> localizer)
        {
            _projectLogs = projectLogs;
            _grayRecorderProcesses = grayRecorderProcesses;
            _projectActions = projectActions;
            _localizer = localizer;
        }

        public Task<ProcessGraph> BuildAsync(CancellationToken cancellationToken)
        {
            var processGraph = new ProcessGraph();

            foreach (var log in _projectLogs)
            {
                // Keeps only nodes that have an Action and whose ActionId is among the project
                // actions; a log with no such nodes adds nothing.
                var filteredNodes = log.Nodes
                    .Where(n => n.Action != null && _projectActions.Any(a => a.Id == n.ActionId))
                    .ToList();

                var orderedNodes = filteredNodes.OrderBy(n => n.EventTime).ToList();
                // A null template cost becomes 0 through GetValueOrDefault.
                var nodeData = orderedNodes.Select(node => new GraphNodeData
                {
                    Name = node.Action.Name,
                    SecondsCost = node.ActionTemplate.SecondsCost.GetValueOrDefault(),
                    EventTime = node.EventTime,
                    IsGrayNode = false
                }).ToList();

                InsertNodesIntoGraph(nodeData, processGraph);
            }

            foreach (var recorderProcess in _grayRecorderProcesses)
            {
                // Actions flagged IsNotMatchProjectAction are dropped, so only actions matched to
                // a project action become gray nodes.
                var filteredActions = recorderProcess.ProcessActions.Where(p => !p.IsNotMatchProjectAction).ToList();
                var orderedActions = filteredActions.OrderBy(n => n.StartEventTime).ToList();
                // Cost is the action's duration in seconds, rounded by Convert.ToInt32 to the
                // nearest whole number with ties to even, so 44.5 s gives 44.
                var nodeData = orderedActions.Select(node => new GraphNodeData
                {
                    Name = node.Name,
                    SecondsCost = Convert.ToInt32((node.EndEventTime - node.StartEventTime).TotalSeconds),
                    EventTime = node.StartEventTime,
                    IsGrayNode = true
                }).ToList();

                InsertNodesIntoGraph(nodeData, processGraph);
            }

            return Task.FromResult(processGraph);
        }

        /// <summary>
        /// Adds one chain per sequence: the first item is linked from Start, each later item from
        /// its predecessor, and the last item to End. A one-item list gets both the Start and End
        /// edges, and Start and End edges weigh 0.
        /// </summary>
        private void InsertNodesIntoGraph(List<GraphNodeData> nodesData, ProcessGraph processGraph)
        {
            for (var i = 0; i < nodesData.Count; i++)
            {
                var node = nodesData[i];
                processGraph.AddNode(nodesData[i].Name, nodesData[i].SecondsCost, nodesData[i].IsGrayNode);

                if (i == 0)
                {
                    processGraph.AddNode(_localizer["Start"], 0, nodesData[i].IsGrayNode);
                    processGraph.AddEdge(_localizer["Start"], nodesData[i].Name, 0, nodesData[i].IsGrayNode);
                }
                else
                {
                    var previousEvent = nodesData[i - 1];
                    // Edge weight is the gap between consecutive events with the fraction dropped,
                    // e.g. 10:00:00 to 10:00:45.9 gives 45.
                    var secondsBetween = (int)(node.EventTime - previousEvent.EventTime).TotalSeconds;
                    processGraph.AddEdge(previousEvent.Name, node.Name, secondsBetween, node.IsGrayNode);
                }

                if (i == nodesData.Count - 1)
                {
                    processGraph.AddNode(_localizer["End"], 0, node.IsGrayNode);
                    processGraph.AddEdge(nodesData[i].Name, _localizer["End"], 0, node.IsGrayNode);
                }
            }
        }

        /// <summary>
        /// Common shape for both node sources, so one insertion routine serves project-log and gray
        /// sequences.
        /// </summary>
        private class GraphNodeData
        {
            public string Name { get; set; }
            public int SecondsCost { get; set; }
            public DateTime EventTime { get; set; }
            public bool IsGrayNode { get; set; }
        }
    }
}
