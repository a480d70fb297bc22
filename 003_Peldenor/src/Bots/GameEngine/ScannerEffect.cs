/*
 * Draws a crosshair sprite over a world position while the timed effect runs. Load builds the
 * sprite, its texture and its half-size into static fields that every instance shares, and
 * rebuilds them only when the Direct3D device has changed. Run then projects the effect's position
 * to screen coordinates on each call and draws the sprite centred on that point. Load must run
 * before Run, because Run uses the static sprite without a null check.
 */
using System;
using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    [Serializable]
    internal class ScannerEffect : TimedEffect
    {
        private static Sprite _sprite;
        private static Size _spriteHalfSize;
        private static Texture _texture;

        #region Constructors

        internal ScannerEffect(ObjectBase obj, Vector position)
            : base(obj, position)
        {
        }

        #endregion Constructors

        #region Internal Methods

        internal override void Load()
        {
            base.Load();

            // Load the sprite for the effect.
            if (_sprite == null || _sprite.Device != WorldEffectBase.Device)
            {
                string spriteResourceName = "ScannerCrosshairs.bmp";
                Bitmap sourceInfo = ResourceLoader.LoadBitmap(spriteResourceName);
                Size sourceInfoSize = sourceInfo.Size;

                // Run subtracts this half-size from the projected point so the crosshair is
                // centred on it; a 32x32 bitmap gives an offset of 16,16.
                _spriteHalfSize = new Size(sourceInfoSize.Width / 2, sourceInfo.Size.Height / 2);
                _texture = ResourceLoader.LoadTexture(WorldEffectBase.Device, spriteResourceName, sourceInfo, Color.Magenta);
                _sprite = new Sprite(WorldEffectBase.Device);
            }
        }

        internal override void Run()
        {
            base.Run();

            // Draw the sprite at the target location in screen space.
            Vector position = Position;
            // The world matrix is the identity because the position is already in world
            // coordinates.
            Vector3 vScreen = Vector3.Project(position.Vector3, WorldEffectBase.Device.Viewport,
                WorldEffectBase.Device.Transform.Projection, WorldEffectBase.Device.Transform.View, Matrix.Identity);

            _sprite.Begin(SpriteFlags.AlphaBlend);
            _sprite.Draw2D(_texture, Rectangle.Empty, SizeF.Empty,
                new PointF(vScreen.X - _spriteHalfSize.Width, vScreen.Y - _spriteHalfSize.Height), Color.White);
            _sprite.End();
        }

        #endregion Internal Methods
    }
}
