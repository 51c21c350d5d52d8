namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Business-hours definition: its kind and the first and last day of the week it covers
    /// (1 = Monday .. 7 = Sunday).
    /// </summary>
    public class HVBizHourDef
    {
        public HVBizHourType bizHourType;
        public int firstDay;
        public int lastDay;

        /// <summary>
        /// For XmlSerializer.
        /// </summary>
        public HVBizHourDef()
        {
        }

        public HVBizHourDef(HVBizHourType bizHourType, int firstDay, int lastDay)
        {
            this.bizHourType = bizHourType;
            this.firstDay = firstDay;
            this.lastDay = lastDay;
        }
    }
}
