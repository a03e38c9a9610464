// The start: part of the scene (see Scene.cs). The dig block and what lives in and around it: the
// rock's chunks and pieces, the sound pool, the cave ambience, the cave's light, the scanner's
// marks and the vent grate.
using WeldeRia.Audio;
using WeldeRia.Digging;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace WeldeRia.Example
{
    public sealed partial class Scene
    {
        /// <summary>
        /// DigCube.Awake wants exactly (GridSize − 1) / chunkCells chunks per axis. With the
        /// defaults the grid is 64 · 2 + 2 = 130 samples along X and Z and 32 · 2 + 2 = 66 along
        /// Y, so 129 / 32 = 4 and 65 / 32 = 2: 4 × 2 × 4 = 32 chunks.
        /// </summary>
        private const int ChunksPerAxis = 4;
        private const int ChunksPerAxisY = 2;

        /// <summary>The layer of resource pieces: MinerBot's pieceMask.</summary>
        private const int PieceLayer = 6;

        private void BuildMine()
        {
            Pool = BuildAudioPool();
            Cube = BuildDigCube();
            Ambience = BuildCaveAmbience();
            BuildCaveLight();
            BuildScanMarkers();
            BuildVentExit();
        }

        /// <summary>
        /// The block at the origin (its transform is its minimum corner), an in-scene network
        /// object, with its chunks in the order DigCube indexes them. The ground it stands on
        /// closes the cavity's floor and anything dug through the bottom.
        /// </summary>
        private DigCube BuildDigCube()
        {
            GameObject block = Make("DigCube", null, Vector3.zero, typeof(NetworkObject), typeof(DigCube));
            var chunks = new DigChunk[ChunksPerAxis * ChunksPerAxisY * ChunksPerAxis];
            for (int z = 0; z < ChunksPerAxis; z++)
            for (int y = 0; y < ChunksPerAxisY; y++)
            for (int x = 0; x < ChunksPerAxis; x++)
            {
                chunks[(z * ChunksPerAxisY + y) * ChunksPerAxis + x] = Make($"Chunk {x},{y},{z}", block.transform, Vector3.zero,
                    typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider), typeof(DigChunk)).GetComponent<DigChunk>();
            }
            Box("Ground", null, new Vector3(32f, -0.5f, 32f), new Vector3(64f, 1f, 64f));

            // Moved to each dig or hit by the block, so they stand on their own.
            Transform effects = Make("DigEffects").transform;
            return Wire(block.GetComponent<DigCube>(),
                "chunks", chunks,
                "earthParticles", EmitOnly("EarthDebris", effects),
                "coalParticles", EmitOnly("CoalDebris", effects),
                "peatParticles", EmitOnly("PeatDebris", effects),
                "shaleParticles", EmitOnly("ShaleDebris", effects),
                "impactSparks", EmitOnly("ImpactSparks", effects),
                "soundPool", Pool,
                "earthPiecePrefabs", new[] { RockPiece("EarthClod", RockType.Earth, 0.3f), RockPiece("EarthLump", RockType.Earth, 0.4f) },
                "coalPiecePrefabs", new[] { RockPiece("CoalChunk", RockType.Coal, 0.25f), RockPiece("CoalLump", RockType.Coal, 0.35f) },
                "peatPiecePrefabs", new[] { RockPiece("PeatSod", RockType.Peat, 0.35f) },
                "shalePiecePrefabs", new[] { RockPiece("ShaleSlab", RockType.Shale, 0.3f), RockPiece("ShaleBlock", RockType.Shale, 0.4f) });
        }

        /// <summary>
        /// A piece prefab: a network object with its body and its collider on the root (the piece
        /// switches that collider off in flight), on the layer the bots gather from.
        /// </summary>
        private ResourcePiece RockPiece(string name, RockType rock, float size)
        {
            GameObject go = Prefab(name, typeof(NetworkObject), typeof(NetworkTransform), typeof(Rigidbody),
                typeof(BoxCollider), typeof(MeshFilter), typeof(MeshRenderer), typeof(ResourcePiece));
            go.layer = PieceLayer;
            go.transform.localScale = Vector3.one * size;
            go.GetComponent<MeshFilter>().sharedMesh = CubeMesh;
            Knocks(go);
            Network.AddNetworkPrefab(go);
            return Wire(go.GetComponent<ResourcePiece>(), "rock", rock);
        }

        /// <summary>A particle system that only emits what the code asks of it.</summary>
        private ParticleSystem EmitOnly(string name, Transform parent)
        {
            var system = Make(name, parent, Vector3.zero, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            main.playOnAwake = false;
            return system;
        }

        /// <summary>Eight 3D one-shot sources, each with the low-pass filter the ambience muffles with.</summary>
        private AudioPool BuildAudioPool()
        {
            GameObject pool = Make("AudioPool", null, Vector3.zero, typeof(AudioPool));
            var sources = new AudioSource[8];
            for (int i = 0; i < sources.Length; i++)
            {
                GameObject child = Make("Source " + i, pool.transform, Vector3.zero, typeof(AudioLowPassFilter));
                sources[i] = Source(child);
            }
            return Wire(pool.GetComponent<AudioPool>(), "sources", sources);
        }

        /// <summary>The cave's and the hall's loops; the menu camera is linked as the listener in Link.</summary>
        private CaveAmbience BuildCaveAmbience()
        {
            GameObject ambience = Make("CaveAmbience", null, Vector3.zero, typeof(CaveAmbience));
            AudioSource cave = Source(Make("CaveLoop", ambience.transform), true);
            AudioSource hall = Source(Make("HallLoop", ambience.transform), true);
            return Wire(ambience.GetComponent<CaveAmbience>(),
                "caveLoops", new[] { cave }, "hallLoops", new[] { hall }, "pool", Pool);
        }

        /// <summary>
        /// The radiance cascades over the block, centred on the menu camera until a player exists
        /// (linked in Scene.Link), with the hall's dome on the block's +X face.
        /// </summary>
        private void BuildCaveLight()
        {
            GameObject gi = Make("RadianceCascadesGI", null, Vector3.zero, typeof(RadianceCascadesGI));
            CaveLight = Wire(gi.GetComponent<RadianceCascadesGI>(),
                "cube", Cube,
                "shader", Shader.Find("Hidden/WeldeRia/RadianceCascades"),
                "volumeWriter", new ComputeShader("GIVolumeWrite", "WriteBox"),
                "dome", Make("HallDome", gi.transform, new Vector3(64f, 0f, 32f)).transform);
        }

        private void BuildScanMarkers()
        {
            GameObject scanner = Make("ScanMarkers", null, Vector3.zero, typeof(ScanMarkers));
            Wire(scanner.GetComponent<ScanMarkers>(),
                "points", EmitOnly("Points", scanner.transform),
                "scanAudio", Source(Make("ScanAudio", scanner.transform)));
        }

        /// <summary>The grate in the cavity: a flat placeholder on its floor, low enough to walk over.</summary>
        private void BuildVentExit()
        {
            GameObject vent = Make("VentExit", null, new Vector3(32f, 0.5f, 32f), typeof(VentExit));
            Box("Grate", vent.transform, new Vector3(0f, -0.45f, 0f), new Vector3(1.2f, 0.1f, 1.2f));
            Wire(vent.GetComponent<VentExit>(), "ventAudio", Source(vent));
        }
    }
}
