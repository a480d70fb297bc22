/*
 * Holds one stored attribute value that belongs to a bus device, a bus function or a power device.
 * The parent type is fixed in the constructor, and it picks the table, the foreign-key column and
 * how related objects are resolved. Load fills the fields from a recordset, while LoadFromId, Save
 * and Delete build SQL against the table chosen by GetTableName. Parent and ProductAttribute are
 * resolved lazily: the parent is built by reflection and loaded by ParentId, and the product
 * attribute is then looked up in that parent's product dictionary. Reading Definition goes through
 * ProductAttribute, so it can trigger both lookups.
 */
using System;
using System.Diagnostics;
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Model
{
    [DebuggerDisplay("{Id} - {Definition.Id}")]
    public class BusAttribute : IDatabaseObjectWithIntId
    {
        private IDatabaseObjectWithIntId m_parent;
        private Library.Products.ProductAttribute m_productAttribute;

        #region IDatabaseObjectWithIntId Members

        public int Id { get; private set; }

        public string InstKey
        {
            // Any parent type other than BusDevice gets "F", so function and power-device
            // attributes share the suffix; for example, Id 42 under a BusDevice gives "42D".
            get { return Id.ToString() + (ParentType == typeof(BusDevice) ? "D" : "F"); }
        }

        #endregion
        
        /// <summary>
        /// Set only by the constructor; every table, column and lookup choice in this class
        /// branches on it.
        /// </summary>
        internal Type ParentType { get; private set; }

        public int ParentId { get; internal set; }

        public IDatabaseObjectWithIntId Parent
        {
            get
            {
                // The parent is built and loaded on first read only. ParentType needs a public
                // parameterless constructor, because GetConstructor(Type.EmptyTypes) finds nothing
                // else.
                if (m_parent == null)
                {
                    // Tells an attached debugger that evaluating this getter may need other
                    // threads to run.
                    System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
                    m_parent = (IDatabaseObjectWithIntId)ParentType.GetConstructor(Type.EmptyTypes).Invoke(null);
                    m_parent.LoadFromId(ParentId);
                }

                return m_parent;
            }
            internal set
            {
                // ParentId is copied from the given object so Save writes the matching foreign
                // key; the value must not be null.
                m_parent = value;
                ParentId = m_parent.Id;
            }
        }

        public string Value { get; internal set; }


        internal Library.Products.ProductAttribute ProductAttribute
        {
            get
            {
                // If ParentType matches none of the three branches, the field stays null and the
                // lookup is retried on every read.
                if (m_productAttribute == null)
                {
                    if (ParentType == typeof(BusFunction))
                    {
                        var fn = (Parent as BusFunction);
                        var busDevice = (fn.Device as BusDevice);

                        // Function attributes are keyed by definition id plus the function's
                        // channel, inside the product of the function's device.
                        m_productAttribute = busDevice.Product.ProductAttributes[Library.Products.ProductAttribute.BuildKey(DefinitionId, fn.Channel)];
                    }
                    else if (ParentType == typeof(BusDevice))
                    {
                        var busDevice = (Parent as BusDevice);
                        m_productAttribute = busDevice.Product.ProductAttributes[Library.Products.ProductAttribute.BuildKey(DefinitionId, null)];
                    }
                    else if (ParentType == typeof(PowerDevice))
                    {
                        var powerDevice = (Parent as PowerDevice);

                        // Power devices build their key with ProductParameter.BuildKey and the id
                        // of the device's channel.
                        m_productAttribute = powerDevice.Product.ProductAttributes[Library.Products.ProductParameter.BuildKey(DefinitionId, powerDevice.Channel.Id)];
                    }
                }

                return m_productAttribute;
            }
            set
            {
                m_productAttribute = value;
                // Assigning a product attribute overwrites Value with the definition's value.
                Value = m_productAttribute.Def.Value;
            }
        }

        public Library.Commons.Attribute Definition
        {
            get
            {
                // Needs ProductAttribute to resolve; a null lookup result makes this property
                // throw.
                return ProductAttribute.Def;
            }
        }




        /// <summary>
        /// Identify if the Attribute is activate or not. Only for Exclusive BusAttributes (cf ABTM 4.11.16)
        /// </summary>
        public bool IsActive { get; internal set; }

        /// <summary>
        /// Read from ATTRD_ID; Save writes it only when inserting a new row.
        /// </summary>
        internal string DefinitionId { get; set; }

        public BusAttribute(Type parentType)
        {
            this.ParentType = parentType;
        }

        public void Load(Recordset rs)
        {
            Id = rs.Int("ATTR_ID");
            Value = rs.String("ATTR_VALUE");

            // Only BusDevice parents use DEV_ID; every other parent type reads FN_ID.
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
            // Asks for at most one row. Load runs without an EOF check, so the row must exist.
            using (var rs = DB.Db.Forward("select * from " + GetTableName() + " where ATTR_ID = " + id, oneRow:true))
            {
                Load(rs);
            }
        }

        /// <summary>
        /// Upserts by Id. A new object with Id 0 finds no row, so a row is added and the parent key
        /// and definition id are written. An existing row only gets its value and active flag
        /// updated.
        /// </summary>
        public void Save()
        {
            using (var rs = DB.Db.Insert("select * from " + GetTableName() + " where ATTR_ID = " + Id, "ATTR_ID"))
            {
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

                // Reads back the key that the insert generated in ATTR_ID, so a later Save or
                // Delete targets the same row.
                Id = rs.Int("ATTR_ID");
            }
        }

        public void Delete()
        {
            DB.Db.Exec("delete from " + GetTableName() + " where ATTR_ID = " + Id);
        }

        /// <summary>
        /// BusFunction maps to the function table and BusDevice to the device table; any other type
        /// falls through to the power-device table.
        /// </summary>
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
            else
            {
                return "POWER_DEVICE_ATTRIBUTE";
            }
        }
    }
}
