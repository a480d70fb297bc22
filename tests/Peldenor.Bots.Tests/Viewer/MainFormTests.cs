/*
 * Tests the viewer's main window from a separate application domain. The xUnit test creates the
 * domain, gets a proxy to a MainFormScenario built inside it, runs it, compares the strings it
 * returns with the expected sequence, and then unloads the domain. The scenario shows the form and
 * waits until hosting and the game state are ready. It then creates, starts, pauses and stops a
 * four-bot game, and after each step records the status text and which Game menu items are
 * enabled. Its helpers find controls by name and poll for conditions while pumping window
 * messages.
 */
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
using Xunit;

namespace Peldenor.Bots.Tests.Viewer
{
    /// <summary>
    /// The viewer's main window hosting a game. It runs in its own application domain: hosting
    /// registers the domain's remoting objects (the host channel and the GameState singleton) and
    /// sets the game's static host and port, which the other tests' hosted games hold in the test
    /// domain.
    /// </summary>
    public class MainFormTests
    {
        [Fact]
        public void GameOfTwoTeamsIsStartedPausedAndStoppedWithStatusAndActivityOnTheForm()
        {
            // Reusing the current domain's setup gives the new domain the same application base,
            // so it can load this test assembly.
            AppDomain domain = AppDomain.CreateDomain("MainFormTests", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // MainFormScenario derives from MarshalByRefObject, so this returns a proxy and
                // Run executes inside the new domain; only the returned string array crosses back.
                var scenario = (MainFormScenario)domain.CreateInstanceAndUnwrap(typeof(MainFormScenario).Assembly.FullName, typeof(MainFormScenario).FullName);
                string[] seen = scenario.Run();

                // Each expected string is built in Run, in the order of these steps, so a missing
                // or late step shows up as a mismatch at that position.
                Assert.Equal(new[]
                {
                    "4 damage bars; Start: True",
                    "Game Started; Start: False, Pause: True",
                    "Red 1 hit Blue 1.",
                    "Game Paused; Start: True, Pause: False",
                    "Game Stopped; Start: False, Stop: False",
                    "Hosting: False, hosted state disposed: True",
                }, seen);
            }
            finally
            {
                // Unload can throw CannotUnloadAppDomainException; it is swallowed so the
                // assertion result decides the test.
                try
                {
                    AppDomain.Unload(domain);
                }
                catch (CannotUnloadAppDomainException)
                {
                }
            }
        }
    }

    public class MainFormScenario : MarshalByRefObject
    {
        /// <summary>
        /// Kept in a field so that Find, MenuItem and Status can reach the form.
        /// </summary>
        private MainForm _form;

        public string[] Run()
        {
            // The test domain holds the game's log file open, so this domain logs to its own.
            Tracer.Open(Path.Combine(Path.GetTempPath(), "Peldenor.Bots.Tests.MainForm.log"));

            // Stored before the connection and form exist, so the hosting awaited after Show uses
            // it.
            Settings.Default.HostPort = Engine.HostedGame.FreePort().ToString();

            var seen = new List<string>();
            Game game = new GameConnection().Game;
            _form = new MainForm(game);
            try
            {
                _form.Show();
                // WaitFor's result is ignored: after 20 seconds the run continues and the recorded
                // strings show what did not happen.
                WaitFor(() => game.GameHost.Hosting && game.HasGameState);

                var bots = new List<BotBase>
                {
                    new StandardBot("Red 1", "Red", null, new Vector(-20, 0, -20), 0),
                    new StandardBot("Red 2", "Red", null, new Vector(-20, 0, -10), 0),
                    new StandardBot("Blue 1", "Blue", null, new Vector(20, 0, 20), 180),
                    new StandardBot("Blue 2", "Blue", null, new Vector(20, 0, 10), 180),
                };
                _form.CreateGame(new GameSetup("Two teams", string.Empty, null, BotStartPosition.Dispersed, bots));
                // One DamageBar is expected per bot, so the count of four matches the four bots
                // above.
                WaitFor(() => Find<FlowLayoutPanel>("flowLayoutPanelDamage").Controls.OfType<DamageBar>().Count() == 4);
                seen.Add(string.Format("{0} damage bars; Start: {1}", Find<FlowLayoutPanel>("flowLayoutPanelDamage").Controls.OfType<DamageBar>().Count(), MenuItem("startToolStripMenuItem").Enabled));

                _form.StartGame();
                WaitFor(() => Status().EndsWith("Started"));
                seen.Add(string.Format("{0}; Start: {1}, Pause: {2}", Status(), MenuItem("startToolStripMenuItem").Enabled, MenuItem("pauseToolStripMenuItem").Enabled));

                game.AddBroadcastItem(new ActivityItem("Red 1 hit Blue 1."));
                WaitFor(() => Find<AutoScrollTextBox>("activityTextBox").Text.Contains("Red 1 hit Blue 1."));
                // Takes the last activity line containing " hit "; if there is none, null is
                // recorded and the comparison fails.
                seen.Add(Find<AutoScrollTextBox>("activityTextBox").Lines.LastOrDefault(line => line.Contains(" hit ")));

                _form.PauseGame();
                WaitFor(() => Status().EndsWith("Paused"));
                seen.Add(string.Format("{0}; Start: {1}, Pause: {2}", Status(), MenuItem("startToolStripMenuItem").Enabled, MenuItem("pauseToolStripMenuItem").Enabled));

                _form.StopGame();
                WaitFor(() => Status().EndsWith("Stopped"));
                seen.Add(string.Format("{0}; Start: {1}, Stop: {2}", Status(), MenuItem("startToolStripMenuItem").Enabled, MenuItem("stopToolStripMenuItem").Enabled));

                // Connecting to another server (none listens on the port) first stops hosting and
                // disposes the game state the host shared
                GameState hostedState = game.GameState;
                using (var connect = new ConnectForm())
                {
                    connect.Show(_form);
                    connect.Controls.Find("textBoxHost", true)[0].Text = "localhost";
                    connect.Controls.Find("textBoxPort", true)[0].Text = Engine.HostedGame.FreePort().ToString();
                    connect.Controls.Find("textBoxObserverName", true)[0].Text = "Observer";
                    // Setting DialogResult to OK before Close makes the closing count as accepted
                    // rather than cancelled; the using block then disposes the dialog.
                    connect.DialogResult = DialogResult.OK;
                    connect.Close();
                }
                // Reads the private _isDisposed field by reflection; if the field were renamed,
                // GetField would return null and GetValue would throw.
                seen.Add(string.Format("Hosting: {0}, hosted state disposed: {1}", game.GameHost.Hosting,
                    typeof(GameState).GetField("_isDisposed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hostedState)));
            }
            finally
            {
                // Closing and disposing in finally tears down the form even when a step throws,
                // before the test unloads the domain.
                _form.Close();
                _form.Dispose();
            }
            return seen.ToArray();
        }

        private string Status()
        {
            string text = ((StatusStrip)Find<Control>("statusStrip")).Items[0].Text;
            // Keeps the text after the last " - ", e.g. "Two teams - Started" gives "Started";
            // with no separator, LastIndexOf gives -1 and the result starts at index 2.
            return text.Substring(text.LastIndexOf(" - ") + 3);
        }

        private ToolStripItem MenuItem(string name)
        {
            // Looks up the item by name among the Game menu's drop-down items.
            return ((ToolStripMenuItem)((MenuStrip)Find<Control>("menuStrip")).Items["gameToolStripMenuItem"]).DropDownItems[name];
        }

        private T Find<T>(string name) where T : Control
        {
            // Searches all nested controls; if no control has the name, indexing [0] throws.
            return (T)_form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Polls for up to 20 seconds, calling DoEvents so that the form, which runs on this
        /// thread, can process its updates; it sleeps 50 ms between checks and returns a final
        /// check.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            DateTime giveUp = DateTime.Now.AddSeconds(20);
            while (!condition() && DateTime.Now < giveUp)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return condition();
        }
    }
}
