/*
 * Plans walking routes on a grid of cells that covers the dig cube plus extra columns along X for
 * the hall, and turns the chosen cells back into world points. FindPath and FindPathToNearest each
 * bump a search counter, pick the nearest standable start cell and hand over to Run, which expands
 * cells from a binary min-heap kept in parallel arrays. The per-cell cost, parent and mark arrays
 * are reused between searches. The counter stamped into the marks and into the hall cache makes
 * values left from earlier searches count as unseen, so nothing is cleared, and one search has to
 * finish before the next starts.
 */
using System.Collections.Generic;
using UnityEngine;
using WeldeRia.Digging;

namespace WeldeRia.Bots
{
    /// <summary>
    /// Finds walking paths for a character through the dig cube and the hall
    /// beside it. Inside the cube, what is solid comes from the density
    /// field; in the hall, a cell is free when a physics box check finds no
    /// obstacle on its floor.
    /// </summary>
    public sealed class BotNav
    {
        /// <summary>
        /// Cap on cells closed in one search; past it Run gives up and returns false even if a
        /// route exists.
        /// </summary>
        private const int MaxExpansions = 60000;

        private readonly DigCube m_Cube;
        private readonly DensityField m_Field;
        private readonly LayerMask m_ObstacleMask;
        private readonly float m_Spacing;
        private readonly int m_BlockX;
        private readonly int m_SizeX;
        private readonly int m_SizeY;
        private readonly int m_SizeZ;
        /// <summary>
        /// Half extents for the hall box check: 0.48 of the spacing keeps the box just inside its
        /// own cell across, and it is 0.28 high.
        /// </summary>
        private readonly Vector3 m_HallBox;

        // { dx, dz }: a 3x3 neighbourhood, the cardinals arrive first.
        private static readonly int[] k_Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] k_Dz = { 0, 0, 1, -1, 1, -1, 1, -1 };
        // The level step first, then one step up, then drops of up to four cells.
        private static readonly int[] k_Dy = { 0, 1, -1, -2, -3, -4 };

        public DigCube Cube => m_Cube;

        /// <summary>
        /// Indexed by Index(ix, iy, iz); cost and parent mean something only for cells whose mark
        /// carries the current search's stamp.
        /// </summary>
        private readonly float[] m_Cost;
        private readonly int[] m_Parent;
        private readonly int[] m_Mark;
        /// <summary>
        /// One entry per hall column (ix, iz), holding the search number shifted left one bit, with
        /// the free answer in bit zero.
        /// </summary>
        private readonly int[] m_HallMark;
        private int m_Search;

        // Parallel arrays by hand so a push or a pop does not allocate.
        private float[] m_HeapKey = new float[1024];
        private int[] m_HeapNode = new int[1024];
        private int m_HeapCount;
        private readonly Dictionary<int, int> m_Goals = new Dictionary<int, int>();
        private readonly List<int> m_Trail = new List<int>();

        public BotNav(DigCube cube, float hallDepth, LayerMask obstacleMask)
        {
            m_Cube = cube;
            m_Field = cube.Field;
            m_ObstacleMask = obstacleMask;
            m_Spacing = m_Field.Spacing;
            m_BlockX = m_Field.GridSize;
            // Hall columns follow the field's own columns; e.g. a 32-wide field, hallDepth 3 and
            // spacing 0.5 give 32 + 6 = 38 columns.
            m_SizeX = m_BlockX + Mathf.CeilToInt(hallDepth / m_Spacing);
            m_SizeY = m_Field.GridSizeY;
            m_SizeZ = m_Field.GridSize;
            m_HallBox = new Vector3(m_Spacing * 0.48f, 0.28f, m_Spacing * 0.48f);

            var count = m_SizeX * m_SizeY * m_SizeZ;
            m_Cost = new float[count];
            m_Parent = new int[count];
            m_Mark = new int[count];
            m_HallMark = new int[m_SizeX * m_SizeZ];
        }

        public bool FindPath(Vector3 from, Vector3 target, float reach,
                             List<Vector3> path)
        {
            path.Clear();
            // Bumped before TryStart, because its Standable checks already read the hall cache
            // keyed on this number.
            ++m_Search;
            if (!TryStart(from, out var start)) return false;
            m_Goals.Clear();
            return Run(start, true, target, reach, path, out _);
        }

        public bool FindPathToNearest(Vector3 from, IReadOnlyList<Vector3> targets,
                                      float reach, List<Vector3> path,
                                      out int targetIndex)
        {
            path.Clear();
            targetIndex = -1;
            ++m_Search;
            if (targets.Count == 0 || !TryStart(from, out var start)) return false;

            m_Goals.Clear();
            // Each target marks as goals the in-grid cells in a disc of radius reach (in cells)
            // around its cell, from two levels below to one above; e.g. reach 1.5 with spacing 0.5
            // gives rings 3 and keeps offsets with dx² + dz² ≤ 9.
            var rings = Mathf.CeilToInt(reach / m_Spacing);
            var reachCells = reach / m_Spacing;
            for (var t = 0; t < targets.Count; t++)
            {
                Cell(targets[t], out var cx, out var cy, out var cz);
                for (var dz = -rings; dz <= rings; dz++)
                for (var dx = -rings; dx <= rings; dx++)
                {
                    if (dx * dx + dz * dz > reachCells * reachCells) continue;
                    for (var dy = -2; dy <= 1; dy++)
                    {
                        var ix = cx + dx;
                        var iy = cy + dy;
                        var iz = cz + dz;
                        if (ix < 0 || iy < 0 || iz < 0
                            || ix >= m_SizeX || iy >= m_SizeY || iz >= m_SizeZ) continue;
                        var node = Index(ix, iy, iz);
                        // Where discs overlap, the lower target index keeps the cell.
                        if (!m_Goals.ContainsKey(node)) m_Goals.Add(node, t);
                    }
                }
            }
            if (!Run(start, false, default, reach, path, out var goal)) return false;
            // With no estimate the search pops cells in cost order, so the first goal popped is
            // the cheapest to walk to, and its owning target is reported.
            targetIndex = m_Goals[goal];
            return true;
        }

        /// <summary>
        /// <paramref name="single"/>: one goal, a world point; the goal is
        /// found by the distance being right.
        /// Otherwise the goals are the nodes in m_Goals; the goal is found by
        /// landing on one.
        /// </summary>
        private bool Run(int start, bool single, Vector3 target, float reach,
                         List<Vector3> path, out int goal)
        {
            goal = -1;
            // Two stamps per search: open is twice the search number and closed one more, so a
            // mark from an older search matches neither.
            var openMark = m_Search * 2;
            var closeMark = openMark + 1;
            m_HeapCount = 0;
            m_Cost[start] = 0f;
            m_Parent[start] = -1;
            m_Mark[start] = openMark;
            Push(start, 0f);

            var expanded = 0;
            while (m_HeapCount > 0)
            {
                var node = Pop();
                // The heap can still hold an older, dearer copy of a cell that was pushed again
                // cheaper; only its first pop is expanded.
                if (m_Mark[node] == closeMark) continue;
                m_Mark[node] = closeMark;

                var ix = node % m_SizeX;
                var iy = node / m_SizeX % m_SizeY;
                var iz = node / (m_SizeX * m_SizeY);
                // Goals are tested when popped, not when pushed, so a cheaper route found later
                // still wins.
                if (single ? Reaches(ix, iy, iz, target, reach) : m_Goals.ContainsKey(node))
                {
                    goal = node;
                    BuildPath(node, path);
                    return true;
                }
                if (++expanded > MaxExpansions) return false;

                for (var n = 0; n < 8; n++)
                {
                    var nx = ix + k_Dx[n];
                    var nz = iz + k_Dz[n];
                    var diagonal = n >= 4;
                    // A diagonal needs both cardinal cells beside it standable at the current
                    // level, so paths never cut a corner; diagonals are only tried level.
                    if (diagonal && (!Standable(nx, iy, iz) || !Standable(ix, iy, nz))) continue;

                    // The first standing place along the ladder.
                    var found = -1;
                    var levels = diagonal ? 1 : k_Dy.Length;
                    for (var i = 0; i < levels; i++)
                    {
                        // A climb that fails for head room falls through to the drops; the first
                        // standable level that passes its checks is taken.
                        var dy = k_Dy[i];
                        var ny = iy + dy;
                        if (!Standable(nx, ny, nz)) continue;
                        // Climbing needs head room above the current cell.
                        if (dy > 0 && Blocked(ix, iy + 2, iz)) continue;
                        // A step down needs clear room above the lower cell
                        // up to the current head height.
                        if (dy < 0 && !ColumnClear(nx, ny + 2, iy + 1, nz)) break;
                        found = ny;
                        break;
                    }
                    if (found < 0) continue;

                    var next = Index(nx, found, nz);
                    if (m_Mark[next] == closeMark) continue;
                    var rise = found - iy;
                    // Cost in cell steps: 1 straight or about √2 diagonal, plus 0.5 per level
                    // changed and 0.5 more for climbing; a one-level climb costs 2, a three-level
                    // drop 2.5.
                    var cost = m_Cost[node]
                               + (diagonal ? 1.4142f : 1f)
                               + Mathf.Abs(rise) * 0.5f
                               + (rise > 0 ? 0.5f : 0f);
                    if (m_Mark[next] == openMark && cost >= m_Cost[next]) continue;
                    m_Cost[next] = cost;
                    m_Parent[next] = node;
                    m_Mark[next] = openMark;
                    // In single mode the key adds the horizontal cells still beyond reach of the
                    // target; otherwise it adds nothing and Run is a plain cost-ordered search.
                    Push(next, cost + (single ? Estimate(nx, found, nz, target, reach) : 0f));
                }
            }
            return false;
        }

        private void BuildPath(int node, List<Vector3> path)
        {
            m_Trail.Clear();
            // Walks parents back from the goal and stops at the start (parent -1), so the start
            // cell is not in the path; a start that is already a goal gives an empty path with
            // success.
            for (var at = node; m_Parent[at] >= 0; at = m_Parent[at]) m_Trail.Add(at);
            for (var i = m_Trail.Count - 1; i >= 0; i--)
            {
                var at = m_Trail[i];
                path.Add(Position(at % m_SizeX, at / m_SizeX % m_SizeY, at / (m_SizeX * m_SizeY)));
            }
        }

        private bool Reaches(int ix, int iy, int iz, Vector3 target, float reach)
        {
            var delta = target - Position(ix, iy, iz);
            // The target must lie from 0.6 below to 1.5 above the cell's point before the
            // horizontal reach is compared.
            if (delta.y < -0.6f || delta.y > 1.5f) return false;
            delta.y = 0f;
            return delta.sqrMagnitude <= reach * reach;
        }

        private float Estimate(int ix, int iy, int iz, Vector3 target, float reach)
        {
            var delta = target - Position(ix, iy, iz);
            delta.y = 0f;
            // Zero once the cell is within reach horizontally; dividing by the spacing puts it in
            // the same cell units as the step costs.
            return Mathf.Max(0f, delta.magnitude - reach) / m_Spacing;
        }

        /// <summary>The standing place nearest to the point.</summary>
        private bool TryStart(Vector3 from, out int start)
        {
            start = -1;
            Cell(from, out var cx, out var cy, out var cz);
            var best = float.MaxValue;
            // Looks at a 3x3 block of columns five levels tall; out-of-grid cells fail Standable,
            // and on equal distance the first cell found is kept.
            for (var dy = -2; dy <= 2; dy++)
            for (var dz = -1; dz <= 1; dz++)
            for (var dx = -1; dx <= 1; dx++)
            {
                if (!Standable(cx + dx, cy + dy, cz + dz)) continue;
                var distance = (Position(cx + dx, cy + dy, cz + dz) - from).sqrMagnitude;
                if (distance >= best) continue;
                best = distance;
                start = Index(cx + dx, cy + dy, cz + dz);
            }
            return start >= 0;
        }

        /// <summary>
        /// X varies fastest, then Y, then Z; Run and BuildPath decode with % and / in the same
        /// order.
        /// </summary>
        private int Index(int ix, int iy, int iz) => (iz * m_SizeY + iy) * m_SizeX + ix;

        /// <summary>
        /// Cell (ix, iy, iz) sits at cube-local ((ix-0.5)s, (iy-1)s, (iz-0.5)s); Cell inverts this
        /// by rounding, e.g. local x 2.5s gives ix 3.
        /// </summary>
        private Vector3 Position(int ix, int iy, int iz)
            => m_Cube.transform.TransformPoint(new Vector3(
                (ix - 0.5f) * m_Spacing, (iy - 1) * m_Spacing, (iz - 0.5f) * m_Spacing));

        private void Cell(Vector3 world, out int ix, out int iy, out int iz)
        {
            var local = m_Cube.transform.InverseTransformPoint(world) / m_Spacing;
            ix = Mathf.RoundToInt(local.x + 0.5f);
            iy = Mathf.RoundToInt(local.y) + 1;
            iz = Mathf.RoundToInt(local.z + 0.5f);
        }

        /// <summary>
        /// The last field column already counts as hall, so the density field is read only for ix
        /// below m_BlockX - 1.
        /// </summary>
        private bool InHall(int ix) => ix >= m_BlockX - 1;
        /// <summary>
        /// A cell is solid when its density is 128 or more.
        /// </summary>
        private bool Solid(int ix, int iy, int iz) => m_Field[ix, iy, iz] >= 128;

        /// <summary>
        /// Is there room to stand here: in the hall, the floor level with no
        /// obstacle on it; otherwise body and head free and solid ground (or
        /// the bottom level) under the feet.
        /// </summary>
        private bool Standable(int ix, int iy, int iz)
        {
            // The outer columns, level 0 and the top level are never standable, which keeps the iy
            // - 1 and iy + 1 reads of Solid inside the grid.
            if (ix < 1 || iz < 1 || ix >= m_SizeX || iz >= m_SizeZ - 1
                || iy < 1 || iy >= m_SizeY - 1) return false;

            if (InHall(ix))
                return iy == 1 && HallFree(ix, iz);

            if (Solid(ix, iy, iz) || Solid(ix, iy + 1, iz)) return false;
            // Level 1 needs no solid cell under it.
            return iy == 1 || Solid(ix, iy - 1, iz);
        }

        /// <summary>
        /// Above the grid counts as blocked; in the hall nothing blocks a
        /// head.
        /// </summary>
        private bool Blocked(int ix, int iy, int iz)
            => iy >= m_SizeY || (!InHall(ix) && Solid(ix, iy, iz));

        private bool ColumnClear(int ix, int fromY, int toY, int iz)
        {
            // Both ends are inclusive.
            for (var iy = fromY; iy <= toY; iy++)
                if (Blocked(ix, iy, iz)) return false;
            return true;
        }

        /// <summary>
        /// Is the hall cell free of obstacles, by a box check on its floor in
        /// the cube's rotation. The answer is cached for the current search.
        /// </summary>
        private bool HallFree(int ix, int iz)
        {
            var slot = iz * m_SizeX + ix;
            var cached = m_HallMark[slot];
            // A stamp from an earlier search fails this test, so each search asks physics at most
            // once per hall column.
            if (cached >> 1 == m_Search) return (cached & 1) != 0;
            // The box is centred 0.45 above the floor point of level 1, turned with the cube, and
            // triggers do not count.
            var free = !Physics.CheckBox(
                Position(ix, 1, iz) + Vector3.up * 0.45f, m_HallBox,
                m_Cube.transform.rotation, m_ObstacleMask,
                QueryTriggerInteraction.Ignore);
            m_HallMark[slot] = (m_Search << 1) + (free ? 1 : 0);
            return free;
        }

        private void Push(int node, float key)
        {
            // Both arrays double together when full, so they always have the same length.
            if (m_HeapCount == m_HeapKey.Length)
            {
                System.Array.Resize(ref m_HeapKey, m_HeapCount * 2);
                System.Array.Resize(ref m_HeapNode, m_HeapCount * 2);
            }
            var i = m_HeapCount++;
            // Sift-up moves parents down into the hole until the new key fits; an equal key stays
            // below its parent.
            while (i > 0)
            {
                var parent = (i - 1) / 2;
                if (m_HeapKey[parent] <= key) break;
                m_HeapKey[i] = m_HeapKey[parent];
                m_HeapNode[i] = m_HeapNode[parent];
                i = parent;
            }
            m_HeapKey[i] = key;
            m_HeapNode[i] = node;
        }

        private int Pop()
        {
            // Needs at least one entry; the last entry is taken out and sifted down from the root
            // into the hole the top leaves.
            var top = m_HeapNode[0];
            --m_HeapCount;
            var key = m_HeapKey[m_HeapCount];
            var node = m_HeapNode[m_HeapCount];
            var i = 0;
            while (true)
            {
                var child = i * 2 + 1;
                if (child >= m_HeapCount) break;
                if (child + 1 < m_HeapCount && m_HeapKey[child + 1] < m_HeapKey[child]) child++;
                if (m_HeapKey[child] >= key) break;
                m_HeapKey[i] = m_HeapKey[child];
                m_HeapNode[i] = m_HeapNode[child];
                i = child;
            }
            m_HeapKey[i] = key;
            m_HeapNode[i] = node;
            return top;
        }
    }
}
