namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// A pulsar projectile flies straight to its target point, as every projectile does.
    /// </summary>
    internal class PulsarProjectileAI : ProjectileAIBase
    {
        internal PulsarProjectileAI(PulsarProjectile projectile)
            : base(projectile)
        {
        }
    }
}
