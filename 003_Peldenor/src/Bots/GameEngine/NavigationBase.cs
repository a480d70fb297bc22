using System;
using Microsoft.DirectX;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// Moves an object in steps. Each step locks the state, sets the new pose and unlocks it, which
    /// checks for collisions (throwing CollisionException and leaving the object where it was)
    /// and sends the state to the host; then the step's share of the move time is waited.
    /// </summary>
    public abstract class NavigationBase : MechanismBase
    {
        private float _durationOfMovePerUnit;
        private float _moveStep;

        /// <summary>
        /// Milliseconds to move one unit.
        /// </summary>
        internal float DurationOfMovePerUnit
        {
            get { return _durationOfMovePerUnit; }
            set { _durationOfMovePerUnit = value; }
        }

        /// <summary>
        /// Longest distance moved in one step.
        /// </summary>
        internal float MoveStep
        {
            get { return _moveStep; }
            set { _moveStep = value; }
        }

        internal NavigationBase(ObjectBase obj)
            : base(obj)
        {
        }

        /// <summary>
        /// Moves the given distance from the current position along a unit direction.
        /// </summary>
        internal void StepAlong(Vector3 direction, float distance)
        {
            // Each step starts from the state the host holds, so a push by another object is kept.
            while (distance > 0)
            {
                float step = Math.Min(MoveStep, distance);
                IObjectState state = Obj.LockState(true, true);
                state.Position = new Vector(state.Position.Vector3 + direction * step);
                Obj.UnlockState(state);
                distance -= step;
                Wait(step * DurationOfMovePerUnit);
            }
        }
    }
}
