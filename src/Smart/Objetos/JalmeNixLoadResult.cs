using System.Collections.Generic;

namespace Smart.Objetos
{
    /// <summary>
    /// Holds the activities from one JalmeNix import. Resources are always null.
    /// </summary>
    public class JalmeNixLoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
    }
}
