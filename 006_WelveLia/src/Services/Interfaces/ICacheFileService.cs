/*
 * Two records pair a SourceRequest with a generic payload T.
 */
using WelveLia.InputModels;

namespace WelveLia.Services.Interfaces;

public record CacheFileRequest<T>(SourceRequest SourceData, T Data)
{
}

public record CacheExistFileRequest<T>(SourceRequest CacheSourceConfig, T Data)
{
}
