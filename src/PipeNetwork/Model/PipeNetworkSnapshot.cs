/*
 * Immutable copy of a pipe network's reported values, built from a mutable PipeNetworkState by
 * FromState so callers can read values that later edits to that state will not change.
 */
namespace IndustrialStory.PipeNetwork.Model;

public sealed record PipeNetworkSnapshot(
    double VolumeLitres,
    double CapacityLitres,
    string? MediumCode,
    PipeMediumPhase Phase,
    double TemperatureCelsius,
    double Pressure,
    double VolumetricFlowLitresPerSecond,
    double MaxVolumetricFlowLitresPerSecond,
    double MaxVolumetricFlowLitresPerGameHour,
    double BurstPressure,
    int OpeningsCount)
{
    /// <summary>
    /// Copies every reported field one to one; SchemaVersion and FeedPressure are not carried into
    /// the snapshot.
    /// </summary>
    public static PipeNetworkSnapshot FromState(PipeNetworkState state)
    {
        return new PipeNetworkSnapshot(
            state.VolumeLitres,
            state.CapacityLitres,
            state.MediumCode,
            state.Phase,
            state.TemperatureCelsius,
            state.Pressure,
            state.VolumetricFlowLitresPerSecond,
            state.MaxVolumetricFlowLitresPerSecond,
            state.MaxVolumetricFlowLitresPerGameHour,
            state.BurstPressure,
            state.OpeningsCount);
    }
}
