using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Peldenor.Bots.AI;
using Peldenor.Bots.Controls;
using Peldenor.Bots.GameEngine;
using Peldenor.Core.Runtime.Serialization;
using Xunit;

namespace Peldenor.Bots.Tests.Engine
{
    /// <summary>
    /// One game hosted on this machine for all engine tests, set up as the viewer sets one up: a
    /// world saved as a user .world file, bots without AI, hosting, the game created and started,
    /// and the host's local state refreshed every 200 ms as its view does. Bots are connected as
    /// a bot runner connects them, each on its own connection with its own view device.
    /// </summary>
    public sealed class HostedGame : IDisposable
    {
        private readonly int _port;
        private readonly List<IDisposable> _disposables = new List<IDisposable>();
        private readonly Timer _refreshTimer;

        internal Game Host { get; }

        public HostedGame()
        {
            _port = FreePort();

            var hostConnection = new GameConnection("localhost", _port);
            Host = hostConnection.Game;
            Host.GameHost.StartHosting();
            Host.Connect("Host");

            // Quadrants: moving (-x, +z), scanning (-x, -z), firing (+x, -z), radio (+x, +z).
            var layout = new CustomWorldLayout(true);
            layout.Objects.Add(new TreeMedium("TreeMedium.x", null, new Vector(-27, 0, -31), 0));
            layout.Objects.Add(new Rock("Rock01.x", null, new Vector(-30, 0, -14), 0));
            new XmlFileSerializer().Serialize(layout, Path.Combine(Game.UserWorldsDir, "EngineTests.world"));
            var bots = new List<BotBase>
            {
                Bot("Mover", "Red", -30, 44),
                Bot("Scanner", "Red", -30, -40),
                Bot("Enemy", "Blue", -33, -33),
                Bot("Shooter", "Red", 30, -40),
                Bot("Target", "Blue", 30, -32),
                Bot("Sniper", "Red", 10, -40),
                Bot("Distant", "Blue", 10, -5),
                Bot("Sender", "Green", 30, 30),
                Bot("Mate", "Green", 35, 30),
                Bot("Foe", "Blue", 40, 30),
            };
            Host.Setup = new GameSetup("Engine tests", string.Empty, "EngineTests", BotStartPosition.Dispersed, bots);
            Host.GameHost.CreateGame();
            ViewScreen hostScreen = new ViewScreen();
            hostScreen.Game = Host;
            hostScreen.InitDevice();
            _disposables.Add(hostScreen);
            hostConnection.Run(bots);
            Host.GameHost.StartGame();
            _refreshTimer = new Timer(delegate { Host.RefreshLocalState(); }, null, 0, 200);
        }

        /// <summary>
        /// A TCP port on this machine that nothing listens on.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static BotBase Bot(string name, string team, float x, float z)
        {
            return new StandardBot(name, team, null, new Vector(x, 0, z), 0);
        }

        /// <summary>
        /// Connects to a bot of the game and makes it ready to act, as the game start does.
        /// </summary>
        internal BotBase Connect(string name)
        {
            Game game = new GameConnection("localhost", _port).Game;
            _disposables.Add(game);
            BotCreationInfo creationInfo = game.GameState.GetBotCreationInfo(Game.ServiceAccessKey, name);
            var state = (BotState)game.GameState.GetObjectState(Game.ServiceAccessKey, creationInfo.ObjectID);
            BotBase bot = game.ConnectBot(creationInfo, state, false);
            ViewScreen screen = new ViewScreen();
            screen.Game = game;
            screen.InitDevice();
            _disposables.Add(screen);
            bot.MechanicalState = ObjectMechanicalState.Started;
            return bot;
        }

        /// <summary>
        /// The host's state of a bot.
        /// </summary>
        internal BotState StateOf(string name)
        {
            BotCreationInfo creationInfo = Host.GameState.GetBotCreationInfo(Game.ServiceAccessKey, name);
            return (BotState)Host.GameState.GetObjectState(Game.ServiceAccessKey, creationInfo.ObjectID);
        }

        public void Dispose()
        {
            _refreshTimer.Dispose();
            _disposables.Add(Host);
            foreach (IDisposable disposable in _disposables)
            {
                disposable.Dispose();
            }
        }
    }

    [CollectionDefinition("Hosted game")]
    public class HostedGameCollection : ICollectionFixture<HostedGame>
    {
    }
}
