using System.Runtime.Serialization;
using System.Xml;

namespace Drarotro.Hesiod.Core.Xaml
{
    /// <summary>
    /// Saves and reads an object graph as an XML file, with the data contract serializer.
    /// </summary>
    public static class XamlLoader<T>
    {
        public static void Serialize(string file, T obj)
        {
            using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings { Indent = true }))
            {
                new DataContractSerializer(typeof(T)).WriteObject(writer, obj);
            }
        }

        /// <summary>
        /// namespaces names the CLR namespaces of the file's types; the serializer finds them from
        /// T and its known types, so they are not needed here.
        /// </summary>
        public static T Deserialize(string file, string[] namespaces)
        {
            using (XmlReader reader = XmlReader.Create(file))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
            }
        }
    }
}
