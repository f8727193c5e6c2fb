using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    public class XMLGenerator
    {
        /// <summary>
        /// Writes the object to the file as XML, serialized as the given type.
        /// </summary>
        public void SaveXML(String fileName, Object data, Type type)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            using (FileStream stream = new FileStream(fileName, FileMode.Create))
            {
                serializer.Serialize(stream, data);
            }
        }
    }
}
