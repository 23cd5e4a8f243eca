using System;

namespace WelveLia.Application.DTOs.ProcessModeling.Map
{
    /// <summary>
    /// Represents the subset of properties from an EventStore event DTO that are needed for conversion into an MapActivityDto. This is used to pass event data into map activity utility methods.
    /// </summary>
    /// <param name="EventId"></param>
    /// <param name="EventType"></param>
    /// <param name="Timestamp"></param>
    /// <param name="BranchId"></param>
    /// <param name="UserId"></param>
    /// <param name="EventData"></param>
    public record EventToActivityDto(Guid EventId, string EventType, DateTimeOffset Timestamp, Guid BranchId, string UserId, string EventData);

}
