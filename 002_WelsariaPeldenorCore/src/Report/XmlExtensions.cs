/*
 * Adds an XmlDocument helper that creates a named element and appends it to a parent in one call,
 * returning the new element.
 */
using System.Xml;

namespace Welsaria.Peldenor.Core.Report
{
    internal static class XmlExtensions
    {
        public static XmlElement CreateElement(this XmlDocument xml, string name, XmlElement parent)
        {
            var element = xml.CreateElement(name);
            parent.AppendChild(element);
            return element;
        }
    }
}
