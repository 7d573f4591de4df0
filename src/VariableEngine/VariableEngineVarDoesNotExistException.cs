using System;

namespace BelveNex.VariableEngine
{
    /// <summary>
    /// Raised when a name that is read, set or referenced in an expression is not defined in the
    /// engine.
    /// </summary>
    public class VariableEngineVarDoesNotExistException : Exception
    {
        #region Constructors
        public VariableEngineVarDoesNotExistException(string VariableName)
            : base(string.Format("Variable '{0}' does not exist", VariableName))
        {
        }
        #endregion
    }
}
