using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelveNex.Constructs.v11;

namespace BelveNex.Triggers
{
    /// <summary>
    /// Holds a trigger's settings apart from any construct. Load takes the values of the trigger's
    /// public read-write properties; Save writes them into the properties of the same name of
    /// another trigger (those it has and whose type fits), so a trigger can be copied into a new
    /// construct of its kind. Values are held as they are: text such as %Folder% stays unevaluated.
    /// </summary>
    public class GenericBinder
    {
        #region Fields
        private readonly Dictionary<string, object> m_Settings = new Dictionary<string, object>();
        #endregion

        #region Public Methods
        public void Load(TriggerConstruct Trigger)
        {
            m_Settings.Clear();
            foreach (PropertyInfo theProperty in GetSettingProperties(Trigger.GetType()))
            {
                m_Settings[theProperty.Name] = theProperty.GetValue(Trigger, null);
            }
        }

        public void Save(TriggerConstruct Trigger)
        {
            foreach (PropertyInfo theProperty in GetSettingProperties(Trigger.GetType()))
            {
                object theValue;
                if (!m_Settings.TryGetValue(theProperty.Name, out theValue))
                    continue;

                if (theValue == null ? !theProperty.PropertyType.IsValueType : theProperty.PropertyType.IsInstanceOfType(theValue))
                    theProperty.SetValue(Trigger, theValue, null);
            }
        }
        #endregion

        #region Private Methods
        private static IEnumerable<PropertyInfo> GetSettingProperties(Type TriggerType)
        {
            return TriggerType.GetProperties().Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);
        }
        #endregion
    }
}
