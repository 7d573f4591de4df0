namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The database the server keeps its data in. Access is also spelled MicrosoftAccess (an Access
    /// 2003 or earlier file) and SQLServer MicrosoftSQLServer.
    /// </summary>
    public enum DataStoreType
    {
        Access_2003_or_earlier = 0,
        Access_2007_or_later,
        SQLServer,
        MySQL,
        Oracle,

        Access = Access_2003_or_earlier,
        MicrosoftAccess = Access_2003_or_earlier,
        MicrosoftSQLServer = SQLServer
    }
}
