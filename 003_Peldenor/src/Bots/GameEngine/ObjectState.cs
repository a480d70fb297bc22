using System;
using System.Xml.Serialization;
using Microsoft.DirectX.Direct3D;

using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Represents the current state of an object like tank or mine.  I'm pretty
    /// sure this is a struct rather than a class because of the issues that
    /// arise when the current state needs to be set.
    /// </summary>
    [Serializable]
    public struct ObjectState : IObjectState
    {
        /// <summary>
        /// The initial state may share this ID with the live object, so the ID alone does not
        /// identify a single state instance.
        /// </summary>
        System.Guid _objectID;
        /// <summary>
        /// Identifies which gameobject has this state, normally unique to all game
        /// objects, but the Initial State of an object will often share the same
        /// objectID as the actual active object.
        /// </summary>
        [XmlIgnore]
        public System.Guid ObjectID
        {
            get { return _objectID; }
            set { _objectID = value; }
        }

        int _frameIndex;
        /// <summary>
        /// Current frame number being displayed for this object.  This is in cycle,
        /// meaning that if the frameNumber increments to the last frame, and 2 is
        /// added again, it will return to 0 again.
        /// </summary>
        [XmlIgnore]
        public int FrameIndex
        {
            get { return _frameIndex; }
            // Every visible change sets Moved. Damage and Extinct do not, so a damage-only change
            // leaves Moved false.
            set { _frameIndex = value; _moved = true; }
        }

        Vector _position;
        /// <summary>
        /// Current point in space that this game object is occupying.
        /// </summary>
        public Vector Position
        {
            get { return _position; }
            set { _position = value; _moved = true; }
        }

        float _heading;
        /// <summary>
        /// Heading of this game object.
        /// </summary>
        public float Heading
        {
            get { return _heading; }
            set { _heading = value; _moved = true; }
        }

        /// <summary>
        /// Moved is excluded from both binary and XML serialization, so a deserialized state always
        /// starts with Moved false.
        /// </summary>
        [NonSerialized()]
        bool _moved;
        /// <summary>
        /// Has this object been moved.
        /// </summary>
        [XmlIgnore]
        public bool Moved
        {
            get { return _moved; }
            set { _moved = value; }
        }

        byte _bodyDamage;
        /// <summary>
        /// How much damage has been dealt to this object.
        /// </summary>
        [XmlIgnore]
        public byte BodyDamage
        {
            get { return _bodyDamage; }
            set { _bodyDamage = value; }
        }

        bool _extinct;
        /// <summary>
        /// True if this object was removed from world.
        /// </summary>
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

        /// <summary>
        /// A struct constructor must assign every field; all fields except ID, position and heading
        /// start at zero or false, and Moved starts false.
        /// </summary>
        public ObjectState(System.Guid objectID, Vector position, float heading)
        {
            _objectID = objectID;
            _position = position;
            _heading = heading;
            _moved = false;
            _creationInfoID = 0;
            _frameIndex = 0;
            _bodyDamage = 0;
            _extinct = false;
        }
    }
}
