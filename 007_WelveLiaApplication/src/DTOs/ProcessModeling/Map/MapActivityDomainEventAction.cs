/*
 * Kinds of change recorded for map activity events, numbered from 1.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public enum MapActivityDomainEventAction
{
    Created = 1,
    Updated,
    Deleted,
    Imported
}
