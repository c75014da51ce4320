using System.Collections.Generic;

namespace Smart.Objetos
{
    /// <summary>
    /// Holds the activities and resources, keyed by resource ID, from a CPC import.
    /// </summary>
    public class CPCLoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
    }

}
