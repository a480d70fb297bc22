/*
 * Maps one row of the INSTALLATION table to an object and serves as the root from which the
 * installation's domains, lines, CBus networks, links, scenes, devices, group addresses and blobs
 * are read. Each collection getter runs its query once through this instance's model cache, keyed
 * by method name plus any argument. Later calls with the same key return the stored collection.
 * Children are attached by binding them to this installation and saving them, so this object
 * should carry its saved Id before children or blobs are written. Two events let listeners react
 * to link deletion and function deactivation, and handler exceptions are logged rather than
 * propagated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
	/////////////////////////////////////////////////////////////////////
	// Model

	public class Installation : IDatabaseObjectWithIntId, IWithModelCache
	{
		/// <summary>
		/// Used only by the event raisers below to record handler failures.
		/// </summary>
		private static readonly Logger LOG = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Created on first use by the Cache property; it holds the getters' results for the
		/// lifetime of this instance.
		/// </summary>
		private IModelCache m_cache;

		////////////////////////////////////
		// Properties

		public int Id { get; private set; }

		public string Customer { get; set; }
		public string Address { get; set; }
		public string Contract { get; set; }
		public string Guid { get; set; }
		public bool IsToSave { get; set; }

		public string Company { get; set; }
		public string Contact { get; set; }
		public string LogoName { get; set; }
		public string CompanyAddress { get; set; }
		public string Tel { get; set; }
		public string Gsm { get; set; }
		public string Mail { get; set; }

		// Unique key
		public string InstKey => Id.ToString();

		////////////////////////////////////
		// Events

		public event EventHandler<LinkDeletedEventArgs> LinkDeleted;
		public event EventHandler<FunctionDeactivatedEventArgs> FunctionDeactivated;

		////////////////////////////////////
		// IWithModelCache

		IModelCache IWithModelCache.Cache => m_cache ?? (m_cache = ModelCacheExtensions.NewInstance());

		////////////////////////////////////
		// Loading

		public void Load(Recordset rs)
		{
			// A missing INST_ID gives 0, and Save then queries INST_ID = 0 and appends a new row
			// when that query returns nothing.
			Id = rs.Int("INST_ID", 0);

			Guid = rs.String("INST_GUID");
			Customer = rs.String("INST_CUSTOMER");
			Address = rs.String("INST_ADDRESS");
			Contract = rs.String("INST_CONTRACT");
			IsToSave = rs.Bool("INST_TOSAVE", false);

			Company = rs.String("INST_COMPANY");
			Contact = rs.String("INST_CONTACT");
			LogoName = rs.String("INST_LOGO_NAME");
			// The column is spelled INST_COMPANY_ADRESS here and in Save, so both names must
			// change together.
			CompanyAddress = rs.String("INST_COMPANY_ADRESS");
			Tel = rs.String("INST_TEL");
			Gsm = rs.String("INST_GSM");
			Mail = rs.String("INST_MAIL");
		}

		/// <summary>
		/// When no row has this id, no property is touched, so a fresh instance keeps Id 0;
		/// Line.Installation copies that Id back.
		/// </summary>
		public void LoadFromId(int id)
		{
			using (ForwardRecordset rs = DB.Db.Forward($"select * from INSTALLATION Where INST_ID = {id}", true))
				if (!rs.EOF)
					Load(rs);
		}

		////////////////////////////////////
		// Save

		public void Save()
		{
			// INST_ID is passed as the key column, and its value is read back after Update below.
			using (DynaRecordset rs = DB.Db.Insert($"select * from INSTALLATION Where INST_ID = {Id}", "INST_ID"))
			{
				// No matching row (for example Id 0) means a new installation, so a record is
				// appended; otherwise the existing row is overwritten field by field.
				if (rs.EOF)
					rs.AddNew();

				rs["INST_GUID"] = Guid;
				rs["INST_CUSTOMER"] = Customer;
				rs["INST_ADDRESS"] = Address;
				rs["INST_CONTRACT"] = Contract;
				rs["INST_TOSAVE"] = IsToSave;

				rs["INST_COMPANY"] = Company;
				rs["INST_CONTACT"] = Contact;
				rs["INST_LOGO_NAME"] = LogoName;
				rs["INST_COMPANY_ADRESS"] = CompanyAddress;
				rs["INST_TEL"] = Tel;
				rs["INST_GSM"] = Gsm;
				rs["INST_MAIL"] = Mail;

				rs.Update();
				// Picks up the key of a newly added row; for an existing row the value stays the
				// same.
				Id = rs.Int("INST_ID", 0);
			}
		}

		////////////////////////////////////
		// Deletion

		public void Delete()
		{
		}

		////////////////////////////////////
		// Domains 

		internal void AddDomain(Domain domain)
		{
			// The domain is detached from its parent and bound to this installation before Save
			// persists both changes.
			domain.Parent = null; // Remove from parent
			domain.Installation = this; // Set installation
			domain.Save();
		}

		internal void RemoveDomain(Domain domain)
		{
			domain.Delete();
		}

		/// <summary>
		/// Shared reader for the domain getters: reads the query forward-only, builds one Domain
		/// per row already bound to this installation, and keeps query order; initCapacity only
		/// sizes the list.
		/// </summary>
		private IReadOnlyCollection<Domain> GetDomainList(string sql, int initCapacity = 50)
		{
			List<Domain> res = new List<Domain>(initCapacity);
			using (ForwardRecordset rs = DB.Db.Forward(sql, false))
				while (!rs.EOF)
				{
					Domain domain = new Domain {Installation = this};
					domain.Load(rs);
					res.Add(domain);
					rs.MoveNext();
				}
			return res;
		}

		public IReadOnlyCollection<Domain> GetAllDomains()
		{
			// The key is the method name alone, so the first result is reused on every later call
			// on this instance.
			return ((IWithModelCache)this).Cache.Get(nameof(GetAllDomains), () =>
				GetDomainList($"select DOM_ID, INST_ID, DOM_ID_UPPER, DOM_NAME, DOM_TYPE, DOM_ORDER, DOM_SUBTYPE," +
						$" DOM_SHAPE, DOM_DESCRIPTION, DOM_IMAGE_OPACITY, DOM_ZOOM, DOM_HOFFSET," +
						$" DOM_VOFFSET from DOMAINS where INST_ID = {Id} order by DOM_ID_UPPER, DOM_ORDER, DOM_NAME"));
		}

		public IReadOnlyCollection<Domain> GetBuildings()
		{
			// Keeps only top-level domains, the rows whose DOM_ID_UPPER is null.
			return ((IWithModelCache)this).Cache.Get(nameof(GetBuildings), () =>
				GetDomainList($"select DOM_ID, INST_ID, DOM_ID_UPPER, DOM_NAME, DOM_TYPE, DOM_ORDER, DOM_SUBTYPE," +
						$" DOM_SHAPE, DOM_DESCRIPTION, DOM_IMAGE_OPACITY, DOM_ZOOM, DOM_HOFFSET, DOM_VOFFSET" +
						$" from DOMAINS where INST_ID = {Id} and DOM_ID_UPPER is null order by DOM_ORDER, DOM_NAME", 1));
		}

		public IReadOnlyCollection<Domain> GetPanels(int id = 0)
		{
			// The key includes id: GetPanels(0) is stored as "GetPanels0" and GetPanels(42) as
			// "GetPanels42", so each id has its own list.
			return ((IWithModelCache)this).Cache.Get(nameof(GetPanels) + id, () =>
			{
				var sql = $"select DOM_ID, INST_ID, DOM_ID_UPPER, DOM_NAME, DOM_TYPE, DOM_ORDER, DOM_SUBTYPE," +
				          $" DOM_SHAPE, DOM_DESCRIPTION, DOM_IMAGE_OPACITY, DOM_ZOOM, DOM_HOFFSET, DOM_VOFFSET" +
				          $" from DOMAINS where INST_ID = {Id} and (DOM_TYPE = {(int) DomainType.Panel}";
				// A non-zero id also admits that one domain whatever its type. The parentheses
				// keep the INST_ID test on both alternatives, e.g. id 42 gives INST_ID = n and
				// (DOM_TYPE = panel or DOM_ID = 42).
				if (id != 0)
					sql += $" or DOM_ID = {id}";
				sql += ") order by DOM_ID_UPPER, DOM_ORDER";

				return GetDomainList(sql, 2);
			});
		}

		////////////////////////////////////
		// Lines

		internal void AddLine(Line line)
		{
			// Binding comes before Save so the row is written with this installation's Id.
			line.Installation = this;
			line.Save();
		}

		internal void RemoveLine(Line line)
		{
			line.Delete();
		}

		public IReadOnlyCollection<Line> GetLines()
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetLines), () =>
			{
				List<Line> res = new List<Line>(2);
				using (ForwardRecordset rs = DB.Db.Forward($"select * from LINE where INST_ID = {Id} order by LINE_ADDRESS", false))
					while (!rs.EOF)
					{
						Line line = new Line {Installation = this};
						line.Load(rs);
						res.Add(line);
						rs.MoveNext();
					}
				return res;
			});
		}

		////////////////////////////////////
		// CBus networks

		public IReadOnlyCollection<CBusNetwork> GetCBusNetworks()
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetCBusNetworks), () =>
			{
				List<CBusNetwork> res = new List<CBusNetwork>(2);
				using (ForwardRecordset rs = DB.Db.Forward($"select * from CBUS_NETWORK where INST_ID = {Id} order by CNET_ADDRESS", false))
					while (!rs.EOF)
					{
						CBusNetwork network = new CBusNetwork {Installation = this};
						network.Load(rs);
						res.Add(network);
						rs.MoveNext();
					}
				return res;
			});
		}

		internal void AddCBusNetwork(CBusNetwork network)
		{
			network.Installation = this;
			network.Save();
		}

		internal void RemoveCBusNetwork(CBusNetwork network)
		{
			network.Delete();
		}

		////////////////////////////////////
		// Links

		public IReadOnlyCollection<LinkElec> GetLinksElec()
		{
			// Cached under the method name; each row becomes a LinkElec with no Installation
			// assigned.
			return ((IWithModelCache)this).Cache.Get(nameof(GetLinksElec), () =>
			{
				List<LinkElec> res = new List<LinkElec>(100);
				using (ForwardRecordset rs = DB.Db.Forward("select * from LINK_ELEC", false))
					while (!rs.EOF)
					{
						LinkElec linkElec = new LinkElec();
						linkElec.Load(rs);
						res.Add(linkElec);

						rs.MoveNext();
					}
				return res;
			});
		}

		public IReadOnlyCollection<Link> GetLinks(bool normalOnly = false)
		{
			// bool.ToString makes the keys "GetLinksTrue" and "GetLinksFalse", so the filtered and
			// unfiltered lists are cached apart.
			return ((IWithModelCache)this).Cache.Get(nameof(GetLinks) + normalOnly, () =>
			{
				List<Link> res = new List<Link>(300);
				string sql = $"select * from LINK where INST_ID = {Id}";
				// True restricts the list to LinkType.Normal; false returns links of every type,
				// including functional and scene links.
				if (normalOnly)
					sql += $" and LINK_TYPE = {(int) LinkType.Normal}";

				sql += " order by LINK_NAME, LINK_ID";

				using (ForwardRecordset rs = DB.Db.Forward(sql, false))
					while (!rs.EOF)
					{
						Link link = new Link {Installation = this};
						link.Load(rs);
						res.Add(link);
						rs.MoveNext();
					}
				return res;
			});
		}

		////////////////////////////////////
		// Functionals

		public IReadOnlyCollection<Link> GetFunctionalLinks()
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetFunctionalLinks), () =>
			{
				List<Link> res = new List<Link>(5);
				// Functional links are LINK rows of the functional type, which AddFunctionalDomain
				// sets before saving.
				using (ForwardRecordset rs = DB.Db.Forward($"select * from LINK where LINK_TYPE = {(int) LinkType.Functional} and INST_ID = {Id} order by LINK_NAME, LINK_ID", false))
					while (!rs.EOF)
					{
						Link link = new Link {Installation = this};
						link.Load(rs);
						res.Add(link);
						rs.MoveNext();
					}

				return res;
			});
		}

		////////////////////////////////////
		// Scenes 

		public IReadOnlyCollection<Scene> GetScenes()
		{
			return ((IWithModelCache)this).Cache.Get(nameof(GetScenes), () =>
			{
				List<Scene> res = new List<Scene>(10);
				// The join on LINK_ID returns only scene links that also have a SCENE row, and
				// each Scene is loaded from the combined columns.
				using (ForwardRecordset rs = DB.Db.Forward($"select LINK.*, SN_TYPE, SN_NUMBER, SN_CONFIG" +
				                                           $" from LINK, SCENE where LINK.LINK_ID = SCENE.LINK_ID and LINK.LINK_TYPE = {(int) LinkType.Scene} and INST_ID = {Id}" +
				                                           $" order by LINK_NAME", false))
					while (!rs.EOF)
					{
						Scene scene = new Scene();
						scene.Load(rs);
						res.Add(scene);
						rs.MoveNext();
					}
				return res;
			});
		}

		////////////////////////////////////
		// Devices

		/// <summary>
		///     Generic helper to load list of bus or power devices
		/// </summary>
		private IReadOnlyCollection<TDevice> GetDeviceList<TDevice>(string sql, int initCapacity) where TDevice : AbstractDevice, new()
		{
			// The new() constraint lets one loop build either device class; each device is bound
			// to this installation before Load.
			List<TDevice> res = new List<TDevice>(initCapacity);
			using (ForwardRecordset rs = DB.Db.Forward(sql, false))
				while (!rs.EOF)
				{
					TDevice bd = new TDevice {Installation = this};
					bd.Load(rs);
					res.Add(bd);
					rs.MoveNext();
				}
			return res;
		}

		/// <summary>
		///     Get Installation devices
		/// </summary>
		public IReadOnlyCollection<AbstractDevice> GetDevices(DeviceType devType = DeviceType.All)
		{
			// Enum names form the key, e.g. "GetDevicesAll" or "GetDevicesBus".
			return ((IWithModelCache)this).Cache.Get(nameof(GetDevices) + devType, () =>
			{
				List<AbstractDevice> res = new List<AbstractDevice>(300);
				// All runs both queries, and bus devices come first in the result, followed by
				// power devices.
				if (devType == DeviceType.All || devType == DeviceType.Bus)
				{
					string sqlBd = $"select distinct DEV.*";
					sqlBd += " from BUS_DEVICE DEV";
					sqlBd += $" where INST_ID = {Id}";
					res.AddRange(GetDeviceList<BusDevice>(sqlBd, 150));
				}

				if (devType == DeviceType.All || devType == DeviceType.Power)
				{
					// DEV_ID is also returned under the alias FN_ID, so each power-device row has
					// an FN_ID column when Load reads it.
					string sqlPd = $"select distinct DEV.*, DEV.DEV_ID as FN_ID ";
					sqlPd += " from POWER_DEVICE DEV";
					sqlPd += $" where INST_ID = {Id}";
					res.AddRange(GetDeviceList<PowerDevice>(sqlPd, 150));
				}
				return res;
			});
		}

		/// <summary>
		///     Get Installation bus devices
		/// </summary>
		public IReadOnlyCollection<BusDevice> GetBusDevices(BusType busType)
		{
			// The key is the enum name, e.g. "GetBusDevicesSMode".
			return ((IWithModelCache)this).Cache.Get($"{nameof(GetBusDevices)}{busType}", () =>
			{
				// DEVD_TYPE is compared with the numeric value of busType.
				return GetDeviceList<BusDevice>($"select * from BUS_DEVICE where INST_ID = {Id} and DEVD_TYPE = {(int)busType}", 150);
			});
		}

		////////////////////////////////////
		// Functional links

		internal void AddFunctionalDomain(Link l)
		{
			// The type is forced to Functional so that GetFunctionalLinks selects this link.
			l.LinkType = LinkType.Functional;
			l.Installation = this;
			l.Save();
		}

		internal void RemoveFunctionalDomain(Link l)
		{
			l.Delete();
		}

		////////////////////////////////////
		// Scene links

		internal void AddScene(Scene sc)
		{
			// The installation is set on the scene's Link, because GetScenes filters on INST_ID
			// through the joined LINK row.
			sc.Link.Installation = this;
			sc.Save();
		}

		internal void DeleteScene(Scene sc)
		{
			sc.Delete();
		}

		////////////////////////////////////
		// Group addresses

		public IReadOnlyCollection<GroupAddress> GetGroupAddresses(bool removable = false, bool initDevice = false, bool initFunction = false, bool initLink = false)
		{
			// The key is built from removable, e.g. "GetGroupAddressesFalse".
			return ((IWithModelCache)this).Cache.Get(nameof(GetGroupAddresses) + removable, () =>
			{

				var gas = new List<GroupAddress>(600);
				var sql = "select * from GROUP_ADDRESS";
				// By default only rows with GA_REMOVABLE = 0 are read.
				if (!removable)
					sql += " where GA_REMOVABLE = 0";

				// These maps last for one load and map each id to the first object seen, so group
				// addresses that share a device, function or link end up holding the same
				// instance.
				Dictionary<int, BusDevice> devCache = new Dictionary<int, BusDevice>();
				Dictionary<int, BusFunction> funcCache = new Dictionary<int, BusFunction>();
				Dictionary<int, Link> linkCache = new Dictionary<int, Link>();

				using (ForwardRecordset rs = DB.Db.Forward(sql, false))
				{
					while (!rs.EOF)
					{
						GroupAddress ga = new GroupAddress();
						ga.Load(rs);
						gas.Add(ga);

						if (initDevice)
						{
							// The first address with a given DeviceId supplies the instance from
							// its Device property, and later ones reuse it; three addresses on
							// device 7 all get the first one's Device.
							if (devCache.TryGetValue(ga.DeviceId, out var dev))
								ga.Device = dev;
							else
								devCache.Add(ga.DeviceId, ga.Device);
						}

						if (initFunction)
						{
							if (funcCache.TryGetValue(ga.FunctionId, out var func))
								ga.Function = func;
							else
							{
								funcCache.Add(ga.FunctionId, ga.Function);
								// Only when a function is first seen is its Device set to this
								// address's device, so the shared function points at the shared
								// device.
								if (initDevice)
									ga.Function.Device = ga.Device;
							}
						}

						if (initLink)
						{
							if (linkCache.TryGetValue(ga.LinkId, out var link))
								ga.Link = link;
							else
								linkCache.Add(ga.LinkId, ga.Link);
						}

						rs.MoveNext();
					}
				}

				return gas;
			});
		}

		////////////////////////////////////
		// Blobs

		public IEnumerable<string> GetBlobs()
		{
			// Returns this installation's BLOB_ID values in the order the query yields them; the
			// list is not cached.
			List<string> res = new List<string>();
			DB.Db.Iterate($"select BLOB_ID from BLOB where INST_ID = {Id}", rs => { res.Add(rs.String("BLOB_ID")); });
			return res;
		}

		public byte[] GetBlob(string id)
		{
			// The id goes through DB.Db.Str before it is placed in the query, and the method
			// returns null when no blob matches.
			using (var rs = DB.Db.Forward($"select BLOB_DATA from BLOB where INST_ID = {Id} and BLOB_ID = {DB.Db.Str(id)}", true))
				if (!rs.EOF)
					return rs.Bytes("BLOB_DATA");
			return null;
		}

		public void SaveBlob(string id, byte[] data)
		{
			// Upsert keyed on INST_ID and BLOB_ID: the key columns are written only for a new row,
			// and an existing blob only has its data replaced.
			using (var rs = DB.Db.InsertNoAutoIncrement($"select * from BLOB where INST_ID = {Id} and BLOB_ID = {DB.Db.Str(id)}"))
			{
				if (rs.EOF)
				{
					rs.AddNew();
					rs["INST_ID"] = Id;
					rs["BLOB_ID"] = id;
				}
				rs["BLOB_DATA"] = data;
				rs.Update();
			}
		}

		public void DeleteBlob(string id)
		{
			// Removes only the blob that matches both this installation and id.
			DB.Db.Exec($"delete from BLOB where INST_ID = {Id} and BLOB_ID = {DB.Db.Str(id)}");
		}

		////////////////////////////////////
		// Events

		internal void OnLinkDeleted(Link link)
		{
			// Exceptions are caught and logged so a failing subscriber cannot abort the operation
			// that raised the event. Handlers after a throwing one in the invocation list are not
			// called.
			try
			{
				LinkDeleted?.Invoke(this, new LinkDeletedEventArgs(link));
			}
			catch (Exception e)
			{
				LOG.Error(e, "Failed to notify LinkDeleted");
			}
		}

		internal void OnFunctionDeactivated(IFunction func)
		{
			try
			{
				// Handled in the same way as LinkDeleted: a handler's exception is logged and not
				// rethrown.
				FunctionDeactivated?.Invoke(this, new FunctionDeactivatedEventArgs(func));
			}
			catch (Exception e)
			{
				LOG.Error(e, "Failed to notify FunctionDeactivated");
			}
		}
	}

	// Models/ Events/ LinkDeletedEventArgs
	public class LinkDeletedEventArgs : EventArgs
	{
		public Link Link { get; }

		/// <summary>
		/// Internal, so only this assembly can raise the event with a new instance.
		/// </summary>
		internal LinkDeletedEventArgs(Link link)
		{
			Link = link;
		}
	}

	// Models/ Events/ FunctionDeactivatedEventArgs
	public class FunctionDeactivatedEventArgs : EventArgs
	{
		public IFunction Function { get; private set; }

		internal FunctionDeactivatedEventArgs(IFunction func)
		{
			Function = func;
		}
	}
}
