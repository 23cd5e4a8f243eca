/*
 * Holds the recorder fields that policy filters are evaluated against.
 */
namespace WelveLia.Services.TaskMining
{
    public record RecorderDto(string RecorderGuid, string Department, string Position);
}
