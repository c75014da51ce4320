/*
 * Carries the activities and resources returned by the ArchiCad and Revit importers.
 */
using System.Collections.Generic;

namespace Smart.Objetos
{
    public class ArchiCadRevitLoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
    }
}
