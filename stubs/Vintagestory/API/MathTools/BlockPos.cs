// Stand-in for the Vintage Story API (Vintagestory.API.MathTools): block positions, written from the mod's callers.
namespace Vintagestory.API.MathTools
{
    /// <summary>
    /// The position of a block: X, Y, Z in one dimension (0 is the normal world). Equal positions are equal
    /// objects and hash alike, so positions can key dictionaries. The methods without "Copy" change this position.
    /// </summary>
    public class BlockPos : IEquatable<BlockPos>
    {
        /// <summary>Height offset per dimension in <see cref="InternalY"/>.</summary>
        public const int DimensionBoundary = 32768;

        public int X;
        public int Y;
        public int Z;
        public int dimension;

        public BlockPos(int dim)
        {
            dimension = dim;
        }

        public BlockPos(int x, int y, int z) : this(x, y, z, 0) { }

        public BlockPos(int x, int y, int z, int dim)
        {
            X = x;
            Y = y;
            Z = z;
            dimension = dim;
        }

        /// <summary>Y with the dimension folded in, as the world stores it.</summary>
        public int InternalY => Y + dimension * DimensionBoundary;

        public BlockPos Set(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
            return this;
        }

        public BlockPos Add(int dx, int dy, int dz)
        {
            X += dx;
            Y += dy;
            Z += dz;
            return this;
        }

        public BlockPos Add(BlockFacing facing, int length = 1) => Add(facing.Normali.X * length, facing.Normali.Y * length, facing.Normali.Z * length);

        /// <summary>Moves this position one block towards <paramref name="facing"/>.</summary>

        public BlockPos Up(int dy = 1) => Add(0, dy, 0);

        public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);

        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz, dimension);

        public BlockPos AddCopy(BlockFacing facing, int length = 1) => Copy().Add(facing, length);

        public BlockPos UpCopy(int length = 1) => AddCopy(0, length, 0);
        public BlockPos DownCopy(int length = 1) => AddCopy(0, -length, 0);
        public BlockPos NorthCopy(int length = 1) => AddCopy(0, 0, -length);
        public BlockPos SouthCopy(int length = 1) => AddCopy(0, 0, length);
        public BlockPos EastCopy(int length = 1) => AddCopy(length, 0, 0);
        public BlockPos WestCopy(int length = 1) => AddCopy(-length, 0, 0);

        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public Vec3f ToVec3f() => new Vec3f(X, Y, Z);

        public int ManhattenDistance(BlockPos pos) => Math.Abs(X - pos.X) + Math.Abs(Y - pos.Y) + Math.Abs(Z - pos.Z);

        public bool Equals(BlockPos other) => other is not null && X == other.X && Y == other.Y && Z == other.Z && dimension == other.dimension;

        public override bool Equals(object obj) => obj is BlockPos other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);

        public override string ToString() => X + ", " + Y + ", " + Z + (dimension != 0 ? " : " + dimension : "");
    }
}
