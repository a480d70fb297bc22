/*
 * Splits a roaming bot into two threads, one scanning and firing and one wandering, so shooting
 * does not wait for movement. Run sets each flag before starting the thread that loops on it, then
 * idles while either flag stays true.
 */
using System;
using System.Threading;
using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;

namespace Peldenor.SampleAI
{
    public class MultithreadedRoamer : BotAIBase
    {
        /// <summary>
        /// Stop signals shared with the worker threads: clearing one ends that loop after its
        /// current pass, and Run returns once both are false.
        /// </summary>
        private bool _looking;
        private bool _traveling;

        protected override void Init()
        {
        }

        protected override void Run()
        {
            // Set before Start so the new thread does not read false and exit at once.
            _looking = true;
            var lookThread = new Thread(Look);
            lookThread.Name = "LookThread";
            lookThread.Start();

            _traveling = true;
            var travelThread = new Thread(Travel);
            travelThread.Name = "TravelThread";
            travelThread.Start();

            while (_looking || _traveling)
            {
                Thread.Sleep(100);
            }
        }

        private void Look()
        {
            while (_looking)
            {
                var enemies = Scanner.Scan();
                foreach (var enemy in enemies)
                {
                    // Fires at anything in range that is neither Ally nor Neutral, so it targets
                    // more than objects typed Enemy.
                    if (enemy.ObjectType != ScannedObjectType.Ally && enemy.ObjectType != ScannedObjectType.Neutral && Weapons.Pulsar.IsInRange(enemy.Position))
                    {
                        Weapons.Pulsar.Fire(enemy.Position);
                    }
                }

                Thread.Sleep(100);
            }
        }

        private void Travel()
        {
            while (_traveling)
            {
                var randomAngle = (float)new Random().NextDouble() * 360f;
                try
                {
                    Nav.TurnTo(randomAngle);
                    Nav.Move(10);
                }
                catch (CollisionException)
                {
                    try
                    {
                        Nav.Move(MoveDirection.Backward, 2);
                    }
                    catch (CollisionException)
                    {
                    }
                }

                Thread.Sleep(100);
            }
        }
    }
}
