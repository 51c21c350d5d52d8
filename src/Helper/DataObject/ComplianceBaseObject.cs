using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using MelsaVex.Helper.MessageHistory;

namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Base of the compliance data an endpoint reports for one inventory field: a payload
    /// version and, for the kinds that raise messages, the message list.
    /// </summary>
    public abstract class ComplianceBaseObject : BaseDataObject
    {
        /// <summary>
        /// Payload version, "1.0" or "1.5" for the payloads the rules rate.
        /// </summary>
        [XmlAttribute("version")]
        public string version;

        /// <summary>
        /// Messages raised with this data; left out of the text when null.
        /// </summary>
        [XmlArray("messageList")]
        [XmlArrayItem(typeof(ISBNHUMessageInfo))]
        public ArrayList messageList;

        public string GetVersion()
        {
            return version;
        }

        public ArrayList GetMessageList()
        {
            return messageList;
        }

        /// <summary>
        /// Reads the text as the given compliance type. Null, empty or unreadable text gives null.
        /// </summary>
        public static ComplianceBaseObject Deserialize(Type type, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(type);
                using (StringReader reader = new StringReader(text))
                {
                    return serializer.Deserialize(reader) as ComplianceBaseObject;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
