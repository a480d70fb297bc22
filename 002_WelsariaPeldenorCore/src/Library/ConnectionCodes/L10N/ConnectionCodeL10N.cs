/*
 * Reads one localized attribute, named by LABEL, from the current element through the base class,
 * then disposes the reader.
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
                ReadAttribute(reader, LABEL);
            }
        }
    }
}
