using System;
using System.Xml.Serialization;

using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Configuration.CBus
{
  /// <summary>The CGate high-level network interface type.</summary>
  public enum CGateNetworkInterfaceType 
  {
    /// <summary>
    /// The numeric values are explicit so the interface type keeps a fixed number independent of
    /// declaration order.
    /// </summary>
    PCI = 0,
    SERIAL = 1,
    CNI = 2,
    WISER = 3,
    WISERPRO = 4,
    BRIDGE = 5,
    BRIDGEW = 6
  }

  /// <summary>
  /// The base of all CGate objects.
  /// </summary>
  public class CGateObject
  {
    /// <summary> The id of the object.</summary>
    public int Id { get; set; }

    /// <summary> The version of the object.</summary>
    public int Version { get; set; }
  }

  /// <summary>
  /// This class defines a CGate project.
  /// </summary>
  public class CGateProject: CGateObject
  {
    /// <summary> The name of the project.</summary>
    public string Name { get; set; }

    /// <summary> The description of the project.</summary>
    public string Description { get; set; }

    /// <summary> The networks inclued in the configuration.</summary>
    public System.Collections.Generic.IEnumerable<CGateNetwork> Networks { get; internal set; }
  }

  /// <summary>
  /// This class defines a CGate network.
  /// </summary>
  public class CGateNetwork: CGateObject
  {
    /// <summary> The address of the network.</summary>
    public int Address { get; internal set; }

    /// <summary> The name of the network.</summary>
    public string Name { get; set; }

    /// <summary> The network interface information.</summary>
    public System.Collections.Generic.IEnumerable<CGateNetworkInterface> NetworkInterfaces { get; internal set; }

    /// <summary> The list of CGate units for this network. Each unit is contained in one network and represents a single device. </summary>
    public System.Collections.Generic.IEnumerable<CGateUnit> Units { get; internal set; }
        
    /// <summary> The list of CGate applications for this network. </summary>
    public System.Collections.Generic.IEnumerable<CGateApplication> Applications { get; internal set; }
  }

  /// <summary>
  /// This object defines the network interface.
  /// </summary>
  public class CGateNetworkInterface: CGateObject
  {
    /// <summary> This value contains the interface of the high-level networking software between the computer network and its C-Bus ports: C-Bus PCI cards or serial adaptors used with hand-held symbols.</summary>
    public CGateNetworkInterfaceType InterfaceType { get; internal set; }
  }

  /// <summary>
  /// This object defines a C-Bus unit.
  /// </summary>
  public class CGateUnit: CGateObject
  {
    /// <summary> The unit type as defined in the CBus.XML file.</summary>
    public string UnitType { get; internal set; }

    /// <summary> The catalog number.</summary>
    public string CatalogNumber { get; internal set; }

    /// <summary> The firmware version.</summary>
    public string FirmwareVersion { get; internal set; }

    /// <summary> The address assigned to the unit</summary>
    public int Address { get; internal set; }

    /// <summary> The assigned serial number.</summary>
    public string Serial { get; internal set; }

    /// <summary> From the manual: The partName is a name assigned uniquely to each group address. It can be up to 32 characters.</summary>
    public string PartName { get; set; }

    /// <summary> The device associated from which the unit is built.</summary>
    public BusDevice Source { get; set; }

    /// <summary> The properties associated to the unit.</summary>
    public System.Collections.Generic.IEnumerable<CGateUnitProperty> UnitProperties { get; internal set; }
  }

  /// <summary>
  /// This object defines a unit property.
  /// </summary>
  public class CGateUnitProperty: CGateObject
  {
    /// <summary> The unit property template id.</summary>
    public int UnitPropertyTemplateId { get; internal set; }

    /// <summary> The unit property value.</summary>
    public string Value { get; internal set; }
  }

  /// <summary>
  /// This object defines a C-Gate application (by address) and its groups.
  /// </summary>
  public class CGateApplication: CGateObject
  {
    /// <summary> The address of the application</summary>
    public int Address { get; internal set; }

    /// <summary>The name of the application.</summary>
    public string Name { get; set; }

    /// <summary> The group address for this application.</summary>
    public System.Collections.Generic.IEnumerable<CGateGroup> Groups { get; internal set; }
  }

  /// <summary>
  /// This object defines a group address with the C-Bus representation.
  /// </summary>
  public class CGateGroup: CGateObject
  {
    /// <summary> The group C address derived from the original group address.</summary>
    public int Address { get; internal set; }

    /// <summary> The name of the group address.</summary>
    public string Name { get; set; }
  }
}
