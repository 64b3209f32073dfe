namespace Drarotro.Platform.WebInstaller.Core
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Helper class for handling XML
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// Gets an XML attribute.
        /// </summary>
        /// <param name="element">
        /// The element.
        /// </param>
        /// <param name="attribute">
        /// The attribute name.
        /// </param>
        /// <param name="defaultValue">
        /// The default value in case there isn't the attribute.
        /// </param>
        /// <returns>
        /// The XML attribute value of the parameter or the default value.
        /// </returns>
        public static string GetXmlAttribute(XElement element, string attribute, string defaultValue)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // When the attribute is missing the default is returned. For example, a missing "id"
            // with default "x" returns "x".
            if (element.Attributes(attribute).Count() == 0)
            {
                return defaultValue;
            }
            else
            {
                return element.Attributes(attribute).First().Value.ToString();
            }
        }
    }
}
