/*
 * Imports an exported map's comments into the given import context, asynchronously and with
 * cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.Common.Interfaces;
using WelveLia.PmmCore.Schema;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public interface IMapCommentsImporter : IScopedService
{
    Task Import(MapImportContext context, IEnumerable<ExportComment> comments, CancellationToken cancelToken);
}
