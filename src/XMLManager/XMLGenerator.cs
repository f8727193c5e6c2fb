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
            // Data of another kind, such as an array for a List type, is copied into the type first.
            Object value = type.IsInstanceOfType(data) ? data : Activator.CreateInstance(type, data);
            using (FileStream stream = new FileStream(fileName, FileMode.Create))
            {
                serializer.Serialize(stream, value);
            }
        }
    }
}
