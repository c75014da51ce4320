/*
 * Holds a load's activities, string-keyed resources, currency and error flag.
 */
using System.Collections.Generic;

namespace Smart.Objetos
{
    public class BC3LoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
        public string Currency;
        /// <summary>
        /// Starts false; the other fields start null until assigned.
        /// </summary>
        public bool IsError = false;
    }
}
