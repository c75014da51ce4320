/*
 * Routes the main window's single import/export command to one of several import or export paths,
 * chosen by the string command parameter of the clicked ribbon item. Most branches set the global
 * ImportFileType and IsCostsDataBase flags, ask for a file or call an external reader, and then
 * pass the result to the activity tree. That hand-off happens either directly or through a
 * non-modal selection window whose Assign_From_DataBase event calls back into this window. View
 * flags are captured before the branch runs and restored afterwards, together with clearing
 * Processing. The schedule-file import scans custom fields on a BackgroundWorker, so it finishes
 * in a completion callback after this method has returned.
 */
namespace Smart
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Media;
    using System.Windows;
    using System.Windows.Threading;
    using Microsoft.Windows.Controls.Ribbon;
    using Smart.Dialogos;
    using Smart.Objetos;

    public partial class MainWindow
    {
        private void ImportExternalFile(object sender, RoutedEventArgs e)
        {
            // Refuses to start while a 4D playback, a general task or an IFC task is running. Any
            // branch below can replace project data, so running two at once is not allowed. Only
            // the 4D case adds a suffix to the warning text.
            if (Smart.Objetos.Variables.IFC_Play4D || Smart.Objetos.Variables.Processing || Smart.Objetos.Variables.IsProcessing_IFC)
            {
                SystemSounds.Asterisk.Play();
                var textMessage = Lanravio.Properties.Resources.Lanravio_is_processing;
                if (Smart.Objetos.Variables.IFC_Play4D)
                {
                    textMessage += " a 4D Simulation.";
                }

                MessageBox.Show(textMessage, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string pOPT = "";

            // The option string comes from CommandParameter on either a ribbon application-menu
            // item or a ribbon button. Any other sender, or a null sender, leaves pOPT empty, so
            // no branch matches and only the trailing resets run. A CommandParameter that is not a
            // string makes the cast throw.
            if (sender != null)
            {
                var menuItem = sender as RibbonApplicationMenuItem;
                if (menuItem != null)
                {
                    pOPT = (string)((System.Windows.Controls.MenuItem)menuItem).CommandParameter;

                }

                var ribbonButton = sender as RibbonButton;
                if (ribbonButton != null)
                {
                    pOPT = (string)((System.Windows.Controls.Button)ribbonButton).CommandParameter;
                }
            }

            // These two flags are saved here and written back at the end of the method, because
            // the loading calls in the branches may change them.
            var showOnlyNodes = Smart.Objetos.Variables.WBS_ShowOnlyNodes;
            var ifcShowSingle = Smart.Objetos.Variables.IFC_ShowSingle;

            // Reads a cost database through the external processor for the current project. The
            // selection window opens only when the processor returns a project with at least one
            // activity or resource. It is non-modal, so chosen items arrive later through
            // Assign_From_DataBase rather than in this method.
            if (pOPT == "MultiFox_Excel")
            {
                Smart.Objetos.Variables.IsCostsDataBase = true;
                Smart.Objetos.Variables.ImportFileType = "MultiFox Web";
                try
                {
                    Smart.Objetos.Variables.DDBB_Currency = "COP";
                    Smart.Objetos.Variables.Processing = true;
                    var datos = Lanravio.Objetos.Process_MultiFox_Web.ProcesarMultiFoxWeb(Proyect);
                    if (datos.Project != null)
                    {
                        // An empty result with a non-null project opens no window and shows no
                        // message.
                        if (datos.Activities.Count() > 0 || datos.Resources.Count() > 0)
                        {
                            var win = new ActivitySelect_From_DataBase(
                                new BC3LoadResult()
                                {
                                    Activities = datos.Activities,
                                    Resources = datos.Resources,

                                },
                                "MultiFox Azure", datos.Project);
                            win.Assign_From_DataBase += Assign_From_DataBase;
                            win.Show();
                        }
                    }
                    else
                    {
                        Smart.Objetos.Variables.Processing = false;
                    }
                }
                catch (Exception err)
                {
                    MessageBox.Show(err.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (pOPT == "S10")
            {
                Smart.Objetos.Variables.IsCostsDataBase = true;
                Smart.Objetos.Variables.ImportFileType = "S10";

                Microsoft.Win32.OpenFileDialog dlgS10 = new Microsoft.Win32.OpenFileDialog();
                dlgS10.Title = "S10 Excel File Import";
                dlgS10.Filter = "S10 Excel File (.xlsx)|*.xlsx";
                if (dlgS10.ShowDialog().GetValueOrDefault())
                {
                    Smart.Objetos.Variables.DDBB_Currency = "PEN";
                    LoadS10File(dlgS10.FileName);
                }
            } 
            else if (pOPT == "S10apu")
            {
                Smart.Objetos.Variables.Processing = true;
                Smart.Objetos.Variables.IsCostsDataBase = true;
                Smart.Objetos.Variables.ImportFileType = "S10APU";

                Microsoft.Win32.OpenFileDialog dlgS10 = new Microsoft.Win32.OpenFileDialog();
                dlgS10.Title = "S10 Excel File Import";
                dlgS10.Filter = "S10 Excel File (.xlsx)|*.xlsx";
                if (dlgS10.ShowDialog().GetValueOrDefault())
                {
                    Smart.Objetos.Variables.DDBB_Currency = "PEN";
                    LoadS10APUFile(dlgS10.FileName);
                }
            }
            else if (pOPT == "Sinapi")
            {
                Smart.Objetos.Variables.IsCostsDataBase = true;
                Smart.Objetos.Variables.ImportFileType = "Sinapi";
                Microsoft.Win32.OpenFileDialog dlg2 = new Microsoft.Win32.OpenFileDialog();
                dlg2.Title = "Sinapi Excel File Import";
                dlg2.Filter = "Sinapi Excel File (.xlsx)|*.xlsx";
                if (dlg2.ShowDialog().GetValueOrDefault())
                {
                    LoadSinapiFile(dlg2.FileName);
                }
            }
            else if (pOPT == "EDIFICAR")
            {
                Smart.Objetos.Variables.IsCostsDataBase = true;
                Smart.Objetos.Variables.ImportFileType = "Edificar";
                var win = new Lanravio.Dialogos.ImportEdificar_DB();
                win.ShowDialog();
                if (win.result != null)
                {
                    Tr_activities2.AddDDActivity(win.result);
                }

                return;
            }
            else if (pOPT == "EDIFICAR WEB")
            {
                Smart.Objetos.Variables.IsCostsDataBase = true;
                Smart.Objetos.Variables.ImportFileType = "Edificar WEB";
                Smart.Objetos.Variables.Processing = true;

                var datos = Lanravio.Objetos.Process_Edificar_Web.Procesar_EdificarWeb();
                // A null ProjectName means nothing was loaded, and the branch then does nothing
                // more.
                if (datos.ProjectName != null)
                {
                    if (datos.Activities.Count() > 0 || datos.Resources.Count() > 0)
                    {
                        var win = new ActivitySelect_From_DataBase(
                            new BC3LoadResult()
                            {
                                Activities = datos.Activities,
                                Resources = datos.Resources,

                            },
                            "Edificar Web", datos.ProjectName);
                        win.Assign_From_DataBase += Assign_From_DataBase;
                        win.Show();
                    }

                    // Renames fixed chapter positions after a successful read. The chapter list
                    // must hold at least eleven entries, or the index at 10 throws.
                    Proyect.Chapters[4].Name = "Auxiliares";
                    Proyect.Chapters[5].Name = "Varios";
                    Proyect.Chapters[10].Name = "No definido";
                }
            }
            else if (pOPT == "PROJECT" || pOPT == "PRIMAVERA")
            {
                Smart.Objetos.Variables.IsCostsDataBase = false;
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

                if (pOPT == "PROJECT")
                {
                    Smart.Objetos.Variables.ImportFileType = "MS" +
                                                             " Project";
                    dlg.Title = "MS Project File Import";
                    dlg.Filter = " MS Project Files (*.mpx, *.mpp, *.mspdi, *.xml)|*.mpx;*.mpp;*.mspdi;*.xml";
                }

                else if (pOPT == "PRIMAVERA")
                {
                    Smart.Objetos.Variables.ImportFileType = "Primavera";
                    dlg.Title = "Primavera File Import";
                    dlg.Filter = "Primavera Files (*.xer, *.xml, *.prx)|*.xer;*.xml;*.prx";
                }


                // When there are unsaved changes, "Yes" runs SaveAs before the picker opens. Any
                // other answer continues without saving.
                if (Smart.Objetos.Variables.IsNeededToSaveProject)
                {
                    var result = MessageBox.Show(Lanravio.Properties.Resources.Save_Changes, "Lanravio Project", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        SaveAs(null, null);
                    }
                    else
                    {
                        if (result == MessageBoxResult.Cancel)
                        {
                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                            return;
                        }
                    }
                }

                var dlg_res = dlg.ShowDialog();

                string path;
                DialogoProgreso dp;
                net.sf.mpxj.ProjectFile prjFle;
                List<string> custom;
                Lanravio.Dialogos.FileImportOptions opt;
                // Every step after the picker runs asynchronously. The progress dialog is created
                // here on the UI thread, the field scan runs on a worker, and option selection
                // plus the actual import happen in RunWorkerCompleted.
                if (dlg_res.GetValueOrDefault())
                {
                    path = dlg.FileName;

                    try
                    {
                        opt = null;
                        custom = new List<string>();
                        prjFle = null;
                        dp = new DialogoProgreso("Importing " + pOPT + " file.", "Importing file: " + System.IO.Path.GetFileName(path), false)
                        {
                            ReportaProgreso = true,
                        };
                        var bw_opt = new System.ComponentModel.BackgroundWorker
                        {
                            WorkerReportsProgress = false,
                        };

                        // DoWork runs off the UI thread, so showing the progress dialog goes
                        // through the dispatcher. Invoke blocks until the dialog is visible, and
                        // only then does the scan start.
                        bw_opt.DoWork += (sender1, e1) =>
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                dp.SetOwner();
                                dp.Show();
                                dp.agragar_linea("Lanravio is processing the file: " + System.IO.Path.GetFileName(dlg.FileName));
                            }, DispatcherPriority.Render);
                            // GetCustomFields fills the captured custom list and returns the
                            // parsed mpxj project file. Both are read later by the completion
                            // handler, which the BackgroundWorker raises only after DoWork has
                            // returned.
                            prjFle = Lanravio.Objetos.FileImporter.GetCustomFields(path, custom);
                        };

                        // RunWorkerCompleted is raised on the thread that started the worker, here
                        // the UI thread, so it can open modal dialogs and touch the tree directly.
                        bw_opt.RunWorkerCompleted += (sender1, e1) =>
                        {
                            // A file the scan could not read gets the message of the catch below.
                            if (e1.Error != null)
                            {
                                dp.Close();
                                MessageBox.Show(Lanravio.Properties.Resources.Error_importing_the_file__Invalid_Format, Lanravio.Properties.Resources.Import_error, MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                            // The options dialog lets the user pick which fields supply activity
                            // IDs and names. The custom-ID choice is enabled only when the scan
                            // found at least one custom field.
                            opt = new Lanravio.Dialogos.FileImportOptions(custom, prjFle);
                            opt.rb_ID_custom.IsEnabled = custom.Count > 0;
                            opt.Topmost = true;
                            dp.Close();
                            opt.ShowDialog();
                            // Closing the options dialog without confirming abandons the import
                            // with no message.
                            if (opt != null && !opt.ContinueImport)
                            {
                                return;
                            }

                            // The already-parsed project file is passed in together with the
                            // chosen ID and name fields. A null result is reported as an invalid
                            // format.
                            Smart.Objetos.Proyect datos = Lanravio.Objetos.FileImporter.ImportFile(path, false, prjFle, opt.field_ID, opt.field_Name);

                            if (datos == null)
                            {
                                MessageBox.Show(Lanravio.Properties.Resources.Error_importing_the_file__Invalid_Format, Lanravio.Properties.Resources.Import_error, MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }

                            MessageBox.Show(Lanravio.Properties.Resources.Dialog_Alert_Import_Project_Primavera_Text_1, Lanravio.Properties.Resources.Warning, MessageBoxButton.OK, MessageBoxImage.Information);
                            // Only the "PROJECT" source clears the currency. A "PRIMAVERA" import
                            // keeps whatever currency was set before.
                            if (pOPT == "PROJECT")
                            {
                                Variables.DDBB_Currency = "";
                            }

                            // Activities are added in depth-first order along with the imported
                            // project they came from.
                            Tr_activities2.AddDDActivity(datos.DepthFirstOrderNodes(), datos);
                        };

                        // RunWorkerAsync returns at once. The flag restoration at the end of this
                        // method therefore runs before the file is imported, and exceptions thrown
                        // inside the worker or its callback never reach the catch below.
                        bw_opt.RunWorkerAsync();
                    }
                    catch (Exception ex)
                    {
                        App.SendErrorReport("(Controloada)20261108 - " + System.DateTime.Now.ToString() + " - " + ex.Message + " - " + ex.Source + "\r\n" + ex.StackTrace);
                        System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Error_importing_the_file__Invalid_Format, Lanravio.Properties.Resources.Import_error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
            else if (pOPT == "EXPORTPROJECT" || pOPT == "EXPORTPRIMAVERA")
            {
                if (!Smart.Objetos.Variables.Permiteguardar)
                {
                    if (Smart.Objetos.Variables.Status == Smart.Objetos.Variables.ValidationStatus.ExpiredTrial)
                    {
                        MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1,
                            Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                    else
                    {
                        MessageBox.Show(((Lanravio.Properties.Resources.License_Error_Text_1) + ("\n")) + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    ValidateLicense(false);
                    return;
                }

                // The project name becomes the suggested file name, with "/" swapped for "-"
                // because a slash is not valid in a Windows file name. For example, "Tower A/B" is
                // suggested as "Tower A-B".
                var dlgE = new Microsoft.Win32.SaveFileDialog { FileName = Proyect.Name.Replace("/", "-") };
                if (pOPT == "EXPORTPROJECT")
                {
                    Smart.Objetos.Variables.ImportFileType = "MS" +
                                                             " Project";
                    dlgE.Title = "MS Project File Export";
                    dlgE.Filter = " XML MS Project Files (*.xml)|*.xml";
                }
                else
                {
                    Smart.Objetos.Variables.ImportFileType = "Primavera P6";
                    dlgE.Title = "Primavera P6 File Export";
                    dlgE.Filter = "XML Primavera  Files (*.xml)|*.xml";
                }

                if (dlgE.ShowDialog().GetValueOrDefault())
                {
                    var path = dlgE.FileName;
                    try
                    {

                        // The "EXPORTPROJECT" path writes directly. The other path first asks for
                        // export options and cancels quietly when the options dialog returns Res
                        // false.
                        if (pOPT == "EXPORTPROJECT")
                        {
                            Lanravio.Objetos.FileImporter.Export_XML_MSProject(path, Proyect);
                        }
                        else
                        {
                            var dlg2 = new Smart.Dialogos.ExportPrimaveratOptions(Proyect);
                            dlg2.ShowDialog();
                            if (!dlg2.Res)
                            {
                                return;
                            }

                            // The project ID text and the checkbox and radio states are passed
                            // through as read from the dialog. Those states are nullable booleans,
                            // so an indeterminate box arrives as null.
                            Lanravio.Objetos.FileImporter.XML_Primavera_P6(path, Proyect, dlg2.tb_Prj_ID.Text, dlg2.cb_WBS.IsChecked, dlg2.cb_Activities.IsChecked,
                                dlg2.cb_Resources.IsChecked, dlg2.rb_OnlyResInUse.IsChecked, dlg2.rb_AllResources.IsChecked, dlg2.cb_ResAssigt.IsChecked);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The caption is built from ImportFileType, which this branch set above,
                        // so it names the chosen export format.
                        MessageBox.Show(ex.Message, Smart.Objetos.Variables.ImportFileType + " Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        throw;
                    }
                }
            }
            else if (pOPT == "LANRAVIO_SELECTION")
            {
                Smart.Objetos.Variables.IsCostsDataBase = true;
                Smart.Objetos.Variables.ImportFileType = "Lanravio Project";


                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "Lanravio Project Package (.smartp)|*.smartp";

                if (dlg.ShowDialog().GetValueOrDefault())
                {


                    try
                    {
                        DialogoProgreso dp = new DialogoProgreso(Lanravio.Properties.Resources.Cleaning, Lanravio.Properties.Resources.Wizard_Remove_7, false)
                        {
                            ReportaProgreso = true,
                        };
                        dp.Show();
                        dp.agragar_linea("Xx");

                        // LoadFromXml reports to the progress dialog while it runs. The dialog is
                        // closed right after the call returns, but an exception skips that Close
                        // and goes to the catch.
                        var res = Proyect.LoadFromXml(dlg.FileName, dp, true, true);
                        dp.Close();

                        if (res != null)
                        {
                            // Drops index entries whose key no longer matches any activity of the
                            // current project. The walk runs from the last position to the first,
                            // so removing the entry at position i does not move the entries still
                            // waiting at lower positions.
                            for (int i = Smart.Objetos.Variables.ActivityIndex.Count() - 1; i >= 0; i--)
                            {
                                var item = Smart.Objetos.Variables.ActivityIndex.ElementAt(i);
                                if (!Proyect.AllActivites.Any(x => x.Id == item.Key))
                                {
                                    Smart.Objetos.Variables.ActivityIndex.Remove(item.Key);
                                }
                            }

                            List<ActivityNode> lAux_an = res.DepthFirstOrderNodes();

                            foreach (ActivityNode an in lAux_an)
                            {
                                // TempId starts as a copy of Id. When the Id ends with a "@(...)"
                                // group, the text from the last "@(" to the end is taken. For
                                // example, "A12@(1)" gives "@(1)", which is removed so TempId
                                // becomes "A12", while "A12@(2)" stays unchanged. Replace removes
                                // every "@(1)" in the string, not just the trailing one.
                                an.TempId = an.Id;
                                string tmpId = "";
                                if (an.TempId.Contains("@(") && an.TempId.EndsWith(")"))
                                {
                                    int ini = an.TempId.LastIndexOf("@(");
                                    int fin = an.TempId.Length;

                                    tmpId = an.TempId.Substring(ini, fin - ini);

                                    if (tmpId == "@(1)")
                                    {
                                        an.TempId = an.TempId.Replace(tmpId, "");
                                    }
                                }


                                // Each imported node's Id is also removed from the global activity
                                // index.
                                Smart.Objetos.Variables.ActivityIndex.Remove(an.Id);
                            }

                            // Builds a resource map across all chapters of the loaded package.
                            // When the same ID appears in several chapters, the first one met is
                            // kept and later ones are skipped.
                            var ress = new Dictionary<string, Smart.Objetos.Resource>();

                            foreach (Smart.Objetos.Chapter chEle in res.Chapters)
                            {
                                foreach (Smart.Objetos.Resource recEle in chEle.Resources)
                                {
                                    if (!ress.ContainsKey(recEle.ID))
                                    {
                                        ress.Add(recEle.ID, recEle);
                                    }
                                }
                            }

                            BC3LoadResult result = new BC3LoadResult();
                            result.Activities = lAux_an;
                            result.Resources = ress;
                            // The selection window inherits the currency stored in the loaded
                            // package.
                            Variables.DDBB_Currency = res.tmpCurrency;
                            var win = new ActivitySelect_From_DataBase(result, "Lanravio",
                                dlg.FileName);
                            win.Assign_From_DataBase += Assign_From_DataBase;
                            win.Show();
                        }
                        else
                        {
                            MessageBox.Show(Lanravio.Properties.Resources.Error_importing_the_file__Invalid_Format, Lanravio.Properties.Resources.Import_error, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        App.SendErrorReport("(Controloada)20261108 - " + System.DateTime.Now.ToString() + " - " + ex.Message + " - " + ex.Source + "\r\n" + ex.StackTrace);
                        System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Error_importing_the_file__Invalid_Format, Lanravio.Properties.Resources.Import_error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
            else if (pOPT == "LANRAVIO_TODO")
            {
                Smart.Objetos.Variables.IsCostsDataBase = true;
                Smart.Objetos.Variables.ImportFileType = "Lanravio Project";

                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.Filter = "Lanravio Project Package (.smartp)|*.smartp";

                if (dlg.ShowDialog().GetValueOrDefault())
                {
                    DialogoProgreso dp = new DialogoProgreso(Lanravio.Properties.Resources.Opening_Lanravio, Lanravio.Properties.Resources.Reading_project + ": " + System.IO.Path.GetFileNameWithoutExtension(dlg.FileName), false);
                    dp.Show();

                    try
                    {
                        // LoadFromXml may overwrite WBS_ShowOnlyNodes, so its value is saved
                        // before the call and written back after it. The histogram flag is re-read
                        // from its checkbox, and .Value throws if that checkbox is in the
                        // indeterminate state.
                        var viewNodeOption = Smart.Objetos.Variables.WBS_ShowOnlyNodes;
                        var res = Proyect.LoadFromXml(dlg.FileName, dp, true);
                        Smart.Objetos.Variables.Histogram_ShowHistogram = this.cb_EVM_HISTOGRAM_Mode.IsChecked.Value;
                        Smart.Objetos.Variables.WBS_ShowOnlyNodes = viewNodeOption;

                        if (res == null)
                        {
                            MessageBox.Show(Lanravio.Properties.Resources.Error_importing_the_file__Invalid_Format, Lanravio.Properties.Resources.Import_error, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            // Pairs current and incoming IFC models whose file names match once
                            // the extension is dropped. For example, "Tower.ifc" and
                            // "Tower.ifczip" both reduce to "Tower" and count as the same model.
                            var duplicados = from item1 in Proyect.IFCModels
                                             join item2 in res.IFCModels on System.IO.Path.GetFileNameWithoutExtension(item1.Name) equals System.IO.Path.GetFileNameWithoutExtension(item2.Name)
                                             select item1;

                            if (duplicados.ToList().Count > 1)
                            {
                                MessageBox.Show("One or more of the imported IFC models already exist in the current project:", Lanravio.Properties.Resources.Import_error, MessageBoxButton.OK, MessageBoxImage.Error);
                                dp.Close();
                                return;
                            }

                            List<ActivityNode> lAux_an = res.DepthFirstOrderNodes();

                            // Every imported node and its direct sub-activities get new global IDs
                            // from the shared counter, so they cannot clash with IDs already in
                            // the project. Deeper levels are not renumbered here.
                            foreach (ActivityNode an in lAux_an)
                            {
                                an.GlobalId = Smart.Objetos.Variables.NextGlobalId();
                                foreach (var item in an.SubActivities)
                                {
                                    item.GlobalId = Smart.Objetos.Variables.NextGlobalId();
                                }
                            }

                            Smart.Objetos.Variables.DDBB_Currency = res.tmpCurrency;
                            Smart.Objetos.Variables.IsCostsDataBase = false;
                            // The loadComplete callback holds the steps that need the tree filled
                            // first: refreshing the line-of-balance panel, warning when the
                            // current IFC model is federated, and updating dependent quantities.
                            this.Tr_activities2.AddDDActivity(lAux_an, res, loadComplete: loadResult =>
                            {
                                pn_lob.UpdatePanel();
                                if (Proyect.IFCModel != null)
                                {
                                    if (Proyect.IFCModel.IsFederated)
                                    {
                                        MessageBox.Show(Lanravio.Properties.Resources.MergeCuerpo, Lanravio.Properties.Resources.MergeTitulo, MessageBoxButton.OK, MessageBoxImage.Warning);
                                    }
                                }

                                ActualizarCandidadesDependientes();
                            });                        

                            // Models named "Federated" are skipped. The rest are added with their
                            // embedded flag preserved.
                            foreach (var item in res.IFCModels.Where(x => x.Name != "Federated"))
                            {
                                Proyect.AddIFCFile(item, item.Embedded);
                            }

                            // ItemsSource is cleared and then set again because giving the same
                            // collection reference back to the combo box would not make it rebind.
                            this.pl_BIMObjects.cb_models.ItemsSource = null;
                            this.pl_BIMObjects.cb_models.ItemsSource = Proyect.IFCModels;
                        }
                    }
                    catch (Exception ex)
                    {
                        App.SendErrorReport("(Controloada)20261108 - " + System.DateTime.Now.ToString() + " - " + ex.Message + " - " + ex.Source + "\r\n" + ex.StackTrace);
                        System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Error_importing_the_file__Invalid_Format, Lanravio.Properties.Resources.Import_error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }


                    // The progress dialog is closed after both success and a caught exception. The
                    // duplicate-model return above closes it itself.
                    dp.Close();
                }
            }
            else if (pOPT == "BRIDGE")
            {
                Smart.Objetos.Variables.IsCostsDataBase = true;
                Smart.Objetos.Variables.ImportFileType = "Bridge";

                var win = new Lanravio.Dialogos.ImportBridge();
                win.ShowDialog();
                if (win.result != null)
                {
                    Tr_activities2.AddDDActivity(win.result);
                }

            }

            else if (pOPT == "PUNIFIER")
            {
                Smart.Objetos.Variables.IsCostsDataBase = true;
                Smart.Objetos.Variables.ImportFileType = "Primavera Unifier";

                try
                {
                    Smart.Objetos.Variables.DDBB_Currency = "COP";
                    Smart.Objetos.Variables.Processing = true;
                    var datos = Lanravio.Objetos.Process_PUnifier.Procesar_PUnifier();
                    if (datos.Project != null)
                    {
                        if (datos.Activities.Count() > 0 || datos.Resources.Count() > 0)
                        {
                            var win = new ActivitySelect_From_DataBase(
                                new BC3LoadResult()
                                {
                                    Activities = datos.Activities,
                                    Resources = datos.Resources,

                                },
                                "Primavera Unifier", datos.Project);
                            win.Assign_From_DataBase += Assign_From_DataBase;
                            win.Show();
                        }
                    }
                }
                catch (Exception err)
                {
                    MessageBox.Show(err.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            else if (pOPT == "Other")
            {
                Smart.Objetos.Variables.IsCostsDataBase = false;
                Smart.Objetos.Variables.ImportFileType = "MultiFox";
                Microsoft.Win32.OpenFileDialog dlgOther = new Microsoft.Win32.OpenFileDialog();
                dlgOther.Title = "Other Excel File Import";
                dlgOther.Filter = "Other Excel File (.xlsx)|*.xlsx";
                if (dlgOther.ShowDialog().GetValueOrDefault())
                {
                    LoadOtherExcelFile(dlgOther.FileName);
                }
            }
            // The view flags captured at the start are restored and Processing is cleared for
            // every branch that reaches this point. Branches that return early skip this block,
            // and so does the early exit of the asynchronous schedule import.
            Smart.Objetos.Variables.Histogram_ShowHistogram = this.cb_EVM_HISTOGRAM_Mode.IsChecked.Value;
            Smart.Objetos.Variables.WBS_ShowOnlyNodes = showOnlyNodes;
            Smart.Objetos.Variables.IFC_ShowSingle = ifcShowSingle;
            Smart.Objetos.Variables.Processing = false;
        }
    }
}
