/*
 * Saves a network's PipeNetworkState into tree attributes under "industrialPipe"-prefixed keys and
 * restores it. Write does nothing for a null state; otherwise it stores a schema version and every
 * field, writing a null medium as an empty string. Read returns null for a missing or different
 * version, or for a near-zero volume with no medium. Otherwise it rebuilds the state, clamping
 * negative numeric fields to zero but leaving phase and temperature as stored.
 */
using IndustrialStory.PipeNetwork.Model;
using System;
using Vintagestory.API.Datastructures;

namespace IndustrialStory.PipeNetwork.Serialization;

public static class PipeNetworkStateSerializer
{
    private const string Prefix = "industrialPipe";

    public static void Write(ITreeAttribute tree, PipeNetworkState? state)
    {
        // A null state writes nothing, so any keys already in the tree stay as they were.
        if (state == null) return;
        tree.SetInt($"{Prefix}StateVersion", PipeNetworkState.CurrentSchemaVersion);
        tree.SetDouble($"{Prefix}VolumeLitres", state.VolumeLitres);
        tree.SetString($"{Prefix}Medium", state.MediumCode ?? "");
        tree.SetInt($"{Prefix}Phase", (int)state.Phase);
        tree.SetDouble($"{Prefix}TemperatureCelsius", state.TemperatureCelsius);
        tree.SetDouble($"{Prefix}FeedPressure", state.FeedPressure);
        tree.SetDouble($"{Prefix}CapacityLitres", state.CapacityLitres);
        tree.SetDouble($"{Prefix}Pressure", state.Pressure);
        tree.SetDouble($"{Prefix}FlowLitresPerSecond", state.VolumetricFlowLitresPerSecond);
        tree.SetDouble($"{Prefix}MaxFlowLitresPerSecond", state.MaxVolumetricFlowLitresPerSecond);
        tree.SetDouble($"{Prefix}MaxFlowLitresPerGameHour", state.MaxVolumetricFlowLitresPerGameHour);
        tree.SetInt($"{Prefix}OpeningsCount", state.OpeningsCount);
    }

    public static PipeNetworkState? Read(ITreeAttribute tree)
    {
        // Treat a corrupt negative value as empty rather than as stored
        // negative mass. An unknown schema is not guessed at.
        if (tree.GetInt($"{Prefix}StateVersion", 0) != PipeNetworkState.CurrentSchemaVersion) return null;
        double volume = Math.Max(0, tree.GetDouble($"{Prefix}VolumeLitres", 0));
        string code = tree.GetString($"{Prefix}Medium", "");
        // Null is returned only when both are absent: 0 L with "" gives null, but a medium with
        // zero volume, or volume with no medium, still yields a state.
        if (volume <= 0.0001 && string.IsNullOrEmpty(code)) return null;
        return new PipeNetworkState
        {
            VolumeLitres = volume,
            MediumCode = string.IsNullOrEmpty(code) ? null : code,
            Phase = (PipeMediumPhase)tree.GetInt($"{Prefix}Phase", 0),
            TemperatureCelsius = tree.GetDouble($"{Prefix}TemperatureCelsius", 20),
            FeedPressure = Math.Max(0, tree.GetDouble($"{Prefix}FeedPressure", 0)),
            CapacityLitres = Math.Max(0, tree.GetDouble($"{Prefix}CapacityLitres", 0)),
            Pressure = Math.Max(0, tree.GetDouble($"{Prefix}Pressure", 0)),
            VolumetricFlowLitresPerSecond = Math.Max(0, tree.GetDouble($"{Prefix}FlowLitresPerSecond", 0)),
            MaxVolumetricFlowLitresPerSecond = Math.Max(0, tree.GetDouble($"{Prefix}MaxFlowLitresPerSecond", 0)),
            MaxVolumetricFlowLitresPerGameHour = Math.Max(0, tree.GetDouble($"{Prefix}MaxFlowLitresPerGameHour", 0)),
            OpeningsCount = Math.Max(0, tree.GetInt($"{Prefix}OpeningsCount", 0))
        };
    }
}
