/*
 * Starts the world designer by initializing the game connection and then running the main form;
 * any unhandled exception is shown in a message box unless a debugger is attached.
 */
using System;
using System.Windows.Forms;

using Peldenor.Bots.AI;

namespace Peldenor.Bots.WorldDesigner
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
			// Runs outside the try, so a failure here never reaches the message box.
			GameConnection.InitClass();

      try
      {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
      }
      catch (Exception ex)
      {
        if (System.Diagnostics.Debugger.IsAttached)
        {
          throw;
        }
        else
        {
          MessageBox.Show(
            "Unhandled exception:\n\n" + ex.ToString(),
            "Error",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
        }
      }
    }

	}
}
