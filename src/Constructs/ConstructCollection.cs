using System.Collections.Generic;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    /// A list of constructs as the data manager hands them out.
    /// </summary>
    public class ConstructCollection : List<AutomationConstruct>
    {
    }
}
