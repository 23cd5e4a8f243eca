/*
 * Turns an imported ExportMap into an array of map commands for the given import context.
 */
using WelveLia.Application.Commands.Map;
using WelveLia.Common.Interfaces;
using WelveLia.PmmCore.Schema;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public interface IMapImportCommandsFactory : IScopedService
{
    BaseMapCommand[] Create(MapImportContext context, ExportMap importedMap);
}
