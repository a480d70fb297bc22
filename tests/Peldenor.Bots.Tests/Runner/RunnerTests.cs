using System;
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
        private readonly RunnerHost _host;

        public RunnerTests(RunnerGame game)
        {
            _host = game.Host;
        }

        [Fact]
        public void SampleAIsInRunnerProcessesMoveTheirBotsAndHitTheEnemy()
        {
            Assert.True(WaitFor(() => _host.ConnectedBots().Length == 2, 30000), "runners connected");
            Assert.Equal(new[] { "Roamer", "Spinner" }, _host.ConnectedBots());

            Assert.True(WaitFor(() => _host.StateOf("Roamer").Position != new Vector(0, 0, -6), 20000), "roamer moved");
            Assert.True(WaitFor(() => _host.StateOf("Spinner").Heading != 180, 20000), "spinner turned");
            Assert.True(WaitFor(() => _host.StateOf("Roamer").BodyDamage > 0 || _host.StateOf("Spinner").BodyDamage > 0 || _host.ActivityMessages().Length > 0, 30000), "a hit");
        }

        [Fact]
        public void ObserverReceivesTheBotsOfTheGame()
        {
            var bots = _host.Observe();

            Assert.Equal(new[] { "Roamer", "Spinner" }, bots.Keys);
        }

        [Fact]
        public void RunAIIsRefusedWhileAIDebuggingIsOff()
        {
            string error = _host.RunAIAndReadError("Roamer");

            Assert.Contains("HostSecurityException: AI debugging is disabled.", error);
        }

        private static bool WaitFor(Func<bool> condition, int timeoutMs)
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
