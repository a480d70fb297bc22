using System.Linq;
using System.Threading;
using Welsaria.Peldenor.Core.Configuration;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Tests.Catalog;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Installation
{
    /// <summary>
    /// The link computation job: LinkComputer assigns the group addresses of the designed
    /// installation from the links recorded since the last computation.
    /// </summary>
    [Collection(LibraryManagerCollection.Name)]
    public class LinkComputationTests
    {
        [Fact]
        public void LinkComputationGivesTheGroupAddressesOfTheDesign()
        {
            using (var fixture = new TestInstallation().Design())
            {
                new LinkComputer(fixture.Installation).ComputeLinks(CancellationToken.None, null);

                // The push button's output and the input of the actuator channel that drives the
                // lamp share the first address (1/0/0) on the link. The scene, with only an
                // actuator, and the unlinked right button get none.
                var gas = ReadGroupAddresses();
                Assert.Equal(new[]
                    {
                        (fixture.Actuator.GetFunction("out1").Id, "on-off", 2048),
                        (fixture.PushButton.GetFunction("left").Id, "switch", 2048),
                    },
                    gas.Select(ga => (ga.FunctionId, ga.DatapointId, ga.Address)).OrderBy(ga => ga.Item2));
                Assert.All(gas, ga => Assert.Equal(fixture.Link.Id, ga.LinkId));
                Assert.All(new[] { fixture.PushButton, fixture.Actuator },
                    dev => Assert.Equal(BusDeviceCommState.Unconfigured, ReadDevice(dev.Id).CommState));

                // Nothing changed since: a second computation leaves the addresses as they are
                new LinkComputer(fixture.Installation).ComputeLinks(CancellationToken.None, null);
                Assert.Equal(gas.Select(ga => ga.Address), ReadGroupAddresses().Select(ga => ga.Address));

                // An address whose link is set twice before Save is still found by its stored link
                var lamp = gas[0];
                lamp.LinkId = 0;
                lamp.LinkId = fixture.Link.Id;
                lamp.Name = "Lamp";
                lamp.Save();
                Assert.Equal("Lamp", ReadGroupAddresses().Single(ga => ga.FunctionId == lamp.FunctionId).Name);
            }
        }

        private static GroupAddress[] ReadGroupAddresses()
        {
            // A fresh installation object: the one of the fixture caches what it has read
            return Design.InstallationDesigner.GetInstallation().GetGroupAddresses().ToArray();
        }

        private static BusDevice ReadDevice(int id)
        {
            var dev = new BusDevice();
            dev.LoadFromId(id);
            return dev;
        }
    }
}
