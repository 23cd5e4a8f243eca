/*
 * Deletes a task recorder project by id, together with its FTE process estimates, commits both
 * removals in one save, then writes a success entry to the security audit log. An unknown id
 * raises NotFoundException with a localized message before anything is removed.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using Microsoft.Extensions.Hosting;
using Microsoft.EntityFrameworkCore;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining
{
    public partial class TaskRecorderProjectService : ITaskRecorderProjectService
    {
        public async Task DeleteTaskRecorderProject(Guid id)
        {
            TaskRecorderProject project = await _context.TaskRecorderProjects.FirstOrDefaultAsync(x => x.Id == id);

            if (project == null)
                throw new NotFoundException(string.Format(_localizer["ProjectWithIdNotFound"], id));

            var projectName = project.Name;

            // The project's estimates are marked for removal alongside the project, so both go out
            // in the single SaveChangesAsync call below; Include loads each estimate's Systems as
            // well.
            _context.RemoveRange(
                    _context.FteProcessesEstimate
                    .Include(x => x.Systems)
                    .Where(x => x.ProjectId == id)
                );
            _context.TaskRecorderProjects.Remove(project);

            await _context.SaveChangesAsync();

            // Runs only after the save completes, so an exception from the save means no audit
            // entry is written.
            await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
            {
                Action = LoggableAction.Delete,
                ActionResult = AuditOperationResult.Success,
                Resource = nameof(TaskRecorderProject),
                ResourceId = project.Id.ToString(),
                Message = "Deleting project in task monitor",
                Payload = new { ProjectName = projectName },
            });
        }
    }
}
