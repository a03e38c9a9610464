// Stand-in for Unity's textures (UnityEngine): Texture, Texture2D, RenderTexture and RenderBuffer keep
// their size and settings; they hold no pixels, as nothing here draws.
using System;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        /// How many mip levels the texture has (Unity's mipmapCount).
        internal virtual int mipmapCount => 1;
    }

    public class Texture2D : Texture
    {
        private Texture2D() { }

        public Texture2D(int width, int height)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("Texture2D size must be positive: " + width + "x" + height);
            m_Width = width;
            m_Height = height;
        }
    }

    /// A colour or depth surface of a render texture, as SetRenderTarget takes it.
    public struct RenderBuffer
    {
        internal RenderTexture m_Texture;
        internal bool m_Depth;
    }

    public class RenderTexture : Texture
    {
        private int m_Depth;
        private int m_MipCount = 1;
        private RenderTextureFormat m_Format = RenderTextureFormat.Default;
        private GraphicsFormat m_GraphicsFormat = GraphicsFormat.None;
        private RenderTextureReadWrite m_ReadWrite;
        [NonSerialized] private bool m_Created;

        private RenderTexture() { }

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            SetSize(width, height);
            m_Depth = depth;
            m_Format = format;
            m_ReadWrite = readWrite;
        }

        public RenderTexture(int width, int height, int depth, GraphicsFormat format, int mipCount)
        {
            SetSize(width, height);
            if (mipCount < 1)
                throw new ArgumentException("A render texture needs at least one mip level.");
            m_Depth = depth;
            m_GraphicsFormat = format;
            m_MipCount = mipCount;
        }

        private void SetSize(int width, int height)
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentException("RenderTexture size must be positive: " + width + "x" + height);
            m_Width = width;
            m_Height = height;
        }

        /// The render target the next draws and GL.Clear go to; null is the screen.
        public static RenderTexture active { get; set; }

        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public int volumeDepth { get; set; } = 1;
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        /// <summary>
        /// A render texture made without a mip count reports one level even with useMipMap set,
        /// whereas Unity gives it a full mip chain.
        /// </summary>
        internal override int mipmapCount => useMipMap ? m_MipCount : 1;

        public RenderBuffer colorBuffer => new RenderBuffer { m_Texture = this };
        public RenderBuffer depthBuffer => new RenderBuffer { m_Texture = this, m_Depth = true };

        /// <summary>
        /// Only sets the created flag and returns true, with no memory allocated, whereas Unity
        /// allocates the texture on the GPU and can return false.
        /// </summary>
        public bool Create()
        {
            if (dimension == TextureDimension.Tex3D && volumeDepth < 1)
                throw new InvalidOperationException("A 3D render texture needs a volumeDepth of at least 1.");
            m_Created = true;
            return true;
        }

        public bool IsCreated() => m_Created;

        public void Release() => m_Created = false;
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Tex2D = 2, Tex3D = 3 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8_UNorm = 5 }
}
