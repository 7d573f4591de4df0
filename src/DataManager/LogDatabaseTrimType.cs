namespace BelveNex.BPAServer.DataManager.v11
{
    /// <summary>
    /// The age unit for trimming a log table; Never keeps every row.
    /// </summary>
    public enum LogDatabaseTrimType
    {
        Never = 0,
        Hours,
        Days,
        Months
    }
}
