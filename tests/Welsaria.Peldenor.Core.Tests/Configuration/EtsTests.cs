/*
 * Tests KNX configuration on a ConfigurationDesign through the ETS project that EtsProjectManager
 * holds. SModeConfigurator records the device, its parameters and links in that project, and its
 * download then fails for lack of a bus interface. EtsProjectGenerator writes the building tree,
 * and a validation network access fails the same way. Each test disposes its design, and the class
 * belongs to the LibraryManager collection so that it never runs in parallel with other tests
 * sharing that static state.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ets;
using Welsaria.Peldenor.Core.Configuration.SMode;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Tests.Catalog;
using Welsaria.Peldenor.Core.Validation;
using Welsaria.Peldenor.Core.Validation.SMode;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Configuration
{
    /// <summary>
    /// KNX/ETS on ConfigurationDesign, through the ETS stand-in (stubs/Ets), which keeps what it
    /// is given and has no bus interface.
    /// </summary>
    [Collection(LibraryManagerCollection.Name)]
    public class EtsTests
    {
        [Fact]
        public async Task TheDeviceIsConfiguredInTheProjectThenTheDownloadFindsNoBusInterface()
        {
            using (var design = new ConfigurationDesign())
            {
                // Assert.Single checks that ch1 has exactly one group address; that address is
                // later matched against the ETS link.
                int address = Assert.Single(design.Knx.GetFunction("ch1").GetGroupAddresses(false)).Address;
                var configurator = new SModeConfigurator(design.Knx);

                // The configure call must fail, yet the project is read afterwards, so the device
                // is recorded before the download step is reached.
                await Assert.ThrowsAsync<BusInterfaceNotAvailableException>(
                    () => configurator.ConfigureAsync(true, true, false, CancellationToken.None, null));

                // Project devices are keyed by the device id as a string.
                EtsProject.Device device = EtsProjectManager.Project.Devices[design.Knx.Id.ToString()];
                Assert.Equal(("M-00C8_A-0001-10-1234.knxprod", "Light", ((SModeDevice)design.Knx.PhysicalDevice).Ia.Value),
                    (device.H2p, device.Name, device.IndividualAddress));
                // The parameters are sorted by key, so the check does not depend on the order the
                // project keeps them in.
                Assert.Equal(new[] { ("P-0", "1"), ("P-1", "0") }, device.Parameters.Select(p => (p.Key, p.Value)).OrderBy(p => p.Key));
                EtsProject.Link link = Assert.Single(device.Links);
                Assert.Equal((1, address, false), (link.Sid, link.GroupAddress, link.IsSending));
                // The failed download does not stop the configurator from reporting itself ready.
                Assert.True(await configurator.IsReadyAsync());
            }
        }

        [Fact]
        public async Task TheProjectHoldsTheBuildingWithTheDeviceInItsRoom()
        {
            using (var design = new ConfigurationDesign())
            {
                await new EtsProjectGenerator(design.Installation).GenerateAsync(CancellationToken.None, null);

                var parts = EtsProjectManager.Project.BuildingParts;
                var names = new System.Collections.Generic.List<string>();
                // Walks up from the device's building part through ParentId until it is null, so
                // names run from innermost to outermost.
                for (string id = EtsProjectManager.Project.Devices[design.Knx.Id.ToString()].BuildingPart; id != null; id = parts[id].ParentId)
                    names.Add(parts[id].Name);
                Assert.Equal(new[] { "Room", "Ground floor", "House" }, names);
            }
        }

        [Fact]
        public async Task ABusTestFailsWhenNoBusInterfaceIsThere()
        {
            using (var design = new ConfigurationDesign())
            {
                var network = new ValidationNetworkAccess { SModeNetworkAccess = new SModeNetworkAccess() };

                await Assert.ThrowsAsync<BusInterfaceNotAvailableException>(() => network.CheckDevicePresenceAsync(design.Knx));
            }
        }
    }
}
