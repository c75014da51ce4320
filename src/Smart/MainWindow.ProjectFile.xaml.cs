/*
 * Runs the project-level commands: starting a new project (also at startup from a command-line
 * file), saving, saving under a new name, and opening a project file. New and Open(string) both
 * end in LoadProject, which calls LoadProjectBasic to unbind every panel from the old project,
 * bind them to the new one and assign the Proyect field. After a file load, the callers recompute
 * quantity links, currency and executed percentages. The static Variables class is shared state
 * throughout: Processing and IFC_Play4D block the commands while work runs, and
 * IsNeededToSaveProject drives the save-changes prompt before a project is replaced.
 */
using Microsoft.Win32;
using Lanravio.Properties;
using Smart.Dialogos;
using Smart.Objetos;
using Smart.Paneles;
using System;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Threading;

namespace Smart
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>

    public partial class MainWindow : System.Windows.Window
    {
        #region Menu
        /// <summary>
        /// Builds a fresh project and loads it. A null sender marks the startup call, which loads
        /// the file named on the command line or falls back to demo data; a non-null sender first
        /// asks about unsaved changes and resets the workspace.
        /// </summary>
        private void New(object sender, RoutedEventArgs e)
        {
            // The command is refused while other processing or a 4D playback runs; during playback
            // the warning text gets an extra suffix.
            if (Variables.Processing || Variables.IFC_Play4D)
            {
                SystemSounds.Asterisk.Play();
                string tmpstring = Lanravio.Properties.Resources.Lanravio_is_processing;
                if (Variables.IFC_Play4D) { tmpstring += " a 4D Simulation."; }
                System.Windows.MessageBox.Show(tmpstring, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (pl_BIMObjects.dg_QttySelectBy != null)
                if (pl_BIMObjects.dg_QttySelectBy.IsVisible) { pl_BIMObjects.dg_QttySelectBy.Close(); }
            tc_central.SelectedIndex = 0;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            Proyect poryecttmp;
            //Load Project For Command Line
            if (sender == null)
            {
                // Element 0 is the program path, so a length of 1 means no argument was given; the
                // path must also exist and its lowercased extension must start with ".smart", so
                // ".smartp" and ".SMARTP" both pass.
                string[] comandargs = Environment.GetCommandLineArgs();
                if (comandargs.Length == 1 ||
                    !System.IO.File.Exists(comandargs[1]) || !System.IO.Path.GetExtension(comandargs[1]).ToLower().StartsWith(".smart"))
                {
                    poryecttmp = new Proyect();
                    poryecttmp.DemoData();
                }
                else
                {
                    poryecttmp = Proyect.LoadFromXml(comandargs[1], null, false, false);
                    // A null result from LoadFromXml is treated as an unreadable file: the demo
                    // project is loaded instead and an error is shown.
                    if (poryecttmp == null)
                    {
                        poryecttmp = new Proyect();
                        poryecttmp.DemoData();
                        System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Incorrect_file_format, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                if (Variables.IsNeededToSaveProject)
                {
                    var result = System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Save_Changes, Lanravio.Properties.Resources.Dialog_New_Project_Cap,
                                          MessageBoxButton.YesNoCancel);
                    if (result == System.Windows.MessageBoxResult.Yes)
                    {
                        // Choosing Yes saves via SaveAs; if that save does not happen, the current
                        // project stays.
                        SaveAs(null, null);
                    }
                    // Answering No skips saving and discards the changes; Cancel, or a Yes whose
                    // SaveAs left IsNeededToSaveProject set, restores the cursor and keeps the
                    // current project loaded.
                    if (result == System.Windows.MessageBoxResult.Cancel || result == System.Windows.MessageBoxResult.Yes && Variables.IsNeededToSaveProject)
                    {
                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                        return;
                    }
                }
                ListtasksLink.Clear();
                // Cleared here and set again at the end of the method, though LoadSettings,
                // reached through LoadProject, already sets it back to true.
                Variables.UpdateStyles_IFC = false;
                Render_Speed(false);
                pl_bim.DrawingControl_Main.Viewport.Background.Opacity = 0;
                pl_bim.DrawingControl_SecondaryUp.Viewport.Background.Opacity = 0;
                pl_bim.DrawingControl_SecondaryDown.Viewport.Background.Opacity = 0;
                IFCManagerOptions_Changed(null, null);
                cb_EVM_HISTOGRAM_Mode.IsChecked = true;
                SelectedHistogram(null, null);
                Variables.Reset();
                pl_BIMObjects.Limpiar_Estado_Variables_Subactividades();
                poryecttmp = new Proyect();
                poryecttmp.DemoData();
                if (pl_BIMObjects.tc_properties.Items.Count > 0)
                { pl_BIMObjects.tc_properties.Items.Clear(); }
            }
            // The flag is cleared before LoadProject, so the replacement project starts as
            // unmodified.
            Variables.IsNeededToSaveProject = false;
            LoadProject(poryecttmp);
            // A file given on the command line takes the steps Open(string) runs after a load.
            if (poryecttmp.FilePath != null)
            {
                Variables.ProjectCurrency = poryecttmp.tmpCurrency;
                ActualizarCandidadesDependientes();
                Variables.TpcFromIFC = true;
                // ToList takes a snapshot of the final activities, and TpcFromIFC is raised only
                // around the redistribution loop.
                foreach (Activity r in poryecttmp.AllActivites.Where(x => x.IsFinal).ToList())
                {
                    r.Redistribute_TpcExecuted();
                }
                Variables.TpcFromIFC = false;
            }
            // The graph and histogram panels are bound here rather than in LoadProject; the
            // histogram panel also takes the gantt panel's LastAppend.
            pn_graph.SetProject(poryecttmp);
            Graph_Mode_Click(null, null);
            pn_Histograms.SetProject(poryecttmp, pn_gantt.LastAppend);
            // Ambient light is reset to 20 before the lighting handler runs, the same steps
            // LoadProject takes.
            amblight = 20;
            IFC_Enhanced_lighting(null, null);
            pl_BIMObjects.textBoxcurrentmodel.Text = "";
            Variables.UpdateStyles_IFC = true;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }
        /// <summary>
        /// Writes the current project back to its own path. It shares New's processing guard,
        /// refuses when the license state does not permit saving, and hands off to SaveAs when the
        /// project has no path yet.
        /// </summary>
        private void Save(object sender, RoutedEventArgs e)
        {
            if (Variables.Processing || Variables.IFC_Play4D)
            {
                SystemSounds.Asterisk.Play();
                string tmpstring = Lanravio.Properties.Resources.Lanravio_is_processing;
                if (Variables.IFC_Play4D) { tmpstring += " a 4D Simulation."; }
                System.Windows.MessageBox.Show(tmpstring, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // When saving is not permitted, an expired trial gets its own message and any other
            // status the general license message, then ValidateLicense(false) runs and nothing is
            // saved.
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1,
                        Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2,
                        Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                ValidateLicense(false);
                return;
            }
            if (Proyect.FilePath == null)
            {
                SaveAs(null, null);
                return;
            }

            //COPIA DE SEGURIDAD DEL ARCHIVO
            if (!Proyect.OverwritteBaclupFile(Proyect.FilePath))
            {
                return;
            }            
            // The control panel is saved before the project file is written. If either call
            // throws, IsNeededToSaveProject stays set, the message is shown and the exception is
            // rethrown to the caller.
            try
            {
                pn_control.Save();
                Proyect.Save(Proyect.FilePath, true);
                Variables.IsNeededToSaveProject = false;
                System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Dialog_Save_Project_Text_1, Lanravio.Properties.Resources.Dialog_Save_Project_Cap);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                throw;
            }

        }
        /// <summary>
        /// Asks for a target file, saves the project there and renames the project after that file.
        /// New and Open call it with null arguments, then read IsNeededToSaveProject to learn
        /// whether the save happened.
        /// </summary>
        private void SaveAs(object sender, RoutedEventArgs e)
        {
            if (Variables.Processing || Variables.IFC_Play4D)
            {
                SystemSounds.Asterisk.Play();
                string tmpstring = Lanravio.Properties.Resources.Lanravio_is_processing;
                if (Variables.IFC_Play4D) { tmpstring += " a 4D Simulation."; }
                System.Windows.MessageBox.Show(tmpstring, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1,
                        Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2,
                        Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                ValidateLicense(false);
                return;
            }
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            // A project without a path suggests its name with each slash turned into a dash, since
            // a slash cannot be part of a file name: "Block A/B" is offered as "Block A-B". A
            // saved project suggests its current file name without extension.
            if (Proyect.FilePath == null)
            {
                saveFileDialog.FileName = Proyect.Name.Replace("/", "-");
            }
            else { saveFileDialog.FileName = System.IO.Path.GetFileNameWithoutExtension(Proyect.FilePath); }
            saveFileDialog.DefaultExt = ".smartp";
            saveFileDialog.Filter = "Lanravio Project (.smartp)|*.smartp";

            // ShowDialog returns a nullable bool; only true continues, so closing or cancelling
            // the dialog leaves the project and its save flag untouched.
            bool? result = saveFileDialog.ShowDialog();

            if (result == true)
            {

                //COPIA DE SEGURIDAD DEL ARCHIVO
                if (!Proyect.OverwritteBaclupFile(saveFileDialog.FileName))
                {
                    return;
                }
                pn_control.Save();
                // The project name follows the chosen file, so "Tower.smartp" gives "Tower", which
                // then appears in the window title.
                Proyect.Name = System.IO.Path.GetFileNameWithoutExtension(saveFileDialog.FileName);
                try
                {
                    Proyect.Save(saveFileDialog.FileName, true);
                    Variables.IsNeededToSaveProject = false;
                    this.Title = "Lanravio Project: " + Proyect.Name;
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Dialog_Save_Project_Text_1, Lanravio.Properties.Resources.Dialog_Save_Project_Cap);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                    throw;
                }


            }
        }
        /// <summary>
        /// Asks for a project file and opens it. A running 4D playback is stopped rather than
        /// refused, but other processing, IFC processing included, blocks the command; unsaved
        /// changes get the same save prompt as in New.
        /// </summary>
        private void Open(object sender, RoutedEventArgs e)
        {
            if (Variables.IFC_Play4D)
            {
                IFCStop_4D();
            }
            if (Variables.Processing || Variables.IsProcessing_IFC)
            {
                SystemSounds.Asterisk.Play();
                System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Lanravio_is_processing, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (pl_BIMObjects.dg_QttySelectBy != null)
                if (pl_BIMObjects.dg_QttySelectBy.IsVisible) { pl_BIMObjects.dg_QttySelectBy.Close(); }

            tc_central.SelectedIndex = 0;
            if (Variables.IsNeededToSaveProject)
            {
                var result = System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Save_Changes, Lanravio.Properties.Resources.Lanravio,
                                        MessageBoxButton.YesNoCancel);
                if (result == System.Windows.MessageBoxResult.Yes)
                {
                    SaveAs(null, null);
                }
                if (result == System.Windows.MessageBoxResult.Cancel || result == System.Windows.MessageBoxResult.Yes && Variables.IsNeededToSaveProject)
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    return;
                }
            }
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Lanravio Project (.smartp)|*.smartp"
            };
            bool? result2 = openFileDialog.ShowDialog();

            // Shared state is cleared only after a file was chosen, so cancelling the dialog keeps
            // the current project and its caches intact.
            if (result2 == true)
            {
                ListtasksLink.Clear();
                Variables.QuantitiesCache.Clear();
                Variables.Create_Proyect_From_Wizard = false;
                dg_leves.ItemsSource = null;
                if (Proyect.SortedActivites != null) { Proyect.SortedActivites?.Clear(); }
                pl_BIMObjects.Limpiar_Estado_Variables_Subactividades();
                Variables.Reset();
                Open(openFileDialog.FileName);
            }
        }
        /// <summary>
        /// Loads a project file behind a progress dialog. Settings for the new project are reset
        /// synchronously, then the worker loads the file and the completion handler binds the
        /// result and corrects its data.
        /// </summary>
        private void Open(string filename)
        {
            if (pl_BIMObjects.tc_properties != null)
                if (pl_BIMObjects.tc_properties.Items.Count > 0)
                    pl_BIMObjects.tc_properties.Items.Clear();
            // Processing stays true during the load, so the New, Save, SaveAs and Open handlers
            // refuse to run meanwhile; the failure branch below sets it back to false.
            Variables.Processing = true;
            Variables.UpdateStyles_IFC = false;
            DialogoProgreso dp = new DialogoProgreso(Lanravio.Properties.Resources.Opening_Lanravio, Lanravio.Properties.Resources.Reading_project + ": "
            + System.IO.Path.GetFileNameWithoutExtension(filename), false);
            BackgroundWorker bw = new BackgroundWorker();
            // DoWork marshals the load onto the UI thread with Dispatcher.Invoke at Render
            // priority, so LoadFromXml runs on the thread that owns the progress dialog it
            // receives; the worker thread only waits for it to return.
            bw.DoWork += (sender2, e2) => System.Windows.Application.Current.Dispatcher.Invoke(
             new Action(() => e2.Result = Proyect.LoadFromXml(filename, dp, false, false)),
             DispatcherPriority.Render);
            // A BackgroundWorker started from the UI thread raises RunWorkerCompleted on that
            // thread, so this handler can update controls directly.
            bw.RunWorkerCompleted += (sender3, e3) =>
            {
                // An error or a null result means the file could not be read; the progress
                // dialog is closed and Variables.Processing reset before the message.
                if (e3.Error != null || !(e3.Result is Proyect res))
                {
                    dp.Close();
                    Variables.Processing = false;
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Incorrect_file_format, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                dp.Close();

                // After LoadProject the Proyect field and res are the same object, so the loops
                // below may use either.
                LoadProject(res);

                // A forced start on or before the project start is dropped, and a null ForcedStart
                // compares false and stays null. A forced start equal to the project start is
                // cleared; one a day later is kept.
                foreach (var actividad in Proyect.AllActivites)
                {
                    DateTime? fStart = actividad.ForcedStart;
                    DateTime proyectStart = Proyect.ProjectStart;
                    if (fStart <= proyectStart)
                    {
                        actividad.ForcedStart = null;
                    }
                }

                //salvación del curva de aprendizaje desbordado
                bool a = false;
                foreach (var actividad in res.AllActivites.Where(x => !x.IsFinal))
                {
                    if (actividad.Learning != Lanravio.Properties.Resources.Lineal__none_)
                    {
                        a = true;
                    }
                }
                if (a == true)
                {
                    foreach (var actividad in res.AllActivites)
                    {
                        actividad.Learning = Lanravio.Properties.Resources.Lineal__none_;
                    }
                    System.Windows.MessageBox.Show("The learning effect for some activities have been updated.", "File error", MessageBoxButton.OK);
                }
                // Currency comes from the loaded file; ActualizarCandidadesDependientes reads the
                // Proyect field, so it must run after LoadProject.
                Variables.ProjectCurrency = res.tmpCurrency;
                ActualizarCandidadesDependientes();
                pl_bim.CurrentDate = Proyect.ProjectStart;
                // Ribbon labels are refreshed from the WBS settings now in Variables before the
                // WBS panel redraws.
                cb_wbs_as_grid.Label = Variables.WBS_ShowAsProjecGrid ? Lanravio.Properties.Resources.As_Grid : Lanravio.Properties.Resources.Complete_Project;
                rb_only_nodes.Label = Variables.WBS_ShowOnlyNodes ? Lanravio.Properties.Resources.Only_Nodes : Lanravio.Properties.Resources.Nodes___Activities;
                rb_orientacion_wbs.Label = Variables.WBS_OrientationHorizontal ? Lanravio.Properties.Resources.Horizontal : Lanravio.Properties.Resources.Vertical;
                pn_WBS2.Update(false);
                pn_control.SetProject(res);
                Graph_Mode_Click(null, null);
                // Same executed-percentage redistribution as the startup path in New, over a
                // snapshot of the final activities with TpcFromIFC raised only for the loop.
                Variables.TpcFromIFC = true;
                foreach (Activity r in res.AllActivites.Where(x => x.IsFinal).ToList())
                {
                    r.Redistribute_TpcExecuted();
                }
                Variables.TpcFromIFC = false;
                cb_Show_ActivityName.IsChecked = Variables.Gantt_Show_ActivityName;
            };

            /* IFC Section */
            /* Reset IFC button default options. */
            IFCManagerOptions_Changed(null, null);

            /* Reset Histogram Selection */
            cb_EVM_HISTOGRAM_Mode.IsChecked = true;
            SelectedHistogram(null, null);

            // These resets run before the worker starts and the completion handler runs later, so
            // any value the handler sets replaces them.
            Variables.UpdateStyles_IFC = true;
#pragma warning disable CS0618 // Type or member is obsolete
            // The BIM organisation flags are cleared so the new project starts with none of these
            // modes on.
            Variables.Assign_BIM_Elements_By_Id = false;
#pragma warning restore CS0618 // Type or member is obsolete
            Variables.OrganizeByLevels = false;
            Variables.OrganizeBySubActivities = false;
            Variables.OrganizeByActivityLevels = false;

            // The dialog is shown before the worker starts; the completion handler closes it on
            // both the failure and the success path.
            dp.Show();
            bw.RunWorkerAsync();
        }
        /// <summary>
        /// Resolves quantities whose name carries an activity reference of the form @[id]. The
        /// quantity takes the referenced activity's TotalQuantity, and the two activities are
        /// linked both ways. Unknown ids and empty or misordered brackets leave the quantity
        /// unchanged. The BIM grid is refreshed at the end.
        /// </summary>
        private void ActualizarCandidadesDependientes()
        {
            for (int i = 0; i < Proyect.AllActivites.Count; i++)
            {
                for (int j = 0; j < Proyect.AllActivites[i].Quantities.Count; j++)
                {
                    string nameQuantity = Proyect.AllActivites[i].Quantities[j].Name;
                    if (nameQuantity.Contains("@[") && nameQuantity.Contains("]"))
                    {
                        string Xid;
                        // The id starts two characters after the first '@' and ends before the
                        // first ']'. For "Wall @[A12]" the '@' is at 5, index1 is 7 and ']' is at
                        // 10, so differ is 3 and Xid is "A12"; for "@[]" differ is 0 and nothing
                        // is linked.
                        int index1 = nameQuantity.IndexOf('@') + 2;
                        int differ = nameQuantity.IndexOf("]") - index1;
                        if (differ >= 1)
                        {
                            Xid = nameQuantity.Substring(index1, differ);
                            Activity refActRel = Proyect.AllActivites.FirstOrDefault(x => x.Id == Xid);
                            if (refActRel != null)
                            {
                                // The value is overwritten on each call, so a rerun refreshes it
                                // from the current TotalQuantity, while the Contains checks keep
                                // repeated runs from adding duplicate links.
                                Proyect.AllActivites[i].Quantities[j].DoubleValue = (double)refActRel.TotalQuantity;
                                if (!Proyect.AllActivites[i].QuantityLink.Contains(refActRel))
                                    Proyect.AllActivites[i].QuantityLink.Add(refActRel);
                                if (!refActRel.Dependientes.Contains(Proyect.AllActivites[i]))
                                    refActRel.Dependientes.Add(Proyect.AllActivites[i]);
                            }
                        }
                    }
                }
            }
            pl_bim.UpdateGrid();
        }
        #endregion

        #region PanelTools
        #region HOME
        /// <summary>
        /// Copies the display settings held in Variables into the ribbon controls and panels.
        /// UpdateStyles_IFC is held false while controls change and is set to true at the end
        /// whatever it was before, so a caller that cleared it finds it true again after
        /// LoadProject.
        /// </summary>
        private void LoadSettings()
        {
            Variables.UpdateStyles_IFC = false;
            rb_orientacion_wbs.Label = Variables.WBS_OrientationHorizontal ? Lanravio.Properties.Resources.Horizontal : Lanravio.Properties.Resources.Vertical;
            pn_WBS2.Update(true);
            cb_Compute_Critical_activities.IsChecked = Variables.ComputeCriticalActivities;
            cb_Compute_Overconsuption.IsChecked = Variables.ComputeOverConsumption;
            cb_Compute_Total_float.IsChecked = Variables.ComputeTotalFloat;
            cb_Show_Relationships.IsChecked = Variables.Gantt_Show_ShowRelationShips;
            cb_Show_Noneworkingdays.IsChecked = Variables.Gantt_Show_NonWorkingdays;
            cb_Show_Guidelines.IsChecked = Variables.Gantt_Show_ShowGuidLines;
            cb_Show_Overconsuption.IsChecked = Variables.Gantt_Show_Overconsumption;
            UpdateProjectVisuals(null, null);
            cb_Show_BaseLine.IsChecked = Variables.Gantt_Show_BaseLine;
            cb_Show_Voidexecuted.IsChecked = Variables.Gantt_Show_ActivityProgres;

            // The two histogram checkboxes are set opposite. Histogram mode shows the resource
            // grid and hides the schedule panel, and EVM S-curve mode does the reverse.
            cb_EVM_HISTOGRAM_Mode.IsChecked = Variables.Histogram_ShowHistogram;
            cb_Show_EVM_HISTOGRAM.IsChecked = !Variables.Histogram_ShowHistogram;
            if (Variables.Histogram_ShowHistogram)
            {
                tb_Histogram.Text = Lanravio.Properties.Resources.Resources_Histogram;
                dg_resources.Visibility = Visibility.Visible;
                sp_schedule.Visibility = Visibility.Collapsed;

            }
            else
            {
                tb_Histogram.Text = Lanravio.Properties.Resources.EVM_S_Curves;
                dg_resources.Visibility = Visibility.Collapsed;
                sp_schedule.Visibility = Visibility.Visible;
            }
            cb_graph_critical_path.IsChecked = Variables.Graph_ShowCriticalActivities;
            cb_graph_as_porject_grid.IsChecked = Variables.Graph_ShowAsProjectGrid;
            cb_graph_as_complete_project.IsChecked = !Variables.Graph_ShowAsProjectGrid;
            sl_WBSBoxWidth.Value = Variables.WBS_BoxWidth;
            sl_WBSBoxHeight.Value = Variables.WBS_BoxHeigth;
            sl_WBSBoxMargin.Value = Variables.WBS_BoxMarging;

            // The single and plus radio buttons are likewise set opposite, then Show3DPlusMode
            // applies the chosen 3D mode.
            rb_show_single_mode.IsChecked = Variables.IFC_ShowSingle;
            rb_show_plus_mode.IsChecked = !Variables.IFC_ShowSingle;
            Show3DPlusMode(null, null);
            Variables.UpdateStyles_IFC = true;
        }
        #endregion

        #region Charging Information
        /// <summary>
        /// Switches the whole UI over to a project. LoadProjectBasic assigns the Proyect field,
        /// which pl_bim.SetProject and the model name line then read, so that call must come first.
        /// LockUpdate and UnlockUpdate bracket the rebinding.
        /// </summary>
        private void LoadProject(Proyect Project)
        {

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            LockUpdate();
            LoadProjectBasic(Project);
            pl_BIMObjects.ClearObjects();
            pl_bim.SetProject(Proyect);
            IFCSpeed_Changed(null, null);
            // The current-model box shows the IFC model name, or stays empty when the project has
            // none.
            pl_BIMObjects.textBoxcurrentmodel.Text = Proyect.IFCModel != null ? Proyect.IFCModel.Name.ToString() : "";
            UnlockUpdate();
            amblight = 20;
            IFC_Enhanced_lighting(null, null);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }
        /// <summary>
        /// Rebinds every panel and data grid from the previous project to Project and makes it the
        /// Proyect field. The old project's workspace is cleaned only when it is a different
        /// object, so reloading the same instance keeps its workspace.
        /// </summary>
        private void LoadProjectBasic(Proyect Project)
        {
            string filetmpname = System.IO.Path.GetFileNameWithoutExtension(Project.FilePath);

            // A missing path, or a file name that fails InvalidASCIICodes, gets the fixed title
            // without a file name.
            if (Project.FilePath == null || Project.FilePath == "" || Project.InvalidASCIICodes(filetmpname))
            {
                Title = "Lanravio Project PPM 2027; Lean Project Managment";
            }
            else
            {
                Title = "Lanravio Project PPM 2027: " + System.IO.Path.GetFileNameWithoutExtension(Project.FilePath);
            }
            Tr_activities2.Desvincular();
            // The gantt panel is unbound only for a wizard-created project or one with no activity
            // list; in every case it is rebound later by SetProject.
            if (Variables.NewWizard || Project.AllActivites == null)
                pn_gantt.Desvincular();
            pn_gantt.SelectedResources = null;
            SelectedResources.Clear();
            pn_lob.Desvincular();
            pn_control.Desvincular();
            if (Proyect != null)
                if (Proyect != Project)
                    Proyect.CleanWorkSpace();


            Tr_activities2.SetProyect(Project);
            pl_relationships.SetProject(Project);
            pn_gantt.SetCalendars(Project.Calendars);
            pn_calendar.SetProject(Project);
            pl_resources.SetProject(Project);

            LoadSettings();
            dg_departments.ItemsSource = Project.Departments;
            dg_areas.ItemsSource = Project.Areas;
            dg_leves.ItemsSource = Project.Levels;
            dg_phases.ItemsSource = Project.Phases;
            dg_responsibles.ItemsSource = Project.Responsibles;
            dg_zones.ItemsSource = Project.Zones;
            cb_responsibles_department.ItemsSource = Project.Responsibles;
            cb_departmens_responsible.ItemsSource = Project.Departments;
            cb_responsibles_areas.ItemsSource = Project.Responsibles;
            cb_responsibles_zones.ItemsSource = Project.Responsibles;
            cb_base_line.ItemsSource = Project.BaseLines;
            pn_properties.SetProject(Project);
            pn_gantt.SetProject(Project);
            pn_lob.SetProject(Project);
            pn_budget.SetProject(Project);
            Tr_activities2.SetGantt(pn_gantt, pn_lob);
            pn_WBS2.SetProject(Project);
            pn_project_resources.SetProject(Project);
            cb_nr_chapter.ItemsSource = Project.Chapters;
            // Proyect is still null only on the first load, so the scroll, viewport and
            // new-activity handlers are hooked once instead of being added again on each reload.
            if (Proyect == null && Tr_activities2.treeGrid.InternalGrid != null)
            {
                ScrollInfo = Tr_activities2.treeGrid.InternalGrid.VScrollBar;
                ScrollInfo.ValueChanged += VScrollBar_ValueChanged;
                pn_gantt.ViewPortChanged += ViewPortChanged;
                pn_budget.ViewPortChanged += ViewPortChanged;
                pn_control.ViewPortChanged += ViewPortChanged;
                Tr_activities2.NewActivity += NewActivity;
            }
            // Assigned only after all panels are bound, because the checks above need it to still
            // hold the previous project.
            Proyect = Project;
            pl_bim.CurrentDate = Proyect.ProjectStart;
            GanttPanel.DataContext = Proyect;
            // A background image is applied only when the path is non-empty.
            if (Project.BackGroundImagePath != null)
                if (Project.BackGroundImagePath != "")
                    pn_lob.SetBackground(Project.BackGroundImagePath);
        }
        #endregion
        #endregion
    }
}
