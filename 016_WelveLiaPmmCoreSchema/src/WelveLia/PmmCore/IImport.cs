/*
 * Defines an import contract that reads a Stream into a PSImportModel; importChildMap defaults to
 * false.
 */
using System.IO;

namespace WelveLia.PmmCore
{
    public interface IImport
    {
        PSImportModel GetImportModel(Stream data, bool importChildMap = false);
    }
}
