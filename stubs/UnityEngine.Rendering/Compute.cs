// Stand-in for Unity's ComputeShader and ComputeBuffer (UnityEngine): the shader keeps what is bound
// and set per kernel and counts its dispatches; the buffer keeps the bytes written into it.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        private string[] m_Kernels;
        private PropertySheet[] m_Bound;
        private PropertySheet m_Values = new PropertySheet();
        [NonSerialized] private int m_Dispatches;

        private ComputeShader() { }

        /// Stand-in only: Unity loads compute shaders as assets; the start makes them here, naming
        /// the kernels the .compute file declares.
        public ComputeShader(string name, params string[] kernels)
        {
            this.name = name;
            m_Kernels = (string[])kernels.Clone();
            m_Bound = new PropertySheet[kernels.Length];
            for (int i = 0; i < m_Bound.Length; i++)
                m_Bound[i] = new PropertySheet();
        }

        public int FindKernel(string name)
        {
            int index = Array.IndexOf(m_Kernels, name);
            if (index < 0)
                throw new ArgumentException("FindKernel failed: kernel '" + name + "' not found in " + this.name + ".");
            return index;
        }

        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => Kernel(kernelIndex).Set(nameID, buffer);

        public void SetTexture(int kernelIndex, int nameID, RenderTexture texture, int mipLevel)
        {
            if (texture != null && (mipLevel < 0 || mipLevel >= texture.mipmapCount))
                throw new ArgumentException("SetTexture: mip level " + mipLevel + " is out of range for " + texture.name + ".");
            Kernel(kernelIndex).Set(nameID, texture);
        }

        public void SetInts(int nameID, params int[] values) => m_Values.Set(nameID, values.Clone());

        /// <summary>
        /// Unlike Unity, which runs the kernel on the GPU, this stub only checks the kernel index
        /// and the group counts and then counts the call, so nothing is executed and no bound
        /// buffer or texture changes.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            Kernel(kernelIndex);
            const int limit = 65535;
            if (threadGroupsX < 0 || threadGroupsY < 0 || threadGroupsZ < 0
                || threadGroupsX > limit || threadGroupsY > limit || threadGroupsZ > limit)
                throw new ArgumentException("Dispatch: thread group count out of range (0.." + limit + ").");
            m_Dispatches++;
        }

        private PropertySheet Kernel(int kernelIndex)
        {
            if (m_Bound == null || kernelIndex < 0 || kernelIndex >= m_Bound.Length)
                throw new ArgumentException("Kernel index (" + kernelIndex + ") out of range.");
            return m_Bound[kernelIndex];
        }
    }

    public sealed class ComputeBuffer
    {
        private byte[] m_Data;
        private bool m_Released;

        public ComputeBuffer(int count, int stride)
        {
            if (count <= 0 || stride <= 0)
                throw new ArgumentException("ComputeBuffer count and stride must be positive.");
            this.count = count;
            this.stride = stride;
        }

        public int count { get; }
        public int stride { get; }

        /// Copies count elements of data, from managedBufferStartIndex, to the buffer's element
        /// computeBufferStartIndex.
        public void SetData(Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            if (m_Released)
                throw new InvalidOperationException("SetData on a released ComputeBuffer.");
            int size = Marshal.SizeOf(data.GetType().GetElementType());
            if (managedBufferStartIndex < 0 || computeBufferStartIndex < 0 || count < 0
                || managedBufferStartIndex + count > data.Length
                || (long)(computeBufferStartIndex + count) * size > (long)this.count * stride)
                throw new ArgumentException("ComputeBuffer.SetData: bad indices or count.");
            // The data goes into a managed byte array, made on the first write, rather than into
            // GPU memory as in Unity.
            m_Data ??= new byte[this.count * stride];
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                IntPtr from = handle.AddrOfPinnedObject() + managedBufferStartIndex * size;
                Marshal.Copy(from, m_Data, computeBufferStartIndex * size, count * size);
            }
            finally
            {
                handle.Free();
            }
        }

        public void Release()
        {
            m_Released = true;
            m_Data = null;
        }
    }
}
