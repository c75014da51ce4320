using System.Collections.Generic;
using Xbim.Presentation.LayerStyling;

namespace Lanravio.UI
{
    /// <summary>
    /// Layer styler of the BIM panel's drawing controls: it holds which model elements the views
    /// show. Elements are keyed as "entityLabel-modelUserDefinedId" strings, except SelectedObjects,
    /// which maps an entity label to the UserDefinedId of its model.
    /// </summary>
    public class IFCStyler : ILayerStyler
    {
        /// <summary>
        /// When true, only the entities in SelectedObjects are shown; when false, every entity
        /// is shown except the excluded and hidden ones.
        /// </summary>
        public bool UseSelectedObjects { get; set; }

        public Dictionary<int, int> SelectedObjects { get; } = new Dictionary<int, int>();

        /// <summary>Elements left out of the views; null when nothing is excluded.</summary>
        public HashSet<string> ExcludedObjects { get; set; }

        /// <summary>Entity labels left out of the views.</summary>
        public HashSet<int> ExcludedLabels { get; } = new HashSet<int>();

        /// <summary>Elements the user hid in the BIM objects panel; they stay hidden in every mode.</summary>
        public HashSet<string> HiddenObjects { get; } = new HashSet<string>();
    }
}
