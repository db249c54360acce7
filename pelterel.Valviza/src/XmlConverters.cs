/*
 * Converts objects to and from XML text with an XmlSerializer for the generic type, going through
 * UTF-8 bytes in a memory stream.
 */
using System.IO;
using System.Xml.Serialization;

namespace pelterel.Valviza
{
    public static class XmlConverters
    {
        public static TObject ToObject<TObject>(string xml) {
            TObject result;
            result = default(TObject);
            
            // A null or empty string becomes an empty byte array, so the serializer is given an
            // empty stream.
            MemoryStream mem = new MemoryStream(XString.ToUTF8Array(xml));
            
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(TObject));
            result = (TObject)xmlSerializer.Deserialize(mem);
            
            return result;
        }

        public static string ToXml<TObject>(TObject item) {
            string result = string.Empty;

            MemoryStream mem = new MemoryStream();

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(TObject));
            xmlSerializer.Serialize(mem, item);

            // The serializer writes bytes into the stream, which are decoded as UTF-8 to return
            // the XML as a string.
            result = XByte.ToUTF8String(mem.ToArray());

            return result;
        }

    }
}
