/*
 * Drives bots connected to the shared HostedGame fixture through navigation, scanning, weapons,
 * radio and a timed effect, each test using the bots placed for it. Results are read from the
 * host's state or world, and outcomes that come later are polled with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;
using Xunit;

namespace Peldenor.Bots.Tests.Engine
{
    /// <summary>
    /// The AI API (Nav, Scanner, Weapons, Comm) driven on bots connected to a hosted game.
    /// </summary>
    [Collection("Hosted game")]
    public class EngineTests
    {
        private readonly HostedGame _game;

        /// <summary>
        /// xUnit passes the one HostedGame of the "Hosted game" collection, so state one test
        /// leaves behind, such as a moved or damaged bot, is seen by the others.
        /// </summary>
        public EngineTests(HostedGame game)
        {
            _game = game;
        }

        [Fact]
        public void BotMovesUntilItCollidesWithTheOuterWall()
        {
            BotBase mover = _game.Connect("Mover");

            // The north wall's inner face is at z = 50; the bot starts at z = 44 facing north.
            Assert.Throws<CollisionException>(() => mover.Nav.Move(20));

            float z = _game.StateOf("Mover").Position.Z;
            // A 20-unit move from z = 44 would reach 64, so the bot must end at the wall face or
            // at most 2 units short of it.
            Assert.InRange(z, 48f, 50f);
        }

        [Fact]
        public void ScanReportsEnemyAndTreeButNothingOutOfRange()
        {
            BotBase scanner = _game.Connect("Scanner");

            List<ScannedObject> scanned = scanner.Scanner.Scan();

            // Enemy is how the sample AIs test for an enemy bot. The rock straight ahead is 26
            // units away, beyond the scanner's range of 20.
            Assert.Equal(new[] { ScannedObjectType.Enemy, ScannedObjectType.Tree }, scanned.Select(o => o.ObjectType).OrderBy(t => t).ToArray());
        }

        [Fact]
        public void PulsarShotDamagesTargetInRange()
        {
            BotBase shooter = _game.Connect("Shooter");
            Vector target = TargetCenter(shooter, "Target");

            Assert.True(shooter.Weapons.Pulsar.IsInRange(target));
            Assert.True(shooter.Weapons.Pulsar.Fire(target));

            // The damage shows in the host's state only after the shot lands, so it is polled for
            // up to 10 seconds.
            Assert.True(WaitFor(() => _game.StateOf("Target").BodyDamage > 0, 10000));
        }

        [Fact]
        public void PulsarShotFallsShortOfTargetOutOfRange()
        {
            BotBase sniper = _game.Connect("Sniper");
            Vector target = TargetCenter(sniper, "Distant");

            Assert.False(sniper.Weapons.Pulsar.IsInRange(target));
            Assert.True(sniper.Weapons.Pulsar.Fire(target));

            // The projectile flies the pulsar's range, 30 units, and leaves the world short of
            // the target 35 units away.
            Func<bool> flying = () => _game.Host.World.Objects.Values.OfType<ProjectileBase>().Any(p => p.OwnerName == "Sniper");
            // The first wait proves the shot was launched, so the second wait, for it to be gone,
            // cannot pass just because it never appeared.
            Assert.True(WaitFor(flying, 2000));
            Assert.True(WaitFor(() => !flying(), 12000));
            Assert.Equal(0, _game.StateOf("Distant").BodyDamage);
        }

        [Fact]
        public void TransmissionReachesTeammateButNotEnemy()
        {
            BotBase sender = _game.Connect("Sender");
            var mate = new TransmissionListener(_game.Connect("Mate"));
            var foe = new TransmissionListener(_game.Connect("Foe"));

            // An empty transmission: the mate's checks show that the sender's name and position
            // are filled in, 30 being the sender's starting x.
            sender.Comm.Transmit(new Transmission());

            Assert.True(mate.Received.WaitOne(5000));
            Assert.Equal("Sender", mate.Transmission.SenderName);
            Assert.Equal(30f, mate.Transmission.SenderPosition.X);
            Assert.False(foe.Received.WaitOne(1000));
        }

        [Fact]
        public void TimedEffectPausedAndResumedTwiceStillEnds()
        {
            var effect = new ShortEffect();
            effect.Init(_game.Host, null);
            effect.Run();

            // The first pause lasts longer than the whole effect
            effect.Pause();
            Thread.Sleep(400);
            effect.Resume();
            effect.Pause();
            effect.Resume();

            // Polls for up to 5 seconds for the effect, whose Duration is 300, to stop on its own.
            Assert.True(WaitFor(() => effect.Stopped, 5000));
        }

        private static Vector TargetCenter(BotBase shooter, string targetName)
        {
            // Looks the target up in the shooter's own copy of the world; Single throws unless
            // exactly one object has that name.
            ObjectBase target = shooter.Game.World.Objects.Values.Single(o => o.Name == targetName);
            return new Vector(target.GetCenter());
        }

        private static bool WaitFor(Func<bool> condition, int timeoutMilliseconds)
        {
            DateTime timeout = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            // Polls every 100 ms; the condition is checked before the deadline, so one already
            // true returns at once, and false means the deadline passed.
            while (!condition())
            {
                if (DateTime.Now > timeout)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        private sealed class ShortEffect : TimedEffect
        {
            internal ShortEffect()
                : base(null, Vector.Origin)
            {
            }

            internal override int Duration
            {
                get { return 300; }
            }
        }

        /// <summary>
        /// Subscribes a connected bot to the transmissions of its team, as its runner does, and
        /// records what its radio raises.
        /// </summary>
        public class TransmissionListener : MarshalByRefObject
        {
            private readonly BotBase _bot;

            public readonly ManualResetEvent Received = new ManualResetEvent(false);
            public Transmission Transmission;

            /// <summary>
            /// Derives from MarshalByRefObject so that the GameState_BotTransmitted delegate given
            /// to the game state calls back into this object rather than into a copy.
            /// </summary>
            internal TransmissionListener(BotBase bot)
            {
                _bot = bot;
                _bot.Comm.TransmissionReceived += delegate(object sender, TransmissionEventArgs e)
                {
                    Transmission = e.Transmission;
                    Received.Set();
                };
                // The local handler is attached first, so a broadcast that arrives as soon as this
                // subscription starts already sets Received.
                _bot.Game.GameState.SetBotTransmittedEventSubscription(Game.ServiceAccessKey, true, _bot.Game.ConnectionID, GameState_BotTransmitted);
            }

            public void GameState_BotTransmitted(object sender, GameStateEventArgs e)
            {
                // Relays the game state's event to the bot's radio, which raises
                // TransmissionReceived; the cast assumes the arguments are TransmissionEventArgs.
                _bot.Comm.OnTransmissionReceived((TransmissionEventArgs)e);
            }
        }
    }
}
