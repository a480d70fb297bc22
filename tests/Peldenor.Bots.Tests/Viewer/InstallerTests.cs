/*
 * Runs the viewer installer's Commit against a throwaway folder tree and checks the result. The
 * tree has three files under Target\Assemblies, and only the two engine files must arrive in
 * Personal\Bots\AI, with their content intact.
 */
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using Xunit;

namespace Peldenor.Bots.Tests.Viewer
{
    /// <summary>
    /// The viewer's installer, run with the parameters the setup passes it.
    /// </summary>
    public class InstallerTests
    {
        [Fact]
        public void CommitCopiesTheCommonFilesIntoThePersonalAIFolder()
        {
            // The root is wiped first, so that files left by an earlier run cannot appear in the
            // folder listing that is compared below.
            string root = Path.Combine(Path.GetTempPath(), "Peldenor.Bots.Tests.Installer");
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }
            string assemblies = Directory.CreateDirectory(Path.Combine(root, "Target", "Assemblies")).FullName;
            File.WriteAllText(Path.Combine(assemblies, "Peldenor.Bots.dll"), "engine");
            File.WriteAllText(Path.Combine(assemblies, "Peldenor.Bots.dll.config"), "config");
            File.WriteAllText(Path.Combine(assemblies, "Other.dll"), "other");

            var installer = new Peldenor.Bots.Viewer.Installer();
            // Commit reads TargetDir and PersonalFolder from this context. The context is
            // therefore set before its parameters are filled in.
            installer.Context = new InstallContext();
            installer.Context.Parameters["TargetDir"] = Path.Combine(root, "Target");
            installer.Context.Parameters["PersonalFolder"] = Path.Combine(root, "Personal");
            installer.Commit(new Hashtable());

            string aiFolder = Path.Combine(root, "Personal", "Bots", "AI");
            // Other.dll must be absent. The names are sorted so that the result does not depend on
            // the order GetFiles returns them in.
            Assert.Equal(new[] { "Peldenor.Bots.dll", "Peldenor.Bots.dll.config" }, Directory.GetFiles(aiFolder).Select(Path.GetFileName).OrderBy(f => f).ToArray());
            Assert.Equal("engine", File.ReadAllText(Path.Combine(aiFolder, "Peldenor.Bots.dll")));
        }
    }
}
