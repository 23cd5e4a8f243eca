using MapsterMapper;
using System.Collections;

namespace WelveLia.Common.Extensions;

public static class MappingExtensions
{
    public static IEnumerable<TResult> MapTo<TResult>(this IEnumerable enumerable, IMapper mapper)
    {
        // The whole sequence is mapped eagerly in one call, and the result is an array typed as
        // IEnumerable.
        return mapper.Map<TResult[]>(enumerable);
    }
}
