// Stand-in for the Vintage Story API (Vintagestory.API.Config): game-wide constants, written from the mod's callers.
namespace Vintagestory.API.Config
{
    public static class GlobalConstants
    {
        /// <summary>The domain of asset codes that name none.</summary>
        public const string DefaultDomain = "game";

        /// <summary>Chat group id meaning "whichever chat tab the player has open".</summary>
        public const int CurrentChatGroup = -1;

        /// <summary>Stack attribute subtrees that do not make two stacks different (for merging and comparing).</summary>
        public static string[] IgnoredStackAttributes = { "temperature", "toolMode", "renderVariant", "transitionstate" };
    }
}
