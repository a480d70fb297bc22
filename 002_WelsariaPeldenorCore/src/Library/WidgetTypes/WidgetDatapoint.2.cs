using Welsaria.Peldenor.Core.Library.ConnectionCodes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    public class WidgetDatapoint : IModelObject, INotifyPropertyChanged, IDataErrorInfo, IWidgetTypeVisitable
    {
        private String id;
        private String supervisionId;
        private ConnectionCode cc;
        private WidgetDatapointFlag flag;

        private const string AT_ID = "id";
        private const string AT_SUPERVISON_ID = "supervisionId";
        private const string AT_CC = "cc";
        private const string AT_DPT = "dpt";
        private const string AT_FLAGS = "flags";
        private const string AT_DISCRIMINANT = "discriminant";

        public String Id
        {
            get { return this.id; }
            set
            {
                // Raising only on a real change keeps bound views from refreshing on assignments
                // that change nothing.
                if (value != this.id)
                {
                    this.id = value;
                    this.OnPropertyChanged("Id");
                }
            }
        }

        public String SupervisionId
        {
            get { return this.supervisionId; }
            set
            {
                if (value != this.supervisionId)
                {
                    this.supervisionId = value;
                    this.OnPropertyChanged("SupervisionId");
                }
            }
        }

        public ConnectionCode CC
        {
            get { return this.cc; }
            set
            {
                if (value != this.cc)
                {
                    this.cc = value;
                    this.OnPropertyChanged("CC");
                }
            }
        }

        public WidgetDatapointFlag Flags
        {
            get { return this.flag; }
            set
            {
                if (value != this.flag)
                {
                    this.flag = value;
                    this.OnPropertyChanged("Flag");
                }
            }
        }

        public String DPT
        {
            get;
            set;
        }

        public bool IsDiscriminant
        {
            get;
            set;
        }

        public WidgetType WidgetType
        {
            get;
            private set;
        }

        public String Path
        {
            // For Id dp1 under widget type w1 this gives WidgetType[w1]/datapoint[dp1]; the parent
            // must not be null.
            get { return this.WidgetType.Path + "/datapoint[" + this.Id + "]"; }
        }

        /// <summary>
        /// The parent is fixed here, and the private setter keeps the datapoint from being moved to
        /// another widget type.
        /// </summary>
        public WidgetDatapoint(WidgetType parent, String id = null)
        {
            this.WidgetType = parent;

            this.Id = id != null ? id : null;
        }

        /// <summary>
        /// Datapoints have no children, so only this object is handed to the visitor.
        /// </summary>
        public void Accept(IWidgetTypeVisitor visitor)
        {
            visitor.Visit(this);
        }

        // IDataErrorInfo BEGIN
        public string Error
        {
            // Empty means no object-level error; the per-field checks are in the indexer.
            get { return ""; }
        }

        public string this[string columnName]
        {
            get 
            {
                // Returns null for valid fields and for any column not listed. The checks run in
                // order, so Id "a b" reports the space rule and "x.changeme" the rename rule.
                switch (columnName)
                {
                    case "Id":
                        if (String.IsNullOrWhiteSpace(this.Id))
                            return "The Id is mandatory";
                        else if (this.Id.Contains(" "))
                            return "The Id must not contain space character(s)";
                        else if (this.Id.EndsWith(".changeme"))
                            return "The Id needs to be changed";
                        break;
                    case "SupervisionId":
                        if (String.IsNullOrWhiteSpace(this.SupervisionId))
                            return "The supervision Id is mandatory";
                        else if (this.SupervisionId.Contains(" "))
                            return "The supervision Id must not contain space character(s)";
                        break;
                    case "Flags":
                        if (this.Flags == WidgetDatapointFlag.None)
                            return "The flag is mandatory";
                        break;
                }
                return null;
            }
        }
        // IDataErrorInfo END

        // INotifyPropertyChanged BEGIN
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            // Copying the handler first means a subscriber removed between the null test and the
            // call cannot cause a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }
        // INotifyPropertyChanged END

        internal void Read(XmlReader reader, ICollection<ConnectionCode> connectionCodes)
        {
            // Disposing the subtree reader leaves the caller's reader at the end of this element,
            // so the caller's loop continues after it.
            using (reader)
            {
                // Move to the element
                reader.MoveToContent();

                this.Id = reader.GetAttribute(WidgetDatapoint.AT_ID);
                this.SupervisionId = reader.GetAttribute(WidgetDatapoint.AT_SUPERVISON_ID);
                if (reader.GetAttribute(WidgetDatapoint.AT_CC) != null)
                {
                    // int.Parse throws on a non-numeric cc, while a number that matches no
                    // connection code leaves CC null.
                    int ccValue = int.Parse(reader.GetAttribute(WidgetDatapoint.AT_CC));
                    this.CC = connectionCodes.FirstOrDefault(i => i.Id == ccValue);
                }
                // Any other value, or a missing attribute, leaves Flags unchanged.
                switch (reader.GetAttribute(WidgetDatapoint.AT_FLAGS))
                {
                    case "I":
                        this.Flags = WidgetDatapointFlag.I;
                        break;
                    case "O":
                        this.Flags = WidgetDatapointFlag.O;
                        break;
                }
                // Only the exact text true sets the marker; this method never clears it.
                if (reader.GetAttribute(WidgetDatapoint.AT_DISCRIMINANT) == "true")
                    this.IsDiscriminant = true;
                // DPT becomes null when the attribute is absent.
                this.DPT = reader.GetAttribute(WidgetDatapoint.AT_DPT);
            }
        }

        /// <summary>
        /// Writes attributes only, because the caller opens and closes the datapoint element. Id
        /// and supervisionId are always written. A null CC, a false discriminant and a blank DPT
        /// are omitted, which matches what Read assumes when those attributes are missing.
        /// </summary>
        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(WidgetDatapoint.AT_ID, this.Id);
            writer.WriteAttributeString(WidgetDatapoint.AT_SUPERVISON_ID, this.SupervisionId);
            if (this.CC != null)
                writer.WriteAttributeString(WidgetDatapoint.AT_CC, this.CC.Id.ToString());
            writer.WriteAttributeString(WidgetDatapoint.AT_FLAGS, this.Flags.ToString());
            if (this.IsDiscriminant)
                writer.WriteAttributeString(WidgetDatapoint.AT_DISCRIMINANT, "true");
            if (!String.IsNullOrWhiteSpace(this.DPT))
                writer.WriteAttributeString(WidgetDatapoint.AT_DPT, this.DPT);
        }
    }
}
