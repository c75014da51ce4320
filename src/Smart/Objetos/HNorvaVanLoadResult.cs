using System.Collections.Generic;

namespace Smart.Objetos
{
    /// <summary>
    /// Holds the activities and the single COP resource from an NorvaVan import.
    /// </summary>
    public class HNorvaVanLoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
    }

}
