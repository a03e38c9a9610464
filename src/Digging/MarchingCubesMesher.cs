/*
 * Extracts the rock surface of a density grid as an indexed triangle mesh by marching cubes. Build
 * classifies each cell's eight corners as rock (128 or more) or air, reads the crossed edges from
 * MarchingCubesTables, and gives each crossed grid edge one vertex, shared through the caller's
 * cache. Each vertex gets a normal from Gradient and a colour that packs its rock type with an
 * Openness value probed by Solid.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// Turns a region of the density field into a triangle mesh.
    /// </summary>
    public static class MarchingCubesMesher
    {
        // Vertex openness: probe for rock a short and a longer distance out
        // along the normal and four tilted directions.
        const float NearProbe = 2f;
        /// <summary>
        /// Probe distances are in grid points, and a far hit counts 0.6 against 1 for a near hit.
        /// </summary>
        const float FarProbe = 4.5f;
        const float FarWeight = 0.6f;

        /// <summary>
        /// Halfway between 127 and 128, so on any cut edge t falls strictly between 0 and 1 and the
        /// denominator is never zero.
        /// </summary>
        const float k_Iso = 127.5f;

        /// <summary>
        /// Scratch arrays shared by every call, so calls to Build must not overlap.
        /// </summary>
        static readonly int[] s_CornerOffset = new int[8];
        static readonly int[] s_Density = new int[8];

        /// <param name="edgeVertexCache"> Reused per call, caller-owned so that
        /// rebuilding a mesh does not allocate a new dictionary. Cleared on
        /// entry.</param>
        public static void Build(DensityField field, Vector3Int start, Vector3Int end,
            List<Vector3> vertices, List<Vector3> normals, List<Color32> colors, List<int> indices,
            Dictionary<int, int> edgeVertexCache)
        {
            vertices.Clear(); normals.Clear(); colors.Clear(); indices.Clear();
            edgeVertexCache.Clear();

            int grid = field.GridSize, gridY = field.GridSizeY;
            var data = field.Data;
            Vector3Int[] corners = MarchingCubesTables.Corners;
            // Data runs x fastest, then y, then z; corner 7 at (1,1,1) sits (gridY + 1) * grid + 1
            // entries past the cell.
            for (int corner = 0; corner < 8; corner++)
                s_CornerOffset[corner] =
                    (corners[corner].z * gridY + corners[corner].y) * grid + corners[corner].x;

            // End is exclusive, but each cell also reads its +1 neighbours, so end must not pass
            // the last point on any axis.
            for (int z = start.z; z < end.z; z++)
                for (int y = start.y; y < end.y; y++)
                {
                    int row = (z * gridY + y) * grid;
                    for (int x = start.x; x < end.x; x++)
                    {
                        int cell = row + x, mask = 0;
                        for (int corner = 0; corner < 8; corner++)
                        {
                            int density = data[cell + s_CornerOffset[corner]];
                            s_Density[corner] = density;
                            if (density >= 128) mask |= 1 << corner;
                        }
                        if (mask == 0 || mask == 255) continue;   // entirely air or rock

                        // Three edges per triangle, appended in table order, so the table's
                        // winding carries into the mesh.
                        foreach (int edge in MarchingCubesTables.Triangles[mask])
                        {
                            int corner = MarchingCubesTables.EdgeA[edge];
                            Vector3Int delta = corners[corner];
                            // EdgeA is the edge's lower corner, so two cells sharing a grid edge
                            // build the same key and reuse one vertex.
                            int ex = x + delta.x, ey = y + delta.y, ez = z + delta.z;
                            // Pack the edge's start point and axis into a single
                            // int key so lookups don't allocate.
                            int key = ((ez * gridY + ey) * grid
                                + ex) * 3 + MarchingCubesTables.EdgeAxis[edge];

                            if (!edgeVertexCache.TryGetValue(key, out int vertex))
                            {
                                int otherCorner = MarchingCubesTables.EdgeB[edge];
                                Vector3Int endCorner = corners[otherCorner];
                                // Example: densities 200 and 100 give t = (127.5 - 200) / (100 -
                                // 200) = 0.725 from the first corner.
                                int ox = x + endCorner.x, oy = y + endCorner.y, oz = z + endCorner.z;

                                // Linear interpolation to the iso crossing along the edge.
                                float t = (k_Iso - s_Density[corner]) / (s_Density[otherCorner] - s_Density[corner]);
                                vertex = vertices.Count;
                                vertices.Add(Vector3.Lerp(field.PointPosition(ex, ey, ez),
                                    field.PointPosition(ox, oy, oz), t));

                                Vector3 normal = Vector3.Lerp(Gradient(data, grid, gridY, ex, ey, ez),
                                    Gradient(data, grid, gridY, ox, oy, oz), t);
                                // Falls back to straight up when the gradient nearly vanishes, so
                                // normalizing never divides by almost zero.
                                normal = normal.sqrMagnitude > 1e-6f ? -normal.normalized : Vector3.up;
                                normals.Add(normal);

                                // Rock type is taken from whichever end of the edge is rock.
                                var rock = s_Density[corner] >= 128
                                    ? DensityField.RockAt(ex, ey, ez)
                                    : DensityField.RockAt(ox, oy, oz);

                                // Vertex colour: R coal, G openness, B peat, A shale.
                                Vector3 position = Vector3.Lerp(
                                    new Vector3(ex, ey, ez),
                                    new Vector3(ox, oy, oz), t);
                                // Uses raw grid coordinates because Solid indexes the data array
                                // directly.
                                float openness = Openness(data, grid, gridY, position, normal);
                                colors.Add(new Color32(rock == RockType.Coal ? (byte)255 : (byte)0,
                                    (byte)Mathf.RoundToInt(openness * 255f),
                                    rock == RockType.Peat ? (byte)255 : (byte)0,
                                    rock == RockType.Shale ? (byte)255 : (byte)0));
                                edgeVertexCache.Add(key, vertex);
                            }

                            indices.Add(vertex);
                        }
                    }
                }
        }

        static float Openness(byte[] data, int grid, int gridY, Vector3 gridPosition, Vector3 normal)
        {
            // Near-vertical normals cross with right instead of up, keeping the tangent well
            // defined.
            Vector3 tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 bitangent = Vector3.Cross(normal, tangent);
            float blocked = Blocked(data, grid, gridY, gridPosition, normal);
            blocked += Blocked(data, grid, gridY, gridPosition, (normal + tangent) * 0.7071f);
            blocked += Blocked(data, grid, gridY, gridPosition, (normal - tangent) * 0.7071f);
            blocked += Blocked(data, grid, gridY, gridPosition, (normal + bitangent) * 0.7071f);
            blocked += Blocked(data, grid, gridY, gridPosition, (normal - bitangent) * 0.7071f);
            // Each direction adds at most 1.6, so five give 8 and the result spans 0 to 1; a lone
            // near hit gives 0.875.
            return 1f - blocked / 8f;
        }

        static float Blocked(byte[] data, int grid, int gridY, Vector3 origin, Vector3 direction)
        {
            float blocked = 0f;
            if (Solid(data, grid, gridY, origin + direction * NearProbe)) blocked += 1f;
            if (Solid(data, grid, gridY, origin + direction * FarProbe)) blocked += FarWeight;
            return blocked;
        }

        static bool Solid(byte[] data, int grid, int gridY, Vector3 p)
        {
            int hi = grid - 1;
            // Probes round to the nearest point and clamp, so one leaving the grid reads the
            // border.
            int x = Mathf.Clamp(Mathf.RoundToInt(p.x), 0, hi);
            int y = Mathf.Clamp(Mathf.RoundToInt(p.y), 0, gridY - 1);
            int z = Mathf.Clamp(Mathf.RoundToInt(p.z), 0, hi);
            return data[(z * gridY + y) * grid + x] >= 128;
        }

        // Central difference of the density, clamped at the grid border. It
        // points into the rock, so callers negate it for the surface normal.
        static Vector3 Gradient(byte[] data, int grid, int gridY, int x, int y, int z)
        {
            int hi = grid - 1, hiY = gridY - 1;
            // At a border the difference spans one step instead of two, roughly halving that
            // component.
            int xm = x > 0 ? x - 1 : 0, xp = x < hi ? x + 1 : hi;
            int ym = y > 0 ? y - 1 : 0, yp = y < hiY ? y + 1 : hiY;
            int zm = z > 0 ? z - 1 : 0, zp = z < hi ? z + 1 : hi;
            return new Vector3(
                data[(z * gridY + y) * grid + xp] - data[(z * gridY + y) * grid + xm],
                data[(z * gridY + yp) * grid + x] - data[(z * gridY + ym) * grid + x],
                data[(zp * gridY + y) * grid + x] - data[(zm * gridY + y) * grid + x]);
        }
    }
}
