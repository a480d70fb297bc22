/*
 * Turns the installation held by a ReportBuilder into one XmlDocument for a report.
 * ReportDataBuilder reads the installation, metadata, separators and image ids from m_report.
 * BuildData adds a metadata block under the root "report" element, then calls one Generate method
 * per section in a fixed order, so that order is also the order of the sections in the output. The
 * hasValidTopology predicate supplied by the caller splits bus devices between their real lines
 * and a synthetic "!invalid!" line. The domain-based sections walk buildings and their children
 * recursively, calling WithCache on each domain, device, function or link before reading it.
 */
namespace Welsaria.Peldenor.Core.Report
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Xml;

	using Configuration.Controller;
	using Library.Catalog;
	using Library.Products;
	using Model;
	using Design;

	using IFunction = Peldenor.Core.Model.IFunction;

	/// <summary>
	/// Single-use producer: each BuildData call makes a new XmlDocument, and the builder keeps no
	/// state between calls other than the report it reads from.
	/// </summary>
	internal class ReportDataBuilder
	{
		/// <summary>
		/// Set once by the constructor; every section reads its data and its PathSeparator from
		/// here, so domain paths and "device + separator + function" names come out consistent
		/// across sections.
		/// </summary>
		private ReportBuilder m_report;

		#region Builder

		public ReportDataBuilder(ReportBuilder report)
		{
			m_report = report;
		}

		#endregion

		#region Public methods
		/// <summary>
		/// Metadata comes first, then the sections in call order; hasValidTopology is passed only
		/// to the topology section and is evaluated per device there.
		/// </summary>
		public XmlDocument BuildData(
			Func<BusDevice, bool> hasValidTopology)
		{
			XmlDocument doc = new XmlDocument();

			XmlElement report = doc.CreateElement("report");
			doc.AppendChild(report);

			XmlElement metadata = doc.CreateElement("metadata", report);

			// Each metadata key becomes an element name, so the keys must be valid XML names for
			// element creation to succeed.
			foreach (var pair in m_report.Metadata)
			{
				XmlElement elem = doc.CreateElement(pair.Key, metadata);
				elem.InnerText = pair.Value;
			}

			// A logo element is written only when the report has that logo; its text is the image
			// id the report assigns, not the image data.
			if (m_report.CompanyLogo != null)
			{
				XmlElement node = doc.CreateElement("companyLogo", metadata);
				node.InnerText = m_report.GetCompanyLogoImageId();
			}

			if (m_report.CorporateLogo != null)
			{
				XmlElement node = doc.CreateElement("corporateLogo", metadata);
				node.InnerText = m_report.GetCorporateLogoImageId();
			}

			// The same PathSeparator is used below for every domain short path and for the names
			// built by GetFunctionName.
			var sep = doc.CreateElement("pathSeparator", metadata);
			sep.InnerText = m_report.PathSeparator;

			sep = doc.CreateElement("entitiesSeparator", metadata);
			sep.InnerText = m_report.EntitiesSeparator;
			
			//shared/general info
			GenerateInventory(doc, report);
			GenerateTopology(doc, report, hasValidTopology);

			//power
			GeneratePowerDevicesInventory(doc, report);

			//panel
			GeneratePanels(doc, report);

			//links/scenes
			GenerateLinks(doc, report);
			GenerateScenes(doc, report);

			//user interface
			GenerateUserInterface(doc, report);

			return doc;
		}

		#endregion

		#region Private methods
		#region Inventory
		private void GenerateInventory(XmlDocument xml, XmlElement report)
		{
			XmlElement inventory = xml.CreateElement("inventory", report);

			// Devices are sorted into named groups by the first rule that matches: SpaceLYnk
			// before power supplies, then couplers, and only then by mounting. For example, a
			// DIN-mounted line coupler ends up in "couplers", not "panel".
			var busDevices = m_report.Installation.GetDevices(DeviceType.Bus).Cast<BusDevice>();

			var groups = busDevices.GroupBy(dev =>
				{
					if (dev.BusType == BusType.SpaceLYnk)
						return "controllers";

					if (dev.BusType == BusType.Tp1PowerSupply || dev.BusType == BusType.AuxiliaryPowerSupply)
						return "powerSupplies";

					if (BusDeviceDesigner.IsLineCoupler(dev)
						|| BusDeviceDesigner.IsIpCoupler(dev))
						return "couplers";

					return dev.CatalogProduct.Mounting == Mounting.Ambient ? "ambient" : "panel";
				})
				.OrderBy(group =>
				{
					// "controllers" and "couplers" both rank 4; OrderBy is stable, so those two
					// keep the order in which GroupBy first met them.
					switch (group.Key)
					{
						case "ambient":
							return 1;
						case "panel":
							return 2;
						case "powerSupplies":
							return 3;
						default:
							return 4;
					}
				});

			double totalConsumption = 0;
			double totalDin = 0;
			int totalQuantity = 0;

			foreach (var group in groups)
			{
				// Group elements
				XmlElement groupElem = xml.CreateElement(group.Key, inventory);

				// Group devices
				var devicesByModel = group.GroupBy(dev => BusDeviceDesigner.Model(dev));

				// Models within a group are sorted by model string. The label, DIN size and
				// consumption are taken from the first device of each model only and then
				// multiplied by the count.
				foreach (var devices in devicesByModel.OrderBy(group2 => group2.Key))
				{
					XmlElement elem = xml.CreateElement("device", groupElem);

					var dev = devices.First();
					var quantity = devices.Count();

					elem.SetAttribute("model", BusDeviceDesigner.Model(dev));
					elem.SetAttribute("label", LocalizationManager.Label(dev.CatalogProduct));
					elem.SetAttribute("quantity", quantity.ToString());

					totalQuantity += quantity;

					// DIN
					if (dev.CatalogProduct.Mounting == Mounting.DIN)
					{
						// For example, 3 devices with DinSize 2 give din="6", and 6 is added to
						// totalDin. Non-DIN devices carry no din attribute and add nothing.
						elem.SetAttribute("din", (quantity * dev.CatalogProduct.DinSize).ToString());
						totalDin += quantity * dev.CatalogProduct.DinSize;
					}

					// Consumption
					if (dev.BusType == BusType.SMode)
					{
						elem.SetAttribute("consumption", (quantity * BusDeviceDesigner.GetConsumption(dev)).ToString());
						totalConsumption += quantity * BusDeviceDesigner.GetConsumption(dev);
					}
				}
			}

			// Totals
			XmlElement total = xml.CreateElement("total", inventory);
			// Totals are always written, as zeros when the installation has no bus devices. The
			// double values are formatted with ToString, which uses the current culture's decimal
			// separator.
			total.SetAttribute("quantity", totalQuantity.ToString());
			total.SetAttribute("din", totalDin.ToString());
			total.SetAttribute("consumption", totalConsumption.ToString());
		}

		#endregion

		#region Topology

		private void GenerateTopology(
			XmlDocument xml,
			XmlElement report,
			Func<BusDevice, bool> hasValidTopology)
		{
			var topology = xml.CreateElement("topology", report);

			foreach (var line in m_report.Installation.GetLines())
			{
				// Each line writes an element only if it holds at least one device that passes
				// hasValidTopology.
				GenerateLine(xml, topology, line.WithCache(), hasValidTopology);
			}

			// Second pass over all bus devices of the installation: devices failing the predicate
			// are gathered regardless of their line and listed under one "!invalid!" line and
			// segment, which appear only when at least one such device exists.
			var devicesWithInvalidTopology = m_report.Installation.GetDevices(DeviceType.Bus).Cast<BusDevice>().Where(
				a => !hasValidTopology(a))
				.ToList();

			if (devicesWithInvalidTopology.Count > 0)
			{
				XmlElement lineElem = xml.CreateElement("line", topology);
				lineElem.SetAttribute("name", "!invalid!");

				XmlElement segmentElem = xml.CreateElement("segment", lineElem);
				segmentElem.SetAttribute("name", "!invalid!");

				GenerateTopologyDevices(xml, segmentElem, devicesWithInvalidTopology);
			}
		}

		private void GenerateLine(XmlDocument xml, XmlElement topology, Line line, Func<BusDevice, bool> hasValidTopology)
		{
			// Only valid devices are grouped by segment. A Tp1 power supply reads its segment from
			// Tp1PowerSupplyDevice; every other device is expected to carry an SModeDevice, and
			// the cast throws InvalidCastException for any other physical device type.
			var groups = line.GetDevices().Where(a => hasValidTopology(a)).GroupBy(
				device =>
				{
					if (device.BusType == BusType.Tp1PowerSupply)
					{
						var power = (Tp1PowerSupplyDevice)device.PhysicalDevice;
						return power.Segment;
					}

					var smode = (SModeDevice)device.PhysicalDevice;
					return smode.Segment;
				});

			// groups is a deferred query, so it is evaluated again in the foreach below; segments
			// appear in the order GroupBy first meets them.
			if (groups.Any())
			{
				XmlElement lineElem = xml.CreateElement("line", topology);

				lineElem.SetAttribute("name", LineDesigner.GetName(line));

				foreach (var group in groups)
				{
					XmlElement segment = xml.CreateElement("segment", lineElem);
					segment.SetAttribute("name", group.Key.ToString());

					// Is system?

					var systems = group.GroupBy(d =>
					{
						if (d.BusType == BusType.Tp1PowerSupply
						    || d.BusType == BusType.AuxiliaryPowerSupply
						    || BusDeviceDesigner.IsLineCoupler(d)
						    || BusDeviceDesigner.IsIpCoupler(d))
							return "system";

						return "device";
					});

					// Power supplies and couplers (key "system", rank 1) are written before
					// ordinary devices (rank 2) within each segment.
					foreach (var sub in systems.OrderBy(group2 => group2.Key == "system" ? 1 : 2))
					{
						GenerateTopologyDevices(xml, segment, sub);
					}
				}
			}
		}

		private void GenerateTopologyDevices(XmlDocument xml, XmlElement segment, IEnumerable<BusDevice> devices)
		{
			// Sort key is domain path + "|" + device name. With separator "/", "B1/F1|Relay" sorts
			// before "B1/F2|Dimmer", so devices are ordered by domain first and by name within a
			// domain.
			foreach (var dev in devices.OrderBy(d => d.Domain.GetShortPath(false, m_report.PathSeparator) + "|" + d.Name))
			{
				XmlElement deviceElem = xml.CreateElement("device", segment);
				deviceElem.SetAttribute("name", dev.Name);
				deviceElem.SetAttribute("model", BusDeviceDesigner.Model(dev));
				deviceElem.SetAttribute("domain", dev.Domain.GetShortPath(false, m_report.PathSeparator));
			}
		}
		#endregion

		#region Power devices

		/// <summary>
		/// For each building, the domain tree entries are written first and then its floor
		/// summaries, all as siblings under the same powerDevicesInventory element.
		/// </summary>
		private void GeneratePowerDevicesInventory(XmlDocument xml, XmlElement report)
		{
			XmlElement powerInventory = xml.CreateElement("powerDevicesInventory", report);

			// Domains
			foreach (var building in m_report.Installation.GetBuildings())
			{
				GeneratePowerDevicesDomainInventory(xml, powerInventory, building.WithCache());
				GeneratePowerDevicesFloorsInventory(xml, powerInventory, building);
			}
		}

		/// <summary>
		/// Recursive: child domains are appended to the same parent, so the output is a flat list
		/// of "domain" elements in depth-first order, not a nested tree. A domain element is
		/// written only when GetPowerDevices returns something for it.
		/// </summary>
		private void GeneratePowerDevicesDomainInventory(XmlDocument xml, XmlElement parent, Domain domain)
		{
			// Functions
			var groups = domain.GetPowerDevices().GroupBy(dev => dev.Product.Id);
			var count = groups.Count();

			if (count > 0)
			{
				// Domain elements
				XmlElement elem = xml.CreateElement("domain", parent);
				elem.SetAttribute("name", domain.GetShortPath(false, m_report.PathSeparator));
				elem.SetAttribute("type", domain.DomainType.ToString());

				// One "device" entry per product id; the label, preset and image are taken from
				// the first device of the group.
				foreach (IGrouping<string, PowerDevice> devices in groups)
				{
					XmlElement dev = xml.CreateElement("device", elem);
					var device = devices.First();

					dev.SetAttribute("type", device.Product.Id);
					dev.SetAttribute("label", LocalizationManager.Label(device.CatalogEntry));

					// presetLabel is added only when the product offers more than one preset.
					if (device.Product.Presets.Count > 1)
						dev.SetAttribute("presetLabel", LocalizationManager.Label(device.Preset));
					dev.SetAttribute("image", m_report.GetImageId(device.Preset));
					dev.SetAttribute("quantity", devices.Count().ToString());
				}
			}

			IEnumerable<Domain> children = domain.GetChildren();

			// Direct children of a building keep the order GetChildren gives; children of any
			// deeper domain are sorted by name.
			if (domain.DomainType != DomainType.Building)
			{
				children = children.OrderBy(d => d.Name);
			}

			foreach (var child in children)
			{
				GeneratePowerDevicesDomainInventory(xml, parent, child.WithCache());
			}
		}

		private void GeneratePowerDevicesFloorsInventory(XmlDocument xml, XmlElement parent, Domain building)
		{
			// Only direct children of the building whose type is Floor get a summary; deeper
			// floors are not visited here.
			foreach (var floor in building.GetChildren())
			{
				if (floor.DomainType == DomainType.Floor)
				{
					GeneratePowerDevicesFloorInventory(xml, parent, floor.WithCache());
				}
			}
		}

		private void GeneratePowerDevicesFloorInventory(XmlDocument xml, XmlElement parent, Domain floor)
		{
			// Collects power devices from the floor and all of its descendants. For example, 2
			// lamps in one room and 3 in another give one entry with quantity 5 and a total of 5
			// when they share a product id.
			var devices = DomainDesigner.GetAllChildren(floor).Concat(new[] { floor })
				.SelectMany(domain => domain.GetPowerDevices())
				.ToList();

			if (devices.Any())
			{
				// Domain elements
				XmlElement topElem = xml.CreateElement("floor", parent);
				topElem.SetAttribute("name", floor.GetShortPath(false, m_report.PathSeparator));

				// Functions
				var groups = devices.GroupBy(dev => dev.Product.Id);

				int totalQuantity = 0;

				foreach (IGrouping<string, PowerDevice> subDevices in groups)
				{
					XmlElement dev = xml.CreateElement("device", topElem);
					var device = subDevices.First();
					var quantity = subDevices.Count();

					dev.SetAttribute("type", device.Product.Id);
					dev.SetAttribute("label", LocalizationManager.Label(device.CatalogEntry));
					dev.SetAttribute("image", m_report.GetImageId(device.Preset));
					dev.SetAttribute("quantity", quantity.ToString());

					totalQuantity += quantity;
				}

				// Totals
				XmlElement total = xml.CreateElement("total", topElem);
				total.SetAttribute("quantity", totalQuantity.ToString());
			}
		}

		#endregion

		#region Panels

		private void GeneratePanels(XmlDocument xml, XmlElement report)
		{
			// Each panel writes its ordinary devices itself; its "system" and "controllers" groups
			// are returned and collected here, then written after all panels, without channels.
			XmlElement panels = xml.CreateElement("panels", report);

			var devicesWithoutPanel = new List<BusDevice>();
			var controllersWithoutPanel = new List<BusDevice>();

			foreach (var panel in m_report.Installation.GetPanels())
			{
				var devicesGrouped = GeneratePanel(xml, panels, panel.WithCache());

				foreach (IGrouping<string, BusDevice> grp in devicesGrouped)
				{
					if (grp.Key == "system")
					{
						devicesWithoutPanel.AddRange(grp);
					}
					else if (grp.Key == "controllers")
					{
						controllersWithoutPanel.AddRange(grp);
					}
				}
			}

			// Devices without panel

			if (devicesWithoutPanel.Any())
			{
				// One shared "system" element holds the system devices of every panel, merged into
				// a single list ordered by Id.
				XmlElement noPanelSystem = xml.CreateElement("system", panels);

				GeneratePanelDevices(xml, noPanelSystem, devicesWithoutPanel, false);
			}

			if (controllersWithoutPanel.Any())
			{
				XmlElement noPanelControllers = xml.CreateElement("controllers", panels);
				GeneratePanelDevices(xml, noPanelControllers, controllersWithoutPanel, false);
			}
		}

		private IEnumerable<IGrouping<string, BusDevice>> GeneratePanel(XmlDocument xml, XmlElement panels, Domain panel)
		{
			// Classification rule: SpaceLYnk is checked first, then power supplies and couplers,
			// and everything else is "devices". ToList fixes the grouping, so the caller iterates
			// the same groups that were used here.
			var devicesGrouped = panel.GetBusDevices().GroupBy(dev =>
			{
				if (dev.BusType == BusType.SpaceLYnk)
					return "controllers";

				if (dev.BusType == BusType.Tp1PowerSupply
					|| dev.BusType == BusType.AuxiliaryPowerSupply
					|| BusDeviceDesigner.IsLineCoupler(dev)
					|| BusDeviceDesigner.IsIpCoupler(dev))
					return "system";

				return "devices";
			}).ToList();

			var devices = devicesGrouped.FirstOrDefault(g => g.Key == "devices");

			// A panel element is written only when the panel has ordinary devices. Its system and
			// controller groups are still returned even when no panel element is written.
			if (devices != null)
			{
				XmlElement xmlPanel = xml.CreateElement("panel", panels);
				xmlPanel.SetAttribute("name", panel.Name);

				GeneratePanelDevices(xml, xmlPanel, devices, true);
			}

			return devicesGrouped;
		}

		private void GeneratePanelDevices(
			XmlDocument xml,
			XmlElement parent,
			IEnumerable<BusDevice> devices,
			bool withChannels)
		{
			// Devices are ordered by Id, not by name.
			foreach (var dev in devices.OrderBy(d => d.Id))
			{
				XmlElement deviceElem = xml.CreateElement("device", parent);
				deviceElem.SetAttribute("name", dev.Name);
				deviceElem.SetAttribute("model", BusDeviceDesigner.Model(dev));
				deviceElem.SetAttribute("label", LocalizationManager.Label(dev.CatalogProduct));
				deviceElem.SetAttribute("image", m_report.GetImageId(dev));

				if (dev.BusType == BusType.SMode)
				{
					// The individual address is written only for SMode devices and only when
					// IaToString returns a value.
					var ia = Strings.IaToString((SModeDevice)dev.PhysicalDevice);

					if (ia != null)
					{
						deviceElem.SetAttribute("ia", ia);
					}
				}

				if (withChannels)
				{
					// Only connected bus functions are listed as channels, ordered by their
					// channel order.
					var functions = dev
						.WithCache().GetFunctions().Cast<BusFunction>()
						.Where(func => func.IsConnected)
						.OrderBy(f => f.Channel.Order);

					foreach (var bf in functions)
					{
						XmlElement channelElem = xml.CreateElement("channel", deviceElem);
						channelElem.SetAttribute("name", bf.Name);

						var funcs = bf.GetConnectedFunctions();

						// The explicit PowerDevice loop variable casts each connected function, so
						// every connected function is expected to be a PowerDevice; any other type
						// throws InvalidCastException.
						foreach (PowerDevice func in funcs)
						{
							XmlElement funcElem = xml.CreateElement("connectedDevice", channelElem);
							funcElem.SetAttribute("name", func.Name);
							funcElem.SetAttribute("domain", func.Domain.GetShortPath(false, m_report.PathSeparator));
						}
					}
				}
			}
		}

		#endregion

		#region Links

		private void GenerateLinks(XmlDocument xml, XmlElement report)
		{
			XmlElement links = xml.CreateElement("links", report);

			foreach (var building in m_report.Installation.GetBuildings())
			{
				GenerateDomainLinks(xml, links, building.WithCache());
			}
		}

		private void GenerateDomainLinks(XmlDocument xml, XmlElement links, Domain domain)
		{
			// Panel domains write no entry of their own, but the recursion below still visits
			// their children.
			if (domain.DomainType != DomainType.Panel)
			{
				// Query devices
				var devices = domain.GetBusDevices(BusType.SMode).SelectMany(device => device.WithCache().GetFunctions())
					.GroupBy(func => func.Device).ToList();

				if (devices.Any())
				{
					// Domain elements
					XmlElement topElem = xml.CreateElement("domain", links);
					topElem.SetAttribute("name", domain.GetShortPath(false, m_report.PathSeparator));
					topElem.SetAttribute("type", domain.DomainType.ToString());
					// Devices are sorted by name; each group key is cast back to BusDevice to
					// reach its bus data.
					foreach (var group in devices.OrderBy(group2 => group2.Key.Name))
					{
						var device = ((BusDevice)group.Key).WithCache();
						XmlElement deviceElem = xml.CreateElement("device", topElem);
						deviceElem.SetAttribute("name", device.Name);
						deviceElem.SetAttribute("model", BusDeviceDesigner.Model(device));
						deviceElem.SetAttribute("image", m_report.GetImageId(device));

						if (device.BusType == BusType.SMode)
						{
							var ia = Strings.IaToString((SModeDevice)device.PhysicalDevice);

							if (ia != null)
							{
								deviceElem.SetAttribute("ia", ia);
							}
						}

						// The device gets its preset and basic parameters first, then each
						// function gets the same pair under its own channel element.
						FillPreset(xml, deviceElem, device);
						FillParameters(xml, deviceElem, device.GetParameters(true));

						// Functions
						var functions = group.Cast<BusFunction>().OrderBy(f => f.Channel.Order);

						foreach (BusFunction func in functions)
						{
							XmlElement funcElem = xml.CreateElement("channel", deviceElem);
							funcElem.SetAttribute("name", func.Name);
							FillPreset(xml, funcElem, func);
							FillParameters(xml, funcElem, func.GetParameters(true));

							// Add links
							foreach (var link in func.WithCache().GetLinks())
							{
								// A scene link adds a single linkedScene entry named after the
								// link. Any other link lists every Function-type member of that
								// link except the current function itself.
								if (link.LinkType == LinkType.Scene)
								{
									// Link and scene
									XmlElement linkElem = xml.CreateElement("linkedScene", funcElem);
									linkElem.SetAttribute("name", link.Name);
								}
								else
								{
									var otherFunctions = link.WithCache().GetFunctions(FunctionType.Function);

									foreach (var func2 in otherFunctions)
									{
										if (!func2.Equals(func))
										{
											XmlElement linkElem = xml.CreateElement("linkedChannel", funcElem);
											linkElem.SetAttribute(
												"domain",
												func2.Device.Domain.GetShortPath(false, m_report.PathSeparator));

											// Power devices are named by their own name; other
											// functions are named device name + separator +
											// function name, matching GetFunctionName.
											if (func2 is PowerDevice)
											{
												linkElem.SetAttribute("name", func2.Name);
											}
											else
											{
												linkElem.SetAttribute(
													"name",
													func2.Device.Name + m_report.PathSeparator + func2.Name);
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// Children
			IEnumerable<Domain> children = domain.GetChildren();

			// Children of a building are sorted by their Order value; children of any other domain
			// are sorted by name. This differs from the power inventory, which leaves building
			// children unsorted.
			if (domain.DomainType == DomainType.Building)
			{
				children = children.OrderBy(d => d.Order);
			}
			else
			{
				children = children.OrderBy(d => d.Name);
			}

			foreach (var child in children)
			{
				GenerateDomainLinks(xml, links, child.WithCache());
			}
		}

		private void FillParameters(XmlDocument xml, XmlElement parent, IEnumerable<BusParameter> parameters)
		{
			// Only parameters whose definition is marked basic are written, sorted by definition
			// order, with the value shown as its display label.
			var ordered = parameters.Where(p => p.Definition.IsBasic).OrderBy(p => p.Definition.Order);

			foreach (BusParameter param in ordered)
			{
				XmlElement paramElem = xml.CreateElement("parameter", parent);
				paramElem.SetAttribute("label", LocalizationManager.Label(param.Definition));
				paramElem.SetAttribute("value", param.GetValueLabel());
			}
		}

		private void FillPreset(XmlDocument xml, XmlElement parent, BusDevice device)
		{
			var preset = device.Preset;

			// A preset element appears only when a preset is set; the "label" attribute is added
			// only when the product's presets label is not blank.
			if (preset != null)
			{
				var presetElem = xml.CreateElement("preset", parent);
				presetElem.SetAttribute("value", LocalizationManager.Label(preset));

				if (!string.IsNullOrWhiteSpace(LocalizationManager.PresetsLabel(device.Product)))
				{
					presetElem.SetAttribute("label", LocalizationManager.PresetsLabel(device.Product));
				}
			}
		}

		private void FillPreset(XmlDocument xml, XmlElement parent, BusFunction function)
		{
			var preset = function.Preset;

			if (preset != null)
			{
				var presetElem = xml.CreateElement("preset", parent);
				presetElem.SetAttribute("value", LocalizationManager.Label(preset));

				// Same rule as the device overload, except the label comes from the channel type
				// instead of the product.
				if (!string.IsNullOrWhiteSpace(LocalizationManager.PresetsLabel(function.Channel.Type)))
				{
					presetElem.SetAttribute("label", LocalizationManager.PresetsLabel(function.Channel.Type));
				}
			}
		}

		#endregion

		#region Scenes

		private void GenerateScenes(XmlDocument xml, XmlElement report)
		{
			XmlElement scenes = xml.CreateElement("scenes", report);

			// Scenes are written in the order the installation returns them.
			foreach (var scene in m_report.Installation.GetScenes())
			{
				GenerateScene(xml, scenes, scene.WithCache());
			}
		}

		private void GenerateScene(XmlDocument xml, XmlElement scenes, Scene scene)
		{
			XmlElement sceneElem = xml.CreateElement("scene", scenes);
			sceneElem.SetAttribute("name", scene.Name);

			// Function-type members of the scene's link, sorted by domain path + "|" + display
			// name, using the same key shape as the topology section.
			var members = scene.Link.WithCache().GetMembers(FunctionType.Function)
				.OrderBy(m => m.Function.Device.Domain.GetShortPath(false, m_report.PathSeparator) + "|" + GetFunctionName(m.Function));

			foreach (var member in members)
			{
				var func = member.Function;

				// Input or output is decided by the sensor check when SceneDesigner finds a bus
				// function for the member; otherwise it follows the member's link direction.
				var busFunc = SceneDesigner.GetSceneBusFunction(func);
				var isInput = busFunc != null
					? KnxSceneEngine.IsSensor(busFunc)
					: member.Direction == LinkMemberDirection.Input;

				if (isInput)
				{
					XmlElement inputElem = xml.CreateElement("input", sceneElem);
					inputElem.SetAttribute("domain", func.Device.Domain.GetShortPath(false, m_report.PathSeparator));
					// Inputs use the raw function name, while outputs below use GetFunctionName,
					// which prefixes the device name for non-power functions.
					inputElem.SetAttribute("name", func.Name);
				}
				else
				{
					XmlElement outputElem = xml.CreateElement("output", sceneElem);
					outputElem.SetAttribute("domain", func.Device.Domain.GetShortPath(false, m_report.PathSeparator));
					outputElem.SetAttribute("name", GetFunctionName(func));
					outputElem.SetAttribute("type", SceneDesigner.GetSceneValueType(func).ToString());

					// Each stored value of this function in the scene is written with its index,
					// in the order GetFuncValues returns them.
					foreach (var value in scene.GetFuncValues(func))
					{
						XmlElement valueElem = xml.CreateElement("value", outputElem);
						valueElem.SetAttribute("value", value.Value);
						valueElem.SetAttribute("index", value.Index.ToString());
					}
				}
			}
		}

		#endregion

		#region UI

		/// <summary>
		/// Holds the domain path, display name and widget type id of a widget, taken once so they
		/// can be used as the sort key and as the written values. A BusDevice source is named by
		/// the device; any other source is cast to IFunction and named like GetFunctionName.
		/// </summary>
		private class SortableWidget
		{
			public SortableWidget(ControllerWidget widget, string separator) {
				if (widget.Source.ItemType == WidgetGroupItemType.BusDevice)
				{
					Domain = widget.Domain.GetShortPath(false, separator);
					Name = ((BusDevice)widget.Source.Item).Name;
					Type = widget.Source.WidgetTypeId;
				}
				else
				{
					IFunction func = (IFunction)widget.Source.Item;
					Domain = widget.Domain.GetShortPath(false, separator);
					Name = ReportDataBuilder.GetFunctionName(func, separator);
					Type = widget.Source.WidgetTypeId;
				}
			}

			public string Domain { get; }
			public string Name { get; }
			public string Type { get; }
		}

		private void GenerateUserInterface(XmlDocument xml, XmlElement report)
		{
			XmlElement ui = xml.CreateElement("ui", report);

			// Get SpaceLYnk controller

			var controller =
					m_report.Installation.GetBusDevices(BusType.SpaceLYnk).FirstOrDefault();

			if (controller != null)
			{
				// Get widgets
				ControllerConfigurator configurator = new ControllerConfigurator(controller);
				// Widgets are sorted by domain + "|" + name before they are written.
				var widgets = configurator.GetWidgets(false)
					.Select(w=> new SortableWidget(w, m_report.PathSeparator))
					.OrderBy(w=> w.Domain+"|"+w.Name);
				
				foreach (var widget in widgets)
				{
					XmlElement widgetElem = xml.CreateElement("widget", ui);
					widgetElem.SetAttribute("domain", widget.Domain);
					widgetElem.SetAttribute("name", widget.Name);
					widgetElem.SetAttribute("type", widget.Type);
					
				}
			}
		}

		#endregion

		#region Utils

		private string GetFunctionName(IFunction func)
		{
			return GetFunctionName(func, m_report.PathSeparator);
		}

		/// <summary>
		/// Static so that SortableWidget can use it without a builder instance. For example,
		/// function "Ch1" on device "Dim1" with separator "/" gives "Dim1/Ch1", while a PowerDevice
		/// keeps just its own name.
		/// </summary>
		private static string GetFunctionName(IFunction func, string separator)
		{
			// Power devices shouldn't show the device name
			if (func is PowerDevice)
			{
				return func.Name;
			}

			return func.Device.Name + separator + func.Name;
		}

		#endregion

		#endregion
	}
}
