/*
 * Pairs a Resource with its HistRectangle list; a new instance always starts with a non-null list.
 */
using Smart.Objetos;
using Smart.UI;
using System.Collections.Generic;

namespace Smart.Paneles
{
    public class ResourceHist
    {
        public Resource Resource { get; set; }
        public List<HistRectangle> Rectangles;

        public ResourceHist(Resource Resource, List<HistRectangle> Rectangles = null)
        {
            this.Resource = Resource;
            // An omitted or null list becomes a fresh empty one, so callers can add to it straight
            // away.
            if (Rectangles == null)
            {
                Rectangles = new List<HistRectangle>();
            }
            this.Rectangles = Rectangles;
        }
    }
}
