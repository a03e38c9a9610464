namespace WeldeRia.Digging
{
    /// <summary>
    /// What lies where under the mine, as noise.
    ///
    /// By distance from the wall: coal, then a band mixing peat and coal,
    /// then a band mostly of oil shale with some peat and coal, with veins of
    /// earth running all across them. Everything is a pure function of
    /// position, so the server and every client agree on what rock is where
    /// without anything being sent around.
    /// </summary>
    public static class RockMap
    {
        /// <summary>Height of the wall where it meets the ground, digits.</summary>
        public const int BaseWallX = 128;

        private const int CoalEnd   = 40;
        private const int PeatEnd   = 88;
        private const int BlendHalf = 6;
        private const int BlendCell = 12;
        private const int CoarseCell = 20;
        private const int FineCell   = 7;
        private const int TenthThreshold    = 166;
        private const int LowTwentiethThreshold = 72;
        private const int TwentiethThreshold = 177;

        // Noise value at or above which a cell is earth, per band.
        private static readonly int[] k_VeinThreshold = { 150, 154, 162 };

        public static RockType At(int x, int y, int z)
        {
            // Coarse and fine noise weighted 3:1, then divided by 4, so the result stays in [0,
            // 255].
            int vein = (Noise(x, y, z, CoarseCell, 20973) * 3 +
                        Noise(x, y, z, FineCell,   12043)) >> 2;

            int band = Band(x, y, z);
            // Earth wins in every band. k_VeinThreshold is indexed by band, so it needs an entry
            // for each of 0, 1 and 2.
            if (vein >= k_VeinThreshold[band]) return RockType.Earth;
            if (band == 0)                   return RockType.Coal;

            // Within a mixed band a second noise field picks the rock.
            int t = Second(x, y, z);
            if (band == 1)
            {
                // Band 1: up to 166 peat, above that coal.
                return t <= TenthThreshold ? RockType.Peat : RockType.Coal;
            }

            if (t > TwentiethThreshold) return RockType.Coal;
            // Band 2: above 177 coal, 73 to 177 shale, 72 and below peat.
            return t > LowTwentiethThreshold ? RockType.Shale : RockType.Peat;
        }

        /// <summary>Second noise field that picks the rock within a mixed band.</summary>
        private static int Second(int x, int y, int z) =>
            (Noise(x, y, z, CoarseCell, 31281) * 3 +
             Noise(x, y, z, FineCell,   5061)) >> 2;

        /// <summary>
        /// Which band the column lies in, by wall distance W = BaseWallX − x:
        /// 0 (coal) below 34, 1 (peat and coal) from 46 up to 82, 2 (mostly
        /// shale) from 94 on. In between, the two neighbouring bands blend
        /// into one another by noise.
        /// </summary>
        private static int Band(int x, int y, int z)
        {
            int wall = BaseWallX - x;
            if (wall < CoalEnd - BlendHalf)   return 0;   // coal throughout

            if (wall >= PeatEnd + BlendHalf) return 2;

            if (wall >= CoalEnd + BlendHalf && wall < PeatEnd - BlendHalf) return 1;

            // Only the two blend zones reach here: wall 34–45 blends band 0 into 1, and 82–93
            // blends band 1 into 2.
            int band = wall >= CoalEnd + BlendHalf ? 1 : 0;
            int end  = band == 0 ? CoalEnd : PeatEnd;

            // edge climbs from 0 to 233 across the 12-wide blend. Example: wall 40 gives (40 − 34)
            // × 255 / 12 = 127, so the lower band is kept where mix ≥ 127.
            int edge = (wall - (end - BlendHalf)) * 255 / BlendCell;
            // The noise is stretched threefold around 128 and clamped, which makes the boundary
            // between bands sharper.
            int mix  = System.Math.Clamp((Noise(x, y, z, BlendCell, 15767) - 128) * 3 + 128, 0, 255);

            return mix >= edge ? band : band + 1;
        }

        // ---- the noise underneath -----------------------------------------

        /// <summary>
        /// Smooth, deterministic value noise in [0, 255] for a 3-D position.
        /// Computed at integer precision throughout: the same result on every
        /// machine, no floating point.
        /// </summary>
        private static int Noise(int x, int y, int z, int cell, int seed)
        {
            // Lattice cell and the offset inside it.
            int cx = x / cell, cy = y / cell, cz = z / cell;
            int fx = x - cx * cell, fy = y - cy * cell, fz = z - cz * cell;

            int sum = 0;
            for (int i = 0; i < 8; i++)
            {
                int dx = i & 1, dy = (i >> 1) & 1, dz = i >> 2;
                // Trilinear weights. Each corner gets the product of its distances to the opposite
                // faces; for a position inside its cell (0 ≤ f < cell) the eight products add up
                // to cell³, which the division removes.
                int wx = dx == 1 ? fx : cell - fx;
                int wy = dy == 1 ? fy : cell - fy;
                int wz = dz == 1 ? fz : cell - fz;
                sum += Hash(cx + dx, cy + dy, cz + dz, seed) * wx * wy * wz;
            }
            return sum / (cell * cell * cell);
        }

        /// <summary>A lattice point's value in [0, 255], from its coordinates.</summary>
        private static int Hash(int x, int y, int z, int seed)
        {
            // Unchecked multiplication wraps, which is what we want here.
            int h = x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ seed * 2654435;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            // Keeping the low eight bits gives [0, 255].
            return (h ^ (int)((uint)h >> 15)) & 255;
        }
    }
}
