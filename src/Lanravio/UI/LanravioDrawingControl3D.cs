/*
 * Builds the highlight for the current selection as a single mesh. It uses a fixed colour while
 * the 4D or comparison views flagged in Variables are on. HighlighSelected checks and sets the
 * LockedDC3d flag, picks the material and passes the selection and model positions to GetGeometry,
 * whose mesh becomes the Highlighted content. GetGeometry can store its mesh on the single
 * selected final activity and return that mesh on later calls instead of rebuilding.
 */
using System;


using System.Linq;
using System.Threading.Tasks;
using Smart.Objetos;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.Presentation;
using System.Windows.Media.Media3D;
using System.Windows.Forms;

namespace Lanravio.UI
{
    public class LanravioDrawingControl3D : DrawingControl3D
    {
        //Permite impedir eventos seguidos ejem, mshell3D.selection.cleared igual a mshell3D.selection.addedtomshell3D
        public bool LockedDC3d;
        /// <summary>
        /// True while HighlighSelected picks the material and builds the mesh; the finally block
        /// resets it even if building throws.
        /// </summary>
        public bool IsRendering;

        /// <summary>
        /// The base selection change runs first and the lock is cleared after it, so the
        /// HighlighSelected call below always proceeds.
        /// </summary>
        public void UpdateVisuals(IPersistEntity selected)
        {
            base.SelectionDrivenSelectedEntityChange(selected);
            LockedDC3d = false;
            HighlighSelected(selected);
        }

        protected override async void HighlighSelected(IPersistEntity newVal)
        {
            // Once set, the lock is cleared only in UpdateVisuals, so calls made before then do
            // nothing.
            if (LockedDC3d)
                return;

            LockedDC3d = true; //no dejar eventos seguidos ejem, mshell3D.selection.cleared igual a mshell3D.selection.addedtomshell3D
            IsRendering = true;
            try
            {
                WpfMaterial highlightMaterial;
                // In the 4D play, control, baseline, actual and priced-bill views the highlight
                // has fixed components 0.5, 1, 0, 1; otherwise it copies the control's
                // SelectionColor.
                if (Variables.IFC_Play4D || Variables.IFC_ShowControl || Variables.IFC_ShowBaseLine || Variables.IFC_ShowActual || Variables.IFC_ExportPricedBillOfQuantities)
                    highlightMaterial = new WpfMaterial(new XbimColour("Selection", 0.5, 1, 0, 1));
                else
                    highlightMaterial = new WpfMaterial(new XbimColour("Selection", this.SelectionColor.ScR, this.SelectionColor.ScG, this.SelectionColor.ScB, this.SelectionColor.ScA));

                // An empty selection clears the highlight instead of building an empty mesh.
                if (Selection.Count() > 0)
                {
                    Highlighted.Content = await GetGeometry(Selection, ModelPositions, highlightMaterial);
                }
                else
                    Highlighted.Content = null;
            }
            finally
            {
                IsRendering = false;
            }
        }

        /// <summary>
        /// This method creates a single geometry from all selected entities.
        /// if FastRender is set then only larger objects are selected for fast response.
        /// If a single final activity is selected, its cached geometry is reused.
        /// </summary>
        public static async Task<WpfMeshGeometry3D> GetGeometry(EntitySelection selection, XbimModelPositioningCollection positions, Material mat)
        {
            // Only final activities count; the stored mesh is returned just when exactly one is
            // selected, it has a mesh, selected-activity highlighting is on and 4D play is off.
            var LastActivity = Variables.ChildSelectedActivities?.Where(x => x.IsFinal).ToList();
            var xlastActivity = LastActivity != null && LastActivity.Count > 0 ? LastActivity[LastActivity.Count - 1] : null;
            if (xlastActivity != null && xlastActivity.wpfmesh != null && LastActivity.Count == 1 && Variables.IFC_HighlightSelectedActivity && !Variables.IFC_Play4D)
                return xlastActivity.wpfmesh;

            var geometry = new WpfMeshGeometry3D(mat, mat);
            geometry.BeginUpdate();
            int mentity;
            int ElementsInGroup = 3;

            try
            {
                if (!Variables.IFC_Play4D)   //xk el cronometro corre en otro hilo
                    System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;

                foreach (var modelGroup in selection.GroupBy(i => i.Model))
                {
                    var model = modelGroup.Key;
                    // FastRender keeps a shape only if every bounding box side exceeds this value,
                    // e.g. a conversion factor of 1 gives 0.01.
                    double factor = model.ModelFactors.LengthToMetresConversionFactor / 100;
                    var transform = positions[model]?.Transform;
                    // Models without a positioning transform are skipped, so their entities add
                    // nothing.
                    if (transform == null) continue;
                    using (var store = model.GeometryStore)
                    {
                        using (var reader = store.BeginRead())
                        {
                            var entities = modelGroup.ToList();
                            for (var i = 0; i < entities.Count; i++)
                            {
                                var entity = entities[i];
                                mentity = 0;

                                var shapes = reader.ShapeInstancesOfEntity(entity).Where(x => x.RepresentationType != XbimGeometryRepresentationType.OpeningsAndAdditionsExcluded);
                                if (Variables.FastRender) //experimental only most significant elements are selected
                                    shapes = shapes.Where(x => x.BoundingBox.SizeX > factor && x.BoundingBox.SizeY > factor && x.BoundingBox.SizeZ > factor);
                                var shapelist = shapes.ToList();
                                for (var j = 0; j < shapelist.Count; j++)
                                {
                                    var shape = shapelist[j];
                                    mentity++;

                                    var shapeGeom = reader.ShapeGeometry(shape.ShapeGeometryLabel);
                                    if (shapeGeom.Format == (byte)XbimGeometryType.PolyhedronBinary)
                                    {
                                        var transformation = shape.Transformation * transform;
                                        geometry.Add(shapeGeom.ShapeData, shape.IfcTypeId, shape.IfcProductLabel, shape.InstanceLabel, transformation, (short)model.UserDefinedId);
                                        // mentity counts every shape tried for this entity, so
                                        // with FastRender and more than one selected entity, an
                                        // entity with five polyhedron shapes adds only its first
                                        // three.
                                        if (Variables.FastRender && mentity >= ElementsInGroup && selection.Count() > 1)
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (!Variables.IFC_Play4D)  //xk el cronometro corre en otro hilo
                //just in case something went wrong
                    System.Windows.Forms.Cursor.Current = Cursors.Default;
                // Called in finally so the mesh is finalised even if reading the store throws.
                geometry.EndUpdate();
            }

            // Stores the new mesh on the single final activity so the shortcut at the top returns
            // it next time; with several final activities nothing is stored.
            if (Variables.IFC_MatchingObjectsCompleted && LastActivity != null && !Variables.IFC_Play4D)
            {
                if (LastActivity.Count == 1)
                    xlastActivity.wpfmesh = geometry; //asignamos al start viendo que este sea el unico seleccionado;
            }

            // Nothing before this is awaited, so the method runs synchronously and returns an
            // already completed task.
            return await Task.FromResult(geometry);
        }
    }
}
