/*
 * Mirrors the dig field's density and rock kind into a 3D GPU texture, traces four radiance
 * cascades through it around the viewer, and publishes the result as global irradiance textures
 * for the lit shaders. The CPU builds the two coarser mip levels, and a compute kernel writes
 * boxes of packed voxels into each level. LateUpdate binds lazily once the cube has a field. Edits
 * arrive through FieldChanged: the CPU mips are updated at once, and the boxes are queued and then
 * drained a few at a time at the start of each Render. Render draws the cascades from the top
 * down, resolves cascade 0 into two targets in one draw, and sets the globals. Release frees
 * everything and zeroes the grid dimensions, which the shaders read as no indirect light.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;


namespace WeldeRia.Digging
{
    /// <summary>
    /// The global light of the cave, from radiance cascades traced through a
    /// density volume of the rock. The cascades are drawn top down, each one
    /// merging the one above, and cascade 0 is resolved into two irradiance
    /// targets that the lit shaders read around the viewer.
    /// </summary>
    public class RadianceCascadesGI : MonoBehaviour
    {
        /// <summary>True while the cascades are bound and lighting the
        /// world.</summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// Each cascade halves the probe count per axis, so probe counts must divide by 2^(4-1) =
        /// 8. The grid also snaps to 8 × probeSpacing.
        /// </summary>
        const int CascadeCount = 4;
        /// <summary>
        /// Size of the light arrays sent to the material. When more lights qualify, only the
        /// nearest by Gap are kept.
        /// </summary>
        const int MaxLights = 16;

        // ---------------------------------------------------------------
        // Density field.
        // ---------------------------------------------------------------

        // The field and its mips, on the GPU: density in R, block kind in G.
        // The CPU keeps the two coarser levels current.
        const int MipCount = 3;

        /// <summary>The voxels of one burst, uploaded as u32: density | kind &lt;&lt; 8.</summary>
        const int UploadCapacity = 512 * 1024; // 2 MB of staging
        /// <summary>
        /// Once the queue reaches this length, every queued box is merged with the new one into a
        /// single box.
        /// </summary>
        const int MaxPendingBoxes = 64;
        /// <summary>
        /// Upload budget per Render call. Any further boxes wait for later frames in arrival order.
        /// </summary>
        const int BoxesPerFrame = 8;

        /// <summary>
        /// Material and compute property IDs are looked up once, then reused every frame.
        /// </summary>
        static readonly int k_Volume = Shader.PropertyToID("_Volume");
        static readonly int k_VolumeOrigin = Shader.PropertyToID("_VolumeOrigin");
        static readonly int k_VolumeSize = Shader.PropertyToID("_VolumeSize");
        static readonly int k_TraceOrigin = Shader.PropertyToID("_TraceOrigin");
        static readonly int k_Trace = Shader.PropertyToID("_Trace");
        static readonly int k_Box = Shader.PropertyToID("_Box");
        static readonly int k_Target = Shader.PropertyToID("_Target");
        static readonly int k_BoxMin = Shader.PropertyToID("_BoxMin");
        static readonly int k_BoxSize = Shader.PropertyToID("_BoxSize");

        // ---------------------------------------------------------------

        static readonly int k_GlobalReach = Shader.PropertyToID("_KuzGI_Reach");
        /// <summary>
        /// Globals read by the lit shaders: the reach in metres, and the lift with caveLift in x
        /// and the clamped caveLiftFrom in y.
        /// </summary>
        static readonly int k_GlobalLift = Shader.PropertyToID("_KuzGI_Lift");

        /// <summary>
        /// Per-cascade inputs of the trace pass: probe counts with spacing in w, and ray settings.
        /// The Upper variants describe the cascade being merged.
        /// </summary>
        static readonly int k_Probes = Shader.PropertyToID("_Probes");
        static readonly int k_Rays = Shader.PropertyToID("_Rays");
        static readonly int k_UpperProbes = Shader.PropertyToID("_UpperProbes");
        static readonly int k_UpperRays = Shader.PropertyToID("_UpperRays");
        static readonly int k_Cascade = Shader.PropertyToID("_Cascade");
        static readonly int k_Sky = Shader.PropertyToID("_Sky");
        static readonly int k_EarthAlbedo = Shader.PropertyToID("_EarthAlbedo");
        static readonly int k_CoalAlbedo = Shader.PropertyToID("_CoalAlbedo");
        static readonly int k_PeatAlbedo = Shader.PropertyToID("_PeatAlbedo");
        static readonly int k_ShaleAlbedo = Shader.PropertyToID("_ShaleAlbedo");

        static readonly int k_GroundAlbedo = Shader.PropertyToID("_GroundAlbedo");
        static readonly int k_Dome = Shader.PropertyToID("_Dome");
        static readonly int k_DomeAlbedo = Shader.PropertyToID("_DomeAlbedo");
        static readonly int k_BounceFeedback = Shader.PropertyToID("_BounceFeedback");

        /// <summary>
        /// Up to MaxLights spot and point lights, filled by CollectLights.
        /// </summary>
        static readonly int k_LightCount = Shader.PropertyToID("_LightCount");
        static readonly int k_LightPosition = Shader.PropertyToID("_LightPosition");
        static readonly int k_LightColor = Shader.PropertyToID("_LightColor");
        static readonly int k_LightDirection = Shader.PropertyToID("_LightDirection");
        static readonly int k_LightCone = Shader.PropertyToID("_LightCone");

        /// <summary>
        /// Two irradiance textures, the grid origin with spacing in w, and the grid counts with
        /// intensity in w. A zero Dims vector means no indirect light.
        /// </summary>
        static readonly int k_GlobalA = Shader.PropertyToID("_KuzGI_A");
        static readonly int k_GlobalB = Shader.PropertyToID("_KuzGI_B");
        static readonly int k_GlobalOrigin = Shader.PropertyToID("_KuzGI_Origin");
        static readonly int k_GlobalDims = Shader.PropertyToID("_KuzGI_Dims");

        /// <summary>
        /// Supplies the field and its change events. Its transform position becomes the world
        /// origin of voxel (0, 0, 0).
        /// </summary>
        [SerializeField] DigCube cube;

        /// <summary>
        /// Pass 0 traces and merges one cascade; pass 1 resolves cascade 0 into both irradiance
        /// targets.
        /// </summary>
        [SerializeField] Shader shader;

        [Tooltip("GIVolumeWrite.compute: writes changed voxels into the "
            + "density volume.")]
        [SerializeField] ComputeShader volumeWriter;

        [Tooltip("Centre of the lit volume while no local player exists "
            + "(the menu camera).")]
        [SerializeField] Transform fallbackViewer;

        [Header("Base hall (a quarter dome against the block's +X face)")]
        [Tooltip("Centre of the hall's floor, on the face of the block. None = "
            + "no hall, open sky around the block.")]
        [SerializeField] Transform dome;

        /// <summary>
        /// Sent as _Dome.w only while a dome transform is set; otherwise w is 0.
        /// </summary>
        [SerializeField] float domeRadius = 32f;

        [Tooltip("The steel of the hall's vault, and of the walls and roof "
            + "the block is cased in.")]
        [SerializeField] Color domeAlbedo = new Color(0.30f, 0.27f, 0.24f);

        [Header("Cascade 0 (each next one: half the probes per axis, " +
                "twice the directions per side, 4x the range)")]
        [Tooltip("Probe counts; each must be a multiple of 8 so the last " +
                 "cascade still lines up.")]
        [SerializeField] Vector3Int probes = new Vector3Int(64, 32, 64);

        /// <summary>
        /// Cascade c spaces its probes probeSpacing × 2^c apart.
        /// </summary>
        [SerializeField] float probeSpacing = 1f;

        [Tooltip("Directions per side of a probe's octahedral map: 4 means " +
                 "16 rays.")]
        [SerializeField] int directionsPerSide = 4;

        [Tooltip("How far cascade 0 looks, in metres.")]
        [SerializeField] float range = 2f;

        [Header("Light")]
        [Tooltip("Display boost of the indirect light. 1 is physically " +
                 "matched to the lamps, which reads as too dark without eye " +
                 "adaptation.")]
        [SerializeField] float intensity = 3f;

        [Tooltip("How much indirect light dimmer than the hall is lifted on "
            + "screen, so the base lights the caves: 0 = as computed, 0.7 = "
            + "a hundredth of the hall's light shows as a quarter. Not fed "
            + "back into the bounces.")]
        [Range(0f, 0.9f)]
        [SerializeField] float caveLift = 0.7f;

        [Tooltip(
            "Indirect light (luminance, before the display boost) from which "
            + "down the lift starts: about the hall's own.")]
        [SerializeField] float caveLiftFrom = 0.03f;

        [Tooltip("Share of last frame's indirect light that surfaces "
            + "re-emit: more bounces, slower to settle.")]
        [Range(0f, 0.95f)]
        [SerializeField] float bounceFeedback = 0.7f;

        [Tooltip("How far past the probe volume its outermost probes still " +
                 "light surfaces, in metres: the far side of the hall.")]
        [SerializeField] float reach = 96f;

        [Tooltip("Light around the block when there is no hall; with a hall " +
                 "the block is cased in steel and sees no sky.")]
        [SerializeField] Color sky = new Color(0.35f, 0.45f, 0.6f);

        [SerializeField] Color earthAlbedo = new Color(0.42f, 0.30f, 0.19f);

        [Tooltip("Lighter than the coal looks: with its real near-black the " +
                 "flashlight would bounce nothing off a coal face.")]
        [SerializeField] Color coalAlbedo = new Color(0.18f, 0.19f, 0.21f);

        [Tooltip("Lighter than the peat looks, for the same reason as the coal.")]
        [SerializeField] Color peatAlbedo = new Color(0.22f, 0.15f, 0.09f);

        [SerializeField] Color shaleAlbedo = new Color(0.20f, 0.18f, 0.15f);

        [SerializeField] Color groundAlbedo = new Color(0.42f, 0.30f, 0.19f);

        [Header("Cost")]
        [Tooltip("Render the cascades every Nth frame.")]
        [SerializeField] int updateEveryFrames = 1;

        /// <summary>
        /// Seconds of unscaled time between full scene searches for lights.
        /// </summary>
        [SerializeField] float lightRefreshInterval = 0.5f;

        // ---------------------------------------------------------------
        // State.
        // ---------------------------------------------------------------

        DensityField m_Field;
        /// <summary>
        /// World position of voxel (0, 0, 0). It is sent with the voxel edge in w.
        /// </summary>
        Vector3 m_VolumeOrigin;

        // The two coarser levels, two bytes per cell: density, kind.
        byte[] m_Half;
        byte[] m_Quarter;

        /// <summary>
        /// Voxel counts per level: x and z halve, as does y, each at least 1. For example, 128×64
        /// gives 64×32, then 32×16.
        /// </summary>
        readonly Vector3Int[] m_MipSize = new Vector3Int[MipCount];

        /// <summary>
        /// R8G8 3D texture with three mips. The compute kernel writes every level; none are
        /// generated automatically.
        /// </summary>
        RenderTexture m_Volume;
        /// <summary>
        /// Staging buffer of UploadCapacity u32 values, filled from m_Scratch, which Pack writes.
        /// </summary>
        ComputeBuffer m_Upload;
        uint[] m_Scratch;
        int m_WriteKernel;

        // Dirty boxes, at level-0 voxel resolution, queued until a frame's
        // GPU work has the budget. Coalesced on overflow.
        readonly List<BoundsInt> m_Pending = new List<BoundsInt>();

        /// <summary>
        /// Created in Bind from the shader. Every trace parameter is set on it.
        /// </summary>
        Material m_Material;
        /// <summary>
        /// Cascade c is laid out p.x·p.z·d wide by p.y·d high, with d its directions per side.
        /// Since p.y halves while d doubles, all cascades share one height: with 64×32×64 and 4,
        /// that is 128.
        /// </summary>
        readonly RenderTexture[] m_Cascades = new RenderTexture[CascadeCount];
        /// <summary>
        /// Irradiance targets, probes.x·probes.y wide and probes.z high, written together by pass
        /// 1.
        /// </summary>
        RenderTexture m_A;
        RenderTexture m_B;
        /// <summary>
        /// Both colour buffers, so a single draw fills A and B.
        /// </summary>
        RenderBuffer[] m_IrradianceBuffers;

        /// <summary>
        /// Result of the last scene search. While empty, the search runs on every call.
        /// </summary>
        Light[] m_Lights = System.Array.Empty<Light>();

        /// <summary>
        /// Only the first count entries are rewritten each call; _LightCount tells the shader how
        /// many to read.
        /// </summary>
        readonly Vector4[] m_LightPosition = new Vector4[MaxLights];
        readonly Vector4[] m_LightColor = new Vector4[MaxLights];
        readonly Vector4[] m_LightDirection = new Vector4[MaxLights];
        readonly Vector4[] m_LightCone = new Vector4[MaxLights];
        /// <summary>
        /// Reused each call to filter the lights and, when needed, sort them.
        /// </summary>
        readonly List<Light> m_Candidates = new List<Light>();



        float m_NextLightRefresh;
        /// <summary>
        /// Set in Render before CollectLights, because Gap measures from it.
        /// </summary>
        Vector3 m_Viewer;
        /// <summary>
        /// The comparison is built on the first sort and reused.
        /// </summary>
        System.Comparison<Light> m_ByReach;

        // ---------------------------------------------------------------

        /// <summary>Whether a density field is bound.</summary>

        public bool IsBound { get { return m_Field != null; } }

        /// <summary>Whether the hardware can run the cascades.</summary>

        public static bool Supported
        {
            // Needs compute shaders, 3D textures, and ARGBHalf render targets for the cascades and
            // irradiance.
            get
            {
                return SystemInfo.supportsComputeShaders
                    && SystemInfo.supports3DTextures
                    && SystemInfo.SupportsRenderTextureFormat(
                        RenderTextureFormat.ARGBHalf);
            }
        }

        /// <summary>
        /// Subscribes early, but OnFieldChanged ignores events until Bind has run.
        /// </summary>
        void OnEnable()
        {
            if (cube != null)
                cube.FieldChanged += OnFieldChanged;
        }

        /// <summary>
        /// Unsubscribes, then frees everything. Re-enabling rebinds lazily in LateUpdate.
        /// </summary>
        void OnDisable()
        {
            if (cube != null)
                cube.FieldChanged -= OnFieldChanged;
            Release();
        }

        void LateUpdate()
        {
            // With no hardware support or a missing shader, nothing is bound or rendered, and the
            // globals stay as last set.
            if (!Supported || shader == null || volumeWriter == null)
                return;

            // The field may load after this object.
            if (!IsBound)
            {
                if (cube == null || cube.Field == null)
                    return;
                // The cube's position is the volume origin, so voxel (0, 0, 0) sits at the cube
                // transform.
                Bind(cube.Field, cube.transform.position);
            }

            // Binding above happens even on skipped frames; only the trace waits.
            if (updateEveryFrames > 1 && Time.frameCount % updateEveryFrames != 0)
                return;

            // Centred on the local player, or on the fallback viewer (the
            // menu camera) while there is none.
            Transform view = CoopPlayer.Local != null
                ? CoopPlayer.Local.transform
                : fallbackViewer;
            // With neither viewer, the frame is skipped and the last published grid stays in
            // place.
            if (view != null)
                Render(view.position);
        }

        // ---------------------------------------------------------------

        /// <summary>Builds the volumes from the whole field. The origin is the
        /// world position of voxel (0, 0, 0).</summary>
        public void Bind(DensityField field, Vector3 origin)
        {
            // Frees any earlier binding first, so rebinding to another field does not leak
            // targets.
            Release();

            m_Field = field;
            m_VolumeOrigin = origin;

            int n = field.GridSize;
            int ny = field.GridSizeY;
            for (int mip = 0; mip < MipCount; ++mip)
            {
                // For example, n = 128 and ny = 64 give 128×64×128, then 64×32×64 and 32×16×32.
                int horizontal = Mathf.Max(1, n >> mip);
                m_MipSize[mip] = new Vector3Int(
                    horizontal, Mathf.Max(1, ny >> mip), horizontal);
            }

            // Two bytes per cell: density, then kind. The arrays are new, so every kind byte
            // starts at 0 and UpdateMips fills it in.
            m_Half = new byte[m_MipSize[1].x * m_MipSize[1].y * m_MipSize[1].z * 2];
            m_Quarter = new byte[m_MipSize[2].x * m_MipSize[2].y * m_MipSize[2].z * 2];

            // Two bytes per voxel: the density in R, the block kind in G.
            m_Volume = new RenderTexture(n, ny, 0,
                UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8_UNorm,
                MipCount)
            {
                name = "GI Volume",
                dimension = UnityEngine.Rendering.TextureDimension.Tex3D,
                volumeDepth = n,
                enableRandomWrite = true,
                useMipMap = true,
                autoGenerateMips = false,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            m_Volume.Create();

            m_Upload = new ComputeBuffer(UploadCapacity, sizeof(uint));
            m_Scratch = new uint[UploadCapacity];
            // The kernel that writes one packed box into one mip of m_Volume.
            m_WriteKernel = volumeWriter.FindKernel("WriteBox");

            // The whole field, mip by mip.
            var top = new Vector3Int(n - 1, ny - 1, n - 1);
            // Must run before the mip 0 upload, because Pack reads each voxel's kind from m_Half.
            UpdateMips(Vector3Int.zero, top);
            // Each level is uploaded whole; UploadBox cuts it into as many slice runs as the
            // staging buffer needs.
            for (int mip = 0; mip < MipCount; ++mip)
                UploadBox(
                    mip, Vector3Int.zero, m_MipSize[mip] - Vector3Int.one);
            // The whole field has just been uploaded, so any queued box would only repeat that
            // work.
            m_Pending.Clear();

            // Cascade 0 is the widest texture: thin the grid until it fits.
            while (probes.x * probes.z * directionsPerSide
                   > SystemInfo.maxTextureSize
                && probes.x > 8 && probes.z > 8)
            {
                // For example, 64×64 probes with 4 directions make 16384 texels. If maxTextureSize
                // is 8192, halving gives 32×32 and 4096. Halving stops at 8 per side, and y is
                // never changed.
                probes = new Vector3Int(
                    probes.x / 2, probes.y, probes.z / 2);
            }

            m_Material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };

            // Each next cascade: half the probes per axis, twice the
            // directions per side.
            for (int cascade = 0; cascade < CascadeCount; ++cascade)
            {
                // For example, cascade 2 of 64×32×64 has 16×8×16 probes and 16 directions, giving
                // a 4096×128 target.
                var p = CascadeProbes(cascade);
                int directions = directionsPerSide << cascade;
                m_Cascades[cascade] = Target(
                    "GI Cascade " + cascade,
                    p.x * p.z * directions, p.y * directions,
                    FilterMode.Point);
            }

            // Two irradiance targets, both written by the final pass.
            m_A = Target("GI Irradiance A", probes.x * probes.y, probes.z,
                FilterMode.Bilinear);
            // With 64×32×64 probes, each irradiance target is 2048×64.
            m_B = Target("GI Irradiance B", probes.x * probes.y, probes.z,
                FilterMode.Bilinear);
            m_IrradianceBuffers = new RenderBuffer[] { m_A.colorBuffer, m_B.colorBuffer };
            // Both start black, so the shaders read zero until the first render.
            Clear(m_A);
            Clear(m_B);

            // The textures are published now, but Dims stays zero until Render publishes the grid.
            Shader.SetGlobalTexture(k_GlobalA, m_A);
            Shader.SetGlobalTexture(k_GlobalB, m_B);
            // A zero grid is what tells the lit shaders there is no indirect
            // light yet (nothing rendered).
            Shader.SetGlobalVector(k_GlobalDims, Vector4.zero);

            // Stays true until Release.
            Active = true;

        }

        /// <summary>
        /// Returns at once when nothing is bound, so a second call does nothing. It zeroes Dims
        /// first, so the shaders stop sampling the textures being freed.
        /// </summary>
        public void Release()
        {
            if (m_Field == null)
                return;

            m_Field = null;
            Active = false;
            Shader.SetGlobalVector(k_GlobalDims, Vector4.zero);

            for (int i = 0; i < CascadeCount; ++i)
                Free(ref m_Cascades[i]);

            Free(ref m_A);
            Free(ref m_B);
            Free(ref m_Volume);

            // The material must go too, since Bind makes a new one.
            Kill(m_Material);
            m_Material = null;

            // The compute buffer is released explicitly; setting the field to null alone does not
            // free GPU memory.
            if (m_Upload != null)
                m_Upload.Release();
            m_Upload = null;
            m_Scratch = null;

            m_Half = null;
            m_Quarter = null;

            m_Pending.Clear();
        }

        // ---------------------------------------------------------------

        /// <summary>Traces the cascades and writes the irradiance buffers,
        /// centred on the viewer.</summary>
        public void Render(Vector3 viewer)
        {
            // Does nothing before Bind.
            if (!IsBound)
                return;

            // Queued edits go up first, so this frame's trace sees up to eight of them.
            UploadPending();

            m_Viewer = viewer;
            // Must follow setting m_Viewer, since sorting by Gap measures from it. It also writes
            // the light arrays onto the material.
            CollectLights();

            // The grid is snapped to the spacing of the last cascade, so
            // moving shifts whole cells.
            float cell = probeSpacing * (1 << (CascadeCount - 1));
            // Half the grid in world units, so the grid is centred on the viewer.
            Vector3 extent = new Vector3(probes.x, probes.y, probes.z)
                * (probeSpacing * 0.5f);

            Vector3 origin = viewer - extent;
            // For example, viewer (101, 10, 50) with 64×32×64 probes and spacing 1 gives (69, -6,
            // 18). Rounded to multiples of 8, that is (72, -8, 16).
            origin = new Vector3(
                Mathf.Round(origin.x / cell) * cell,
                Mathf.Round(origin.y / cell) * cell,
                Mathf.Round(origin.z / cell) * cell);

            // The voxel edge in world units.
            float voxel = m_Field.Spacing;
            m_Material.SetTexture(k_Volume, m_Volume);
            // The voxel size rides in w.
            m_Material.SetVector(k_VolumeOrigin,
                new Vector4(m_VolumeOrigin.x, m_VolumeOrigin.y,
                    m_VolumeOrigin.z, voxel));
            // The level 0 voxel counts; the coarser sizes follow by halving.
            m_Material.SetVector(k_VolumeSize,
                new Vector4(m_MipSize[0].x, m_MipSize[0].y, m_MipSize[0].z, 0));
            // World position of probe (0, 0, 0) of cascade 0.
            m_Material.SetVector(k_TraceOrigin, origin);
            // Colours are converted to linear before they reach the shader.
            m_Material.SetColor(k_Sky, sky.linear);
            m_Material.SetColor(k_EarthAlbedo, earthAlbedo.linear);
            m_Material.SetColor(k_CoalAlbedo, coalAlbedo.linear);
            m_Material.SetColor(k_PeatAlbedo, peatAlbedo.linear);
            m_Material.SetColor(k_ShaleAlbedo, shaleAlbedo.linear);
            m_Material.SetColor(k_GroundAlbedo, groundAlbedo.linear);
            // Without a dome, the centre is the origin and the radius is 0.
            Vector3 center = dome != null ? dome.position : Vector3.zero;
            m_Material.SetVector(k_Dome,
                new Vector4(center.x, center.y, center.z,
                    dome != null ? domeRadius : 0f));
            m_Material.SetColor(k_DomeAlbedo, domeAlbedo.linear);
            m_Material.SetFloat(k_BounceFeedback, bounceFeedback);

            // The active target is saved and restored after the draws, so the rest of the frame
            // renders where it did before.
            var previous = RenderTexture.active;

            // Top down: each cascade merges the one above, which is
            // finished first.
            for (int cascade = CascadeCount - 1; cascade >= 0; --cascade)
            {
                // Each cascade covers the interval from..to. With range 2, cascade 0 covers 0–2
                // m, 1 covers 2–8, 2 covers 8–32 and 3 covers 32–128.
                float to = range * Mathf.Pow(4f, cascade);
                // With range 2, cascade 2 gets from = 8 and to = 32.
                float from = cascade == 0 ? 0f
                    : range * Mathf.Pow(4f, cascade - 1);
                // Cascades 0 and 1 march mip 0, cascade 2 mip 1, and cascade 3 mip 2.
                int level = Mathf.Clamp(cascade - 1, 0, MipCount - 1);
                // Each cascade marches a coarser mip of the volume.
                float step = voxel * (1 << level);
                // For example, with voxel 0.5, cascade 3 has step 2 and termMax 1.8; cascade 0 has
                // step 0.5 and termMax 0.25.
                float termMax = step * (cascade == 0 ? 0.5f : 0.9f);
                // The mip equals the level, so z and w of _Trace repeat x and y.
                int mip = level;
                m_Material.SetVector(k_Trace,
                    new Vector4(level, step, mip, voxel * (1 << mip)));
                // This local hides the probes field inside the loop. After the loop, probes is the
                // cascade 0 field again.
                var probes = CascadeProbes(cascade);

                // The w is this cascade's spacing: probeSpacing × 2^cascade.
                m_Material.SetVector(k_Probes,
                    new Vector4(probes.x, probes.y, probes.z,
                        probeSpacing * (1 << cascade)));
                // Directions per side, the interval from..to, and termMax.
                m_Material.SetVector(k_Rays,
                    new Vector4(directionsPerSide << cascade, from, to, termMax));

                // Only the top cascade has nothing to merge; the y of _UpperRays tells the shader
                // so.
                bool above = cascade < CascadeCount - 1;
                if (above)
                {
                    var upper = CascadeProbes(cascade + 1);
                    m_Material.SetVector(k_UpperProbes,
                        new Vector4(upper.x, upper.y, upper.z,
                            probeSpacing * (1 << (cascade + 1))));
                    m_Material.SetTexture(k_Cascade, m_Cascades[cascade + 1]);
                }
                m_Material.SetVector(k_UpperRays,
                    new Vector4(
                        directionsPerSide << (cascade + 1),
                        above ? 1f : 0f,
                        0, 0));
                // Pass 0 fills this cascade. The next iteration reads it as the cascade above.
                Draw(m_Cascades[cascade], 0);
            }

            // The irradiance buffers, from cascade 0.
            m_Material.SetVector(k_Probes,
                new Vector4(probes.x, probes.y, probes.z, probeSpacing));
            // Pass 1 reads cascade 0 at its own probe counts, spacing and directions.
            m_Material.SetVector(k_Rays, new Vector4(directionsPerSide, 0, 0, 0));
            m_Material.SetTexture(k_Cascade, m_Cascades[0]);
            // Both irradiance buffers at once. The targets have no depth, and A's depth buffer
            // only fills the parameter.
            Graphics.SetRenderTarget(m_IrradianceBuffers, m_A.depthBuffer);
            m_Material.SetPass(1);
            // A single procedural triangle covers the target.
            Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);

            // The saved target is restored.
            RenderTexture.active = previous;

            // Publish the grid to the lit shaders.
            Shader.SetGlobalVector(k_GlobalOrigin,
                new Vector4(origin.x, origin.y, origin.z, probeSpacing));
            // A non-zero grid from here on switches on indirect light in the lit shaders.
            Shader.SetGlobalVector(k_GlobalDims,
                new Vector4(probes.x, probes.y, probes.z, intensity));
            Shader.SetGlobalFloat(k_GlobalReach, reach);
            // The floor keeps the lift threshold positive even when it is set to 0.
            Shader.SetGlobalVector(k_GlobalLift,
                new Vector4(
                    caveLift, Mathf.Max(caveLiftFrom, 0.00001f), 0f, 0f));
        }

        /// <summary>
        /// Shifts each count by the cascade index, with at least 1. For example, 64 &gt;&gt; 3 = 8,
        /// while 4 &gt;&gt; 3 = 0 becomes 1.
        /// </summary>
        Vector3Int CascadeProbes(int cascade)
        {
            return new Vector3Int(
                Mathf.Max(1, probes.x >> cascade),
                Mathf.Max(1, probes.y >> cascade),
                Mathf.Max(1, probes.z >> cascade));
        }

        /// <summary>
        /// Binds the target, then draws one procedural triangle with the given pass.
        /// </summary>
        void Draw(RenderTexture target, int pass)
        {
            Graphics.SetRenderTarget(target);
            m_Material.SetPass(pass);
            Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);
        }

        // ---------------------------------------------------------------

        void OnFieldChanged(Vector3Int min, Vector3Int max)
        {
            // min and max are inclusive voxel corners at level 0.
            if (!IsBound)
                return;

            // The CPU mips are refreshed at once, so m_Half holds the kinds before the box is
            // packed.
            UpdateMips(min, max);

            // Stored half-open, so max is one past the last voxel.
            var box = new BoundsInt();
            box.SetMinMax(min, max + Vector3Int.one);

            // For example, with 64 queued, the new box grows to cover all 65, and the queue
            // restarts with that one box.
            if (m_Pending.Count >= MaxPendingBoxes)
            {
                // Merge everything into one covering box rather than keep an
                // unbounded list: one upload of the whole dirty region.
                for (int i = 0; i < m_Pending.Count; ++i)
                {
                    box.SetMinMax(
                        Vector3Int.Min(box.min, m_Pending[i].min),
                        Vector3Int.Max(box.max, m_Pending[i].max));
                }
                m_Pending.Clear();
            }

            m_Pending.Add(box);
        }

        /// <summary>
        /// Takes the oldest BoxesPerFrame boxes and uploads each at every mip, then drops them from
        /// the queue.
        /// </summary>
        void UploadPending()
        {
            int count = Mathf.Min(m_Pending.Count, BoxesPerFrame);
            for (int i = 0; i < count; ++i)
            {
                var box = m_Pending[i];
                Vector3Int min = box.min;
                // Back to an inclusive maximum.
                Vector3Int max = box.max - Vector3Int.one;
                for (int mip = 0; mip < MipCount; ++mip)
                {
                    // Corners are shifted per level. For example, voxels 10..21 become 5..10 at
                    // mip 1 and 2..5 at mip 2.
                    UploadBox(mip,
                        new Vector3Int(min.x >> mip, min.y >> mip, min.z >> mip),
                        new Vector3Int(max.x >> mip, max.y >> mip, max.z >> mip));
                }
            }
            m_Pending.RemoveRange(0, count);
        }

        // ---------------------------------------------------------------
        // The mip pyramid. Level 1 holds, per 2x2x2 block of full-res
        // voxels, the mean density and the kind of rock at the block's
        // corner (set once, never 0). Level 2 holds, per 2x2x2 block of
        // level-1 cells, their mean density and the kind of its corner cell.
        // ---------------------------------------------------------------

        void UpdateMips(Vector3Int min, Vector3Int max)
        {
            // The field is indexed as (z·ny + y)·n + x: x varies fastest, then y, then z.
            byte[] data = m_Field.Data;
            int n = m_Field.GridSize;
            int ny = m_Field.GridSizeY;

            int halfX = m_MipSize[1].x;
            int halfY = m_MipSize[1].y;
            // Level 1 cells covering the edited voxels, clamped to the level 1 grid.
            Vector3Int from = Vector3Int.Max(
                new Vector3Int(min.x >> 1, min.y >> 1, min.z >> 1),
                Vector3Int.zero);
            Vector3Int to = Vector3Int.Min(
                new Vector3Int(max.x >> 1, max.y >> 1, max.z >> 1),
                m_MipSize[1] - Vector3Int.one);

            for (int z = from.z; z <= to.z; ++z)
            {
                for (int y = from.y; y <= to.y; ++y)
                {
                    for (int x = from.x; x <= to.x; ++x)
                    {
                        int sum = 0;
                        // Bit 0 of the corner picks x+1, bit 1 picks y+1, and bit 2 picks z+1.
                        for (int corner = 0; corner < 8; ++corner)
                        {
                            sum += data[
                                ((z * 2 + (corner >> 2)) * ny
                                    + y * 2 + ((corner >> 1) & 1)) * n
                                + x * 2 + (corner & 1)];
                        }

                        int cell = ((z * halfY + y) * halfX + x) * 2;
                        // The mean of eight bytes, at most 2040 / 8 = 255.
                        m_Half[cell] = (byte)(sum >> 3);
                        // A kind byte is written only while it is 0, so each cell gets its kind
                        // once per Bind. Kinds 0 to 3 map to 1, 85, 170 and 255, spread across the
                        // UNorm channel.
                        if (m_Half[cell + 1] == 0)
                        {
                            m_Half[cell + 1] = (byte)Mathf.Max(1,
                                (byte)DensityField.RockAt(x * 2, y * 2, z * 2) * 85);
                        }
                    }
                }
            }

            int quarterX = m_MipSize[2].x;
            int quarterY = m_MipSize[2].y;
            // The start needs no clamp, since from is already at least zero.
            var quarterFrom = new Vector3Int(
                from.x >> 1, from.y >> 1, from.z >> 1);
            var quarterTo = Vector3Int.Min(
                new Vector3Int(to.x >> 1, to.y >> 1, to.z >> 1),
                m_MipSize[2] - Vector3Int.one);

            for (int z = quarterFrom.z; z <= quarterTo.z; ++z)
            {
                for (int y = quarterFrom.y; y <= quarterTo.y; ++y)
                {
                    for (int x = quarterFrom.x; x <= quarterTo.x; ++x)
                    {
                        int sum = 0;
                        for (int corner = 0; corner < 8; ++corner)
                        {
                            // The index is multiplied by 2 to land on the density byte of each
                            // level 1 cell.
                            sum += m_Half[
                                (((z * 2 + (corner >> 2)) * halfY
                                    + y * 2 + ((corner >> 1) & 1)) * halfX
                                + x * 2 + (corner & 1)) * 2];
                        }

                        int cell = ((z * quarterY + y) * quarterX + x) * 2;
                        m_Quarter[cell] = (byte)(sum >> 3);
                        // Unlike level 1, the kind is copied on every update, from the level 1
                        // cell at this cell's corner.
                        m_Quarter[cell + 1] =
                            m_Half[((z * 2 * halfY + y * 2) * halfX + x * 2) * 2 + 1];
                    }
                }
            }
        }

        /// <summary>
        /// Clamps the box to the mip and returns on an empty box. Otherwise it packs and dispatches
        /// runs of whole z slices.
        /// </summary>
        void UploadBox(int mip, Vector3Int min, Vector3Int max)
        {
            Vector3Int size = m_MipSize[mip];
            min = Vector3Int.Max(min, Vector3Int.zero);
            max = Vector3Int.Min(max, size - Vector3Int.one);

            int sx = max.x - min.x + 1;
            int sy = max.y - min.y + 1;
            if (sx <= 0 || sy <= 0 || max.z < min.z)
                return;

            // As many whole slices as the staging buffer holds.
            int slices = Mathf.Max(1, UploadCapacity / (sx * sy));

            // The kernel writes into the chosen mip of m_Volume.
            volumeWriter.SetBuffer(m_WriteKernel, k_Box, m_Upload);
            volumeWriter.SetTexture(m_WriteKernel, k_Target, m_Volume, mip);

            for (int z = min.z; z <= max.z; z += slices)
            {
                int sz = Mathf.Min(slices, max.z - z + 1);
                Pack(mip, new Vector3Int(min.x, min.y, z), sx, sy, sz);
                // Only the packed values are copied, not the whole buffer.
                m_Upload.SetData(m_Scratch, 0, 0, sx * sy * sz);
                volumeWriter.SetInts(k_BoxMin, min.x, min.y, z);
                volumeWriter.SetInts(k_BoxSize, sx, sy, sz);
                // Groups are rounded up in fours per axis. For example, 10 voxels need 3 groups.
                volumeWriter.Dispatch(m_WriteKernel,
                    (sx + 3) / 4, (sy + 3) / 4, (sz + 3) / 4);
            }
        }

        /// <summary>
        /// Packs density | kind &lt;&lt; 8 into m_Scratch, with x fastest, then y, then z, the
        /// order the box size describes.
        /// </summary>
        void Pack(int mip, Vector3Int min, int sx, int sy, int sz)
        {
            int i = 0;

            // At mip 0, all eight voxels of a level 1 cell share that cell's kind.
            if (mip == 0)
            {
                // Full-res densities, with the kind of their level-1 cell.
                byte[] data = m_Field.Data;
                int n = m_Field.GridSize;
                int ny = m_Field.GridSizeY;
                int halfX = m_MipSize[1].x;
                int halfY = m_MipSize[1].y;

                for (int z = min.z; z < min.z + sz; ++z)
                {
                    for (int y = min.y; y < min.y + sy; ++y)
                    {
                        int row = (z * ny + y) * n;
                        int halfRow = ((z >> 1) * halfY + (y >> 1)) * halfX;
                        for (int x = min.x; x < min.x + sx; ++x)
                        {
                            m_Scratch[i++] = data[row + x]
                                | (uint)m_Half[(halfRow + (x >> 1)) * 2 + 1] << 8;
                        }
                    }
                }
                return;
            }

            // The coarser levels already hold density and kind side by side.
            byte[] level = mip == 1 ? m_Half : m_Quarter;
            int width = m_MipSize[mip].x;
            int height = m_MipSize[mip].y;

            for (int z = min.z; z < min.z + sz; ++z)
            {
                for (int y = min.y; y < min.y + sy; ++y)
                {
                    // Starting byte of the row; each step moves on by one cell, i.e. two bytes.
                    int cell = ((z * height + y) * width + min.x) * 2;
                    for (int x = 0; x < sx; ++x, cell += 2)
                        m_Scratch[i++] = level[cell] | (uint)level[cell + 1] << 8;
                }
            }
        }

        // ---------------------------------------------------------------
        // Lights: the spots and points nearest the viewer, up to MaxLights.
        // The scene is searched again every lightRefreshInterval seconds.
        // ---------------------------------------------------------------

        void CollectLights()
        {
            // Also searches whenever the cache is empty, so a scene without lights is searched
            // every frame.
            if (Time.unscaledTime >= m_NextLightRefresh || m_Lights.Length == 0)
            {
                // Inactive lights are found too; the loop below drops them.
                m_Lights = Object.FindObjectsByType<Light>(FindObjectsInactive.Include);
                m_NextLightRefresh = Time.unscaledTime + lightRefreshInterval;
            }

            m_Candidates.Clear();
            foreach (Light light in m_Lights)
            {
                // Lights that are destroyed, disabled or have no intensity are skipped.
                if (light == null || !light.isActiveAndEnabled || light.intensity <= 0f)
                    continue;
                if (light.type == LightType.Spot || light.type == LightType.Point)
                    m_Candidates.Add(light);
            }

            // Sorting happens only when more than MaxLights qualify. Otherwise every candidate is
            // sent in the order found.
            if (m_Candidates.Count > MaxLights)
            {
                if (m_ByReach == null)
                    m_ByReach = (a, b) => Gap(a).CompareTo(Gap(b));
                m_Candidates.Sort(m_ByReach);
            }

            int count = 0;
            foreach (Light light in m_Candidates)
            {
                if (count >= MaxLights)
                    break;

                Transform t = light.transform;
                Vector3 position = t.position;
                // Linear colour scaled by intensity, so a white light of intensity 2 becomes (2,
                // 2, 2).
                Color color = light.color.linear * light.intensity;
                // The light's range rides in w.
                m_LightPosition[count] = new Vector4(
                    position.x, position.y, position.z, light.range);
                m_LightColor[count] = new Vector4(color.r, color.g, color.b, 0f);

                bool spot = light.type == LightType.Spot;
                Vector3 forward = t.forward;
                // The w is 1 for spots and 0 for points.
                m_LightDirection[count] = new Vector4(
                    forward.x, forward.y, forward.z, spot ? 1f : 0f);
                // Cosines of the outer and inner half angles. For example, a spotAngle of 60 gives
                // cos 30° ≈ 0.866.
                m_LightCone[count] = spot
                    ? new Vector4(
                        Mathf.Cos(light.spotAngle * 0.5f * Mathf.Deg2Rad),
                        Mathf.Cos(light.innerSpotAngle * 0.5f * Mathf.Deg2Rad),
                        0f, 0f)
                    : Vector4.zero;
                ++count;
            }

            // The full fixed-size arrays are sent each time; count limits what the shader uses.
            m_Material.SetInt(k_LightCount, count);
            m_Material.SetVectorArray(k_LightPosition, m_LightPosition);
            m_Material.SetVectorArray(k_LightColor, m_LightColor);
            m_Material.SetVectorArray(k_LightDirection, m_LightDirection);
            m_Material.SetVectorArray(k_LightCone, m_LightCone);
        }

        /// <summary>How far the viewer is outside the light's range.</summary>
        float Gap(Light light)
        {
            // Negative while the viewer is inside the range. For example, 3 m from a light of
            // range 10 gives -7.
            return Vector3.Distance(light.transform.position, m_Viewer) - light.range;
        }

        // ---------------------------------------------------------------

        static RenderTexture Target(string name, int width, int height, FilterMode filter)
        {
            // Half-float linear targets without depth, each created immediately.
            var target = new RenderTexture(width, height, 0,
                RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            {
                name = name,
                filterMode = filter,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                hideFlags = HideFlags.HideAndDontSave
            };
            target.Create();
            return target;
        }

        /// <summary>
        /// Clears colour only, to transparent black, then restores the previous target.
        /// </summary>
        static void Clear(RenderTexture target)
        {
            var previous = RenderTexture.active;
            RenderTexture.active = target;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = previous;
        }

        /// <summary>
        /// Releases the GPU memory, destroys the object and nulls the caller's field.
        /// </summary>
        static void Free(ref RenderTexture target)
        {
            if (target == null)
                return;
            target.Release();
            Kill(target);
            target = null;
        }

        static void Kill(Object o)
        {
            if (o == null)
                return;
            // Outside play mode, DestroyImmediate is used, since Destroy is only allowed while
            // playing.
            if (Application.isPlaying)
                Object.Destroy(o);
            else
                Object.DestroyImmediate(o);
        }
    }
}
