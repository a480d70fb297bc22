/*
 * Builds a C-Bus network on a ConfigurationDesign that has only its room, with no devices or links
 * of its own. It computes link group addresses with the C-Bus strategy, builds the C-Gate project,
 * and compares the networks, units, application groups and unit properties. The constructor of
 * ConfigurationDesign loads the static LibraryManager, which is why the class belongs to that
 * collection. A second test checks that deleting a C-Bus device gives its address back to
 * CBusDesigner.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Welsaria.Peldenor.Core.Configuration;
using Welsaria.Peldenor.Core.Configuration.CBus;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Tests.Catalog;
using Welsaria.Peldenor.Core.Tests.Installation;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Configuration
{
    [Collection(LibraryManagerCollection.Name)]
    public class CBusConfiguratorTests
    {
        /// <summary>
        /// A C-Bus network with a key input linked to a relay, its group address computed by the
        /// C-Bus strategy, built as a C-Gate project.
        /// </summary>
        [Fact]
        public void TheProjectHoldsTheNetworkUnitsAndTheLinkGroup()
        {
            using (var design = new ConfigurationDesign(false))
            {
                // 254 is the network address, which comes back below as the C-Gate network
                // address.
                CBusNetwork network = design.Installation.CreateCBusNetwork(254);
                BusDevice key = design.Room.CreateCBusDevice(TestInstallation.CatalogProduct("CB-KEY"), "Key", network, 10);
                BusDevice relay = design.Room.CreateCBusDevice(TestInstallation.CatalogProduct("CB-RELAY"), "Relay", network, 11);
                design.Room.CreateLink("Light").CreateConnection(new BusLinkMember(key.GetFunction("key1")), new BusLinkMember(relay.GetFunction("out1")));
                // Setting the C-Bus strategy makes ComputeLinks produce a C-Bus group address. It
                // is then read back from the relay's function.
                new LinkComputer(design.Installation) { GroupAddressValueStrategy = new CBusGroupAddressValueStrategy() }
                    .ComputeLinks(CancellationToken.None, null);
                int address = Assert.Single(relay.GetFunction("out1").GetGroupAddresses(false)).Address;

                CGateProject project = new CBusConfigurator(design.Installation,
                    (unitType, catalogNumber) => new Dictionary<string, int> { { "GroupAddress", 1 }, { "Application", 2 } }).BuildProject();

                CGateNetwork cgateNetwork = Assert.Single(project.Networks);
                Assert.Equal(254, cgateNetwork.Address);
                CGateApplication application = Assert.Single(cgateNetwork.Applications);
                Assert.Equal(0x30, application.Address); // C-Bus lighting
                // The C-Gate group keeps only the low byte of the computed address, so an address
                // of 0x0112 gives group 0x12.
                Assert.Equal(address & 0xFF, Assert.Single(application.Groups).Address);
                // The units come in order of unit address, 10 and 11, each with its part name and
                // catalog number.
                Assert.Equal(new[] { ("KEY", "5031NL", 10), ("RELAY", "L5501RVF", 11) },
                    cgateNetwork.Units.Select(u => (u.PartName, u.CatalogNumber, u.Address)));
                // Only the relay's properties are checked, sorted by template id. Id 1 is the
                // group's low byte as two hex digits (5 gives "05") and id 2 is the application
                // value.
                Assert.Equal(new[] { (address & 0xFF).ToString("X2"), "30 FF" },
                    cgateNetwork.Units.Last().UnitProperties.OrderBy(p => p.UnitPropertyTemplateId).Select(p => p.Value));
            }
        }

        [Fact]
        public void ADeletedCBusDeviceFreesItsAddress()
        {
            using (var design = new ConfigurationDesign(false))
            {
                CBusNetwork network = design.Installation.CreateCBusNetwork(254);
                // The key takes unit address 0.
                BusDevice key = design.Room.CreateCBusDevice(TestInstallation.CatalogProduct("CB-KEY"), "Key", network, 0);

                design.Room.DeleteDevice(key);

                // After the delete, GetFreeDeviceAddress offers 0 again, so the deleted key no
                // longer holds it.
                Assert.Equal(0, CBusDesigner.GetFreeDeviceAddress());
            }
        }
    }
}
