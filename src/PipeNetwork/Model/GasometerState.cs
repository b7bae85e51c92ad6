/*
 * Keeps one gasometer's contents as a single medium code, a volume and a temperature, plus a
 * running vented total. Store takes in a medium only when the tank is empty or holds the same
 * code, ignoring case. It caps the amount at the remaining capacity and mixes temperatures by
 * volume through PipeNetworkMath.WeightedTemperature. Draw removes at most what is held and resets
 * to empty once the volume falls near zero. Write and Read keep every field under prefixed
 * attribute keys with a schema version, and Read starts from an empty state when that version does
 * not match.
 */
using System;
using Vintagestory.API.Datastructures;

namespace IndustrialStory.PipeNetwork.Model;

/// The contents of a IndustrialGasometer, one per placed block as
/// block-entity attributes.
///
/// It keeps its own amount/medium/temperature, adjusted as whole
/// litres flow in and out.
public sealed class GasometerState
{
    public const int CurrentSchemaVersion = 1;
    private const string Prefix = "industrialstoryGasometer";
    private const double Epsilon = 0.0001;

    /// Medium currently stored. Null when VolumeLitres is zero.
    public string? MediumCode { get; set; }

    public double VolumeLitres { get; set; }
    public double TemperatureCelsius { get; set; } = 20;

    public double VentedLitres { get; set; }

    /// <summary>
    /// Either condition alone counts as empty, so a state with volume but no medium code accepts
    /// any medium.
    /// </summary>
    public bool IsEmpty => VolumeLitres <= Epsilon || string.IsNullOrEmpty(MediumCode);

    /// <summary>
    /// For example, 250 L in a 1000 L tank gives 0.25; a near-zero capacity gives 0 instead of
    /// dividing, and the clamp shows an overfull tank as 1.
    /// </summary>
    public double FillFraction(double capacityLitres)
        => capacityLitres <= Epsilon ? 0 : Math.Clamp(VolumeLitres / capacityLitres, 0, 1);

    public bool Accepts(string? mediumCode)
        => IsEmpty || string.Equals(MediumCode, mediumCode, StringComparison.OrdinalIgnoreCase);

    /// Returns how much of <paramref name="litres"/> was accepted
    /// (bounded by remaining capacity) in this one call.
    public double Store(string? mediumCode, double litres, double temperatureCelsius, double capacityLitres)
    {
        if (litres <= Epsilon || !Accepts(mediumCode)) return 0;
        // With capacity 1000, volume 900 and 250 offered, 100 is accepted; the inner Max keeps an
        // overfull tank from producing a negative amount.
        double accepted = Math.Min(litres, Math.Max(0, capacityLitres - VolumeLitres));
        if (accepted <= Epsilon) return 0;
        // Temperature is mixed before the volume grows, because the weighting needs the old
        // volume: 100 L at 20 °C plus 100 L at 60 °C gives 40 °C.
        TemperatureCelsius = PipeNetworkMath.WeightedTemperature(VolumeLitres, TemperatureCelsius, accepted, temperatureCelsius);
        VolumeLitres += accepted;
        MediumCode = mediumCode;
        return accepted;
    }

    /// Returns how much actually left (bounded by what is contained).
    public double Draw(double litres)
    {
        if (litres <= Epsilon || IsEmpty) return 0;
        double drawn = Math.Min(litres, VolumeLitres);
        VolumeLitres -= drawn;
        // Clear resets the medium and returns the temperature to 20 °C, but VentedLitres is kept.
        if (VolumeLitres <= Epsilon) Clear();
        return drawn;
    }

    public void Clear()
    {
        VolumeLitres = 0;
        MediumCode = null;
        TemperatureCelsius = 20;
    }

    public void Write(ITreeAttribute tree)
    {
        tree.SetInt($"{Prefix}Version", CurrentSchemaVersion);
        // A null medium is written as an empty string, and Read turns it back into null.
        tree.SetString($"{Prefix}Medium", MediumCode ?? "");
        tree.SetDouble($"{Prefix}VolumeLitres", VolumeLitres);
        tree.SetDouble($"{Prefix}TemperatureCelsius", TemperatureCelsius);
        tree.SetDouble($"{Prefix}VentedLitres", VentedLitres);
    }

    public static GasometerState Read(ITreeAttribute tree)
    {
        var state = new GasometerState();
        // A missing or different version returns all defaults and ignores every stored value.
        if (tree.GetInt($"{Prefix}Version", 0) != CurrentSchemaVersion) return state;
        string code = tree.GetString($"{Prefix}Medium", "");
        state.MediumCode = string.IsNullOrEmpty(code) ? null : code;
        state.VolumeLitres = Math.Max(0, tree.GetDouble($"{Prefix}VolumeLitres", 0));
        state.TemperatureCelsius = tree.GetDouble($"{Prefix}TemperatureCelsius", 20);
        state.VentedLitres = Math.Max(0, tree.GetDouble($"{Prefix}VentedLitres", 0));
        // A near-zero volume is cleared so that no medium code or temperature remains on an empty
        // tank.
        if (state.VolumeLitres <= Epsilon) state.Clear();
        return state;
    }
}
