// Stand-in for the Vintage Story API (Vintagestory.API.Config): facts about the running client, written from the mod's callers.
namespace Vintagestory.API.Config
{
    public static class RuntimeEnv
    {
        /// <summary>The user's GUI scale; 1 unless the host sets another.</summary>
        public static float GUIScale = 1f;
    }
}
