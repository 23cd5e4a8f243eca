/*
 * Builds an ExportMap schema object synchronously from a MapExportContext.
 */
using WelveLia.Common.Interfaces;
using WelveLia.PmmCore.Schema;

namespace WelveLia.Services.ProcessModeling.Map.Export;

public interface IExportMapFactory : IScopedService
{
    ExportMap Create(MapExportContext context);
}
