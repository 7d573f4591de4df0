namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The value type of a workflow variable.
    /// </summary>
    public enum VariableType
    {
        Text = 0,
        Numeric,

        TextType = Text,
        NumberType = Numeric
    }

    /// <summary>
    /// The shape of a workflow variable: a single (string) value, a dataset or an array.
    /// </summary>
    public enum GlobalDataType
    {
        Variable = 0,
        Dataset,
        Array,

        StringType = Variable
    }
}
