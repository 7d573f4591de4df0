namespace BelveNex.Utilities.v11
{
    /// <summary>
    /// The unit of a timeout or interval.
    /// </summary>
    public enum TimeMeasure
    {
        Seconds = 0,
        Minutes,
        Hours,
        Days
    }
}
