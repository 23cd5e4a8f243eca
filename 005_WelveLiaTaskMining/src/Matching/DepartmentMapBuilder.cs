/*
 * Maps each trace id, as text, to its recorder's department and recorder id. The first query reads
 * metadata rows that link trace ids to recorder ids. The second query loads those recorders. The
 * two results are joined in memory. Traces with no metadata, or whose recorder is not found, get
 * no entry.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Matching
{
    public class DepartmentMapBuilder
    {
        private readonly TaskMiningDbContext _context;
        private const string NoDepartment = "NO_DEPARTMENT";

        public DepartmentMapBuilder(TaskMiningDbContext context)
        {
            _context = context;
        }

        public async Task<IReadOnlyDictionary<string, RecorderAttributes>> BuildAsync(
            IReadOnlyCollection<int> traceIds,
            CancellationToken cancellationToken)
        {
            // Rows missing either id are filtered out in the query, so the non-null assertions in
            // the projection hold.
            var traceRecords = await _context.RecorderMetadata
                .Where(metadata => metadata.UserTaskRecordId.HasValue && metadata.RecorderId.HasValue && traceIds.Contains(metadata.UserTaskRecordId.Value))
                .Select(metadata => new
                {
                    TraceId = metadata.UserTaskRecordId!.Value,
                    RecorderId = metadata.RecorderId!.Value
                })
                .ToListAsync(cancellationToken);

            // With no matching metadata, an empty map is returned and the recorder query is
            // skipped.
            if (traceRecords.Count == 0)
            {
                return new Dictionary<string, RecorderAttributes>();
            }

            var recorderIds = traceRecords
                .Select(row => row.RecorderId)
                .Distinct()
                .ToList();

            var recorders = await _context.Recorders
                .Where(recorder => recorderIds.Contains(recorder.Id))
                .Select(recorder => new
                {
                    recorder.Id,
                    recorder.Department
                })
                .ToListAsync(cancellationToken);

            var recorderLookup = recorders.ToDictionary(recorder => recorder.Id);
            var result = new Dictionary<string, RecorderAttributes>();

            foreach (var row in traceRecords)
            {
                if (recorderLookup.TryGetValue(row.RecorderId, out var recorder))
                {
                    // A blank or whitespace department becomes NO_DEPARTMENT, so every entry has a
                    // non-empty label.
                    var department = string.IsNullOrWhiteSpace(recorder.Department)
                        ? NoDepartment
                        : recorder.Department;

                    // The key is the id as decimal text, for example 42 becomes "42". If a trace
                    // has several metadata rows, the last one processed wins.
                    result[row.TraceId.ToString()] = new RecorderAttributes(department, row.RecorderId);
                }
            }

            return result;
        }
    }
}
