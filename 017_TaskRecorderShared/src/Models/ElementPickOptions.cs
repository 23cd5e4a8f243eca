/*
 * Init-only record of two flags, compared by value as records are.
 */
namespace TaskRecorder.Shared.Models
{
    public sealed record ElementPickOptions
    {
        public bool RootElementOnly { get; init; }
        public bool IgnoreCurrentProcess { get; init; }
    }
}
