/*
 * Not-found exception whose message quotes the requested map id.
 */
using System;

namespace WelveLia.Application.Exceptions.Concrete.ObjectNotFoundExceptions;

public class MapNotFoundException : EvvivioObjectNotFoundException
{
    public MapNotFoundException(Guid mapId) : base($"Map with ID '{mapId}' not found.") { }
}
