namespace BelveNex.Constructs.v11
{
    public static class InfoManagerConstants
    {
        /// <summary>
        /// On: hanging instances are closed at start, and workflow starts, blocks and queueing are
        /// logged as execution events.
        /// </summary>
        public const bool MASTER_SWITCH = true;
    }
}
