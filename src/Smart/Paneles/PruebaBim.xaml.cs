/*
 * Drives the quantities DataGrid and the xBIM 3D viewers of an activity panel, and keeps their
 * entity selections in step. A pick in the 3D control reaches the static OnSelectedItemChanged
 * callback, and a pick in the grid reaches Dg_activity_quantities_SelectionChanged. Both fill
 * EntitySelection, call SelectedEntity or RemoveEntity and then Actualiza_Rojos_Naranjas, sharing
 * ModelLocked and the IsFrom_3D_Panel / IsFrom_DGQTTY_Panel flags so one handler does not act
 * inside the other. Grid rows are PropertyItemAssignment entries of SelectedActivity.Quantities:
 * keyboard shortcuts, a code-opened context menu and the row edit handlers change that list, and a
 * quantity named with "@[Id]" is linked to another activity's total. Geometry helpers read
 * List3DPoints for segment lengths and projected polygon areas, and hit-test the viewport to snap
 * a picked point to a mesh vertex.
 */
using HelixToolkit.Wpf;
using ClosedXML.Excel;
using Lanravio.Dialogos;
using Smart.Objetos;
using Lanravio.Properties;
using Lanravio.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.Ifc2x3.Kernel;
using Xbim.Ifc4.Interfaces;
using Xbim.Presentation;
using Xbim.Presentation.ModelGeomInfo;
using Xbim.Presentation.XplorerPluginSystem;



namespace Smart.Paneles
{
    /// <summary>
    /// Interaction logic for PruebaBim.xaml
    /// </summary>

    public partial class PruebaBim : UserControl, IXbimXplorerPluginMasterWindow
    {

        #region Objetos 3D

        /// <summary>
        /// Zooms the main viewer, and both secondary viewers unless IFC_ShowSingle is set, onto the
        /// one entity in EntitySelection. It temporarily changes the static display flags in
        /// Smart.Objetos.Variables.
        /// </summary>
        public void ZoomSelectedItemAsync()
        {
            // An empty selection or a lone null entry also fails here. The message uses Text_1
            // only when more than one entity is selected, and Text_2 otherwise.
            if (EntitySelection.Any(x => x == null) || EntitySelection.Count != 1 )
            {
                MessageBox.Show(EntitySelection.Count > 1 ? Lanravio.Properties.Resources.IFC_Error_Zoom_Text_1 : Lanravio.Properties.Resources.IFC_Error_Zoom_Text_2, Lanravio.Properties.Resources.IFC_Error_Zoom_Cap, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            var Item = EntitySelection.First();
            // The main viewer's selection is narrowed to this one entity, which is what
            // ZoomSelected frames.
            DrawingControl_Main.Selection = new EntitySelection(false) { Item };

            // PasoAtras is the 1-based position of the first display flag that is true, or 0 when
            // none is (IndexOf returns -1). Example: with only IFC_ShowBaseLine and IFC_ShowActual
            // true, IndexOf finds index 4 and PasoAtras is 5.
            int PasoAtras = Array.IndexOf(new bool[]
            {
                Smart.Objetos.Variables.IFC_HighlightSelectedActivity,
                Smart.Objetos.Variables.IFC_HiddeNoRealtedObjects,
                Smart.Objetos.Variables.IFC_ShowUnassignedObjects,
                Smart.Objetos.Variables.IFC_ShowPhasedObjects,
                Smart.Objetos.Variables.IFC_ShowBaseLine,
                Smart.Objetos.Variables.IFC_ShowControl,
                Smart.Objetos.Variables.IFC_ShowActual
            }, true) + 1;

            // The seven flags are forced so that only IFC_HiddeNoRealtedObjects is on, so
            // UpdateVisuals draws the item with unrelated objects hidden before the zoom.
            Smart.Objetos.Variables.IFC_HighlightSelectedActivity = false;
            Smart.Objetos.Variables.IFC_HiddeNoRealtedObjects = true;
            Smart.Objetos.Variables.IFC_ShowUnassignedObjects = false;
            Smart.Objetos.Variables.IFC_ShowPhasedObjects = false;
            Smart.Objetos.Variables.IFC_ShowBaseLine = false;
            Smart.Objetos.Variables.IFC_ShowControl = false;
            Smart.Objetos.Variables.IFC_ShowActual = false;
              

            DrawingControl_Main.UpdateVisuals(Item);
            DrawingControl_Main.ZoomSelected();

            if (!Smart.Objetos.Variables.IFC_ShowSingle)
            {
                DrawingControl_SecondaryUp.ZoomSelected();
                DrawingControl_SecondaryDown.ZoomSelected();
            }
               
  

            // The temporary hide flag is cleared before the switch. It ends up true again only
            // when it was the first true flag (case 2).
            Smart.Objetos.Variables.IFC_HiddeNoRealtedObjects = false;


            // Only the flag at position PasoAtras is set again. In the example above, case 5 turns
            // IFC_ShowBaseLine back on, and a PasoAtras of 0 matches no case.
            switch (PasoAtras)
            {
                case 1:
                    Smart.Objetos.Variables.IFC_HighlightSelectedActivity = true;
                    break;
                case 2:
                     Smart.Objetos.Variables.IFC_HiddeNoRealtedObjects = true;
                    break;
                case 3:
                     Smart.Objetos.Variables.IFC_ShowUnassignedObjects = true;
                    break;
                case 4:
                     Smart.Objetos.Variables.IFC_ShowPhasedObjects = true;
                    break;
                case 5:
                     Smart.Objetos.Variables.IFC_ShowBaseLine = true;
                    break;
                case 6:
                     Smart.Objetos.Variables.IFC_ShowControl = true;
                    break;

                case 7:
                     Smart.Objetos.Variables.IFC_ShowActual = true;
                    break;

            }

        }
        /// <summary>
        /// Click handler that forwards to ZoomSelectedItemAsync.
        /// </summary>
        private void ZoomSelectedItem(object sender, RoutedEventArgs e)
        {
            ZoomSelectedItemAsync();
        }
        /// <summary>
        /// Resets the main viewer's camera to its home view.
        /// </summary>
        private void ZoomExtend(object sender, MouseButtonEventArgs e)
        {
            DrawingControl_Main.ViewHome();
        }

        /// <summary>
        /// Opens the measurements window for the current activity. While
        /// Smart.Objetos.Variables.IsRotating is set, clicks are refused with a system sound.
        /// </summary>
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Smart.Objetos.Variables.IsRotating)
            {
                SystemSounds.Asterisk.Play();
                return;
            }

            // Me is created as a Measurements window on the first click and then reused. Later
            // clicks only pass the current SelectedActivity and show it again.
            if (Me == null)
            {
                Me = new Measurements();
            }

            Me.SelectedActivity = SelectedActivity;
            Me.Show();
        }


        #endregion







        #region TecnicasPosicionamiento 3D

        /// <summary>
        /// Returns polygon areas for the points in List3DPoints. A, B and C are the absolute
        /// shoelace areas of the polygon projected onto the XY, ZY and ZX planes, and D is the
        /// signed area in the polygon's own plane. Both Count() and position must be at least 3,
        /// otherwise all four values are 0.
        /// </summary>
        private (double A, double B, double C, double D) GetArea(int position)
        {
            if (Count() < 3 || position < 3)
            {
                return (0, 0, 0, 0);
            }

            // The plane comes from the first three points: n is the negated normal, and crossing
            // it with the first edge gives an up vector. The look-at matrix placed at the first
            // point then maps points of that plane onto Z = 0, so X and Y of the moved points
            // carry the in-plane shape.
            var n = Normal() * -1;
            var f = FirstVector();
            var nxv = XbimVector3D.CrossProduct(n, f);

            var origin = new XbimVector3D(List3DPoints[0].Point.X, List3DPoints[0].Point.Y, List3DPoints[0].Point.Z);

            var tMatrixX = MatrixLookAt(origin, origin + n, nxv);

            // Only the first position points, capped at Count(), are transformed here.
            var pointsMoved = new XbimPoint3D[Count()];

            var positionSafe = Math.Min(pointsMoved.Length, position);
            for (var i = 0; i < positionSafe; i++)
            {
                var orgPnt = new XbimPoint3D(List3DPoints[i].Point.X, List3DPoints[i].Point.Y,
                    List3DPoints[i].Point.Z);
                var movedPoint = tMatrixX.Transform(orgPnt);
                pointsMoved[i] = movedPoint;
            }

            // Each loop step adds one edge's cross term, and the lines after the loop add the
            // closing edge from the last point back to the first. Example for the unit square
            // (0,0,0),(1,0,0),(1,1,0),(0,1,0): the XY terms are 0, 1, 1 and 0, so zPos becomes 2 /
            // 2 = 1, while the Z-based sums stay 0.
            double area = 0, xPos = 0, yPos = 0, zPos = 0, areaX = 0;
            var count = Count();
            for (var i = 0; i < count - 1; i++)
            {
                yPos += List3DPoints[i].Point.Z * List3DPoints[i + 1].Point.Y -
                        List3DPoints[i + 1].Point.Z * List3DPoints[i].Point.Y;
                xPos += List3DPoints[i].Point.Z * List3DPoints[i + 1].Point.X -
                        List3DPoints[i + 1].Point.Z * List3DPoints[i].Point.X;
                zPos += List3DPoints[i].Point.X * List3DPoints[i + 1].Point.Y -
                        List3DPoints[i + 1].Point.X * List3DPoints[i].Point.Y;
                areaX += pointsMoved[i].X * pointsMoved[i + 1].Y - pointsMoved[i + 1].X * pointsMoved[i].Y;
            }

            yPos += List3DPoints[count - 1].Point.Z * List3DPoints[0].Point.Y -
                    List3DPoints[0].Point.Z * List3DPoints[count - 1].Point.Y;
            xPos += List3DPoints[count - 1].Point.Z * List3DPoints[0].Point.X -
                    List3DPoints[0].Point.Z * List3DPoints[count - 1].Point.X;
            zPos += List3DPoints[count - 1].Point.X * List3DPoints[0].Point.Y -
                    List3DPoints[0].Point.X * List3DPoints[count - 1].Point.Y;
            areaX += pointsMoved[count - 1].X * pointsMoved[0].Y -
                     pointsMoved[0].X * pointsMoved[count - 1].Y;

            // Halving turns the summed cross products into areas. D keeps its sign, which follows
            // the winding of the points in the transformed frame.
            yPos /= 2;
            xPos /= 2;
            zPos /= 2;
            areaX /= 2;

            return (Math.Abs(zPos), Math.Abs(yPos), Math.Abs(xPos), areaX);
        }

        /// <summary>
        /// Length of the segment between points index - 2 and index - 1. For index 3 it is the
        /// distance from point 1 to point 2, and an index below 2 gives 0.
        /// </summary>
        private double GetPartialLenght(int index)
        {
            if (List3DPoints == null || index < 2)
            {
                return 0;
            }
            return List3DPoints[index - 2].Point.DistanceTo(List3DPoints[index - 1].Point);
        }

        /// <summary>
        /// Sum of the segment lengths over the first index points, so index 3 gives |p0p1| +
        /// |p1p2|. Index 0 or 1 leaves the loop empty and returns 0, and index must not exceed
        /// Count().
        /// </summary>
        private double GetLenghtAcumulated(int index)
        {
            if (List3DPoints == null)
            {
                return 0;
            }
            double length = 0;
            for (int i = 1; i < index; i++)
            {
                length += List3DPoints[i - 1].Point.DistanceTo(List3DPoints[i].Point);
            }
            return length;
        }

        /// <summary>
        /// Unit normal of the plane through the first three points, oriented by the right-hand rule
        /// from edge p0→p1 to edge p1→p2. It needs at least three points, and the first three must
        /// not be collinear.
        /// </summary>
        private XbimVector3D Normal()
        {
            var vec1 = List3DPoints[1].Point - List3DPoints[0].Point;
            var vec2 = List3DPoints[2].Point - List3DPoints[1].Point;

            var n = Vector3D.CrossProduct(vec1, vec2);
            n.Normalize();
            return new XbimVector3D(n.X, n.Y, n.Z); // normal
        }

        /// <summary>
        /// The first edge p0→p1 as an xBIM vector, not normalized.
        /// </summary>
        private XbimVector3D FirstVector()
        {
            var vec1 = List3DPoints[1].Point - List3DPoints[0].Point;

            return new XbimVector3D(vec1.X, vec1.Y, vec1.Z);
        }

        /// <summary>
        /// Point count, or 0 when List3DPoints is null.
        /// </summary>
        private int Count()
        {
            return List3DPoints == null ? 0 : List3DPoints.Count;
        }

        /// <summary>
        /// Hit-tests the main viewport at a screen position. Returns the first reported mesh hit
        /// whose model carries a Tag, or null when nothing qualifies.
        /// </summary>
        private RayMeshGeometry3DHitTestResult FindHit(Point position)
        {
            // MeshVisual3D elements and everything under them are skipped. The check is an exact
            // type match, so subclasses are not skipped.
            HitTestFilterBehavior hitFilterCallback(DependencyObject oFilter)
            {
                if (oFilter.GetType() == typeof(MeshVisual3D))
                    return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
                return HitTestFilterBehavior.Continue;
            }

            RayMeshGeometry3DHitTestResult result = null;
            var hpr = new PointHitTestParameters(position);
            VisualTreeHelper.HitTest(DrawingControl_Main.Viewport, hitFilterCallback,
                hit =>
                {
                    if (!(hit is RayMeshGeometry3DHitTestResult r3Dhr) || r3Dhr.MeshHit == null)
                        return HitTestResultBehavior.Continue;
                    // Models without a Tag are passed over, so the result is always a tagged
                    // model.
                    if (r3Dhr.ModelHit.GetValue(FrameworkElement.TagProperty) == null)
                        return HitTestResultBehavior.Continue;
                    result = r3Dhr;
                    return HitTestResultBehavior.Stop;
                }, hpr);

            return result;
        }

        /// <summary>
        /// Snaps a mesh hit to the nearest of the three vertices of the hit triangle. Returns that
        /// vertex together with the model's reference offset.
        /// </summary>
        private PointGeomInfo GetClosestPoint(RayMeshGeometry3DHitTestResult hit)
        {
            var vertexIndices = new[] { hit.VertexIndex1, hit.VertexIndex2, hit.VertexIndex3 };
            var pHit = new PointGeomInfo { Point = hit.PointHit };
            var dist = double.PositiveInfinity;
            var idx = -1;
            for (var i = 0; i < 3; i++)
            {
                var hitVertIndex = vertexIndices[i];
                var testDist = hit.PointHit.DistanceTo(hit.MeshHit.Positions[hitVertIndex]);
                // Strict less-than keeps the earlier vertex when two are equally close.
                if (!(testDist < dist))
                    continue;

                dist = testDist;
                idx = hitVertIndex;
            }

            

            
            // The reference point is the negated translation of this model's positioning
            // transform, taken from a positioning collection built over the referencing model.
            var pos = new XbimModelPositioningCollection();
            pos.AddModel(xBimModel.ReferencingModel);

            return new PointGeomInfo
            {
                Entity = pHit.Entity,
                ModelReferencePoint = -1*pos[xBimModel.Model].Transform.Translation,
                Point = hit.MeshHit.Positions[idx]
            };
        }

        /// <summary>
        /// Builds a look-at view matrix in xBIM's row-vector layout. The camera axes form the first
        /// three columns, and the last row holds the negated dot products that move cameraPosition
        /// to the origin.
        /// </summary>
        private XbimMatrix3D MatrixLookAt(XbimVector3D cameraPosition, XbimVector3D cameraTarget,
            XbimVector3D cameraUpVector)
        {
            // zaxis points from the target back to the camera, so the view looks down negative Z.
            // xaxis is up × z, and yaxis is recomputed so all three axes are exactly
            // perpendicular.
            var zaxis = cameraPosition - cameraTarget;
            zaxis = zaxis.Normalized();

            var xaxis = XbimVector3D.CrossProduct(cameraUpVector, zaxis);
            xaxis = xaxis.Normalized();

            var yaxis = XbimVector3D.CrossProduct(zaxis, xaxis);

            // Create a 4x4 view matrix from the right, up, forward and eye position vectors
            var viewMatrix = new XbimMatrix3D(
                xaxis.X, yaxis.X, zaxis.X, 0,
                xaxis.Y, yaxis.Y, zaxis.Y, 0,
                xaxis.Z, yaxis.Z, zaxis.Z, 0,
                -XbimVector3D.DotProduct(xaxis, cameraPosition), -XbimVector3D.DotProduct(yaxis, cameraPosition), -XbimVector3D.DotProduct(zaxis, cameraPosition), 1);

            return viewMatrix;
        }
        #endregion

        #region QttyDatagrid

        #region AccionesEnTeclado
        /// <summary>
        /// Keyboard shortcuts for the quantities grid, active only when the selected row is a
        /// PropertyItemAssignment. A handled shortcut sets e.Handled so the DataGrid does not also
        /// act on the key.
        /// </summary>
        private void Dg_activity_quantities_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (dg_activity_quantities.SelectedItem == null)
                return;



            if ((dg_activity_quantities.SelectedItem as PropertyItemAssignment) == null)
                return;


                //CTRL + A (SELECT ALL)
                if (e.Key == Key.A || e.Key == Key.S)
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        SelectAll(null, null);
                        e.Handled = true;
                        return;
                    }


                //CTRL + U (UNSELECT ALL)
                if (e.Key == Key.U)
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        UnSelectAll(null, null);
                        e.Handled = true;
                        return;
                    }


                //CTRL + F (SEL TAG LIST AS FINISHED)
                if (e.Key == Key.F)
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {

                        Mi_Tpc_Finished_Click(null, null);

                        e.Handled = true;
                        return;
                    }

                //CTRL + N (SEL TAG LIST AS NOT STARTED
                if (e.Key == Key.N)
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        Mi_Tpc_Non_Started_Click(null, null);
                        e.Handled = true;
                        return;
                    }


                //CTRL + DELETE
                if (e.Key == Key.Delete)
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl+Delete asks for confirmation, naming the label and name of the first
                    // selected row and adding an "and others" line when more rows are selected. No
                    // is the default button.
                    var Text = Lanravio.Properties.Resources.Qtty_Delete_Text;

                    Text = Text + "\n\t" + ((PropertyItemAssignment)dg_activity_quantities.SelectedItems[0]).PropertyItem.EntityLabel.ToString() + " - " + ((PropertyItemAssignment)dg_activity_quantities.SelectedItems[0]).Name;
                    Text += dg_activity_quantities.SelectedItems.Count > 1 ? "\n\t" + Lanravio.Properties.Resources.Dialog_And_Others : "";

                    Text = Text + "\n\n" + Lanravio.Properties.Resources.Do_you_want_to_proceed;

                    MessageBoxResult m = MessageBox.Show(Text, Lanravio.Properties.Resources.Delete_Confirmation, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                    if (m == MessageBoxResult.Cancel || m == MessageBoxResult.No)
                    {
                        e.Handled = true;
                        return;
                    }

                    // Each selected row is matched by PropertyItem reference to the activity's own
                    // entry, so the objects passed to RemoveQttyItems are those stored in
                    // SelectedActivity.Quantities.
                    List<PropertyItemAssignment> list = new List<PropertyItemAssignment>();
                    for (int i = 0; i < dg_activity_quantities.SelectedItems.Count; i++)
                    {
                        if (dg_activity_quantities.SelectedItems[i] is PropertyItemAssignment)
                        {
                            PropertyItemAssignment qtty = new PropertyItemAssignment();
                            qtty = SelectedActivity.Quantities.
                            FirstOrDefault(x => x.PropertyItem == ((PropertyItemAssignment)dg_activity_quantities.SelectedItems[i]).PropertyItem);
                            list.Add(qtty);
                        }
                    }

                    RemoveQttyItems(list);
                    SelectedActivity.QuantityChanged(true);

                    // Lista_dg_Items is rebuilt from the entities still assigned to the activity
                    // before Update_Context_Selection(null) runs.
                    Lista_dg_Items.Clear();

                    foreach (PropertyItemAssignment item in SelectedActivity.Quantities)
                    {
                        Lista_dg_Items.Add(item.PropertyItem.Entity);
                    }
                    Update_Context_Selection(null);

                    return;
                }

            // CTRL + SHIFT + UP or CTRL + SHIFT + DOWN
            if (e.Key == Key.Up)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        // Ctrl+Shift+Up is swallowed without action. This check must stay before
                        // the plain Ctrl+Up check, which would otherwise call MoveUpDown for it.
                        e.Handled = true;
                        return;
                    }

            if( e.Key == Key.Down)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        // Ctrl+Shift+Down is swallowed in the same way, ahead of the plain
                        // Ctrl+Down check.
                        e.Handled = true;
                        return;
                    }

                //CTRL + UP
                if (e.Key == Key.Up)
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        MoveUpDown("Up");
                        e.Handled = true;
                        return;

                    }

                //CTRL + Down
                if (e.Key == Key.Down)
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        MoveUpDown("Down");
                        e.Handled = true;
                        return;

                    }

                //CTRL + Q
                if (e.Key == Key.Q)
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        // Ctrl+Alt+Q is not handled here and falls through to the remaining
                        // checks.
                        if (!Keyboard.IsKeyDown(Key.LeftAlt) && !Keyboard.IsKeyDown(Key.RightAlt))
                        {
                            ModifyAssignedProperty(null, null);
                            e.Handled = true;
                            return;

                        }

                    }



                //CTRL +SHIFT + O
                if (e.Key == Key.O)
                    if ((Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.LeftCtrl)) || (Keyboard.IsKeyDown(Key.RightShift) && Keyboard.IsKeyDown(Key.RightCtrl)))
                    {
                        // Ctrl+Shift+O needs Shift and Ctrl on the same side. It must be tested
                        // before plain Ctrl+O, which also matches when Shift is held; for example,
                        // left Shift with right Ctrl ends up ordering by Index.
                        OrderBy("Label");
                        e.Handled = true;
                        return;
                    }

                //CTRL + O
                if (e.Key == Key.O)
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        OrderBy("Index");
                        e.Handled = true;
                        return;
                    }




                //CTRL + I
                if (e.Key == Key.I)
                    if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                    {
                        InsertQttyItem(null, null);
                        e.Handled = true;
                        return;
                    }


                // A plain Delete is swallowed so the grid's built-in row deletion does not run.
                // Rows are removed only through Ctrl+Delete.
                if (e.Key == Key.Delete)
                {
                    e.Handled = true;
                    return;
                }

        }
        #endregion

        /// <summary>
        /// Replaces the grid's default right-click handling: the event is marked handled, the
        /// context menu is opened from code, and both Move To lists are rebuilt on every click.
        /// </summary>
        private void Dg_activity_quantities_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            e.Handled = true;



            mn_activity_quantities.IsOpen = true;
            cb_ToActivity.Items.Clear();
            cb_ToSUBActivity.Items.Clear();

            //Lista en menu contextual de Move_To (ACTIVIDAD)
            foreach (var item in project.AllActivites.Where(x => ((ActivityNode)x).Parent != null))
            {
                // Activity list: every activity with a parent, with final activities indented by
                // four spaces. Non-final ones are bold and disabled, and SelectedActivity is
                // disabled so it cannot be picked as a target.
                var cbi = new ComboBoxItem
                {
                    DataContext = item,
                    Content = (item.IsFinal ? "    " : "") + item.Id + " - " + item.Name,
                    ToolTip = item.Name
                };
                cb_ToActivity.Items.Add(cbi);

                if (!item.IsFinal)
                {
                    cbi.FontWeight = System.Windows.FontWeights.Bold;
                    cbi.IsEnabled = false;
                }

                if (item == SelectedActivity)
                    cbi.IsEnabled = false;
            }

            //Lista en menu contextual de Move_To (SUB-ACTIVIDAD)
            foreach (var item in SelectedActivity.SubActivities)
            {
                // Sub-activity list: the sub-activities of SelectedActivity, all left enabled.
                var cbi = new ComboBoxItem
                {
                    DataContext = item,
                    Content = item.Id + " - " + item.Name,
                    ToolTip = item.Name
                };
                cb_ToSUBActivity.Items.Add(cbi);
            }

        }

        /// <summary>
        /// Marks the right-button release as handled, to match the press handler that already
        /// opened the menu.
        /// </summary>
        private void Dg_activity_quantities_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Pushes the grid's selected rows into EntitySelection and the 3D view. It ignores events
        /// bubbling from inner controls (OriginalSource is not the grid), an empty selection, and
        /// any call while ModelLocked is set by a 3D pick in progress.
        /// </summary>
        private void Dg_activity_quantities_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {


            var dg = sender as DataGrid;

            if (e.OriginalSource != dg || dg.SelectedItem == null || ModelLocked)
                return;

            // A change not started by a 3D pick is recorded as coming from the grid. That flag
            // later decides whether Actualiza_Rojos_Naranjas runs.
            if (!IsFrom_3D_Panel)
            {               
                IsFrom_DGQTTY_Panel = true;
                IsFrom_3D_Panel = false;
            }

            List<PropertyItemAssignment> list = new List<PropertyItemAssignment>();
            for (int i = 0; i < dg_activity_quantities.SelectedItems.Count; i++)
            {
                if (dg_activity_quantities.SelectedItems[i] is PropertyItemAssignment && (PropertyItemAssignment)dg_activity_quantities.SelectedItems[i] != null)
                {
                    list.Add((PropertyItemAssignment)dg_activity_quantities.SelectedItems[i]);
                }
            }

            // True while Ctrl or Shift is held. It is passed to SelectedEntity for every selected
            // entity.
            bool SingleSelection = Keyboard.IsKeyDown(Key.LeftCtrl)   || Keyboard.IsKeyDown(Key.RightCtrl) || Keyboard.IsKeyDown(Key.LeftShift) ||Keyboard.IsKeyDown(Key.RightShift);

            // The list is rebuilt from scratch, so it mirrors the grid rows in their selection
            // order.
            EntitySelection = new List<IPersistEntity>();

            for (int i = 0; i < list.Count; i++)
            {

                IPersistEntity item = list[i].PropertyItem.Entity;
                EntitySelection.Add(item);
                SelectedEntity(item, SingleSelection);                
            }

            if (IsFrom_DGQTTY_Panel)
            {
                Actualiza_Rojos_Naranjas(this);
            }

            // All three flags are reset at the end, so the next event from either panel starts
            // clean.
            ModelLocked = false;
            IsFrom_DGQTTY_Panel = false;
            IsFrom_3D_Panel = false;


        }

        /// <summary>
        /// Limits which cells can be edited. The column at display index 6 is blocked for rows
        /// without a DisplayActivity, and rows with a GlobalId may edit only combo-box columns and
        /// display indexes 4 and 5; for example, such a row opening a text column at index 2 is
        /// cancelled.
        /// </summary>
        private void Dg_activity_quantities_RowBeginningEdit(object sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
        {

            if (dg_activity_quantities.SelectedValue == null)
                return;

            PropertyItemAssignment quantity = (PropertyItemAssignment)dg_activity_quantities.SelectedItem;

            if (quantity.DisplayActivity == null && e.Column.DisplayIndex == 6)
            {
                e.Cancel = true;
                return;
            }

            if (quantity.GlobalId != null && e.Column is DataGridComboBoxColumn == false && e.Column.DisplayIndex != 4 && e.Column.DisplayIndex != 5)
            {
                e.Cancel = true;
            }


        }

        /// <summary>
        /// Raises the shared editing flag, which RowEditEnding clears again.
        /// </summary>
        private void Dg_activity_quantities_CellBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            Smart.Objetos.Variables.IsEditing_DG_act_qtties = true;
        }

        /// <summary>
        /// Writes the edited row back into SelectedActivity.Quantities, replacing the entry with
        /// the same PropertyItem or appending it. It then resolves "@[Id]" links and refreshes
        /// through UpdateGrid, UpdateTpcs and ActualizarTextosCantidades.
        /// </summary>
        private void Dg_activity_quantities_RowEditEnding(object sender, System.Windows.Controls.DataGridRowEditEndingEventArgs e)
        {
            Smart.Objetos.Variables.IsEditing_DG_act_qtties = false;

            // The CommitEdit call below runs with IsUpdatingRow set, so any RowEditEnding raised
            // during it returns at once.
            if (IsUpdatingRow)
                return;


            if (dg_activity_quantities.SelectedItem == null)
                return;

            CPropertyItem sel = ((PropertyItemAssignment)dg_activity_quantities.SelectedItem).PropertyItem;
            PropertyItemAssignment search = new PropertyItemAssignment();

            search = SelectedActivity.Quantities.
                FirstOrDefault(x => x.PropertyItem == sel);

            int index = SelectedActivity.Quantities.IndexOf(search);

            if (index == -1)
            {
                SelectedActivity.Quantities.Add((PropertyItemAssignment)dg_activity_quantities.SelectedItem);
            }
            else
            {
                SelectedActivity.Quantities[index] = (PropertyItemAssignment)dg_activity_quantities.SelectedItem;
            }

            IsUpdatingRow = true;
            dg_activity_quantities.CommitEdit();
            IsUpdatingRow = false;

            bool IdValido = true;

            // After an append, the new entry is the last one; otherwise it is the entry at index.
            var qtty = SelectedActivity.Quantities[index == -1 ? SelectedActivity.Quantities.Count - 1 : index];
            // A name containing "@[" and "]" links this quantity to another activity. from skips
            // the '@' and '[', and to is the id length: for "Wall @[A10]", '@' is at 5 so from is
            // 7, ']' is at 10 so to is 3, and Xid is "A10".
            if (SelectedActivity.Quantities.Count > 0 && qtty.Name != null && qtty.Name.Contains("@[") && qtty.Name.Contains("]"))
            {
                string name = qtty.Name;
                int from = name.IndexOf('@') + 2;
                int to = name.IndexOf("]") - from;
                // An empty id such as "@[]" (to is 0), or a ']' before the id, marks the link
                // invalid and skips the first UpdateGrid.
                if (to < 1)
                {
                    IdValido = false;
                }
                else
                {
                    string Xid = name.Substring(from, to);

                    Activity activityLinked = project.AllActivites.FirstOrDefault(x => x.Id == Xid);

                    // A linked quantity gets at least one repeat, the linked activity's
                    // TotalQuantity as Length (0 if no activity has that Id), and zero Width and
                    // Wide.
                    if (qtty.ItemRepeats == 0)
                        qtty.ItemRepeats = 1;

                    qtty.Length = activityLinked != null ? (double)activityLinked.TotalQuantity.Value : 0;

                    qtty.Width = 0;
                    qtty.Wide = 0;

                    // The link is stored in both directions, each only once: the linked activity
                    // goes into QuantityLink, and the current activity into the linked one's
                    // Dependientes.
                    if (activityLinked != null && !SelectedActivity.QuantityLink.Contains(activityLinked))
                    {
                        if (!SelectedActivity.QuantityLink.Contains(activityLinked))
                            SelectedActivity.QuantityLink.Add(activityLinked);

                        if (!activityLinked.Dependientes.Contains(SelectedActivity))
                            activityLinked.Dependientes.Add(SelectedActivity);
                    }
                }
            }

            if (IdValido)
                UpdateGrid();

            SelectedActivity.QuantityChanged(true);
            UpdateGrid();
            UpdateTpcs();
            ActualizarTextosCantidades();
        }


        /// <summary>
        /// Static change callback for the 3D selection property. It toggles the picked entity in
        /// the sender's EntitySelection and mirrors the change through SelectedEntity or
        /// RemoveEntity. Nothing happens during 4D playback, before object matching has completed,
        /// or while Updating3D or ModelLocked is set.
        /// </summary>
        public static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (Smart.Objetos.Variables.IFC_Play4D == true || Smart.Objetos.Variables.IFC_MatchingObjectsCompleted == false)
                return;


            if (!Updating3D && !ModelLocked)
            {

                if ((d is PruebaBim Sender))
                {
                    // ModelLocked stays set for the whole update, so
                    // Dg_activity_quantities_SelectionChanged returns early if it fires meanwhile.
                    ModelLocked = true;

                    // Without Ctrl, each pick starts a new selection, so the entity is always
                    // added. With Ctrl held, picking an already selected entity removes it again.
                    if (!(Keyboard.IsKeyDown(Key.LeftCtrl)   || Keyboard.IsKeyDown(Key.RightCtrl) ))
                        Sender.EntitySelection = new List<IPersistEntity>();

                    // Marks the pick as coming from the 3D panel unless the grid has already
                    // claimed it.
                    if (!IsFrom_DGQTTY_Panel)
                    {
                        
                        IsFrom_DGQTTY_Panel = false;
                        IsFrom_3D_Panel = true;
                    }

                    if (e.NewValue is IPersistEntity entity)
                    {
                        PropertyItemAssignment qtty = new PropertyItemAssignment();
                        qtty.PropertyItem.Entity = entity;

                        if (!Sender.EntitySelection.Contains(entity))
                        {
                            Sender.EntitySelection.Add(entity);
                            SelectedEntity(entity, Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) );
                        }
                        else
                        {
                            Sender.EntitySelection.Remove(entity);
                            RemoveEntity(entity);
                        }
                    }


                    if (IsFrom_DGQTTY_Panel || IsFrom_3D_Panel)
                    {
                        Actualiza_Rojos_Naranjas(Sender);
                    }

                    // Releases the lock and clears both origin flags for the next event.
                    ModelLocked = false;
                    IsFrom_DGQTTY_Panel = false;
                    IsFrom_3D_Panel = false;

                }
            }
        }







        #endregion





    }
}
