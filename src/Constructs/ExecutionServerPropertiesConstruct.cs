using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using BelveNex.Utilities.v11;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The execution server's own settings, kept in ExecutionServer.config.xml: its data store, its
    /// ID and its ports. ExecutionServerPort is the WCF base port (TCP on it, HTTP on +2, REST on
    /// +4); InterServerPort is the communication bridge's port.
    /// </summary>
    public class ExecutionServerPropertiesConstruct : ServerPropertiesBaseConstruct
    {
        #region Fields
        private string m_ServerID = InfoManager.NewGUID();
        private int m_ExecutionServerPort = 9708;
        private int m_InterServerPort = 9716;
        #endregion

        #region Properties
        public string ServerID { get => m_ServerID; set => m_ServerID = value; }
        public int ExecutionServerPort { get => m_ExecutionServerPort; set => m_ExecutionServerPort = value; }
        public int InterServerPort { get => m_InterServerPort; set => m_InterServerPort = value; }
        #endregion

        #region Public Methods
        /// <summary>
        /// Reads the settings from the file (XmlSerializer). A missing file leaves the current
        /// settings as they are; a damaged one throws.
        /// </summary>
        public void LoadFromXml(string FileName)
        {
            if (!File.Exists(FileName))
                return;

            ExecutionServerPropertiesConstruct Loaded = null;
            using (FileStream theStream = File.OpenRead(FileName))
            {
                Loaded = (ExecutionServerPropertiesConstruct)new XmlSerializer(typeof(ExecutionServerPropertiesConstruct)).Deserialize(theStream);
            }

            foreach (PropertyInfo theProperty in typeof(ExecutionServerPropertiesConstruct).GetProperties())
            {
                if (theProperty.CanRead && theProperty.CanWrite)
                    theProperty.SetValue(this, theProperty.GetValue(Loaded, null), null);
            }
        }

        /// <summary>
        /// Writes the settings to the file (XmlSerializer), replacing it.
        /// </summary>
        public void SaveToXml(string FileName)
        {
            using (FileStream theStream = File.Create(FileName))
            {
                new XmlSerializer(typeof(ExecutionServerPropertiesConstruct)).Serialize(theStream, this);
            }
        }
        #endregion
    }
}
