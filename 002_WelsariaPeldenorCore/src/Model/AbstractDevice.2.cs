using System;
using System.Collections.Generic;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// An Abstract-Class for a Device
    /// </summary>
    public abstract class AbstractDevice : IDatabaseObjectWithIntId
    {
        /// <summary>
        /// Initializes a device instance
        /// </summary>
        public AbstractDevice()
        {
            // One map per device. The Map getter refreshes its Device and Domain on every read.
            this.m_map = new DeviceMap();
        }

        /// <summary>
        /// The database Id of this device.
        /// </summary>
        public virtual int Id { get; internal set; }

        /// <summary>
        /// The installation-unique key for this device.
        /// </summary>
        public string InstKey
        {
            // The device type is part of the key because bus and power devices use separate tables
            // whose IDs can overlap. For example, ID 5 gives different keys for each type.
            get { return this.Id + "|" + this.DeviceType; }
        }

        /// <summary>
        /// The type of the device
        /// </summary>
        public abstract DeviceType DeviceType { get; }

        /// <summary>
        /// Gets or sets the name of the device.
        /// </summary>
        /// <value>
        /// The device name.
        /// </value>
        /// <remarks>
        /// The name can be set without touching the Database.  <b>To persist the name change, call the "Save" method.</b>
        /// </remarks>
        public virtual string Name { get; set; }

        /// <summary>
        /// ID of the installation this device belongs to.
        /// </summary>
        public int InstallationId
        {
            get { return m_installationId; }
            internal set
            {
                if (m_installationId != value)
                {
                    // A new installation also makes any cached domain invalid, so both caches are
                    // cleared.
                    m_installation = null;
                    m_domain = null;
                }
                m_installationId = value;
            }
        }

        /// <summary>
        /// The installation that this device belongs to.
        /// </summary>
        /// <value>
        /// The installation.
        /// </value>
        /// <remarks>
        /// Changing this value will also refresh the Domain object the next time this object is accessed.
        /// </remarks>
        /// <exception cref="System.ArgumentNullException">value cannot be null</exception>
        public Installation Installation
        {
            get
            {
                if (m_installation == null)
                {
                    m_installation = new Model.Installation();
                    m_installation.LoadFromId(this.InstallationId);
                    // The ID is taken back from the loaded object. If no row matched, this becomes
                    // whatever LoadFromId left, possibly 0.
                    m_installationId = m_installation.Id;
                }
                return m_installation;
            }
            internal set
            {
                m_installation = value;
                m_installationId = m_installation.Id;
            }
        }

        /// <summary>
        /// Domain Id
        /// </summary>
        public int DomainId
        {
            get { return m_domainId; }
            internal set
            {
                if (m_domainId != value)
                {
                    m_domain = null;
                    // A new domain may belong to a different installation, so both cached objects
                    // are dropped.
                    m_installation = null;
                }
                m_domainId = value;
            }
        }

        /// <summary>
        /// The domain that this device belongs to.
        /// </summary>
        /// <value>
        /// The domain.
        /// </value>
        /// <exception cref="System.ArgumentNullException">value cannot be null</exception>
        public Domain Domain
        {
            get
            {
                if (m_domain == null)
                {
                    m_domain = new Model.Domain();
                    m_domain.LoadFromId(m_domainId);
                    m_domainId = m_domain.Id;
                }
                return m_domain;
            }
            internal set
            {
                m_domain = value;
                m_domainId = m_domain.Id;
                // The installation ID is copied directly, and the cached m_installation is left as
                // it was. Callers such as Domain.AddDevice set Installation afterward.
                m_installationId = m_domain.InstallationId; // Domain would be the one to explicitly set the installation...
            }
        }

        /// <summary>
        /// Gets the map for this device, based on it's existing domain or installation.
        /// </summary>
        public DeviceMap Map
        {
            get
            {
                m_map.Device = this;
                // Reading Map forces the Domain to load, which may query the database.
                m_map.Domain = this.Domain;
                return m_map;
            }
        }

        #region Protected members

        /// <summary>
        /// Saves the device.
        /// </summary>
        /// <param name="rs">The recordset.</param>
        protected void SaveDevice(DynaRecordset rs)
        {
            rs["DEV_NAME"] = Name;
            rs["INST_ID"] = InstallationId;
            rs["DOM_ID"] = DomainId;
        }

        /// <summary>
        /// Abstract method for loading a device.
        /// </summary>
        /// <param name="rs">The record set</param>
        public abstract void Load(Recordset rs);

        /// <summary>
        /// Abstract method for saving a device.
        /// </summary>
        public abstract void Save();

        /// <summary>
        /// Abstract method for deleting a device.
        /// </summary>
        public abstract void Delete();

        #endregion

        #region Private members

        /// <summary>
        /// Loads a device via the recordset argument.
        /// </summary>
        /// <param name="rs">The record set</param>
        protected void LoadDevice(Recordset rs)
        {
            Name = rs.String("DEV_NAME");
            Id = rs.Int("DEV_ID", (int)0);
            // DomainId is set before InstallationId, and each setter clears the other cache. After
            // a load both caches are empty unless the IDs were unchanged.
            DomainId = rs.Int("DOM_ID", (int)0);
            InstallationId = rs.Int("INST_ID", (int)0);
        }

        /// <summary>
        /// Abstract method for loading a device from its ID
        /// </summary>
        /// <param name="id">The ID.</param>
        public abstract void LoadFromId(int id);

        /// <summary>
        /// Abstract method for getting functions.
        /// </summary>
        public abstract IReadOnlyCollection<IFunction> GetFunctions();

        /// <summary>Abstract method for getting links.</summary>
        /// <returns>The list of links.</returns>
        public abstract IReadOnlyCollection<Link> GetLinks();

        #endregion

        /// <summary>Gets the mapping-information for a device, depending on its domain.</summary>
        /// <param name="dom">The domain to get the map for.</param>
        /// <returns>The map for the device, in context of a domain.</returns>
        /// <remarks>The mapping-information for a device depends on where it is.  For example, an electric application unit on its
        /// own might be missing a manufacturer, product and panel, so it's map is different than one that may be on second floor
        /// of founders hall, for instance.</remarks>
        public DeviceMap GetMap(Domain dom)
        {
            return new DeviceMap()
            {
                Device = this,
                Domain = dom
            };
        }

        #region Fields

        int m_installationId;
        Installation m_installation;
        int m_domainId;
        Domain m_domain;
        DeviceMap m_map;

        #endregion

        #region Overridden members

        /// <summary>Compares two objects, by their types and installation-unique keys.</summary>
        /// <param name="device">An object to compare with this object.</param>
        /// <returns>
        ///   <c>true</c> if the current object is equal to the <paramref name="device" /> parameter; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object device)
        {
            var dev = device as AbstractDevice;
            // Equality and hashing follow InstKey, so an unsaved device with Id 0 equals any other
            // unsaved device of the same type. The hash also changes when Id is assigned.
            return dev != null && dev.InstKey == this.InstKey;
        }

        /// <summary>Gets the hash code for this object.</summary>
        /// <returns>The installation unique key's hash code.</returns>
        public override int GetHashCode()
        {
            return this.InstKey.GetHashCode();
        }

        #endregion
    }
}
