using System;
using System.IO;
using System.Xml.Serialization;
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Setting;

namespace MelsaVex.Provider.ConfigProvider
{
    /// <summary>
    /// Power usage configuration of this machine. Its business-hours definition is kept as
    /// XmlSerializer text in the HVBizHourDefStream business hours setting.
    /// </summary>
    public class PowerUsageProvider
    {
        /// <summary>
        /// Reads the configuration; null when no definition is stored or the stored text does not
        /// read as one.
        /// </summary>
        public BaseDataObject GetConfiguration(ConfigureContext context)
        {
            string stream = new BusinessHoursSettings().HVBizHourDefStream;
            if (string.IsNullOrEmpty(stream))
            {
                return null;
            }

            PowerUsageConfigDataObject configuration = new PowerUsageConfigDataObject();
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(HVBizHourDef));
                using (StringReader reader = new StringReader(stream))
                {
                    configuration.bhDef = (HVBizHourDef)serializer.Deserialize(reader);
                }
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            return configuration;
        }

        /// <summary>
        /// Stores the business-hours definition of a PowerUsageConfigDataObject.
        /// </summary>
        public void SetConfiguration(ConfigureContext context, BaseDataObject configuration)
        {
            PowerUsageConfigDataObject powerConfiguration = (PowerUsageConfigDataObject)configuration;
            XmlSerializer serializer = new XmlSerializer(typeof(HVBizHourDef));
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, powerConfiguration.bhDef);
                new BusinessHoursSettings().HVBizHourDefStream = writer.ToString();
            }
        }
    }
}
