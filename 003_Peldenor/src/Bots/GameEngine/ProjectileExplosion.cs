using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// The blast where a projectile hits: three frames, Explosion_0.x to Explosion_2.x.
    /// </summary>
    internal class ProjectileExplosion : ExplosionBase
    {
        internal override int FrameCount
        {
            get { return 3; }
        }

        public ProjectileExplosion(Vector position, float heading)
            : base("Explosion_%Frame%.x", null, "explosion", position, heading)
        {
        }

        public ProjectileExplosion(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }
    }
}
