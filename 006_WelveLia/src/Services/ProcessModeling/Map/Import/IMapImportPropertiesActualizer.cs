/*
 * Actualizes an imported map's properties against a Configuration, asynchronously and with
 * cancellation.
 */
using WelveLia.Common.Interfaces;
using WelveLia.PmmCore.Schema;

namespace WelveLia.Services.ProcessModeling.Map.Import;

using System.Threading;
using System.Threading.Tasks;

public interface IMapImportPropertiesActualizer : IScopedService
{
    Task Actualize(ExportMap importedMap, Configuration config, CancellationToken cancelToken);
}
