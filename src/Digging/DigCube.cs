/*
 * Keeps a networked, diggable block of terrain, stored as a density field, in step across peers by
 * sharing an ordered list of dig operations rather than the field itself. On spawn or on a host
 * load the field is reset and every op in the list is replayed; a single new dig changes the field
 * once and marks the chunks it touched, and LateUpdate then rebuilds their marching-cubes meshes.
 * Player digs can be shown at once on the digging client and matched later against the server's
 * copy, so that the effect plays only once. On the server, dug rock turns into resource pieces,
 * which are queued and spawned a few per physics step, with the oldest despawned above a cap.
 */
using System;
using System.Collections.Generic;
using WeldeRia.Audio;
using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Digging
{
    public partial class DigCube : NetworkBehaviour
    {
        [Header("Block")]
        [Tooltip("Extent along X and along Z.")]
        [SerializeField] private int size = 64;
        [Tooltip("Extent along Y.")]
        [SerializeField] private int height = 32;
        [Tooltip("Density samples per unit. 2 = smooth enough for 1 m digs.")]
        [SerializeField] private int resolution = 2;
        [SerializeField] private float unitSize = 1f;
        [Tooltip("Radius of a hemispherical cavity at the center of the bottom face. 0 = solid block; the base hall stands outside, against the +X face.")]
        [SerializeField] private float cavityRadius = 8f;

        [Header("Chunks")]
        [Tooltip("Pre-placed chunks, index = (z * perAxisY + y) * perAxis + x.")]
        [SerializeField] private DigChunk[] chunks;
        [Tooltip("Cells per chunk along one axis.")]
        [SerializeField] private int chunkCells = 32;

        [Header("Digging")]
        [Tooltip("Radius a tool of the best tier digs; lower tiers dig a part of it.")]
        [SerializeField] private float digRadius = 1.1f;
        [Tooltip("How far into the surface the dig sphere center is pushed, in radii.")]
        [SerializeField] private float digDepth = 0.3f;
        [Tooltip("Server-side check: max distance from the digging player to the dig center.")]
        [SerializeField] private float maxDigDistance = 7f;
        /// <summary>
        /// Upper bound on the shared op list: saves longer than this are cut on load, and
        /// MachineDig refuses new digs once the list is full.
        /// </summary>
        [SerializeField] private int maxOperations = 16384;
        [Tooltip("Fragments left hanging in the air with at most this many solid samples vanish (8 samples = 1 m³ at resolution 2). 0 keeps them.")]
        [SerializeField] private int looseFragmentSamples = 48;

        [Header("Effects")]
        [SerializeField] private ParticleSystem earthParticles;
        [SerializeField] private ParticleSystem coalParticles;
        [SerializeField] private ParticleSystem peatParticles;
        [SerializeField] private ParticleSystem shaleParticles;
        [Tooltip("Debris thrown by a dig, by rock: earth, coal, peat, oil shale. Dearer rock throws more.")]
        [SerializeField] private int[] particlesPerRock = { 24, 30, 28, 40 };
        [Tooltip("Sparks of a hit, by rock: earth, coal, peat, oil shale.")]
        [SerializeField] private int[] sparksPerRock = { 0, 6, 0, 14 };
        [Tooltip("Hot sparks where a pickaxe meets stone, and where a tool rings off what it cannot take.")]
        [SerializeField] private ParticleSystem impactSparks;
        [SerializeField] private int sparksPerDeflect = 16;
        [Tooltip("A tool ringing off rock it cannot take, or off a wall.")]
        [SerializeField] private SoundSet deflectSound = new SoundSet();

        [Header("Own digs shown at once on a client")]
        [Tooltip("A dig coming back from the server this close to one already shown is not shown again, metres.")]
        [SerializeField] private float predictionMatchDistance = 0.6f;
        [Tooltip("...if it comes back within this many seconds.")]
        [SerializeField] private float predictionLifetime = 1.5f;

        [Header("Dig sounds, played at the dig on every peer")]
        [SerializeField] private AudioPool soundPool;
        [Tooltip("Shovel into earth.")]
        [SerializeField] private SoundSet earthSound = new SoundSet();
        [Tooltip("Pickaxe into coal.")]
        [SerializeField] private SoundSet coalSound = new SoundSet();
        [Tooltip("Pickaxe into peat.")]
        [SerializeField] private SoundSet peatSound = new SoundSet();
        [Tooltip("Drill into oil shale.")]
        [SerializeField] private SoundSet shaleSound = new SoundSet();

        [Header("Resource pieces")]
        [Tooltip("Changed samples needed for one piece to drop.")]
        [SerializeField] private int samplesPerPiece = 12;
        /// <summary>
        /// Caps the pieces one dig can pay out, however much rock it moved; the rest of the debt
        /// carries over only up to samplesPerPiece - 1.
        /// </summary>
        [SerializeField] private int maxPiecesPerDig = 2;
        [Tooltip("Oldest pieces are despawned above this count.")]
        [SerializeField] private int maxAlivePieces = 150;
        [SerializeField] private ResourcePiece[] earthPiecePrefabs;
        [SerializeField] private ResourcePiece[] coalPiecePrefabs;
        [SerializeField] private ResourcePiece[] peatPiecePrefabs;
        [SerializeField] private ResourcePiece[] shalePiecePrefabs;
        [SerializeField] private float pieceLaunchSpeed = 2.5f;
        [Tooltip("Server: most pieces that appear in one physics step; the rest wait for the next steps.")]
        [SerializeField] private int piecesPerStep = 2;

        public static DigCube Instance { get; private set; }

        public DensityField Field => m_Field;

        // Changed sample range in local grid coordinates, inclusive.
        public event Action<Vector3Int, Vector3Int> FieldChanged;

        /// <summary>
        /// Mesh buffers and the edge cache are shared by every chunk rebuild; each rebuild refills
        /// them before handing them to its chunk.
        /// </summary>
        private readonly List<Vector3> m_Vertices = new List<Vector3>();
        private readonly List<Vector3> m_Normals = new List<Vector3>();
        private readonly List<Color32> m_Colors = new List<Color32>();
        private readonly List<int> m_Indices = new List<int>();
        private readonly Dictionary<int, int> m_EdgeCache = new Dictionary<int, int>();
        /// <summary>
        /// Chunk ids use the same flattening as the chunks array, so one dirty set collects several
        /// digs until LateUpdate.
        /// </summary>
        private readonly HashSet<int> m_DirtyChunks = new HashSet<int>();
        /// <summary>
        /// Scratch buffer that CountDig fills with per-rock counts, read by MachineDig to draw
        /// piece rocks.
        /// </summary>
        private readonly int[] m_MachineRocks = new int[RockTypeExtensions.Count];
        /// <summary>
        /// Spawned pieces in spawn order, oldest first, used to enforce maxAlivePieces.
        /// </summary>
        private readonly Queue<ResourcePiece> m_Pieces = new Queue<ResourcePiece>();
        /// <summary>
        /// World-space centers of digs already shown locally, with the Time.time at which they were
        /// shown.
        /// </summary>
        private readonly List<(Vector3 point, float time)> m_Predicted = new List<(Vector3, float)>();

        private NetworkList<DigOp> m_Ops;
        private DensityField m_Field;
        private int m_ChunksPerAxis;
        private int m_ChunksPerAxisY;
        /// <summary>
        /// True while the field equals a fresh Fill, which lets ReplayAll skip a needless reset.
        /// </summary>
        private bool m_FieldPristine;
        /// <summary>
        /// Per-rock remainder of changed samples not yet paid out as a piece, kept between 0 and
        /// samplesPerPiece - 1.
        /// </summary>
        private readonly int[] m_OwedSamples = new int[RockTypeExtensions.Count];

        public int SolidSampleCount => m_Field.SolidSampleCount();
        public int OperationCount => m_Ops.Count;

        public IReadOnlyList<DigOp> Ops
        {
            get
            {
                // Returns a copy, so callers can hold the snapshot while the network list keeps
                // changing.
                var result = new List<DigOp>(m_Ops.Count);
                foreach (DigOp op in m_Ops)
                    result.Add(op);
                return result;
            }
        }

        // -1 unless a reload is awaited; then the number of ops the reload brings.
        private int m_AwaitedOps = -1;
        private bool m_AwaitedCleared;
        private float m_AwaitedSince;

        public int AlivePieceCount => m_Pieces.Count;

        public int TriangleCount
        {
            get
            {
                int total = 0;
                foreach (DigChunk chunk in chunks)
                    total += chunk.TriangleCount;
                return total;
            }
        }

        /// <summary>
        /// Builds the field and chunk layout and meshes the untouched block before any networking
        /// starts.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            m_Ops = new NetworkList<DigOp>();
            m_Field = new DensityField(size, height, resolution, unitSize, cavityRadius, looseFragmentSamples);
            // Whole chunks per axis from the cell count, by integer division; a grid of 129
            // samples has 128 cells, which gives 4 chunks of 32, and any leftover cells go to the
            // last chunk through CellEnd.
            m_ChunksPerAxis = Mathf.Max(1, (m_Field.GridSize - 1) / chunkCells);
            m_ChunksPerAxisY = Mathf.Max(1, (m_Field.GridSizeY - 1) / chunkCells);

            int needed = m_ChunksPerAxis * m_ChunksPerAxisY * m_ChunksPerAxis;
            // Chunks are placed in the scene rather than created, so a count mismatch disables the
            // component instead of meshing with missing chunks.
            if (chunks == null || chunks.Length != needed)
            {
                Debug.LogError($"DigCube needs {needed} chunks placed in the scene.", this);
                enabled = false;
                return;
            }

            RebuildAll();
            m_FieldPristine = true;
        }

        /// <summary>
        /// The server fills the op list from the save being loaded, and clients receive the list
        /// through the NetworkList; both then replay it and subscribe afterwards, so the initial
        /// fill is not applied twice.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (IsServer)
                FillOps(SaveDigs(SaveSlots.Loading));
            m_AwaitedOps = -1;
            ReplayAll();
            m_Ops.OnListChanged += OnOpsChanged;
        }

        /// <summary>
        /// Decodes saved digs and drops every op past maxOperations, keeping the oldest ones.
        /// </summary>
        private List<DigOp> SaveDigs(SaveData save)
        {
            List<DigOp> list = SaveSlots.DecodeDigs(save);
            if (list.Count > maxOperations)
                list.RemoveRange(maxOperations, list.Count - maxOperations);
            return list;
        }

        private void FillOps(List<DigOp> ops)
        {
            m_Ops.Clear();
            foreach (DigOp op in ops)
                m_Ops.Add(op);
        }

        // Host only.
        public void Load(SaveData save)
        {
            List<DigOp> ops = SaveDigs(save);
            m_Pieces.Clear();
            m_PendingPieces.Clear();
            ReloadingRpc(ops.Count);
            FillOps(ops);
            ReplayAll();
        }

        [Rpc(SendTo.NotServer)]
        private void ReloadingRpc(int count)
        {
            m_AwaitedOps = count;
            m_AwaitedCleared = false;
            m_AwaitedSince = Time.unscaledTime;
        }

        /// <summary>
        /// After five unscaled seconds without the awaited reload completing, stops waiting and
        /// rebuilds from whatever the op list now holds.
        /// </summary>
        private void GiveUpAwaiting()
        {
            if (m_AwaitedOps < 0 || Time.unscaledTime - m_AwaitedSince < 5f)
                return;
            m_AwaitedOps = -1;
            ReplayAll();
        }

        public override void OnNetworkDespawn()
        {
            m_Ops.OnListChanged -= OnOpsChanged;
            m_Pieces.Clear();
            m_PendingPieces.Clear();
        }

        /// <summary>
        /// An axis-aligned box starting at transform.position and spanning size × height × size
        /// units, without taking rotation or scale into account.
        /// </summary>
        public Bounds WorldBounds
        {
            get
            {
                Vector3 localSize = new Vector3(size, height, size) * unitSize;
                return new Bounds(transform.position + localSize * 0.5f, localSize);
            }
        }

        public RockType RockAt(Vector3 worldPosition)
        {
            return m_Field.RockAt(transform.InverseTransformPoint(worldPosition));
        }

        // Whether a solid sample of other rock than earth lies at this point, and which rock it is.
        public bool FuelAt(Vector3 worldPosition, out RockType rock, out Vector3 position)
        {
            rock = RockType.Earth;
            position = default;

            // The point is turned into grid units, and adding 0.5 before rounding picks a sample
            // index; with spacing 0.5, a local x of 1.3 gives 2.6 + 0.5 = 3.1, so sample 3.
            Vector3 local = transform.InverseTransformPoint(worldPosition) / m_Field.Spacing;
            int x = Mathf.RoundToInt(local.x + 0.5f);
            int y = Mathf.RoundToInt(local.y + 0.5f);
            int z = Mathf.RoundToInt(local.z + 0.5f);

            if (x < 0 || y < 0 || z < 0
                || x >= m_Field.GridSize || y >= m_Field.GridSizeY || z >= m_Field.GridSize)
                return false;
            // Samples at 128 or above count as solid, the same threshold SolidAt uses.
            if (m_Field[x, y, z] < 128)
                return false;

            // The rock kind comes from the sample's grid position, while the density read above
            // decides whether anything is still there.
            rock = DensityField.RockAt(x, y, z);
            if (rock == RockType.Earth)
                return false;

            position = transform.TransformPoint(m_Field.PointPosition(x, y, z));
            return true;
        }

        public bool SolidAt(Vector3 worldPosition)
        {
            Vector3 local = transform.InverseTransformPoint(worldPosition) / m_Field.Spacing;
            int x = Mathf.RoundToInt(local.x + 0.5f);
            int y = Mathf.RoundToInt(local.y + 0.5f);
            int z = Mathf.RoundToInt(local.z + 0.5f);

            if (x < 0 || y < 0 || z < 0
                || x >= m_Field.GridSize || y >= m_Field.GridSizeY || z >= m_Field.GridSize)
                return false;
            return m_Field[x, y, z] >= 128;
        }

        /// <summary>
        /// Builds the op from the hit and sends it to the server; with showNow set, the effect also
        /// plays here straight away and is remembered for matching.
        /// </summary>
        public void RequestDig(RaycastHit hit, RockType rock, int tier, bool showNow)
        {
            if (!IsSpawned)
                return;
            // With a scale of 1, radius is 1.1 and the center sits 1.1 × 0.3 = 0.33 units behind
            // the hit surface, so the sphere bites into the rock instead of grazing it.
            float radius = digRadius * ItemTypeExtensions.DigRadiusScale(tier);
            Vector3 center = hit.point - hit.normal * (radius * digDepth);
            DigOp op = DigOp.Create(transform.InverseTransformPoint(center), radius, rock);
            if (showNow)
            {
                PlayDigEffect(op);
                // Stored in world space because ConsumePrediction compares it against world
                // positions.
                m_Predicted.Add((transform.TransformPoint(op.Center), Time.time));
            }
            DigRpc(op, default);
        }

        /// <summary>
        /// Returns true and forgets the entry when a recent local prediction lies near the point,
        /// so the caller can skip the effect it already showed.
        /// </summary>
        private bool ConsumePrediction(Vector3 point)
        {
            float now = Time.time;
            // Stale entries go first, so an old prediction can never swallow a later, unrelated
            // dig.
            m_Predicted.RemoveAll(p => now - p.time > predictionLifetime);

            // Compares squared distances to avoid a square root for each entry.
            float radiusSq = predictionMatchDistance * predictionMatchDistance;
            for (int i = 0; i < m_Predicted.Count; i++)
            {
                if ((m_Predicted[i].point - point).sqrMagnitude > radiusSq)
                    continue;
                m_Predicted.RemoveAt(i);
                return true;
            }
            return false;
        }

        // A pickaxe meeting a rock it can take, on every peer.
        public void PlayHitSparks(Vector3 point, Vector3 normal, RockType rock)
        {
            // Rocks outside the table, or with a zero count, throw no sparks.
            int rockIndex = (int)rock;
            int count = rockIndex >= 0 && rockIndex < sparksPerRock.Length ? sparksPerRock[rockIndex] : 0;
            EmitSparks(point, normal, count);
        }

        // A tool ringing off rock it cannot take, or off a wall.
        public void PlayDeflect(Vector3 point, Vector3 normal)
        {
            EmitSparks(point, normal, sparksPerDeflect);
            if (soundPool != null)
                soundPool.PlayAt(deflectSound, point, 1f);
        }

        private void EmitSparks(Vector3 point, Vector3 normal, int count)
        {
            if (impactSparks == null || count <= 0)
                return;
            // Lifted 3 cm off the surface and pointed along the normal so the sparks fly away from
            // the rock.
            impactSparks.transform.SetPositionAndRotation(point + normal * 0.03f, Quaternion.LookRotation(normal));
            impactSparks.Emit(count);
        }

        // One machine's own dig. Only the server digs here.
        public int MachineDig(Vector3 worldCenter, float radius, int minSolid, int pieces,
            Vector3 pieceAt, Vector3 pieceDirection)
        {
            if (!IsServer || !IsSpawned || m_Ops.Count >= maxOperations)
                return 0;

            Bounds wall = WorldBounds;
            // Bounds.Expand grows the total size, so each face moves out by one radius, letting a
            // sphere centered just outside still reach the surface.
            wall.Expand(radius * 2f);
            if (!wall.Contains(worldCenter))
                return 0;

            DigOp op = DigOp.CreateAny(transform.InverseTransformPoint(worldCenter), radius);

            int counted = m_Field.CountDig(op.Center, op.Radius, m_MachineRocks);
            if (counted < Mathf.Max(1, minSolid))
                return 0;

            int changed = Apply(op);
            if (changed == 0)
                return 0;

            // Adding the op to the network list is what lets the other peers learn about this dig.
            m_Ops.Add(op);
            PlayDigEffect(op);
            // Pieces are spread over rocks by weight: with counts {10, 0, 5, 0} and pick 12, the
            // loop subtracts 10 (rock 0), skips 0 (rock 1), then stops at rock 2 because 2 < 5.
            for (int i = 0; i < pieces && counted > 0; i++)
            {
                int pick = UnityEngine.Random.Range(0, counted);
                int rock = 0;
                while (rock < m_MachineRocks.Length - 1 && pick >= m_MachineRocks[rock])
                    pick -= m_MachineRocks[rock++];
                SpawnPiece((RockType)rock,
                    pieceAt + UnityEngine.Random.insideUnitSphere * 0.2f,
                    (pieceDirection + UnityEngine.Random.insideUnitSphere * 0.6f) * pieceLaunchSpeed);
            }
            return changed;
        }

        // Returns the number of changed samples; 0 if the dig did not find matching rock.
        private int Apply(DigOp op)
        {
            int changed = m_Field.ApplyDig(op.Center, op.Radius, op.RockFilter,
                out Vector3Int min, out Vector3Int max);
            if (changed == 0)
                return 0;

            m_FieldPristine = false;
            FieldChanged?.Invoke(min, max);

            // A chunk [c*step, (c+1)*step] also owns the cells at its shared edges.
            Vector3Int first = ChunkOf(min - Vector3Int.one);
            Vector3Int last = ChunkOf(max);
            for (int cz = first.z; cz <= last.z; cz++)
            for (int cy = first.y; cy <= last.y; cy++)
            for (int cx = first.x; cx <= last.x; cx++)
                m_DirtyChunks.Add((cz * m_ChunksPerAxisY + cy) * m_ChunksPerAxis + cx);
            return changed;
        }

        private void LateUpdate()
        {
            GiveUpAwaiting();
            if (m_DirtyChunks.Count == 0)
                return;

            // Several digs landing in one frame rebuild each chunk once.
            foreach (int id in m_DirtyChunks)
            {
                // Reverses the id flattening: with 4 chunks per axis and 2 in Y, id 29 gives x =
                // 29 % 4 = 1, y = 7 % 2 = 1 and z = 29 / 8 = 3.
                int cx = id % m_ChunksPerAxis;
                int cy = id / m_ChunksPerAxis % m_ChunksPerAxisY;
                int cz = id / (m_ChunksPerAxis * m_ChunksPerAxisY);
                RebuildChunk(cx, cy, cz);
            }
            m_DirtyChunks.Clear();
        }

        // Restores the field from its seed and replays the op list.
        private void ReplayAll()
        {
            if (m_FieldPristine && m_Ops.Count == 0)
                return;

            m_Field.Fill();
            foreach (DigOp op in m_Ops)
                m_Field.ApplyDig(op.Center, op.Radius, op.RockFilter, out _, out _);
            RebuildAll();
            // After a replay the field counts as pristine only when no ops were applied.
            m_FieldPristine = m_Ops.Count == 0;
            int cells = m_Field.GridSize - 1;
            FieldChanged?.Invoke(Vector3Int.zero,
                new Vector3Int(cells, m_Field.GridSizeY - 1, cells));
        }

        /// <summary>
        /// Cell indices are clamped into the chunk range, so cells in the leftover band or just
        /// below zero map to the edge chunks.
        /// </summary>
        private Vector3Int ChunkOf(Vector3Int cell)
        {
            int maxChunk = m_ChunksPerAxis - 1;
            return new Vector3Int(
                Mathf.Clamp(cell.x / chunkCells, 0, maxChunk),
                Mathf.Clamp(cell.y / chunkCells, 0, m_ChunksPerAxisY - 1),
                Mathf.Clamp(cell.z / chunkCells, 0, maxChunk));
        }

        private void RebuildAll()
        {
            m_DirtyChunks.Clear();
            for (int cz = 0; cz < m_ChunksPerAxis; cz++)
            for (int cy = 0; cy < m_ChunksPerAxisY; cy++)
            for (int cx = 0; cx < m_ChunksPerAxis; cx++)
                RebuildChunk(cx, cy, cz);
        }

        private void RebuildChunk(int cx, int cy, int cz)
        {
            // Each chunk's cell range ends inclusively on the next chunk's start, so both meshes
            // reach the shared boundary samples.
            DigChunk chunk = chunks[(cz * m_ChunksPerAxisY + cy) * m_ChunksPerAxis + cx];

            var min = new Vector3Int(cx, cy, cz) * chunkCells;
            var max = new Vector3Int(
                CellEnd(cx, m_ChunksPerAxis, m_Field.GridSize),
                CellEnd(cy, m_ChunksPerAxisY, m_Field.GridSizeY),
                CellEnd(cz, m_ChunksPerAxis, m_Field.GridSize));

            // A uniform chunk has no surface.
            if (m_Field.IsUniform(min, max))
            {
                m_Vertices.Clear();
                m_Normals.Clear();
                m_Colors.Clear();
                m_Indices.Clear();
            }
            else
            {
                MarchingCubesMesher.Build(m_Field, min, max, m_Vertices, m_Normals, m_Colors, m_Indices, m_EdgeCache);
            }

            // Skips calling SetSurface when a chunk was empty and stays empty, which leaves fully
            // solid or fully dug chunks untouched.
            if (chunk.TriangleCount == 0 && m_Indices.Count == 0)
                return;

            chunk.SetSurface(m_Vertices, m_Normals, m_Colors, m_Indices);
        }

        /// <summary>
        /// Inner chunks end at the next chunk's first cell, while the last chunk runs to the final
        /// sample and takes any cells left over by the integer division in Awake.
        /// </summary>
        private int CellEnd(int chunk, int perAxis, int gridSize)
        {
            return chunk == perAxis - 1 ? gridSize - 1 : (chunk + 1) * chunkCells;
        }

        private void PlayDigEffect(DigOp op)
        {
            Vector3 position = transform.TransformPoint(op.Center);

            if (soundPool != null)
            {
                // Any rock without its own sound or particles, earth included, falls back to the
                // earth set.
                SoundSet sound = op.Rock switch
                {
                    RockType.Coal => coalSound,
                    RockType.Peat => peatSound,
                    RockType.Shale => shaleSound,
                    _ => earthSound,
                };
                soundPool.PlayAt(sound, position, 1f);
            }

            ParticleSystem burst = op.Rock switch
            {
                RockType.Coal => coalParticles,
                RockType.Peat => peatParticles,
                RockType.Shale => shaleParticles,
                _ => earthParticles,
            };
            if (burst == null)
                return;

            burst.transform.position = position;
            int rockIndex = (int)op.Rock;
            // A rock index outside the table throws 24 particles.
            burst.Emit(rockIndex >= 0 && rockIndex < particlesPerRock.Length ? particlesPerRock[rockIndex] : 24);
        }

        private ResourcePiece[] PiecePrefabs(RockType rock)
        {
            return rock switch
            {
                RockType.Coal => coalPiecePrefabs,
                RockType.Peat => peatPiecePrefabs,
                RockType.Shale => shalePiecePrefabs,
                _ => earthPiecePrefabs,
            };
        }

        // Host only. Every changed sample of this kind adds to that kind's debt, a piece is paid for every samplesPerPiece.
        private void SpawnPieces(RockType rock, Vector3 position, Vector3 direction, int changedSamples)
        {
            ResourcePiece[] prefabs = PiecePrefabs(rock);
            if (prefabs == null || prefabs.Length == 0)
                return;

            int each = Mathf.Max(1, samplesPerPiece);
            int owed = m_OwedSamples[(int)rock] + changedSamples;
            int due = Mathf.Min(owed / each, maxPiecesPerDig);
            m_OwedSamples[(int)rock] = Mathf.Min(owed - due * each, each - 1);

            for (int i = 0; i < due; i++)
                SpawnPiece(rock,
                    position + UnityEngine.Random.insideUnitSphere * 0.2f,
                    (direction + UnityEngine.Random.insideUnitSphere * 0.6f) * pieceLaunchSpeed);
        }

        /// <summary>
        /// A piece waiting for its physics step; velocity already includes the launch speed.
        /// </summary>
        private struct PendingPiece
        {
            public RockType Rock;
            public Vector3 Position;
            public Vector3 Velocity;
        }

        private readonly Queue<PendingPiece> m_PendingPieces = new Queue<PendingPiece>();

        // Host only. The piece is queued; each physics step spawns at most piecesPerStep of them.
        public void SpawnPiece(RockType rock, Vector3 position, Vector3 velocity)
        {
            m_PendingPieces.Enqueue(new PendingPiece { Rock = rock, Position = position, Velocity = velocity });
        }

        /// <summary>
        /// Peers that are not the server drop anything queued, so only the spawned server creates
        /// pieces; with 5 queued and piecesPerStep at 2, the queue empties over three steps.
        /// </summary>
        private void FixedUpdate()
        {
            if (!IsServer || !IsSpawned)
            {
                m_PendingPieces.Clear();
                return;
            }

            for (int i = 0; i < piecesPerStep && m_PendingPieces.Count > 0; i++)
            {
                PendingPiece piece = m_PendingPieces.Dequeue();
                SpawnPieceNow(piece.Rock, piece.Position, piece.Velocity);
            }
        }

        private void SpawnPieceNow(RockType rock, Vector3 position, Vector3 velocity)
        {
            ResourcePiece[] prefabs = PiecePrefabs(rock);
            if (prefabs == null || prefabs.Length == 0)
                return;

            // Picks one of the rock's prefabs at random, gives it a random rotation and a random
            // spin, and spawns it for every peer before tracking it.
            ResourcePiece prefab = prefabs[UnityEngine.Random.Range(0, prefabs.Length)];
            ResourcePiece piece = Instantiate(prefab, position, UnityEngine.Random.rotation);
            piece.NetworkObject.Spawn(true);
            piece.Launch(velocity, UnityEngine.Random.insideUnitSphere * 6f);
            m_Pieces.Enqueue(piece);

            // Pieces already gone leave the queue first, then the oldest are despawned.
            if (m_Pieces.Count > maxAlivePieces)
            {
                int queued = m_Pieces.Count;
                // Rotates the queue once, putting back only pieces that are still spawned, so
                // pieces picked up or despawned elsewhere no longer count toward the cap.
                for (int i = 0; i < queued; i++)
                {
                    ResourcePiece next = m_Pieces.Dequeue();
                    if (next != null && next.IsSpawned)
                        m_Pieces.Enqueue(next);
                }

                // Whatever remains above the cap is removed from the front, oldest first.
                while (m_Pieces.Count > maxAlivePieces)
                {
                    ResourcePiece old = m_Pieces.Dequeue();
                    if (old != null && old.IsSpawned)
                        old.NetworkObject.Despawn();
                }
            }
        }
    }
}
