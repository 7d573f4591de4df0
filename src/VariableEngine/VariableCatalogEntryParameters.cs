namespace BelveNex.VariableEngine
{
    /// <summary>
    /// Extra catalog settings for a variable or constant being created. The server passes none
    /// (null), so the entry takes the engine's defaults.
    /// </summary>
    public class VariableCatalogEntryParameters
    {
    }
}
