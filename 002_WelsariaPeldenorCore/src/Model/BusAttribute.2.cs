/*
 * Holds one attribute value belonging to a bus device, a bus function or a power device, with the
 * owner's type fixed at construction. That type chooses the table used by load, save and delete,
 * the parent key column, and the InstKey suffix. Parent and ProductAttribute are resolved lazily
 * and cached. The parent is built and loaded from ParentId on first access. The product attribute
 * is then looked up in the parent's product by DefinitionId plus, for functions and power devices,
 * the channel. Load or LoadFromId must run before these lazy members, because both depend on
 * ParentId and DefinitionId.
 */
using System;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Products;

namespace Welsaria.Peldenor.Core.Model
{
    public class BusAttribute : IDatabaseObjectWithIntId
    {
        private IDatabaseObjectWithIntId m_parent;
        private Library.Products.ProductAttribute m_productAttribute;

        public int Id { get; private set; }

        public string InstKey
        {
            // A bus device parent gives the suffix D and every other parent type gives F, so Id 12
            // becomes "12D" or "12F".
            get { return Id.ToString() + (ParentType == typeof(BusDevice) ? 'D' : 'F'); }
        }

        internal Type ParentType { get; private set; }

        public int ParentId { get; internal set; }

        public IDatabaseObjectWithIntId Parent
        {
            get
            {
                // The parent is built by reflection from ParentType's public parameterless
                // constructor and filled from ParentId; later reads reuse the result.
                if (m_parent == null)
                {
                    m_parent =
                        (IDatabaseObjectWithIntId)
                            ParentType.GetConstructor(Type.EmptyTypes).Invoke(null);
                    m_parent.LoadFromId(ParentId);
                }
                return m_parent;
            }
            // Setting the parent also copies its Id into ParentId, but ParentType stays as it was.
            internal set
            {
                m_parent = value;
                ParentId = m_parent.Id;
            }
        }

        public string Value { get; internal set; }

        internal Library.Products.ProductAttribute ProductAttribute
        {
            get
            {
                // The key passed to ProductAttributes combines DefinitionId with the function's
                // channel, with no channel for a device, or with the power device channel's Id;
                // any other parent type leaves the result null.
                if (m_productAttribute == null)
                {
                    if (ParentType == typeof(BusFunction))
                    {
                        BusFunction func = Parent as BusFunction;
                        BusDevice dev = func.Device as BusDevice;
                        m_productAttribute = dev.Product.ProductAttributes[ProductAttribute.BuildKey(DefinitionId, func.Channel)];
                    }
                    else if (ParentType == typeof(BusDevice))
                    {
                        BusDevice func = Parent as BusDevice;
                        m_productAttribute = func.Product.ProductAttributes[ProductAttribute.BuildKey(DefinitionId, null)];
                    }
                    else if (ParentType == typeof(PowerDevice))
                    {
                        PowerDevice func = Parent as PowerDevice;
                        m_productAttribute = func.Product.ProductAttributes[ProductParameter.BuildKey(DefinitionId, func.Channel.Id)];
                    }
                }
                return m_productAttribute;
            }
            // Assigning a product attribute resets Value to its definition's value.
            set { m_productAttribute = value; Value = m_productAttribute.Def.Value; }
        }

        public Library.Commons.Attribute Definition
        {
            get { return ProductAttribute.Def; }
        }

        public bool IsActive { get; internal set; }

        internal string DefinitionId { get; set; }

        public BusAttribute(Type parentType)
        {
            ParentType = parentType;
        }

        public void Load(Recordset rs)
        {
            Id = rs.Int("ATTR_ID");
            Value = rs.String("ATTR_VALUE");
            // Device parents read DEV_ID, while functions and power devices both read FN_ID.
            if (ParentType == typeof(BusDevice))
            {
                ParentId = rs.Int("DEV_ID");
            }
            else
            {
                ParentId = rs.Int("FN_ID");
            }
            IsActive = rs.Bool("ATTR_ACTIVE");
            DefinitionId = rs.String("ATTRD_ID");
        }

        public void LoadFromId(int id)
        {
            using (var rs = DB.Db.Forward("select * from " + GetTableName() + " where ATTR_ID = " + id, true))
            {
                Load(rs);
            }
        }

        public void Save()
        {
            using (var rs = DB.Db.Insert("select * from " + GetTableName() + " where ATTR_ID = " + Id, "ATTR_ID"))
            {
                // A new record, for instance one with Id 0 before its first save, gets its parent
                // key and definition here. These are written only on insert, so later changes to
                // them are not saved.
                if (rs.EOF)
                {
                    rs.AddNew();
                    if (ParentType == typeof(BusDevice))
                    {
                        rs["DEV_ID"] = ParentId;
                    }
                    else
                    {
                        rs["FN_ID"] = ParentId;
                    }
                    rs["ATTRD_ID"] = DefinitionId;
                }
                rs["ATTR_VALUE"] = Value;
                rs["ATTR_ACTIVE"] = IsActive;
                rs.Update();
                // Reads back the key that the auto-increment ATTR_ID column assigned.
                Id = rs.Int("ATTR_ID");
            }
        }

        public void Delete()
        {
            DB.Db.Exec("delete from " + GetTableName() + " where ATTR_ID = " + Id);
        }

        private string GetTableName()
        {
            if (ParentType == typeof(BusFunction))
            {
                return "BUS_FUNCTION_ATTRIBUTE";
            }
            else if (ParentType == typeof(BusDevice))
            {
                return "BUS_DEVICE_ATTRIBUTE";
            }
            return "POWER_DEVICE_ATTRIBUTE";
        }
    }
}
