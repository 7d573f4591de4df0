using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using BelveNex.Constructs.v11;

namespace BelveNex.VariableEngine
{
    /// <summary>
    /// Holds one workflow instance's variables: the shared variables (single values, empty arrays
    /// and datasets) and, behind them, the server constants. Expressions reference a variable as
    /// %name% ("%%" is a literal percent sign). The shared variables serialize to Base64-encoded
    /// XML (XmlSerializer), the form VariableListDataConstruct.Base64Serialization carries.
    /// Constants are read-only until UnlockRuntimeObjects. Not thread-safe: the
    /// VariableEngineManager uses each engine from one thread.
    /// </summary>
    public class VariableEngine
    {
        #region Constants
        private static readonly Regex m_ReferenceRegex = new Regex(@"%%|%([A-Za-z0-9_.\[\]]+)%");
        private static readonly Regex m_NameRegex = new Regex(@"^[A-Za-z_][A-Za-z0-9_.\[\]]*$");
        private static readonly Regex m_ComparisonRegex = new Regex(@"^(.*?)(<>|!=|<=|>=|==|=|<|>)(.*)$", RegexOptions.Singleline);
        private static readonly XmlSerializer m_Serializer = new XmlSerializer(typeof(List<VariablePropertiesOfType>));
        #endregion

        #region Fields
        private bool m_IgnoreCase = true;
        private CultureInfo m_Culture = null;
        private SortedList<string, VariablePropertiesOfType> m_SharedVariables = null;
        private SortedList<string, VariablePropertiesOfType> m_Constants = null;
        private bool m_ConstantsLocked = true;
        #endregion

        #region Constructors
        /// <summary>
        /// IgnoreCase: names and text comparisons ignore case. LocaleID: the culture numbers are
        /// read and text is compared in (1033 is en-US).
        /// </summary>
        public VariableEngine(bool IgnoreCase, int LocaleID)
        {
            m_IgnoreCase = IgnoreCase;
            m_Culture = new CultureInfo(LocaleID);
        }
        #endregion

        #region Lifetime
        public void Initialize()
        {
            StringComparer theComparer = m_IgnoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            m_SharedVariables = new SortedList<string, VariablePropertiesOfType>(theComparer);
            m_Constants = new SortedList<string, VariablePropertiesOfType>(theComparer);
            m_ConstantsLocked = true;
        }

        public void Shutdown()
        {
            m_SharedVariables = null;
            m_Constants = null;
        }

        /// <summary>
        /// Removes every variable and constant, and locks the constants again.
        /// </summary>
        public void Clear()
        {
            m_SharedVariables.Clear();
            m_Constants.Clear();
            m_ConstantsLocked = true;
        }

        public void UnlockRuntimeObjects()
        {
            m_ConstantsLocked = false;
        }
        #endregion

        #region Creating
        /// <summary>
        /// Creates the variable, or redefines it when the name exists.
        /// </summary>
        public void CreateSharedVariable(string Name, string Value, BelveNexVariableExplicitTextType TextType)
        {
            CheckValue(Name, Value, TextType);
            VariablePropertiesOfTypeVariable theVariable = new VariablePropertiesOfTypeVariable();
            theVariable.Name = Name;
            theVariable.Value = Value;
            theVariable.TextType = TextType;
            m_SharedVariables[Name] = theVariable;
        }

        public void CreateSharedVariable(string Name, string Value, VariableCatalogEntryParameters Parameters)
        {
            CreateSharedVariable(Name, Value, BelveNexVariableExplicitTextType.Unspecified);
        }

        public void CreateConstantVariable(string Name, string Value, VariableCatalogEntryParameters Parameters)
        {
            VariablePropertiesOfTypeVariable theConstant = new VariablePropertiesOfTypeVariable();
            theConstant.Name = Name;
            theConstant.Value = Value;
            m_Constants[Name] = theConstant;
        }

        public void CreateEmptySharedArray(string Name)
        {
            CreateEmptyShared(Name, GlobalDataType.Array);
        }

        public void CreateEmptySharedDataset(string Name)
        {
            CreateEmptyShared(Name, GlobalDataType.Dataset);
        }
        #endregion

        #region Reading and Writing
        /// <summary>
        /// Sets a single-valued variable, or a constant while the constants are unlocked.
        /// </summary>
        public void SetVariableValue(string Name, string Value)
        {
            VariablePropertiesOfTypeVariable theVariable = FindVariable(Name, BelveNexVariableScopeType.Default) as VariablePropertiesOfTypeVariable;
            if (theVariable == null)
                throw new InvalidOperationException(string.Format("'{0}' is an array or dataset and takes no single value", Name));
            if (m_ConstantsLocked && !m_SharedVariables.ContainsKey(Name))
                throw new InvalidOperationException(string.Format("'{0}' is a constant", Name));
            CheckValue(Name, Value, theVariable.TextType);
            theVariable.Value = Value;
        }

        public string GetVariableValueString(string Name, BelveNexVariableScopeType Scope)
        {
            return FindVariable(Name, Scope).ValueAsString();
        }

        public string GetVariableValueAsString(string Name)
        {
            return GetVariableValueString(Name, BelveNexVariableScopeType.Default);
        }

        /// <summary>
        /// The shared variables by name, the one scope the server asks for.
        /// </summary>
        public SortedList<string, VariablePropertiesOfType> RecurseVariablePropertiesInScope(BelveNexVariableScopeType Scope)
        {
            return new SortedList<string, VariablePropertiesOfType>(m_SharedVariables, m_SharedVariables.Comparer);
        }
        #endregion

        #region Expressions
        /// <summary>
        /// Replaces each %name% with the variable's value and each "%%" with "%"; a '%' that starts
        /// no reference stays. An undefined name throws VariableEngineVarDoesNotExistException.
        /// </summary>
        public string EvaluateBelveNexExpression(string Expression)
        {
            return m_ReferenceRegex.Replace(Expression ?? string.Empty, theMatch =>
                theMatch.Value == "%%" ? "%" : GetVariableValueAsString(theMatch.Groups[1].Value));
        }

        /// <summary>
        /// Evaluates a condition whose references have lost their '%' signs: "operand" gives the
        /// operand's value; "left op right" (op one of = == &lt;&gt; != &lt; &gt; &lt;= &gt;=) gives
        /// "true" or "false", comparing as numbers when both sides read as numbers, else as text.
        /// An operand shaped like a name is a variable (undefined: VariableEngineVarDoesNotExistException);
        /// a quoted or any other operand is literal text. A missing operand sets ErrorText and
        /// ErrorNumber 1 and gives an empty string.
        /// </summary>
        public string EvaluateExpressionForEvaluateObject(string Expression, ref string ErrorText, ref int ErrorNumber)
        {
            ErrorText = string.Empty;
            ErrorNumber = 0;

            Match theComparison = m_ComparisonRegex.Match(Expression ?? string.Empty);
            string theLeft = theComparison.Success ? theComparison.Groups[1].Value.Trim() : (Expression ?? string.Empty).Trim();
            string theRight = theComparison.Success ? theComparison.Groups[3].Value.Trim() : null;
            if (theLeft.Length == 0 || theRight == string.Empty)
            {
                ErrorText = string.Format("Incomplete expression: {0}", Expression);
                ErrorNumber = 1;
                return string.Empty;
            }

            string theLeftValue = OperandValue(theLeft);
            if (!theComparison.Success)
                return theLeftValue;
            string theRightValue = OperandValue(theRight);

            int theOrder;
            double theLeftNumber, theRightNumber;
            if (TryReadNumber(theLeftValue, out theLeftNumber) && TryReadNumber(theRightValue, out theRightNumber))
                theOrder = theLeftNumber.CompareTo(theRightNumber);
            else
                theOrder = string.Compare(theLeftValue, theRightValue, m_IgnoreCase, m_Culture);

            bool bResult = false;
            switch (theComparison.Groups[2].Value)
            {
                case "=":
                case "==":
                    bResult = theOrder == 0;
                    break;
                case "<>":
                case "!=":
                    bResult = theOrder != 0;
                    break;
                case "<":
                    bResult = theOrder < 0;
                    break;
                case ">":
                    bResult = theOrder > 0;
                    break;
                case "<=":
                    bResult = theOrder <= 0;
                    break;
                case ">=":
                    bResult = theOrder >= 0;
                    break;
            }
            return bResult ? "true" : "false";
        }
        #endregion

        #region Serialization
        public string SaveSharedVariablesToXmlString()
        {
            using (StringWriter theWriter = new StringWriter())
            {
                m_Serializer.Serialize(theWriter, new List<VariablePropertiesOfType>(m_SharedVariables.Values));
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(theWriter.ToString()));
            }
        }

        /// <summary>
        /// Adds the shared variables of a SaveSharedVariablesToXmlString result, replacing those
        /// of the same name; the others stay.
        /// </summary>
        public void LoadSharedVariablesFromString(string Serialization)
        {
            string theXml = Encoding.UTF8.GetString(Convert.FromBase64String(Serialization));
            using (StringReader theReader = new StringReader(theXml))
            {
                foreach (VariablePropertiesOfType theVariable in (List<VariablePropertiesOfType>)m_Serializer.Deserialize(theReader))
                    m_SharedVariables[theVariable.Name] = theVariable;
            }
        }
        #endregion

        #region Private Methods
        private void CreateEmptyShared(string Name, GlobalDataType DataType)
        {
            VariablePropertiesOfType theVariable = new VariablePropertiesOfType();
            theVariable.Name = Name;
            theVariable.DataType = DataType;
            m_SharedVariables[Name] = theVariable;
        }

        private VariablePropertiesOfType FindVariable(string Name, BelveNexVariableScopeType Scope)
        {
            VariablePropertiesOfType theVariable = null;
            if (m_SharedVariables.TryGetValue(Name, out theVariable))
                return theVariable;
            if (Scope == BelveNexVariableScopeType.Default && m_Constants.TryGetValue(Name, out theVariable))
                return theVariable;
            throw new VariableEngineVarDoesNotExistException(Name);
        }

        private void CheckValue(string Name, string Value, BelveNexVariableExplicitTextType TextType)
        {
            double theNumber;
            if (TextType == BelveNexVariableExplicitTextType.Number && !TryReadNumber(Value, out theNumber))
                throw new FormatException(string.Format("'{0}' is a number variable and '{1}' is not a number", Name, Value));
        }

        private bool TryReadNumber(string Text, out double Number)
        {
            return double.TryParse(Text, NumberStyles.Float | NumberStyles.AllowThousands, m_Culture, out Number);
        }

        private string OperandValue(string Operand)
        {
            if (Operand.Length > 1 && Operand.StartsWith("\"") && Operand.EndsWith("\""))
                return Operand.Substring(1, Operand.Length - 2);
            if (m_NameRegex.IsMatch(Operand))
                return GetVariableValueAsString(Operand);
            return Operand;
        }
        #endregion
    }
}
