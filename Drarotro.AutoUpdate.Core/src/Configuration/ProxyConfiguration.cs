/*
 * Holds proxy settings for XML storage: XmlSerializer writes each property as an attribute named
 * by its XmlAttribute, so those names, not the property names, must match stored files.
 */
using System;
using System.Xml.Serialization;

namespace Drarotro.AutoUpdate.Core.Configuration
{
    [Serializable]
    public class ProxyConfiguration
    {
        [XmlAttribute("proxyEnabled")]
        public bool Enabled { get; set; }

        [XmlAttribute("proxyDisableForDownloads")]
        public bool DisableForDownloads { get; set; }

        [XmlAttribute("proxyServer")]
        public string Server { get; set; }

        [XmlAttribute("proxyAuthentification")]
        public bool Authentification { get; set; }

        [XmlAttribute("proxyDomain")]
        public string Domain { get; set; }

        [XmlAttribute("proxyLogin")]
        public string Login { get; set; }

        [XmlAttribute("proxyPassword")]
        public string Password { get; set; }

        [XmlAttribute("proxyPort")]
        public long Port { get; set; }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; every property starts at its
        /// type default.
        /// </summary>
        public ProxyConfiguration()
        {
        }
    }
}
