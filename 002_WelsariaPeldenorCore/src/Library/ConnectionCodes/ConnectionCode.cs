using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml;
using Welsaria.Peldenor.Core.Library.Commons;
using Welsaria.Peldenor.Core.Library.ConnectionCodes.L10N;

namespace Welsaria.Peldenor.Core.Library.ConnectionCodes
{
    /// <summary>
    /// Bus connection code with its datapoint type and data size in bits. Equality, both operators
    /// and the hash all go by Id alone.
    /// </summary>
    [DebuggerDisplay("{Abbrev} ({Id})")]
    public class ConnectionCode : LocalizedItem, IModelObject, INotifyPropertyChanged, IDataErrorInfo, IConnectionCodeVisitable, IWithLocalizations
    {
        private const string AT_ID = "id";
        private const string AT_SIZE = "size";
        private const string AT_ABBREV = "abbrev";
        private const string AT_DPT = "dpt";
        private const string AT_CONNECTABLE = "connectable";

        private int id;
        private int? forcedSize;
        private string dpt;
        private int dptSize;

        public int Id
        {
            get => id;
            set
            {
                if (id != value)
                {
                    id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Zero counts as not set, the same as null.
        /// </summary>
        public int? ForcedSize
        {
            get => forcedSize;
            set
            {
                if (forcedSize != value)
                {
                    forcedSize = value;
                    // Raises Size because the effective size is derived from this value.
                    OnPropertyChanged("Size");
                }
            }
        }

        public int Size
        {
            // A ForcedSize that is null or 0 falls back to the size derived from DPT. For example,
            // with no forced size and DPT "5.001", Size is 8. With ForcedSize 16, Size is 16
            // whatever the DPT.
            get => (ForcedSize ?? 0) != 0 ? (ForcedSize ?? 0) : dptSize;
        }

        /// <summary>
        /// Changing DPT recomputes the derived size. ForcedSize is notified as well, so its
        /// validation message is refreshed.
        /// </summary>
        public string DPT
        {
            get => dpt;
            set
            {
                if (dpt != value)
                {
                    dpt = value;
                    dptSize = GetDptSize(dpt);
                    OnPropertyChanged("Size");
                    OnPropertyChanged("ForcedSize");
                }
            }
        }

        public string Abbrev { get; set; }

        public bool IsConnectable { get; set; }

        public string Path
        {
            get { return "Connection code[" + Id.ToString() + "]"; }
        }

        public ConnectionCode()
        {
            IsConnectable = true;
        }

        #region IConnectionCodeVisitable

        public void Accept(IConnectionCodeVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion

        public IEnumerable<string> GetSupportedLanguages()
        {
            return Localizations.Keys;
        }

        internal bool HasLocalization(string lang)
        {
            return Localizations.Keys.Any(l => l == lang);
        }

        public static bool operator ==(ConnectionCode a, ConnectionCode b)
        {
            // If both are null, or both are same instance, return true.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a.Id == b.Id;
        }

        public static bool operator !=(ConnectionCode a, ConnectionCode b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            ConnectionCode t2 = obj as ConnectionCode;
            return t2 != null && t2.Id == this.Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1502:ElementMustNotBeOnSingleLine", Justification = "Reviewed.")]
        public string Error => "";
    public string this[string columnName]
        {
            get
            {
                if (columnName == "Id")
                {
                    if (Id <= 0)
                    {
                        return "The Id is mandatory and must be > 0";
                    }
                }

                if (columnName == "Abbrev")
                {
                    if (string.IsNullOrWhiteSpace(Abbrev))
                    {
                        return "The abbreviation is mandatory";
                    }
                }

                // Accepts a main number, a dot and at least three more characters, as in "20.002",
                // or a main number followed by ".*". Only the start of the text is matched.
                if (columnName == "DPT")
                {
                    if (string.IsNullOrWhiteSpace(DPT))
                    {
                        return "The datapoint type is mandatory";
                    }
                    else if (!System.Text.RegularExpressions.Regex.IsMatch(DPT, @"^\d+\..{3}") &&
                             !System.Text.RegularExpressions.Regex.IsMatch(DPT, @"^\d+\.\*"))
                    {
                        return "The datapoint type format is invalid. Expected e.g. 20.002 or 8.*";
                    }
                }

                // Size and ForcedSize share one message so that both editor fields show the
                // problem.
                if (columnName == "Size")
                {
                    if (Size == 0)
                    {
                        return "The size could not be determined from the datapoint type and must be specified";
                    }
                }

                if (columnName == "ForcedSize")
                {
                    if (Size == 0)
                    {
                        return "The size could not be determined from the datapoint type and must be specified";
                    }
                }

                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Id is parsed before IsConnectable is computed, because IsConnectable depends on it. A
        /// missing or non-numeric id or size attribute makes int.Parse throw.
        /// </summary>
        internal void Read(XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                Id = int.Parse(reader.GetAttribute(AT_ID));
                var size = reader.GetAttribute(AT_SIZE);
                if (size != null)
                {
                    ForcedSize = int.Parse(size);
                }

                Abbrev = reader.GetAttribute(AT_ABBREV);
                DPT = reader.GetAttribute(AT_DPT);
                IsConnectable = reader.GetAttribute(AT_CONNECTABLE) != @"false" && Id != 0; // there are 2 bugs: 0/false and 0/true (nothing prevents users to change)

                while (reader.Read())
                {
                    if (reader.IsStartElement())
                    {
                        switch (reader.LocalName)
                        {
                            case EL_LOCALIZED_STRING:
                                ReadLocalizedItem(reader);
                                break;
                        }
                    }
                }
            }
        }

        internal void ReadL10N(string lang, XmlReader reader)
        {
            var localizations = new ConnectionCodeL10N();
            localizations.Read(lang, reader);

            Localizations.Add(lang, localizations);
        }

        internal void Write(XmlWriter writer, bool export)
        {
            writer.WriteAttributeString(AT_ID, Id.ToString());
            if (ForcedSize.HasValue)
            {
                // A missing ForcedSize is written as "0". When read back, that gives ForcedSize 0,
                // which Size treats like null.
                writer.WriteAttributeString(AT_SIZE, ForcedSize.ToString());
            }
            else
            {
                // backward compat hack
                writer.WriteAttributeString(AT_SIZE, "0");
            }

            if (!string.IsNullOrWhiteSpace(Abbrev))
            {
                writer.WriteAttributeString(AT_ABBREV, Abbrev);
            }

            if (!string.IsNullOrWhiteSpace(DPT))
            {
                writer.WriteAttributeString(AT_DPT, DPT);
            }

            // The attribute is written only when false, because reading treats its absence as
            // connectable.
            if (!IsConnectable)
            {
                writer.WriteAttributeString(AT_CONNECTABLE, "false");
            }

            if (!export)
            {
                WriteLocalizedItem(writer);
            }
        }

        internal void WriteL10N(string lang, XmlWriter writer)
        {
            writer.WriteAttributeString(AT_ID, Id.ToString());

            if (Localizations.ContainsKey(lang))
            {
                Localizations[lang].Write(writer);
            }
        }

        /// <summary>
        /// Returns the data size in bits, keyed only on the part before the first dot. For example,
        /// "9.001" gives "9", which gives 16. An empty or unknown main number gives 0, which the
        /// Size validation then reports.
        /// </summary>
        private static int GetDptSize(string dpt)
        {
            if (!string.IsNullOrWhiteSpace(dpt))
            {
                string[] parts = dpt.Split('.');
                switch (parts[0])
                {
                    case "1":
                        return 1;      // 1 bit
                    case "2":          // 1 bit controlled
                    case "23":         // 2 bit
                        return 2;      // 2 bits
                    case "31":         // date + time
                        return 3;      // 3 bits
                    case "3":          // 2x 4 bit vectors
                        return 4;      // 4 bits
                    case "4":          // 8 bit ASCII, ISO-8859-1 character (or range of characters) 
                    case "5":          // 8 bit unsigned value 1byt [0, 255]                        
                    case "6":          // 8 bit signed value 1byt [-128, 127]                        
                    case "17":         // scene number 1byt
                    case "18":         // scene number 1byt
                    case "20":         // HVAC mode 1byt
                    case "21":         // binary set of flags 1byt
                    case "25":         // counter 1byt
                    case "26":         // scene information 1byt
                    case "236":        // tariff
                    case "238":        // scene number
                        return 8;      // 1 byte
                    case "7":          // 2 byte unsigned value 2byt [0, 65535]
                    case "8":          // 2 byte signed value 2byt [-32768, 32767]
                    case "9":          // 2 byte float value 2byt [-671 088.64, 670 760.96]
                    case "22":         // 2 byte binary set of flags 2byt
                    case "200":        // DMX value 2byt
                    case "201":        // RF sequence number 2byt
                    case "202":        // RF serial number 2byt
                    case "204":        // DALI diagnostic value 2byt
                    case "207":        // RF identification number 2byt
                    case "211":        // RF control value 2byt
                    case "217":        // version 2byt
                    case "234":        // DALI eonarchive light level 2byt
                    case "237":        // DALI diagnostic 2byt
                    case "239":        // DALI eonarchive light level 2byt
                        return 16;     // 2 bytes
                    case "10":         // time 3byt
                    case "11":         // date 3byt
                    case "30":         // 1 bit controlled + 3 bits controlled step value
                    case "203":        // DMX status
                    case "205":        // DIS fault status
                    case "206":        // DIS sensor information
                    case "209":        // DALI diagnostic value
                    case "210":        // DALI diagnostic / exception report
                    case "223":        // DALI control gear identification/battery status
                    case "225":        // unit information
                    case "232":        // RF repeater routing table reply
                    case "240":        // six 4 bit enumeration
                        return 24;     // 3 bytes
                    case "12":         // 4 byte unsigned value 4byt [0, uint max]
                    case "13":         // 4 byte signed value 4byt [-int max, int max]
                    case "14":         // 4 byte float value 4byt IEEE 754
                    case "15":         // access control 4byt
                    case "27":         // combined information on OnOff/BlindUpDown actions 4byt
                    case "214":        // control dimming with status 4byt
                    case "220":        // dynamic scene control 4byt
                    case "224":        // DALI control gear status 4byt
                    case "231":        // RF diagnostics 4byt
                    case "241":        // eight 4 bit enumeration 4byt
                        return 32;     // 4 bytes
                    case "215":        // colour RGB 40bit
                    case "216":        // colour RGBW 40bit
                    case "218":        // brightness colour temperature control 40bit
                        return 40;     // 5 bytes
                    case "221":        // manufacturer specific date time type 48bit
                    case "229":        // light emergency info 48bit
                    case "235":        // tariff active energy 48bit
                        return 48;    // 6 bytes
                    case "19":         // date time
                    case "29":         // 8 byte signed value
                    case "230":        // RGBW 64bit
                        return 64;    // 8 bytes
                    case "212":        // 4x 3 byt + 4x 3 bits control
                    case "219":        // actuator dynamic mode control + status 6x4bit
                    case "222":        // RGBW value 4x 6 bit unsigned
                        return 48;    // 6 bytes       
                    case "213":        // 2x RGB
                        return 64;    // 8 bytes
                    case "16":         // 14 byte char string 14byt
                        return 112;   // 14 bytes
                }
            }

            return 0;
        }
    }
}
