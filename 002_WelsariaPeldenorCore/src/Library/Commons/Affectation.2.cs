/*
 * Extends an activation with a Value. The base class reads, writes and clones the condition tree,
 * and Value travels alongside it as an XML attribute.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    public class Affectation : Activation
    {
        private const string AT_VALUE = "value";

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public string Value { get; set; }

        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public override string Path => Parent.Path + "/affectation";

        public Affectation(IModelObject parent) : base(parent)
        {
        }

        /// <summary>
        /// Copies the condition through the base clone, then copies the value.
        /// </summary>
        internal void Clone(Affectation source)
        {
            base.Clone(source);
            this.Value = source.Value;
        }

        /// <summary>
        /// Adds a mandatory check on Value, where whitespace alone counts as empty; other columns
        /// fall back to the base indexer.
        /// </summary>
        public override string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "Value":
                        if (this.Value == null || this.Value.Trim() == "")
                        {
                            return "The value is mandatory";
                        }
                        break;
                    default:
                        break;
                }

                return base[columnName];
            }
        }
        internal override void Read(XmlReader reader, bool isInChannelType)
        {
            // MoveToContent puts the reader on the affectation element so its attribute is read
            // before the base loop moves into the children.
            reader.MoveToContent();
            this.Value = reader.GetAttribute(Affectation.AT_VALUE);
            base.Read(reader, isInChannelType);
        }

        internal override void Write(XmlWriter writer, bool export)
        {
            // The attribute must be written before the base writes any child element. A null Value
            // is written as an empty string.
            writer.WriteAttributeString(Affectation.AT_VALUE, this.Value ?? "");
            base.Write(writer, export);
        }
    }

}
