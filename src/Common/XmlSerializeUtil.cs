/*
 * Converts objects to and from XML text with an XmlSerializer built for the given type. It reads
 * from either a string or a caller-owned stream, and it writes to a string through an in-memory
 * buffer.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace FirmUpdate.Common
{
    public class XmlSerializeUtil
    {
        public static object Deserialize(Type type, string xml)
        {
            using (StringReader sr = new StringReader(xml))
            {
                XmlSerializer xmldes = new XmlSerializer(type);
                return xmldes.Deserialize(sr);
            }
        }

        /// <summary>
        /// Reads from the stream's current position and leaves the stream open; the caller owns and
        /// disposes it.
        /// </summary>
        public static object Deserialize(Type type, Stream stream)
        {
            XmlSerializer xmldes = new XmlSerializer(type);
            return xmldes.Deserialize(stream);
        }

        /// <summary>  
        /// Serializer  
        /// </summary>  
        public static string Serializer(Type type, object obj)
        {
            MemoryStream memoryStream = new MemoryStream();
            XmlSerializer xml = new XmlSerializer(type);
            xml.Serialize(memoryStream, obj);
            // Rewinds after writing so that ReadToEnd returns the whole document.
            memoryStream.Position = 0;
            StreamReader sr = new StreamReader(memoryStream);
            string str = sr.ReadToEnd();
            sr.Dispose();
            memoryStream.Dispose();
            return str;
        }
    }
}
