/*
 * Holds a widget group chosen for a bus device, bus function or power device. It is stored as a
 * WIDGET_GROUP row, and its parameters are stored in WIDGET_PARAM. The host item is loaded lazily
 * from ItemType and ItemId. The product widget group and widget type are then looked up through
 * that item by WidgetGroupId and WidgetTypeId. The parameter list is cached per instance, and the
 * cache is cleared when WidgetTypeId changes. Save inserts or updates the row and reads WG_ID
 * back. Equals compares the fields and then the parameter values.
 */
using Welsaria.Peldenor.Core.Library.Catalog;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
    public class SelectedWidgetGroup : IDatabaseObjectWithIntId, IWithModelCache
    {
        /// <summary>
        /// Cached host item, filled on the first read of Item or through its internal setter.
        /// </summary>
        IWithWidgetGroups m_item;
        private string m_widgetGroupId;
        private string m_widgetTypeId;

        /// <summary>
        /// Gets the ID
        /// </summary>
        public int Id { get; private set; }

        public string InstKey => Id + "|SWG";

        /// <summary>
        /// Gets the type of the item (device or function)
        /// </summary>
        public WidgetGroupItemType ItemType { get; internal set; }

        /// <summary>
        /// Gets the ID of the device or function containing the widgets
        /// </summary>
        public int ItemId { get; internal set; }

        /// <summary>
        /// Gets the device or function hosting this widget group
        /// </summary>
        public IWithWidgetGroups Item
        {
            get
            {
                if(m_item == null)
                {
                    System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
                    switch(ItemType)
                    {
                    case WidgetGroupItemType.BusDevice:
                        m_item = new BusDevice();
                        break;
                    case WidgetGroupItemType.BusFunction:
                        m_item = new BusFunction();
                        break;
                    case WidgetGroupItemType.PowerDevice:
                        m_item = new PowerDevice();
                        break;
                    }

                    // The item is loaded once. Later reads return the cached object even if ItemId
                    // or ItemType changes afterwards.
                    m_item.LoadFromId(ItemId);
                }
                return m_item;
            }
            internal set
            {
                m_item = value;
                // Setting the item also overwrites ItemType and ItemId, so Save writes values that
                // match the object.
                ItemType = m_item.ItemType;
                ItemId = m_item.Id;
            }
        }

        public SupervisionType SupervisionType { get; internal set; }

        /// <summary>
        /// Gets the ID of the widget group (reference of the product XML file)
        /// </summary>
        public string WidgetGroupId
        {
            get => m_widgetGroupId;
            set
            {
                // Unlike WidgetTypeId, a change here leaves the cache alone, because the cached
                // parameters are selected by type id and group id only.
                if(m_widgetGroupId != value)
                    m_widgetGroupId = value;
            }
        }

        /// <summary>
        /// Gets the widget group
        /// </summary>
        public Library.Products.ProductWidgetGroup WidgetGroup => Item.GetProductWidgetGroup(WidgetGroupId);

        /// <summary>
        /// Gets the ID of the widget type
        /// </summary>
        public string WidgetTypeId
        {
            get => m_widgetTypeId;
            set
            {
                if(m_widgetTypeId != value)
                {
                    m_widgetTypeId = value;
                    // Cached parameters were selected with the old type id, so they are dropped.
                    // m_cache stays null if the cache was never used.
                    m_cache?.Clear();
                }
            }
        }

        /// <summary>
        /// Gets the widget group parameters type
        /// </summary>
        public WidgetType WidgetType => WidgetGroup.Def.Types.FirstOrDefault(wgt => wgt.Type.Id == WidgetTypeId)?.Type;

        /// <summary>
        /// Gets or sets the name of the widget group, when empty the display name of the bus device/function will be used
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the final name of the widget group (that can be shown in FrontDesigner).
        /// </summary>
        public string FinalName
        {
            get
            {
                string finalName = "";
                // With no explicit name, the name is built from the host item. For example, a bus
                // function Light on device Panel gives "Panel - Light".
                if(string.IsNullOrEmpty(Name))
                {
                    switch(ItemType)
                    {
                    case WidgetGroupItemType.BusDevice:
                        BusDevice busDevice = Item as BusDevice;
                        finalName = busDevice.Name;
                        break;

                    case WidgetGroupItemType.BusFunction:
                        BusFunction busFunction = Item as BusFunction;
                        finalName = $"{busFunction.Device.Name} - {busFunction.Name}";
                        break;

                    case WidgetGroupItemType.PowerDevice:
                        PowerDevice powerDevice = Item as PowerDevice;
                        finalName = powerDevice.Name;
                        break;
                    }

                    // When the item reports more than one selected group for this supervision
                    // type, the group's localized label is appended to tell them apart. For
                    // example, the name becomes "Panel - Light - " followed by the label.
                    if(WidgetGroup != null && Item.GetSelectedWidgetGroups(SupervisionType, true).Count > 1)
                    {
                        finalName += " - " + LocalizationManager.Label(WidgetGroup.Def);
                    }

                    return finalName;
                }
                else
                    return Name;
            }
        }

        /// <summary>
        /// Gets whether this group is currently active (used during simulation)
        /// </summary>
        public bool IsActive { get; internal set; }


        IModelCache IWithModelCache.Cache
        {
            get
            {
                if(m_cache == null)
                    m_cache = ModelCacheExtensions.NewInstance();

                return m_cache;
            }
        }
        private IModelCache m_cache;


        public void Load(Recordset rs)
        {
            Id = rs.Int("WG_ID");
            ItemType = (WidgetGroupItemType)rs.Int("WG_ITEMTYPE");
            ItemId = rs.Int("WG_ITEMID");
            SupervisionType = (SupervisionType)rs.Int("WG_SVTYPE");
            WidgetGroupId = rs.String("WG_GROUP");
            // WidgetTypeId is set through its setter, so loading a different type id into this
            // instance also clears its cache.
            WidgetTypeId = rs.String("WG_TYPE");
            Name = rs.String("WG_NAME");
            IsActive = rs.Bool("WG_ACTIVE");
        }

        public void LoadFromId(int id)
        {
            DB.Db.IterateOnce($"select * from WIDGET_GROUP where WG_ID = {id}", rs => Load(rs));
        }

        /// <summary>
        /// Saves the widget group in the database
        /// </summary>
        public void Save()
        {
            // When no row has this Id, a row is added with the identifying columns. Those columns
            // are written only on insert, so later saves change only the type, name and active
            // flag.
            using(var rs = DB.Db.Insert($"select * from WIDGET_GROUP where WG_ID = {Id}", "WG_ID"))
            {
                if(rs.EOF)
                {
                    rs.AddNew();
                    rs["WG_ITEMTYPE"] = ItemType;
                    rs["WG_ITEMID"] = ItemId;
                    rs["WG_SVTYPE"] = SupervisionType;
                    rs["WG_GROUP"] = WidgetGroupId;
                }

                rs["WG_TYPE"] = WidgetTypeId;
                rs["WG_NAME"] = Name;
                // The recordset setter turns the bool into 1 or 0, which Bool reads back as false
                // or true.
                rs["WG_ACTIVE"] = IsActive;
                rs.Update();

                // WG_ID is passed to Insert and read back here after Update, so a newly inserted
                // group takes the id the row holds once Update completes.
                Id = rs.Int("WG_ID");
            }
        }

        /// <summary>
        /// Deletes the element group from the database
        /// </summary>
        public void Delete()
        {
            DB.Db.BeginTrans();
            try
            {
                // The deletion runs inside a transaction. On any failure the transaction is rolled
                // back and the exception is rethrown.
                DeleteDatabase.DeleteWidgetGroup(Id.ToString());

                DB.Db.CommitTrans();
            }
            catch(System.Exception)
            {
                DB.Db.RollbackTrans();
                throw;
            }
        }

        /// <summary>
        /// Returns the parameters of this group
        /// </summary>
        public IReadOnlyCollection<WidgetGroupParameter> GetParameters()
        {
            // The list is cached under a fixed key, so repeated calls return the same list until a
            // WidgetTypeId change clears the cache.
            return ((IWithModelCache)this).Cache.Get("GetParameters", () =>
            {
                List<WidgetGroupParameter> res = new List<WidgetGroupParameter>();
                // The string type id goes through DB.Db.Str before it is put into the SQL. The
                // integer Id is inserted directly.
                using(var rs = DB.Db.Forward($"select * from WIDGET_PARAM where WG_TYPE = {DB.Db.Str(WidgetTypeId)} and WG_ID = {Id}"))
                {
                    while(!rs.EOF)
                    {
                        var val = new WidgetGroupParameter { Parent = this };
                        val.Load(rs);
                        res.Add(val);
                        rs.MoveNext();
                    }
                }
                return res;
            });
        }

        /// <summary>
        /// Clones this object from the database
        /// </summary>
        internal SelectedWidgetGroup Clone()
        {
            // Clone rereads the stored row, so unsaved changes on this object are not carried
            // over. It returns null when no row has this Id.
            using(var rs = DB.Db.Forward($"select * from WIDGET_GROUP where WG_ID = {Id}"))
            {
                SelectedWidgetGroup swg = null;
                if(!rs.EOF)
                {
                    swg = new SelectedWidgetGroup();
                    swg.Load(rs);
                }

                return swg;
            }
        }

        /// <summary>
        /// Copies this object without its ID
        /// </summary>
        internal SelectedWidgetGroup Copy()
        {
            // The copy keeps Id at 0 and has no cached item or parameters. Its GetParameters
            // therefore queries by Id 0 until it is saved.
            SelectedWidgetGroup swg = new SelectedWidgetGroup()
            {
                ItemId = ItemId,
                ItemType = ItemType,
                SupervisionType = SupervisionType,
                WidgetGroupId = WidgetGroupId,
                WidgetTypeId = WidgetTypeId,
                Name = Name,
                IsActive = IsActive
            };
            return swg;
        }

        /// <summary>
        /// Two groups are equal when name, item, supervision type, group id and type id match, and
        /// their parameters have equal values pair by pair in the order the queries return them. Id
        /// and IsActive are not compared.
        /// </summary>
        public bool Equals(SelectedWidgetGroup swg)
        {
            bool res = false;
            if(swg != null)
            {
                if(swg.Name == Name &&
                swg.ItemId == ItemId &&
                swg.ItemType == ItemType &&
                swg.SupervisionType == SupervisionType &&
                swg.WidgetGroupId == WidgetGroupId &&
                swg.WidgetTypeId == WidgetTypeId)
                {
                    res = true;
                    // Lists of different length mean the groups are unequal, so no values are
                    // compared.
                    if(swg.GetParameters().Count != GetParameters().Count)
                        return false;
                    foreach(var pair in swg.GetParameters().Zip(GetParameters(), (parameter1, parameter2) => new { parameter1, parameter2 }))
                    {
                        if(pair.parameter2.Value != pair.parameter1.Value)
                            return false;
                    }
                }
            }

            return res;
        }
    }
}
