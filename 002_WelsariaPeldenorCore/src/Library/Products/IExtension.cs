using System.Xml;

namespace Welsaria.Peldenor.Core.Library.Products
{
    public interface IExtension
    {
        /// <summary>
        ///     Write an extension to the XML writer 
        ///     ETS extension name are saved only for ETS imported devices
        /// </summary>
        /// <param name="writer">XML writer</param>
        /// <param name="export">export the whole catalog and all SMode extensions</param>
        void Write(XmlWriter writer, bool export);

        /// <summary>
        ///     Write catalog to the XML writer 
        ///     SMode extensions are not saved in extended catalogs
        /// </summary>
        /// <param name="writer"></param>
        void WriteCatalog(XmlWriter writer);

        /// <summary>
        /// Copies the extension content of source into this instance.
        /// </summary>
        void Clone(IExtension source);
    }
}
