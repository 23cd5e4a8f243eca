/*
 * Fills in department and recorder id on a run's trace rows that have no recorder yet. It loads
 * those rows and parses their text trace ids to integers. DepartmentMapBuilder supplies the
 * matching attributes, which are copied onto matched rows. All changes are saved in one call.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Matching
{
    public class TraceUserMatchingService
    {
        private readonly TaskMiningDbContext _context;
        private readonly DepartmentMapBuilder _departmentMapBuilder;

        public TraceUserMatchingService(TaskMiningDbContext context, DepartmentMapBuilder departmentMapBuilder)
        {
            _context = context;
            _departmentMapBuilder = departmentMapBuilder;
        }

        public async Task MatchAsync(int runId, CancellationToken cancellationToken)
        {
            var traceRows = await _context.TraceTimes
                .Where(trace => trace.RunId == runId && trace.RecorderId == null)
                .ToListAsync(cancellationToken);

            if (traceRows.Count == 0)
            {
                return;
            }

            // Non-integer trace ids are dropped here. Their rows find no map entry and stay
            // unchanged.
            var traceIds = traceRows
                .Select(trace => trace.TraceId)
                .Where(traceId => int.TryParse(traceId, out _))
                .Select(traceId => int.Parse(traceId))
                .Distinct()
                .ToList();

            var departmentMap = await _departmentMapBuilder.BuildAsync(traceIds, cancellationToken);

            foreach (var traceRow in traceRows)
            {
                // The lookup uses the raw text. "007" parses to 7 and is mapped under "7", so that
                // row is not matched.
                if (departmentMap.TryGetValue(traceRow.TraceId, out var attributes))
                {
                    traceRow.Department = attributes.Department;
                    traceRow.RecorderId = attributes.RecorderId;
                }
            }

            await _context.SaveChangesAsync(cancellationToken);
        }
    }
}
