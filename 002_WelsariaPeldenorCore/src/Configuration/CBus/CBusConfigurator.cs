using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;

using NLog;

using Welsaria.Peldenor.Core.Library;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.Products.CBus;
using Welsaria.Peldenor.Core.Model;

namespace Welsaria.Peldenor.Core.Configuration.CBus
{
  /// <summary>
  /// Allows configuring the C-Bus network using the SMode-equivalent settings.
  /// Settings are selected to reproduce the decisions made by the user in SMode as much as possible.
  /// In the end, every widget with a physical device is associated to a group address unique to this widget.
  /// If unsure, play with the SMode settings to understand their impact and match the same settings here!
  /// 
  /// In order to use this API, create an instance of `CBusConfigurator` and call `BuildProject`.
  /// This will build a CGate-compatible XML project representing the currently loaded installation.
  /// </summary>
  /// 
  /// ## Configurator setup
  /// 
  ///   1. The constructor of the `CBusConfigurator` takes an `Installation` object, as well as a function returning a template mapping property names to IDs,
  ///      for a given unit type and catalog number, as loaded on CGate.
  /// 
  ///   2. Propert generation is customizable by assigning delegates to the GetXXXName properties (GetApplicationName, GetGroupName, GetUnitName).
  ///      They are optional and have defaults defined.
  /// 
  ///   3. A C-Bus network is defined as a set of devices on the same bus topology; other devices are ignored.
  /// 
  /// 
  /// ## Project generation
  /// 
  ///   1. The main loop enumerates the networks and calls `GetNetwork` on each: 
  /// 
  ///        -> `GetNetwork`:
  ///           -> creates a network using the sub-delegates.
  ///           -> Enumerates BusDevices for the network and calls `GetUnit` on each:
  /// 
  ///              -> `GetUnit`: 
  ///                 -> Uses the `Product` defined for the device (physical); 
  ///                 -> delegate defined in `CBusConfigurator` that must provide a template of unit properties (it uses the CGate file).
  /// 
  ///   2. Unit properties are built as follows:
  /// 
  ///            1. GroupAddress:     the first group address of each function;
  ///            2. Application:      the application parts of those group addresses (at most 2);
  ///            3. Other properties: the parameter values mapped by the product and its channels.
  public class CBusConfigurator
  {
    private static Logger LOG = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The delegate for the unit property template ID provider.
    /// </summary>
    public delegate IDictionary<string, int> GetUnitPropertyTemplateDelegate(string unitType, string catalogNumber);

    /// <summary>
    /// The project and all applications are at the netowrk level.
    /// Any property related to project and applications is taken from the Installation.
    /// </summary>
    private Installation m_inst;
    private IEnumerable<CGateApplication> m_applications;
    private GetUnitPropertyTemplateDelegate m_unitPropertyTemplateProvider;
    private Dictionary<String, IDictionary<string, int>> m_unitPropertyTemplates;

    /// <summary>
    /// The constructor sets the Installation and the unit property template provider.
    /// </summary>
    /// <param name="inst"> The Installation.</param>
    /// <param name="unitPropertyTemplateProvider">The provider of the template IDs for unit properties.</param>
    public CBusConfigurator(Installation inst, GetUnitPropertyTemplateDelegate unitPropertyTemplateProvider)
    {
      m_inst = inst;
      m_unitPropertyTemplateProvider = unitPropertyTemplateProvider;
      m_unitPropertyTemplates = new Dictionary<string, IDictionary<string, int>>();
    }

    /// <summary>
    /// This method is the main logic and will:
    /// <list type="number">
    /// <item><description>enumerate all networks and call `GetNetwork` for each of them;</description></item>
    /// </list>
    /// </summary>
    /// <returns>The project</returns>
    public CGateProject BuildProject()
    {
      // GetProjectName is filled in lazily here so a caller can assign it any time before
      // BuildProject; once set, this default is never applied again, even on later calls.
      if (GetProjectName == null)
      {
        GetProjectName = () => m_inst.Contract;
      }

      // Applications are built once per project from every group address of the installation, so
      // every network receives the same application list.
      m_applications = GetApplications();

      // Description keeps the full contract text, while Name is the same text (by default)
      // upper-cased and cut to 8 characters.
      return new CGateProject
      {
        Name = GetValidProjectName(GetProjectName()),
        Description = m_inst.Contract,
        Networks = m_inst.GetCBusNetworks().Select(n => GetNetwork(n)).ToList()
      };
    }

    /// <summary>
    /// This method set all the parameters of a network and will call GetUnit for each device of the network, returning that as well.
    /// </summary>
    /// <param name="network"> The Cgate network to build.</param>
    /// <returns>The network.</returns>
    private CGateNetwork GetNetwork(CBusNetwork network)
    {
      CGateNetwork networkGate = new CGateNetwork();

      networkGate.Address = network.Address;
      networkGate.Name = GetValidNetworkName(GetNetworkName(network));
      networkGate.Applications = m_applications;
      // Units are built in device order; each unit's properties are computed immediately because
      // ToList forces the Select.
      networkGate.Units = network.GetDevices(BusType.CBus).Select(d => GetUnit(d)).ToList();

      // Every network gets exactly one interface, always of type CNI; the other interface types
      // are never produced here.
      networkGate.NetworkInterfaces = new CGateNetworkInterface[]{ new CGateNetworkInterface { InterfaceType = CGateNetworkInterfaceType.CNI } };

      return networkGate;
    }

    /// <summary>
    /// This function builds the applications.
    /// </summary>
    /// <returns> C-Gate applications.</returns>
    private IEnumerable<CGateApplication> GetApplications()
    {
      List<CGateApplication> appGateList = new List<CGateApplication>();

      // Group addresses are bucketed by their high byte: 0x3805 and 0x38A0 share the key 0x3800,
      // so both fall in application 0x38 (56).
      foreach (var group in m_inst.GetGroupAddresses(false, false, false, false)
                                  .GroupBy(ga => ga.Address & 0xFF00))
      {
        // The key already holds only the high byte, so shifting by 8 yields the application
        // number, e.g. 0x3800 becomes 56.
        int app = (group.Key >> 8) & 0xFF;
        CGateApplication appGate = new CGateApplication
        {
          Address = app,
          Name = GetValidCGateName(GetApplicationName(app), 32, app.ToString()),
          Groups = group.GroupBy(ga => ga.Address & 0x00FF)
                        .Select(gaGroup => new CGateGroup
                        {
                          Address = gaGroup.Key,
                          Name = GetValidCGateName(GetGroupName(gaGroup), 32, gaGroup.Key.ToString())
                        }).ToList()
        };

        appGateList.Add(appGate);
      }

      return appGateList;
    }

    /// <summary>
    /// This method set the parameters of an unit and calls SetUnitProperty if the unit has properties.
    /// </summary>
    /// <param name="device"> The device to select.</param>
    /// <returns> Unit for C-Gate.</returns>
    private CGateUnit GetUnit(BusDevice device)
    {
      // These casts throw if the device's product, catalog entry or physical device is not the
      // C-Bus variant, so only C-Bus devices may reach here.
      CBusProduct cbusProduct = (CBusProduct)device.Product.Extension;
      CBusCatalogEntry cbusCent = (CBusCatalogEntry)device.CatalogProduct.Extension;
      CBusDevice physDevice = (CBusDevice)device.PhysicalDevice;

      CGateUnit unitGate = new CGateUnit
      {
        UnitType = cbusProduct.UnitType,
        CatalogNumber = cbusCent.CatalogNumber,
        Address = physDevice.Address.GetValueOrDefault(255),
        PartName = GetValidCGateName(GetUnitName(device), 32, device.Id.ToString()),
        Serial = physDevice.SerialNumber,
        UnitProperties = GetUnitProperties(device),
        Source = device
      };

      return unitGate;
    }

    /// <summary>
    /// This method sets the properties of the unit.
    /// </summary>
    /// <param name="device"> The device to select.</param>
    /// <returns> List of CGate Units.</returns>
    private IEnumerable<CGateUnitProperty> GetUnitProperties(BusDevice device)
    {
      List<CGateUnitProperty> properties = new List<CGateUnitProperty>();
      
      // Pre-load all device data once.
      device.WithCache();
      
      var cbusProduct = (CBusProduct)device.Product.Extension;
      
      // The relevant unit property template derived from the products and catalog
      // entries are static. We can therefore cache the resulting template IDs.
      var cbusCent = (CBusCatalogEntry)device.CatalogProduct.Extension;
      // The cache key combines unit type and catalog number, so the provider is called once per
      // distinct pair for the life of this configurator.
      var key = $"{cbusProduct.UnitType}|{cbusCent.CatalogNumber}";
      IDictionary<String, int> template;
      if(!m_unitPropertyTemplates.TryGetValue(key, out template)) 
      {
        template = m_unitPropertyTemplateProvider(cbusProduct.UnitType, cbusCent.CatalogNumber);
        m_unitPropertyTemplates[key] = template;
      }

      // Iterate the template to determine the applicable IDs per unit 
      // property.
      var allUnitProperties = cbusProduct.Properties;
      
      // Properties missing from the template are logged and skipped rather than failing the whole
      // unit; a null value from the provider adds nothing.
      void ApplyPropertyIfTemplateContainsIt(string propertyName, Func<string, string> valueProvider) 
      {
        // Get the template property ID if we have a value for it.
        int id;
        if(template.TryGetValue(propertyName, out id)) 
        {
          // If the value is not `null`, set it.
          var value = valueProvider(propertyName);
          if(value != null) 
          {
            properties.Add(new CGateUnitProperty 
            {
              UnitPropertyTemplateId = id,
              Value = value
            });
          } 
        }
        else
        {
          LOG.Error($"{device.Domain.GetShortPath(false, "/")} - {device.Name}: {propertyName} not found in the template for {cbusProduct.UnitType}");
        }
      }

      // First throws if the product defines no "GroupAddress" property, so every C-Bus product
      // must declare one.
      var valueBuilder = new PropertyValueBuilder(
        allUnitProperties.First(p => p.Name == "GroupAddress"));

      var groupAddresses = new List<int>();
      foreach (BusFunction function in device.GetFunctions())
      {         
        // Only the first distinct address of each function is used; 0 means the function has no
        // group address and it is skipped.
        var groupAddr = function.GetGroupAddresses(false).Select(ga => ga.Address).Distinct().FirstOrDefault();
        if (groupAddr == 0)
        {
          continue;
        }
        groupAddresses.Add(groupAddr);

        // Find the mapping parameter corresponding to "GroupAddress".
        var parameter = ((CBusChannel)function.Channel.Extension).Parameters.Where(p => (p.PropertyName ?? p.Parameter.Id) == "GroupAddress").Select(p => p.Index).First();
        // Only the low byte is stored here, e.g. 0x3805 gives "5", which the builder writes as
        // "05" for an Int property.
        valueBuilder.AddValue(parameter, (groupAddr & 0xFF).ToString());
      }

      // Application is written only when at least one group address was found; otherwise both
      // properties keep their template defaults.
      if(groupAddresses.Count > 0)
      {
        // "GroupAddress" is a case of a plain value `CGateUnitProperty`.
        ApplyPropertyIfTemplateContainsIt("GroupAddress", (prop) => valueBuilder.Build());

        // Determine the applications.
        valueBuilder = new PropertyValueBuilder(
          allUnitProperties.First(p => p.Name == "Application"));

        // Only allow values different than FF if they are 2 at most (because we only have 2 application params).
        var apps = groupAddresses.Select(a => (a >> 8) & 0xFF).Distinct().ToList();
        // Applications fill positions 0 and 1 in first-seen order; with three or more, nothing is
        // written and the case is only logged.
        if (apps.Count <= 2)
        {
          int pos = 0;
          foreach (var app in apps) 
          {
            valueBuilder.AddValue(pos, app.ToString());
            pos ++;
          }

          // "Application" is a case of a plain value `CGateUnitProperty`.
          ApplyPropertyIfTemplateContainsIt("Application", (prop) => valueBuilder.Build());
        }
        else
        {
          LOG.Error($"{device.Domain.GetShortPath(false, "/")} - {device.Name}: more than 2 applications found: {String.Join(" ", apps)}"); 
        }
      }

      // Get a list of all CBusParameter for the device of all its functions. 

      // The device itself.
      var mappings = new List<IEnumerable<CBusParameter>> { cbusProduct.Parameters };

      // All its functions.
      foreach (var function in device.GetFunctions()) 
      {
        mappings.Add(((CBusChannel)function.Channel.Extension).Parameters);
      }

      // GroupAddress and Application were handled above and are excluded so they are not
      // overwritten by plain parameter mappings.
      foreach (var prop in allUnitProperties.Where(p => p.Name != "GroupAddress" && p.Name != "Application")) 
      {
        // Find the mappings that are relevant to this property. If the property only applies to another unit
        // than this one, `mapping` will be empty because nothing will have `prop.Name` as `PropertyName`. 
        // 
        // For the query lambda to preserve the "local variable" context, use a reference type to share `prop`'s value.
        var capturedProp = prop;
        ApplyPropertyIfTemplateContainsIt(prop.Name, (cbusPropName) => {
          // Collect all parameter values matching the CBusPropertyName from this product (first level) ...
          var propValueBuilder = new PropertyValueBuilder(capturedProp);
          var matchingMappings =  mappings
            .SelectMany((ps) => ps)
            .Where(p => (p.PropertyName ?? p.Parameter.Id) == cbusPropName);
          foreach (var mapping in matchingMappings) 
          {
            BusParameter parameter;
            // A mapping owned by the product reads the device's own parameters; otherwise it reads
            // the parameters of the function whose channel matches.
            if(mapping.ProductOrChannel is Library.Products.Product) 
            {
              // match product params or function params
              parameter = device
                .GetParameters(true)
                .FirstOrDefault(p => p.DefinitionId == mapping.Parameter.Id);
            } 
            else 
            {
              var function = ((BusFunction)device
                .GetFunctions()
                .FirstOrDefault(f => f.Channel.Id == ((Library.Products.Channel)mapping.ProductOrChannel).Id))?
                .WithCache();
              parameter = function?
                .GetParameters(true)
                .FirstOrDefault(p => p.DefinitionId == mapping.Parameter.Id);
            }
            // A missing function or parameter yields null, which AddValue ignores, leaving that
            // index to take the default in Build.
            var value = parameter?.Value;
            propValueBuilder.AddValue(mapping.Index, value);
          }

          // Build the value now.
          return propValueBuilder.Build();
        });
      }
      return properties;
    }

    /// <summary>
    /// This function is used to save the properties of a device after a successful configuration.
    /// </summary>
    /// <param name="device"> The device containing the new properties.</param>
    public void ApplySuccess(BusDevice device)
    {
      // Both state changes go in one transaction so a failure in either leaves neither stored; the
      // exception is rethrown after rollback.
      DB.Db.BeginTrans();
      try
      {
        Design.BusDeviceDesigner.SetBusState(device, BusDeviceBusState.Configured, false);
        Design.BusDeviceDesigner.SetCommState(device, BusDeviceCommState.Configured, true);
        DB.Db.CommitTrans();
      }
      catch (Exception)
      {
        DB.Db.RollbackTrans();
        throw;
      } 
    }

    /// <summary>
    /// This function is used to reset from the database the old properties of the device in case of a failed configuration.
    /// </summary>
    /// <param name="device"> The device to reset.</param>
    public void ApplyFailure(BusDevice device)
    {
      // Mirrors ApplySuccess with Unconfigured states; both changes are committed together or
      // rolled back together.
      DB.Db.BeginTrans();
      try
      {
        Design.BusDeviceDesigner.SetBusState(device, BusDeviceBusState.Unconfigured, false);
        Design.BusDeviceDesigner.SetCommState(device, BusDeviceCommState.Unconfigured, true);
        DB.Db.CommitTrans();
      }
      catch (Exception)
      {
        DB.Db.RollbackTrans();
        throw;
      } 
    }

    /// <summary>
    /// Provides building of a property value string taking the CGate property type into account.
    /// It basically transform the group address into its C-Bus property version (basically 1 or 2 bytes as hex string) and uses default values for
    /// all other indices.
    /// </summary>
    private class PropertyValueBuilder
    {
      private CBusUnitProperty m_def;
      private string[] m_result;

      public PropertyValueBuilder(CBusUnitProperty def)
      {
        m_def = def;
        // The result holds one slot per element of the property (Size); indices passed to AddValue
        // must be below Size or indexing throws.
        m_result = new string[m_def.Size];
      }

      public void AddValue(int index, string value)
      {
        if (value == null)
        {
          return;
        }
        switch (m_def.Type)
        {
          case CBusUnitProperty.CBusPropertyType.Int:
            // Int values are parsed as decimal and written as at least two uppercase hex digits,
            // e.g. "56" becomes "38"; non-numeric text throws FormatException.
            m_result[index] = int.Parse(value).ToString("X2");
            break;
          case CBusUnitProperty.CBusPropertyType.Bool:
            // Only the exact text "1" counts as true; any other value becomes "False".
            m_result[index] = ((value == "1") ? "True" : "False");
            break;
          default:
            m_result[index] = value;
            break;
        }
      }

      public string Build()
      {
        // Empty slots are filled with the default, passed through AddValue, so the default is
        // formatted by type too.
        int defaultsCount = 0;
        for (int i = 0; i < m_result.Length; i++)
        {
          if (m_result[i] == null)
          {
            AddValue(i, m_def.DefaultValue);
            defaultsCount++;
          }
          else if (m_result[i] == m_def.DefaultValue)
          {
            // This compares against the raw default, so for Int or Bool types a formatted value
            // may not match it and will not count as a default.
            defaultsCount++;
          }
        }
        // When every slot equals the default, null is returned, so the property is omitted instead
        // of written with default values.
        if (defaultsCount == m_result.Length)
        {
          return null;
        }
        if (m_result.Length > 1)
        {
          // Multi-slot properties are joined with spaces, e.g. two applications 56 and 202 give
          // "38 CA".
          return String.Join(" ", m_result);
        }
        return m_result[0];
      }
    }



    /// <summary>
    /// The delegate for the project name provider.
    /// </summary>
    public Func<string> GetProjectName { get; set; }

    /// <summary>
    /// The delegate for the network name provider.
    /// </summary>
    public Func<CBusNetwork, string> GetNetworkName { get; set; } = network => network.Name ?? $"Network {network.Address}";

    /// <summary>
    /// The delegate for the application name provider.
    /// </summary>
    public Func<int, string> GetApplicationName { get; set; } = address => $"Application {address}";

    /// <summary>
    /// The delegate for the group name provider.
    /// </summary>
    public Func<IEnumerable<GroupAddress>, string> GetGroupName { get; set; } = gas => $"Group {gas.First().Address & 0xFF}";

    /// <summary>
    /// The delegate for the unit name provider.
    /// </summary>
    public Func<BusDevice, string> GetUnitName { get; set; } = device => device.Name;

    /// <summary>
    /// Returns a C-Gate compatible version of the project name.
    /// </summary>
    public static string GetValidProjectName(string name)
    {
      return GetValidCGateName(name, 8, "PROJECT");
    }

    /// <summary>
    /// Returns a C-Gate compatible version of the network name.
    /// </summary>
    public static string GetValidNetworkName(string name)
    {
      return GetValidCGateName(name, 32, "NETWORK");
    }

    /// <summary>
    /// Returns a C-Gate compatible version of the given name, fitting in the given length.
    /// </summary>
    private static string GetValidCGateName(string name, int maxLength, string defaultName)
    {
      if (String.IsNullOrWhiteSpace(name))
      {
        return defaultName;
      }
      // The name is upper-cased, then cut to maxLength, then any character outside space through
      // backquote becomes '?'; blank input returns defaultName.
      return new String(name.ToUpper().Substring(0, Math.Min(maxLength, name.Length)).Select(c => (' ' <= c && c <= '`') ? c : '?').ToArray());
    }
  }
}
