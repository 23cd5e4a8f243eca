/*
 * Contract for turning an arbitrary object into the bytes of an export file, asynchronously.
 */
using System.Threading.Tasks;

namespace WelveLia.Shared.Interfaces;

public interface IExport
{
    Task<byte[]> GetExportFileByteArray(object data);
}
