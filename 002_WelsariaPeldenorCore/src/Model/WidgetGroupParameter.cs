/*
 * Holds one parameter value of a selected widget group, stored as a WIDGET_PARAM row keyed by
 * PRM_ID. The parent group is loaded lazily from ParentId. The parameter's definition is looked up
 * lazily in the parent's widget type, by the definition id read from the row. Save inserts the row
 * with its parent, definition and type on first save, and afterwards only updates the value.
 * GetValueLabel uses the definition to turn a stored list value into its label.
 */
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.WidgetTypes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsaria.Peldenor.Core.Model
{
    public class WidgetGroupParameter : IDatabaseObjectWithIntId
    {
        private int m_parentId;
        private SelectedWidgetGroup m_parent;

        /// <summary>
        /// Definition id from PRMD_ID. It is kept even when m_def is unresolved, so the definition
        /// can be looked up later.
        /// </summary>
        private string m_defId;
        private Library.WidgetTypes.WidgetParameter m_def;

        public int Id { get; private set; }

        public string InstKey
        {
            get { return Id + "|W"; }
        }

        public int ParentId
        {
            get { return m_parentId; }
            internal set
            {
                if (m_parentId != value)
                {
                    m_parentId = value;
                    m_parent = null;
                }
            }
        }

        /// <summary>
        /// Loads the parent group on first access, then sets m_parentId to the Id of the loaded
        /// group.
        /// </summary>
        public SelectedWidgetGroup Parent
        {
            get
            {
                if (m_parent == null)
                {
                    System.Diagnostics.Debugger.NotifyOfCrossThreadDependency();
                    m_parent = new SelectedWidgetGroup();
                    m_parent.LoadFromId(m_parentId);
                    m_parentId = m_parent.Id;
                }
                return m_parent;
            }
            internal set
            {
                m_parent = value;
                m_parentId = m_parent.Id;
            }
        }

        public String WidgetTypeId { get; internal set; }

        public String Value { get; set; }

        /// <summary>
        /// If no parameter of the parent's widget type matches m_defId, this returns null, and the
        /// lookup runs again on the next read.
        /// </summary>
        public Library.WidgetTypes.WidgetParameter Definition
        {
            get
            {
                if (m_def == null)
                    m_def = this.Parent.WidgetType.Parameters.FirstOrDefault(def => def.Id == m_defId);
                return m_def;
            }
            // Setting a definition also resets Value to that definition's default, so any value to
            // keep must be assigned afterwards.
            internal set
            {
                m_def = value;
                m_defId = m_def.Id;
                this.Value = m_def.DefaultValue;
            }
        }

        public void Load(Recordset rs)
        {
            this.Id = rs.Int("PRM_ID", 0);
            this.WidgetTypeId = rs.String("WG_TYPE");
            this.Value = rs.String("PRM_VALUE");
            this.ParentId = rs.Int("WG_ID", 0);
            // Set directly on the field, so the definition is resolved only when Definition is
            // first read.
            this.m_defId = rs.String("PRMD_ID");
        }

        public void LoadFromId(int id)
        {
            String sql = "select * from WIDGET_PARAM where PRM_ID = " + id;
            DB.Db.IterateOnce(sql, rs => this.Load(rs));
        }

        public void Save()
        {
            using (DynaRecordset rs = DB.Db.Insert("select * from WIDGET_PARAM where PRM_ID = " + this.Id, "PRM_ID"))
            {
                // Parent, definition and widget type are written only when the row is new; saving
                // an existing row changes only PRM_VALUE.
                if (rs.EOF)
                {
                    rs.AddNew();
                    rs["WG_ID"] = this.ParentId;
                    rs["PRMD_ID"] = this.m_defId;
                    rs["WG_TYPE"] = WidgetTypeId;
                }
                rs["PRM_VALUE"] = this.Value;
                rs.Update();
                // Reads the key back from the row after Update, so a newly added parameter takes
                // the PRM_ID its row holds.
                Id = rs.Int("PRM_ID", 0);
            }
        }

        public void Delete()
        {
            DB.Db.Exec("delete from WIDGET_PARAM where PRM_ID = " + Id);
        }

        /// <summary>
        /// For list parameters, returns the label of the list item whose value matches, or null if
        /// none matches. For example, a Value of "2" with items "1" and "2" gives the label of item
        /// "2". Other types return the raw Value. Definition must resolve, since it is dereferenced
        /// here.
        /// </summary>
        public String GetValueLabel()
        {
            if (this.Definition.Type.Type == Library.ParameterTypes.ParameterTypeType.List)
            {
                Library.Commons.ListItem item = Definition.Type.ListParameter.Items.FirstOrDefault(li => li.Value == this.Value);
                if (item != null) return Library.Catalog.LocalizationManager.Label(item);
            }
            else
                return this.Value;
            return null;
        }

        internal WidgetGroupParameter Copy()
        {
            WidgetGroupParameter result = new WidgetGroupParameter();
            result.Parent = this.Parent;
            result.WidgetTypeId = this.WidgetTypeId;
            // Value is copied after Definition because the Definition setter overwrites Value with
            // the default.
            result.Definition = this.Definition;

            result.Value = this.Value;

            return result;
        }
    }
}
