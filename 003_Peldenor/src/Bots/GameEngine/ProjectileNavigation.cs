/*
 * Moves a projectile, which reports no damage and is always functional; its one action flies
 * straight to a point between the base class's before and after mechanical-action calls.
 */
using Microsoft.DirectX;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    internal class ProjectileNavigation : NavigationBase
    {
        public override byte DamageLevel
        {
            get { return 0; }
        }

        public override bool IsFunctional
        {
            get { return true; }
        }

        internal ProjectileNavigation(ProjectileBase projectile)
            : base(projectile)
        {
        }

        /// <summary>
        /// Flies straight to the position; a hit on the way ends the flight with
        /// CollisionException.
        /// </summary>
        internal void MoveTo(Vector position)
        {
            // The finally closes the action even when StepAlong ends the flight by throwing.
            try
            {
                DoBeforeMechanicalAction(BotTask.Moving);
                // From (0,0,0) to (3,0,4): delta (3,0,4), direction (0.6,0,0.8), distance 5.
                Vector3 delta = position.Vector3 - Obj.State.Position.Vector3;
                StepAlong(Vector3.Normalize(delta), delta.Length());
            }
            finally
            {
                DoAfterMechanicalAction();
            }
        }
    }
}
