using System;
using System.Collections.Generic;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    /// <summary>
    /// Represents a domain in an installation.
    /// </summary>
    public class Domain : IDatabaseObjectWithIntId, IWithModelCache
    {
        /// <summary>
        /// The ID fields and the cached objects are kept in step by the setters: changing an ID
        /// clears the cached object, so the next getter call reloads it from the database.
        /// </summary>
        int m_installationId;
        Installation m_installation;
        int? m_parentId;
        Domain m_parent;
        IModelCache m_cache;
        /// <summary>
        /// An empty array means the image has not been read yet. Null means it was deleted or the
        /// stored value is null. See StoresValidImage.
        /// </summary>
        byte[] m_image = new byte[0];

        /// <summary>
        /// Gets the domain's database ID.
        /// </summary>
        /// <value>
        /// The ID.
        /// </value>
        public int Id { get; internal set; }

        /// <summary>
        /// Gets the domain's installation-unique key.
        /// </summary>
        /// <value>
        /// The Installation-Unique Key.
        /// </value>
        public string InstKey
        {
            get { return Id.ToString(); }
        }

        /// <summary>
        /// Gets the name of the Domain.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the type of the Domain.
        /// </summary>
        public DomainType DomainType { get; internal set; }

        /// <summary>
        /// Gets the ID of the Installation that this Domain belongs to.
        /// </summary>
        public int InstallationId
        {
            get { return m_installationId; }
            internal set
            {
                if (m_installationId != value)
                {
                    // The cached Installation is dropped only when the ID really changes, so
                    // setting the same ID again keeps the loaded object.
                    m_installation = null;
                    m_installationId = value;
                }
            }
        }

        /// <summary>
        /// Gets the Installation that this Domain belongs to.
        /// </summary>
        public Installation Installation
        {
            get
            {
                if (m_installation == null)
                {
                    // Lazy load. If no row has this ID, LoadFromId leaves the new Installation's
                    // fields unset and it is still returned and cached.
                    m_installation = new Model.Installation();
                    m_installation.LoadFromId(m_installationId);
                }
                return m_installation;
            }
            internal set
            {
                m_installation = value;
                // Throws NullReferenceException for a null value, because Id is read straight
                // after the assignment.
                m_installationId = m_installation.Id;
            }
        }

        /// <summary>
        /// Gets the ID of the parent Domain.
        /// </summary>
        public int? ParentId
        {
            get { return m_parentId; }
            internal set
            {
                // Same rule as InstallationId: the cached parent is dropped only on a real change
                // of ID.
                if (m_parentId != value)
                {
                    m_parent = null;
                    m_parentId = value;
                }
            }
        }

        /// <summary>
        /// Gets the Parent domain for this domain.
        /// </summary>
        public Domain Parent
        {
            get
            {
                if (m_parent == null)
                {
                    // A root domain, with no ParentId, always returns null here. Callers in the
                    // path and upper-domain methods check ParentId before they touch Parent.
                    if (ParentId.HasValue)
                    {
                        m_parent = new Model.Domain();
                        m_parent.LoadFromId(ParentId.Value);
                    }
                }
                return m_parent;
            }
            internal set
            {
                // Null makes this a root domain. Otherwise the ID is copied from the parent, so
                // the parent should already be saved and have a real Id.
                if (value == null)
                {
                    m_parentId = null;
                }
                else
                {
                    m_parentId = value.Id;
                }
                m_parent = value;
            }
        }

        /// <summary>
        /// Gets the order that Domains should be sorted in.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Gets or sets the subtype of this domain.
        /// </summary>
        public string SubType { get; set; }

        /// <summary>
        /// Gets or sets the domain's shape.
        /// </summary>
        public string Shape { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the opacity of the image used.
        /// </summary>
        public double ImageOpacity { get; set; }

        /// <summary>Gets or sets the zoom.</summary>
        public double Zoom { get; set; }

        /// <summary>Gets or sets the horizontal offset.</summary>
        public double HorizontalOffset { get; set; }

        /// <summary>
        /// Gets or sets the vertical offset.
        /// </summary>
        public double VerticalOffset { get; set; }

        #region IWithModelCache Members

        IModelCache IWithModelCache.Cache
        {
            get
            {
                if (m_cache == null)
                {
                    // One cache per instance. Every Get* method below caches its first result
                    // here, so later database changes are not seen through this same object.
                    m_cache = ModelCacheExtensions.NewInstance();
                }
                return m_cache;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Domain"/> class.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="name">The name.</param>
        internal Domain(DomainType type, string name)
        {
            this.DomainType = type;
            this.Name = name;
            // Only this constructor sets these defaults. The parameterless constructor leaves
            // ImageOpacity and Zoom at 0 until Load fills them.
            this.ImageOpacity = 10;
            this.Zoom = 1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Domain"/> class.
        /// </summary>
        internal Domain()
        { }

        #endregion

        #region Loading / Saving

        /// <summary>
        /// Loads this Domain from the specified 'recordset'.
        /// </summary>
        /// <param name="rs">The recordset to load from.</param>
        public void Load(Recordset rs)
        {
            this.Id = rs.Int("DOM_ID", 0);
            // A missing DOM_TYPE becomes enum value 0.
            this.DomainType = (DomainType)rs.Int("DOM_TYPE", (int)0);
            this.Name = rs.String("DOM_NAME");
            this.Order = rs.Int("DOM_ORDER", (int)0);
            this.SubType = rs.String("DOM_SUBTYPE");
            this.Shape = rs.String("DOM_SHAPE");
            this.Description = rs.String("DOM_DESCRIPTION");
            this.ImageOpacity = rs.Double("DOM_IMAGE_OPACITY", 0d);
            this.Zoom = rs.Double("DOM_ZOOM", 0d);
            this.HorizontalOffset = rs.Double("DOM_HOFFSET", 0d);
            this.VerticalOffset = rs.Double("DOM_VOFFSET", 0d);
            // DOM_ID_UPPER is read as nullable so that a root domain keeps ParentId null instead
            // of 0.
            this.ParentId = rs.Nullable<int>("DOM_ID_UPPER");
            this.InstallationId = rs.Int("INST_ID", (int)0);
        }

        /// <summary>
        /// Column list shared by Load, LoadFromId, Save and the child and sibling queries. Load
        /// reads each of these columns, so a column added here also needs a matching line in Load
        /// and in Save.
        /// </summary>
        internal const string SIMPLE_FIELDS = "DOM_ID, INST_ID, DOM_ID_UPPER, DOM_NAME, DOM_TYPE, DOM_ORDER, DOM_SUBTYPE, DOM_SHAPE, DOM_DESCRIPTION, DOM_IMAGE_OPACITY, DOM_ZOOM, DOM_HOFFSET, DOM_VOFFSET";

        /// <summary>
        /// Loads the specified ID from the Database.
        /// </summary>
        /// <param name="id">The ID.</param>
        public void LoadFromId(int id)
        {
            // LoadFromId has no result value. A missing row leaves this instance unchanged,
            // including Id 0 for a new object.
            using (ForwardRecordset rs = DB.Db.Forward(
                @"select " + SIMPLE_FIELDS + @" from DOMAINS where DOM_ID = " + id.ToString(), true))
            {
                if (!rs.EOF)
                {
                    this.Load(rs);
                }
            }
        }

        /// <summary>
        /// Saves this instance of the Domain to the Database.
        /// </summary>
        public void Save()
        {
            // Create the "Fields List"...
            string fieldsList;
            // The image column is written only when the image is loaded or explicitly null. While
            // m_image is empty, which means not yet read, DOM_IMAGE is left out so that Save does
            // not overwrite the stored image.
            if (this.StoresValidImage) fieldsList = SIMPLE_FIELDS + ", " + "DOM_IMAGE";
            else fieldsList = SIMPLE_FIELDS;

                // For a new domain, Id is 0 and no row matches, so a new row is added. DOM_ID is
                // named as the auto-increment key column.
                using (DynaRecordset rs = DB.Db.Insert("select " + fieldsList + @" from DOMAINS Where DOM_ID = " + this.Id, @"DOM_ID"))
            {
                if (rs.EOF)
                {
                    // When no row matches, a new one is added, so Save works for both insert and
                    // update.
                    rs.AddNew();
                }
                rs["INST_ID"] = this.InstallationId;
                rs["DOM_ID_UPPER"] = this.ParentId;
                rs["DOM_TYPE"] = this.DomainType;
                // Name is written as a plain column value, so a null Name is stored as-is.
                rs["DOM_NAME"] = this.Name;
                rs["DOM_ORDER"] = this.Order;
                rs["DOM_SUBTYPE"] = this.SubType;
                rs["DOM_SHAPE"] = this.Shape;
                rs["DOM_DESCRIPTION"] = this.Description;
                rs["DOM_IMAGE_OPACITY"] = this.ImageOpacity;
                rs["DOM_ZOOM"] = this.Zoom;
                rs["DOM_HOFFSET"] = this.HorizontalOffset;
                rs["DOM_VOFFSET"] = this.VerticalOffset;
                if (this.StoresValidImage)
                {
                    rs["DOM_IMAGE"] = m_image;
                }
                rs.Update();
                // The order falls back to the new row's ID, which needs a first Update to assign
                // DOM_ID. For example, a new domain saved with Order 0 that gets DOM_ID 57 ends
                // with Order 57, so it sorts after older domains.
                if (this.Order <= 0)
                {
                    this.Order = rs.Int("DOM_ID", (int)0);
                    rs["DOM_ORDER"] = this.Order;
                    rs.Update();
                }

                // Copies the database-assigned ID back so that later calls such as SetImage and
                // GetChildren address this row.
                this.Id = rs.Int("DOM_ID", 0);
            }
        }

        /// <summary>
        /// Deletes this domain from the database
        /// </summary>
        public void Delete()
        {
            // DeleteDomain runs inside one transaction. If it throws, everything is rolled back
            // and the exception is rethrown unchanged.
            DB.Db.BeginTrans();
            try
            {
                DeleteDatabase.DeleteDomain(this.Id);
                DB.Db.CommitTrans();
            }
            catch (Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        #endregion

        #region Device methods

        /// <summary>
        /// Gets a list of the Bus Devices <b>and</b> Power Devices available on this domain.
        /// </summary>
        /// <returns>The list of devices.</returns>
        public IReadOnlyCollection<AbstractDevice> GetDevices()
        {
            // The combined list is cached separately from the bus and power lists it is built
            // from. All three share the same cache lifetime.
            return ((IWithModelCache)this).Cache.Get("GetDevices", () =>
            {
                var result = new List<AbstractDevice>(20);
                result.AddRange(this.GetBusDevices(BusType.None));
                result.AddRange(this.GetPowerDevices());
                return result;
            });
        }

        private IReadOnlyCollection<T> GetTypedDevices<T>(string sql) where T : AbstractDevice, new()
        {
            var devices = new List<T>();
            using (ForwardRecordset rs = DB.Db.Forward(sql, false))
            {
                while (!rs.EOF)
                {
                    var dev = new T() { Domain = this };
                    // The installation is passed on only when it is already loaded, so a device
                    // load never starts an extra installation query.
                    if (m_installation != null) dev.Installation = this.Installation;
                    dev.Load(rs);
                    devices.Add(dev);
                    rs.MoveNext();
                }
            }
            return devices;
        }

        /// <summary>
        /// Gets all Bus Devices which are on this domain.
        /// </summary>
        /// <param name="busType">The bus media, if desired.</param>
        /// <returns>The list of devices.</returns>
        public IReadOnlyCollection<BusDevice> GetBusDevices(BusType busType = BusType.None)
        {
            // The cache key includes the bus type, so each media filter gets its own cached list.
            // BusType.None means no filter.
            return ((IWithModelCache)this).Cache.Get("GetBusDevices" + busType, () =>
            {
                string sql = @"Select * from BUS_DEVICE where DOM_ID = " + this.Id + (busType != BusType.None ? " and DEVD_TYPE = " + (int)busType : "") + " order by DEV_NAME";
                return this.GetTypedDevices<BusDevice>(sql);
            });
        }

        /// <summary>
        /// Gets all Power devices which are directly associated with this domain.
        /// </summary>
        /// <returns>The list of devices.</returns>
        public IReadOnlyCollection<PowerDevice> GetPowerDevices()
        {
            return ((IWithModelCache)this).Cache.Get("GetPowerDevices", () =>
            {
                // FN_ID is aliased to DEV_ID because a power device is also loaded as a function,
                // with its function ID equal to its device ID.
                string sql = @"select POWER_DEVICE.*, DEV_ID as FN_ID from POWER_DEVICE where DOM_ID = " + this.Id + @" order by DEV_NAME";
                return this.GetTypedDevices<PowerDevice>(sql);
            });
        }

        /// <summary>
        /// Internal Method for adding a Domain (Brand, Product, Panel).
        /// </summary>
        /// <param name="dom">The domain to add.</param>
        internal void AddDomain(Domain dom)
        {
            dom.Parent = this;
            // The parent is set before the installation and before Save, so the saved row carries
            // both this domain's ID and its installation.
            dom.InstallationId = this.InstallationId;
            dom.Save();
        }

        /// <summary>
        /// Internal method for removing a Domain (Brand, Product, Panel).
        /// </summary>
        /// <param name="dom">The domain to remove.</param>
        internal void RemoveDomain(Domain dom)
        {
            dom.Delete();
        }

        /// <summary>
        /// Internal method for adding a device to this domain.
        /// </summary>
        /// <param name="device">The device to add.</param>
        internal void AddDevice(AbstractDevice device)
        {
            device.Domain = this;
            // Copies only the ID while the installation is not loaded, which avoids forcing a
            // database read just to pass it on.
            if (m_installation == null)
            {
                device.InstallationId = m_installationId;
            }
            else
            {
                device.Installation = m_installation;
            }
            device.Save();
        }

        /// <summary>
        /// Internal method for removing a device from this domain.
        /// </summary>
        /// <param name="device">The device to remove.</param>
        internal void RemoveDevice(AbstractDevice device)
        {
            device.Delete();
        }

        #endregion

        #region Image methods

        /// <summary>
        /// Gets an image for this domain, if available.
        /// </summary>
        /// <returns>The Image as a byte-array.</returns>
        public byte[] GetImage()
        {
            // Reads from the database only while m_image is still the empty "not read" marker.
            // After a read, or after DeleteImage sets null, the field is returned as it is.
            if (!this.StoresValidImage)
            {
                using (ForwardRecordset rs = DB.Db.Forward(@"select DOM_ID, DOM_IMAGE from DOMAINS where DOM_ID = " + this.Id.ToString(), false))
                {
                    if (!rs.EOF)
                    {
                        // Replaces the empty marker with the stored bytes, which may be null when
                        // the column is null, so the next call does not query again.
                        m_image = rs.Bytes("DOM_IMAGE");
                    }
                }
            }
            return m_image;
        }

        /// <summary>
        /// Changes the domain's image to the specified 'image' argument.
        /// </summary>
        /// <param name="image">The image to save to the database.</param>
        public void SetImage(byte[] image)
        {
            using (DynaRecordset rs = DB.Db.Update(@"select DOM_ID, DOM_IMAGE, DOM_IMAGE_OPACITY from DOMAINS where DOM_ID = " + this.Id))
            {
                rs["DOM_IMAGE"] = image;
                // The opacity is saved together with the image, so any unsaved ImageOpacity change
                // is persisted here as well.
                rs["DOM_IMAGE_OPACITY"] = this.ImageOpacity;
                rs.Update();
            }
            m_image = image;
        }

        /// <summary>Deletes the image from this domain.</summary>
        public void DeleteImage()
        {
            DB.Db.Exec(@"update DOMAINS set DOM_IMAGE = null where DOM_ID = " + this.Id);
            // Null marks the image as known-absent: later GetImage calls skip the database, and
            // Save writes null to DOM_IMAGE.
            m_image = null;
        }

        private bool StoresValidImage
        {
            // True for null as well as for non-empty bytes. Only the empty array, meaning "not yet
            // read", counts as invalid.
            get { return m_image == null || m_image.Length != 0; }
        }

        #endregion

        private IReadOnlyCollection<T> GetTypedFunctions<T>(string sql) where T : IFunction, new()
        {
            var result = new List<T>();
            using (var rs = DB.Db.Forward(sql, false))
            {
                while (!rs.EOF)
                {
                    var func = new T();
                    func.Load(rs);
                    result.Add(func);
                    rs.MoveNext();
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the Bus and Power Functions for this domain.
        /// </summary>
        /// <returns>The list of functions.</returns>
        public IReadOnlyCollection<IFunction> GetFunctions()
        {
            return ((IWithModelCache)this).Cache.Get("GetFunctions", () =>
            {
                var list = new List<IFunction>(30);
                string sql = @"Select POWER_DEVICE.*, DEV_ID as FN_ID from POWER_DEVICE where DOM_ID = " + this.Id;
                list.AddRange(this.GetTypedFunctions<PowerDevice>(sql));
                list.AddRange(this.GetBusFunctions());
                return list;
            });
        }

        /// <summary>
        /// Gets the bus functions.
        /// </summary>
        /// <returns>The list of functions.</returns>
        public IReadOnlyCollection<BusFunction> GetBusFunctions()
        {
            return ((IWithModelCache)this).Cache.Get("GetBusFunctions", () =>
            {
                var result = new List<BusFunction>(20);

                // Only active functions are returned. Each row carries the full device columns
                // plus the function columns, so one query fills both objects.
                string sql = @"select D.*, FN_ID, FN_NAME, FN_STATE, FN_INVARIANCE, FN_DIRECTION, FN_CONNECTOR, FN_PRESET, FN_DEVID, FND_REV, FN_VISIBLE, FN_ACTIVE " +
                @"from BUS_FUNCTION F, BUS_DEVICE D where F.DEV_ID = D.DEV_ID and D.DOM_ID = " + this.Id + " and FN_ACTIVE <> 0 order by DEV_NAME, D.DEV_ID, FN_ORDER";
                using (var rs = DB.Db.Forward(sql, false))
                {
                    while (!rs.EOF)
                    {
                        // A new BusDevice is created for every function row, so functions of the
                        // same device do not share one device instance.
                        var dev = new BusDevice() { Domain = this }; // Just set the domain, because we know we're here, so no need to go to the database to get it.
                        if (m_installation != null) dev.Installation = m_installation;
                        dev.Load(rs);

                        var func = new BusFunction() { Device = dev };
                        func.Load(rs);
                        result.Add(func);
                        rs.MoveNext();
                    }
                }
                return result;
            });
        }

        /// <summary>
        /// Gets a list of all Power Devices which are "contained" in this domain, but the Power device does not actually
        /// have a domain ID equal to this domain's.
        /// </summary>
        /// <returns>The list of devices.</returns>
        public IReadOnlyCollection<PowerDevice> GetAssociatedPowerDevices()
        {
            return ((IWithModelCache)this).Cache.Get("GetAssociatedPowerDevices", () =>
            {
                var list = new List<PowerDevice>(100);
                // Selects by PDEV_PANEL, not DOM_ID, so these devices can belong to other domains.
                using (ForwardRecordset rs = DB.Db.Forward(@"select POWER_DEVICE.*, DEV_ID as FN_ID from POWER_DEVICE where PDEV_PANEL = " + this.Id, false))
                {
                    Domain domain = null;
                    int lastId = -1;
                    while (!rs.EOF)
                    {
                        // A domain is reloaded only when DOM_ID changes from the previous row.
                        // Without an ORDER BY, rows for the same domain that are not next to each
                        // other load that domain again.
                        if (lastId != rs.Int("DOM_ID", (int)0))
                        {
                            domain = new Domain();
                            domain.LoadFromId(rs.Int("DOM_ID", (int)0));
                        }
                        var dev = new PowerDevice() { Domain = domain };
                        if (m_installation != null) dev.Installation = m_installation;
                        dev.Load(rs);
                        list.Add(dev);
                        rs.MoveNext();
                    }
                }
                return list;
            });
        }

        /// <summary>Adds a Panel Connector to this Panel.</summary>
        /// <param name="panelConnector">The panel connector.</param>
        internal void AddPanelConnector(PanelConnector panelConnector)
        {
            panelConnector.Domain = this;
            panelConnector.Save();
        }

        /// <summary>Removes a Panel Connector.</summary>
        /// <param name="panelConnector">The panel connector.</param>
        internal void RemovePanelConnector(PanelConnector panelConnector)
        {
            panelConnector.Delete();
        }

        /// <summary>Gets Panel Connectors for this Panel.</summary>
        /// <returns>The list of panel connectors.</returns>
        public IReadOnlyCollection<PanelConnector> GetPanelConnectors()
        {
            return ((IWithModelCache)this).Cache.Get("GetPanelConnectors", () =>
            {
                var list = new List<PanelConnector>();
                using (ForwardRecordset rs = DB.Db.Forward(@"select * from PANEL_CONNECTOR where DOM_ID = " + this.Id, false))
                {
                    while (!rs.EOF)
                    {
                        var pc = new PanelConnector() { Domain = this }; // Just set the domain, because we know we're here, so no need to go to the database to get it.
                        pc.Load(rs);
                        list.Add(pc);
                        rs.MoveNext();
                    }
                }
                return list;
            });
        }

        /// <summary>
        /// Gets the Child Domains ("Sub-Domains") of this domain.
        /// </summary>
        public IReadOnlyCollection<Domain> GetChildren()
        {
            return ((IWithModelCache)this).Cache.Get("GetChildren", () =>
            {
                // Each child gets this domain as its Parent, so a child's path walk does not
                // reload the parent.
                return GetDomainsList(@"select " + SIMPLE_FIELDS + @" from DOMAINS where DOM_ID_UPPER = " + this.Id + @" order by DOM_ORDER, DOM_NAME");
            });
        }

        /// <summary>
        /// Gets the domains which are at the same level as this one.
        /// </summary>
        /// <returns>The list of sibling domains.</returns>
        public IReadOnlyCollection<Domain> GetSiblings()
        {
            return ((IWithModelCache)this).Cache.Get("GetSiblings", () =>
            {
                string query;
                if (!m_parentId.HasValue)
                {
                    // Root siblings are the other domains of the same installation with no parent.
                    // The current domain is always excluded, so a domain with no siblings gets an
                    // empty list.
                    query = @"select " + SIMPLE_FIELDS + @" from DOMAINS where DOM_ID_UPPER is null and INST_ID = " + m_installationId + @" and DOM_ID <> " + this.Id + @" order by DOM_ORDER, DOM_NAME";
                }
                else
                {
                    query = @"select " + SIMPLE_FIELDS + @" from DOMAINS where DOM_ID_UPPER = " + m_parentId.Value + @" and DOM_ID <> " + this.Id + @" order by DOM_ORDER, DOM_NAME";
                }
                return GetDomainsList(query);
            });
        }

        private IReadOnlyCollection<Domain> GetDomainsList(string sql)
        {
            var result = new List<Domain>();
            using (ForwardRecordset rs = DB.Db.Forward(sql, false))
            {
                while (!rs.EOF)
                {
                    // The Parent here is this domain, which is only correct for children. For
                    // siblings from GetSiblings, this sets m_parentId to this domain's ID until
                    // Load overwrites ParentId with the stored value, which drops this cached
                    // parent again.
                    var domain = new Domain() { Parent = this }; // Just set the parent, because we know we're here, so no need to go to the database to get it.
                    if (m_installation != null) domain.Installation = m_installation;
                    domain.Load(rs);
                    result.Add(domain);
                    rs.MoveNext();
                }
            }
            return result;
        }

        internal Domain Clone()
        {
            // Clone keeps the Id and the parent, so saving it updates the same row. GetImage is
            // called first to make sure the copy carries the real image bytes and not the empty
            // marker.
            return new Domain(this.DomainType, this.Name)
            {
                Id = this.Id,
                Name = this.Name,
                DomainType = this.DomainType,
                InstallationId = this.InstallationId,
                ParentId = this.ParentId,
                Order = this.Order,
                SubType = this.SubType,
                m_image = this.GetImage(),
                Shape = this.Shape,
                Description = this.Description,
                ImageOpacity = this.ImageOpacity,
                Zoom = this.Zoom,
                HorizontalOffset = this.HorizontalOffset,
                VerticalOffset = this.VerticalOffset
            };
        }

        internal Domain Copy()
        {
            // Copy leaves Id at 0 and has no parent or Order, so Save inserts a new row and
            // assigns a fresh Order. The parent must be set, for example through AddDomain, before
            // saving.
            return new Domain(this.DomainType, this.Name)
            {
                InstallationId = this.InstallationId,
                SubType = this.SubType,
                m_image = this.GetImage(),
                Shape = this.Shape,
                Description = this.Description,
                ImageOpacity = this.ImageOpacity,
                Zoom = this.Zoom,
                HorizontalOffset = this.HorizontalOffset,
                VerticalOffset = this.VerticalOffset
            };
        }

        /// <summary>
        /// Gets the "upper" domain of the specified domain-type.
        /// </summary>
        /// <param name="type">The type of domain.</param>
        /// <returns>The upper "type"-domain.</returns>
        public Domain GetUpper(DomainType type)
        {
            // This domain counts as its own upper domain when the type matches. The walk climbs
            // ParentId links and returns null after passing the root.
            if (this.DomainType == type) return this;
            if (m_parentId.HasValue)
            {
                return Parent.GetUpper(type);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the "upper" domain with the specified ID.
        /// </summary>
        /// <param name="id">The ID of the domain to retrieve.</param>
        /// <returns>The domain</returns>
        public Domain GetUpperById(int id)
        {
            if (this.Id == id) return this;
            if (m_parentId.HasValue)
            {
                return Parent.GetUpperById(id);
            }
            else
            {
                return null;
            }
        }

        #region Link methods

        internal void AddLink(Link l)
        {
            l.Installation = this.Installation;
            l.Domain = this;
            l.Save();
        }

        internal void RemoveLink(Link l)
        {
            l.Delete();
        }

        internal void AddScene(Scene sc)
        {
            // Sets the installation and domain on the scene's Link before saving the Scene.
            sc.Link.Installation = this.Installation;
            sc.Link.Domain = this;
            sc.Save();
        }

        /// <summary>
        /// Gets a list of links which are associated with this domain.
        /// </summary>
        /// <returns>The list of links.</returns>
        public IReadOnlyCollection<Link> GetLinks()
        {
            return ((IWithModelCache)this).Cache.Get("GetLinks", () =>
            {
                var list = new List<Link>();
                using (ForwardRecordset rs = DB.Db.Forward(@"select * from LINK where DOM_ID = " + this.Id + @" order by LINK_NAME, LINK_ID", false))
                {
                    while (!rs.EOF)
                    {
                        var l = new Link() { Domain = this }; // Just set the domain, because we know we're here, so no need to go to the database to get it.
                        l.Load(rs);
                        list.Add(l);
                        rs.MoveNext();
                    }
                }
                return list;
            });
        }

        #endregion

        /// <summary>
        /// Gets the the full path of this Domain, separated by a '/' character. (This is a literal '/' which doesn't mean "escape" in the path. I couldn't choose anything else.)
        /// <para>i.e. A location like "Building 1 / Mechanical System / 2nd Floor" would be returned as a string.</para>
        /// </summary>
        /// <param name="includePanels">A flag to decide if '*Panel'-type domains should be considered in the result.</param>
        /// <param name="separator">The separator character(s) to use between domain names.  Default is &quot;/&quot;</param>
        /// <returns>
        /// The path, as described above.
        /// </returns>
        public string GetPath(bool includePanels = false, string separator = "/")
        {
            return GetPathRec(this, includePanels, separator);
        }

        private string GetPathRec(Domain dom, bool includePanels, string separator)
        {
            // Builds the path from root to leaf by recursion on the parents. For example, Building
            // 1 > Panel A > Floor 2, without panels, gives "Building 1/Floor 2".
            string sb = dom.Name;
            if (dom.ParentId.HasValue)
            {
                if (includePanels)
                {
                    sb = GetPathRec(dom.Parent, includePanels, separator) + separator + sb;
                }
                else if (dom.Parent.DomainType == DomainType.Panel)
                {
                    sb = GetPathRec(dom.Parent.Parent, includePanels, separator) + separator + sb;
                }
                else
                {
                    sb = GetPathRec(dom.Parent, includePanels, separator) + separator + sb;
                }
            }
            return sb;
        }

        /// <summary>
        /// Gets the the full path of this Domain, separated by a '/' character. (This is a literal '/' which doesn't mean "escape" in the path. I couldn't choose anything else.)
        /// <para>i.e. A location like "Building 1 / Mechanical System / 2nd Floor" would be returned as a string.</para>
        /// </summary>
        /// <param name="includePanels">A flag to decide if '*Panel'-type domains should be considered in the result.</param>
        /// <param name="separator">The separator character(s) to use between domain names.  Default is &quot;/&quot;</param>
        /// <returns>
        /// The path, as described above.
        /// </returns>
        public string GetShortPath(bool includePanels = false, string separator = "/")
        {
            string shortPath = this.Name;
            string parentPathPart = string.Empty;
            if (this.ParentId != null)
            {
                // The name of a domain is always kept. Each ancestor that has no siblings is
                // dropped, because its name does not help tell the path apart.
                parentPathPart = GetShortPathRec(this.Parent, includePanels, separator);
                if (!string.IsNullOrWhiteSpace(parentPathPart)) shortPath = parentPathPart + separator + shortPath;
            }
            return shortPath;
        }

        private string GetShortPathRec(Domain dom, bool includePanels, string separator)
        {
            string result = string.Empty;
            string parentPathPart = string.Empty;
            if (dom != null)
            {
                var siblings = dom.GetSiblings();
                // An ancestor with no siblings, or a panel when panels are excluded, adds no name,
                // but the walk continues upward.
                if (siblings.Count == 0 || (!includePanels && dom.DomainType == DomainType.Panel))
                {
                    if (dom.ParentId.HasValue)
                    {
                        result = GetShortPathRec(dom.Parent, includePanels, separator);
                    }
                }
                else
                {
                    result = dom.Name;
                    if (dom.ParentId.HasValue)
                    {
                        if (includePanels)
                        {
                            parentPathPart = GetShortPathRec(dom.Parent, includePanels, separator);
                        }
                        else if (dom.Parent.DomainType == DomainType.Panel)
                        {
                            parentPathPart = GetShortPathRec(dom.Parent.Parent, includePanels, separator);
                        }
                        else
                        {
                            parentPathPart = GetShortPathRec(dom.Parent, includePanels, separator);
                        }
                    }
                    // An empty ancestor part adds no separator, so there is no leading "/".
                    if (!string.IsNullOrWhiteSpace(parentPathPart)) result = parentPathPart + separator + result;
                }
            }
            return result;
        }

        #region Overridden methods

        /// <summary>Compares two objects by their type and installation-unique key.</summary>
        /// <param name="domain">An object to compare with this object.</param>
        /// <returns>
        ///   <c>true</c> if the current object is equal to the <paramref name="domain" /> parameter; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object domain)
        {
            var dom = domain as Domain;
            // Equality and hashing use only Id, so all unsaved domains with Id 0 compare equal.
            // The hash also changes when Save assigns an Id, so an unsaved domain should not be
            // used as a dictionary key.
            return dom != null && dom.Id == this.Id;
        }

        /// <summary>Gets the hash code for this object.</summary>
        /// <returns>The instance key's hash code.</returns>
        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        #endregion
    }
}
