/*
 * Tests the designed model produced by the TestInstallation fixture, which each test disposes
 * through using. Most tests call Design to get a full house with a line, two bus devices, a lamp,
 * a link and a scene. They then check a fresh read of the installation, map positions kept after a
 * room is copied or a product replaced, deleting a room with an empty link, a panel builder that
 * composes twice, and culture-independent number reading. Membership in the LibraryManager
 * collection makes xUnit run these tests one at a time with the other classes in that collection.
 */
using System.Globalization;
using System.Linq;
using System.Threading;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Tests.Catalog;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Installation
{
    /// <summary>
    /// The design job: the designed installation of TestInstallation, saved and read back from the
    /// installation file.
    /// </summary>
    [Collection(LibraryManagerCollection.Name)]
    public class DesignTests
    {
        [Fact]
        public void ADesignWithDevicesALinkAndASceneIsSavedAndReadBack()
        {
            using (var fixture = new TestInstallation().Design())
            {
                // This is a separate object from the one the fixture built, so the values below
                // come from what was stored.
                var inst = InstallationDesigner.GetInstallation();

                // Assert.Single returns the only element and fails on zero or several, so each use
                // also pins a count.
                Domain building = Assert.Single(inst.GetBuildings());
                Assert.Equal("House", building.Name);
                Domain floor = Assert.Single(building.GetChildren());
                Assert.Equal(new[] { "Living room", "Kitchen", "Panel" }, floor.GetChildren().Select(d => d.Name));
                Line line = Assert.Single(inst.GetLines());
                Assert.Equal("1.1", line.GetName());

                // The catalog devices with their channels, on the line
                var devices = inst.GetDevices(DeviceType.Bus).Cast<BusDevice>().OrderBy(d => d.Name).ToList();
                // Sorting by name makes devices[0] the actuator and devices[1] the push button for
                // the lines below.
                Assert.Equal(new[] { "Actuator", "Push button" }, devices.Select(d => d.Name));
                Assert.Equal(new[] { "out1", "out2" }, devices[0].GetFunctions().Cast<BusFunction>().Select(f => f.Channel.Id));
                Assert.Equal(2, line.GetDevices(default).Count);

                // The lamp, connected by the panel builder to the actuator's first channel, whose
                // parameter the channel type's script set from the lamp's load
                PowerDevice lamp = Assert.Single(inst.GetDevices(DeviceType.Power).Cast<PowerDevice>());
                BusFunction out1 = devices[0].GetFunction("out1");
                Assert.Equal(out1, Assert.Single(lamp.GetConnectedFunctions()));
                Assert.Equal("60", out1.GetParameter("delay", false).Value);

                // The link from the push button to the lamp
                Link link = Assert.Single(inst.GetLinks(true));
                Assert.Equal("Ceiling light", link.Name);
                // Members are checked in order: the push button's left function first, then the
                // lamp, which takes part under its own Id.
                Assert.Equal(new[] { devices[1].GetFunction("left").Id, lamp.Id }, link.GetMembers().Select(m => m.FunctionId));

                // The scene and its value
                Scene scene = Assert.Single(inst.GetScenes());
                Assert.Equal("Evening", scene.Name);
                // The scene sets the actuator's second channel, which the link does not use, to
                // "1".
                Assert.Equal("1", scene.GetValue(devices[0].GetFunction("out2"), 1).Value);
            }
        }

        [Fact]
        public void ACopiedRoomKeepsThePlaceOfItsLinkOnTheMap()
        {
            using (var fixture = new TestInstallation().Design())
            {
                fixture.Link.SetMap(10, 20);

                // Copies the room into its own parent, so the copy is a sibling of the original.
                Domain copy = fixture.LivingRoom.CopyTo(fixture.LivingRoom.Parent);

                Link link = Assert.Single(copy.GetLinks());
                // Both coordinates are compared at once as a tuple of doubles.
                Assert.Equal((10d, 20d), (link.Map.X, link.Map.Y));
            }
        }

        [Fact]
        public void ADeviceWhoseProductIsReplacedKeepsItsPlaceOnTheMap()
        {
            using (var fixture = new TestInstallation().Design())
            {
                fixture.PushButton.SetMap(10, 20);

                // Replacement returns a new device; its map position is read for the living room,
                // where the old one was placed.
                BusDevice replaced = fixture.PushButton.ReplaceProduct(TestInstallation.CatalogProduct("PB-2"));

                DeviceMap map = replaced.GetMap(fixture.LivingRoom);
                Assert.Equal((10d, 20d), (map.X, map.Y));
            }
        }

        [Fact]
        public void ARoomWithALinkThatHasNoMembersCanBeDeleted()
        {
            // No Design call here: the test builds its own building, floor and room on the bare
            // installation.
            using (var fixture = new TestInstallation())
            {
                Domain floor = fixture.Installation.CreateBuilding("House").CreateChild("Ground floor");
                Domain room = floor.CreateChild("Room");
                // A link created with no members, which the deletion must cope with.
                room.CreateLink("Unused");

                floor.DeleteChild(room);

                Assert.Empty(floor.GetChildren());
            }
        }

        [Fact]
        public void APanelBuilderComposesAgainAfterARoomIsAdded()
        {
            using (var fixture = new TestInstallation().Design())
            {
                // A second actuator on the same line adds channels to the panel before composing.
                fixture.Panel.CreateKnxDevice(TestInstallation.CatalogProduct("ACT-2"), "Actuator 2", fixture.Line, 1);
                var lampProduct = LibraryManager.GetProduct("LAMP-230");
                var builder = new PanelBuilder(fixture.Panel, new PanelBuilderPreferences());
                builder.Compose(new[] { fixture.LivingRoom.CreatePowerDevice(lampProduct, "Wall light") }, CancellationToken.None);

                Domain bedroom = fixture.LivingRoom.Parent.CreateChild("Bedroom");
                PowerDevice bedside = bedroom.CreatePowerDevice(lampProduct, "Bedside light");
                PowerDevice kitchen = fixture.Kitchen.CreatePowerDevice(lampProduct, "Kitchen light");
                // The same builder composes again after a room is added, for one lamp in the new
                // room and one in an existing room.
                builder.Compose(new[] { bedside, kitchen }, CancellationToken.None);

                var lamps = InstallationDesigner.GetInstallation().GetDevices(DeviceType.Power).Cast<PowerDevice>().ToDictionary(p => p.Name);
                // Each lamp, old and new, must end up connected to exactly one function.
                Assert.Single(lamps["Wall light"].GetConnectedFunctions());
                Assert.Single(lamps["Bedside light"].GetConnectedFunctions());
                Assert.Single(lamps["Kitchen light"].GetConnectedFunctions());
            }
        }

        [Fact]
        public void TheAuxiliaryConsumptionOfADeviceIsReadWithADecimalPointUnderAnyCulture()
        {
            using (var fixture = new TestInstallation().Design())
            {
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // French formatting uses a comma as the decimal separator, so 0.5 is only read
                // correctly if the reading does not depend on the current culture.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                try
                {
                    Assert.Equal(0.5, fixture.PushButton.GetAuxiliaryConsumption());
                }
                finally
                {
                    // Restored in finally so the French culture does not carry over to later tests
                    // on this thread.
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }
    }
}
