using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Base of the data objects passed between the console, its providers and the settings file.
    /// The text of an object is its XmlSerializer form, whose root element is the class name, so
    /// the text names its own type.
    /// </summary>
    public abstract class BaseDataObject
    {
        /// <summary>
        /// Writes the object as XML with its own class as the root element.
        /// </summary>
        public static string Serialize(BaseDataObject obj)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Rebuilds the object named by the root element of the text. Only classes of this
        /// namespace derived from BaseDataObject are accepted; any other or unreadable text gives
        /// null.
        /// </summary>
        public static BaseDataObject Deserialize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(text)))
                {
                    reader.MoveToContent();
                    Type type = typeof(BaseDataObject).Assembly.GetType(typeof(BaseDataObject).Namespace + "." + reader.LocalName);
                    if (type == null || !type.IsSubclassOf(typeof(BaseDataObject)) || type.IsAbstract)
                    {
                        return null;
                    }

                    XmlSerializer serializer = new XmlSerializer(type);
                    return serializer.Deserialize(reader) as BaseDataObject;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
