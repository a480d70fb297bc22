// Stand-in for Managed DirectX 9 (it is not the real library): D3DX's Sprite and Font, which draw
// nothing here.
using System;
using System.Drawing;

namespace Microsoft.DirectX.Direct3D
{
    public class Sprite : IDisposable
    {
        private readonly Device _device;

        public Sprite(Device device)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
            _device = device;
        }

        public Device Device
        {
            get { return _device; }
        }

        public void Begin(SpriteFlags flags)
        {
        }

        public void Draw2D(Texture srcTexture, Rectangle srcRectangle, SizeF destinationSize, PointF position, Color color)
        {
        }

        public void End()
        {
        }

        public void Dispose()
        {
        }
    }

    public class Font : IDisposable
    {
        public Font(Device device, System.Drawing.Font font)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }
        }

        /// <summary>Draws nothing; returns 0 for the text height.</summary>
        public int DrawText(Sprite sprite, string text, Point pos, Color color)
        {
            return 0;
        }

        /// <summary>Draws nothing; returns 0 for the text height.</summary>
        public int DrawText(Sprite sprite, string text, Rectangle rect, DrawTextFormat format, Color color)
        {
            return 0;
        }

        public void Dispose()
        {
        }
    }
}
