using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace CALVELIA.LanneNex.Helpers
{
    /// <summary>
    /// XML-сериализация объектов (XmlSerializer)
    /// </summary>
    public static class SerializationHelper
    {
        /// <summary>
        /// Сериализовать объект в строку XML в кодировке UTF-8
        /// </summary>
        public static string SerializeToXml<T>(T obj)
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                {
                    new XmlSerializer(typeof(T)).Serialize(writer, obj);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Восстановить объект из строки XML
        /// </summary>
        public static T DeserializeFromXml<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
