/*
 * Creates a named element, appends it to the given parent and returns it for chaining.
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
