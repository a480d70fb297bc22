/*
 * Draws a small marker sprite at the screen position of a world point, as a timed effect whose
 * Duration is 2000. The sprite, texture and half-size are static, so every instance shares them,
 * and each Load call overwrites them. Run reads that shared state, so Load must run before any
 * Run. Each Run projects the effect's position to screen coordinates and draws the texture centred
 * there with alpha blending.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.AI;
using System.Drawing;

namespace Peldenor.Bots.GameEngine
{
    [Serializable()]
    internal class DotEffect : TimedEffect
    {
        #region Private fields

        private static Sprite _sprite;
        private static Size _spriteHalfSize;
        private static Texture _texture;

        #endregion Private fields

        #region Internal properties

        internal override int Duration
        {
            get { return 2000; }
        }

        #endregion Internal properties

        #region Internal constructors

        internal DotEffect(ObjectBase obj, Vector position)
            : base(obj, position)
        {
        }

        #endregion Internal constructors

        #region Internal methods

        internal override void Load()
        {
            base.Load ();

            const string textureFileName = "Dot 2x2.bmp";
            var bitmap = ResourceLoader.LoadBitmap(textureFileName);
            var size = bitmap.Size;
            // The half-size centres the image on the projected point, using integer division: a
            // 5x3 bitmap gives 2x1, so its top-left corner lands at (p.X-2, p.Y-1).
            _spriteHalfSize = new System.Drawing.Size(size.Width / 2, bitmap.Size.Height / 2);
            _texture = ResourceLoader.LoadTexture(Device, textureFileName, bitmap, Color.Magenta);
            _sprite = new Sprite(Device);
        }

        internal override void Run()
        {
            base.Run();

            var pos = Position;
            // An identity world matrix is passed because the position is already in world space,
            // so only the view and projection transforms map it into viewport pixels.
            var p = Microsoft.DirectX.Vector3.Project(pos.Vector3, Device.Viewport, Device.Transform.Projection,
                                      Device.Transform.View, Matrix.Identity);
            _sprite.Begin(SpriteFlags.AlphaBlend);
            _sprite.Draw2D(_texture, Rectangle.Empty, new SizeF(), new PointF(p.X - _spriteHalfSize.Width, p.Y - _spriteHalfSize.Height), Color.White);
            _sprite.End();
        }

        #endregion Internal methods
    }
}
