using System.Xml.Serialization;
using BelveNex.Constructs.v11;

namespace BelveNex.VariableEngine
{
    /// <summary>
    /// One entry of the engine: its name and shape. Arrays and datasets are held as this type;
    /// single values as VariablePropertiesOfTypeVariable. Public and settable so the shared
    /// variables serialize with XmlSerializer.
    /// </summary>
    [XmlInclude(typeof(VariablePropertiesOfTypeVariable))]
    public class VariablePropertiesOfType
    {
        #region Fields
        private string m_Name = string.Empty;
        private GlobalDataType m_DataType = GlobalDataType.Variable;
        #endregion

        #region Properties
        public string Name { get => m_Name; set => m_Name = value; }
        public GlobalDataType DataType { get => m_DataType; set => m_DataType = value; }
        #endregion

        #region Public Methods
        /// <summary>
        /// An empty array or dataset has no text of its own.
        /// </summary>
        public virtual string ValueAsString()
        {
            return string.Empty;
        }
        #endregion
    }

    /// <summary>
    /// A single-valued variable (or constant) and how its text is taken.
    /// </summary>
    public class VariablePropertiesOfTypeVariable : VariablePropertiesOfType
    {
        #region Fields
        private string m_Value = string.Empty;
        private BelveNexVariableExplicitTextType m_TextType = BelveNexVariableExplicitTextType.Unspecified;
        #endregion

        #region Properties
        public string Value { get => m_Value; set => m_Value = value ?? string.Empty; }
        public BelveNexVariableExplicitTextType TextType { get => m_TextType; set => m_TextType = value; }
        #endregion

        #region Public Methods
        public override string ValueAsString()
        {
            return m_Value;
        }
        #endregion
    }
}
