using System;
using System.Windows.Forms;

using Peldenor.Bots.AI;

namespace Peldenor.Bots.Viewer
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application: the licence check, then the main window.
    /// </summary>
    [STAThread]
    static void Main()
    {
      GameConnection.InitClass();

      try
      {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        new GameConnection().OpenViewer();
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
