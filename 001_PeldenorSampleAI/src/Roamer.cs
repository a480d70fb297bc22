/*
 * Runs a single-threaded loop that scans and fires, then takes one step of travel, every 100 ms.
 * Travel keeps the current heading and changes it only after a collision.
 */
using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;

namespace Peldenor.SampleAI
{
    public class Roamer : BotAIBase
    {
        protected override void Init()
        {
        }

        protected override void Run()
        {
            while (true)
            {
                Look();
                Travel();
                System.Threading.Thread.Sleep(100);
            }
        }

        private void Look()
        {
            var enemies = Scanner.Scan();
            foreach (var enemy in enemies)
            {
                if (enemy.ObjectType != ScannedObjectType.Ally && enemy.ObjectType != ScannedObjectType.Neutral && Weapons.Pulsar.IsInRange(enemy.Position))
                {
                    Weapons.Pulsar.Fire(enemy.Position);
                }
            }
        }

        private void Travel()
        {
            try
            {
                Nav.Move(10);
            }
            catch (CollisionException)
            {
                // Backing 2 and turning 45 means the next Move(10) tries a new direction; the turn
                // persists, so repeated collisions rotate the heading in steps of 45.
                try
                {
                    Nav.Move(MoveDirection.Backward, 2);
                    Nav.Turn(45);
                }
                catch (CollisionException)
                {
                }
            }
        }
    }
}
