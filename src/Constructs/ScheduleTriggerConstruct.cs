using System;
using System.IO;
using System.Xml.Serialization;
using BelveNex.Utilities.v11;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A trigger that fires on a schedule: first at StartDateTime, then every Interval
    /// IntervalUnits. LastLaunchDate and NextLaunchDate record when it fired last and fires next.
    /// </summary>
    public class ScheduleTriggerConstruct : TriggerConstruct
    {
        #region Fields
        private DateTime m_StartDateTime = DateTime.MinValue;
        private int m_Interval = 1;
        private TimeMeasure m_IntervalUnit = TimeMeasure.Days;
        private DateTime m_LastLaunchDate = DateTime.MinValue;
        private DateTime m_NextLaunchDate = DateTime.MinValue;
        #endregion

        #region Constructors
        public ScheduleTriggerConstruct()
        {
            TriggerType = TriggerType.Schedule;
        }
        #endregion

        #region Properties
        public DateTime StartDateTime { get => m_StartDateTime; set => m_StartDateTime = value; }
        /// <summary>
        /// The time between two firings, in IntervalUnit; 0 fires once.
        /// </summary>
        public int Interval { get => m_Interval; set => m_Interval = value; }
        public TimeMeasure IntervalUnit { get => m_IntervalUnit; set => m_IntervalUnit = value; }
        public DateTime LastLaunchDate { get => m_LastLaunchDate; set => m_LastLaunchDate = value; }
        public DateTime NextLaunchDate { get => m_NextLaunchDate; set => m_NextLaunchDate = value; }
        #endregion

        #region Public Methods
        /// <summary>
        /// The trigger as XML (XmlSerializer).
        /// </summary>
        public string SerializeToXml()
        {
            using (StringWriter theWriter = new StringWriter())
            {
                new XmlSerializer(typeof(ScheduleTriggerConstruct)).Serialize(theWriter, this);
                return theWriter.ToString();
            }
        }
        #endregion
    }
}
