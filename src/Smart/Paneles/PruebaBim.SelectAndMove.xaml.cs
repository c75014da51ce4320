/*
 * Handles actions on the quantity grid of the BIM panel and the loading of an IFC model. The grid
 * handlers select partly executed rows, set selected quantities to 0% or 100% after checking
 * sub-activity order, and move selected assignments to another activity or sub-activity. They then
 * refresh the grid and the activities. Loading starts in OpenFile, which may show import options
 * and then hands the model to a BackgroundWorker. The progress and completion handlers of that
 * worker write to the shared dp dialog. ModelLocked is held true around each bulk change to the
 * grid selection or to the assignments.
 */
using HelixToolkit.Wpf;
using Lanravio;
using Smart.Dialogos;
using Smart.Objetos;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc2x3.MaterialResource;
using Xbim.IO;
using Xbim.Presentation;
using Xbim.Presentation.XplorerPluginSystem;

namespace Smart.Paneles
{
    /// <summary>
    /// PruebaBIM.xaml
    /// </summary>
    public partial class PruebaBim : UserControl, IXbimXplorerPluginMasterWindow
    {
        #region Quantities

        #region Select
        /// <summary>
        /// Selects every row whose TpcExecuted is above 0.01 and at most 99.99, so only partly
        /// executed quantities remain selected. Example: rows at 0, 50 and 100 leave only the 50
        /// row selected. The entities of those rows are gathered into EntitySelection.
        /// </summary>
        private void SelectWIP(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // Stays true while rows are added to the selection one by one and is cleared at 49,
            // once the whole set has been built.
            ModelLocked = true;
            dg_activity_quantities.UnselectAll();

            // The list is created on first use and then reused. Clearing it means it holds only
            // the entities picked in this pass.
            if (EntitySelection == null)
                EntitySelection = new List<IPersistEntity>();
            EntitySelection.Clear();

            foreach (var Model in dg_activity_quantities.Items.OfType<PropertyItemAssignment>().Where(x => x.TpcExecuted > 0.01 && x.TpcExecuted <= 99.99))
            {
                dg_activity_quantities.SelectedItems.Add(Model);
                var En = Model.PropertyItem.Entity;
                EntitySelection.Add(En);
            }
            ModelLocked = false;

            // The layout is updated before scrolling so the grid is current when it brings the
            // first selected row into view. With no match, SelectedItem is null and no scroll
            // happens.
            dg_activity_quantities.UpdateLayout();
            if (dg_activity_quantities.SelectedItem != null)
                dg_activity_quantities.ScrollIntoView(dg_activity_quantities.SelectedItem);

            Actualiza_Rojos_Naranjas(this);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }
        #endregion
        #region Tpc finished
        /// <summary>
        /// Sets every selected quantity to 100%, after checking that no earlier work is left open.
        /// A selected row breaks the rule if an unselected quantity of the same activity lies in a
        /// sub-activity with a lower index and is below 100%. Example: selected row in sub-activity
        /// 2 and an unselected row in sub-activity 1 at 40%: the user is warned but may still go
        /// ahead.
        /// </summary>
        private void Mi_Tpc_Finished_Click(object sender, RoutedEventArgs e)
        {
            var IndexesDGQ = new List<int>();

            var isok = true;

            foreach (var E in dg_activity_quantities.SelectedItems)
            {
                if (E is PropertyItemAssignment)
                {
                    var SAX = ((PropertyItemAssignment)E).LinkedSubActivity;
                    var thisAIndex = SelectedActivity.GetSubActIndex(SAX);
                    // Contains checks the quantity object itself against the selected grid items,
                    // so predecessors the user also selected do not count as open.
                    if (SelectedActivity.Quantities.Any(x => SelectedActivity.GetSubActIndex(x.LinkedSubActivity) < thisAIndex &&
                                                           !dg_activity_quantities.SelectedItems.Contains(x) && x.TpcExecuted < 100))
                    {
                        isok = false;
                        break;
                    }
                }
            }

            // Defaults to Yes, so the update goes ahead without a prompt when the check passed.
            var validate = MessageBoxResult.Yes;

            if (!isok)
            {
                validate = MessageBox.Show(Lanravio.Properties.Resources.Qtty_Error_Predecessor_Logic + "\n" +
                                                           Lanravio.Properties.Resources.Do_you_want_to_proceed, Lanravio.Properties.Resources.Error, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            }

            if (validate == MessageBoxResult.Yes)
            {
                foreach (var E in dg_activity_quantities.SelectedItems)
                {
                    if (E is PropertyItemAssignment)
                    {
                        // The grid index is recorded before the value changes, so
                        // ActualizaDGQTTIES receives the rows that were touched.
                        var IndexDGQ = dg_activity_quantities.Items.IndexOf(E);
                        IndexesDGQ.Add(IndexDGQ);
                        ((PropertyItemAssignment)E).TpcExecuted = 100;
                    }
                }
            }

            // These refreshes run even when the user answers No. In that case the index list is
            // empty and no quantity has changed.
            UpdateTpcs();
            UpdateGrid();
            ActualizaDGQTTIES(IndexesDGQ);
            // The 3D context selection is refreshed only while the actual-progress view flag is
            // on.
            if (Variables.IFC_ShowActual)
                Update_Context_Selection(null);
        }
        #endregion
        #region Tpc no started
        /// <summary>
        /// Resets the selected quantities to 0%, after the reverse check. A selected row breaks the
        /// rule if an unselected quantity in a sub-activity with a higher index already has
        /// progress above 0. Example: selected row in sub-activity 1 and an unselected row in
        /// sub-activity 3 at 10%: a warning is shown before the reset.
        /// </summary>
        private void Mi_Tpc_Non_Started_Click(object sender, RoutedEventArgs e)
        {
            var IndexesDGQ = new List<int>();

            var isok = true;

            foreach (var E in dg_activity_quantities.SelectedItems)
            {
                if (E is PropertyItemAssignment)
                {
                    var SAX = ((PropertyItemAssignment)E).LinkedSubActivity;
                    var thisAIndex = SelectedActivity.GetSubActIndex(SAX);
                    if (SelectedActivity.Quantities.Any(x => SelectedActivity.GetSubActIndex(x.LinkedSubActivity) > thisAIndex &&
                                                           !dg_activity_quantities.SelectedItems.Contains(x) && x.TpcExecuted > 0))
                    {
                        isok = false;
                        break;
                    }
                }
            }

            var validate = MessageBoxResult.Yes;

            if (!isok)
            {
                validate = MessageBox.Show(Lanravio.Properties.Resources.Qtty_Error_Sucessor_Logic + "\n" +
                                                           Lanravio.Properties.Resources.Do_you_want_to_proceed, Lanravio.Properties.Resources.Error, MessageBoxButton.YesNo, MessageBoxImage.Warning);
            }

            if (validate == MessageBoxResult.Yes)
            {
                foreach (var E in dg_activity_quantities.SelectedItems)
                {
                    if (E is PropertyItemAssignment)
                    {
                        var IndexDGQ = dg_activity_quantities.Items.IndexOf(E);
                        // Rows not found in the grid items are skipped entirely. They are neither
                        // reset nor added to the index list.
                        if (IndexDGQ < 0) continue;
                        IndexesDGQ.Add(IndexDGQ);
                        ((PropertyItemAssignment)E).TpcExecuted = 0;
                    }
                }
            }

            UpdateTpcs();
            UpdateGrid();
            ActualizaDGQTTIES(IndexesDGQ);
            if (Variables.IFC_ShowActual)
                Update_Context_Selection(null);
        }
        #endregion
        #region Move
        /// <summary>
        /// Runs when a target activity is picked in cb_ToActivity. After confirmation it moves
        /// every selected assignment out of SelectedActivity and into the target, and shows a
        /// progress dialog meanwhile.
        /// </summary>
        private void MoveElementstoActivity(object sender, SelectionChangedEventArgs e)
        {
            if (!(dg_activity_quantities.SelectedItem is PropertyItemAssignment)) return;
            if (cb_ToActivity.SelectedItem == null) return;
            // The combo holds ContentControl items whose DataContext carries the Activity. The
            // message below embeds the target through its string form.
            var ActToMoveTo = (Activity)((ContentControl)cb_ToActivity.SelectedItem).DataContext;
            if (ActToMoveTo == null) return;

            var message = Lanravio.Properties.Resources.Qtty_Move_To_Activity + "\n" +
                          "\t• [" + ActToMoveTo + "]\n" +
                          Lanravio.Properties.Resources.Do_you_want_to_proceed;

            var cap = Lanravio.Properties.Resources.Qtty_Move_Elements_Cap;

            if (MessageBox.Show(message, cap, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                // The dialog is created and shown through the dispatcher at Send priority, so it
                // is up before the loop starts adding lines.
                System.Windows.Application.Current.Dispatcher.Invoke(delegate
                {
                    dp = new DialogoProgreso(Lanravio.Properties.Resources.Qtty_Move_Moving,
                                                 Lanravio.Properties.Resources.Qtty_Move_Moving_From_Text_1 + ": " + SelectedActivity.Id +
                                                 Lanravio.Properties.Resources.Qtty_Move_Moving_To_Text_2 + ": " + ActToMoveTo.Id, false)
                    { ReportaProgreso = false };
                    dp.Show();
                    dp.SetOwner();
                }, System.Windows.Threading.DispatcherPriority.Send);

                // The selection is copied into a list first, so the loop does not read
                // SelectedItems while quantities are taken out of the source activity.
                var PIAs = new List<PropertyItemAssignment>(dg_activity_quantities.SelectedItems.OfType<PropertyItemAssignment>().Where(x => x != null));

                ModelLocked = true;
                foreach (var pia in PIAs)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(delegate { dp.agragar_linea("Moving: " + pia.PropertyItem.EntityLabel + ((pia.PropertyItem.Entity != null ? pia.PropertyItem.EntityName : pia.PropertyItem.Name))); }, System.Windows.Threading.DispatcherPriority.Send);
                    // Each moved assignment points to the target activity. Its sub-activity link
                    // is cleared and labelled as covering all sub-activities, because
                    // sub-activities of the old activity no longer apply.
                    pia.DisplayActivity = ActToMoveTo;
                    pia.LinkedSubActivity = null;
                    pia.LinkedSubActivityName = "All Sub-Activities";

                    SelectedActivity.Quantities.Remove(pia); ;
                    ActToMoveTo.Quantities.Add(pia);
                }
                ModelLocked = false;

                // Only a process activity gets UpdateProcess after its quantity set changes.
                if (ActToMoveTo.IsProcess)
                    ActToMoveTo.UpdateProcess();

                // The meshes of both activities are cleared, because the quantities of each have
                // just changed.
                SelectedActivity.wpfmesh = null;
                ActToMoveTo.wpfmesh = null;

                // The source activity is refreshed first, then both activities are told their
                // quantities changed, and then the grid, percentages and quantity texts are
                // updated.
                UpdateSelectedActivity();
                SelectedActivity.QuantityChanged(true);
                ActToMoveTo.QuantityChanged(true);
                UpdateGrid();
                UpdateTpcs();
                ActualizarTextosCantidades();
                dp.Close();

            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Runs when a sub-activity is picked in cb_ToSUBActivity. It relinks the selected
        /// assignments to that sub-activity and keeps them in SelectedActivity, so only that
        /// activity's mesh is cleared and refreshed.
        /// </summary>
        private void MoveElementstoSubActivity(object sender, SelectionChangedEventArgs e)
        {
            if (!(dg_activity_quantities.SelectedItem is PropertyItemAssignment)) return;
            if (cb_ToSUBActivity.SelectedItem == null) return;
            // The origin shown in the dialog comes from the first selected row only. A null link
            // is shown as "All Subactivities".
            var SubAct_org = ((PropertyItemAssignment)dg_activity_quantities.SelectedItem).LinkedSubActivity;
            var subAct_dest = (Activity)((ContentControl)cb_ToSUBActivity.SelectedItem).DataContext;

            if (subAct_dest == null) return;

            var message = Lanravio.Properties.Resources.Qtty_Move_To_Subactivity + ":\n" +
                          "\t• [" + subAct_dest.Id + "]?\n" +
                          Lanravio.Properties.Resources.Do_you_want_to_proceed;

            var cap = Lanravio.Properties.Resources.Qtty_Move_Elements_Cap;

            if (MessageBox.Show(message, cap, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                var subacoll = SubAct_org != null ? SubAct_org.Id : "All Subactivities";
                System.Windows.Application.Current.Dispatcher.Invoke(delegate
                {
                    dp = new DialogoProgreso(Lanravio.Properties.Resources.Qtty_Move_Moving,
                                                 Lanravio.Properties.Resources.Qtty_Move_Moving_From_Text_1 + ": " + subacoll +
                                                 Lanravio.Properties.Resources.Qtty_Move_Moving_To_Text_2 + ": " + subAct_dest.Id, false)
                    { ReportaProgreso = false };
                    dp.Show();
                    dp.SetOwner();
                }, System.Windows.Threading.DispatcherPriority.Send);

                var PIAs = new List<PropertyItemAssignment>(dg_activity_quantities.SelectedItems.OfType<PropertyItemAssignment>().Where(x => x != null));

                ModelLocked = true;
                foreach (var pia in PIAs)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(delegate { dp.agragar_linea("Moving: " + pia.PropertyItem.EntityLabel + ((pia.PropertyItem.Entity != null ? pia.PropertyItem.EntityName : pia.PropertyItem.Name))); }, System.Windows.Threading.DispatcherPriority.Send);
                    pia.LinkedSubActivity = subAct_dest;
                }
                ModelLocked = false;

                SelectedActivity.wpfmesh = null;

                UpdateSelectedActivity();
                dp.Close();
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }
        #endregion
        #endregion

        #region AddIFC
        /// <summary>
        /// Starts loading an IFC model and returns at once if IsInstaled_cplusplus fails. The
        /// current cut plane is saved so the completion handler can restore it on the new model.
        /// The old 3D content and the es and ej collections are cleared first.
        /// </summary>
        public void OpenFile(IFCModel iFCModel)
        {
            if (!IsInstaled_cplusplus())
                return;

            CutAnterior = DrawingControl_Main.GetCutPlane();
            es.Clear();
            ej.Clear();

            m3gMain.Children.Clear();
            m3gSecondaryUp.Children.Clear();
            m3gSecondaryDown.Children.Clear();
            Variables.IsProcessing_IFC = true;


            // Long names are shortened to their first and last 18 characters around "...".
            // Example: a 50-character name becomes 18 + 3 + 18 = 39 characters. When Name is null,
            // File is used instead.
            var MaxLength = 36;
            var TextoRender = iFCModel.Name ?? iFCModel.File;
            if (TextoRender != null && TextoRender.Length > MaxLength)
                TextoRender = TextoRender.Substring(0, MaxLength / 2) + "..." + TextoRender.Substring(TextoRender.Length - MaxLength / 2, MaxLength / 2);

            dp = new DialogoProgreso(Lanravio.Properties.Resources.Loading_IFC_File, Lanravio.Properties.Resources.Processing_IFC_File + ": " + TextoRender, false) { ReportaProgreso = false };

            // Cleared so the first status text from the worker is always added as a line.
            lastLoadStauts = "";
            // A new model goes through the import options dialog first. Its boxes are filled from
            // the Variables flags while lockUpdate is true, and it is unlocked before SetColors
            // and ShowDialog.
            if (iFCModel.IsNew)
            {
                var importOptions = new IFCImportOptions(project) { lockUpdate = true };

                importOptions.cb_Assign_Act.IsEnabled = true;
                importOptions.cb_Assign_Act.IsChecked = Variables.Assign_BIM_Elements_By_Id;

                // Organizing by levels can be chosen only when assigning by Id or in wizard mode.
                // The sub-activity and regular-activity options are enabled only when organizing
                // by levels.
                importOptions.cb_Organize_by_Levels.IsEnabled = Variables.Assign_BIM_Elements_By_Id || Variables.IsWizard;
                // In the wizard flow, assignment by Id is forced on and its box is locked.
                if (Variables.Create_Proyect_From_Wizard)
                {
                    importOptions.cb_Assign_Act.IsEnabled = false;                  //Para casos nuevos con wizard la convinacion  de cosas esta restringida.
                    Variables.Assign_BIM_Elements_By_Id = true;
                    importOptions.cb_Assign_Act.IsChecked = Variables.Assign_BIM_Elements_By_Id;
                }

                importOptions.cb_Organize_by_Levels.IsChecked = Variables.OrganizeByLevels;
                importOptions.cb_Create_SbAct.IsEnabled = Variables.OrganizeByLevels;
                importOptions.cb_Create_SbAct.IsChecked = Variables.OrganizeBySubActivities;
                importOptions.cb_Create_RegAct.IsEnabled = Variables.OrganizeByLevels;
                importOptions.cb_Create_RegAct.IsChecked = Variables.OrganizeByActivityLevels;

                importOptions.cb_Add_Mark_to_ACode.IsChecked = Variables.AddMarkToACode;
                importOptions.cb_sets.IsEnabled = Variables.AddMarkToACode;
                importOptions.cb_properties.IsEnabled = Variables.AddMarkToACode;

                importOptions.cb_AutoCodes.IsEnabled = true;
                importOptions.cb_AutoCodes.IsChecked = Variables.IFC_AutoACodesByClassAndType;
                importOptions.cb_AutoCodes.Foreground = System.Windows.Media.Brushes.Red;
                importOptions.cb_Assign_Act.Foreground = Variables.Assign_BIM_Elements_By_Id ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Black;

                // The takt image shows only when both sub-activities and levels are chosen. The
                // standard image shows only when both activity levels and levels are chosen.
                importOptions.im_takt.Visibility =
                    Variables.OrganizeBySubActivities && Variables.OrganizeByLevels ? Visibility.Visible : Visibility.Collapsed;
                importOptions.im_standard.Visibility =
                    Variables.OrganizeByActivityLevels && Variables.OrganizeByLevels ? Visibility.Visible : Visibility.Collapsed;

                importOptions.lockUpdate = false;
                importOptions.SetColors();
                importOptions.ShowDialog();
                // On cancel the project drops its IFC model, both processing flags are cleared,
                // and the method returns before any worker starts or dp is shown.
                if (importOptions.DialogResult == false)
                {
                    project.IFCModel = null;
                    Variables.IsProcessing_IFC = false;
                    Variables.Processing = false;

                    return;
                }

                Variables.IsNeededToSaveProject = true;                
            }
            // The worker receives iFCModel as its argument, and the completion handler reads its
            // result as an IFCModel. Progress reporting is turned on so status texts reach the
            // dialog.
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += OpenIFCFile_DoWork;
            worker.ProgressChanged += OpenIFCFile_ProgressChanged;
            worker.RunWorkerCompleted += OpenIFCFile_RunWorkerCompleted;
            worker.RunWorkerAsync(iFCModel);
            dp.Show();
            dp.SetOwner();
        }

        /// <summary>
        /// The completion work is queued at Background priority after the "Rendering model" line is
        /// written. It sets up the drawing controls, hands xBimModel to ModelProvider while
        /// UpdateStyles_IFC is off, closes the dialog and raises ModelLoadComplete.
        /// </summary>
        private void OpenIFCFile_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            dp.agragar_linea(Lanravio.Properties.Resources.Rendering_model);
            Variables.IsProcessing_IFC = false;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                try
                {
                    Inicializa_DrawingControls();
                    Variables.UpdateStyles_IFC = false;
                    ModelProvider.ObjectInstance = xBimModel;
                    ModelProvider.Refresh();
                    Variables.UpdateStyles_IFC = true;
                    dp.Close();
                    // e.Result throws again if the worker failed, so a failed load also ends in
                    // the catch below.
                    ModelLoadComplete.Invoke(BimObjects, (IFCModel)e.Result, GlobalIdBimObject);
                }
                catch (Exception)
                {
                    dp.Close();
                    ClearModel();
                    Variables.Processing = false;
                }
                // The saved cut plane is applied again on both the success path and the failure
                // path.
                if (CutAnterior != null)
                    DrawingControl_Main.SetCutPlane(CutAnterior.Position.X, CutAnterior.Position.Y, CutAnterior.Position.Z,
                        CutAnterior.Normal.X, CutAnterior.Normal.Y, CutAnterior.Normal.Z);
            }));
        }

        /// <summary>
        /// Reports with a null UserState are ignored, including their percentage. A text is added
        /// only when it differs from the last one. Example: "Reading" sent at 10, 20 and 30 moves
        /// the bar three times but adds one line.
        /// </summary>
        private void OpenIFCFile_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            if (e.UserState == null)
                return;
            dp.ReportarProgreso(e.ProgressPercentage);
            if (lastLoadStauts != (string)e.UserState)
            {
                dp.agragar_linea((string)e.UserState);
                lastLoadStauts = (string)e.UserState;
            }
        }

        #endregion
    }
}
