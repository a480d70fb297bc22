using Welsaria.Peldenor.Core.Library.Commons;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.L10N
{
    //**********************************************************************
    /// <summary>
    /// Class ready to edit localization information for a channel.
    /// </summary>
    public class ChannelL10N : AbstractL10N
    {
        //------------------------------------------------------------------

        /// <summary>
        /// Creates a new localization object.
        /// </summary>
        public ChannelL10N()
        {
        }

        /// <summary>
        /// Clones the source.
        /// </summary>
        public ChannelL10N(AbstractL10N source) : base(source)
        {
        }

        /// <summary>
        /// Reads localization information for a channel from the given XML.
        /// </summary>
        /// <param name="reader"></param>
        public void Read(string lang, XmlReader reader)
        {
            // The reader is disposed on exit, so the caller must pass a reader it does not reuse.
            using (reader)
            {
                // This moves past any declaration or whitespace to the element, so the label is
                // read from its attributes.
                reader.MoveToContent();
                ReadAttribute(reader, LABEL);
            }
        }
    }
}
