using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Report;
using Welsaria.Peldenor.Core.Tests.Catalog;
using Welsaria.Peldenor.Core.Tests.Installation;
using Xunit;

namespace Welsaria.Peldenor.Core.Tests.Report
{
    /// <summary>
    /// The report data job: ReportBuilder gives the XML data of a designed installation's report.
    /// </summary>
    [Collection(LibraryManagerCollection.Name)]
    public class ReportDataTests
    {
        [Fact]
        public void TheReportDataOfADesignListsItsRoomsDevicesAndLinks()
        {
            using (var fixture = new TestInstallation().Design())
            {
                var report = new ReportBuilder(fixture.Installation);
                report.Metadata["customer"] = "Smith";

                XmlDocument xml = report.BuildData(dev => true);

                Assert.Equal("Smith", xml.SelectSingleNode("/report/metadata/customer").InnerText);
                // The bus devices on their line, with their room (or panel)
                Assert.Equal(new[] { "Push button@Living room", "Actuator@Panel" }, Select(xml, "/report/topology/line[@name='1.1']/segment/device"));
                // The lamp: in its room, wired to the actuator in the panel, linked to the push button
                Assert.Equal("Living room", xml.SelectSingleNode("/report/powerDevicesInventory/domain[device/@type='LAMP-230']/@name").Value);
                Assert.Equal(new[] { "Ceiling light@Living room" }, Select(xml, "/report/panels/panel[@name='Panel']/device[@name='Actuator']/channel[@name='out1']/connectedDevice"));
                Assert.Equal(new[] { "Ceiling light@Living room" }, Select(xml, "/report/links/domain[@name='Living room']/device[@name='Push button']/channel[@name='left']/linkedChannel"));
                // The scene and the value it gives the actuator's second channel
                Assert.Equal(new[] { "Actuator/out2@Panel" }, Select(xml, "/report/scenes/scene[@name='Evening']/output[value/@value='1']"));
            }
        }

        private static string[] Select(XmlDocument xml, string xpath)
        {
            return xml.SelectNodes(xpath).Cast<XmlElement>().Select(e => e.GetAttribute("name") + "@" + e.GetAttribute("domain")).ToArray();
        }
    }
}
