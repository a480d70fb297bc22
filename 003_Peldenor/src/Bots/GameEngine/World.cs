/*
 * Holds the simulated arena, which is the object table, the bot list and a capped list of
 * transient effects, and draws it all through a Direct3D device. A layout fills the object table,
 * and InitDevice loads every object onto the device, computes the world bounds and warms up
 * projectile and explosion types. Each frame, Render draws the sky box and the objects that pass
 * the camera's frustum test while holding the game's world lock. It then calls RenderEffects,
 * which runs, skips or expires effects under a separate effects lock. Because the class derives
 * from MarshalByRefObject, other application domains can reach it through a proxy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.AI;
using Peldenor.Core.Diagnostics;
using DX = Microsoft.DirectX;
using MDX = Microsoft.DirectX.Direct3D;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    ///  Represents the simulated area of the game.  Includes the floor and all the objects on it.
    /// </summary>
    public sealed class World : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Limit on sound effects, applied only when a turning, moving or collision sound is added.
        /// </summary>
        private const int _maxSoundEffectCount = 5;
        /// <summary>
        /// Hard cap on the effect list; AddEffect silently drops anything beyond 15 entries.
        /// </summary>
        private const int _maxEffectCount = 15;

        /// <summary>
        /// Light position with W = 0, which Direct3D treats as a directional light; InitDevice uses
        /// its negation as the light direction.
        /// </summary>
        internal static readonly Vector4 SunlightPosition = new Vector4(-0.25f, 1.0f, 0.25f, 0);
        internal static readonly Vector3 SunlightDir = new Vector3(
            -SunlightPosition.X, -SunlightPosition.Y, -SunlightPosition.Z);
        /// <summary>
        /// Half-transparent black (alpha 0x80), set up in the static constructor.
        /// </summary>
        internal static readonly Material ShadowMaterial;
        /// <summary>
        /// Flattens geometry onto the ground plane along the sunlight direction; it is built in the
        /// static constructor from SunlightPosition and _shadowPlane.
        /// </summary>
        internal static readonly Matrix ShadowMatrix;
        /// <summary>
        /// Lifts shadows slightly above Y = 0 so they do not fight the floor in the depth buffer.
        /// </summary>
        internal static readonly Matrix ShadowMatrixTranslation = Matrix.Translation(0, .01f, 0);
        internal static readonly Matrix ShadowScaleMatrix = Matrix.Scaling(1f, 1f, 1f);
        /// <summary>
        /// The Y = 0 ground plane that shadows are projected onto.
        /// </summary>
        private static readonly Plane _shadowPlane = new Plane(0, 1, 0, 0);

        /// <summary>
        ///  Computes the distance between two X,Z pairs.
        /// </summary>
        /// <param name="x1">X-coordinate of the first point.</param>
        /// <param name="z1">Z-coordinate of the first point.</param>
        /// <param name="x2">X-coordinate of the second point.</param>
        /// <param name="z2">Z-coordinate of the second point.</param>
        /// <returns> The distance between the two pairs.</returns>
        internal static float GetDistance(
            float x1, float z1, float x2, float z2)
        {
            // Taking the absolute value does not change the squares. For example, (0,0) and (3,4)
            // give sqrt(9 + 16) = 5. Y is ignored, so this is a distance on the floor plane.
            float x = Math.Abs(x2 - x1);
            float z = Math.Abs(z2 - z1);

            return (float) Math.Sqrt((double) (x * x + z * z));
        }

        SkyBox _skyBox;

        readonly Plane[] _frustumPlanes = new Plane[6];
        readonly object _effectsLockSync = new object();

        readonly Game _game;
        Vector _boundingVector;
        Vector _boundingVectorIncludingWalls;
        /// <summary>
        /// Keyed by ObjectBase.ObjectID, and guarded by the game's world lock in the constructor,
        /// Clear, Render and SetStateFinal.
        /// </summary>
        Dictionary<Guid, ObjectBase> _objects = new Dictionary<Guid, ObjectBase>();
        List<BotBase> _bots = new List<BotBase>();
        /// <summary>
        /// Guarded by _effectsLockSync rather than the world lock, so effects can be added while
        /// objects are being rendered.
        /// </summary>
        List<WorldEffectBase> _effects = new List<WorldEffectBase>();
        MDX.Device _device;
        /// <summary>
        /// Volatile so that a Dispose call from the finalizer thread or another thread is seen at
        /// once.
        /// </summary>
        volatile bool _isDisposed;

        internal Game Game
        {
            get { return this._game; }
        }

        /// <summary>
        ///  Gets the bounding vector of the world.
        /// </summary>
        public Vector BoundingVector
        {
            get { return this._boundingVector; }
        }

        /// <summary>
        ///  Gets the bounding vector of the world, including its outer
        ///  walls.
        /// </summary>
        public Vector BoundingVectorIncludingWalls
        {
            get { return this._boundingVectorIncludingWalls; }
        }

        public Dictionary<Guid, ObjectBase> Objects
        {
            get { return this._objects; }
        }

        internal List<BotBase> Bots
        {
            get { return this._bots; }
        }

        internal MDX.Device Device
        {
            get { return this._device; }
        }

        /// <summary>
        ///  Initializes a world.
        /// </summary>
        /// <param name="game">
        ///  Game containing the world.
        /// </param>
        public World(Game game)
            : this(game, null)
        {
        }

        /// <summary>
        /// Inside a static constructor the static readonly fields are still writable variables, so
        /// Normalize and Shadow change the stored values here.
        /// </summary>
        static World()
        {
            SunlightDir.Normalize();
            ShadowMaterial = new Material();
            ShadowMaterial.Diffuse = System.Drawing.Color.FromArgb(0x80, 0, 0, 0);
            ShadowMatrix = new Matrix();
            ShadowMatrix.Shadow(SunlightPosition, _shadowPlane);
        }

        /// <summary>
        /// A null layout leaves the world empty; InitDevice can then fill it through the game's
        /// RefreshLocalState.
        /// </summary>
        public World(Game game, WorldLayoutBase layout)
        {
            this._game = game;

            if(layout != null)
            {
                this.Game.AcquireWorldLock(true);
                try
                {
                    foreach(ObjectBase obj in layout.Objects)
                    {
                        // Uses assignment rather than Add, so a later object with a duplicate ID
                        // replaces the earlier one instead of throwing.
                        this.Objects[obj.ObjectID] = obj;
                        obj.Game = this._game;
                    }
                }
                finally
                {
                    this.Game.ReleaseWorldLock(true);
                }
            }
        }

        /// <summary>
        /// Disposes and drops every object and empties the bot list under the world lock (true, as
        /// in the constructor). Effects are left untouched; StopEffects clears those.
        /// </summary>
        internal void Clear()
        {
            this.Game.AcquireWorldLock(true);
            try
            {
                foreach(ObjectBase obj in this.Objects.Values)
                {
                    obj.Dispose();
                }

                this.Objects.Clear();
                this.Bots.Clear();
            }
            finally
            {
                this.Game.ReleaseWorldLock(true);
            }
        }

        /// <summary>
        /// Render states and the light are applied on every call. Objects are loaded and bounds are
        /// computed only when a different device is passed in, so calling again with the same
        /// device only resets state.
        /// </summary>
        internal void InitDevice(MDX.Device device)
        {
            device.RenderState.SourceBlend = MDX.Blend.SourceAlpha;
            device.RenderState.DestinationBlend = MDX.Blend.InvSourceAlpha;
            device.RenderState.AlphaBlendEnable = true;
            device.RenderState.ZBufferEnable = true;

            device.RenderState.Ambient = System.Drawing.Color.White;
            device.RenderState.Lighting = true;
            device.RenderState.SpecularEnable = true;

            device.Lights[0].Type = LightType.Directional;
            device.Lights[0].Ambient = System.Drawing.Color.White;
            device.Lights[0].Diffuse = System.Drawing.Color.FromArgb(0x88, 0x88, 0x88);
            device.Lights[0].Direction = new Vector3(
                -SunlightPosition.X, -SunlightPosition.Y, -SunlightPosition.Z);
            device.Lights[0].Enabled = true;

            // Comparing against the stored device also makes the first call with any device take
            // the full load path.
            if(this._device != device)
            {
                this._device = device;

                this.InitMatrices();

                if(this.Objects.Count == 0)
                {
                    // An empty world is refilled from the game before loading, so the loop below
                    // has objects to size the bounds from.
                    this._game.RefreshLocalState(false);
                }

                // Starting from the origin means negative extents never shrink the bounds; each
                // component only grows through Maximize.
                Vector3 outerMostVector = new Vector3(0, 0, 0);
                if(Game.MainForm != null)
                {
                    this._skyBox = new SkyBox(this._device);
                }

                List<ObjectBase> furnitureOrWall = new List<ObjectBase>();
                foreach(ObjectBase obj in this.Objects.Values)
                {
                    // Outer walls are left out of the extent calculation and are loaded only after
                    // the bounds are known.
                    if(obj is OuterWall)
                    {
                        furnitureOrWall.Add(obj);
                    }
                    else
                    {
                        obj.Load(this._device);
                        outerMostVector.Maximize(obj.GetOutermostVector());
                    }
                }

                // Keep a minimum height so the world is not cropped.
                if(outerMostVector.Y < 20)
                {
                    // For example, a floor whose tallest object reaches Y = 3 still gets a
                    // bounding height of 20.
                    outerMostVector.Y = 20;
                }

                this._boundingVector = new Vector(outerMostVector);
                // The walls add their thickness on both sides of X and Z, hence twice
                // WallThickness; the height is unchanged.
                this._boundingVectorIncludingWalls = this._boundingVector +
                    new Vector(OuterWall.WallThickness * 2, 0,
                    OuterWall.WallThickness * 2);

                foreach(ObjectBase obj in furnitureOrWall)
                {
                    obj.Load(this._device);
                }

                this.PreloadMeshInfos();
            }
        }

        /// <summary>
        /// Scans this assembly by reflection and, for each concrete projectile or explosion
        /// subclass, builds one instance, loads it on the current device and disposes it right
        /// away. Each such type needs a public constructor matching the arguments passed, or
        /// Activator throws.
        /// </summary>
        void PreloadMeshInfos()
        {
            Type[] types = Assembly.GetExecutingAssembly().GetTypes();
            foreach(Type type in types)
            {
                if(!type.IsAbstract)
                {
                    if(type.IsSubclassOf(typeof(ProjectileBase)))
                    {
                        // A throwaway bot is needed because projectile constructors here take
                        // their owning bot as the only argument.
                        BotBase bot = new StandardBot(String.Empty, String.Empty, null,
                            Vector.Origin, 0);
                        bot.Game = this._game;

                        try
                        {
                            bot.Load(this._device);

                            ProjectileBase projectile = (ProjectileBase)
                                Activator.CreateInstance(type, new object[] {
                                    bot});
                            try
                            {
                                projectile.Game = this._game;
                                projectile.Load(this._device);
                            }
                            finally
                            {
                                // The nested finally blocks dispose the projectile and then its
                                // bot even if a Load call throws.
                                projectile.Dispose();
                            }
                        }
                        finally
                        {
                            bot.Dispose();
                        }
                    }
                    else if(type.IsSubclassOf(typeof(ExplosionBase)))
                    {
                        ExplosionBase explosion = (ExplosionBase)
                            Activator.CreateInstance(type, new object[] {
                                Vector.Origin, 0 });
                        try
                        {
                            explosion.Game = this._game;
                            explosion.Load(this._device);
                        }
                        finally
                        {
                            explosion.Dispose();
                        }
                    }
                }
            }
        }

        void InitMatrices()
        {
        }

        /// <summary>
        /// Must run after InitDevice, because it uses _device and, for non-satellite views,
        /// _skyBox. Objects are drawn under the world lock (false, unlike Clear), and the lock is
        /// released before effects run.
        /// </summary>
        internal void Render(Camera camera, Peldenor.Bots.Controls.ViewScreen viewScreen)
        {
            this.Game.AcquireWorldLock(false);
            try
            {
                if(!viewScreen.IsSatellite)
                {
                    this._skyBox.Render(camera);
                }

                // The view and frustum must be recomputed before the transforms are set and the
                // frustum tests below run.
                camera.UpdateView();
                camera.ComputeFrustum();

                this._device.Transform.View = camera.LookAtMatrix;
                this._device.Transform.Projection = camera.ProjectionMatrix;

                if(!viewScreen.IsSatellite)
                {
                    foreach(ObjectBase obj in this.Objects.Values)
                    {
                        if(camera.IsInViewFrustum(obj))
                        {
                            obj.Render(this._device, viewScreen);
                        }
                    }
                }
                else
                {
                    foreach(ObjectBase obj in this.Objects.Values)
                    {
                        // The satellite view skips small objects with a mesh radius of 0.5 or
                        // less.
                        if(obj.MeshInfo.Radius > 0.5f &&
                            camera.IsInViewFrustum(obj))
                        {
                            obj.Render(this._device, viewScreen);
                        }
                    }
                }
            }
            finally
            {
                this.Game.ReleaseWorldLock(false);
            }

            this.RenderEffects(camera, viewScreen);
        }

        /// <summary>
        /// Runs each live effect that matches the view type and queues expired ones for removal.
        /// The removal happens only after the loop, because changing _effects during foreach would
        /// throw.
        /// </summary>
        internal void RenderEffects(Camera camera, Peldenor.Bots.Controls.ViewScreen viewScreen)
        {
            ObjectBase obj = camera.Obj;

            List<WorldEffectBase> expiredEffects = new List<WorldEffectBase>();

            lock(this._effectsLockSync)
            {
                foreach(WorldEffectBase effect in this._effects)
                {
                    // While paused, sound effects are skipped outright, so they are neither run
                    // nor expired.
                    if(this._game.GameStatus == GameStatus.Paused &&
                        effect is SoundEffectBase)
                    {
                        continue;
                    }

                    bool shouldEffectBeRun = true;

                    if(effect.Expired)
                    {
                        shouldEffectBeRun = false;
                        expiredEffects.Add(effect);
                    }
                    else if(viewScreen.IsSatellite != effect.AppliesToSatellite)
                    {
                        shouldEffectBeRun = false;
                    }
                    else
                    {
                        ScannerEffect scannerEff = effect as ScannerEffect;
                        if(scannerEff != null)
                        {
                            // A scanner effect survives only while the camera follows its object,
                            // the scanner view is selected and the main view's camera has an
                            // object; otherwise it is removed for good.
                            if(obj == null || scannerEff.ObjectID != obj.ObjectID ||
                                !(((Peldenor.Bots.Controls.MainForm)Game.MainForm).IsScannerViewSelected) ||
                                Game.MainForm.MainViewScreen.Camera.Obj == null)
                            {
                                shouldEffectBeRun = false;
                                expiredEffects.Add(effect);
                            }
                        }
                    }

                    if(shouldEffectBeRun)
                    {
                        // Init is called before every Run, on every frame the effect is active.
                        effect.Init(this._game, this._device);
                        effect.Run();
                    }
                }

                foreach(WorldEffectBase effect in expiredEffects)
                {
                    // HandleExpiredEffect takes the same lock again, which works because Monitor
                    // locks are reentrant.
                    this.HandleExpiredEffect(effect);
                }
            }
        }

        internal void PauseEffects()
        {
            lock(this._effectsLockSync)
            {
                foreach(WorldEffectBase effect in this._effects)
                {
                    effect.Pause();
                }
            }
        }

        internal void ResumeEffects()
        {
            lock(this._effectsLockSync)
            {
                foreach(WorldEffectBase effect in this._effects)
                {
                    effect.Resume();
                }
            }
        }

        internal void StopEffects()
        {
            lock(this._effectsLockSync)
            {
                foreach(WorldEffectBase effect in this._effects)
                {
                    effect.Stop();
                }

                // Stopped effects are dropped, so ResumeEffects afterwards has nothing to act on.
                this._effects.Clear();
            }
        }

        internal void AddEffects(List<WorldEffectBase> effects)
        {
            lock(this._effectsLockSync)
            {
                foreach(WorldEffectBase effect in effects)
                {
                    this.AddEffect(effect);
                }

                // Trims capacity after the batch; entries past the cap have already been dropped
                // by AddEffect.
                this._effects.TrimExcess();
            }
        }

        internal void AddEffect(WorldEffectBase effect)
        {
            lock(this._effectsLockSync)
            {
                if(this._effects.Count < _maxEffectCount)
                {
                    bool shouldAdd = true;

                    if(effect is SoundEffectBase)
                    {
                        if(effect is BotTurningSoundEffect ||
                            effect is BotMovingSoundEffect ||
                            effect is CollisionSoundEffect)
                        {
                            // Counts the existing sound effects of any kind. When the count
                            // reaches 5, the new effect is rejected; with only 4 present, the loop
                            // ends without a match and the effect is added.
                            int count = 0;
                            foreach(WorldEffectBase eff in this._effects)
                            {
                                if(eff is SoundEffectBase &&
                                    (++count) == _maxSoundEffectCount)
                                {
                                    shouldAdd = false;
                                    break;
                                }
                            }
                        }
                    }

                    if(shouldAdd)
                    {
                        this._effects.Add(effect);
                    }
                }
            }
        }

        internal void HandleExpiredEffect(WorldEffectBase effect)
        {
            lock(this._effectsLockSync)
            {
                this._effects.Remove(effect);
            }
        }

        /// <summary>
        /// Calls SetStateFinal on every object under the world lock. Any exception is swallowed,
        /// and it also stops the loop, so objects after the failing one are not reached.
        /// </summary>
        internal void SetStateFinal()
        {
            Tracer.WriteVerbose("Setting state final.");

            this.Game.AcquireWorldLock(false);
            try
            {
                try
                {
                    foreach(ObjectBase obj in this._objects.Values)
                    {
                        obj.SetStateFinal();
                    }
                }
                catch {}
            }
            finally
            {
                this.Game.ReleaseWorldLock(false);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When called from the finalizer (disposing false), other managed objects are not touched;
        /// only the flag is set. Repeated calls do nothing after the first.
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            if(!this._isDisposed)
            {
                if(disposing)
                {
                    foreach(ObjectBase obj in this._objects.Values)
                    {
                        obj.Dispose();
                    }
                }

                this._isDisposed = true;
            }
        }

        ~World()
        {
            Dispose(false);
        }

        #endregion
    }
}
