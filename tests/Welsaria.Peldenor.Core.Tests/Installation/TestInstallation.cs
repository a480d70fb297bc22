using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Tests.Installation
{
    /// <summary>
    /// A new installation file in a temporary folder, with the test library loaded: the catalog
    /// tests' library (Catalog/TestLibrary) and the design package beside this file
    /// (Installation/TestLibrary). Tests that use it belong to the LibraryManager collection, as
    /// LibraryManager and the database are static.
    /// </summary>
    public sealed class TestInstallation : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "installation-tests-" + Guid.NewGuid().ToString("N"));
        public string DatabaseFile => Path.Combine(Folder, "installation.db");
        public Model.Installation Installation { get; private set; }

        // The parts of the design that Design() makes
        public Line Line { get; private set; }
        public Domain Building { get; private set; }
        public Domain LivingRoom { get; private set; }
        public Domain Kitchen { get; private set; }
        public Domain Panel { get; private set; }
        public BusDevice PushButton { get; private set; }
        public BusDevice Actuator { get; private set; }
        public PowerDevice Lamp { get; private set; }
        public Link Link { get; private set; }
        public Scene Scene { get; private set; }

        /// <param name="open">whether the installation file is created and opened at once</param>
        public TestInstallation(bool open = true)
        {
            Directory.CreateDirectory(Folder);
            LoadLibrary();
            if (open)
            {
                DatabaseFactory.CreateDatabase(DatabaseFile);
                DatabaseFactory.OpenCurrentDatabase(DatabaseFile);
                Installation = InstallationDesigner.GetInstallation();
            }
        }

        /// <summary>
        /// Designs a small installation, as a caller would: a building with a floor, two rooms and
        /// a panel, and a KNX line; a push button (2 channels) in the living room and a switch
        /// actuator (2 channels) in the panel; a lamp in the living room that the panel builder
        /// connects to the actuator's first channel; a link from the push button's left channel
        /// to the lamp; and a scene in the kitchen with the actuator's second channel. The right
        /// channel of the push button stays unlinked.
        /// </summary>
        public TestInstallation Design()
        {
            Line = Installation.CreateLine(LineDesigner.StringToAddress("1.1"));
            Building = Installation.CreateBuilding("House");
            Domain floor = Building.CreateChild("Ground floor");
            LivingRoom = floor.CreateChild("Living room");
            Kitchen = floor.CreateChild("Kitchen");
            Panel = floor.CreatePanel("Panel");

            PushButton = LivingRoom.CreateKnxDevice(CatalogProduct("PB-2"), "Push button", Line, 1);
            Actuator = Panel.CreateKnxDevice(CatalogProduct("ACT-2"), "Actuator", Line, 1);
            Lamp = LivingRoom.CreatePowerDevice(LibraryManager.GetProduct("LAMP-230"), "Ceiling light");
            new PanelBuilder(Panel, new PanelBuilderPreferences()).Compose(new[] { Lamp }, CancellationToken.None);

            Link = LivingRoom.CreateLink("Ceiling light");
            Link.CreateConnection(new BusLinkMember(PushButton.GetFunction("left")), new PowerLinkMember(Lamp));

            Scene = Kitchen.CreateScene("Evening");
            Scene.Link.AddConnectionMember(new BusLinkMember(Actuator.GetFunction("out2")));
            Scene.SetActuatorValue(Actuator.GetFunction("out2"), 1, "1");
            return this;
        }

        public static CatalogProduct CatalogProduct(string id)
        {
            return LibraryManager.CatalogWithoutDeprecated.First(c => c.Id == id);
        }

        private void LoadLibrary()
        {
            string library = Path.Combine(Folder, "library");
            Directory.CreateDirectory(library);
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string file in Directory.GetFiles(Path.Combine(baseDir, "Catalog", "TestLibrary")))
            {
                // Without a catalog resource, the catalog is made from the products' entries,
                // those of the design package included.
                if (!Path.GetFileName(file).StartsWith("catalog."))
                    File.Copy(file, Path.Combine(library, Path.GetFileName(file)));
            }
            foreach (string file in Directory.GetFiles(Path.Combine(baseDir, "Installation", "TestLibrary")))
            {
                File.Copy(file, Path.Combine(library, Path.GetFileName(file)));
            }
            LibraryManager.LoadDirectory(library);
        }

        public void Dispose()
        {
            DatabaseFactory.CloseCurrentDatabase();
            LibraryManager.Unload();
            SQLiteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
