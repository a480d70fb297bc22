/*
 * A projectile fired by a bot that uses PulsarProjectileAI for behaviour and has a Constitution of
 * 1. One constructor creates a new shot with a mesh file, a null texture and its owning bot. The
 * other rebuilds a projectile from creation info and saved state. CreateDamageComposition supplies
 * the damage values used for its hits.
 */
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    internal class PulsarProjectile : ProjectileBase
    {
        #region Internal properties

        internal override float Constitution
        {
            get { return 1; }
        }

        internal override bool UseDiffuseColorAsAmbient
        {
            get { return true; }
        }

        #endregion Internal properties

        #region Public constructors

        public PulsarProjectile(BotBase owner)
            : base("PulsarProjectile01.x", null, "pulsar projectile", owner)
        {
        }

        public PulsarProjectile(ObjectCreationInfo creationInfo, IObjectState state)
            : base(creationInfo, state)
        {
        }

        #endregion Public constructors

        #region Internal methods

        internal override ProjectileAIBase CreateAI()
        {
            return new PulsarProjectileAI(this);
        }

        internal override DamageComposition CreateDamageComposition()
        {
            // Base damage is 200, then five pairs follow: a labelled 1 and an unlabelled 0.5. All
            // five damage kinds get identical values.
            return new DamageComposition(
                200, // base damage
                1, // kinetic
                0.5f,
                1, // thermic
                0.5f,
                1, // chemical
                0.5f,
                1, // biological
                0.5f,
                1, // radio
                0.5f
                );
        }

        #endregion Internal methods
    }
}
