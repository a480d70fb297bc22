/*
 * Base for visual effects broadcast to game clients. Each effect is serialized with its object ID
 * and position, but not with its game, device, load flags or run flags, so a received copy starts
 * unloaded, not started and not stopped. Init binds it to a game and loads its resources, Run
 * starts it at most once, and Stop marks it stopped and expired.
 */
using System;
using Microsoft.DirectX.Direct3D;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    [Serializable]
    internal abstract class WorldEffectBase : BroadcastItem
    {
        /// <summary>
        /// Shared by every effect and overwritten by whichever instance last loaded into a new
        /// device.
        /// </summary>
        [NonSerialized]
        private static Device _device;
        [NonSerialized]
        private Game _game;

        private readonly Guid _objectID;
        private Vector _position;

        [NonSerialized]
        private bool _started;
        [NonSerialized]
        private bool _stopped;
        [NonSerialized]
        private bool _expired;

        // Has the current instance been loaded into video memory?
        [NonSerialized]
        private volatile bool _loaded;
        // Device that this instance last loaded its resources into
        [NonSerialized]
        private Device _loadedDevice;

        internal static Device Device
        {
            get { return _device; }
        }

        internal Game Game
        {
            get { return _game; }
        }

        internal Guid ObjectID
        {
            get { return _objectID; }
        }

        internal Vector Position
        {
            get { return _position; }
        }

        protected bool Started
        {
            get { return _started; }
        }

        protected internal bool Stopped
        {
            get { return _stopped; }
        }

        protected internal bool Expired
        {
            get { return _expired; }
        }

        protected bool GamePaused
        {
            get { return Game.GameStatus == GameStatus.Paused; }
        }

        protected internal bool AppliesToSatellite
        {
            get { return false; }
        }

        internal WorldEffectBase()
        {
        }

        internal WorldEffectBase(ObjectBase obj, Vector position)
        {
            if (obj != null)
                _objectID = obj.ObjectID;
            _position = position;
        }

        internal void Init(Game game, Device device)
        {
            _game = game;

            // Reload resources into video memory if this device is different from
            // the one we had previously, or if they have not been loaded yet
            if (_loadedDevice != device || !_loaded)
            {
                // Example: after a device is recreated, the next Init sees a different device and
                // calls Load again, even though the effect was loaded before.
                _device = device;
                _loadedDevice = device;
                Load();
                _loaded = true;
            }
        }

        internal virtual void Load()
        {
        }

        internal virtual void Run()
        {
            // A stopped effect never starts, and a started one is not started twice.
            if (!_started && !_stopped)
            {
                _started = true;
                Start();
            }
        }

        protected virtual void Start()
        {
        }

        protected internal virtual void Pause()
        {
        }

        protected internal virtual void Resume()
        {
        }

        protected internal virtual void Stop()
        {
            // Repeated calls leave both flags as they are.
            if (!_stopped)
            {
                _stopped = true;
                _expired = true;
            }
        }
    }
}
