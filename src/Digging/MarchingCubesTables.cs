using System.Collections.Generic;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// Marching cubes triangle tables, generated at startup instead of being
    /// written out as a 256-row table.
    ///
    /// Index bit i <=> corner i:
    ///   corner 0 (0,0,0)  corner 1 (1,0,0)  corner 2 (0,1,0)  corner 3 (1,1,0)
    ///   corner 4 (0,0,1)  corner 5 (1,0,1)  corner 6 (0,1,1)  corner 7 (1,1,1)
    /// </summary>
    public static class MarchingCubesTables
    {
        public static readonly Vector3Int[] Corners;      // x right, y up, z forward

        public static readonly int[] EdgeA;
        public static readonly int[] EdgeB;
        public static readonly int[] EdgeAxis;            // 0 = x, 1 = y, 2 = z

        public static readonly int[][] Triangles;         // 3 edges each, indexed by case

        static MarchingCubesTables()
        {
            Corners = new Vector3Int[8];
            for (int i = 0; i < 8; i++)
                Corners[i] = new Vector3Int(i & 0b001, i >> 1 & 0b001, i >> 2 & 0b001);

            // The twelve cube edges, each running from a corner along one axis.
            EdgeA = new int[12];
            EdgeB = new int[12];
            EdgeAxis = new int[12];
            var edgeOf = new int[8, 8];
            int n = 0;
            for (int c = 0; c < 8; c++)
                for (int axis = 0; axis < 3; axis++)
                {
                    int bit = 1 << axis;
                    // Edges start only at the corner with the axis bit clear. That skips 12 of the
                    // 24 corner-axis pairs, and EdgeA is always the lower end.
                    if ((c & bit) != 0) continue;
                    int o = c | bit;
                    EdgeA[n] = c; EdgeB[n] = o; EdgeAxis[n] = axis;
                    // Stored both ways so a face can look up an edge from either corner.
                    edgeOf[c, o] = n; edgeOf[o, c] = n;
                    n++;
                }

            // Each face lists its four corners in order around its rim, so that
            // consecutive corners share a cube edge.
            var faces = new List<int[]>(6);
            for (int axis = 0; axis < 3; axis++)
            {
                // v and w are the other two axes in cyclic order. Origin 0 or u gives the two
                // opposite faces across this axis.
                int u = 1 << axis, v = 1 << (axis + 1) % 3, w = 1 << (axis + 2) % 3;
                foreach (int o in new[] { 0, u })
                    faces.Add(new[] { o, o | v, o | v | w, o | w });
            }

            Triangles = new int[256][];
            for (int mask = 0; mask < 256; mask++)
                Triangles[mask] = BuildCase(mask, faces, edgeOf);
        }

        /// <summary>
        /// Builds one case's triangles.
        ///
        /// 1. On every face, link the cut edges: a face with two cuts links
        ///    them to each other, a face with four cuts links each solid corner's
        ///    two cut edges.
        ///
        /// 2. Walk the resulting loops, orient each against the solid corners
        ///    and fan it into triangles.
        /// </summary>
        static int[] BuildCase(int mask, List<int[]> faces, int[,] edgeOf)
        {
            // All air or all rock has no surface.
            if (mask == 0 || mask == 0b11111111) return System.Array.Empty<int>();

            // Two link slots per edge: an edge lies on two faces and takes part in
            // at most one link on each.
            var link0 = new int[12];
            var link1 = new int[12];
            for (int e = 0; e < 12; e++) link0[e] = link1[e] = -1;

            void Attach(int from, int to)
            {
                if (link0[from] < 0) link0[from] = to;
                else link1[from] = to;
            }

            void Link(int a, int b) { Attach(a, b); Attach(b, a); }

            var on = new bool[4];
            var cut = new bool[4];
            var cutEdge = new int[4];
            foreach (var face in faces)
            {
                int crossings = 0;
                for (int k = 0; k < 4; k++) on[k] = (mask >> face[k] & 1) != 0;
                for (int k = 0; k < 4; k++)
                {
                    int l = (k + 1) % 4;
                    cut[k] = on[k] != on[l];
                    // cutEdge[k] is the edge between face corners k and k+1.
                    cutEdge[k] = edgeOf[face[k], face[l]];
                    if (cut[k]) crossings++;
                }

                // A closed rim always changes side an even number of times, so zero crossings adds
                // no link.
                if (crossings == 2)
                {
                    // Link the two cut edges to each other.
                    int first = -1;
                    for (int k = 0; k < 4; k++)
                        if (cut[k])
                        {
                            if (first < 0) first = cutEdge[k];
                            else Link(first, cutEdge[k]);
                        }
                }
                else if (crossings == 4)
                {
                    // Four cuts: link the two cut edges beside each solid corner,
                    // so every solid corner is cut off on its own.
                    for (int k = 0; k < 4; k++)
                        if (on[k]) Link(cutEdge[(k + 3) % 4], cutEdge[k]);
                }
            }

            // Trace every loop through the linked edges.
            bool[] done = new bool[12];
            var loop = new List<int>(12);
            var tris = new List<int>(15);
            for (int start = 0; start < 12; start++)
            {
                // An edge with no link is not cut.
                if (link0[start] < 0 || done[start]) continue;

                loop.Clear();
                int previous = -1, e = start;
                do
                {
                    done[e] = true;
                    loop.Add(e);
                    // Take the neighbour we did not come from. On the first step previous is -1,
                    // so link0 is used.
                    int next = link0[e] != previous ? link0[e] : link1[e];
                    previous = e;
                    e = next;
                } while (e != start);

                // Wind the loop so its normal points away from the solid corners.
                Vector3 normal = Vector3.zero, outward = Vector3.zero;
                for (int i = 0; i < loop.Count; i++)
                    normal += Vector3.Cross(Mid(loop[i]), Mid(loop[(i + 1) % loop.Count]));
                for (int i = 0; i < loop.Count; i++)
                {
                    int a = EdgeA[loop[i]], b = EdgeB[loop[i]];
                    Vector3 step = Corners[b] - Corners[a];
                    // Each cut edge adds the direction from its solid corner to its empty one, so
                    // the sum points out of the rock.
                    outward += (mask >> a & 1) != 0 ? step : -step;
                }
                if (Vector3.Dot(normal, outward) < 0)
                    loop.Reverse();

                // Fan from the first vertex whose fan has no triangle lying
                // entirely on one cube face; fall back to vertex 0.
                int origin = 0;
                for (int i = 0; i < loop.Count; i++)
                    if (!FanHasFaceTriangle(loop, i)) { origin = i; break; }

                // A loop of n edges gives n - 2 triangles, for example 6 edges give 4.
                for (int i = 1; i + 1 < loop.Count; i++)
                {
                    tris.Add(loop[origin]);
                    tris.Add(loop[(origin + i) % loop.Count]);
                    tris.Add(loop[(origin + i + 1) % loop.Count]);
                }
            }

            return tris.ToArray();
        }

        static bool FanHasFaceTriangle(List<int> loop, int origin)
        {
            for (int i = 1; i + 1 < loop.Count; i++)
                if ((FaceMask(loop[origin]) & FaceMask(loop[(origin + i) % loop.Count])
                    & FaceMask(loop[(origin + i + 1) % loop.Count])) != 0)
                    return true;
            return false;
        }

        // The cube faces an edge lies on, by its two fixed coordinates (the other
        // two axes). Six bits: axis * 2 + side.
        static int FaceMask(int edge)
        {
            // EdgeA is the lower corner, so its bits on the other two axes pick the faces. The x
            // edge from corner 0 gives 0b010100 (y = 0 and z = 0).
            int c = EdgeA[edge];
            int mask = 0;
            for (int axis = 0; axis < 3; axis++)
                if (axis != EdgeAxis[edge])
                    mask |= 1 << (axis * 2 + (c >> axis & 1));
            return mask;
        }

        // Edge midpoints in cell units; the cross products are twice the polygon
        // normal, which is all the winding test needs.
        static Vector3 Mid(int edge) => ((Vector3)Corners[EdgeA[edge]] + Corners[EdgeB[edge]]) * 0.5f;
    }
}
