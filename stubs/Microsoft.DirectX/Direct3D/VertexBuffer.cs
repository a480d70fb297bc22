// Stand-in for Managed DirectX 9 (it is not the real library): VertexBuffer. Either a mesh's
// vertex buffer (Mesh.VertexBuffer, a view of the mesh's vertices) or a free-standing buffer that
// keeps a copy of the data set into it. Nothing is drawn from it.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    public class VertexBuffer : IDisposable
    {
        private readonly Mesh _mesh;
        private readonly object _sync = new object();
        private byte[] _data;

        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage, VertexFormats vertexFormat, Pool pool)
        {
            if (typeVertexType == null)
            {
                throw new ArgumentNullException("typeVertexType");
            }
            if (numVerts < 0)
            {
                throw new ArgumentOutOfRangeException("numVerts");
            }
            _data = new byte[Marshal.SizeOf(typeVertexType) * numVerts];
        }

        internal VertexBuffer(Mesh mesh)
        {
            _mesh = mesh;
        }

        /// <summary>
        /// Raised by a real device when the buffer is (re)created after a device reset; the
        /// stand-in's device is never reset, so this is never raised.
        /// </summary>
        public event EventHandler Created;

        /// <summary>Copies the elements of <paramref name="data"/> (an array of vertex structures) in at a byte offset.</summary>
        public void SetData(object data, int lockAtOffset, LockFlags flags)
        {
            if (_mesh != null)
            {
                _mesh.SetVertexBufferData(data, flags);
                return;
            }

            Array array = data as Array;
            if (array == null)
            {
                throw new ArgumentException("Vertex data must be an array of vertex structures.", "data");
            }

            byte[] bytes = ToBytes(array);
            lock (_sync)
            {
                if (lockAtOffset < 0 || lockAtOffset + bytes.Length > _data.Length)
                {
                    throw new DirectXException("The vertex data does not fit in the vertex buffer.");
                }
                Buffer.BlockCopy(bytes, 0, _data, lockAtOffset, bytes.Length);
            }
        }

        /// <summary>
        /// A read-only copy of <paramref name="sizeToLock"/> bytes from <paramref name="offsetToLock"/>
        /// (a size of 0 means to the end).
        /// </summary>
        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags)
        {
            byte[] all;
            if (_mesh != null)
            {
                all = _mesh.GetVertexBytes();
            }
            else
            {
                lock (_sync)
                {
                    all = (byte[])_data.Clone();
                }
            }

            if (offsetToLock < 0 || sizeToLock < 0 || offsetToLock + sizeToLock > all.Length)
            {
                throw new DirectXException("The locked range lies outside the vertex buffer.");
            }

            int size = sizeToLock == 0 ? all.Length - offsetToLock : sizeToLock;
            byte[] part = new byte[size];
            Buffer.BlockCopy(all, offsetToLock, part, 0, size);
            return new GraphicsStream(part);
        }

        public void Unlock()
        {
        }

        public void Dispose()
        {
        }

        private static byte[] ToBytes(Array array)
        {
            if (array.Length == 0)
            {
                return new byte[0];
            }

            int elementSize = Marshal.SizeOf(array.GetType().GetElementType());
            byte[] bytes = new byte[elementSize * array.Length];
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                Marshal.Copy(handle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
            }
            finally
            {
                handle.Free();
            }
            return bytes;
        }
    }
}
