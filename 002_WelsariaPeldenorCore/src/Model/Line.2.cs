namespace Welsaria.Peldenor.Core.Model
{
    using System;
    using Welsaria.Peldenor.Core.Library.Products;
    using System.Collections.Generic;

    /// <summary>
    /// Represents a line in the KNX bus
    /// </summary>
    public class Line : IDatabaseObjectWithIntId, IWithModelCache
    {
        /// <summary>
        /// The installation id
        /// </summary>
        private int m_installationId;

        /// <summary>
        /// The installation
        /// </summary>
        private Installation m_installation;

        /// <summary>
        /// The cache
        /// </summary>
        private IModelCache m_cache;

        /// <summary>
        /// Gets the identifier.
        /// </summary>
        /// <value>The identifier.</value>
        public int Id { get; private set; }

        /// <summary>
        /// Gets the installation key
        /// </summary>
        public string InstKey
        {
            get
            {
                return Id.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>The address.</value>
        public int Address { get; internal set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the installation identifier.
        /// </summary>
        /// <value>The installation identifier.</value>
        public int InstallationId
        {
            get
            {
                return this.m_installationId;
            }

            internal set
            {
                if (this.m_installationId != value)
                {
                    // Changing the id drops the cached installation, so the next read of
                    // Installation reloads it for the new id; setting the same id keeps the loaded
                    // object.
                    this.m_installation = null;
                    this.m_installationId = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the installation.
        /// </summary>
        /// <value>The installation.</value>
        public Installation Installation
        {
            get
            {
                // The installation is loaded on first read only. If no row matches, the id is
                // replaced by whatever Id the empty Installation reports after LoadFromId.
                if (this.m_installation == null)
                {
                    this.m_installation = new Installation();
                    this.m_installation.LoadFromId(this.InstallationId);
                    this.m_installationId = this.m_installation.Id;
                }

                return this.m_installation;
            }

            internal set
            {
                this.m_installation = value;
                // Reads value.Id, so a null installation throws here; the id and the object are
                // kept in step.
                this.m_installationId = this.m_installation.Id;
            }
        }

        /// <summary>
        /// Gets the cache.
        /// </summary>
        /// <value>The cache.</value>
        IModelCache IWithModelCache.Cache
        {
            get
            {
                if (this.m_cache == null)
                {
                    // The cache is created on first use and lives as long as this line, so results
                    // of GetDevices are not refreshed after later database changes.
                    this.m_cache = ModelCacheExtensions.NewInstance();
                }

                return this.m_cache;
            }
        }

        /// <summary>
        /// gets or sets the main medium type of the line
        /// </summary>
        /// <value>The main medium type.</value>
        public KnxMediumType MainMediumType { get; set; } = KnxMediumType.TP;

        /// <summary>
        /// Initializes a new instance of the <see cref="Line"/> class.
        /// </summary>
        internal Line()
        {
        }

        /// <summary>
        /// Loads the specified RS.
        /// </summary>
        /// <param name="rs">The RS.</param>
        public void Load(Recordset rs)
        {
            this.Id = rs.Int("LINE_ID");
            this.Name = rs.String("LINE_NAME");
            this.Address = rs.Int("LINE_ADDRESS");
            // A missing medium type column or value reads as 1 and is cast to KnxMediumType.
            this.MainMediumType = (KnxMediumType)rs.Int("LINE_MAIN_MEDIUM_TYPE", 1);
            // Set last and through the property so a change of installation also clears the cached
            // Installation object.
            this.InstallationId = rs.Int("INST_ID");
        }

        /// <summary>
        /// Loads from id.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public void LoadFromId(int id)
        {
            using (var rs = DB.Db.Forward("Select * from LINE Where LINE_ID = " + id, true))
            {
                // With no matching row the object keeps its previous values, including Id.
                if (!rs.EOF)
                {
                    this.Load(rs);
                }
            }
        }

        /// <summary>
        /// Saves this instance.
        /// </summary>
        public void Save()
        {
            using (var rs = DB.Db.Insert("Select * from LINE Where LINE_ID = " + this.Id, "LINE_ID"))
            {
                // No row for the current Id (for example Id 0 on a new line) means a new record is
                // added; otherwise the existing row is updated in place.
                if (rs.EOF)
                {
                    rs.AddNew();
                }

                rs["LINE_NAME"] = this.Name;
                rs["LINE_ADDRESS"] = this.Address;
                rs["LINE_MAIN_MEDIUM_TYPE"] = (int)this.MainMediumType;
                rs["INST_ID"] = this.InstallationId;
                rs.Update();

                // Read back after Update so a newly inserted row gives this object its generated
                // LINE_ID.
                this.Id = rs.Int("LINE_ID");
            }
        }

        /// <summary>
        /// Deletes this instance.
        /// </summary>
        public void Delete()
        {
            DeleteDatabase.DeleteLine(this.Id);
        }

        /// <summary>
        /// Gets the devices connected to the specified segment.
        /// </summary>
        /// <param name="segment">>The segment (supply current/coupler) connected to the device</param>
        public IReadOnlyCollection<BusDevice> GetDevices(int segment = 0, BusType busType = default(BusType))
        {
            // The cache key joins segment and bus type, so segment 1 with SMode and segment 12
            // with another type map to different keys only as far as their text differs.
            return ((IWithModelCache)this).Cache.Get(
                "GetDevices" + segment + busType,
                () =>
                    {
                        var devices = new List<BusDevice>(200);
                        string smodeSegmentSql = string.Empty;
                        string powerSupplySegmentSql = string.Empty;

                        // Zero or a negative segment means no segment filter: devices on every
                        // segment of the line are listed.
                        if (segment > 0)
                        {
                            smodeSegmentSql = " and S.SDEV_SEGMENT = " + segment;
                            powerSupplySegmentSql = " and TP1.SDEV_SEGMENT = " + segment;
                        }

                        string smodeEsql =
                            "select B.* from BUS_DEVICE B, SMODE_DEVICE S where B.DEV_ID = S.DEV_ID and S.LINE_ID = "
                            + this.Id + smodeSegmentSql;
                        string tp1EsSql =
                            "select B.* from BUS_DEVICE B, TP1POWERSUPPLY_DEVICE TP1 where B.DEV_ID = TP1.DEV_ID and TP1.LINE_ID = "
                            + this.Id + powerSupplySegmentSql;

                        string sql = null;

                        switch (busType)
                        {
                            case BusType.SMode:
                                sql = smodeEsql;
                                break;
                            case BusType.Tp1PowerSupply:
                                sql = tp1EsSql;
                                break;
                            // Any other bus type, including the default value, lists both kinds of
                            // device; union also removes rows that appear in both queries.
                            default:
                                sql = smodeEsql + " union " + tp1EsSql;
                                break;
                        }

                        // sql is set on every branch of the switch, so this test is always true.
                        if (sql != null)
                        {
                            using (var rs = DB.Db.Forward(sql))
                            {
                                while (!rs.EOF)
                                {
                                    var obj = new BusDevice();
                                    obj.Load(rs);
                                    devices.Add(obj);
                                    rs.MoveNext();
                                }
                            }
                        }

                        return devices;
                    });
        }
    }
}
