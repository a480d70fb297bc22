/*
 * Keeps a projectile's state as a value type: identity, frame, position, heading, damage,
 * extinction, creation-info ID and the point it flies to. Setting FrameIndex, Position or Heading
 * raises Moved, and only code that sets Moved clears it. XmlSerializer writes only Position,
 * Heading and TargetPosition; every other property carries [XmlIgnore]. Being a struct, a copy
 * read from a property or collection changes only that copy.
 */
using System;
using System.Xml.Serialization;

using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// State of a projectile: the object state plus the point it flies to.
    /// </summary>
    [Serializable]
    public struct ProjectileState : IObjectState
    {
        System.Guid _objectID;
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
            // A frame change sets Moved just as a change of place does.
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
        /// Left out of both binary and XML serialization, so a deserialized state starts with Moved
        /// false.
        /// </summary>
        [NonSerialized()]
        bool _moved;
        [XmlIgnore]
        public bool Moved
        {
            get { return _moved; }
            set { _moved = value; }
        }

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

        Vector _targetPosition;
        public Vector TargetPosition
        {
            get { return _targetPosition; }
            set { _targetPosition = value; }
        }

        public ProjectileState(System.Guid objectID, Vector position, float heading)
        {
            _objectID = objectID;
            _position = position;
            _heading = heading;
            // A struct constructor must assign every field; Moved starts false even though
            // position and heading were just given.
            _moved = false;
            _creationInfoID = 0;
            _frameIndex = 0;
            _bodyDamage = 0;
            _extinct = false;
            // The target starts at the start position, so the projectile has nowhere to fly until
            // TargetPosition is set.
            _targetPosition = position;
        }
    }
}
