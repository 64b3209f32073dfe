using System.Xml.Linq;

namespace Drarotro.Hesiod.Core.Xml
{
    public static class XmlHelper
    {
        /// <summary>
        /// The value of the element's attribute or child element of that name; null when it has
        /// neither.
        /// </summary>
        public static string GetXElementValue(XElement element, string name)
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute != null)
                return attribute.Value;
            XElement child = element.Element(name);
            return child == null ? null : child.Value;
        }
    }
}
