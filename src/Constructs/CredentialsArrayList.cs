using System.Collections.Generic;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// The credential records handed to an agent with its properties.
    /// </summary>
    public class CredentialsArrayList : List<AutomationConstruct>
    {
    }
}
