/*
 * Drives a bot whose role depends on its name: a name containing "leader" in any letter case makes
 * it wander at random and broadcast a transmission each pass, while other bots steer toward the
 * sender position of the latest transmission they received. Init hooks the receive handler, which
 * writes the _destination field that the follow loop reads. Both roles scan after each pass and
 * fire the Pulsar only at in-range objects typed Enemy.
 */
using System;
using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;

namespace Peldenor.SampleAI
{
    public class Communicator : BotAIBase
    {
        /// <summary>
        /// Vector.Empty marks that no transmission has arrived yet; the follow loop does not move
        /// until the handler replaces it.
        /// </summary>
        private Vector _destination = Vector.Empty;

        protected override void Init()
        {
            Comm.TransmissionReceived += Comm_TransmissionReceived;
        }

        protected override void Run()
        {
            if (Name.ToLowerInvariant().Contains("leader"))
            {
                Lead();
            }
            else
            {
                Follow();
            }
        }

        private void Lead()
        {
            while (true)
            {
                try
                {
                    // Picks a new heading in [0, 360) each pass, then transmits before moving 10.
                    var randomAngle = (float)new Random().NextDouble() * 360f;
                    Nav.TurnTo(randomAngle);
                    var t = new Transmission();
                    Comm.Transmit(t);
                    Nav.Move(10);
                }
                catch (CollisionException)
                {
                    // A blocked move backs off 2; a second collision is ignored and the next pass
                    // tries a new heading.
                    try
                    {
                        Nav.Move(MoveDirection.Backward, 2);
                    }
                    catch (CollisionException)
                    {
                    }
                }

                Look();

                System.Threading.Thread.Sleep(100);
            }
        }

        private void Follow()
        {
            while (true)
            {
                if (_destination != Vector.Empty)
                {
                    try
                    {
                        Nav.MoveCloseTo(_destination, 10);
                    }
                    catch (CollisionException)
                    {
                        // Backing up 2, turning 45 and moving 3 steps aside from the obstacle
                        // before the next MoveCloseTo attempt.
                        try
                        {
                            Nav.Move(MoveDirection.Backward, 2);
                            Nav.Turn(45);
                            Nav.Move(3);
                        }
                        catch (CollisionException)
                        {
                        }
                    }
                }

                Look();

                System.Threading.Thread.Sleep(100);
            }
        }

        private void Look()
        {
            var enemies = Scanner.Scan();
            foreach (var enemy in enemies)
            {
                if (enemy.ObjectType == ScannedObjectType.Enemy && Weapons.Pulsar.IsInRange(enemy.Position))
                {
                    Weapons.Pulsar.Fire(enemy.Position);
                }
            }
        }

        public void Comm_TransmissionReceived(object sender, TransmissionEventArgs e)
        {
            _destination = e.Transmission.SenderPosition;
        }
    }
}
