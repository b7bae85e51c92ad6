using System;
using System.Linq;
using Vintagestory.API.Common;

namespace IndustrialStory.PipeNetwork.Blocks
{
    /// <summary>
    /// The gas-burning attributes of a gas lamp block, read from its <c>gasLamp</c> JSON
    /// attributes so the same logic can serve differently-sized lamps. A lamp with no valid
    /// attributes refuses placement instead of inheriting an invented supply.
    ///
    /// The buffer (<see cref="BufferLitres"/>) is a reservoir the lamp holds; the burn rate
    /// (<see cref="BurnLitresPerGameHour"/>) is what it consumes over time once lit. Both are
    /// measured in litres.
    ///
    /// <see cref="FuelGases"/> lists the domain-qualified gas codes the lamp is willing to burn.
    /// </summary>
    public sealed record GasLampProperties(
        double BufferLitres,
        double BurnLitresPerGameHour,
        string[] FuelGases)
    {
        /// <summary>The schema version this mod build reads.</summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>Shared invalid attributes: no buffer, no burn rate, and no fuel.</summary>
        public static readonly GasLampProperties Invalid = new(0, 0, []);

        /// <summary>
        /// Whether <paramref name="mediumCode"/> is a gas the lamp burns (case-insensitive).
        /// </summary>
        public bool Burns(string mediumCode)
            => mediumCode != null &&
               FuelGases.Contains(mediumCode, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads and validates the lamp's attributes. Missing attributes, a schema version other
        /// than <see cref="CurrentSchemaVersion"/>, a non-positive buffer or burn rate, an empty
        /// fuel list, or a fuel gas without a domain all log an error and yield
        /// <see cref="Invalid"/>.
        /// </summary>
        public static bool TryFromBlock(Block block, ILogger logger, out GasLampProperties properties)
        {
            // Assigning Invalid up front means every early Fail leaves the out value Invalid.
            properties = Invalid;

            var gasLamp = block.Attributes?["gasLamp"];
            // This test covers both a block with no attributes and one without a gasLamp entry.
            if (gasLamp?.Exists != true)
                return Fail("missing attributes.gasLamp", block, logger);

            // A missing schema version reads as 0 and is refused below.
            var schemaVersion = gasLamp["schemaVersion"].AsInt(0);
            if (schemaVersion != CurrentSchemaVersion)
                return Fail($"unsupported schemaVersion {schemaVersion}", block, logger);

            // The default of -1 makes a missing value fail the positivity checks below.
            var bufferLitres = gasLamp["bufferLitres"].AsFloat(-1);
            var burnLitresPerGameHour = gasLamp["burnLitresPerGameHour"].AsFloat(-1);
            // Null entries are dropped. A missing array becomes empty and is rejected below.
            var fuelGases = gasLamp["fuelGases"].AsArray<string>()?.OfType<string>().ToArray() ?? [];

            if (bufferLitres <= 0)
                return Fail("bufferLitres must be positive", block, logger);
            if (burnLitresPerGameHour <= 0)
                return Fail("burnLitresPerGameHour must be positive", block, logger);
            if (fuelGases.Length == 0)
                return Fail("fuelGases must list at least one gas", block, logger);
            // Each fuel must carry a domain, e.g. "mydomain:gas" passes while a bare "gas" fails.
            // Burns compares these codes case-insensitively.
            foreach (var gas in fuelGases)
                if (!gas.Contains(':'))
                    return Fail($"fuel gas '{gas}' must be domain-qualified", block, logger);

            // The float values widen to the record's double fields.
            properties = new GasLampProperties(bufferLitres, burnLitresPerGameHour, fuelGases);
            return true;
        }

        private static bool Fail(string reason, Block block, ILogger logger)
        {
            // The block code is logged so that the faulty asset can be located. Returning false
            // lets callers write "return Fail(...)".
            logger.Error(
                "[IndustrialStory] Invalid gas lamp attributes on {0}: {1}",
                block.Code, reason);
            return false;
        }
    }
}
