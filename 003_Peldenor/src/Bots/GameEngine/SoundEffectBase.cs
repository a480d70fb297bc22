/*
 * Base for positional sound effects tied to a world object. The first use of SoundDevice creates a
 * DirectSound device and then preloads every concrete subclass, so missing sound files show up at
 * startup. Each effect type loads its sound once into a shared per-type buffer, and later
 * instances play clones of that buffer. Start places a 3D buffer at the object and plays from the
 * beginning. Each unpaused Run then asks ShouldContinue and either moves the 3D position to follow
 * the object or stops the effect.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.DirectX.DirectSound;
using Peldenor.Bots.AI;
using Peldenor.Core.Diagnostics;

namespace Peldenor.Bots.GameEngine
{
    [Serializable]
    internal abstract class SoundEffectBase : WorldEffectBase
    {
        [NonSerialized]
        private static Device _soundDevice;

        #region Internal Properties

        protected internal abstract string SoundFileName { get; }

        internal static Device SoundDevice
        {
            get
            {
                if (_soundDevice == null)
                {
                    // The device is stored before PreloadSounds runs, because each preload reaches
                    // SoundDevice again through LoadSoundBuffer; storing it first stops that call
                    // from creating a second device.
                    _soundDevice = new Device();
                    _soundDevice.SetCooperativeLevel(Game.MainForm.MainViewScreen, CooperativeLevel.Priority);

                    PreloadSounds();
                }
                return _soundDevice;
            }
        }

        internal static void PreloadSounds()
        {
            // Pre-load the sound effects (so any missing sound file names cause errors on startup).
            Type[] assemblyTypes = Assembly.GetExecutingAssembly().GetTypes();
            foreach (Type type in assemblyTypes)
            {
                // Only concrete subclasses are created, and each needs a public parameterless
                // constructor for Activator. Any failure is traced, and the loop moves on to the
                // next type.
                if (type.IsSubclassOf(typeof(SoundEffectBase)) && !type.IsAbstract)
                {
                    try
                    {
                        var soundEffect = (SoundEffectBase)Activator.CreateInstance(type);
                        soundEffect.LoadSoundBuffer();
                    }
                    catch (Exception e)
                    {
                        Tracer.WriteError("Failed to preload '{0}' sound: {1}", type.Name, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Keyed by concrete effect type; the first buffer loaded for a type stays here as the
        /// master that later instances clone.
        /// </summary>
        [NonSerialized] private static Dictionary<Type, SecondaryBuffer> _soundBuffers = new Dictionary<Type, SecondaryBuffer>();

        [NonSerialized]
        private Buffer3D _soundBuffer3d;
        [NonSerialized]
        private SecondaryBuffer _soundBuffer;
        protected SecondaryBuffer SoundBuffer
        {
            get { return _soundBuffer; }
        }

        [NonSerialized]
        private int _frequencyRange;
        internal int FrequencyRange
        {
            get { return _frequencyRange; }
        }

        [NonSerialized]
        private int _origFrequency;
        internal int OrigFrequency
        {
            get { return _origFrequency; }
        }

        /// <summary>
        /// Subclasses return true to make Start and Resume play the buffer in a loop.
        /// </summary>
        protected internal virtual bool Looping
        {
            get { return false; }
        }

        #endregion Internal Properties

        #region Constructors

        /// <summary>
        /// Used by PreloadSounds; the resulting effect has no object and sits at the origin.
        /// </summary>
        public SoundEffectBase()
            : base(null, Vector.Origin)
        {
        }

        internal SoundEffectBase(ObjectBase obj, Vector position)
            : base(obj, position)
        {
        }

        #endregion Constructors

        #region Internal Methods

        internal override void Load()
        {
            base.Load();
            LoadSoundBuffer();
        }

        internal override void Run()
        {
            // While the game is paused, neither base Run nor UpdateSound runs, so the sound is
            // neither repositioned nor stopped.
            if (!GamePaused)
            {
                base.Run();

                UpdateSound();
            }
        }

        #endregion Internal Methods

        #region Protected Internal Methods

        protected override void Start()
        {
            base.Start();
            InitSoundBuffer3d();
            // Rewinds to the start so the buffer always plays from its beginning.
            _soundBuffer.SetCurrentPosition(0);
            _soundBuffer.Play(0, Looping ? BufferPlayFlags.Looping : BufferPlayFlags.Default);
        }

        protected internal override void Pause()
        {
            base.Pause();
            // The Stopped check keeps Pause and Resume away from an effect that has already ended,
            // so Resume cannot restart it.
            if (_soundBuffer != null && !Stopped)
                _soundBuffer.Stop();
        }

        protected internal override void Resume()
        {
            base.Resume();
            if (_soundBuffer != null && !Stopped)
                _soundBuffer.Play(0, Looping ? BufferPlayFlags.Looping : BufferPlayFlags.Default);
        }

        protected internal override void Stop()
        {
            base.Stop();
            if (_soundBuffer != null)
                _soundBuffer.Stop();
        }

        protected internal virtual bool ShouldContinue(ObjectBase obj)
        {
            // A non-looping sound stops playing at its end, this returns false, and UpdateSound
            // then stops the effect; while the game is paused the effect stays alive even though
            // its buffer is stopped.
            return _soundBuffer != null && (_soundBuffer.Status.Playing || GamePaused);
        }

        #endregion Protected Internal Methods

        #region Private Methods

        private void LoadSoundBuffer()
        {
            SecondaryBuffer secondaryBuffer;
            // The first load for a type reads the file into the shared dictionary and uses that
            // buffer directly; later loads clone it, so each instance plays through a separate
            // buffer object.
            if (!_soundBuffers.TryGetValue(GetType(), out secondaryBuffer))
            {
                var desc = new BufferDescription();
                desc.ControlVolume = true;
                desc.ControlFrequency = true;
                desc.Control3D = true;
                desc.GlobalFocus = false;
                desc.Mute3DAtMaximumDistance = true;

                _soundBuffer = _soundBuffers[GetType()] = ResourceLoader.LoadSound(SoundDevice, SoundFileName, desc);
            }
            else
                _soundBuffer = secondaryBuffer.Clone(SoundDevice);

            // For example, a 44100 Hz sound gets a range of 22050, so a subclass that subtracts
            // the full range halves the pitch.
            _origFrequency = _soundBuffer.Frequency;
            _frequencyRange = _origFrequency / 2;
        }

        private void InitSoundBuffer3d()
        {
            ObjectBase bot;
            // If the object has left the world, bot stays null and the sound is placed at the
            // effect's own Position instead.
            Game.World.Objects.TryGetValue(ObjectID, out bot);
            _soundBuffer3d = new Buffer3D(_soundBuffer);
            if (bot != null)
            {
                // The mesh radius sets the minimum distance, but it is never below 1.
                _soundBuffer3d.MinDistance = Math.Max(bot.MeshInfo.Radius, 1f);
                _soundBuffer3d.Position = bot.State.Position.Vector3;
            }
            else
                _soundBuffer3d.Position = Position.Vector3;
            // Mute3DAtMaximumDistance is set in the buffer description, so the sound is muted
            // beyond 50 units.
            _soundBuffer3d.MaxDistance = 50.0f;
        }

        protected virtual bool UpdateSound()
        {
            ObjectBase bot;
            Game.World.Objects.TryGetValue(ObjectID, out bot);
            // ShouldContinue receives null when the object is gone; the base check ignores its
            // argument, but overrides may require a non-null object.
            if (ShouldContinue(bot))
            {
                if (bot != null && _soundBuffer3d != null)
                {
                    _soundBuffer3d.Position = bot.State.Position.Vector3;
                    return true;
                }
                // With no object or no 3D buffer, this returns false without stopping, and the
                // sound keeps playing at its last position.
                return false;
            }
            Stop();
            return false;
        }

        #endregion Private Methods
    }
}
