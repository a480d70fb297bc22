/*
 * Installer hooks for the viewer's setup, run by the install framework. Install runs the base step
 * and then, if its setup program ships beside the source files, a silent DirectX setup. Commit
 * copies three shared library files from the install folder into Bots\AI under the user's
 * documents folder, registers Help 2 through a batch file, and may open the user guide. Uninstall
 * unregisters help first, then runs the base step, then deletes those copied files. Each override
 * calls SetMissingParameters first because every later step reads Context.Parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Peldenor.Bots.Viewer
{
  /// <summary>
  /// RunInstaller(true) makes installutil and setup projects run this class's Install, Commit and
  /// Uninstall.
  /// </summary>
  [RunInstaller(true)]
  public class Installer : System.Configuration.Install.Installer
  {
    #region Construction

    public Installer()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Created in InitializeComponent and released in Dispose(true); nothing else in this class
    /// uses it.
    /// </summary>
    private IContainer components;

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new Container();
    }

    #endregion


    #region Properties

    protected string Help1Folder
    {
      get {
        // Cached on first read, so TargetDir must already be set. If TargetDir is null,
        // Path.Combine throws. For example, TargetDir C:\App gives C:\App\Doc\Help1.
        if (_help1Folder == null) {
          _help1Folder = Path.Combine(Context.Parameters["TargetDir"], "Doc", "Help1");
        }
        return _help1Folder;
      }
    }

    protected string Help2Folder
    {
      get {
        if (_help2Folder == null) {
          _help2Folder = Path.Combine(Context.Parameters["TargetDir"], "Doc", "Help2");
        }
        return _help2Folder;
      }
    }

    string _help1Folder;
    string _help2Folder;

    #endregion


    #region Overrides

    public override void Install(IDictionary stateSaver)
    {
      SetMissingParameters();
      base.Install(stateSaver);

      // Runs after base.Install. A nonzero exit code or a timeout throws out of Install.
      InstallManagedDirectX();
    }

    public override void Commit(IDictionary savedState)
    {
      SetMissingParameters();
      base.Commit(savedState);

      // With PersonalFolder D:\Docs, the files go to D:\Docs\Bots\AI.
      CopyCommonFilesTo(Path.Combine(Context.Parameters["PersonalFolder"], "Bots", "AI"));
      // Help 2 exists on Windows only; elsewhere its .bat can't run, which is only logged.
      try {
        InstallHelp2();
      }
      catch (Exception ex) {
        Context.LogMessage(String.Format("Warning: Exception occurred while installing Help: {0}", ex));
      }

      if (IsParameterTrue("CheckBoxUserGuide")) {
        OpenUserGuide();
      }
    }

    public override void Uninstall(IDictionary savedState)
    {
      SetMissingParameters();
      // Help files must be uninstalled before the help viewer is uninstalled.
      try {
        UninstallHelp2();
      }
      catch (Exception ex) {
        Context.LogMessage(String.Format("Warning: Exception occurred while uninstalling Help: {0}", ex));
      }

      // Common files are deleted after the base step, and a failure there is only logged, so it
      // does not stop the uninstall.
      base.Uninstall(savedState);

      try {
        // Directory.GetFiles throws DirectoryNotFoundException, an IOException, when the AI folder
        // is absent. The catch below then logs it.
        DeleteCommonFilesFrom(Path.Combine(Context.Parameters["PersonalFolder"], "Bots", "AI"));
      }
      catch (Exception ex) {
        Context.LogMessage(String.Format("Warning: Exception occurred during uninstall while deleting common files: {0}", ex));
      }
    }
    #endregion


    #region Methods

    /// <summary>
    /// Mono's installutil gives the installer no context and passes it no parameters, so the
    /// install folder this assembly runs in (its Bin folder's parent) and the user's documents
    /// folder stand in for them.
    /// </summary>
    private void SetMissingParameters()
    {
      if (Context == null) {
        Context = new InstallContext();
      }
      // Two GetDirectoryName calls step up from the assembly's folder. For example,
      // C:\App\Bin\Viewer.exe gives C:\App.
      string installDir = Path.GetDirectoryName(Path.GetDirectoryName(GetType().Assembly.Location));
      string[,] defaults = {
        { "TargetDir", installDir },
        { "SourceDir", installDir },
        { "PersonalFolder", Environment.GetFolderPath(Environment.SpecialFolder.Personal) }
      };
      for (int i = 0; i < defaults.GetLength(0); i++) {
        // Only missing or empty keys are filled, so values passed by the installer are kept.
        if (String.IsNullOrEmpty(Context.Parameters[defaults[i, 0]])) {
          Context.Parameters[defaults[i, 0]] = defaults[i, 1];
        }
      }
    }

    private void InstallManagedDirectX()
    {
      string dxsetupPath = Path.Combine(Context.Parameters["SourceDir"], _managedDirectXSetupFile);

      if (File.Exists(dxsetupPath)) {
        // RunProcess returns -1 when the wait times out, so a hung setup also ends in the
        // exception below.
        int exitCode = RunProcess(dxsetupPath, "/silent", 5 * 60 * 1000);  // timeout is 5 minutes
        if (exitCode != 0) {
          // The code is shown in decimal and hex. For example, -1 is shown as FFFFFFFF.
          throw new ApplicationException(String.Format("There was a problem running {0}.\nExit code: {1} ({2})", Path.GetFileName(dxsetupPath), exitCode, exitCode.ToString("X")));
        }
      }
    }

    /// <summary>
    /// Copies common files from the Assemblies folder of the install directory to the destination directory.
    /// </summary>
    private void CopyCommonFilesTo(string destDir)
    {
      string sourceDir = Path.Combine(Context.Parameters["TargetDir"], @"Assemblies");
      List<string> commonFiles = GetCommonFiles(sourceDir);
      // The AI folder may not exist yet when the viewer has never run.
      Directory.CreateDirectory(destDir);

      foreach (string sourceFile in commonFiles) {
        try {
          string destFile = Path.Combine(destDir, Path.GetFileName(sourceFile));
          // File.Copy without overwrite throws if the target exists. Deleting first, with any
          // read-only flag cleared, lets an older copy be replaced.
          DeleteFile(destFile);
          File.Copy(sourceFile, destFile);
        }
        catch (IOException ex) {
          // Only IOException is wrapped; other exceptions propagate unchanged and abort Commit.
          throw new ApplicationException(string.Format("Error copying file from {0} to {1}: {2}", sourceFile, destDir, ex));
        }
      }
    }

    private void DeleteCommonFilesFrom(string dir)
    {
      // Scans the destination folder itself, so only files there whose names are in the list are
      // removed and all others stay.
      List<string> commonFiles = GetCommonFiles(dir);

      foreach (string file in commonFiles) {
        try {
          DeleteFile(file);
        }
        catch (IOException ex) {
          throw new ApplicationException(string.Format("Error deleting file {0}: {1}", file, ex));
        }
      }
    }

    private List<string> GetCommonFiles(string dir)
    {
      string[] files = Directory.GetFiles(dir);
      List<string> commonFiles = new List<string>();

      foreach (string file in files) {
        string name = Path.GetFileName(file);
        // The match ignores case. For example, Peldenor.Bots.DLL becomes peldenor.bots.dll, which
        // is in the list.
        if (Array.IndexOf(_commonFileNamesToLowercase, name.ToLowerInvariant()) != -1) {
          commonFiles.Add(file);
        }
      }

      return commonFiles;
    }

    private static void DeleteFile(string file)
    {
      FileInfo fi = new FileInfo(file);
      if (fi.Exists) {
        //Remove read-only attribute, if it is set
        if ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
          // Subtracting the flag is correct only because the check above proved it is set;
          // otherwise it would alter other attribute bits.
          fi.Attributes -= FileAttributes.ReadOnly;
        }

        File.Delete(file);
      }
    }

    private void InstallHelp2()
    {
      // The exit code is ignored, and Commit blocks until the batch file ends.
      RunProcess(Path.Combine(Help2Folder, "RegisterHelp2.bat"), null, Timeout.Infinite);
    }

    private void UninstallHelp2()
    {
      RunProcess(Path.Combine(Help2Folder, "UnregisterHelp2.bat"), null, Timeout.Infinite);
    }

    private void OpenUserGuide()
    {
      string guidePath = Path.Combine(Help1Folder, @"BotsUserGuide.chm");
      // A document path is opened through its associated viewer. A null result means no new
      // process was started. Close frees the handle without waiting.
      Process process = Process.Start(guidePath);
      if (process != null) {
        process.Close();
      }
    }

    private int RunProcess(string file, string arguments, int timeout)
    {
      ProcessStartInfo psi = new ProcessStartInfo(file, arguments);
      // CreateNoWindow takes effect only when UseShellExecute is false.
      psi.UseShellExecute = false;
      psi.CreateNoWindow = true;
      // The batch files and setup program run from their own folder, so their relative paths
      // resolve there.
      psi.WorkingDirectory = Path.GetDirectoryName(file);

      // ExitCode is read inside the using block, before the process object is disposed.
      using (Process process = new Process()) {
        process.StartInfo = psi;
        process.Start();

        // Returns the exit code when the process exits within the timeout; Timeout.Infinite waits
        // until it exits. A timed-out wait yields -1.
        if (process.WaitForExit(timeout)) {
          return process.ExitCode;
        }
        else {
          return -1;  // indicates failure
        }
      }
    }

    private bool IsParameterTrue(string name)
    {
      // An empty or missing parameter value counts as false.
      return !String.IsNullOrEmpty(Context.Parameters[name]) && Context.IsParameterTrue(name);
    }

    private void ShowParameters()
    {
      string parameters = string.Empty;
      foreach (string key in Context.Parameters.Keys) {
        // Entries are joined with newlines and the first has no leading one. For example, keys a
        // and b give a = "1", then a newline, then b = "2".
        parameters += string.Format("{0}{1} = \"{2}\"", parameters.Length == 0 ? "" : "\n", key, Context.Parameters[key]);
      }
      MessageBox.Show("Parameters:\n\n" + parameters);
    }

    #endregion


    #region Fields

    /// <summary>
    /// Relative to SourceDir and checked with File.Exists before running.
    /// </summary>
    string _managedDirectXSetupFile = @"Managed DirectX 9.0c\dxsetup.exe";
    /// <summary>
    /// Kept in lowercase because GetCommonFiles compares them with lowercased file names.
    /// </summary>
    private static readonly string[] _commonFileNamesToLowercase = {
                                                                     "peldenor.bots.dll",
                                                                     "peldenor.bots.pdb",
                                                                     "peldenor.bots.dll.config"
                                                                   };
    #endregion
  }
}
