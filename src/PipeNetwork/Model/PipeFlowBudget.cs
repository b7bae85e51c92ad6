using System;

namespace IndustrialStory.PipeNetwork.Model;

/// Per-block flow budget: producers reserve ingress and consumers
/// reserve egress against one block's per-interval throughput cap,
/// each side counted separately.
///
/// Reserve is capped at what remains instead of an all-or-nothing
/// compare, so a producer drip-feeds up to the cap and a consumer gets
/// whatever fraction one actually managed to pull, every tick — nobody
/// stalls the whole tick just because the other side claimed its share
/// first.
public sealed class PipeFlowBudget
{
    private double intervalSeconds = 1d;
    private double producedLitres;
    private double consumedLitres;

    public double LastFlowLitresPerSecond { get; private set; }

    public double ReserveIngress(double requestedLitres, double limitLitresPerSecond)
    {
        // The cap uses the previous interval's length, 1 s before the first close. A limit of 10
        // L/s after a 0.5 s interval allows 5 L.
        double remaining = Math.Max(0d, limitLitresPerSecond * intervalSeconds - producedLitres);
        // A negative request reserves nothing. A partial grant is returned rather than refused.
        double reserved = Math.Min(Math.Max(0d, requestedLitres), remaining);
        producedLitres += reserved;
        return reserved;
    }

    public double ReserveEgress(double requestedLitres, double limitLitresPerSecond)
    {
        double remaining = Math.Max(0d, limitLitresPerSecond * intervalSeconds - consumedLitres);
        double reserved = Math.Min(Math.Max(0d, requestedLitres), remaining);
        consumedLitres += reserved;
        return reserved;
    }

    /// <summary>
    /// This returns reserved litres that were not moved. It never goes below zero.
    /// </summary>
    public void RefundIngress(double litres)
        => producedLitres = Math.Max(0, producedLitres - litres);

    public void RefundEgress(double litres)
        => consumedLitres = Math.Max(0, consumedLitres - litres);

    public double CloseInterval(double elapsedSeconds)
    {
        // The elapsed time is floored at 1 ms so the division never reaches zero.
        double elapsed = Math.Max(0.001, elapsedSeconds);
        // Flow is the larger side, not the sum. Moving 6 L in and 4 L out over 2 s gives 3 L/s.
        LastFlowLitresPerSecond = Math.Max(producedLitres, consumedLitres) / elapsed;
        producedLitres = 0;
        consumedLitres = 0;
        intervalSeconds = elapsed;
        return LastFlowLitresPerSecond;
    }
}
