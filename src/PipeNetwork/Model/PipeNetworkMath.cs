using System;

namespace IndustrialStory.PipeNetwork.Model;

/// Pure formulas (mass/volume) used by the block
/// behaviours and network service.
public static class PipeNetworkMath
{
    private const double Epsilon = 0.0001;

    /// Pressure is the fill ratio, never below zero.
    ///
    /// A LIQUID network already at or over its capacity instead reports
    /// its feed pressure directly, so a full liquid network still shows
    /// how strong its producer is. Below capacity stays fill-ratio-based,
    /// same as gas.
    public static double ComputePressure(PipeNetworkState state)
    {
        // Zero capacity or no volume gives 0, which also avoids dividing by zero.
        if (state.CapacityLitres <= Epsilon || state.VolumeLitres <= Epsilon) return 0;
        if (state.IsLiquid && state.VolumeLitres >= state.CapacityLitres - Epsilon)
            return Math.Max(0, state.FeedPressure);
        // This is not clamped above 1, so 150 L in 100 L of capacity gives 1.5.
        return Math.Max(0, state.VolumeLitres / state.CapacityLitres);
    }

    public static double WeightedTemperature(double firstVolume, double firstTemperature, double secondVolume, double secondTemperature)
    {
        double total = firstVolume + secondVolume;
        // A near-zero total returns 20 °C, the same default used by an empty gasometer.
        return total <= Epsilon
            ? 20
            : (firstVolume * firstTemperature + secondVolume * secondTemperature) / total;
    }

    /// <summary>
    /// Volume is split by capacity share. With 90 L over a total capacity of 300, a fragment of 100
    /// gets 30 L.
    /// </summary>
    public static double ProportionalVolume(double totalVolume, double fragmentCapacity, double totalCapacity)
        => totalCapacity <= Epsilon ? 0 : totalVolume * fragmentCapacity / totalCapacity;

    public static double LitresPerSecondFromGameHourRate(
        double litresPerGameHour,
        double speedOfTime,
        double calendarSpeedMultiplier)
    {
        // Negative inputs count as 0. With 3600 L per game hour, speedOfTime 60 and multiplier 1,
        // this gives 60 L/s.
        return Math.Max(0, litresPerGameHour)
               * Math.Max(0, speedOfTime)
               * Math.Max(0, calendarSpeedMultiplier)
               / 3600d;
    }

    public static double LitresPerGameHourFromSecondRate(
        double litresPerSecond,
        double speedOfTime,
        double calendarSpeedMultiplier)
    {
        double gameHoursPerSecond =
            Math.Max(0, speedOfTime) * Math.Max(0, calendarSpeedMultiplier);

        // When no game time passes, this returns 0 instead of dividing by zero.
        return gameHoursPerSecond <= Epsilon
            ? 0
            : Math.Max(0, litresPerSecond) * 3600d / gameHoursPerSecond;
    }

    public static bool NearlyEqual(double first, double second, double epsilon = Epsilon)
        => Math.Abs(first - second) <= epsilon;
}
