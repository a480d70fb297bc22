using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Peldenor.Bots.AI;
using Peldenor.Bots.Controls;
using Peldenor.Bots.GameEngine;
using Peldenor.Bots.Properties;
using Peldenor.Core.Diagnostics;
using Peldenor.Core.Runtime.Serialization;
using Xunit;

namespace Peldenor.Bots.Tests.Runner
{
    /// <summary>
    /// A game hosted as the viewer hosts one, with sample AIs from the user's AI folder on two
    /// teams, each run by its own BotRunner process. A process can host one game only (its host
    /// channel and GameState service), so the game lives in an AppDomain of its own.
    /// </summary>
    public sealed class RunnerGame : IDisposable
    {
        private readonly AppDomain _domain;

        internal RunnerHost Host { get; }

        public RunnerGame()
        {
            _domain = AppDomain.CreateDomain("Runner tests", null, AppDomain.CurrentDomain.SetupInformation);
            Host = (RunnerHost)_domain.CreateInstanceAndUnwrap(typeof(RunnerHost).Assembly.FullName, typeof(RunnerHost).FullName);
        }

        public void Dispose()
        {
            Host.Stop();
            try
            {
                AppDomain.Unload(_domain);
            }
            catch (CannotUnloadAppDomainException)
            {
            }
        }
    }

    /// <summary>
    /// The hosting viewer's side of the game, inside the test AppDomain.
    /// </summary>
    public sealed class RunnerHost : MarshalByRefObject
    {
        private readonly int _port;
        private readonly Game _host;
        private readonly ViewScreen _hostScreen;
        private readonly System.Threading.Timer _refreshTimer;
        private readonly Assembly _sampleAI;

        public RunnerHost()
        {
            // The game's log is already open in the test domain; this domain logs on its own.
            Tracer.Open(Path.Combine(Path.GetTempPath(), "Peldenor.Bots.Tests.Runner.log"));

            _port = Engine.HostedGame.FreePort();

            // The viewer starts the runner from its own folder; here the runner is built beside
            // the tests.
            string testDir = AppDomain.CurrentDomain.BaseDirectory;
            typeof(Game).GetField("BaseDir", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, testDir);
            Settings.Default.AllowConnect = true;
            Settings.Default.AllowAIDebugging = false;

            // The sample AIs installed in the user's AI folder with the engine beside them.
            foreach (string name in new[] { "Peldenor.SampleAI.dll", "Peldenor.Bots.dll", "Microsoft.DirectX.dll", "Welsaria.Peldenor.Core.dll" })
            {
                File.Copy(Path.Combine(testDir, name), Path.Combine(Game.UserAIDir, name), true);
            }

            var hostConnection = new GameConnection("localhost", _port);
            _host = hostConnection.Game;
            _host.GameHost.StartHosting();
            _host.Connect("Host");

            new XmlFileSerializer().Serialize(new CustomWorldLayout(true), Path.Combine(Game.UserWorldsDir, "RunnerTests.world"));
            // Face to face, 12 units apart: the roamer heads north into the spinner. The decoy,
            // which does nothing, stands apart for AI debugging.
            _sampleAI = Assembly.LoadFrom(Path.Combine(Game.UserAIDir, "Peldenor.SampleAI.dll"));
            var bots = new List<BotBase>
            {
                new StandardBot("Roamer", "Red", _sampleAI.GetType("Peldenor.SampleAI.Roamer"), new Vector(0, 0, -6), 0),
                new StandardBot("Spinner", "Blue", _sampleAI.GetType("Peldenor.SampleAI.Spinner"), new Vector(0, 0, 6), 180),
                new StandardBot("Decoy", "Red", _sampleAI.GetType("Peldenor.SampleAI.Dummy"), new Vector(35, 0, 35), 90),
            };
            _host.Setup = new GameSetup("Runner tests", string.Empty, "RunnerTests", BotStartPosition.Dispersed, bots);
            _host.GameHost.CreateGame();
            _hostScreen = new ViewScreen();
            _hostScreen.Game = _host;
            _hostScreen.InitDevice();
            hostConnection.Run(bots);
            _host.GameHost.StartGame();
            _refreshTimer = new System.Threading.Timer(delegate { _host.RefreshLocalState(); }, null, 0, 200);
        }

        public BotState StateOf(string name)
        {
            BotCreationInfo creationInfo = _host.GameState.GetBotCreationInfo(Game.ServiceAccessKey, name);
            return (BotState)_host.GameState.GetObjectState(Game.ServiceAccessKey, creationInfo.ObjectID);
        }

        /// <summary>
        /// Names of the bots whose runner is connected.
        /// </summary>
        public string[] ConnectedBots()
        {
            return _host.GameState.GetConnections(Game.ServiceAccessKey).Values
                .Where(c => c.ClientRole == GameStateClientRole.Bot).Select(c => c.Name).OrderBy(n => n).ToArray();
        }

        public string[] ActivityMessages()
        {
            _host.AcquireWorldLock(false);
            try
            {
                return _host.GameStateInfo.BroadcastItems.OfType<ActivityItem>().Select(i => i.Message).ToArray();
            }
            finally
            {
                _host.ReleaseWorldLock(false);
            }
        }

        /// <summary>
        /// Connects an observer as ConnectingForm does and gives the bots it sees with their
        /// positions.
        /// </summary>
        public Dictionary<string, Vector> Observe()
        {
            Game observer = new GameConnection("localhost", _port).Game;
            try
            {
                observer.Connect("Watcher");
                return observer.World.Objects.Values.OfType<BotBase>().ToDictionary(b => b.Name, b => b.State.Position);
            }
            finally
            {
                observer.Disconnect(false);
            }
        }

        /// <summary>
        /// Puts a sample AI into a bot of the game, as a bot writer debugging it does.
        /// </summary>
        public void RunAI(string botName, string aiName)
        {
            GameConnection.RunAI("localhost", _port, botName, _sampleAI.GetType("Peldenor.SampleAI." + aiName));
        }

        /// <summary>
        /// Gives the message of the error dialog on the screen (closing it), or null if none comes
        /// within 20 seconds.
        /// </summary>
        public string ReadError()
        {
            DateTime giveUp = DateTime.Now.AddSeconds(20);
            while (DateTime.Now < giveUp)
            {
                Form error = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Bots - Error");
                if (error != null)
                {
                    string message = (string)error.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(error);
                    error.Invoke(new MethodInvoker(error.Close));
                    return message;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        public void AllowAIDebugging()
        {
            Settings.Default.AllowAIDebugging = true;
            _host.GameHost.UpdateOptions();
        }

        public void Stop()
        {
            _refreshTimer.Dispose();
            _host.GameHost.StopGame();
            // The AI taken over in this domain ends on its own thread once it sees the stop.
            // Unloading the domain first aborts that thread, whose error dialog then holds the
            // unload for good.
            RunnerTests.WaitFor(() => ConnectedBots().Length == 0, 20000);
            // Ends any runner of this game that StopGame left. Mono names other processes
            // "mono-sgen", so they are found by their command line.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    string commandLine = File.ReadAllText(Path.Combine(dir, "cmdline"));
                    if (commandLine.Contains(Game.BotAIProcessName + ".exe") && commandLine.Contains("/port=" + _port))
                    {
                        System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is FormatException || ex is InvalidOperationException)
                {
                }
            }
            _hostScreen.Dispose();
            _host.Dispose();
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    [CollectionDefinition("Runner game", DisableParallelization = true)]
    public class RunnerGameCollection : ICollectionFixture<RunnerGame>
    {
    }
}
