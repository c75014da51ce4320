/*
 * Ribbon event handlers for the main window. Most of them flip or set a display flag in the static
 * Variables class, relabel or restyle the ribbon control that shows it, and then ask the panel for
 * that view to redraw: WBS, histograms, graph, LOB or the BIM 3D viewports. The panels read those
 * same Variables flags, so each flag is written before the panel call. The baseline and control
 * commands follow one path: check the processing state, ask for a name, reject forbidden
 * characters and duplicates, add the item to Proyect, then refresh the earned-value curves and the
 * control lines. UpdateEVM loads BaseLine from BaseLineRep before anything is computed from it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Windows.Controls.Ribbon;
using Smart.Objetos;
using Smart.Dialogos;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Smart.Paneles;
using System.Media;

namespace Smart
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        // BASIC FUNCTIONS
        //*****************************************************************************************************************************
        //*****************************************************************************************************************************

        //-------------------------WBS
        private void CambioVisualizacionNodosWBS(object sender, RoutedEventArgs e)
        {
            // Returns while either ribbon control is still null, so a call made before both exist
            // does nothing.
            if (rb_only_nodes == null || cb_wbs_as_grid == null) return;
            // The button's CommandParameter picks the action. A null sender or a missing parameter
            // gives null, and a sender that is not a ButtonBase makes the cast throw.
            string option = (string)((ButtonBase)sender)?.CommandParameter;
            if (option == null)
            {
                // With no option, the three labels are only brought into line with the current
                // flags. Nothing is toggled and no redraw is requested.
                cb_wbs_as_grid.Label = Variables.WBS_ShowAsProjecGrid ? Lanravio.Properties.Resources.As_Grid : Lanravio.Properties.Resources.Complete_Project;
                rb_only_nodes.Label = Variables.WBS_ShowOnlyNodes ? Lanravio.Properties.Resources.Only_Nodes : Lanravio.Properties.Resources.Nodes___Activities;
                rb_orientacion_wbs.Label = Variables.WBS_OrientationHorizontal ? Lanravio.Properties.Resources.Horizontal : Lanravio.Properties.Resources.Vertical;
            }

            // "GRID" and "NODES" each invert one flag, relabel its control and redraw the WBS with
            // Update(false). Any other string changes nothing.
            if (option == "GRID")
            {
                Variables.WBS_ShowAsProjecGrid = !Variables.WBS_ShowAsProjecGrid;
                cb_wbs_as_grid.Label = Variables.WBS_ShowAsProjecGrid ? Lanravio.Properties.Resources.As_Grid : Lanravio.Properties.Resources.Complete_Project;
                pn_WBS2.Update(false);
            }
            if (option == "NODES")
            {
                Variables.WBS_ShowOnlyNodes = !Variables.WBS_ShowOnlyNodes;
                rb_only_nodes.Label = Variables.WBS_ShowOnlyNodes ? Lanravio.Properties.Resources.Only_Nodes : Lanravio.Properties.Resources.Nodes___Activities;
                pn_WBS2.Update(false);
            }
        }
        private void CambioOrientacion(object sender, RoutedEventArgs e)
        {
            if (rb_orientacion_wbs == null || pn_WBS2 == null) return;
            // The flag is inverted on every call rather than read from the control, so it stays in
            // step with the label only if every click comes through here. This redraw passes true
            // where the grid and node toggles pass false.
            Variables.WBS_OrientationHorizontal = !Variables.WBS_OrientationHorizontal;
            rb_orientacion_wbs.Label = Variables.WBS_OrientationHorizontal ? Lanravio.Properties.Resources.Horizontal : Lanravio.Properties.Resources.Vertical;
            pn_WBS2.Update(true);
        }

        //-------------------------Histograms
        private void Showdaily_Checked(object sender, RoutedEventArgs e)
        {
            // Inverts the flag instead of reading a checked state, so each invocation flips daily
            // display once, then the histogram panel redraws.
            Variables.Histogram_ShowDaily = !Variables.Histogram_ShowDaily;
            pn_Histograms.UpdatePanel();
        }
        private void SelectedHistogram(object sender, RoutedEventArgs e)
        {
            // Every control this handler touches must exist, otherwise it returns without changing
            // the mode.
            if (cb_EVM_HISTOGRAM_Mode == null || dg_resources == null || sp_schedule == null) return;
            // Checked means resource-histogram mode, which shows the resource grid and hides the
            // schedule panel. Unchecked means EVM S-curves: earned value is computed with false
            // first, then the two views swap visibility.
            if (cb_EVM_HISTOGRAM_Mode.IsChecked == true)
            {
                tb_Histogram.Text = Lanravio.Properties.Resources.Resources_Histogram;
                Variables.Histogram_ShowHistogram = true;
                dg_resources.Visibility = Visibility.Visible;
                sp_schedule.Visibility = Visibility.Collapsed;
            }       
            else
            {
                tb_Histogram.Text = Lanravio.Properties.Resources.EVM_S_Curves;
                Variables.Histogram_ShowHistogram = false;
                pn_Histograms.ComputeEarnValue(false); 
                dg_resources.Visibility = Visibility.Collapsed;
                sp_schedule.Visibility = Visibility.Visible;
                // Calls raised by a RadioButton skip UpdateEVM, so only other senders reload the
                // baseline and recompute the curves.
                if (! (sender is RadioButton)) UpdateEVM(true);
            }


            // A redraw is requested only once both the Gantt panel and the project exist.
            if (pn_gantt != null &&   Proyect != null) 
            {
                // Only a checked plain RadioButton that is not a RibbonRadioButton sets the
                // aggregation form. Its CommandParameter must spell an AgregationForms member, or
                // Enum.Parse throws.
                if ( sender is RadioButton rb && !(sender is RibbonRadioButton) )
                {
                    if (rb.IsChecked == true)
                        pn_Histograms.AgregationForm = (HistogramsPanel.AgregationForms)Enum.Parse(typeof(HistogramsPanel.AgregationForms), rb.CommandParameter.ToString());
                 }
                pn_Histograms.UpdatePanel();
            }
        }

        //-------------------------Graph
        private void ShowGraphCriticalPath(object sender, RoutedEventArgs e)
        {
            if (cb_graph_critical_path == null) return;
            // IsChecked is a nullable bool, so comparing it to true treats an indeterminate state
            // as false.
            Variables.Graph_ShowCriticalActivities = cb_graph_critical_path.IsChecked == true;           
            pn_graph.UpdateAllActivities();   
        }
        private void CambioGraphAsPorject(object sender, RoutedEventArgs e)
        {
            // The grid checkbox is the source of truth. Both checkboxes are then written from the
            // flag, so "as project grid" and "complete project" always show opposite states.
            Variables.Graph_ShowAsProjectGrid = cb_graph_as_porject_grid.IsChecked == true;

            cb_graph_as_porject_grid.IsChecked = Variables.Graph_ShowAsProjectGrid;
            cb_graph_as_complete_project.IsChecked = !Variables.Graph_ShowAsProjectGrid;

            pn_graph.LockUpdate = false;
            pn_graph?.UpdatePanel();
        }
        private void Graph_Mode_Click(object sender, RoutedEventArgs e)
        {
            // The parameter is parsed as a GraphModes member name. A null parameter keeps the
            // current mode, so such a call only repaints the buttons and reapplies the layout. An
            // unknown name makes Enum.Parse throw.
            string p = ((ButtonBase)sender)?.CommandParameter?.ToString();
            Variables.GraphMode = p != null? (Variables.GraphModes)Enum.Parse(typeof(Variables.GraphModes), p): Variables.GraphMode;
            // Exactly one of the three mode buttons is highlighted. It gets a light-green
            // background, black text and border and a 1.5 border; the other two get white, gray
            // and 1.
            bt_LinearMode.Background = Variables.GraphMode == Variables.GraphModes.Linear ? Brushes.LightGreen : Brushes.White;
            bt_ExpandedMode.Background = Variables.GraphMode == Variables.GraphModes.Expanded ? Brushes.LightGreen : Brushes.White;
            bt_TaktMode.Background = Variables.GraphMode == Variables.GraphModes.Takt ? Brushes.LightGreen : Brushes.White;

            bt_LinearMode.Foreground = Variables.GraphMode == Variables.GraphModes.Linear ? Brushes.Black : Brushes.Gray;
            bt_ExpandedMode.Foreground = Variables.GraphMode == Variables.GraphModes.Expanded ? Brushes.Black : Brushes.Gray;
            bt_TaktMode.Foreground = Variables.GraphMode == Variables.GraphModes.Takt ? Brushes.Black : Brushes.Gray;

            bt_LinearMode.BorderBrush = Variables.GraphMode == Variables.GraphModes.Linear ? Brushes.Black : Brushes.Gray;
            bt_ExpandedMode.BorderBrush = Variables.GraphMode == Variables.GraphModes.Expanded ? Brushes.Black : Brushes.Gray;
            bt_TaktMode.BorderBrush = Variables.GraphMode == Variables.GraphModes.Takt ? Brushes.Black : Brushes.Gray;

            Thickness thin = new Thickness() { Left = 1, Top = 1, Right = 1, Bottom = 1 };
            Thickness thick = new Thickness() { Left = 1.5, Top = 1.5, Right = 1.5, Bottom = 1.5 };

            bt_LinearMode.BorderThickness = Variables.GraphMode == Variables.GraphModes.Linear ? thick : thin;
            bt_ExpandedMode.BorderThickness= Variables.GraphMode == Variables.GraphModes.Expanded ? thick : thin;
            bt_TaktMode.BorderThickness = Variables.GraphMode == Variables.GraphModes.Takt ? thick : thin;

            // Takt mode uses a compact layout: margins 5 left and 30 top, boxes 60 wide and 70
            // high, selection frame 12. Linear and Expanded use margins 50/50, boxes 150 by 75 and
            // frame 24. Arch radius and frame thickness are the same in both.
            if (Variables.GraphMode == Variables.GraphModes.Takt)            
            {
                Variables.GraphMarginLeft = 5;
                Variables.GraphMarginTop = 30; 
                Variables.GraphWidth = 60;
                Variables.GraphHeight = 70;
                Variables.GraphArchRadius = 10;
                Variables.SelectedFrameSize = 12;
                Variables.SelectedFrameThikness = 1.5;
            }
            else
            {
                Variables.GraphMarginLeft = 50;
                Variables.GraphMarginTop = 50;
                Variables.GraphWidth = 150;
                Variables.GraphHeight = 75;
                Variables.GraphArchRadius = 10;
                Variables.SelectedFrameSize = 24;
                Variables.SelectedFrameThikness = 1.5;
            }
            // The panel is told about the mode change only after every layout value above has been
            // written.
            pn_graph.Graph_Mode_Click();
        }

        //-------------------------lob
        private void ShowLOBBackground(object sender, RoutedEventArgs e)
        {
             // Handled entirely by the LOB panel.
             pn_lob.ShowBackgroundImage();
        }
        private void ShowLOBLeyends(object sender, RoutedEventArgs e)
        {
            // Flips the legend flag, then redraws the LOB panel with false.
            Variables.ShowLeyends = !Variables.ShowLeyends;
            pn_lob.UpdatePanel(false);
        }
        //*****************************************************************************************************************************
        //*****************************************************************************************************************************


        //Routines for Building Information Modeling (BIM)

        //IFC BIM Controls
        //*****************************************************************************************************************************
        //*****************************************************************************************************************************

        private void IFC_Rotate(object sender, RoutedEventArgs e)
        {
            // Ignored while no IFC model is loaded or while IFC or general processing is running.
            if (Proyect.IFCModel == null || Variables.IsProcessing_IFC || Variables.Processing) return;
            Variables.IsRotating =  !Variables.IsRotating;

            // Both images are built on every click. The "playing" image is shown when rotation has
            // just been switched on, the "paused" image otherwise.
            BitmapImage bitmap = new BitmapImage(), bitmap2 = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri("/img/RotationPlaying_2.png", UriKind.RelativeOrAbsolute);
            bitmap.EndInit();
            bitmap2.BeginInit();
            bitmap2.UriSource = new Uri("/img/RotationPaused_2.png", UriKind.RelativeOrAbsolute);
            bitmap2.EndInit();

            rb_rotate.LargeImageSource = Variables.IsRotating ? bitmap : bitmap2;

            // RotateAsync is called without awaiting, so the handler returns at once.
            pl_bim.RotateAsync();
        }
        private void IFCManagerOptions_Changed(object sender, RoutedEventArgs e)
        {
            // All seven options are cleared first and only the one named by mode is set again. The
            // radio buttons and the three toggles therefore act as one exclusive group, and an
            // unrecognised mode leaves every option off.
            rb_highlight_selected_activity.IsChecked = false;
            rb_hidde_no_realated_objects.IsChecked = false;
            rb_show_unassigned_objects.IsChecked = false;
            rb_show_phase.IsChecked = false;

            tg_show_BaseLine.IsChecked = false;
            tg_show_Control.IsChecked = false;
            tg_show_Actual.IsChecked = false;

            string mode;
            // Cb_PhaseChanged passes the string "Phase" as sender. A string's ToString returns
            // itself, so that case bypasses the ButtonBase cast.
            if(sender != null && sender.ToString() == "Phase")
            {
                mode = sender.ToString();
            }
            else
            {
                mode = ((ButtonBase)sender)?.CommandParameter.ToString();
            }
            

            switch (mode)
            {
                case "Highlight": rb_highlight_selected_activity.IsChecked = true; break;
                case "NoRelated": rb_hidde_no_realated_objects.IsChecked = true; break;
                case "Unnasigned": rb_show_unassigned_objects.IsChecked = true; break;
                case "Phase": rb_show_phase.IsChecked = true; break;

                case "BaseLine": 
                    tg_show_BaseLine.IsChecked = true; 
                    break;
                case "Control": 
                    tg_show_Control.IsChecked = true; 
                    break;
                case "Actual":  
                    tg_show_Actual.IsChecked = true;
                    break;
            }

            // The Variables flags are copied from the controls after the switch, so they match
            // what is shown.
            Variables.IFC_HighlightSelectedActivity = rb_highlight_selected_activity.IsChecked == true;
            Variables.IFC_HiddeNoRealtedObjects = rb_hidde_no_realated_objects.IsChecked == true;
            Variables.IFC_ShowUnassignedObjects = rb_show_unassigned_objects.IsChecked == true;
            Variables.IFC_ShowPhasedObjects = rb_show_phase.IsChecked == true;

            Variables.IFC_ShowBaseLine = tg_show_BaseLine.IsChecked == true;
            Variables.IFC_ShowControl = tg_show_Control.IsChecked == true;
            Variables.IFC_ShowActual = tg_show_Actual.IsChecked == true;

            // Selection is cleared and wpfmesh is reset on every activity before the selection
            // context is recomputed and the drawing controls are reinitialised.
            pl_bim.UnSelectAll();

            foreach (Activity a in Proyect.AllActivites) a.wpfmesh = null;

            pl_bim.Update_Context_Selection();

            pl_bim.Inicializa_DrawingControls();

            // The quantity select-by view is only refreshed when it exists and is visible. Its
            // Preview button is hidden (layout space kept) unless highlight mode is on.
            if (pl_BIMObjects.dg_QttySelectBy != null)
            {
                if (pl_BIMObjects.dg_QttySelectBy.Visibility == Visibility.Visible)
                {
                    PruebaBim.Actualiza_Rojos_Naranjas(pl_bim);
                    pl_BIMObjects.dg_QttySelectBy.Preview("Preview");
                }
                pl_BIMObjects.dg_QttySelectBy.bt_Preview.Visibility = Variables.IFC_HighlightSelectedActivity?Visibility.Visible:Visibility.Hidden;
            }
        }


        private void Cb_PhaseChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex -1 means no phase is selected, so nothing changes.
            if (cb_phase.SelectedIndex == -1) return;

            rb_show_phase.IsChecked = true;
            Variables.IFC_PhaseSelected = cb_phase.SelectedItem.ToString();
            // Reuses the option handler with the "Phase" string as sender, which clears the other
            // options and applies phase display.
            IFCManagerOptions_Changed("Phase", null);
        }

        private void ContextMenuZoom(object sender, RoutedEventArgs e)
        {
            // "IN" zooms by +1; any other parameter zooms by -1.
            if ((string)((MenuItem)sender).CommandParameter == "IN") ZoomEvent(1);
            else ZoomEvent(-1);

        }
        private void View_Orthographic(object sender, RoutedEventArgs e)
        {
            // The main viewport's state decides the toggle, and all three viewports are set to its
            // opposite. The label names the projection now in use.
            if (pl_bim.DrawingControl_Main.Viewport.Orthographic)
            {
                pl_bim.DrawingControl_Main.Viewport.Orthographic = false;
                pl_bim.DrawingControl_SecondaryUp.Viewport.Orthographic = false;
                pl_bim.DrawingControl_SecondaryDown.Viewport.Orthographic = false;
                cb_ViewOrthographic.Label = Lanravio.Properties.Resources.Perspective;
            }
            else
            {
                pl_bim.DrawingControl_Main.Viewport.Orthographic = true;
                pl_bim.DrawingControl_SecondaryUp.Viewport.Orthographic = true;
                pl_bim.DrawingControl_SecondaryDown.Viewport.Orthographic = true;
                cb_ViewOrthographic.Label = Lanravio.Properties.Resources.Orthographic;
            }
        }
        private void View_3DGrid(object sender, RoutedEventArgs e)
        {
            // Same pattern as the projection toggle: grid lines follow the inverse of the main
            // viewport's state in all three viewports.
            if (pl_bim.DrawingControl_Main.ShowGridLines)
            {
                pl_bim.DrawingControl_Main.ShowGridLines = false;
                pl_bim.DrawingControl_SecondaryUp.ShowGridLines = false;
                pl_bim.DrawingControl_SecondaryDown.ShowGridLines = false;
                cb_View_3DGrid.Label = Lanravio.Properties.Resources.Grid_Hidden;
            }
            else
            {
                pl_bim.DrawingControl_Main.ShowGridLines = true;
                pl_bim.DrawingControl_SecondaryUp.ShowGridLines = true;
                pl_bim.DrawingControl_SecondaryDown.ShowGridLines = true;
                cb_View_3DGrid.Label = Lanravio.Properties.Resources.Grid_Visible;
            }
        }

        private void ZoomSelected(object sender, RoutedEventArgs e)
        {
            pl_bim.ZoomSelectedItemAsync();
        }
        private void IFC_Enhanced_lighting(object sender, RoutedEventArgs e)
        {
            // Every existing light is removed from the three viewports, leaving only the ambient
            // light added below.
            pl_bim.DrawingControl_Main.Viewport.Lights.Children.Clear();
            pl_bim.DrawingControl_SecondaryUp.Viewport.Lights.Children.Clear();
            pl_bim.DrawingControl_SecondaryDown.Viewport.Lights.Children.Clear();

            // Brightness cycles 10, 20, …, 100 and then back to 10. For example, 90 becomes 100
            // and shows "10/10", and the next click gives 10, shown as "1/10".
            if (amblight >= 100)
                amblight = 10;
            else
                amblight += 10;

            // Equal red, green and blue components give a gray light whose intensity is amblight
            // out of 255.
            AmbientLight ambientlight = new AmbientLight(System.Windows.Media.Color.FromRgb((byte)amblight, (byte)amblight, (byte)amblight));
            pl_bim.DrawingControl_Main.Viewport.Lights.Children.Add(ambientlight);
            pl_bim.DrawingControl_SecondaryUp.Viewport.Lights.Children.Add(ambientlight);
            pl_bim.DrawingControl_SecondaryDown.Viewport.Lights.Children.Add(ambientlight);

            // Integer division turns the 10–100 level into a 1–10 step count.
            tb_enhancedLight.Text = (amblight / 10).ToString() + "/10 ";
        }
        private void IFC_Show_Background(object sender, RoutedEventArgs e)
        {
            // The main viewport decides the toggle. Any nonzero opacity switches all three
            // backgrounds to 0; exactly 0 switches them to 1.
            if (pl_bim.DrawingControl_Main.Viewport.Background.Opacity != 0)
            {
                pl_bim.DrawingControl_Main.Viewport.Background.Opacity = 0;
                pl_bim.DrawingControl_SecondaryUp.Viewport.Background.Opacity = 0;
                pl_bim.DrawingControl_SecondaryDown.Viewport.Background.Opacity = 0;
            }
            else
            {
                pl_bim.DrawingControl_Main.Viewport.Background.Opacity = 1;
                pl_bim.DrawingControl_SecondaryUp.Viewport.Background.Opacity = 1;
                pl_bim.DrawingControl_SecondaryDown.Viewport.Background.Opacity = 1;
            }
        }
        private void IFC_CuttingPlane(object sender, RoutedEventArgs e)
        {
           // Handled entirely by the BIM panel.
           pl_bim.ShowCuttingPlane();
        }

        //******************************************************************************************************************

        private void Show3DPlusMode(object sender, RoutedEventArgs e)
        {
            // Single mode is read from its radio button, then the BIM panel switches display mode
            // and recomputes the selection context.
            if (rb_show_plus_mode == null || rb_show_single_mode == null) return;
            Variables.IFC_ShowSingle = (bool)rb_show_single_mode.IsChecked;
            pl_bim.ShowPlusMode(Variables.IFC_ShowSingle);
            pl_bim.Update_Context_Selection();
        }


        //SHOW BASELINE Y DATE EN GANTT
        //*****************************************************************************************************************************
        //*****************************************************************************************************************************

        private void AddBaseLine(object sender, RoutedEventArgs e)
        {
            // Baselines cannot be added while processing, without a project, or during 4D
            // playback. A warning sound plays and the message names the 4D simulation when that is
            // the cause.
            if (Variables.Processing || Proyect == null || Variables.IFC_Play4D)
            {
                SystemSounds.Asterisk.Play();
                string cap = Lanravio.Properties.Resources.Lanravio_is_processing;
                if (Variables.IFC_Play4D) cap += " a 4D Simulation.";
                MessageBox.Show(cap, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }


            string bl_name = Dialogos.InputWindow.Show(Lanravio.Properties.Resources.Baseline_name, Lanravio.Properties.Resources.Add_Baseline, Lanravio.Properties.Resources.Baseline, Lanravio.Properties.Resources.Save);
            // A null name ends the command without a message.
            if (bl_name == null) return;
            // Names containing any of \ / * [ ] : ? are refused, with those characters listed to
            // the user.
            if(bl_name.Contains(@"\") || bl_name.Contains(@"/") || bl_name.Contains(@"*") || bl_name.Contains(@"[") || bl_name.Contains(@"]") || bl_name.Contains(@":") || bl_name.Contains(@"?"))
            {
                MessageBox.Show(Lanravio.Properties.Resources.Cannot_create_the_baseline + " \"" + bl_name + "\". \n" + Lanravio.Properties.Resources.Contains_at_least_one_of_these_forbidden__characters + "\n\\ / * [ ] : ?", Lanravio.Properties.Resources.Dialog_Forbidden_Characters_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (bl_name != null)
            {
                // The duplicate test is an exact, case-sensitive match on Name, so "Baseline" and
                // "baseline" can both exist.
                bool hay_bl = false;
                for (int i = 0; i < Proyect.BaseLines.Count && hay_bl == false; i++) if (Proyect.BaseLines[i].Name == bl_name) hay_bl = true;
                if (hay_bl)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Cannot_create_the_baseline + " \"" + bl_name + "\". \n" + Lanravio.Properties.Resources.There_is_another_baseline_with_the_same_name, Lanravio.Properties.Resources.Duplicated_Baseline, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                BaseLine bl = new BaseLine(Proyect, bl_name);
                Proyect.AddBaseLine(bl);

                // After the baseline is added, the display is refreshed. If no baseline is loaded
                // yet, the selection handler runs with a null sender so it reads cb_base_line.
                ShowBaseLine_Checked(null, null);


                if (BaseLine == null)
                    BaseLine_SelectionChanged(null, null);
            }
        }
        /// <summary>
        /// The histogram panel is updated first. The window adopts the baseline and refreshes the
        /// display only when it differs from the one already held, and the Gantt control line is
        /// always reset.
        /// </summary>
        private void BaseUpdated(BaseLine baseLine, Objetos.Control control)
        {
            pn_Histograms.UpdateBaseAsync(baseLine, control);
            if (BaseLine != baseLine)
            {
                BaseLine = baseLine;
                ShowBaseLine_Checked(null, null);

            }
            pn_gantt?.SetLastControlLine();
        }
        private void ControlUpdated()
        {
            // Does nothing during 4D playback. The BIM view is refreshed only when control or
            // baseline colouring is on.
            if (Variables.IFC_Play4D) return;
            pn_gantt?.SetLastControlLine();
            if (Variables.IFC_ShowControl || Variables.IFC_ShowBaseLine)
            {
                pl_bim.Update_Context_Selection();
            }
        }
        private void BaseLine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // While processing, a change coming from the combo box is ignored, but internal calls
            // with a null sender still go through.
            if (Variables.Processing && sender != null) return;

            // A null sender falls back to cb_base_line. An empty selection clears the project's
            // current baseline and stops.
            BaseLineRep = (BaseLineRep)((ComboBox)sender ?? cb_base_line).SelectedValue;
            if (BaseLineRep == null)
            {
                Proyect.CurrentBaseLine = null;
                return;
            }

            // Work happens only when the selection names a different baseline from the loaded one,
            // compared by Name. UpdateEVM runs before CurrentBaseLine is assigned, so the project
            // receives the freshly loaded baseline.
            if (BaseLine == null || BaseLine.Name != BaseLineRep.Name)
            {
                UpdateEVM(true);
                cb_base_line.SelectedItem = BaseLineRep;
                Proyect.CurrentBaseLine = BaseLine;
                if (Variables.IFC_ShowControl || Variables.IFC_ShowBaseLine)
                {
                    pl_bim.Update_Context_Selection();
                }
            }
        }

        public void UpdateEVM(bool update = true)
        {
            // Without a selected BaseLineRep there is nothing to load, so the curves are left as
            // they are.
            if (BaseLineRep == null) return;

            // The order matters. The baseline is loaded from its representation first; then actual
            // cost, the baseline curve and earned value are computed; then the control panel and
            // display receive the loaded baseline.
            BaseLine = BaseLine.LoadBaseLine(BaseLineRep, Proyect);
            pn_Histograms.ComputeActualCost();
            pn_Histograms.ComputeBaseLine(BaseLine, false);
            pn_Histograms.ComputeEarnValue(update);
            pn_control.SetBaseLine(BaseLine, BaseLineRep);
            ShowBaseLine_Checked(null, null);

        }

        private void AddControl(object sender, RoutedEventArgs e)
        {
			// Controls cannot be added during 4D playback.
			if (Variables.IFC_Play4D)
			{
				MessageBox.Show(Lanravio.Properties.Resources.Lanravio_is_processing, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}
			// At least one baseline must exist before a control can be created.
			if (Proyect.BaseLines.Count == 0)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Error_No_Baseline_created_Text_1 + "\n" + Lanravio.Properties.Resources.Dialog_Error_No_Baseline_created_Text_2, Lanravio.Properties.Resources.Dialog_Error_No_Baseline_created_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The proposed date is one month after the latest control date. With no controls, it
            // is the last day of the project's start month, pushed one month later when the
            // project starts exactly then. For example, a start of 10 March proposes 31 March, and
            // a start of 31 March at midnight proposes 30 April.
            DateTime p_date = Proyect.ProjectStart;

            if (Proyect.Controls.Count > 0)
            {
                DateTime last = Proyect.Controls.Max(x => x.Date);
                p_date = last.AddMonths(1);
            }
            else
            {
                // Building a new DateTime drops the time of day, so the equality test below only
                // matches a start at midnight.
                p_date = new DateTime(p_date.Year, p_date.Month, DateTime.DaysInMonth(p_date.Year, p_date.Month));
                if (p_date == Proyect.ProjectStart) p_date = p_date.AddMonths(1);
            }

            ControlPointDialog cpd = new ControlPointDialog(p_date);

            cpd.tb_message.Text = Lanravio.Properties.Resources.Establish_a_new_project_control;
            cpd.Title = Lanravio.Properties.Resources.Add_Control;
            // The default name numbers the new control with two digits. With two existing controls
            // it proposes "#03".
            cpd.tb_input_text.Text = Lanravio.Properties.Resources.Control + " #" + (Proyect.Controls.Count + 1).ToString("00");
            cpd.bt_return.Content = Lanravio.Properties.Resources.Save;
            cpd.ShowDialog();
            // A null input means the dialog was dismissed, so nothing is created.
            if (cpd.InputString == null) return;
            if (cpd.InputString.Contains(@"\") || cpd.InputString.Contains(@"/") || cpd.InputString.Contains(@"*") || cpd.InputString.Contains(@"[") || cpd.InputString.Contains(@"]") || cpd.InputString.Contains(@":") || cpd.InputString.Contains(@"?"))
            {
                MessageBox.Show(Lanravio.Properties.Resources.Cannot_create_the_control + "\"" + cpd.InputString + "\". \n" + Lanravio.Properties.Resources.Contains_at_least_one_of_these_forbidden__characters + "\n\\ / * [ ] : ?", Lanravio.Properties.Resources.Dialog_Forbidden_Characters_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (cpd.InputString != null)
            {
                // A new control is refused if any existing one shares its exact name or its exact
                // date and time.
                for (int i = 0; i < Proyect.Controls.Count; i++)
                {
                    if (Proyect.Controls[i].Name == cpd.InputString || Proyect.Controls[i].Date == cpd.Date)
                    {
                        MessageBox.Show(
                            Lanravio.Properties.Resources.Cannot_create_the_control + " \"" + cpd.InputString + "\". \n" +
                            Lanravio.Properties.Resources.There_is_another_control_with_the_same_date_name, Lanravio.Properties.Resources.Duplicated_Control, MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }

                }

                Objetos.Control control = new Objetos.Control(Proyect, cpd.InputString, cpd.Date);

                Proyect.AddControl(control);

                // select last control date
                DateTime last = DateTime.MinValue;
                int last_index = 0;

                for (int i = 0; i < Proyect.Controls.Count; i++)
                {
                    if (Proyect.Controls[i].Date > last)
                    {
                        last = Proyect.Controls[i].Date;
                        last_index = i;
                    }
                }
                pn_control.cb_Control.SelectedIndex = last_index;
                // After a control is added, the BIM selection, actual cost, earned value and the
                // Gantt and LOB control lines are all recomputed.
                pl_bim.Update_Context_Selection();
                pn_Histograms.ComputeActualCost();
                pn_Histograms.ComputeEarnValue();
                pn_gantt.SetLastControlLine();
                pn_lob.SetLastControlLine();

            }
        }
    }
}
