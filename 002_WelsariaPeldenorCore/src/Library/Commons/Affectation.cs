/*
 * Extends Activation with a Value string stored in the value attribute of its element. It reuses
 * the base condition tree, cloning and XML handling, and adds a check that Value is not blank.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Commons
{
    [System.Diagnostics.DebuggerDisplay("{Value}")]
    public class Affectation : Activation
    {
        #region Constructors

        public Affectation(IModelObject parent) : base(parent)
        {
        }

        #endregion

        #region Properties
        
        public string Value { get; set; }

        #endregion

        public override string Path
        {
            get { return this.Parent.Path + "/affectation"; }
        }
        #region Clone

        /// <summary>
        /// The condition tree is copied first through the base, then Value.
        /// </summary>
        internal void Clone(Affectation source)
        {
            base.Clone((Activation)source);
            this.Value = source.Value;
        }

        #endregion
        #region IDataErrorInfo Members

        public override string this[string columnName]
        {
            get
            {
                if(columnName == "Value")
                {
                    // Null, empty or whitespace-only values produce the message. Other columns
                    // fall through to the base, which returns null.
                    if (this.Value == null || this.Value.Trim() == "")
                    {
                        return "The value is mandatory";
                    }
                }
                return base[columnName];
            }
        }

        #endregion

        #region Read/Write members

        internal override void Read(XmlReader reader, bool isInChannelType)
        {
            // The value attribute sits on the element itself. It is read right after MoveToContent
            // and before base.Read advances into the children.
            reader.MoveToContent();
            this.Value = reader.GetAttribute(AT_VALUE);
            base.Read(reader, isInChannelType);
        }

        internal override void Write(XmlWriter writer, bool export)
        {
            // XmlWriter needs attributes before child elements, so Value is written before the
            // base writes the condition. A null Value is written as empty.
            writer.WriteAttributeString(AT_VALUE, this.Value ?? "");
            base.Write(writer, export);
        }

        private const string AT_VALUE = "value";

        #endregion
    }
}
