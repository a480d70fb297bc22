// Stand-in for Managed DirectX 9 (it is not the real library): Texture and D3DX's TextureLoader.
// A texture keeps a copy of its bitmap and is never drawn.
using System;
using System.Drawing;
using System.IO;

namespace Microsoft.DirectX.Direct3D
{
    public class Texture : IDisposable
    {
        private Bitmap _bitmap;

        internal Texture(Bitmap bitmap)
        {
            _bitmap = bitmap;
        }

        /// <summary>Makes a texture from a copy of <paramref name="image"/> (later changes to the bitmap do not reach it).</summary>
        public static Texture FromBitmap(Device device, Bitmap image, Usage usage, Pool pool)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }
            return new Texture(new Bitmap(image));
        }

        public void Dispose()
        {
            Bitmap bitmap = _bitmap;
            _bitmap = null;
            if (bitmap != null)
            {
                bitmap.Dispose();
            }
        }
    }

    /// <summary>Loads textures from image files and streams (any format System.Drawing reads).</summary>
    public sealed class TextureLoader
    {
        private TextureLoader()
        {
        }

        /// <summary>
        /// Reads the image in <paramref name="srcFile"/>; the size, mip, format, filter and colour
        /// key arguments have no effect on the kept bitmap.
        /// </summary>
        public static Texture FromFile(Device device, string srcFile, int width, int height, int mipLevels,
            Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
        {
            if (srcFile == null)
            {
                throw new ArgumentNullException("srcFile");
            }
            using (FileStream stream = new FileStream(srcFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return new Texture(ReadBitmap(stream, srcFile));
            }
        }

        /// <summary>Reads the image in <paramref name="stream"/> from its current position; see FromFile.</summary>
        public static Texture FromStream(Device device, Stream stream, int width, int height, int mipLevels,
            Usage usage, Format format, Pool pool, Filter filter, Filter mipFilter, int colorKey)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            return new Texture(ReadBitmap(stream, "stream"));
        }

        private static Bitmap ReadBitmap(Stream stream, string source)
        {
            try
            {
                // The image is copied so that it no longer depends on the stream.
                using (Image image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }
            catch (ArgumentException exception)
            {
                throw new DirectXException(string.Format("Cannot read an image from {0}.", source), exception);
            }
        }
    }
}
