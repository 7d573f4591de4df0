namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// When a workflow link is followed. Success is also spelled OnSuccess and ONTRUE, Failure
    /// ONFALSE, and Any (any finished result) ONEVENT.
    /// </summary>
    public enum LinkType
    {
        Success = 0,
        Failure,
        Any,
        Answer,
        OnResultData,

        OnSuccess = Success,
        ONTRUE = Success,
        ONFALSE = Failure,
        ONEVENT = Any
    }

    /// <summary>
    /// The kind of value an Answer link compares with.
    /// </summary>
    public enum ResultType
    {
        Boolean = 0,
        ARGUMENT
    }
}
