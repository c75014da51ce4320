/*
 * Carries the activity list and resource map an AMR import returns.
 */
using System.Collections.Generic;

namespace Smart.Objetos
{
    public class AMRLoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
    }

}
