/*
 * Runs the Modbus, Zigbee and controller configurators on a fresh ConfigurationDesign in each
 * test, disposing it at the end. The design's constructor has already linked the three buses and
 * computed the addresses. Each test reads the shared group address from the KNX channel and
 * expects to find that same value in the other configurators' output. The class is in the
 * LibraryManager collection because the design loads the static library.
 */
using System.Linq;
using Welsaria.Peldenor.Core.Configuration.Controller;
using Welsaria.Peldenor.Core.Configuration.Modbus;
using Welsaria.Peldenor.Core.Configuration.Zigbee;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Tests.Catalog;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Configuration
{
    /// <summary>
    /// The configurators of the Modbus, Zigbee and controller devices on ConfigurationDesign,
    /// whose one link shares a group address between the three buses.
    /// </summary>
    [Collection(LibraryManagerCollection.Name)]
    public class ConfiguratorTests
    {
        [Fact]
        public void ModbusInstructionsShowTheAddressAndTheParameters()
        {
            using (var design = new ConfigurationDesign())
            {
                var configurator = new ModbusConfigurator(design.Modbus);
                // The instructions are sorted by Order, so the Modbus address instruction comes
                // first and the parameter instruction second.
                var instructions = design.Modbus.GetInstructions().OrderBy(i => i.Order).ToList();

                // The 7 is the Modbus address the design gave the fan relay.
                Assert.Equal("Adresse Modbus : 7", configurator.GetInstructionDescription(instructions[0]));
                Assert.Equal("mode = on", configurator.GetInstructionDescription(instructions[1]));
            }
        }

        [Fact]
        public void ZigbeeDatapointsCarryTheLinkGroupAddressAndParametersTheirEndpoint()
        {
            using (var design = new ConfigurationDesign())
            {
                // The link's single group address is read from the KNX channel. The other buses
                // must carry that same value.
                int address = Assert.Single(design.Knx.GetFunction("ch1").GetGroupAddresses(false)).Address;
                var configurator = new ZigbeeConfigurator(design.Zigbee);

                var datapoint = Assert.Single(configurator.GetDatapoints());
                Assert.Equal("6", datapoint.Id);
                Assert.Equal(address, Assert.Single(datapoint.GroupAddresses).Address);
                // The device's parameter with its own endpoint, then the channel's with the channel's
                Assert.Equal(new (string, int, int?, int)[] { ("16", 6, 2, 50), ("17", 8, 1, 0) },
                    configurator.GetParameters().Select(p => (p.Id, p.ClusterId, p.EndPoint, p.Value)));
            }
        }

        [Fact]
        public void TheControllerRoutesTheSharedAddressAndSupervisesTheActuators()
        {
            using (var design = new ConfigurationDesign())
            {
                int address = Assert.Single(design.Knx.GetFunction("ch1").GetGroupAddresses(false)).Address;
                var configurator = new ControllerConfigurator(design.Controller);

                // The controller routes exactly one group address, the shared one.
                Assert.Equal(address, Assert.Single(configurator.GetGroupAddresses()).GroupAddress.Address);
                var widgets = configurator.GetWidgets().ToList();
                Assert.Equal(2, widgets.Count);
                // Both widgets bind their "state" object to the shared address.
                Assert.All(widgets, w => Assert.Equal(address, w.Objects["state"]));
                ControllerModbusDevice modbus = Assert.Single(configurator.GetModbusDevices());
                // Slave 7 and the name Fan are the address and name that the design gave the
                // Modbus relay.
                Assert.Equal(("relay-profile", 7, "Fan"), (modbus.Profile, modbus.Slave, modbus.Name));
                ControllerModbusMapping mapping = Assert.Single(modbus.Mappings);
                // The single mapping ties the shared bus address to register 100.
                Assert.Equal((address, 100), (mapping.BusAddress, mapping.RegisterAddress));
            }
        }
    }
}
