/*
 * Reads and checks the pipe settings a block declares under attributes.pipeNetwork, giving either
 * validated node properties or the Invalid placeholder. Each rejected check is logged with the
 * block code and a reason.
 */
using Vintagestory.API.Common;

namespace IndustrialStory.PipeNetwork.Model;

public sealed record PipeNodeProperties(
    double VolumeLitres,
    double MaxVolumetricFlowLitresPerGameHour,
    double BurstPressure,
    bool CanBurst)
{
    /// <summary>
    /// Fallback with no volume, no throughput and no bursting, handed out whenever parsing fails.
    /// </summary>
    public static readonly PipeNodeProperties Invalid = new PipeNodeProperties(
        0,
        0,
        double.PositiveInfinity,
        false);

    public const int CurrentSchemaVersion = 2;

    public static bool TryFromBlock(
        Block block,
        ILogger logger,
        out PipeNodeProperties properties)
    {
        // Set first so the out value is defined on every early return.
        properties = Invalid;

        var attributes = block.Attributes?["pipeNetwork"];
        if (attributes?.Exists != true)
        {
            return Fail("missing attributes.pipeNetwork", block, logger);
        }

        // Defaults to 0, so a missing schemaVersion is rejected like a wrong one.
        int schemaVersion = attributes["schemaVersion"].AsInt(0);
        if (schemaVersion != CurrentSchemaVersion)
        {
            return Fail($"unsupported schemaVersion {schemaVersion}", block, logger);
        }

        // Missing keys read as -1, so an absent volume fails the nonnegative check; a volume of
        // exactly 0 is accepted.
        double volume = attributes["volumeLitres"].AsFloat(-1);
        double throughput = attributes["maxVolumetricFlowLitresPerGameHour"].AsFloat(-1);
        bool canBurst = attributes["canBurst"].AsBool(false);
        // burstPressure is read only when canBurst is true; otherwise infinity stands in and any
        // burstPressure key is ignored.
        double burstPressure = canBurst
            ? attributes["burstPressure"].AsFloat(-1)
            : double.PositiveInfinity;

        if (volume < 0)
        {
            return Fail("volumeLitres must be nonnegative", block, logger);
        }

        if (throughput <= 0)
        {
            return Fail(
                "maxVolumetricFlowLitresPerGameHour must be positive",
                block,
                logger);
        }

        // Example: canBurst true with no burstPressure key reads -1 and is rejected.
        if (canBurst && burstPressure <= 0)
        {
            return Fail(
                "burstPressure must be positive when canBurst is true",
                block,
                logger);
        }

        properties = new PipeNodeProperties(
            volume,
            throughput,
            burstPressure,
            canBurst);
        return true;
    }

    /// <summary>
    /// Logs and returns false so each check can end with a single return Fail(...).
    /// </summary>
    private static bool Fail(
        string reason,
        Block block,
        ILogger logger)
    {
        logger.Error(
            "[IndustrialStory] Invalid pipe attributes on {0}: {1}",
            block.Code,
            reason);
        return false;
    }
}
