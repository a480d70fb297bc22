/*
 * Holds one stored parameter value for a bus function, a bus device or a power device. ParentType,
 * fixed at construction, picks the table (BUS_FUNCTION_PARAM, BUS_DEVICE_PARAM, otherwise
 * POWER_DEVICE_PARAM), the foreign key column and how the product parameter definition is found.
 * The parent and the definition are both resolved lazily and kept once found. Definition backs
 * Save, which needs it when inserting, and GetValueLabel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welsaria.Peldenor.Core.Library.Products;
using Welsaria.Peldenor.Core.Library.ParameterTypes;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.Catalog;

namespace Welsaria.Peldenor.Core.Model {
    public class BusParameter : IDatabaseObjectWithIntId {
        private IDatabaseObjectWithIntId m_parent;
        private ProductParameter m_productParameter;

        public int Id { get; private set; }
        /// <summary>
        /// For example Id 42 gives "42D" under a BusDevice parent and "42F" for any other parent
        /// type, power devices included.
        /// </summary>
        public string InstKey { get { return Id.ToString() + (ParentType == typeof(BusDevice) ? "D" : "F"); } }

        internal Type ParentType { get; private set; }

        //parent
        public int ParentId { get; internal set; }
        public IDatabaseObjectWithIntId Parent {
            get {
                if(m_parent == null) {
                    // Builds the parent through ParentType's public parameterless constructor and
                    // loads it by ParentId.
                    m_parent = (IDatabaseObjectWithIntId)ParentType.GetConstructor(Type.EmptyTypes).Invoke(null);
                    m_parent.LoadFromId(ParentId);
                }
                return m_parent;
            }
            internal set {
                m_parent = value;
                // Keeps ParentId in step with the assigned parent, so the value must not be null.
                ParentId = m_parent.Id;
            }
        }
        public string Value { get; internal set; }

        //product/def
        internal ProductParameter ProductParameter {
            get {
                if(m_productParameter == null) {
                    // Function and power-device parameters are keyed by definition id plus channel
                    // id; device-level ones use a null channel; for any other ParentType the field
                    // stays null.
                    if(ParentType == typeof(BusFunction)) {
                        BusFunction bf = (BusFunction)Parent;
                        BusDevice dev = (BusDevice)bf.Device;
                        m_productParameter = dev.Product.ProductParameters[ProductParameter.BuildKey(DefinitionId, bf.Channel.Id)];
                    } else if(ParentType == typeof(BusDevice)) {
                        BusDevice dev = (BusDevice)Parent;
                        m_productParameter = dev.Product.ProductParameters[ProductParameter.BuildKey(DefinitionId, null)];
                    } else if(ParentType == typeof(PowerDevice)) {
                        PowerDevice pwrdev = (PowerDevice)Parent;
                        m_productParameter = pwrdev.Product.ProductParameters[ProductParameter.BuildKey(DefinitionId, pwrdev.Channel.Id)];
                    }
                }
                return m_productParameter;
            }
            set {
                m_productParameter = value;
                // Assigning a product parameter also resets Value to that definition's default.
                Value = m_productParameter.Def.DefaultValue;
            }
        }

        public Parameter Definition { get { return ProductParameter.Def; } }

        //state
        public bool IsActive { get; internal set; }

        internal string DefinitionId { get; set; }
        public BusParameter(Type parentType) {
            ParentType = parentType;
        }

        public void Load(Recordset rs) {
            Id = rs.Int("PRM_ID", 0);
            Value = rs.String("PRM_VALUE");
            // Bus device parameters reference DEV_ID; function and power device parameters are
            // both read through FN_ID.
            if(ParentType == typeof(BusDevice)) {
                ParentId = rs.Int("DEV_ID", 0);
            } else {
                ParentId = rs.Int("FN_ID", 0);
            }
            IsActive = rs.Bool("PRM_ACTIVE", false);
            DefinitionId = rs.String("PRMD_ID");
        }

        public void LoadFromId(int id) {
            using(ForwardRecordset rs = DB.Db.Forward("select * from " + GetTableName() + " where PRM_ID = " + id, true)) {
                Load(rs);
            }
        }

        public void Save() {
            // On insert the parent column and PRMD_ID are written, which resolves Definition;
            // updates only change the value and active flag, and Id is read back afterward.
            using(DynaRecordset rs = DB.Db.Insert("select * from " + GetTableName() + " where PRM_ID = " + Id, "PRM_ID")) {
                if(rs.EOF) {
                    rs.AddNew();
                    if(ParentType == typeof(BusDevice)) {
                        rs["DEV_ID"] = ParentId;
                    } else {
                        rs["FN_ID"] = ParentId;
                    }
                    rs["PRMD_ID"] = Definition.Id;
                }
                rs["PRM_VALUE"] = Value;
                rs["PRM_ACTIVE"] = IsActive;
                rs.Update();
                Id = rs.Int("PRM_ID", 0);
            }
        }

        public void Delete() {
            DB.Db.Exec("delete from " + GetTableName() + " where PRM_ID = " + Id);
        }

        private string GetTableName() {
            if(ParentType == typeof(BusFunction)) {
                return "BUS_FUNCTION_PARAM";
            } else if(ParentType == typeof(BusDevice)) {
                return "BUS_DEVICE_PARAM";
            }
            return "POWER_DEVICE_PARAM";
        }

        /// <summary>
        /// Gets the correct value label, if value is ParameterType is list.
        /// </summary>
        public string GetValueLabel() {
            // A null Type makes this comparison false, so the raw Value is returned; for list
            // types, a Value matching no item yields null.
            if(Definition.Type?.Type == ParameterTypeType.List) {
                ListItem li = Definition.Type.ListParameter.Items.FirstOrDefault(i => i.Value == Value);
                if (li != null) {
                    return LocalizationManager.Label(li);
                }
            } else {
                return Value;
            }
            return null;
        }
    }
}
