/*
 * Models one connection code: an integer id, an abbreviation, a datapoint type string, and a size
 * that is either forced or derived from that type. It also carries per-language localizations
 * inherited from LocalizedItem. Setting DPT recomputes the derived size through GetDptSize and
 * raises change notifications for Size and ForcedSize, so bound views refresh both. The
 * IDataErrorInfo indexer validates each property on demand, and equality is by Id only. Read and
 * Write move the attributes to and from XML, while ReadL10N and WriteL10N handle one language at a
 * time.
 */
using System.ComponentModel;
using System.Xml;
using Welsaria.Peldenor.Core.Library.ConnectionCodes.L10N;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Diagnostics.Contracts;
using System;

namespace Welsaria.Peldenor.Core.Library.ConnectionCodes
{
    public class ConnectionCode : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IConnectionCodeVisitable, IWithLocalizations
    {
        private int id;
        public int Id
        {
            get { return id; }
            set
            {
                if (id == value) return;
                id = value;
                OnPropertyChanged("Id");
            }
        }

        /// <summary>
        /// Null or 0 means no forced size, and Size then falls back to the size derived from DPT.
        /// </summary>
        private int? forcedSize;
        public int? ForcedSize
        {
            get { return forcedSize; }
            set
            {
                if (forcedSize == value) return;

                forcedSize = value;
                // Raises a change for Size, the computed value that reads this field; no
                // ForcedSize notification is raised here.
                OnPropertyChanged("Size");
            }
        }

        /// <summary>
        /// A forced size of 0 counts as unset. With DPT "9.001", ForcedSize 0 gives 16 from the
        /// table, while ForcedSize 12 gives 12 whatever DPT is.
        /// </summary>
        public int Size { get { return ForcedSize.GetValueOrDefault() == 0 ? dptSize : ForcedSize.Value; } }

        private string dpt;
        public string DPT
        {
            get { return dpt; }
            set
            {
                if (dpt == value) return;

                dpt = value;
                // dptSize is cached here, so DPT must go through this setter for Size to stay in
                // step with it; a null or blank DPT gives 0.
                dptSize = GetDptSize(dpt);

                OnPropertyChanged("Size");
                OnPropertyChanged("ForcedSize");
            }
        }

        public string Abbrev { get; set; }

        public bool IsConnectable { get; set; }

        /// <summary>
        /// Label identifying this code, e.g. Id 5 gives "Connection code[5]".
        /// </summary>
        public string Path { get { return $@"Connection code[{Id}]"; } }

        /// <summary>
        /// Size derived from DPT's main number; 0 when DPT is empty or its main number is not in
        /// the table.
        /// </summary>
        private int dptSize;

        /// <summary>
        /// New codes start connectable; Read can clear this.
        /// </summary>
        public ConnectionCode()
        {
            IsConnectable = true;
        }

        public void Accept(IConnectionCodeVisitor visitor)
        {
            visitor.Visit(this);
        }

        public IEnumerable<string> GetSupportedLanguages()
        {
            return Localizations.Keys;
        }

        /// <summary>
        /// Exact, case-sensitive match on the language key.
        /// </summary>
        internal bool HasLocalization(string lang)
        {
            return Localizations.Keys.Any(l => l == lang);
        }
        #region Object implementation

        /// <summary>
        /// Two nulls compare equal through ReferenceEquals and one null compares unequal. Otherwise
        /// only Id is compared, so codes with different abbreviations or DPTs but the same Id are
        /// equal.
        /// </summary>
        public static bool operator == (ConnectionCode a, ConnectionCode b)
        {
            if(ReferenceEquals(a, b) )
            {
                return true;
            }

            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;

            return (a.Id == b.Id);
        }

        public static bool operator != (ConnectionCode a, ConnectionCode b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            ConnectionCode other = obj as ConnectionCode;
            // other != null uses the overloaded operator above, which handles null before reaching
            // any Id comparison.
            return (other != null && other.Id == this.Id);
        }

        public override int GetHashCode()
        {
            // Same Id gives the same hash, matching Equals. Changing Id while the object sits in a
            // hash set or dictionary leaves it stored under its old hash.
            return Id.GetHashCode();
        }

        #endregion

        #region IDataErrorInfo implementation

        public string Error { get { return ""; } }

        /// <summary>
        /// Returns null when the named property is valid, otherwise the message; names not checked
        /// here always return null.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (columnName == nameof(Id) && Id <= 0)
                {
                    return "The Id is mandatory and must be > 0";
                }

                if (columnName == nameof(Abbrev) && string.IsNullOrWhiteSpace(Abbrev))
                {
                    return "The abbreviation is mandatory";
                }

                if (columnName == nameof(DPT))
                {
                    if (string.IsNullOrWhiteSpace(DPT))
                    {
                        return "The datapoint type is mandatory";
                    }
                    // The first pattern wants digits, a dot and at least three more characters
                    // (e.g. "20.002"); the second accepts a wildcard subtype (e.g. "8.*"). "8.1"
                    // fails both.
                    if (!Regex.IsMatch(DPT, @"^\d+\..{3}")
                        && !Regex.IsMatch(DPT, @"^\d+\.\*")
                        )
                    {
                        return "The datapoint type format is invalid. Expected e.g. 20.002 or 8.*";
                    }
                }

                // Size and ForcedSize share this check, so an unknown DPT with no forced size
                // flags both fields, and a non-zero forced size clears both.
                if (columnName == nameof(Size) && this.Size == 0)
                {
                    return "The size could not be determined from the datapoint type and must be specified";
                }

                if (columnName == nameof(ForcedSize) && this.Size == 0)
                {
                    return "The size could not be determined from the datapoint type and must be specified";
                }

                return null;
            }
        }

        #endregion

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion
        #region Read/Write methods

        private const string AT_ID = "id";
        private const string AT_SIZE = "size";
        private const string AT_ABBREV = "abbrev";
        private const string AT_DPT = "dpt";
        private const string AT_CONNECTABLE = "connectable";

        /// <summary>
        /// Disposes the reader it is given, so callers pass a subtree reader. The id attribute is
        /// required: int.Parse throws when it is missing.
        /// </summary>
        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();

                Id = int.Parse(reader.GetAttribute(AT_ID));
                string strSize = reader.GetAttribute(AT_SIZE);
                if (strSize != null)
                {
                    // A stored size of "0" sets ForcedSize to 0, which Size still treats as unset.
                    ForcedSize = int.Parse(strSize);
                }
                Abbrev = reader.GetAttribute(AT_ABBREV);
				// Going through the DPT setter also fills dptSize.
				DPT = reader.GetAttribute(AT_DPT);
                // Connectable unless the attribute is exactly "false" or the Id is 0; a missing
                // attribute leaves a non-zero id connectable.
                IsConnectable = (reader.GetAttribute(AT_CONNECTABLE) != "false" && Id != 0);

                // Scans the rest of the element for localized strings; other child elements are
                // skipped.
                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        string localName = reader.LocalName;
                        switch (localName)
                        {
                            case EL_LOCALIZED_STRING:

                                ReadLocalizedItem(reader);

                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one language's localization from the reader and stores it under lang.
        /// </summary>
        internal void ReadL10N(string lang, XmlReader reader)
        {
            ConnectionCodeL10N l10n = new ConnectionCodeL10N();

            l10n.Read(lang, reader);

           Localizations.Add(lang, l10n);
        }

        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, this.Id.ToString());
            // An unset forced size is written as "0", which Read turns back into ForcedSize 0;
            // Size treats both the same.
            if (this.ForcedSize != null) writer.WriteAttributeString(AT_SIZE, this.ForcedSize.ToString());
            else writer.WriteAttributeString(AT_SIZE, "0");
            if (!string.IsNullOrWhiteSpace(Abbrev))
                writer.WriteAttributeString(AT_ABBREV, Abbrev);
            if (!string.IsNullOrWhiteSpace(DPT))
                writer.WriteAttributeString(AT_DPT, DPT);
            if (!IsConnectable)
                writer.WriteAttributeString(AT_CONNECTABLE, "false");
            // Export output leaves out the localized strings.
            if (!export) WriteLocalizedItem(writer);
        }

        /// <summary>
        /// Writes only the id when no localization exists for lang.
        /// </summary>
        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, this.Id.ToString());

            if (this.Localizations.ContainsKey(lang))
                this.Localizations[lang].Write(writer);
        }

        /// <summary>
        /// Maps the part of dpt before the first dot to a size, e.g. "20.102" → "20" → 8 and
        /// "16.000" → "16" → 112. Main numbers not listed yield 0, and a DPT without a dot is
        /// matched as a whole, so "1" gives 1.
        /// </summary>
        private static int GetDptSize(string dpt)
        {
            if (!string.IsNullOrWhiteSpace(dpt))
            {
                string[] bits = dpt.Split('.');
                switch (bits[0])
                {
                    case "1": return 1;
                    case "2": return 2;
                    case "23": return 2;
                    case "31": return 3;
                    case "3": return 4;

                    case "4": return 8;
                    case "5": return 8;
                    case "6": return 8;
                    case "17": return 8;
                    case "18": return 8;
                    case "20": return 8;
                    case "21": return 8;
                    case "25": return 8;
                    case "26": return 8;
                    case "236": return 8;
                    case "238": return 8;

                    case "7": return 16;
                    case "8": return 16;
                    case "9": return 16;
                    case "22": return 16;
                    case "200": return 16;
                    case "201": return 16;
                    case "202": return 16;
                    case "204": return 16;
                    case "207": return 16;
                    case "211": return 16;
                    case "217": return 16;
                    case "234": return 16;
                    case "237": return 16;
                    case "239": return 16;

                    case "10": return 24;
                    case "11": return 24;
                    case "30": return 24;
                    case "203": return 24;
                    case "205": return 24;
                    case "206": return 24;
                    case "209": return 24;
                    case "210": return 24;
                    case "223": return 24;
                    case "225": return 24;
                    case "232": return 24;
                    case "240": return 24;

                    // Those need to be overridden but let's try a value to be safe
                    case "12": return 32;
                    case "13": return 32;
                    case "14": return 32;
                    case "15": return 32; 
                    case "27": return 32;
                    case "214": return 32;
                    case "220": return 32;
                    case "224": return 32;
                    case "231": return 32;
                    case "241": return 32;
                        
                    // Those need to be overridden but let's try a value to be safe
                    case "215": return 40;
                    case "216": return 40;
                    case "218": return 40;

                    // Those need to be overridden but let's try a value to be safe
                    case "221": return 48;
                    case "229": return 48;
                    case "235": return 48;

                    case "19": return 64;
                    case "29": return 64;
                    case "230": return 64;

                    // Those need to be overridden but let's try a value to be safe
                    case "212": return 48;
                    case "219": return 48;
                    case "222": return 48;

                    // Those need to be overridden but let's try a value to be safe
                    case "213": return 64;

                    case "16": return 112;
                }
            }
            // 0 means no derived size; validation then asks for a forced size.
            return 0;
        }

        #endregion
    }
}
