using Welsaria.Peldenor.Core.Library.Commons;
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products.L10N
{
    //**********************************************************************
    /// <summary>
    /// Class ready to edit localization information for a catalog entry.
    /// </summary>
    public class CatalogEntryL10N : AbstractL10N
    {
        //------------------------------------------------------------------
        private const string AT_LABEL = "label";
        private const string EL_DESCRIPTION = "description";
        //------------------------------------------------------------------

        /// <summary>
        /// Creates a new localization object.
        /// </summary>
        public CatalogEntryL10N()
        {
        }

        /// <summary>
        /// Clones the source.
        /// </summary>
        public CatalogEntryL10N(AbstractL10N source) : base(source)
        {
        }

        /// <summary>
        /// Reads localization information for a catalog entry from the given XML.
        /// </summary>
        /// <param name="reader"></param>
        public void Read(string lang, XmlReader reader, CatalogEntry entry)
        {
            // The reader is disposed on exit, so the caller must pass a reader it does not reuse.
            using (reader)
            {
                // The attributes must be read while the reader sits on the entry element, before
                // ReadToDescendant moves it away.
                reader.MoveToContent();
                // labels
                ReadAttribute(reader, AT_LABEL);
                ReadAttribute(reader, SHORT_LABEL);
                // description
                reader.ReadToDescendant(EL_DESCRIPTION);
                // The result of ReadToDescendant is not used. This check covers the case where no
                // description exists and the reader has moved past the element.
                if (reader.IsStartElement() && reader.LocalName == EL_DESCRIPTION)
                    this[DESC] = reader.ReadElementContentAsString();
            }
        }
    }
}
