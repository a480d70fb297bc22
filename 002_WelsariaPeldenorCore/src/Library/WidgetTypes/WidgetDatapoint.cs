/*
 * Model of one datapoint of a widget type, with an id, supervision id, connection code, direction
 * flags, DPT text and a discriminant mark. Setters raise PropertyChanged only on a real change,
 * and the IDataErrorInfo indexer reports one validation message per property. Read fills the
 * object from a datapoint element, resolving the connection code against a given list. Write emits
 * the same values as attributes into an element the caller has opened.
 */
using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    [System.Diagnostics.DebuggerDisplay("{Id}")]
    public class WidgetDatapoint : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IWidgetTypeVisitable
    {
        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                // Equal values raise no event, so rebinding the same id does not trigger UI
                // updates.
                if (value != this.id)
                {
                    this.id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        public string SupervisionId
        {
            get
            {
                return this.supervisionId;
            }
            set
            {
                if (value != this.supervisionId)
                {
                    this.supervisionId = value;
                    OnPropertyChanged("SupervisionId");
                }
            }
        }

        public ConnectionCode CC
        {
            get
            {
                return this.cc;
            }
            set
            {
                if (value != this.cc)
                {
                    this.cc = value;
                    OnPropertyChanged("CC");
                }
            }
        }

        public WidgetDatapointFlag Flags
        {
            get
            {
                return this.flag;
            }
            set
            {
                if (value != this.flag)
                {
                    this.flag = value;
                    OnPropertyChanged("Flag");
                }
            }
        }

        public String DPT { get; set; }

        public Boolean IsDiscriminant { get; set; }
        public WidgetType WidgetType { get; private set; }

        private string id;

        private string supervisionId;

        private ConnectionCode cc;

        private WidgetDatapointFlag flag;

        private const string AT_ID = "id";
        private const string AT_SUPERVISON_ID = "supervisionId";
        private const string AT_CC = "cc";
        private const string AT_DPT = "dpt";
        private const string AT_FLAGS = "flags";
        private const string AT_DISCRIMINANT = "discriminant";

        /// <summary>
        /// The parent is kept for Path; a null id stays null until Read or a setter supplies one.
        /// </summary>
        public WidgetDatapoint(WidgetType parent, string id = null)
        {
            this.WidgetType = parent;
            this.Id = id ?? default;
        }

        /// <summary>
        /// For example, a datapoint "on" of type "lamp" gives "WidgetType[lamp]/datapoint[on]".
        /// </summary>
        public String Path
        {
            get
            {
                return this.WidgetType.Path + "/datapoint[" + Id + "]";
            }
        }

        /// <summary>
        /// Leaf of the visitor walk: a datapoint has no children to visit.
        /// </summary>
        public void Accept(IWidgetTypeVisitor visitor)
        {
            visitor.Visit(this);
        }

        public string Error
        {
            get { return ""; }
        }

        /// <summary>
        /// Checks run in order and the first failure wins. For example, Id "a b.changeme" reports
        /// the space message, not the changeme one. Unlisted columns return null, meaning valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (columnName == "Id")
                {
                    if (string.IsNullOrWhiteSpace(this.Id))
                        return "The Id is mandatory";

                    if (this.Id.Contains(" "))
                        return "The Id must not contain space character(s)";

                    if (this.Id.EndsWith(".changeme"))
                        return "The Id needs to be changed";

                }
                else if (columnName == "SupervisionId")
                {
                    if (string.IsNullOrWhiteSpace(this.SupervisionId))
                        return "The supervision Id is mandatory";

                    if (this.SupervisionId.Contains(" "))
                        return "The supervision Id must not contain space character(s)";
                }
                else if (columnName == "Flags")
                {
                    if (this.Flags == WidgetDatapointFlag.UnSet)
                        return "The flag is mandatory";
                }

                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        
        /// <summary>
        /// Disposes the reader, so the caller passes a subtree reader. Attributes that are absent
        /// leave DPT and Id null, and they leave CC, Flags and IsDiscriminant unchanged.
        /// </summary>
        internal void Read(XmlReader reader, ICollection<ConnectionCode> connectionCodes)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.Id = reader.GetAttribute(AT_ID);
                this.SupervisionId = reader.GetAttribute(AT_SUPERVISON_ID);
                var cs = reader.GetAttribute(AT_CC);
                if (cs != null)
                {
                    // int.Parse throws on non-numeric text. An unknown code number sets CC to null
                    // through FirstOrDefault.
                    var ccValue = int.Parse(cs);
                    this.CC = connectionCodes.FirstOrDefault(i => i.Id == ccValue);
                }
                // Only "I" and "O" are mapped; any other value, or no attribute, keeps the current
                // Flags.
                switch (reader.GetAttribute(AT_FLAGS))
                {
                    case "I":
                        this.Flags = WidgetDatapointFlag.I;
                        break;
                    case "O":
                        this.Flags = WidgetDatapointFlag.O;
                        break;
                }
                
                // Only the exact text "true" sets the mark; it is never cleared here.
                if (reader.GetAttribute(AT_DISCRIMINANT) == "true")
                {
                    this.IsDiscriminant = true;
                }

                this.DPT = reader.GetAttribute(AT_DPT);
            }
        }

        /// <summary>
        /// Only attributes are written, so the caller must call this right after WriteStartElement
        /// and before any content.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id);
            writer.WriteAttributeString(AT_SUPERVISON_ID, SupervisionId);
            if (CC != null)
            {
                writer.WriteAttributeString(AT_CC, CC.Id.ToString());
            }
            writer.WriteAttributeString(AT_FLAGS, this.Flags.ToString());
            if (this.IsDiscriminant)
            {
                writer.WriteAttributeString(AT_DISCRIMINANT, "true");
            }

            if (!String.IsNullOrWhiteSpace(this.DPT))
            {
                writer.WriteAttributeString(AT_DPT, this.DPT);
            }
        }
    }
}
