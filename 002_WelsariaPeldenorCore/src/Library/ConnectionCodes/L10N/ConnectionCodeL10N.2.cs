/*
 * Reads the localized label of one connection code from its element and disposes the reader it is
 * given.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Library.ConnectionCodes.L10N
{
    public class ConnectionCodeL10N : AbstractL10N
    {
        public void Read(string lang, XmlReader reader)
        {
            using (reader)
            {
                reader.MoveToContent();
                this.ReadAttribute(reader, ConnectionCodeL10N.LABEL);
            }
        }
    }
}
