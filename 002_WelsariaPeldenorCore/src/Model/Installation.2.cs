/*
 * Holds one INSTALLATION row and gives access to everything stored under its id: domains, lines,
 * C-Bus networks, links, scenes, devices, group addresses and blobs. Load and Save map the columns
 * to properties, and Save takes back the key the database assigns. Most Get methods hand their
 * query to the model cache as a factory, under a key built from the method name plus its
 * arguments. The blob methods go to the database on every call. The Add methods attach a child to
 * this installation and let the child save itself, and two events report deleted links and
 * deactivated functions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NLog;
using Welsaria.Peldenor.Core.Library.ChannelTypes;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    public class Installation: IDatabaseObjectWithIntId, IWithModelCache
    {
        /// <summary>
        /// Used only by the two event raisers at the end, to record exceptions thrown by handlers.
        /// </summary>
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();

        public int Id { get; private set; }
        public string Customer { get; set; }
        public String Address { get; set; }
        public String Contract { get; set; }
        public String Guid { get; set; }
        public Boolean IsToSave { get; set; }

        public string Company { get; set; }
        public string Contact { get; set; }
        public string LogoName { get; set; }
        public string CompanyAddress { get; set; }
        public string Tel { get; set; }
        public string Gsm { get; set; }
        public string Mail { get; set; }

        /// <summary>
        /// The key is the id alone, so two instances loaded from the same row compare by the same
        /// key; before the first Save it is "0".
        /// </summary>
        public string InstKey { get { return this.Id.ToString(); } }

        #region Events

        public event EventHandler<LinkDeletedEventArgs> LinkDeleted;
        public event EventHandler<FunctionDeactivatedEventArgs> FunctionDeactivated;

        #endregion

        private IModelCache m_cache;
        /// <summary>
        /// The cache is created on first use. Every cached getter below reaches it through a cast
        /// to IWithModelCache, because the property is implemented explicitly.
        /// </summary>
        IModelCache IWithModelCache.Cache
        {
            get
            {
                if (null == this.m_cache)
                    this.m_cache = ModelCacheExtensions.NewInstance();
                return this.m_cache;
            }
        }

        /// <summary>
        /// Shared by the domain getters. Each row becomes a Domain that gets this installation as
        /// owner before Load, and rows are appended in query order. initCapacity only presizes the
        /// list.
        /// </summary>
        private IReadOnlyCollection<Domain> GetDomainList(String sql, int initCapacity = 50)
        {
            var res = new List<Domain>(initCapacity);
            using (var rs = DB.Db.Forward(sql))
            {
                while (!rs.EOF)
                {
                    var dom = new Domain(){Installation = this};
                    dom.Load(rs);
                    res.Add(dom);
                    rs.MoveNext();
                }
            }
            return res;
        }

        public void Load(Recordset rs)
        {
            Id = rs.Int("INST_ID", 0);
            Guid = rs.String("INST_GUID");
            Customer = rs.String("INST_CUSTOMER");
            Address = rs.String("INST_ADDRESS");
            Contract = rs.String("INST_CONTRACT");
            IsToSave = rs.Bool("INST_TOSAVE", false);

            Company = rs.String("INST_COMPANY");
            Contact = rs.String("INST_CONTACT");
            LogoName = rs.String("INST_LOGO_NAME");
            // The column name is spelled INST_COMPANY_ADRESS, and Save writes to the same name, so
            // both places must change together.
            CompanyAddress = rs.String("INST_COMPANY_ADRESS");
            Tel = rs.String("INST_TEL");
            Gsm = rs.String("INST_GSM");
            Mail = rs.String("INST_MAIL");
        }

        /// <summary>
        /// When no row matches, this returns without touching any property, so the object keeps
        /// whatever Id and values it had and the caller gets no signal.
        /// </summary>
        public void LoadFromId(int id)
        {
            using (var rs = DB.Db.Forward("select * from INSTALLATION Where INST_ID = " + id, true))
            {
                if (rs.EOF)
                    return;
                this.Load(rs);
            }
        }

        /// <summary>
        /// Updates the row for Id, or inserts it when none exists, then reads back the generated
        /// INST_ID.
        /// </summary>
        public void Save()
        {
            using (var rs = DB.Db.Insert("select * from INSTALLATION Where INST_ID = " + this.Id, "INST_ID"))
            {
                // With no matching row, which is the usual case for an installation still at Id 0,
                // the recordset switches to insert mode, and every column below is written for the
                // new row.
                if(rs.EOF)
                    rs.AddNew();
                rs["INST_GUID"] = this.Guid;
                rs["INST_CUSTOMER"] = this.Customer;
                rs["INST_ADDRESS"] = this.Address;
                rs["INST_CONTRACT"] = this.Contract;
                rs["INST_TOSAVE"] = this.IsToSave;

                rs["INST_COMPANY"] = this.Company;
                rs["INST_CONTACT"] = this.Contact;
                rs["INST_LOGO_NAME"] = this.LogoName;
                rs["INST_COMPANY_ADRESS"] = this.CompanyAddress;
                rs["INST_TEL"] = this.Tel;
                rs["INST_GSM"] = this.Gsm;
                rs["INST_MAIL"] = this.Mail;
                rs.Update();
                // For a row that already existed, this just reads back the same Id.
                this.Id = rs.Int("INST_ID", 0);
            }
        }

        public void Delete()
        {
        }


        #region Domain management

        /// <summary>
        /// Clearing Parent detaches the domain from any parent domain, so it is saved directly
        /// under the installation whatever parent it had before.
        /// </summary>
        internal void AddDomain(Domain domain)
        {
            domain.Parent = null;
            domain.Installation = this;
            domain.Save();
        }

        internal void RemoveDomain(Domain domain)
        {
            domain.Delete();
        }

        public IReadOnlyCollection<Domain> GetAllDomains()
        {
            // Sorting by DOM_ID_UPPER first keeps children of the same parent together; DOM_ORDER
            // and then the name order them inside each group.
            return ((IWithModelCache)this).Cache.Get("GetAllDomains", () => this.GetDomainList("select DOM_ID, INST_ID, DOM_ID_UPPER, DOM_NAME, DOM_TYPE, DOM_ORDER, DOM_SUBTYPE, DOM_SHAPE, DOM_DESCRIPTION, DOM_IMAGE_OPACITY, DOM_ZOOM, DOM_HOFFSET, DOM_VOFFSET from DOMAINS where INST_ID = " + this.Id + " order by DOM_ID_UPPER, DOM_ORDER, DOM_NAME", 50));
        }

        public IReadOnlyCollection<Domain> GetBuildings()
        {
            // Returns only root domains, those with no DOM_ID_UPPER. A capacity of 1 just presizes
            // the list.
            return ((IWithModelCache)this).Cache.Get("GetBuildings", () => this.GetDomainList("select DOM_ID, INST_ID, DOM_ID_UPPER, DOM_NAME, DOM_TYPE, DOM_ORDER, DOM_SUBTYPE, DOM_SHAPE, DOM_DESCRIPTION, DOM_IMAGE_OPACITY, DOM_ZOOM, DOM_HOFFSET, DOM_VOFFSET from DOMAINS where INST_ID = " + this.Id + " and DOM_ID_UPPER is null order by DOM_ORDER, DOM_NAME", 1));
        }

        public IReadOnlyCollection<Domain> GetPanels(int id = 0)
        {
            // The id is part of the cache key, so GetPanels() and GetPanels(42) are cached as
            // separate lists.
            return ((IWithModelCache)this).Cache.Get("GetPanels" + id, () => 
            {
                var sql = "select DOM_ID, INST_ID, DOM_ID_UPPER, DOM_NAME, DOM_TYPE, DOM_ORDER, DOM_SUBTYPE, DOM_SHAPE, DOM_DESCRIPTION, DOM_IMAGE_OPACITY, DOM_ZOOM, DOM_HOFFSET, DOM_VOFFSET from DOMAINS where INST_ID = " + this.Id + " and (DOM_TYPE = " + (int)DomainType.Panel;
                // A non-zero id also brings in that one domain even when it is not a panel. For
                // example, id 42 makes the filter INST_ID = this and (DOM_TYPE = panel or DOM_ID =
                // 42); the parentheses keep the installation condition on both branches.
                if(id != 0)
                    sql += " or DOM_ID = " + id;
                sql += ") order by DOM_ID_UPPER, DOM_ORDER";
                return this.GetDomainList(sql, 2);
            });
        }

        #endregion


        #region Line management

        internal void AddLine(Line line)
        {
            // The owner is set before Save so the line is saved with this installation assigned.
            line.Installation =this;
            line.Save();
        }

        internal void RemoveLine(Line line)
        {
            line.Delete();
        }

        public IReadOnlyCollection<Line> GetLines()
        {
            return ((IWithModelCache)this).Cache.Get("GetLines", () =>
            {
                var lines = new List<Line>(2);
                using (var rs = DB.Db.Forward("select * from LINE where INST_ID = " + this.Id + " order by LINE_ADDRESS"))
                {
                    while (!rs.EOF)
                    {
                        var line = new Line() { Installation = this };
                        line.Load(rs);
                        lines.Add(line);
                        rs.MoveNext();
                    }
                }
                return lines;
            });
        }

        #endregion


        #region C-Bus network management

        public IReadOnlyCollection<CBusNetwork> GetCBusNetworks()
        {
            return ((IWithModelCache)this).Cache.Get("GetCBusNetworks", () =>
            {
                var net = new List<CBusNetwork>(2);
                using (var rs = DB.Db.Forward("select * from CBUS_NETWORK where INST_ID = " + this.Id + " order by CNET_ADDRESS"))
                {
                    while (!rs.EOF)
                    {
                        var cbn = new CBusNetwork() { Installation = this };
                        cbn.Load(rs);
                        net.Add(cbn);
                        rs.MoveNext();
                    }
                }
                return net;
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

        #endregion


        #region Electrical link management

        public IReadOnlyCollection<LinkElec> GetLinksElec()
        {
            return ((IWithModelCache)this).Cache.Get("GetLinksElec", () =>
            {
                var res = new List<LinkElec>(100);
                // Reads every LINK_ELEC row with no INST_ID condition, and the loaded links get no
                // Installation assigned.
                using (var rs = DB.Db.Forward("select * from LINK_ELEC"))
                {
                    while (!rs.EOF)
                    {
                        var l = new LinkElec();
                        l.Load(rs);
                        res.Add(l);
                        rs.MoveNext();
                    }
                }
                return res;
            });
        }

        #endregion


        #region Link management

        public IReadOnlyCollection<Link> GetLinks(Boolean normalOnly = false)
        {
            // The flag goes into the cache key as "GetLinksTrue" or "GetLinksFalse", so the two
            // variants are cached separately.
            return ((IWithModelCache)this).Cache.Get("GetLinks" + normalOnly, () =>
            {
                var res = new List<Link>(300);
                var sql = "select * from LINK where INST_ID = " + this.Id;
                // With normalOnly false, every LINK row of this installation is returned whatever
                // its type, including functional and scene links.
                if (normalOnly)
                    sql += " and LINK_TYPE = " + (int)LinkType.Normal;
                sql += " order by LINK_NAME, LINK_ID";
                using (var rs = DB.Db.Forward(sql))
                {
                    while (!rs.EOF)
                    {
                        var l = new Link() { Installation = this };
                        l.Load(rs);
                        res.Add(l);
                        rs.MoveNext();
                    }
                }
                return res;
            });
        }

        public IReadOnlyCollection<Link> GetFunctionalLinks()
        {
            return ((IWithModelCache)this).Cache.Get("GetFunctionalLinks", () =>
            {
                var domains = new List<Link>(5);
                // Same table as GetLinks, narrowed to functional links, which is the type
                // AddFunctionalDomain forces before saving.
                using (var rs = DB.Db.Forward("select * from LINK where LINK_TYPE = " + (int)LinkType.Functional + " and INST_ID = " + this.Id + " order by LINK_NAME, LINK_ID"))
                {
                    while (!rs.EOF)
                    {
                        var d = new Link() { Installation = this };
                        d.Load(rs);
                        domains.Add(d);

                        rs.MoveNext();
                    }
                }
                return domains;
            });
        }

        public IReadOnlyCollection<Scene> GetScenes()
        {
            return ((IWithModelCache)this).Cache.Get("GetScenes", () =>
            {
                var scenes = new List<Scene>(10);
                // This is an inner join, so a scene-typed LINK row with no SCENE row is left out.
                // Each result row carries both the LINK columns and the SN_ columns for
                // Scene.Load.
                using (var rs = DB.Db.Forward("select LINK.*, SN_TYPE, SN_DESC, SN_TEMPLATE, SN_CATEGORIES, SN_NUMBER, SN_CONFIG from LINK, SCENE where LINK.LINK_ID = SCENE.LINK_ID and LINK.LINK_TYPE = " + (int)LinkType.Scene + " and INST_ID = " + this.Id + " order by LINK_NAME"))
                {
                    while (!rs.EOF)
                    {
                        var s = new Scene();
                        s.Load(rs);
                        scenes.Add(s);

                        rs.MoveNext();
                    }
                }
                return scenes;
            });
        }

        internal void AddFunctionalDomain(Link l)
        {
            // Forcing the type before Save makes the link appear in GetFunctionalLinks and, in
            // GetLinks, only when normalOnly is false.
            l.LinkType = LinkType.Functional;
            l.Installation = this;
            l.Save();
        }

        internal void RemoveFunctionalDomain(Link l)
        {
            l.Delete();
        }

        internal void AddScene(Scene sc)
        {
            // The installation is assigned to the scene's Link, not to the scene, before the scene
            // saves itself.
            sc.Link.Installation = this;
            sc.Save();
        }

        internal void DeleteScene(Scene sc)
        {
            sc.Delete();
        }


        #endregion


        #region Device management

        /// <summary>
        /// Shared device loader. The new() constraint lets it build each concrete device, set
        /// Installation first and then Load from the current row.
        /// </summary>
        private IReadOnlyCollection<TDevice> GetDeviceList<TDevice>(String sql, int initCapacity) where TDevice: AbstractDevice, new()
        {
            var res = new List<TDevice>(initCapacity);
            using (var rs = DB.Db.Forward(sql))
            {
                while (!rs.EOF)
                {
                    var d = new TDevice { Installation = this };
                    d.Load(rs);
                    res.Add(d);
                    rs.MoveNext();
                }
            }
            return res;
        }

        public IReadOnlyCollection<AbstractDevice> GetDevices(DeviceType devType = DeviceType.All)
        {
            // devType is part of the cache key, so All, Bus and Power each get their own entry,
            // even though the All list holds the rows of both others.
            return ((IWithModelCache)this).Cache.Get("GetDevices" + devType, () => 
            {
                var res = new List<AbstractDevice>(300);
                // For All, bus devices come first in the combined list, followed by power devices.
                if(devType == DeviceType.All || devType == DeviceType.Bus)
                {
                    var sql = "select distinct DEV.*";
                    sql += " from BUS_DEVICE DEV";
                    sql += " where INST_ID = " + this.Id;
                    res.AddRange(this.GetDeviceList<BusDevice>(sql, 150));
                }
                if(devType == DeviceType.All || devType == DeviceType.Power)
                {
                    // The alias adds an FN_ID column, equal to the device id, to every power
                    // device row.
                    var sql = "select distinct DEV.*, DEV.DEV_ID as FN_ID ";
                    sql += " from POWER_DEVICE DEV";
                    sql += " where INST_ID = " + this.Id;
                    res.AddRange(this.GetDeviceList<PowerDevice>(sql, 150));
                }
                return res;
            });
        }

        public IReadOnlyCollection<BusDevice> GetBusDevices(BusType busType)
        {
            // Filters on DEVD_TYPE and caches one list per bus type.
            return ((IWithModelCache)this).Cache.Get("GetBusDevices" + busType, () => this.GetDeviceList<BusDevice>("select * from BUS_DEVICE where INST_ID = " + this.Id + " and DEVD_TYPE = " + (int)busType, 150));
        }

        #endregion


        #region Group address management

        public IReadOnlyCollection<GroupAddress> GetGroupAddresses(Boolean removable = false, Boolean initDevice = false, Boolean initFunction = false, Boolean initLink = false)
        {
            return ((IWithModelCache)this).Cache.Get("GetGroupAddresses" + removable, () =>
            {
                var res = new List<GroupAddress>(600);
                var sql = "select * from GROUP_ADDRESS";
                // By default only rows with GA_REMOVABLE = 0 are read; removable true reads every
                // row.
                if (!removable)
                    sql += " where GA_REMOVABLE = 0";

                // cache to avoid to re-create objects already created
                var devices = new Dictionary<int, BusDevice>();
                // These maps hold the first object met for each device, function and link id, so
                // later group addresses with the same id share that instance.
                var functions = new Dictionary<int, BusFunction>();
                var links = new Dictionary<int, Link>();

                using (var rs = DB.Db.Forward(sql))
                {
                    while (!rs.EOF)
                    {
                        var ga = new GroupAddress();
                        ga.Load(rs);
                        res.Add(ga);

                        if (initDevice)
                        {
                            BusDevice d;
                            // The first row with a given device id stores whatever ga.Device
                            // returns; later rows with that id get the stored object assigned. Two
                            // rows with device 5 therefore end up holding one BusDevice.
                            if (devices.TryGetValue(ga.DeviceId, out d))
                                ga.Device = d;
                            else
                                devices.Add(ga.DeviceId, ga.Device);
                        }
                        
                        if (initFunction)
                        {
                            BusFunction f;
                            if (functions.TryGetValue(ga.FunctionId, out f))
                                ga.Function = f;
                            else
                            {
                                functions.Add(ga.FunctionId, ga.Function);
                                // When devices are shared too, a newly stored function takes the
                                // same device object as its group address, so the function and the
                                // address point at one instance.
                                if (initDevice)
                                    ga.Function.Device = ga.Device;
                            }
                        }

                        if (initLink)
                        {
                            Link l;
                            // Links are shared the same way, by LinkId.
                            if (links.TryGetValue(ga.LinkId, out l))
                                ga.Link = l;
                            else
                                links.Add(ga.LinkId, ga.Link);
                        }

                        rs.MoveNext();
                    }
                }
                return res;
            });
        }

        #endregion


        #region BLOB management

        /// <summary>
        /// Get all the id of the blobs contained in the installation.
        /// </summary>
        public IEnumerable<String> GetBlobs()
        {
            var res = new List<String>();
            // Not cached: each call runs the query and builds a new list of ids.
            DB.Db.Iterate("select BLOB_ID from BLOB where INST_ID = " + this.Id, rs => res.Add(rs.String("BLOB_ID")));
            return res;
        }

        /// <summary>
        /// Get the data of a blob, or null if the blob doesn't exists.
        /// </summary>
        public byte[] GetBlob(String id)
        {
            using(var rs = DB.Db.Forward("select BLOB_DATA from BLOB where INST_ID = " + this.Id + " and BLOB_ID = " + DB.Db.Str(id), true))
            {
                if(!rs.EOF)
                    return rs.Bytes("BLOB_DATA");
            }
            return null;
        }

        /// <summary>
        /// Save a blob (insert if not existing).
        /// </summary>
        public void SaveBlob(String id, Byte[] data)
        {
            // The row is identified by INST_ID and BLOB_ID, both supplied here, so no generated
            // key is read back.
            using(var rs = DB.Db.InsertNoAutoIncrement("select * from BLOB where INST_ID = " + this.Id + " and BLOB_ID = " + DB.Db.Str(id)))
            {
                // Key columns are written only for a new row. For an existing blob, only BLOB_DATA
                // is replaced.
                if (rs.EOF)
                {
                    rs.AddNew();
                    rs["INST_ID"] = this.Id;
                    rs["BLOB_ID"] = id;
                }
                rs["BLOB_DATA"] = data;
                rs.Update();
            }
        }

        /// <summary>
        /// Delete a blob.
        /// </summary>
        public void DeleteBlob(String id)
        {
            // An id with no row simply deletes nothing.
            DB.Db.Exec("delete from BLOB where INST_ID = " + this.Id + " and BLOB_ID = " + DB.Db.Str(id));
        }

        #endregion


        /// <summary>
        /// Handler exceptions are logged and swallowed, so the code that deleted the link never
        /// sees them. An exception still stops the handlers after the failing one in the invocation
        /// list from running.
        /// </summary>
        internal void OnLinkDeleted(Link link)
        {
            try
            {
                LinkDeleted?.Invoke(this, new LinkDeletedEventArgs(link));
            }
            catch (Exception ex)
            {
                LOG.Error(ex, "Failed to notify LinkDeleted");
            }
        }

        /// <summary>
        /// Same pattern as OnLinkDeleted: nothing is raised when there are no subscribers, and a
        /// handler failure is only logged.
        /// </summary>
        internal void OnFunctionDeactivated(IFunction func)
        {
            try
            {
                FunctionDeactivated?.Invoke(this, new FunctionDeactivatedEventArgs(func));
            }
            catch(Exception ex)
            {
                LOG.Error(ex, "Failed to notify FunctionDeactivated");
            }
        }
    }
}
