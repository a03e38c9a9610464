using System;
using System.Collections.Generic;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// The block's rock as a grid of density bytes: 128 and above is solid, and the values in
    /// between let the mesher place the surface between samples instead of on them. Digs only
    /// ever lower it, and each step depends on nothing but the op and the bytes before it, so
    /// every peer that applies the same ops in the same order holds the same bytes.
    ///
    /// Sample i sits at local (i - 0.5) · Spacing. The first and last sample along each axis lie
    /// half a spacing outside the block and always stay air, which puts the surface exactly on
    /// the block's faces.
    /// </summary>
    public sealed class DensityField
    {
        /// <summary>Densities at or above this are rock; the mesher and every reader agree.</summary>
        private const int Solid = 128;

        private readonly Vector3 m_CavityCenter;
        private readonly float m_CavityRadius;
        private readonly int m_LooseFragmentSamples;
        /// <summary>
        /// Density change per metre across a dig's edge: 127.5 per sample spacing, so a sample
        /// one spacing outside the sphere is left untouched at 255.
        /// </summary>
        private readonly float m_RampPerMetre;

        // Which fragment search last reached each sample. A search number only grows, so the
        // array is never cleared between digs.
        private readonly int[] m_Visit;
        private int m_Search;
        private readonly List<int> m_Opened = new List<int>();
        private readonly HashSet<int> m_Lowered = new HashSet<int>();
        private readonly List<int> m_Fragment = new List<int>();
        private readonly int[] m_Neighbours;
        private Vector3Int m_ChangedMin;
        private Vector3Int m_ChangedMax;

        /// <summary>Samples along X and along Z.</summary>
        public int GridSize { get; }
        /// <summary>Samples along Y.</summary>
        public int GridSizeY { get; }
        /// <summary>Metres between neighbouring samples.</summary>
        public float Spacing { get; }

        /// <summary>
        /// The samples, index (z * GridSizeY + y) * GridSize + x. The mesher and the GI read this
        /// array directly, so it is never replaced, only rewritten.
        /// </summary>
        public byte[] Data { get; }

        public byte this[int x, int y, int z] => Data[(z * GridSizeY + y) * GridSize + x];

        /// <param name="cavityRadius">Radius of the hemispherical cavity at the centre of the
        /// bottom face, metres; 0 leaves the block solid.</param>
        /// <param name="looseFragmentSamples">Hanging fragments of at most this many solid
        /// samples are removed by a dig; 0 keeps them.</param>
        public DensityField(int size, int height, int resolution, float unitSize, float cavityRadius,
            int looseFragmentSamples)
        {
            Spacing = unitSize / resolution;
            // One air sample beyond each face: 64 units at resolution 2 give 130 samples.
            GridSize = size * resolution + 2;
            GridSizeY = height * resolution + 2;
            Data = new byte[GridSize * GridSizeY * GridSize];

            m_RampPerMetre = 127.5f / Spacing;
            m_CavityCenter = new Vector3(size * unitSize * 0.5f, 0f, size * unitSize * 0.5f);
            m_CavityRadius = cavityRadius;
            m_LooseFragmentSamples = looseFragmentSamples;
            if (looseFragmentSamples > 0)
                m_Visit = new int[Data.Length];

            int plane = GridSize * GridSizeY;
            m_Neighbours = new[] { 1, -1, GridSize, -GridSize, plane, -plane };

            // DigCube builds its meshes from the field as constructed, without a Fill of its own.
            Fill();
        }

        /// <summary>
        /// The rock at a sample. A pure function of the index, so it holds for air samples too and
        /// no peer needs to be told it.
        /// </summary>
        public static RockType RockAt(int x, int y, int z)
        {
            return RockMap.At(x, y, z);
        }

        /// <summary>
        /// The rock at the sample nearest to a local point. Points off the grid read its border,
        /// since callers probe a little behind a surface that may be the block's own face.
        /// </summary>
        public RockType RockAt(Vector3 local)
        {
            // The same rounding as DigCube.FuelAt and SolidAt, so all three read one sample.
            int x = Mathf.Clamp(Mathf.RoundToInt(local.x / Spacing + 0.5f), 0, GridSize - 1);
            int y = Mathf.Clamp(Mathf.RoundToInt(local.y / Spacing + 0.5f), 0, GridSizeY - 1);
            int z = Mathf.Clamp(Mathf.RoundToInt(local.z / Spacing + 0.5f), 0, GridSize - 1);
            return RockAt(x, y, z);
        }

        /// <summary>A sample's position in the block's local space, metres.</summary>
        public Vector3 PointPosition(int x, int y, int z)
        {
            return new Vector3((x - 0.5f) * Spacing, (y - 0.5f) * Spacing, (z - 0.5f) * Spacing);
        }

        public int SolidSampleCount()
        {
            int count = 0;
            foreach (byte density in Data)
            {
                if (density >= Solid)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts, by rock, the solid samples a dig of any rock would turn to air, without
        /// digging. The counts are cleared first, so they always add up to the returned total.
        /// </summary>
        public int CountDig(Vector3 center, float radius, int[] rockCounts)
        {
            Array.Clear(rockCounts, 0, rockCounts.Length);
            int total = 0;
            SphereRange(center, radius, out Vector3Int from, out Vector3Int to);
            for (int z = from.z; z <= to.z; z++)
            for (int y = from.y; y <= to.y; y++)
            for (int x = from.x; x <= to.x; x++)
            {
                if (Data[(z * GridSizeY + y) * GridSize + x] < Solid)
                    continue;
                // The same test ApplyDig uses: the carved density falls below solid.
                if (Carve(Distance(x, y, z, center), radius) >= Solid)
                    continue;
                rockCounts[(int)RockAt(x, y, z)]++;
                total++;
            }
            return total;
        }

        /// <summary>
        /// Digs a sphere out of the samples of one rock (null = any rock), then removes what the
        /// dig left hanging. Returns the number of changed samples and, through min and max, the
        /// inclusive range they span; 0, with both corners at zero, when no sample changed.
        /// </summary>
        public int ApplyDig(Vector3 center, float radius, RockType? rockFilter,
            out Vector3Int min, out Vector3Int max)
        {
            m_ChangedMin = new Vector3Int(int.MaxValue, int.MaxValue, int.MaxValue);
            m_ChangedMax = new Vector3Int(int.MinValue, int.MinValue, int.MinValue);

            // The lists only feed the fragment search.
            bool fragments = m_LooseFragmentSamples > 0;
            int changed = Lower(center, radius, rockFilter,
                fragments ? m_Opened : null, fragments ? m_Lowered : null);
            if (changed == 0)
            {
                min = Vector3Int.zero;
                max = Vector3Int.zero;
                return 0;
            }

            if (fragments)
                changed += RemoveLooseFragments();

            min = m_ChangedMin;
            max = m_ChangedMax;
            return changed;
        }

        /// <summary>
        /// Back to the seed: solid, the outer sample layer air, and the cavity carved out of the
        /// bottom face. Rewrites Data in place, since the mesher and the GI hold it.
        /// </summary>
        public void Fill()
        {
            int index = 0;
            for (int z = 0; z < GridSize; z++)
            for (int y = 0; y < GridSizeY; y++)
            for (int x = 0; x < GridSize; x++)
            {
                bool outside = x == 0 || y == 0 || z == 0
                    || x == GridSize - 1 || y == GridSizeY - 1 || z == GridSize - 1;
                Data[index++] = outside ? (byte)0 : (byte)255;
            }

            if (m_CavityRadius > 0f)
                Lower(m_CavityCenter, m_CavityRadius, null, null, null);
        }

        /// <summary>
        /// True when every sample in the inclusive box lies on the same side of the solid
        /// threshold, so the cells between them hold no surface.
        /// </summary>
        public bool IsUniform(Vector3Int min, Vector3Int max)
        {
            bool solid = this[min.x, min.y, min.z] >= Solid;
            for (int z = min.z; z <= max.z; z++)
            for (int y = min.y; y <= max.y; y++)
            {
                int row = (z * GridSizeY + y) * GridSize;
                for (int x = min.x; x <= max.x; x++)
                {
                    if ((Data[row + x] >= Solid) != solid)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Lowers every sample of the filtered rock near the sphere to the carved density, where
        /// that is lower. When the lists are given, samples that went from solid to air go to
        /// opened and samples lowered but still solid to lowered.
        /// </summary>
        private int Lower(Vector3 center, float radius, RockType? rockFilter, List<int> opened,
            HashSet<int> lowered)
        {
            opened?.Clear();
            lowered?.Clear();
            int changed = 0;
            // Samples further than one spacing outside the sphere would be carved to 255 or more,
            // which never lowers anything.
            SphereRange(center, radius + Spacing, out Vector3Int from, out Vector3Int to);
            for (int z = from.z; z <= to.z; z++)
            for (int y = from.y; y <= to.y; y++)
            for (int x = from.x; x <= to.x; x++)
            {
                int index = (z * GridSizeY + y) * GridSize + x;
                int old = Data[index];
                // Clamped first, so a sample already at 0 does not count as changed again.
                int carved = Mathf.Max(Carve(Distance(x, y, z, center), radius), 0);
                if (carved >= old)
                    continue;
                // The rock is read only for samples the dig would change, since it costs noise.
                if (rockFilter.HasValue && RockAt(x, y, z) != rockFilter.Value)
                    continue;

                Data[index] = (byte)carved;
                changed++;
                Grow(x, y, z);
                if (old < Solid)
                    continue;
                if (carved < Solid)
                    opened?.Add(index);
                else
                    lowered?.Add(index);
            }
            return changed;
        }

        /// <summary>
        /// A dig that opens samples can cut a small piece of rock off from everything that holds
        /// it. The solid neighbours of the opened samples are searched, group by group: a group
        /// that stays within looseFragmentSamples and never touches the bottom layer (the ground
        /// the block stands on) hangs in the air and becomes air. Each search stops one sample past
        /// the limit, so a dig into the main mass costs a few hundred steps.
        /// </summary>
        private int RemoveLooseFragments()
        {
            // Searches numbered above this one belong to this dig. The numbers restart before they
            // could run out.
            if (m_Search > int.MaxValue / 2)
            {
                Array.Clear(m_Visit, 0, m_Visit.Length);
                m_Search = 0;
            }
            int digStart = m_Search;

            int removed = 0;
            foreach (int opened in m_Opened)
            {
                foreach (int step in m_Neighbours)
                {
                    int seed = opened + step;
                    // Air, or a group this dig has already judged.
                    if (Data[seed] < Solid || m_Visit[seed] > digStart)
                        continue;
                    removed += RemoveIfLoose(seed, digStart);
                }
            }
            return removed;
        }

        /// <summary>
        /// Searches the group of solid samples around seed, joined through faces, and clears it
        /// when it hangs loose. Returns the number of samples it changed that the carve had not.
        /// </summary>
        private int RemoveIfLoose(int seed, int digStart)
        {
            int search = ++m_Search;
            m_Fragment.Clear();
            m_Fragment.Add(seed);
            m_Visit[seed] = search;

            for (int head = 0; head < m_Fragment.Count; head++)
            {
                int index = m_Fragment[head];
                // Resting on the ground. Layer 0 is the air below the block, so 1 is the lowest
                // rock.
                if (index / GridSize % GridSizeY == 1)
                    return 0;

                // Solid samples never lie on the outer layer, so their neighbours are all inside
                // the array.
                foreach (int step in m_Neighbours)
                {
                    int next = index + step;
                    if (Data[next] < Solid || m_Visit[next] == search)
                        continue;
                    // An earlier search of this dig met this group and found it held; a loose
                    // group it found would be air by now.
                    if (m_Visit[next] > digStart)
                        return 0;
                    m_Visit[next] = search;
                    m_Fragment.Add(next);
                    if (m_Fragment.Count > m_LooseFragmentSamples)
                        return 0;
                }
            }

            int changed = 0;
            foreach (int index in m_Fragment)
            {
                // A sample this dig already lowered is counted once, as ApplyDig counts samples.
                if (!m_Lowered.Contains(index))
                    changed++;
                Data[index] = 0;
                int x = index % GridSize;
                int y = index / GridSize % GridSizeY;
                int z = index / (GridSize * GridSizeY);
                Grow(x, y, z);
            }
            return changed;
        }

        private void Grow(int x, int y, int z)
        {
            var sample = new Vector3Int(x, y, z);
            m_ChangedMin = Vector3Int.Min(m_ChangedMin, sample);
            m_ChangedMax = Vector3Int.Max(m_ChangedMax, sample);
        }

        /// <summary>
        /// The density a dig leaves at this distance from its centre: 128 on the sphere, falling
        /// by 127.5 per spacing inward and rising as much outward, so the iso level 127.5 lies on
        /// the sphere. May fall outside 0-255: Lower clamps it at 0, CountDig only compares it.
        /// </summary>
        private int Carve(float distance, float radius)
        {
            return Mathf.FloorToInt(Solid + (distance - radius) * m_RampPerMetre);
        }

        private float Distance(int x, int y, int z, Vector3 center)
        {
            // Written out rather than through Vector3, so every peer rounds the same steps.
            float dx = (x - 0.5f) * Spacing - center.x;
            float dy = (y - 0.5f) * Spacing - center.y;
            float dz = (z - 0.5f) * Spacing - center.z;
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// The inclusive range of samples within reach of a centre along each axis, kept off the
        /// outer air layer. When the sphere misses the block, from lies past to and loops over the
        /// range run no step.
        /// </summary>
        private void SphereRange(Vector3 center, float reach, out Vector3Int from, out Vector3Int to)
        {
            from = new Vector3Int(
                Mathf.Max(1, Mathf.CeilToInt((center.x - reach) / Spacing + 0.5f)),
                Mathf.Max(1, Mathf.CeilToInt((center.y - reach) / Spacing + 0.5f)),
                Mathf.Max(1, Mathf.CeilToInt((center.z - reach) / Spacing + 0.5f)));
            to = new Vector3Int(
                Mathf.Min(GridSize - 2, Mathf.FloorToInt((center.x + reach) / Spacing + 0.5f)),
                Mathf.Min(GridSizeY - 2, Mathf.FloorToInt((center.y + reach) / Spacing + 0.5f)),
                Mathf.Min(GridSize - 2, Mathf.FloorToInt((center.z + reach) / Spacing + 0.5f)));
        }
    }
}
