using System;
using System.Collections.Generic;
using System.Diagnostics;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
	/// <summary>
	/// Defines the basic members of an peldenor device
	/// </summary>
	public abstract class AbstractDevice : IDatabaseObjectWithIntId
	{
		private int m_installationId;
		private Installation m_installation;
		private int m_domainId;
		private Domain m_domain;
		/// <summary>
		/// Loads data from an open db recordset
		/// </summary>
		/// <param name="rs">An open db recordset</param>
		public abstract void Load(Recordset rs);
		/// <summary>
		/// Saves the object to the db
		/// </summary>
		public abstract void Save();
		/// <summary>
		/// Deletes the object from the db
		/// </summary>
		public abstract void Delete();
		/// <summary>
		/// Returns the device type
		/// </summary>
		public abstract DeviceType DeviceType { get; }
		/// <summary>
		/// Loads data from the db id (is not save)
		/// </summary>
		/// <param name="id">The object's id</param>
		public abstract void LoadFromId(int id);
		/// <summary>
		/// Gets the device functions
		/// </summary>
		public abstract IReadOnlyCollection<IFunction> GetFunctions();
		/// <summary>
		/// Gets all links of which the device functions are members.
		/// </summary>
		public abstract IReadOnlyCollection<Link> GetLinks();
		/// <summary>
		/// Gets the device key
		/// </summary>
		public string InstKey { get { return Id.ToString() + '|' + DeviceType.ToString(); } }
		/// <summary>
		/// Returns the device database id
		/// </summary>
		public virtual int Id { get; internal set; }
		/// <summary>
		/// Returns or sets the device name
		/// </summary>
		public virtual string Name { get; set; }
		/// <summary>
		/// Returns or sets free device metadata
		/// </summary>
		public string Metadata { get; set; }
		/// <summary>
		/// Returns the device installation id
		/// </summary>
		public int InstallationId
		{
			get { return m_installationId; }
			internal set
			{
				// A different installation id drops both cached objects, since the cached domain
				// belongs to the old installation; assigning the same id keeps them.
				if (m_installationId != value)
				{
					m_installation = null;
					m_domain = null;
				}
				m_installationId = value;
			}
		}
		/// <summary>
		/// Returns the device installation
		/// </summary>
		public Installation Installation
		{
			get
			{
				if (m_installation == null)
				{
					// Tells an attached debugger that this getter does db work, so a watch-window
					// evaluation can be aborted instead of hanging.
					Debugger.NotifyOfCrossThreadDependency();
					m_installation = new Installation();
					m_installation.LoadFromId(InstallationId);
					// The id is read back from the loaded object, so it reflects whatever
					// LoadFromId set.
					m_installationId = m_installation.Id;
				}
				return m_installation;
			}
			internal set
			{
				// Writes the field, not InstallationId, so the cached domain is kept; a null value
				// throws here.
				m_installation = value;
				m_installationId = m_installation.Id;
			}
		}
		/// <summary>
		/// Returns the device domain id
		/// </summary>
		public int DomainId
		{
			get { return m_domainId; }
			internal set
			{
				if (m_domainId != value)
				{
					m_domain = null;
					m_installation = null;
				}
				m_domainId = value;
			}
		}
		/// <summary>
		/// Returns the device domain
		/// </summary>
		public Domain Domain
		{
			get
			{
				if (m_domain == null)
				{
					Debugger.NotifyOfCrossThreadDependency();
					m_domain = new Domain();
					m_domain.LoadFromId(m_domainId);
					m_domainId = m_domain.Id;
				}
				return m_domain;
			}
			internal set
			{
				// The installation id follows the domain's, so assigning Domain also changes
				// InstallationId.
				m_domain = value;
				m_domainId = m_domain.Id;
				m_installationId = m_domain.InstallationId;
			}
		}
		private readonly DeviceMap m_map;
		/// <summary>
		/// Returns a DeviceMap of the device
		/// </summary>
		public DeviceMap Map
		{
			get
			{
				// The same map instance is handed out on every read and refreshed each time;
				// reading it loads the domain if it isn't cached.
				m_map.Device = this;
				m_map.Domain = Domain;
				return m_map;
			}
		}
		/// <summary>
		/// Constructor
		/// </summary>
		public AbstractDevice()
		{
			m_map = new DeviceMap();
		}
		/// <summary>
		/// Saves the device attributes to an open db recordset
		/// </summary>
		/// <param name="rs">An open db recordset</param>
		protected void SaveDevice(DynaRecordset rs)
		{
			rs["DEV_NAME"] = Name;
			rs["DEV_METADATA"] = Metadata;
			rs["INST_ID"] = InstallationId;
			rs["DOM_ID"] = DomainId;
		}
		/// <summary>
		/// Loads device attributes from an open db recordset
		/// </summary>
		/// <param name="rs">An open recordset</param>
		protected void LoadDevice(Recordset rs)
		{
			Name = rs.String("DEV_NAME");
			Metadata = rs.String("DEV_METADATA");
			Id = rs.Int("DEV_ID");
			// Each id setter clears both cached objects when its value changes, so nothing cached
			// from a previously loaded record survives.
			DomainId = rs.Int("DOM_ID");
			InstallationId = rs.Int("INST_ID");
		}

		/// <summary>
		/// Gets a version of the device map that uses an alternate domain instead of effective domain.
		/// </summary>
		/// <param name="dom">The overridden domain</param>
		public DeviceMap GetMap(Domain dom)
		{
			// Builds a new map, so the shared instance behind Map is left untouched.
			return new DeviceMap() { Device = this, Domain = dom };
		}

		/// <summary>
		/// Devices are equal when Id and DeviceType match, e.g. id 12 gives key "12|" plus the type
		/// name; devices whose Id is still 0 compare equal if their type matches.
		/// </summary>
		public override bool Equals(object device)
		{
			AbstractDevice dev = device as AbstractDevice;
			if (dev == null)
				return false;
			return dev.InstKey == InstKey;
		}
		/// <summary>
		/// The hash follows Id, so a device whose Id changes while it is in a hash set or used as a
		/// dictionary key can't be found again.
		/// </summary>
		public override int GetHashCode()
		{
			return InstKey.GetHashCode();
		}
	}
}
