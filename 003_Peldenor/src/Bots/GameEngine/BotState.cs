/*
 * Holds a bot's pose, animation frame, damage, status, tasks, driving connection and a pending
 * exception as a value type that implements IObjectState. Setting FrameIndex, Position or Heading
 * raises the Moved flag, which holders read and reset. Moved is left out of binary serialization,
 * and every member except Position and Heading is left out of XML serialization.
 */
using System;
using System.Xml.Serialization;

using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// State of a bot: the object state plus its status, current tasks, owning connection and the
    /// damage of each mechanism. Only position and heading are saved with a game setup.
    /// </summary>
    [Serializable]
    public struct BotState : IObjectState
    {
        System.Guid _objectID;
        /// <summary>
        /// The ID is left out of XML, so a saved setup keeps no object identities.
        /// </summary>
        [XmlIgnore]
        public System.Guid ObjectID
        {
            get { return _objectID; }
            set { _objectID = value; }
        }

        int _frameIndex;
        [XmlIgnore]
        public int FrameIndex
        {
            get { return _frameIndex; }
            // Changing the frame also raises Moved, just as a change of pose does.
            set { _frameIndex = value; _moved = true; }
        }

        Vector _position;
        public Vector Position
        {
            get { return _position; }
            set { _position = value; _moved = true; }
        }

        float _heading;
        public float Heading
        {
            get { return _heading; }
            set { _heading = value; _moved = true; }
        }

        /// <summary>
        /// Not serialized, so a deserialized copy starts with Moved false.
        /// </summary>
        [NonSerialized()]
        bool _moved;
        [XmlIgnore]
        public bool Moved
        {
            get { return _moved; }
            set { _moved = value; }
        }

        /// <summary>
        /// Damage values are bytes, so each ranges from 0 to 255.
        /// </summary>
        byte _bodyDamage;
        [XmlIgnore]
        public byte BodyDamage
        {
            get { return _bodyDamage; }
            set { _bodyDamage = value; }
        }

        bool _extinct;
        [XmlIgnore]
        public bool Extinct
        {
            get { return _extinct; }
            set { _extinct = value; }
        }

        int _creationInfoID;
        [XmlIgnore]
        public int CreationInfoID
        {
            get { return _creationInfoID; }
            set { _creationInfoID = value; }
        }

        BotStatus _botStatus;
        [XmlIgnore]
        public BotStatus BotStatus
        {
            get { return _botStatus; }
            set { _botStatus = value; }
        }

        /// <summary>
        /// Task holds BotTask flags, so several can be set at once; for example, Moving | Turning
        /// is 6.
        /// </summary>
        BotTask _task;
        [XmlIgnore]
        public BotTask Task
        {
            get { return _task; }
            set { _task = value; }
        }

        System.Guid _connectionID;
        /// <summary>
        /// Connection of the AI that drives the bot.
        /// </summary>
        [XmlIgnore]
        public System.Guid ConnectionID
        {
            get { return _connectionID; }
            set { _connectionID = value; }
        }

        /// <summary>
        /// Unlike Moved, this field is not excluded from binary serialization, so it travels with
        /// the state.
        /// </summary>
        Exception _exception;
        /// <summary>
        /// An exception raised outside the AI thread, to be rethrown on it.
        /// </summary>
        [XmlIgnore]
        public Exception Exception
        {
            get { return _exception; }
            set { _exception = value; }
        }

        byte _navDamage;
        [XmlIgnore]
        public byte NavDamage
        {
            get { return _navDamage; }
            set { _navDamage = value; }
        }

        byte _scannerDamage;
        [XmlIgnore]
        public byte ScannerDamage
        {
            get { return _scannerDamage; }
            set { _scannerDamage = value; }
        }

        byte _weaponsDamage;
        [XmlIgnore]
        public byte WeaponsDamage
        {
            get { return _weaponsDamage; }
            set { _weaponsDamage = value; }
        }

        byte _commDamage;
        [XmlIgnore]
        public byte CommDamage
        {
            get { return _commDamage; }
            set { _commDamage = value; }
        }

        /// <summary>
        /// A new bot is idle (waiting for its AI) and has no task and no damage.
        /// </summary>
        public BotState(System.Guid objectID, Vector position, float heading)
        {
            // A struct constructor must assign every field. The fields are set directly, so Moved
            // stays false instead of being raised by the Position and Heading setters.
            _objectID = objectID;
            _position = position;
            _heading = heading;
            _moved = false;
            _creationInfoID = 0;
            _frameIndex = 0;
            _bodyDamage = 0;
            _extinct = false;
            _botStatus = BotStatus.Idle;
            _task = BotTask.Nothing;
            // The empty Guid is the starting value before any connection is assigned.
            _connectionID = System.Guid.Empty;
            _exception = null;
            _navDamage = 0;
            _scannerDamage = 0;
            _weaponsDamage = 0;
            _commDamage = 0;
        }
    }
}
