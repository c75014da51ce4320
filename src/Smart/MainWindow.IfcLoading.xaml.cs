/*
 * Runs what follows a project load and adds IFC models from a local file, from the server dialog
 * or through the import wizard. GridActivies_ProjectLoadComplete resets the views, decides whether
 * the stored model is reopened and checks server links, then hands the model to pl_bim.OpenFile or
 * calls PostLoadUpdate. Each add path goes through IFC_IndexingOptions, which opens the file into
 * Proyect.IFCStore and shows the indexing dialog; a false result clears Proyect.IFCModel.
 * Proyect.IFCModel holds the model being loaded. Variables.Processing, IFC_Play4D and
 * IsProcessing_IFC block the entry points. Variables.IsWizard and BIMServerResult connect
 * LoadIFC_BIMServer to Wizard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Smart.Objetos;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;
using Lanravio.BIMserver.api;
using Lanravio.Dialogos;
using BIMserverAPI;
using Cursors = System.Windows.Forms.Cursors;

namespace Smart
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs after a project's activities have loaded. It resets the views, then either opens a
        /// model through pl_bim.OpenFile or calls PostLoadUpdate. Variables.Can_Load_IFC is set
        /// back to true on both the normal path and the error path.
        /// </summary>
        void GridActivies_ProjectLoadComplete()
        {
            Tr_activities2.SelectMain();
            GoToProjectStart(null, null);
            pn_graph.SetProject(Proyect);
            pn_gantt.UpdateDeadLine();

            // The field shows the day before ProjectFinish, so a finish on the 11th displays the
            // 10th. DateTime.MinValue means there is no finish date and leaves the field empty.
            if (Proyect.ProjectFinish > DateTime.MinValue)
                pn_calendar.tb_ProjectFinishDate.Text = Proyect.ProjectFinish.AddDays(-1).ToShortDateString().ToString(CultureInfo.CurrentCulture);
            else
                pn_calendar.tb_ProjectFinishDate.Text = "";

            // A loaded project starts with look-ahead off. The project value, the date picker, the
            // checkbox and the Gantt marker are cleared together so they agree.
            Proyect.ProjectLookAhead = null;
            dp_lookAhead.SelectedDate = null;
            dp_lookAhead.IsEnabled = false;
            cb_LookAhead.IsChecked = false;
            pn_gantt.UpdateLookAhead();

            pn_gantt.AdjustCanvasSize();
            pn_lob.AdjustCanvasSize();

            #region IFC3D

            // Outside the wizard, the model is kept only when the project has more than one model
            // and the user answers Yes. With a single model, or after No, Proyect.IFCModel becomes
            // null and the open branch below is skipped.
            if (Proyect.IFCModel != null && !Variables.Create_Proyect_From_Wizard)
            {
                if (Proyect.IFCModels.Count > 1)
                {
                    MessageBoxResult msj = MessageBox.Show(Lanravio.Properties.Resources.IFC_Load_1 + Environment.NewLine + Lanravio.Properties.Resources.IFC_Load_2, Lanravio.Properties.Resources.IFC_Load_0, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (msj == MessageBoxResult.No)
                        Proyect.IFCModel = null;
                }
                else
                    Proyect.IFCModel = null;                
            }                
            pl_BIMObjects.SetProject(Proyect);
            // Errors collected while loading are shown as one warning before any model is opened.
            if (Proyect.LoadErrors != "")
                MessageBox.Show(Proyect.LoadErrors, Lanravio.Properties.Resources.Load_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
            // Both conditions must hold for a model to open. Can_Load_IFC is set back to true
            // afterwards in every outcome.
            if (Proyect.IFCModel != null && Variables.Can_Load_IFC)
            {
                if (Proyect.IFCModel.LinkType.Equals(IFCModel.LinkTypes.BimServer))
                {
                    System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
                    string projectName = "";
                    // The connect dialog opens only when the current project path query reports an
                    // error. The path read after it becomes the folder prefix of the model file.
                    if (BIMserverAPIWrapper.getAbsoluteCurrentProjectPath().type==BIMserverAPIResponseType.ERROR)
                    {
                        BIMServerCenter BimServerCenter = new BIMServerCenter(BIMServerCenter.Option.Connect, Proyect);
                        BimServerCenter.ShowDialog();
                    }                        
                    projectName= BIMserverAPIWrapper.getAbsoluteCurrentProjectPath().responseText;
                    // The stored File is relative to the server project folder here, so this
                    // prepends that folder.
                    Proyect.IFCModel.File = projectName + "\\" + Proyect.IFCModel.File;
                    System.Windows.Forms.Cursor.Current = Cursors.Default;
                }
                else
                {
                    try
                    {
                        // The check covers every model in the federation, not only the current
                        // one. One REST-linked model is enough to require a login, even when
                        // Proyect.IFCModel is local.
                        bool isBimServerRest = Proyect.IFCModels.Any(x => x.LinkType == IFCModel.LinkTypes.BimServerRest);
                        if (isBimServerRest && !Lanravio.BIMserver.api.BIMSCRestAPI.Instance.IsSessionValid())
                        {
                            // If the user closes the login dialog without logging in, the session
                            // stays invalid. The else branch below then throws, and the catch
                            // turns that into an error message.
                            Lanravio.Dialogos.BIMServerCenterRest BimServerCenter = new Lanravio.Dialogos.BIMServerCenterRest(Lanravio.Dialogos.BIMServerCenterRest.Option.Login);
                            BimServerCenter.ShowDialog();
                            BimServerCenter.Close();
                        }                          
                        if (isBimServerRest && Lanravio.BIMserver.api.BIMSCRestAPI.Instance.IsSessionValid())
                        {
                            // OBTAIN UPDATED STATUS OF MODELS
                            Lanravio.Dialogos.BIMServerCenterRest.UpdateFlags[] flags = Lanravio.Dialogos.BIMServerCenterRest.ValidateModels(Proyect.IFCModels);
                            // flags is read in parallel with Proyect.IFCModels, so flags[i]
                            // describes IFCModels[i]. For example, flags [Outdated, other,
                            // Missing] selects models 0 and 2; every other flag value is skipped.
                            List<IFCModel> modelsToUpdate = new List<IFCModel>();
                            for (int i = 0; i < flags.Length; i++)
                            {
                                if (flags[i] == Lanravio.Dialogos.BIMServerCenterRest.UpdateFlags.Outdated || flags[i] == Lanravio.Dialogos.BIMServerCenterRest.UpdateFlags.Missing)
                                {
                                    modelsToUpdate.Add(Proyect.IFCModels[i]);
                                }
                            }
                            // UPDATE OUTDATED/MISSING MODELS IF NEEDED
                            if (modelsToUpdate.Count()>0)
                            {
                                // Only the outdated or missing models go to the update dialog.
                                // Afterwards, if the session is still valid, only the reference of
                                // the current model is refreshed.
                                Lanravio.Dialogos.BIMServerCenterRest BimServerCenter = new Lanravio.Dialogos.BIMServerCenterRest(Lanravio.Dialogos.BIMServerCenterRest.Option.UpdateModels, modelsToUpdate);
                                BimServerCenter.ShowDialog();
                                if(Lanravio.BIMserver.api.BIMSCRestAPI.Instance.IsSessionValid())
                                    Lanravio.BIMserver.api.BIMSCRestAPI.Instance.UpdateModelReference(Proyect.IFCModel);
                            }
                        }
                        else if(isBimServerRest)
                        {
                            throw new Exception("You must first log into your BimServer account..");
                        }
                    }
                    catch(Exception ex)
                    {
                        // Any exception from the login, validation or update steps ends here, not
                        // only the one thrown above. The model is dropped and the post-load work
                        // runs without it. Because this path returns early, it repeats the closing
                        // steps from the end of the method itself.
                        MessageBox.Show(ex.Message, "BIMServer.Center Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Proyect.IFCModel = null;
                        // error handling, canceling BIM model importation etc. 
                        PostLoadUpdate();
                        Variables.Can_Load_IFC = true;
                        pl_BIMObjects.textBoxcurrentmodel.Text = "";
                        pn_Histograms.UpdateLienVisuals();
                        return;
                    }                   
                }                
                // On this path PostLoadUpdate is not called from this method.
                pl_bim.OpenFile(Proyect.IFCModel);
            }
            else PostLoadUpdate();

            Variables.Can_Load_IFC = true;
            // The current-model box is cleared only when no model is being opened.
            if (Proyect.IFCModel == null)
                pl_BIMObjects.textBoxcurrentmodel.Text = "";
            pn_Histograms.UpdateLienVisuals();
            #endregion
        }

        /// <summary>
        /// Refreshes the panels that depend on the whole project once loading ends. LastAppend is
        /// reset to 0 before the histograms receive it, and the base-line state is cleared before a
        /// new one is picked. Variables.Processing is cleared either at once or, on the first run,
        /// through the worker.
        /// </summary>
        void PostLoadUpdate()
        {
            pn_gantt.LastAppend = 0;
            pn_Histograms.AdjustCanvasSize();
            pn_budget.UpdateGrid(true, true);

            ShowBaseLine_Checked(null, null);
            BaseLineRep = null;
            BaseLine = null;
            cb_base_line.SelectedValue = null;

            pn_control.SetProject(Proyect);
            pn_Histograms.SetProject(Proyect, pn_gantt.LastAppend);
            // After the reset above, a project with base lines gets the first one selected.
            // BaseLine_SelectionChanged is called by hand so the same code runs as for a user
            // choice.
            if (cb_base_line.SelectedValue == null && Proyect.BaseLines.Count > 0)
            {
                BaseLine = null;
                cb_base_line.SelectedValue = Proyect.BaseLines[0];
                BaseLine_SelectionChanged(null, null);
            }
            UpdateEVMVisuals(null, null);
            // #8400
            if (IsStart)
            {
                // IsStart is cleared first, so the worker is created only on the first pass
                // through this method.
                IsStart = false;
                BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
                worker.DoWork += (sender, e) => {
                };
                worker.ProgressChanged += (sender, e) => {
                    // UserState carries a tab name. A name not listed here selects no tab, and a
                    // non-string value makes the cast throw.
                    switch ((string) e.UserState)
                    {
                        case "ti_panel_gantt":
                            ti_panel_gantt.IsSelected = true;
                            break;
                        case "ti_panel_lob":
                            ti_panel_lob.IsSelected = true;
                            break;
                        case "ti_panel_graph":
                            ti_panel_graph.IsSelected = true;
                            break;
                        case "ti_calendars":
                            ti_calendars.IsSelected = true;
                            break;
                        case "ti_budget":
                            ti_budget.IsSelected = true;
                            break;
                        case "ti_EMV":
                            ti_EMV.IsSelected = true;
                            break;
                    }
                };
                // RunWorkerCompleted is raised through the synchronization context captured by
                // RunWorkerAsync. Started from the UI thread, Processing is therefore cleared in a
                // later dispatcher cycle, after this method and the calls below have finished.
                worker.RunWorkerCompleted += (sender, e) => {
                        Variables.Processing = false;
                };
                worker.RunWorkerAsync();
            }
            else
            {
                Variables.Processing = false;
            }

            // These two calls run on both branches, right after the worker starts or after
            // Processing is cleared.
            ValidateModels();
            ValidateLicense(false);
        }

        private void CloseAplication(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Menu handler for a local IFC file. When e is null the call is programmatic: the path is
        /// taken from sender.ToString() and no dialog is shown, since result starts as true. A
        /// cancelled dialog gives false and nothing is loaded.
        /// </summary>
        private void LoadIFC_Local(object sender, RoutedEventArgs e)
        {
            // #8400
            if (Variables.Processing || Variables.IFC_Play4D || Variables.IsProcessing_IFC)
            {
                SystemSounds.Asterisk.Play();
                return;
            }

            bool? result = true;
            string NewFileName = "";

            if (e != null)
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "IFC Files|*.ifc;*.ifczip"
                };
                result = dlg.ShowDialog();
                NewFileName = dlg.FileName;
            }
            else NewFileName = sender.ToString();

            Variables.IsWizard = false;
            if (result == true)            
                LoadIFC_Local(NewFileName);            
        }

        /// <summary>
        /// Adds a local file as a new federated model. The file is refused if a model of the same
        /// name exists or if the indexing step fails; otherwise it is opened and the project is
        /// marked as changed.
        /// </summary>
        private void LoadIFC_Local(string FileName)
        {
            // #8400
            if (Variables.Processing || Variables.IFC_Play4D || Variables.IsProcessing_IFC)
            {
                SystemSounds.Asterisk.Play();
                string msg = Lanravio.Properties.Resources.Lanravio_is_processing;
                if (Variables.IFC_Play4D)
                    msg += " a 4D Simulation.";
                MessageBox.Show(msg, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ListtasksLink.Clear();

            // Model names are file names without their extension. "C:\a\Tower.ifc" and
            // "D:\b\Tower.ifczip" both give "Tower", so the second one is refused.
            if (Proyect.IFCModels.Any(x => x.Name == Path.GetFileNameWithoutExtension(FileName)))
            {
                MessageBox.Show(Lanravio.Properties.Resources.IFC_Error_Duplicated_Name + ":\n\t• [" + Path.GetFileNameWithoutExtension(FileName) + "]", Lanravio.Properties.Resources.IFC_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IFCManagerOptions_Changed(null, null);

            // Proyect.IFCModel must be set before IFC_IndexingOptions, because that method reads
            // the file path from it. On failure it is set back to null.
            Proyect.IFCModel = new IFCModel { File = FileName, InFederattion = true };

            if (!IFC_IndexingOptions())
            {
                Proyect.IFCModel = null;
                return;
            }

            /// #7643 wizard not use pl_bim.OpenFile
            Variables.Create_Proyect_From_Wizard = false;

            // Only a model that was actually opened marks the project as needing a save. The
            // earlier returns leave IsNeededToSaveProject as it was.
            pl_bim.OpenFile(Proyect.IFCModel);
            Variables.IsNeededToSaveProject = true;
        }

        private void LoadIFC_BIMServer(object sender, RoutedEventArgs e)
        {
            // #8400
            if (Variables.Processing || Variables.IFC_Play4D || Variables.IsProcessing_IFC)
            {
                SystemSounds.Asterisk.Play();
                return;
            }
            Variables.IsWizard = false;
            // The casts throw an InvalidCastException if sender is not a Button or the parameter
            // is not a string. A null parameter is passed on and maps to ProjectSelection.
            string command = (string)((Button)sender).CommandParameter;
            LoadIFC_BIMServer(command);
        }
        /// <summary>
        /// Shows the server dialog and turns its selection into a model. BIMServerResult reports to
        /// Wizard whether an IFC model was accepted. With Variables.IsWizard set, the method stops
        /// after the indexing dialog and leaves opening to the wizard.
        /// </summary>
        private void LoadIFC_BIMServer(string command)
        {
            BIMServerCenter.Option modeOpcion;
            switch (command)
            {
                case "Connection":
                    modeOpcion = BIMServerCenter.Option.Connect;
                    break;
                case "SelectProject":
                    modeOpcion = BIMServerCenter.Option.ProjectSelection;
                    break;
                case "LinkModel":
                    modeOpcion = BIMServerCenter.Option.ProjectSelection;
                    break;
                case null:
                    modeOpcion = BIMServerCenter.Option.ProjectSelection;
                    break;
                default:
                    modeOpcion = BIMServerCenter.Option.Connect;
                    break;
            }
            // The BIMServerCenter.Option value is passed to BIMServerCenterRest.Option through its
            // integer value. Both enums must keep matching numbers for Connect and
            // ProjectSelection, or the REST dialog opens in another mode.
            BIMServerCenterRest dialogo = new BIMServerCenterRest((BIMServerCenterRest.Option)((int)modeOpcion));
            dialogo.ShowDialog();

            if (dialogo.SelectedFile != null)
            {
                // The extension comes from the lowercased path, so "Plan.IFC" gives ".ifc" and
                // matches. Only .ifc and .ifczip files are treated as models.
                if (Path.GetExtension(dialogo.SelectedFile.ToLower()) == ".ifc" || Path.GetExtension(dialogo.SelectedFile.ToLower()) == ".IFC" || Path.GetExtension(dialogo.SelectedFile.ToLower()) == ".ifczip" || Path.GetExtension(dialogo.SelectedFile.ToLower()) == ".IFCZIP")
                {
                    if (Proyect.IFCModels.Any(x => x.Name == Path.GetFileNameWithoutExtension(dialogo.SelectedFile)))
                    {
                        MessageBox.Show(Lanravio.Properties.Resources.IFC_Error_Duplicated_Name + "\n\t• [" + Path.GetFileNameWithoutExtension(dialogo.SelectedFile) + "]", Lanravio.Properties.Resources.IFC_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                        BIMServerResult = false;
                        return;
                    }
                    // The model records the dialog's update time and link id together with the
                    // path and the REST link type.
                    Proyect.IFCModel = new IFCModel { File = dialogo.SelectedFile, LinkType = IFCModel.LinkTypes.BimServerRest, InFederattion = true, ServerUpdateDate = dialogo.UpdatedDateTime, LinkId=dialogo.LinkId };

                    if (!IFC_IndexingOptions())
                    {
                        BIMServerResult = false;
                        Proyect.IFCModel = null;
                        return;
                    }
                    // In wizard mode the method returns before opening the model and before
                    // setting the save flag at the end.
                    if (Variables.IsWizard)
                    {
                        BIMServerResult = true;
                        return;
                    }
                    /// #7643 wizard not use pl_bim.OpenFile
                    Variables.Create_Proyect_From_Wizard = false;
                    pl_bim.OpenFile(Proyect.IFCModel);
                    BIMServerResult = true;
                    ValidateModels();
                }
                else
                {
                    // Any other file type is saved to disk instead of being loaded. The filter is
                    // built from the extension, so ".pdf" gives "PDF files (*.pdf)|*.pdf".
                    SaveFileDialog dialog2 = new SaveFileDialog();
                    string ext = Path.GetExtension(dialogo.SelectedFile);

                    dialog2.Filter = ext.ToUpper().TrimStart('.') + " files (*" + ext + ")|*" + Path.GetExtension(dialogo.SelectedFile);
                    dialog2.ShowDialog();

                    // Cancelling the save dialog leaves FileName empty and returns without
                    // changing BIMServerResult. Otherwise the copy overwrites an existing target
                    // file.
                    if (dialog2.FileName == "")
                        return;
                    File.Copy(dialogo.SelectedFile, dialog2.FileName, true);
                    // no continuar ..
                    BIMServerResult = false;
                }
            }
            else
                BIMServerResult = false;
            // Reached after an opened model, a copied file or an empty selection. The duplicate,
            // indexing-failure and wizard returns skip it.
            Variables.IsNeededToSaveProject = true;
        }
        /// <summary>
        /// Import wizard. IsWizard is set before the busy check, so it stays true even when the
        /// wizard is refused. The wizard clears the selection and runs the phase 1 dialog. It then
        /// gets an IFC source into a placeholder model and runs the indexing options. Finally it
        /// either builds a new project around the model or opens the model in the current one.
        /// </summary>
        private void Wizard(object senderi, RoutedEventArgs ei)
        {
            Variables.IsWizard = true;

            // #8400
            if (Variables.Processing || Variables.IFC_Play4D || Variables.IsProcessing_IFC)
            {
                SystemSounds.Asterisk.Play();
                string msg = Lanravio.Properties.Resources.Lanravio_is_processing;
                if (Variables.IFC_Play4D)
                    msg += " a 4D Simulation.";
                MessageBox.Show(msg, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            #region Limpieza de datos del proyecto
            tc_central.SelectedIndex = 0;
            ListtasksLink.Clear();
            Variables.Create_Proyect_From_Wizard = false;
            pl_BIMObjects.textBoxcurrentmodel.Text = "";
            // First() throws if the project has no activities.
            SelectedActivity(Proyect.AllActivites.First(), null);
            #endregion limpieza.
            var dialogo = new WizardImport_Phase_1();
            dialogo.ShowDialog();
            if (!dialogo.Result)
                return;
            // The save prompt applies only to the "new" option, and only when there are unsaved
            // changes. Cancel, or a save that does not happen, aborts the whole wizard.
            if ((bool)dialogo.rb_New.IsChecked)
                if (Variables.IsNeededToSaveProject)
                {
                    MessageBoxResult result = MessageBox.Show(Lanravio.Properties.Resources.Save_Changes, Lanravio.Properties.Resources.Lanravio, MessageBoxButton.YesNoCancel);
                    if (result == MessageBoxResult.Yes)
                        SaveAs(null, null);
                    if (result == MessageBoxResult.Cancel || result == MessageBoxResult.Yes && Variables.IsNeededToSaveProject)
                    {
                        System.Windows.Forms.Cursor.Current = Cursors.Default;
                        return;
                    }
                }
            /// Opcion Ifc source 
            Proyect.IFCModel = new IFCModel { InFederattion = true };
            //Reemplazo de archivo idfc
            if (!Variables.WizardFromLocal)
            {
                // With IsWizard true, this call returns after its own indexing dialog without
                // opening anything. A failed indexing there sets Proyect.IFCModel to null, which
                // the next check catches.
                LoadIFC_BIMServer((string)null);
                if (Proyect.IFCModel == null)
                {
                    return;
                }
                if (BIMServerResult)
                {
                    //Reemplazo
                    Proyect.IFCModel.File = Proyect.IFCModel.File;
                    // The name is the file name without its extension, so "Site.ifczip" gives
                    // "Site".
                    Proyect.IFCModel.Name = Path.GetFileNameWithoutExtension(Proyect.IFCModel.File);
                    Proyect.IFCModel.LinkType = IFCModel.LinkTypes.BimServerRest;
                    Proyect.IFCModel.LinkId = Proyect.IFCModel.LinkId;
                    // #12144 Se force comportamiento por defecto de los codigos Apu.. en el Wizard.
                    if (Variables.NewWizard)
                    {
                        Variables.Assign_BIM_Elements_By_Id = false;
                        Variables.OrganizeByLevels = false;
                        Variables.OrganizeBySubActivities = false;
                        Variables.OrganizeByActivityLevels = false;
                        Variables.IFC_AutoACodesByClassAndType = false;
                    }
                }
                else
                {
                    Proyect.IFCModel = null;
                    return;
                }
            }
            // Si no usar IFC Desde BimServer cargar
            else 
            {
                OpenFileDialog op = null;
                op = new OpenFileDialog { Filter = "IFC Files|*.ifc;*.ifczip" };
                if (op != null && op.ShowDialog() == true)
                {
                    // This gives the file name without its extension, so "C:\m\Block A.ifc" gives
                    // "Block A". The duplicate check below is skipped when Variables.NewWizard is
                    // set.
                    var pruebanew = System.IO.Path.GetFileNameWithoutExtension($"{System.IO.Path.GetFileName(op.FileName)}");
                   
                    // Comprobar que el archivo no esta duplicado
                    if (Proyect.IFCModels.Any(x => x.Name == pruebanew) && !Variables.NewWizard)
                    {
                        MessageBox.Show(Lanravio.Properties.Resources.IFC_Error_Duplicated_Name + ":\n\t• [" + pruebanew + "]", Lanravio.Properties.Resources.IFC_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                        Proyect.IFCModel = null;
                        return;
                    }
                    //#12414 se agrego el reemplazo de la propiedad Files, se agrego porque en caso de que traiga nulo este petaria. 
                    Proyect.IFCModel.File = op.FileName;
                    Proyect.IFCModel.Name = Path.GetFileNameWithoutExtension(op.FileName);
                }
                else { Proyect.IFCModel = null; return; }

            }

            // IsIndexed is set on the new model and on every model already in the project.
            Proyect.IFCModel.IsIndexed = true;

            foreach (IFCModel item in Proyect.IFCModels)
            {
                item.IsIndexed = true;
            }

            //#9409
            if (pl_BIMObjects.tc_properties.Items.Count > 0)
            {
                pl_BIMObjects.tc_properties.Items.Clear();
            }
            /// #9793 Cambio de orden en codigos
            if (!IFC_IndexingOptions())
            {
                // A cancelled or failed indexing step ends the wizard with no current model.
                Proyect.IFCModel = null;
                return;
            }

            #region Limpieza
            // For a new project, the global settings are reset and a fresh Proyect filled by
            // DemoData is given the model and its opened IfcStore before LoadProject. Otherwise
            // the model is opened inside the current project.
            if (Variables.NewWizard)
            {
                Variables.Gantt_Show_BaseLine = false;
                this.cb_Show_BaseLine.IsChecked = false;
                Variables.Reset();
                Proyect PR = new Proyect();
                PR.DemoData();
                PR.IFCModel = Proyect.IFCModel;
                PR.IFCStore = Proyect.IFCStore;
                LoadProject(PR);
            }
            else
            {
               pl_bim.OpenFile(Proyect.IFCModel);
            }
            #endregion
            pl_BIMObjects.SetProject(Proyect);
        }
        /// <summary>
        /// Opens the file of Proyect.IFCModel into Proyect.IFCStore and shows the indexing options
        /// dialog. It returns the dialog's Result, or false when the file cannot be opened.
        /// Proyect.IFCModel must be non-null with File set. A missing model throws inside the try
        /// and is reported in the same way.
        /// </summary>
        private bool IFC_IndexingOptions() {

            if (pl_BIMObjects.tc_properties.Items.Count > 0)
            {
                pl_BIMObjects.tc_properties.Items.Clear();
            }

            // The store is cleared first, so a failed open leaves null instead of the previous
            // model's store.
            Proyect.IFCStore = null;

            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;

            // #8415 moximiento del IfcStore para que esté en memoria cuando se busque tareas el edificio 
            // (no demorar la carga hasta mostrar la pestaña.)
            try { Proyect.IFCStore = IfcStore.Open(Proyect.IFCModel.File); Proyect.IFCModel.Name = Path.GetFileNameWithoutExtension(Proyect.IFCModel.File); }
            catch (System.Exception ex)
            {
                //#9973
                System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, ex.Message, Lanravio.Properties.Resources.Error_loading_the_IFC_Models, MessageBoxButton.OK, MessageBoxImage.Error);
                // The cursor is reset here because the early return skips the reset below.
                System.Windows.Forms.Cursor.Current = Cursors.Default;
                return false;
            }
            System.Windows.Forms.Cursor.Current = Cursors.Default;

            // The dialog receives every IIfcClassification instance from the opened store, and its
            // radio buttons and checkbox start from the values in Variables.
            IFCIndexingOptions indexingOptionsDialog = new IFCIndexingOptions(Proyect.IFCStore.Instances.OfType<IIfcClassification>(), Proyect)
            {
                rb_schema_criterion = { IsChecked = Variables.IFC_AutoACodes_Positional },
                rb_sep_char_criterion = { IsChecked = !Variables.IFC_AutoACodes_Positional },
                cb_Add_ACodeMarcaBloque = { IsChecked = Variables.IFC_Add_ACodeMarcaBloque },
                rb_Add_Bloque_AsActivity = { IsChecked = Variables.IFC_ACodeMarcaBloqueAsActivity },
                rb_Add_Bloque_AsChapter = { IsChecked = !Variables.IFC_ACodeMarcaBloqueAsActivity },
            };
            // The block-mark suffix defaults to the model name, for example "Tower" for Tower.ifc.
            // It is shown in tb_Sufix so the user can edit it.
            Variables.IFC_ACodeMarcaBloque = Proyect.IFCModel.Name;
            indexingOptionsDialog.tb_Sufix.Text = Variables.IFC_ACodeMarcaBloque;
            indexingOptionsDialog.cb_Add_ACodeMarcaBloque.Visibility = Visibility.Visible;
            indexingOptionsDialog.tb_Sufix.Visibility = Visibility.Visible;
            indexingOptionsDialog.rb_Add_Bloque_AsActivity.Visibility = Visibility.Visible;
            indexingOptionsDialog.rb_Add_Bloque_AsChapter.Visibility = Visibility.Visible;
            indexingOptionsDialog.ShowDialog();

            return indexingOptionsDialog.Result;
        }
    }
}
