// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): the six block faces, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    public enum EnumAxis
    {
        X,
        Y,
        Z
    }

    /// <summary>
    /// One of the six faces of a block. North is -Z, east +X, south +Z, west -X, up +Y, down -Y.
    /// There is one instance per face, so faces compare by reference.
    /// </summary>
    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new BlockFacing("north", 0, 2, 1, new Vec3i(0, 0, -1), EnumAxis.Z);
        public static readonly BlockFacing EAST = new BlockFacing("east", 1, 3, 0, new Vec3i(1, 0, 0), EnumAxis.X);
        public static readonly BlockFacing SOUTH = new BlockFacing("south", 2, 0, 3, new Vec3i(0, 0, 1), EnumAxis.Z);
        public static readonly BlockFacing WEST = new BlockFacing("west", 3, 1, 2, new Vec3i(-1, 0, 0), EnumAxis.X);
        public static readonly BlockFacing UP = new BlockFacing("up", 4, 5, -1, new Vec3i(0, 1, 0), EnumAxis.Y);
        public static readonly BlockFacing DOWN = new BlockFacing("down", 5, 4, -1, new Vec3i(0, -1, 0), EnumAxis.Y);

        /// <summary>All faces, in <see cref="Index"/> order.</summary>
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

        public static readonly BlockFacing[] HORIZONTALS = { NORTH, EAST, SOUTH, WEST };

        // The horizontal faces by angle: 0° east, 90° north, 180° west, 270° south.
        private static readonly BlockFacing[] HorizontalsByAngle = { EAST, NORTH, WEST, SOUTH };

        private readonly int oppositeIndex;

        private BlockFacing(string code, int index, int oppositeIndex, int horizontalAngleIndex, Vec3i normal, EnumAxis axis)
        {
            Code = code;
            Index = index;
            this.oppositeIndex = oppositeIndex;
            HorizontalAngleIndex = horizontalAngleIndex;
            Normali = normal;
            Axis = axis;
        }

        /// <summary>"north", "east", "south", "west", "up" or "down".</summary>
        public string Code { get; }

        /// <summary>0 to 5: north, east, south, west, up, down.</summary>
        public int Index { get; }

        /// <summary>Index in the angle order east (0°), north, west, south; -1 for up and down.</summary>
        public int HorizontalAngleIndex { get; }

        public Vec3i Normali { get; }
        public EnumAxis Axis { get; }

        public BlockFacing Opposite => ALLFACES[oppositeIndex];

        public bool IsHorizontal => Index <= 3;

        /// <summary>The next horizontal face clockwise seen from above (north to east); up and down stay.</summary>
        public BlockFacing GetCW() => IsHorizontal ? HorizontalsByAngle[GameMath.Mod(HorizontalAngleIndex - 1, 4)] : this;

        /// <summary>The face with this code (any case), or null.</summary>
        public static BlockFacing FromCode(string code)
        {
            if (code == null) return null;
            return ALLFACES.FirstOrDefault(face => string.Equals(face.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The face whose code starts with this letter (n, e, s, w, u, d; any case), or null.</summary>
        public static BlockFacing FromFirstLetter(char firstLetter)
        {
            char letter = char.ToLowerInvariant(firstLetter);
            return ALLFACES.FirstOrDefault(face => face.Code[0] == letter);
        }

        public static BlockFacing FromFirstLetter(string firstLetter)
            => string.IsNullOrEmpty(firstLetter) ? null : FromFirstLetter(firstLetter[0]);

        /// <summary>The horizontal face that an entity with this yaw sees, turned back towards it (yaw in radians: 0 looks north, π/2 west, π south).</summary>
        public static BlockFacing HorizontalFromYaw(float yaw)
            => HorizontalsByAngle[GameMath.Mod((int)Math.Round(yaw * GameMath.RAD2DEG / 90f) + 3, 4)];

        public override string ToString() => Code;
    }
}
