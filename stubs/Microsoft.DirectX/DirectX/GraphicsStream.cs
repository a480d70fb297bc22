// Stand-in for Managed DirectX 9 (it is not the real library): Microsoft.DirectX.GraphicsStream,
// what locking a vertex buffer without a type returns. Here it is a read-only copy of the locked
// bytes (vertices packed by their vertex format), which is all the callers do with it: they hand
// it to Geometry.ComputeBoundingSphere / ComputeBoundingBox.
using System;
using System.IO;

namespace Microsoft.DirectX
{
    public class GraphicsStream : Stream
    {
        private readonly MemoryStream _data;

        internal GraphicsStream(byte[] data)
        {
            _data = new MemoryStream(data, false);
        }

        public override bool CanRead
        {
            get { return _data.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _data.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { return _data.Length; }
        }

        public override long Position
        {
            get { return _data.Position; }
            set { _data.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _data.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _data.Seek(offset, origin);
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("The stand-in's GraphicsStream is read-only.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("The stand-in's GraphicsStream is read-only.");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _data.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
