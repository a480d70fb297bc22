/*
 * Maps one row of the DOMAINS table to a domain in a tree of domains belonging to an installation.
 * It lazily loads its installation and parent, and queries its devices, functions, panel
 * connectors, child and sibling domains and links. Load fills the object from a recordset, and
 * LoadFromId and Save read or write the row. The image column stays out of the normal field list
 * and is handled by GetImage, SetImage and DeleteImage, whose state decides whether Save writes
 * it. Query results are memoized in a per-instance model cache keyed by method name, and path
 * helpers walk up the parent chain to build readable names.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    [DebuggerDisplay ("{Id} - {Name}")]
    public class Domain : IDatabaseObjectWithIntId, IWithModelCache
    {
        /// <summary>
        /// Column list shared by LoadFromId, Save and the child and sibling queries, and read back
        /// by Load. DOM_IMAGE is left out so that loading many domains does not pull their images.
        /// </summary>
        internal const string SIMPLE_FIELDS = "DOM_ID, INST_ID, DOM_ID_UPPER, DOM_NAME, DOM_TYPE, DOM_ORDER, DOM_SUBTYPE, DOM_SHAPE, DOM_DESCRIPTION, DOM_IMAGE_OPACITY, DOM_ZOOM, DOM_HOFFSET, DOM_VOFFSET";

        public int          Id             { get; internal set; }
        public string       InstKey        { get { return Id.ToString(); } }
        public string       Name           { get; set; }

        #region Domain type

        public DomainType DomainType { get; internal set; }

        #endregion

        private int         m_installationId;
        private Installation m_installation;

        /// <summary>
        /// Assigning a different id drops the held Installation, so the next read of Installation
        /// loads the one matching the new id. Assigning the same id keeps it.
        /// </summary>
        public int          InstallationId { get { return m_installationId; } internal set {
            if (m_installationId != value) {
                m_installation = null;
                m_installationId = value;
            }
        } }

        /// <summary>
        /// On first read, creates an Installation and loads it by m_installationId, then keeps it
        /// until InstallationId changes. The setter takes the id from the given object, keeping
        /// both fields consistent.
        /// </summary>
        public Installation Installation   { get { 
            if (m_installation == null) {
                // Tells an attached debugger that evaluating this getter depends on other threads,
                // because it runs a database load.
                Debugger.NotifyOfCrossThreadDependency();
                m_installation = new Installation();
                m_installation.LoadFromId(m_installationId);
            }
            return m_installation;
        } internal set {
            m_installation = value;
            m_installationId = m_installation.Id;
        } }

        private int? m_parentId;
        private Domain m_parent;

        /// <summary>
        /// Same rule as InstallationId: only a changed id discards the held Parent object. A null
        /// id marks a root domain.
        /// </summary>
        public int?         ParentId       { get { return m_parentId; } internal set {
            if (m_parentId != value) {
                m_parent = null;
                m_parentId = value;
            }
        } }

        /// <summary>
        /// Returns null for a root domain. Otherwise it loads the parent by ParentId on first read
        /// and keeps it. The setter derives ParentId from the given domain, or null.
        /// </summary>
        public Domain Parent {
            get {
                if (m_parent == null) {
                    if (ParentId.HasValue) {
                        Debugger.NotifyOfCrossThreadDependency();
                        m_parent = new Domain();
                        m_parent.LoadFromId(ParentId.Value);
                    }
                }
                return m_parent;
            }
            internal set {
                if (value == null) {
                    m_parentId = null;
                }
                else {
                    m_parentId = value.Id;
                }
                m_parent = value;
            }
        }

        public int          Order          { get; set; }
        public string       SubType        { get; set; }
        public string       Shape          { get; set; }
        public string       Description    { get; set; }
        /// <summary>
        /// An empty array means the image has not been read from the database yet. Null or a
        /// non-empty array counts as known; see StoresValidImage.
        /// </summary>
        private byte[]     m_image        = new byte[0];
        public double       ImageOpacity   { get; set; }
        public double       Zoom           { get; set; }
        public double       HorizontalOffset { get; set; }
        public double       VerticalOffset { get; set; }

        /// <summary>
        /// Created on first use. Each query method stores its result here under its own key, so
        /// later calls on the same instance return that first result without querying again.
        /// </summary>
        IModelCache IWithModelCache.Cache { get {
            if (m_cache == null) {
                m_cache = ModelCacheExtensions.NewInstance();
            }
            return m_cache;
        } }
        private IModelCache m_cache;

        /// <summary>
        /// Used for new domains. It sets the display defaults ImageOpacity 10 and Zoom 1, and Id
        /// stays 0 until Save inserts the row.
        /// </summary>
        internal Domain(DomainType type, string name)
        {
            DomainType = type;
            Name = name;
            ImageOpacity = 10d;
            Zoom = 1d;
        }

        /// <summary>
        /// Used before Load or LoadFromId. All numbers start at 0 and the image is not read.
        /// </summary>
        internal Domain()
        {
        }

        public void Load (Recordset rs)
        {
            Id              = rs.Int   ("DOM_ID",            0);
            DomainType      = (DomainType)rs.Int   ("DOM_TYPE", 0);
            Name            = rs.String("DOM_NAME");
            Order           = rs.Int   ("DOM_ORDER",         0);
            SubType         = rs.String("DOM_SUBTYPE");
            Shape           = rs.String("DOM_SHAPE");
            Description     = rs.String("DOM_DESCRIPTION");
            ImageOpacity    = rs.Double("DOM_IMAGE_OPACITY", 0);
            Zoom            = rs.Double("DOM_ZOOM",          0);
            HorizontalOffset = rs.Double("DOM_HOFFSET",       0);
            VerticalOffset  = rs.Double("DOM_VOFFSET",       0);
            // These go through the property setters, so loading different ids drops any held
            // parent or installation object.
            ParentId        = rs.Nullable<int>("DOM_ID_UPPER");
            InstallationId  = rs.Int   ("INST_ID",           0);

            // Image is not loaded due to its size which would overwhelm memory if all domains are loaded in memory.
        }

        /// <summary>
        /// Leaves the object unchanged when no row has this id.
        /// </summary>
        public void LoadFromId(int id)
        {
            using (ForwardRecordset rs = DB.Db
                   .Forward ("select " + SIMPLE_FIELDS + " from DOMAINS where DOM_ID = " + id.ToString(), true))
            {
                if (!rs.EOF)
                    Load (rs);
            }
        }

        /// <summary>
        /// Inserts or updates the row. When Id is 0 or matches no row, the select is empty, AddNew
        /// adds a row, and the database fills DOM_ID. The image column is only written when its
        /// value is known, so an unread image (empty array) never overwrites the stored one.
        /// </summary>
        public void Save()
        {
            var fields = StoresValidImage ? SIMPLE_FIELDS + ", DOM_IMAGE" : SIMPLE_FIELDS;
            using (var rs = DB.Db.Insert("select " + fields + " from DOMAINS Where DOM_ID = " + Id.ToString(), "DOM_ID")) {
                if (rs.EOF)
                    rs.AddNew();

                rs ["INST_ID"]           = InstallationId;
                rs ["DOM_ID_UPPER"]      = ParentId;
                rs ["DOM_TYPE"]          = DomainType;
                rs ["DOM_NAME"]          = Name;
                rs ["DOM_ORDER"]         = Order;
                rs ["DOM_SUBTYPE"]       = SubType;
                rs ["DOM_SHAPE"]         = Shape;
                rs ["DOM_DESCRIPTION"]   = Description;
                rs ["DOM_IMAGE_OPACITY"] = ImageOpacity;
                rs ["DOM_ZOOM"]          = Zoom;
                rs ["DOM_HOFFSET"]       = HorizontalOffset;
                rs ["DOM_VOFFSET"]       = VerticalOffset;

                if (StoresValidImage) {
                    rs ["DOM_IMAGE"]           = m_image;
                }
                rs.Update();

                // A domain without an order takes its new DOM_ID as order, written in a second
                // update. For example, a row inserted with DOM_ID 57 gets Order 57.
                if (Order <= 0) {
                    Order = rs.Int ("DOM_ID", 0);
                    rs["DOM_ORDER"] = Order;
                    rs.Update();
                }

                // Read back after the update so a newly inserted row gives this object its
                // generated id.
                Id = rs.Int ("DOM_ID", 0);
            }
        }

        /// <summary>
        /// Runs the delete inside a transaction. Any exception rolls it back and is rethrown.
        /// </summary>
        public void Delete()
        {
            DB.Db.BeginTrans();
            try {
                DeleteDatabase.DeleteDomain(Id);
                DB.Db.CommitTrans();
            } catch (Exception) {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Combines bus devices of every type (BusType.None applies no type filter) with power
        /// devices. The two inner calls also cache their own lists.
        /// </summary>
        public IReadOnlyCollection<AbstractDevice> GetDevices()
        {
            return ((IWithModelCache)this).Cache.Get(nameof(GetDevices), () => {
                var devList = new List<AbstractDevice>(20);
                devList.AddRange(GetBusDevices (BusType.None));
                devList.AddRange(GetPowerDevices());
                return devList;
            });
        }

        /// <summary>
        /// Don't cache. SQLiteDataReader can't be enumerated twice.
        /// </summary>
        private IReadOnlyCollection<T> GetTypedDevices<T> (string sql) where T : AbstractDevice, new()
        {
            var devList = new List<T>();
            using (var rs = DB.Db.Forward(sql, false)) {
                while (!rs.EOF) {
                    // The installation is shared only when it is already loaded, so building the
                    // list triggers no Installation query here.
                    T dev = new T { Domain = this };
                    if (m_installation != null) {
                        dev.Installation = Installation;
                    }
                    dev.Load(rs);
                    devList.Add(dev);
                    rs.MoveNext();
                }
            }
            return devList;
        }

        public IReadOnlyCollection<BusDevice> GetBusDevices (BusType busType = BusType.None)
        {
            // The cache key includes the bus type, so each filter has its own entry. For example,
            // BusType.None is stored under "GetBusDevicesNone".
            return ((IWithModelCache)this).Cache.Get(nameof(GetBusDevices) + busType.ToString(), () => {
                var sql = "Select * from BUS_DEVICE" +
                          " where DOM_ID = " + Id.ToString() +
                          (busType != BusType.None ? " and DEVD_TYPE = " + ((int)busType).ToString() : "") +
                          " order by DEV_NAME";
                return GetTypedDevices<BusDevice>(sql);
            });
        }

        public IReadOnlyCollection<PowerDevice> GetPowerDevices()
        {
            return ((IWithModelCache)this).Cache.Get(nameof(GetPowerDevices), () => {
                // Aliases DEV_ID as FN_ID, since power devices are also loaded as functions by
                // GetFunctions.
                var sql = "select POWER_DEVICE.*, DEV_ID as FN_ID from POWER_DEVICE" +
                          " where DOM_ID = " + Id.ToString() +
                          " order by DEV_NAME";
                return GetTypedDevices<PowerDevice>(sql);
            });
        }

        /// <summary>
        /// Sets the parent and the installation before Save, so the row is written with
        /// DOM_ID_UPPER and INST_ID.
        /// </summary>
        internal void AddDomain (Domain dom)
        {
            dom.Parent          = this;
            dom.InstallationId  = InstallationId;
            dom.Save();
        }

        internal void RemoveDomain (Domain dom)
        {
            dom.Delete();
        }

        /// <summary>
        /// Passes only the id when the installation is not loaded, which avoids loading it just to
        /// attach a device.
        /// </summary>
        internal void AddDevice (AbstractDevice device)
        {
            device.Domain = this;
            if (m_installation == null) {
                device.InstallationId = m_installationId;
            } else {
                device.Installation = Installation;
            }
            device.Save();
        }

        internal void RemoveDevice (AbstractDevice device)
        {
            device.Delete();
        }

        /// <summary>
        /// Reads DOM_IMAGE only while m_image is still the empty array. After that, it returns the
        /// held value, including null after DeleteImage.
        /// </summary>
        public byte[] GetImage()
        {
            if (!StoresValidImage) {
                using (var rs = DB.Db.Forward("select DOM_ID, DOM_IMAGE from DOMAINS where DOM_ID = " + Id.ToString(), false)) {
                    if (!rs.EOF) {
                        m_image = rs.Bytes ("DOM_IMAGE");
                    }
                }
            }
            return m_image;
        }

        public void SetImage (byte[] image)
        {
            // Writes the image and the current ImageOpacity straight to the row selected by Id,
            // without going through Save.
            using (var rs = DB.Db.Update("select DOM_ID, DOM_IMAGE, DOM_IMAGE_OPACITY from DOMAINS where DOM_ID = " + Id.ToString())) {
                rs ["DOM_IMAGE"] = image;
                rs ["DOM_IMAGE_OPACITY"] = ImageOpacity;
                rs.Update();
            }
            m_image = image;
        }

        public void DeleteImage()
        {
            // Setting m_image to null marks the image as known and absent, so GetImage does not
            // query again and Save writes null to DOM_IMAGE.
            DB.Db.Exec ("update DOMAINS set DOM_IMAGE = null where DOM_ID = " + Id.ToString());
            m_image = null;
        }

        /// <summary>
        /// True once the image is known: either null, or a non-empty array.
        /// </summary>
        private bool StoresValidImage { get { return m_image == null || m_image.Length > 0; } }

        /// <summary>
        /// Don't cache. SQLiteDataReader can't be enumerated twice.
        /// </summary>
        private IReadOnlyCollection<T> GetTypedFunctions<T> (string sql) where T : IFunction, new()
        {
            var funcList = new List<T>();
            using (var rs = DB.Db.Forward(sql, false)) {
                while (!rs.EOF) {
                    // Functions are built without a domain or installation and get only what Load
                    // reads from the row.
                    T func = new T();
                    func.Load(rs);
                    funcList.Add(func);
                    rs.MoveNext();
                }
            }
            return funcList;
        }

        public IReadOnlyCollection<IFunction> GetFunctions()
        {
            return ((IWithModelCache)this).Cache.Get(nameof(GetFunctions), () => {
                var funcList = new List<IFunction>(30);
                // Power devices are loaded as functions here, without the DEV_NAME ordering that
                // GetPowerDevices uses.
                var sql = "Select POWER_DEVICE.*, DEV_ID as FN_ID from POWER_DEVICE" +
                          " where DOM_ID = " + Id.ToString();
                funcList.AddRange(GetTypedFunctions<PowerDevice>(sql));
                funcList.AddRange(GetBusFunctions());
                return funcList;
            });
        }

        public IReadOnlyCollection<BusFunction> GetBusFunctions()
        {
            return ((IWithModelCache)this).Cache.Get(nameof(GetBusFunctions), () => {
                var funcList = new List<BusFunction>(20);
                // Joins each active function with its device row. Results are sorted by device
                // name, then device id, then FN_ORDER.
                var sql = "select D.*, FN_ID, FN_NAME, FN_STATE, FN_INVARIANCE, FN_DIRECTION, FN_CONNECTOR, FN_PRESET, FN_DEVID, FND_REV, FN_VISIBLE, FN_ACTIVE from " +
                          "BUS_FUNCTION F, BUS_DEVICE D where F.DEV_ID = D.DEV_ID and D.DOM_ID = " + Id.ToString() + " and FN_ACTIVE <> 0" + " order by DEV_NAME, D.DEV_ID, FN_ORDER";
                using (ForwardRecordset rs = DB.Db.Forward(sql, false)) {
                    while (!rs.EOF) {
                        // Each row builds its own BusDevice from the joined columns before the
                        // function is loaded from the same row.
                        var dev = new BusDevice { Domain = this };
                        if (m_installation != null) {
                            dev.Installation = Installation;
                        }
                        dev.Load(rs);
                        var func = new BusFunction { Device = dev };
                        func.Load(rs);
                        funcList.Add(func);
                        rs.MoveNext();
                    }
                }
                return funcList;
            });
        }

        public IReadOnlyCollection<PowerDevice> GetAssociatedPowerDevices()
        {
            return ((IWithModelCache)this).Cache.Get(nameof(GetAssociatedPowerDevices), () => {
                var list = new List<PowerDevice>(100);
                // Selects power devices whose PDEV_PANEL is this domain's id. Their own domains
                // can differ, so each device's Domain is loaded from the row's DOM_ID.
                using (var rs = DB.Db.Forward("select POWER_DEVICE.*, DEV_ID as FN_ID from POWER_DEVICE where PDEV_PANEL = " + Id.ToString(), false)) {
                    Domain lastDom = null;
                    int lastDomId = -1;
                    while (!rs.EOF) {
                        if (lastDomId != rs.Int("DOM_ID", 0)) {
                            lastDom = new Domain();
                            lastDom.LoadFromId(rs.Int("DOM_ID", 0));
                        }
                        var dev = new PowerDevice { Domain = lastDom };
                        if (m_installation != null) {
                            dev.Installation = Installation;
                        }
                        dev.Load(rs);
                        list.Add(dev);
                        rs.MoveNext();
                    }
                }
                return list;
            });
        }

        #region Panel Connectors
        internal void AddPanelConnector (PanelConnector panelConnector)
        {
            panelConnector.Domain = this;
            panelConnector.Save();
        }

        internal void RemovePanelConnector (PanelConnector panelConnector)
        {
            panelConnector.Delete();
        }

        public IReadOnlyCollection<PanelConnector> GetPanelConnectors()
        {
            return ((IWithModelCache)this).Cache.Get(nameof(GetPanelConnectors), () => {
                var list = new List<PanelConnector>();
                var sql = "select * from PANEL_CONNECTOR where DOM_ID = " + Id.ToString();
                using (var rs = DB.Db.Forward(sql, false)) {
                    while (!rs.EOF) {
                        var pc = new PanelConnector() { Domain = this };
                        pc.Load(rs);
                        list.Add(pc);
                        rs.MoveNext();
                    }
                }
                return list;
            });
        }
        #endregion

        #region Domains
        /// <summary>
        /// Don't cache. SQLiteDataReader can't be enumerated twice.
        /// </summary>
        private IReadOnlyCollection<Domain> GetDomainsList (string sql)
        {
            var domList = new List<Domain>();
            using (ForwardRecordset rs = DB.Db.Forward(sql, false)) {
                while (!rs.EOF) {
                    // Setting Parent first sets ParentId to this Id, and then Load reads
                    // DOM_ID_UPPER. For children, the two ids match and the parent object is kept.
                    // For siblings they differ, so the held parent is dropped and loads lazily.
                    var dom = new Domain { Parent = this };
                    if (m_installation != null) {
                        dom.Installation = Installation;
                    }
                    dom.Load(rs);
                    domList.Add(dom);
                    rs.MoveNext();
                }
            }
            return domList;
        }

        public IReadOnlyCollection<Domain> GetChildren()
        {
            return ((IWithModelCache)this).Cache.Get(nameof(GetChildren), () =>
                GetDomainsList("select " + SIMPLE_FIELDS + " from DOMAINS where DOM_ID_UPPER = " + Id.ToString() +
                               " order by DOM_ORDER, DOM_NAME"));
        }

        public IReadOnlyCollection<Domain> GetSiblings()
        {
            return ((IWithModelCache)this).Cache.Get(nameof(GetSiblings), () => {
                // A root domain's siblings are the other root domains of its installation.
                var sql = m_parentId == null
                    ? "select " + SIMPLE_FIELDS + " from DOMAINS where DOM_ID_UPPER is null and INST_ID = " + InstallationId.ToString() + " and DOM_ID <> " + Id.ToString() +
                      " order by DOM_ORDER, DOM_NAME"
                    : "select " + SIMPLE_FIELDS + " from DOMAINS where DOM_ID_UPPER = " + m_parentId.Value.ToString() +
                      " and DOM_ID <> " + Id.ToString() + " order by DOM_ORDER, DOM_NAME";
                return GetDomainsList(sql);
            });
        }

        /// <summary>
        /// Keeps Id, so the clone equals the original under Equals and GetHashCode. The image is
        /// read through GetImage so the clone holds it.
        /// </summary>
        internal Domain Clone()
        {
            return new Domain (DomainType, Name) {
                Id = Id,
                Name = Name,
                DomainType = DomainType,
                InstallationId = InstallationId,
                ParentId = ParentId,
                Order = Order,
                SubType = SubType,
                m_image = GetImage(),
                Shape = Shape,
                Description = Description,
                ImageOpacity = ImageOpacity,
                Zoom = Zoom,
                HorizontalOffset = HorizontalOffset,
                VerticalOffset = VerticalOffset
            };
        }

        /// <summary>
        /// Leaves Id, ParentId and Order unset. Save therefore inserts a new row, and the order
        /// becomes the new DOM_ID.
        /// </summary>
        internal Domain Copy()
        {
            return new Domain (DomainType, Name) {
                InstallationId = InstallationId,
                SubType = SubType,
                m_image = GetImage(),
                Shape = Shape,
                Description = Description,
                ImageOpacity = ImageOpacity,
                Zoom = Zoom,
                HorizontalOffset = HorizontalOffset,
                VerticalOffset = VerticalOffset
            };
        }

        /// <summary>
        /// Walks up from this domain and returns the first one whose type matches, or null once a
        /// root is passed. Each step can load a parent from the database.
        /// </summary>
        public Domain GetUpper (DomainType type)
        {
            if (DomainType == type)
                return this;
            else if (m_parentId.HasValue)
                return Parent.GetUpper(type);
            else
                return null;
        }

        /// <summary>
        /// Same upward walk, matching on Id instead of type.
        /// </summary>
        public Domain GetUpperById(int id)
        {
            if (Id == id)
                return this;
            else if (m_parentId.HasValue)
                return Parent.GetUpperById(id);
            else
                return null;
        }
        #endregion

        #region Links

        internal void AddLink (Link l)
        {
            // Reading Installation loads it if needed, so the link always gets an Installation
            // object.
            l.Installation = Installation;
            l.Domain = this;
            l.Save();
        }

        internal void AddScene (Scene sc)
        {
            sc.Link.Installation = Installation;
            sc.Link.Domain = this;
            sc.Save();
        }

        internal void RemoveLink (Link l)
        {
            l.Delete();
        }

        public IReadOnlyCollection<Link> GetLinks()
        {
            return ((IWithModelCache)this).Cache.Get(nameof(GetLinks), () => {
                var linkList = new List<Link>();
                using (var rs = DB.Db.Forward("select * from LINK where DOM_ID = " + Id.ToString() + " order by LINK_NAME, LINK_ID", false)) {
                    while (!rs.EOF) {
                        Link link = new Link { Domain = this };
                        link.Load(rs);
                        linkList.Add(link);
                        rs.MoveNext();
                    }
                }
                return linkList;
            });
        }
        #endregion

        #region Reporting

        public string GetPath (bool includePanels = false, string separator = "/")
        {
            return GetPathRec (this, includePanels, separator);
        }

        /// <summary>
        /// Builds the path from the root down, recursively. With includePanels false, a panel
        /// parent is skipped. For example, Site/Building/Panel/Room yields "Site/Building/Room",
        /// and with panels it yields "Site/Building/Panel/Room".
        /// </summary>
        private string GetPathRec (Domain dom, bool includePanels, string separator)
        {
            string retVal = dom.Name;
            if (dom.ParentId.HasValue) {
                if (includePanels) {
                    retVal = GetPathRec (dom.Parent, includePanels, separator) + separator + retVal;
                }else if  (dom.Parent.DomainType == DomainType.Panel) {
                    retVal = GetPathRec (dom.Parent.Parent, includePanels, separator) + separator + retVal;
                }
                else {
                    retVal = GetPathRec (dom.Parent, includePanels, separator) + separator + retVal;
                }
            }
            return retVal;
        }
     
        /// <summary>
        /// Always ends with this domain's name. Ancestors are added only where GetShortPathRec
        /// finds them distinguishing. For example, Site (no sibling roots), then Building A
        /// (sibling Building B), then Room 1 gives "Building A/Room 1".
        /// </summary>
        public string GetShortPath (bool includePanels = false, string separator = "/")
        {
            string retVal = Name;
            if (ParentId != null) {
                string result = GetShortPathRec (Parent, includePanels, separator);
                if (!string.IsNullOrWhiteSpace(result))
                    retVal = result + separator + retVal;
            }
            return retVal;
        }

        private string GetShortPathRec (Domain dom, bool includePanels, string separator)
        {
            string retVal = string.Empty;
            string upperPath = string.Empty;
            if (dom != null) {
                var siblings = dom.GetSiblings();
                if (!includePanels) {
                    siblings = siblings.Where(a => a.DomainType != DomainType.Panel).ToList();
                }
                // A level with no siblings, or a panel when panels are excluded, adds no name, but
                // the walk continues to its parent.
                if (siblings.Count == 0 || (!includePanels && dom.DomainType == DomainType.Panel)) {
                    if (dom.ParentId.HasValue)
                        retVal = GetShortPathRec(dom.Parent, includePanels, separator);
                }
                else {
                    // A level that has siblings is named, and its own ancestors are resolved the
                    // same way with a separator, skipping a panel parent when panels are excluded.
                    retVal = dom.Name;
                    if (dom.ParentId.HasValue) {
                        if (includePanels) {
                            upperPath = GetShortPathRec(dom.Parent, includePanels, separator);
                        }
                        else if (dom.Parent.DomainType == DomainType.Panel) {
                            upperPath = GetShortPathRec(dom.Parent.Parent, includePanels, separator);
                        }
                        else {
                            upperPath = GetShortPathRec(dom.Parent, includePanels, separator);
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(upperPath))
                        retVal = upperPath + separator + retVal;
                }
            }
            return retVal;
        }
        #endregion

        #region Compare, hash

        /// <summary>
        /// Equality rests on Id alone. Two unsaved domains, both with Id 0, therefore compare
        /// equal.
        /// </summary>
        public override bool Equals (object domain)
        {
            var dom = domain as Domain;
            return dom != null &&
                   dom.Id == this.Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
        #endregion
    }
}
