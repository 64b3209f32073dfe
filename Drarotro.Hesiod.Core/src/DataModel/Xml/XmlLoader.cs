using System;
using System.IO;
using System.Xml.Serialization;

namespace Drarotro.Hesiod.DataModel.Xml
{
    /// <summary>
    /// Reads an object back from the XML that XmlSerializer wrote for it (requests, envelopes and
    /// the data sets the Deployment Center answers with).
    /// </summary>
    public static class XmlLoader<T>
    {
        public static T DeserializeXml(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }
    }
}
