using Vintagestory.API.Common;

namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>
    /// The tunables of a gasometer block, read from its <c>gasometer</c> JSON attributes. A gasometer with no valid
    /// attributes refuses placement.
    ///
    /// <see cref="CapacityLitres"/> is what the bell holds, <see cref="MaxVolumetricFlowLitresPerGameHour"/> the
    /// exchange with the pipes around it, and <see cref="HoldPressure"/> the pipe pressure above which it takes gas in
    /// and below which it delivers it.
    /// </summary>
    public sealed record GasometerProperties(
        double CapacityLitres,
        double MaxVolumetricFlowLitresPerGameHour,
        double HoldPressure)
    {
        /// <summary>The schema version this mod build reads.</summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>Shared invalid attributes: no capacity and no flow.</summary>
        public static readonly GasometerProperties Invalid = new(0, 0, 0);

        /// <summary>
        /// Reads and validates the gasometer's attributes. Missing attributes, a schema version other than
        /// <see cref="CurrentSchemaVersion"/>, or a non-positive capacity, flow or hold pressure log an error and yield
        /// <see cref="Invalid"/>.
        /// </summary>
        public static bool TryFromBlock(Block block, ILogger logger, out GasometerProperties properties)
        {
            // Every failing return leaves Invalid in the out parameter, so callers can use it even
            // when this returns false.
            properties = Invalid;

            var gasometer = block.Attributes?["gasometer"];
            // Covers both a block with no Attributes at all and one whose attributes lack the
            // gasometer key.
            if (gasometer?.Exists != true)
                return Fail("missing attributes.gasometer", block, logger);

            // A missing schemaVersion reads as 0, which never equals CurrentSchemaVersion, so it
            // is rejected as unsupported.
            var schemaVersion = gasometer["schemaVersion"].AsInt(0);
            if (schemaVersion != CurrentSchemaVersion)
                return Fail($"unsupported schemaVersion {schemaVersion}", block, logger);

            // The -1 defaults make a missing value fail the positive checks below. AsFloat yields
            // a float that is widened to double here.
            var capacityLitres = gasometer["capacityLitres"].AsFloat(-1);
            var maxFlow = gasometer["maxVolumetricFlowLitresPerGameHour"].AsFloat(-1);
            var holdPressure = gasometer["holdPressure"].AsFloat(-1);

            // Checks run in order, so only the first bad value is logged.
            if (capacityLitres <= 0)
                return Fail("capacityLitres must be positive", block, logger);
            if (maxFlow <= 0)
                return Fail("maxVolumetricFlowLitresPerGameHour must be positive", block, logger);
            if (holdPressure <= 0)
                return Fail("holdPressure must be positive", block, logger);

            properties = new GasometerProperties(capacityLitres, maxFlow, holdPressure);
            return true;
        }

        private static bool Fail(string reason, Block block, ILogger logger)
        {
            logger.Error("[IndustrialStory] Invalid gasometer attributes on {0}: {1}", block.Code, reason);
            return false;
        }
    }
}
