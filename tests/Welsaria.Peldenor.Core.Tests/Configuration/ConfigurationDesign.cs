using System;
using System.IO;
using System.Threading;
using Welsaria.Peldenor.Core.Configuration;
using Welsaria.Peldenor.Core.Design;
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Model;
using Welsaria.Peldenor.Core.Tests.Installation;

namespace Welsaria.Peldenor.Core.Tests.Configuration
{
    /// <summary>
    /// A test installation whose library also holds the configuration package beside this file
    /// (Configuration/TestLibrary: products of each bus with their bus data, and the connection
    /// codes with C-Bus lighting, which replace the catalog test library's), designed as a
    /// caller would: in a room, a Zigbee push button linked to a KNX switch actuator and to a
    /// Modbus relay (at address 7), and a controller; then the group addresses are computed.
    /// </summary>
    public sealed class ConfigurationDesign : IDisposable
    {
        public TestInstallation Fixture { get; }
        public Model.Installation Installation => Fixture.Installation;
        public Domain Room { get; }
        public BusDevice Knx { get; private set; }
        public BusDevice Modbus { get; private set; }
        public BusDevice Zigbee { get; private set; }
        public BusDevice Controller { get; private set; }

        public ConfigurationDesign(bool design = true)
        {
            Fixture = new TestInstallation();
            string library = Path.Combine(Fixture.Folder, "configuration-library");
            Directory.CreateDirectory(library);
            foreach (string folder in new[] { "Catalog", "Installation", "Configuration" })
            {
                foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder, "TestLibrary")))
                {
                    if (!Path.GetFileName(file).StartsWith("catalog."))
                        File.Copy(file, Path.Combine(library, Path.GetFileName(file)), true);
                }
            }
            LibraryManager.LoadDirectory(library);
            Room = Installation.CreateBuilding("House").CreateChild("Ground floor").CreateChild("Room");
            if (design)
                Design();
        }

        private void Design()
        {
            Line line = Installation.CreateLine(LineDesigner.StringToAddress("1.1"));
            Knx = Room.CreateKnxDevice(TestInstallation.CatalogProduct("KNX-SW-1"), "Light", line, 1);
            Modbus = Room.CreateModbusDevice(TestInstallation.CatalogProduct("MB-RELAY"), "Fan", 7);
            Zigbee = Room.CreateZigbeeDevice(TestInstallation.CatalogProduct("ZB-PB"), "Wall switch");
            Controller = Room.CreateBusDevice(TestInstallation.CatalogProduct("CTRL"), "Controller");

            Link link = Room.CreateLink("Light and fan");
            link.CreateConnection(new BusLinkMember(Zigbee.GetFunction("left")), new BusLinkMember(Knx.GetFunction("ch1")));
            link.AddConnectionMember(new BusLinkMember(Modbus.GetFunction("out1")));
            new LinkComputer(Installation).ComputeLinks(CancellationToken.None, null);
        }

        public void Dispose()
        {
            Fixture.Dispose();
        }
    }
}
