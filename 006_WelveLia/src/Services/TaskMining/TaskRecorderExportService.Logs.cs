/*
 * Builds a Word document from one task recorder log and returns its bytes. Hidden events are
 * dropped first, then a centered title is added, and the visible events are passed to Render in
 * one of two ways: all together, or grouped under a heading for each task node's action. After the
 * document is written to memory, an export success entry is recorded in the security log.
 */
using WelveLia.Domain.TaskMining.Enums;
using WelveLia.Export.Npoi;
using WelveLia.Export.Word;
using WelveLia.Services.TaskMining.Interfaces;
using Microsoft.Extensions.Localization;
using NPOI.XWPF.UserModel;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace WelveLia.Services.TaskMining
{
    /// <summary>
    /// The task recorder export service.
    /// </summary>
    public partial class TaskRecorderExportService :
        ITaskRecorderExportService
    {

        /// <summary>
        /// Exports a task recorder log to a Word document.
        /// </summary>
        /// <param name="logId">The unique log identifier.</param>
        /// <param name="exportType">The export type.</param>
        /// <returns>A <see cref="byte"/> array containing the document.</returns>
        public async Task<byte[]> ExportLogs(Guid logId, ExportLogsType exportType, ExportLogsFormat exportFormat)
        {
            var log = await projectLogService.GetProjectLogDetails(logId);
            // Hidden events are removed before either branch runs, so the marked export also
            // leaves them out.
            log.LogEvents = log.LogEvents.Where(l => !l.IsHidden).ToList();
            // Only nodes of type Task become sections, and they keep the order of log.Nodes.
            var markedNodes = log.Nodes.Where(n => n.NodeType == Domain.Common.Enums.LogNodeType.Task).ToArray();

            var actions = await projectService.GetProjectActions(log.TaskRecordProjectId);

            XWPFDocument document = new XWPFDocument();

            var paragraph = NPOIHelper.CreateAndReturnParagraph(document, NPOI.XWPF.UserModel.ParagraphAlignment.CENTER);
            // Any other export type gives an empty title, and no events are rendered because the
            // switch below has no default case.
            string description = exportType switch
            {
                ExportLogsType.AllLogs => (stringLocalizer["ExportAllLogs"]),
                ExportLogsType.MarkedLogs => (stringLocalizer["ExportMarkedLogs"]),
                _ => ""
            };

            NPOIHelper.AddAndReturnText(paragraph, description, 20, false, true, "", 0, NPOI.XWPF.UserModel.UnderlinePatterns.None);

            // Render each event in the log.
            switch (exportType)
            {
                case ExportLogsType.AllLogs:
                    await Render(log.LogEvents, document);
                    break;
                case ExportLogsType.MarkedLogs:

                    // First throws if no project action has the node's ActionId, which stops the
                    // whole export.
                    foreach (var node in markedNodes)
                    {

                        // Find the matching action.
                        var action = actions.First(a => a.Id == node.ActionId);
                        // A node with no matching visible events still gets its action-name
                        // heading.
                        var actionEvents = log.LogEvents.Where(l => l.MarkedEventNodeId == node.Id).ToArray();

                        var paragraph2 = NPOIHelper.CreateAndReturnParagraph(document, NPOI.XWPF.UserModel.ParagraphAlignment.LEFT);

                        NPOIHelper.AddAndReturnText(paragraph2, action.Name, 16, true, false, "", 0, NPOI.XWPF.UserModel.UnderlinePatterns.Single);

                        await Render(actionEvents, document);
                    }
                    break;
            }


            byte[] returnBytes;
            await using (var ms = new NpoiMemoryStream())
            {
                // AllowClose is false while the document writes, flushes and is read back. It is
                // set to true again before the using block disposes the stream.
                ms.AllowClose = false;
                document.Write(ms);
                ms.Flush();
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                returnBytes = ms.ToArray();
                ms.AllowClose = true;
                document.Close();
            }

            // This entry is written only after the bytes exist, so an earlier exception leaves no
            // success record.
            await securityLogService.LogInfo(new Models.Audit.SecurityLogArguments<Domain.Core.Audit.Enums.LoggableAction>
            {
                Action = Domain.Core.Audit.Enums.LoggableAction.Export,
                ActionResult = Domain.Core.Audit.Enums.AuditOperationResult.Success,
                Resource = "TaskRecorderProjectLog",
                ResourceId = log.Id.ToString(),
                Message = $"Exporting log from project",
            });

            return returnBytes;

        }
    }
}
