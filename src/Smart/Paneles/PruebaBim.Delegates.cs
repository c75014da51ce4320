/*
 * Declares, inside the partial PruebaBim panel, a set of fixed activity status strings and the
 * delegate signatures for several notifications: date changes, 4D stop and pause, entity removal
 * and selection, model opacity, quantity assignment, model load completion and file drop.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Xbim.Common;
using Xbim.Presentation.XplorerPluginSystem;
using Smart.Objetos;

namespace Smart.Paneles
{
    /// <summary>
    /// Lógica de interacción para PruebaBim.xaml
    /// </summary>
    public partial class PruebaBim : UserControl, IXbimXplorerPluginMasterWindow
    {
        /// <summary>
        /// Private, so these names are usable only inside PruebaBim; as const fields, their string
        /// values are compiled directly into each place they are used.
        /// </summary>
        private static class ActivityStatus
        {
            public const string NotStarted = "NotStarted";
            public const string InExecution = "InExecution";
            public const string Finished = "Finished";
        }

        public delegate void IFCChangeDateHandler(DateTime date, bool showArrow);

        public delegate void IFCStop_4DHandler();

        public delegate void IFCPause_4DHandler();

        public delegate void RemoveEntityHandler(IPersistEntity Entity);

        /// <summary>
        /// The Add flag travels with the entity in the same call, so one signature covers both
        /// outcomes the flag distinguishes.
        /// </summary>
        public delegate void SelectedEntityHandler(IPersistEntity Entity, bool Add);

        public delegate void ModelOpacity_Handler();

        public delegate void QuantityAssignedHandler(
            List<CPropertyItem> PropertyItems,
            List<BimObject> Objects,
            bool Show_CB_Subactivities
        );

        /// <summary>
        /// The list and the string-keyed dictionary are passed together in one call.
        /// </summary>
        public delegate void ModelLoadCompleteHandler(
            List<BimObject> BimObjects,
            IFCModel iFCModel,
            Dictionary<string, BimObject> GlobalIdBimObject
        );

        public delegate void DrawingControl_Main_DropHandler(string file);
    }
}
