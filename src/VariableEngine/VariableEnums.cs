namespace BelveNex.VariableEngine
{
    /// <summary>
    /// How a variable's text is taken: a Number variable only holds values that read as numbers in
    /// the engine's locale; Expression and Unspecified hold any text.
    /// </summary>
    public enum BelveNexVariableExplicitTextType
    {
        Unspecified = 0,
        Number,
        Expression
    }

    /// <summary>
    /// Where a name is looked up: Shared holds the workflow's own variables; Default also reaches
    /// the constants behind them.
    /// </summary>
    public enum BelveNexVariableScopeType
    {
        Default = 0,
        Shared
    }
}
