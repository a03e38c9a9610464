// Stand-in for Unity's Graphics, GL and SystemInfo (UnityEngine): the render targets and draws are
// kept as set and counted, with no pixels; SystemInfo says what the code asks is supported.
using System;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3 }

    public static class Graphics
    {
        /// The material whose pass SetPass chose last.
        internal static Material s_Material;
        internal static RenderBuffer[] s_ColorTargets = Array.Empty<RenderBuffer>();
        internal static RenderBuffer s_DepthTarget;
        internal static int s_Draws;

        public static void SetRenderTarget(RenderTexture rt)
        {
            if (rt != null && !rt.IsCreated())
                rt.Create();
            RenderTexture.active = rt;
            s_ColorTargets = rt != null ? new[] { rt.colorBuffer } : Array.Empty<RenderBuffer>();
            s_DepthTarget = rt != null ? rt.depthBuffer : default;
        }

        public static void SetRenderTarget(RenderBuffer[] colorBuffers, RenderBuffer depthBuffer)
        {
            if (colorBuffers == null || colorBuffers.Length == 0)
                throw new ArgumentException("SetRenderTarget: no color buffers.");
            RenderTexture first = colorBuffers[0].m_Texture;
            foreach (RenderBuffer buffer in colorBuffers)
            {
                RenderTexture t = buffer.m_Texture;
                if (t == null || first == null || t.width != first.width || t.height != first.height)
                    throw new ArgumentException("SetRenderTarget: the color buffers must all exist and have the same size.");
                if (!t.IsCreated())
                    t.Create();
            }
            RenderTexture.active = first;
            s_ColorTargets = (RenderBuffer[])colorBuffers.Clone();
            s_DepthTarget = depthBuffer;
        }

        /// Draws with the pass Material.SetPass chose: nothing to draw into, so it is counted.
        public static void DrawProceduralNow(MeshTopology topology, int vertexCount, int instanceCount = 1)
        {
            if (s_Material == null)
                throw new InvalidOperationException("DrawProceduralNow: no material pass set (call Material.SetPass first).");
            if (vertexCount < 0 || instanceCount < 0)
                throw new ArgumentException("DrawProceduralNow: negative vertex or instance count.");
            s_Draws++;
        }
    }

    public static class GL
    {
        /// Clears the active render target; the stand-in targets hold no pixels.
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
        }
    }

    public static class SystemInfo
    {
        public static bool supportsComputeShaders => true;
        public static bool supports3DTextures => true;
        public static int maxTextureSize => 16384;

        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
