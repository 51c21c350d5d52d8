using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using MelsaVex.Helper.MessageHistory;

namespace MelsaVex.Helper.Backup
{
    /// <summary>
    /// Windows backup state of an endpoint: whether backup is supported there, the endpoint's
    /// date when the state was collected, and the backup events, newest first.
    /// </summary>
    public class SystemBackupInfo
    {
        public bool isSupported;
        public DateTime curDate;

        [XmlArray("events")]
        [XmlArrayItem(typeof(ISBNHUMessageInfo))]
        public ArrayList events = new ArrayList();

        /// <summary>
        /// Reads the XmlSerializer text of a SystemBackupInfo; null, empty or unreadable text
        /// gives null.
        /// </summary>
        public static SystemBackupInfo Deserialize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(SystemBackupInfo));
                using (StringReader reader = new StringReader(text))
                {
                    return serializer.Deserialize(reader) as SystemBackupInfo;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
