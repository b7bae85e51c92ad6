/*
 * Mutable per-network record of fluid volume, medium, phase, temperature, pressures, flow limits
 * and leak openings, tagged with a schema version. Derived flags read these values, and Clone
 * gives an independent copy whose properties can be changed without touching the source.
 */
using Vintagestory.API.Datastructures;

namespace IndustrialStory.PipeNetwork.Model;

public sealed class PipeNetworkState
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public double VolumeLitres { get; set; }
    public double CapacityLitres { get; set; }
    public string? MediumCode { get; set; }
    public PipeMediumPhase Phase { get; set; }
    /// <summary>
    /// Starts at 20 °C rather than 0, so a new state has a room-temperature reading before any
    /// medium sets one.
    /// </summary>
    public double TemperatureCelsius { get; set; } = 20d;
    public double Pressure { get; set; }
    public double FeedPressure { get; set; }
    public double VolumetricFlowLitresPerSecond { get; set; }
    public double MaxVolumetricFlowLitresPerSecond { get; set; }
    public double MaxVolumetricFlowLitresPerGameHour { get; set; }
    /// <summary>
    /// Infinity means the network never bursts until a finite limit is assigned.
    /// </summary>
    public double BurstPressure { get; set; } = double.PositiveInfinity;
    public int OpeningsCount { get; set; }

    public bool IsLiquid => Phase == PipeMediumPhase.Liquid;
    public bool IsLeaking => OpeningsCount > 0;
    /// <summary>
    /// Volumes at or below 0.0001 litres count as empty, so rounding residue alone does not keep a
    /// state meaningful; a set medium code does.
    /// </summary>
    public bool IsMeaningful => VolumeLitres > 0.0001 || !string.IsNullOrEmpty(MediumCode);

    /// <summary>
    /// Copies all settable properties, including SchemaVersion and FeedPressure, which the snapshot
    /// leaves out.
    /// </summary>
    public PipeNetworkState Clone() => new PipeNetworkState
    {
        SchemaVersion = SchemaVersion,
        VolumeLitres = VolumeLitres,
        CapacityLitres = CapacityLitres,
        MediumCode = MediumCode,
        Phase = Phase,
        TemperatureCelsius = TemperatureCelsius,
        Pressure = Pressure,
        FeedPressure = FeedPressure,
        VolumetricFlowLitresPerSecond = VolumetricFlowLitresPerSecond,
        MaxVolumetricFlowLitresPerSecond = MaxVolumetricFlowLitresPerSecond,
        MaxVolumetricFlowLitresPerGameHour = MaxVolumetricFlowLitresPerGameHour,
        BurstPressure = BurstPressure,
        OpeningsCount = OpeningsCount,
    };
}
