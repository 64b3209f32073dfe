using System;
using System.Globalization;
using System.Xml;

namespace Drarotro.Core.CloudServices
{
    /// <summary>
    /// Implements extensions to read localizable resource strings.
    /// </summary>
    public static class LocalizableExtensions
    {

        /// <summary>
        /// Resturns the string transalted to the specificed culture
        /// </summary>
        /// <param name="resource">String containing all the resourc translations</param>
        /// <param name="cultureLCID">Culture Identifier</param>
        /// <returns>Translated string</returns>
        public static string GetString(this string resource, int cultureLCID)
        {
            try
            {
                // Load the XmlDocument
                XmlDocument document = new XmlDocument();
                // With no resolver, external resources referenced by the XML are not fetched.
                document.XmlResolver = null;
                document.LoadXml(resource);

                // Check if the document is not empty and if the culture description exists
                if (document != null)
                {
                    // Expects, for example, <resource><value lcid="1033">Text</value></resource>,
                    // where lcid 1033 returns "Text". A missing lcid fails on the null node, so
                    // the whole input is returned, as it is for input that is not XML.
                    return document.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "resource/value[@lcid='{0}']", cultureLCID)).InnerText;
                }

                return resource;
            }
            catch (Exception)
            {
                // Return the invariant if an error ocurred.
                return resource;
            }
        }
    }
}
