/*
 * Exposes one process-wide gas registry shared by all callers.
 */
namespace IndustrialStory;

public static class GasSystem
{
    public static GasRegistry Registry { get; } = new();
}
