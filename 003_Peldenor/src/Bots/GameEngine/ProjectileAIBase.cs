/*
 * Base AI for projectiles: it flies the projectile to the target position held in its state and
 * then removes it from play.
 */
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    internal abstract class ProjectileAIBase : AIBase
    {
        internal ProjectileBase Projectile
        {
            get { return (ProjectileBase)Obj; }
        }

        internal ProjectileNavigation Nav
        {
            get { return (ProjectileNavigation)NavigationBase; }
        }

        internal ProjectileState ProjectileState
        {
            get
            {
                return (ProjectileState)Projectile.State;
            }
        }

        internal ProjectileAIBase(ProjectileBase projectile)
        {
            Obj = projectile;
        }

        protected internal override void Run()
        {
            try
            {
                // MakeExtinct runs only if MoveTo returns normally; a CollisionException skips it
                // and Run ends quietly.
                Nav.MoveTo(ProjectileState.TargetPosition);
                Projectile.MakeExtinct();
            }
            catch (CollisionException)
            { }
        }
    }
}
