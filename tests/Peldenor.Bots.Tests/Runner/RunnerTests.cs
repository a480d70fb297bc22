/*
 * Checks a running game through one RunnerHost that the "Runner game" collection fixture shares,
 * so whatever one test changes on the host stays in place for the others. The bots act in separate
 * runner processes, so every check polls through WaitFor rather than asserting at once.
 */
using System;
using System.Linq;
using System.Threading;
using Peldenor.Bots.AI;
using Peldenor.Bots.GameEngine;
using Xunit;

namespace Peldenor.Bots.Tests.Runner
{
    /// <summary>
    /// Bots driven by the sample AIs in BotRunner processes, an observer, and AI debugging.
    /// </summary>
    [Collection("Runner game")]
    public class RunnerTests
    {
        /// <summary>
        /// Taken from the collection fixture, so it is the same host in every test of the
        /// collection.
        /// </summary>
        private readonly RunnerHost _host;

        public RunnerTests(RunnerGame game)
        {
            _host = game.Host;
        }

        [Fact]
        public void SampleAIsInRunnerProcessesMoveTheirBotsAndHitTheEnemy()
        {
            Assert.True(WaitFor(() => _host.ConnectedBots().Length == 3, 30000), "runners connected");
            // The comparison is order-sensitive, so ConnectedBots must list the names in exactly
            // this order.
            Assert.Equal(new[] { "Decoy", "Roamer", "Spinner" }, _host.ConnectedBots());

            // Any position other than this starting point counts as movement. The spinner's check
            // works the same way against its starting heading of 180.
            Assert.True(WaitFor(() => _host.StateOf("Roamer").Position != new Vector(0, 0, -6), 20000), "roamer moved");
            Assert.True(WaitFor(() => _host.StateOf("Spinner").Heading != 180, 20000), "spinner turned");
            // Any one of three signs counts as a hit: body damage on either bot, or any activity
            // message at all.
            Assert.True(WaitFor(() => _host.StateOf("Roamer").BodyDamage > 0 || _host.StateOf("Spinner").BodyDamage > 0 || _host.ActivityMessages().Length > 0, 30000), "a hit");
        }

        [Fact]
        public void ObserverReceivesTheBotsOfTheGame()
        {
            var bots = _host.Observe();

            // The keys are sorted first because the dictionary gives no fixed order.
            Assert.Equal(new[] { "Decoy", "Roamer", "Spinner" }, bots.Keys.OrderBy(n => n));
        }

        [Fact]
        public void RunAITakesOverABotOnlyWhileTheHostAllowsAIDebugging()
        {
            _host.RunAI("Decoy", "Spinner");
            // While debugging is off, RunAI does not take over the bot; the refusal only shows up
            // in the host's error output.
            Assert.Contains("HostSecurityException: AI debugging is disabled.", _host.ReadError());

            _host.AllowAIDebugging();
            _host.RunAI("Decoy", "Spinner");

            // The decoy's own AI never turns it; the spinner does, once the decoy's runner has
            // let it go.
            Assert.True(WaitFor(() => _host.StateOf("Decoy").Heading != 90, 40000), "decoy turned");
        }

        /// <summary>
        /// The condition is tested before the first sleep, so a condition that already holds
        /// returns at once. After that it is polled every 200 ms: with 30000 ms that is roughly 150
        /// polls before giving up.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            DateTime giveUp = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > giveUp)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }
    }
}
