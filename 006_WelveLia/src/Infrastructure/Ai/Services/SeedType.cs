/*
 * Two seed directions, top-down and bottom-up. TopDown is the default value.
 */
namespace WelveLia.Infrastructure.Ai.Services;

public enum SeedType
{
    TopDown,
    BottomUp
}
