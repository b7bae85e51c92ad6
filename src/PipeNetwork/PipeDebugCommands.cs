/*
 * Registers a chat command, limited by privilege, that takes a medium name and an optional volume
 * and passes them to the injection helper for the block the player is looking at. The handler
 * checks, in order, that the caller is a player, that a block is targeted, that the medium
 * resolves and that the volume is positive. It returns an error at the first failed check. The
 * helper's message becomes the success or error reply.
 */
using IndustrialStory.PipeNetwork.Model;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace IndustrialStory.PipeNetwork
{
    /// <summary>
    /// Debug command that pushes a chosen volume of a medium into the pipe
    /// network or gasometer the player is looking at.
    /// </summary>
    public static class PipeDebugCommands
    {
        private const double DefaultLitres = 100.0;

        public static void Register(ICoreServerAPI sapi)
        {
            sapi.ChatCommands
                .Create("amgasfill")
                .WithDescription("Debug: inject gas into the pipe network or gasometer you are looking at")
                .RequiresPrivilege(Privilege.gamemode)
                .WithArgs(
                    sapi.ChatCommands.Parsers.Word("gas"),
                    sapi.ChatCommands.Parsers.OptionalFloat("litres", 0f))
                .HandleWith(args => Fill(sapi, args));
        }

        private static TextCommandResult Fill(ICoreServerAPI sapi, TextCommandCallingArgs args)
        {
            if (args.Caller.Player is not IServerPlayer player) return TextCommandResult.Error("Must be run by a player");

            BlockPos target = player.CurrentBlockSelection?.Position;
            if (target == null) return TextCommandResult.Error("Look at a pipe or gasometer first");

            // Bare names get the mod's domain added before lookup; on failure, the reply lists
            // every registered medium code.
            if (!PipeGasInjection.TryResolveMedium((string)args[0], out string mediumCode, out _))
            {
                return TextCommandResult.Error($"Unknown medium '{args[0]}'. Registered: {string.Join(", ", PipeGasInjection.MediumCodes())}");
            }

            // The parser's default of 0 is never used. An omitted argument means 100 L, while an
            // explicit 0 or negative value is kept and then rejected on the next line.
            double litres = args.Parsers[1].IsMissing ? DefaultLitres : (float)args[1];
            if (litres <= 0) return TextCommandResult.Error("Litres must be positive");

            string message;
            return PipeGasInjection.TryInject(sapi, target, mediumCode, litres, out message) ? TextCommandResult.Success(message) : TextCommandResult.Error(message);
        }
    }
}
