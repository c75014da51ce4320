/*
 * Handles activity selection, background session work and top-level window commands for the main
 * window. SelectedActivity rebuilds the shared selection lists in Variables
 * (SelectedactivitiesNodes, then ChildSelectedActivities) and then gives the chosen activity to
 * each panel in a fixed order. DelayedSaveAsync writes backup folders under AppDataFolder\Smart
 * that CheckForTemporalFiles later offers to pack into a project file before it deletes them.
 * License and version checks do their work on a BackgroundWorker and touch the UI only in
 * RunWorkerCompleted. The remaining handlers cover keyboard shortcuts, the language switch, ribbon
 * buttons, assigning BIM quantities to the selected final activities and highlighting tab groups.
 */
using ClosedXML.Excel;
using Lanravio.Properties;
using Smart.Dialogos;
using Smart.Objetos;
using Smart.UI;
using Syncfusion.Windows.Controls.Cells;
using Syncfusion.Windows.Controls.Grid;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Smart
{
    public partial class MainWindow : Window
    {
        /// <summary>
        ///  Seleccionamos la actividad en la tabla de la izquierda y en el resto de las tablas si es una actividad valida
        /// </summary>
        ///
        /// <param name="Activity"></param>
        ///
        private void SelectedActivity(Activity Activity, Resource res = null)
        {
            // A null activity returns at once, so no panel and no selection list is changed.
            if (Activity == null)
            {
                return;
            }

            // ActivitySelected is set before the multi-select logic below, which may replace it
            // with another activity that is still selected.
            ActivitySelected = Activity;

            // The resources grid is only synced when the activity is final and already in its
            // items; any other activity clears that grid's selection.
            if (Activity.IsFinal && pn_project_resources.dg_act.Items.Contains(Activity))
            {
                pn_project_resources.dg_act.SelectedItem = Activity;
                pn_project_resources.dg_act.ScrollIntoView(Activity);
            }
            else
            {
                pn_project_resources.dg_act.UnselectAll();
            }

            // A click that came from the tree grid takes the grid's own selection as the list. Any
            // other source builds the list here by toggling and then clears the grid selection so
            // it can be rebuilt below.
            if (Tr_activities2.ComesFromTreeGrid)
            {
                Variables.SelectedactivitiesNodes = Tr_activities2.GetSelectedActivities();
            }
            else
            {
                // Without Ctrl held, the click replaces the whole selection instead of adding to
                // it.
                if (!(Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
                {
                    Variables.SelectedactivitiesNodes.Clear();
                }

                //Quita la actividad seleccionada de la lista si ya estaba seleccionada
                if (!Variables.SelectedactivitiesNodes.Contains(ActivitySelected))
                {
                    // Example: with [A] selected, Ctrl+click on B gives [A, B]; a second
                    // Ctrl+click on B removes it and A becomes the current activity again.
                    Variables.SelectedactivitiesNodes.Add(ActivitySelected);
                }
                else if (Variables.SelectedactivitiesNodes.Count > 1)
                {
                    // The last remaining activity is never removed by clicking it again, so the
                    // list cannot become empty here.
                    Variables.SelectedactivitiesNodes.Remove(ActivitySelected);
                    // The local parameter is reassigned too, so every panel below receives the
                    // last remaining activity rather than the one just clicked.
                    ActivitySelected = Variables.SelectedactivitiesNodes.Last();
                    Activity = ActivitySelected;
                }
                // The tree grid selection is emptied here and refilled from
                // ChildSelectedActivities a few lines below.
                Tr_activities2.treeGrid.InternalGrid.SelectedNodes.Clear();
            }

            // The Alt state is read at the moment of selection and stored in a global flag that
            // other code reads.
            Variables.ShowWaterFall = (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt));

            // ChildSelectedActivities is rebuilt from scratch on every selection;
            // GetChildSelectedActivities is called once for each selected activity and fills this
            // shared list.
            Variables.ChildSelectedActivities.Clear();
            foreach (Activity act in Variables.SelectedactivitiesNodes)
            {
                Proyect.GetChildSelectedActivities(act);
            }
            // LockUpdate is true only while the matching nodes are added to the grid selection and
            // is set back to false right after the loop.
            Tr_activities2.LockUpdate = true;
            foreach (GridTreeNode Node in Tr_activities2.treeGrid.InternalGrid.Nodes)
            {
                if (Variables.ChildSelectedActivities.Contains(Node.Item))
                {
                    Tr_activities2.treeGrid.InternalGrid.SelectedNodes.Add(Node);
                }
            }
            Tr_activities2.LockUpdate = false;
            // If IFC object matching has not finished, _manualResetEvent is reset before the BIM
            // panel gets the activity and set again afterwards, so threads waiting on that event
            // block for the duration of the assignment.
            if (Variables.IFC_MatchingObjectsCompleted)
            {
                pl_bim.SelectedActivity = Activity;
            }
            else
            {
                //Bloqueamos los eventos
                _manualResetEvent.Reset();
                pl_bim.SelectedActivity = Activity;
                //Liberamos los eventos
                _manualResetEvent.Set();
            }

            // The same activity is then passed to each panel in turn; the order follows the
            // statements below.
            pn_properties.SelectedActivity = Activity;
            Tr_activities2.SelectActivity(Activity);

            // show: true draws the selection background for this activity in the Gantt panel.
            pn_gantt.Show_Selection_Background(Activity, show: true);

            pn_budget.SelectActivity(Activity);

            pn_control.SelectActivity(Activity);

            // The resource is set before the activity. res defaults to null, which clears the
            // resource selection on a plain activity click.
            pl_resources.SelectedResource = res;
            pl_resources.SelectedActivity = Activity;

            pn_lob.SelectedActivity = Activity;

            pn_calendar.SelectedActivity = Activity;

            pl_relationships.SelectedActivity = Activity;

            pl_BIMObjects.ActivitySelected = Activity;

            pn_graph.SelectedActivity = Activity;
            // The graph panel needs this explicit update call after its SelectedActivity property
            // is set.
            pn_graph.UpdateSelectedActivity();

            pn_Histograms.SelectedActivity = Activity;

            pn_WBS2.SelectedActivity = Activity;

            // Activity.Index is used as the tree grid row index, and the grid scrolls only when
            // that row is hidden and the index is above 0.
            if (!Tr_activities2.treeGrid.InternalGrid.IsRowVisible(Activity.Index) && Activity.Index > 0)
            {
                RowColumnIndex ActivityId = new RowColumnIndex
                {
                    RowIndex = Activity.Index
                };
                // Any error from scrolling is swallowed so that the rest of the selection still
                // completes.
                try
                {
                    Tr_activities2.treeGrid.InternalGrid.ScrollInView(ActivityId);
                }
                catch { }
            }
            // The BIM objects quantity combo is refreshed only after the panel has received the
            // new activity.
            pl_BIMObjects.Update_QttySelectBy_cb_subact();

            // The reassign-activity dialog may be null; the null-conditional call then skips it.
            pn_gantt.dg_reasignar_actividad?.SeleccionarActividad(ActivitySelected);
        }

        /// <summary>
        /// Saves a backup copy in the background without blocking the UI, only while saving is
        /// allowed (Variables.Permiteguardar), as every other save.
        /// </summary>
        private void DelayedSaveAsync()
        {
            if (!Variables.Permiteguardar) { return; }
            // Only creating and starting the task sit inside this try; an exception thrown inside
            // the task body does not reach this handler.
            try
            {
                // The backup is written with this thread's culture, as a normal save is.
                var uiCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // The task is built with the constructor and started explicitly further down, so
                // it runs on a thread-pool thread.
                Task bg_qsave = new Task(() =>
                {
                    // The culture captured from the calling thread is applied on the worker thread
                    // before anything is written.
                    System.Threading.Thread.CurrentThread.CurrentCulture = uiCulture;
                    // IsSaving is polled every 200 ms with no timeout, so the backup waits for as
                    // long as another save is running.
                    while (true)
                    {
                        //Si no está grabando sale del boble
                        if (!Variables.IsSaving) { break; }
                        //Si está grabando espera 200 ms
                        System.Threading.Thread.Sleep(200);
                    }
                    //Guarda el proyecto en el fichero temporal
                    string rest_dir = Path.GetTempFileName();
                    // GetTempFileName creates an empty temporary file, and only its file name is
                    // reused as a unique folder name. Example: a temp file named tmp1A2B.tmp leads
                    // to AppDataFolder\Smart\tmp1A2B.tmp\main.smart.
                    string main_dir = Path.Combine(Path.Combine(Variables.AppDataFolder, "Smart" + Path.DirectorySeparatorChar.ToString() + Path.GetFileName(rest_dir)), "main.smart");
                    // CreateDirectory creates the backup folder and the Smart parent folder when
                    // either is missing.
                    Directory.CreateDirectory(Path.GetDirectoryName(main_dir));
                    // CheckForTemporalFiles treats one of these folders as recoverable only when
                    // it holds both main.smart and Settings.xml.
                    Proyect.Save(main_dir, false);
                });
                //Ejecuta el backup
                bg_qsave.Start();
            }
            catch (Exception eq)
            {
                // This dialog appears only when setting up or starting the task fails, and it is
                // shown on the calling thread.
                System.Windows.MessageBox.Show(eq.Message, Lanravio.Properties.Resources.Dialog_Backup_file_error_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Comprueba si hay datos en el directorio temporal para recuperar.
        /// </summary>
        private void CheckForTemporalFiles()
        {
            try
            {
                //Miramos si hay Backups en el directorio temporal para ofrecer recuperarlos
                string txt;

                // The path is built by plain concatenation, so AppDataFolder has to end with a
                // separator; DelayedSaveAsync reaches the same folder through Path.Combine.
                string Smart_dir = Variables.AppDataFolder + @"Smart";
                // With no Smart folder the method returns here, which also skips the .plx and log
                // cleanup further down.
                if (!Directory.Exists(Smart_dir)) { return; }

                DirectoryInfo di = new DirectoryInfo(Variables.AppDataFolder);
                DirectoryInfo sdi = new DirectoryInfo(Smart_dir);
                // The LINQ query is deferred, so the directory is enumerated again on each use:
                // the search loop, Count, First and the deletion loop.
                var di_array = from directoryInfo in sdi.EnumerateDirectories()
                               orderby directoryInfo.CreationTime descending
                               select directoryInfo;
                string tmp_fullpath = "";
                // Folders are visited newest first, and the first one that holds both main.smart
                // and Settings.xml is the one offered for recovery.
                foreach (DirectoryInfo d in di_array)
                {
                    if (File.Exists(d.FullName + "\\main.smart") && File.Exists(d.FullName + "\\Settings.xml"))
                    {
                        tmp_fullpath = d.ToString(); break;
                    }
                }
                Task.WaitAll();
                if (di_array.Count() > 0 && tmp_fullpath != "")
                {
                    DateTime tmpdatetime = di_array.First().CreationTime;
                    // The prompt joins four resource strings and the creation time, which is
                    // formatted with the current culture.
                    txt = "";
                    txt += Lanravio.Properties.Resources.Dialog_Project_Files_Recovery_Text_1;
                    txt += " " + tmpdatetime.ToString();
                    txt += " " + Lanravio.Properties.Resources.Dialog_Project_Files_Recovery_Text_2;

                    txt += "\n" + Lanravio.Properties.Resources.Dialog_Project_Files_Recovery_Text_3;
                    txt += "\n\n" + Lanravio.Properties.Resources.Dialog_Project_Files_Recovery_Text_4;

                    // Dispatcher.Invoke is synchronous, so the backup folders are deleted only
                    // after the user has answered and any zip has been written.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // MessageBoxOptions.DefaultDesktopOnly shows the box on the default
                        // desktop.
                        if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, txt, Lanravio.Properties.Resources.Dialog_Project_Files_Recovery_Cap, MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Yes)
                        {
                            //Recover file
                            Microsoft.Win32.SaveFileDialog openFileDialog1 = new Microsoft.Win32.SaveFileDialog()
                            {
                                FileName = "RecoveredProject",
                                DefaultExt = ".smartp",
                                Filter = "Lanravio Project (.smartp)|*.smartp"
                            };

                            // Cancelling the save dialog recovers nothing, and the backup folders
                            // are still deleted below.
                            if (openFileDialog1.ShowDialog() == true)
                            {
                                ICSharpCode.SharpZipLib.Zip.FastZip fastZip = new ICSharpCode.SharpZipLib.Zip.FastZip();
                                tmp_fullpath = Smart_dir + "\\" + tmp_fullpath;
                                // FastZip.CreateZip packs the whole backup folder recursively,
                                // with no file filter, into the .smartp file the user picked.
                                fastZip.CreateZip(openFileDialog1.FileName, tmp_fullpath, true, null);
                            }
                        }
                    }, DispatcherPriority.Render);
                }
                //Borra todos los resultados
                foreach (DirectoryInfo d in di_array)
                {
                    // Every backup folder is deleted whether or not the user recovered one; a
                    // folder that cannot be deleted is skipped silently.
                    try { Directory.Delete(d.FullName, true); }
                    catch { }
                }

                //Limpia los ficheros temporales LanravioXXX.plx, no deberian quedar, pero por si acaso
                foreach (FileInfo fileInfo in di.EnumerateFiles())
                {
                    // Only files directly inside AppDataFolder with the .plx extension are
                    // deleted, and any failure is ignored.
                    if (Path.GetExtension(fileInfo.ToString()) != ".plx") { continue; }
                    try { File.Delete(fileInfo.FullName); }
                    catch { }
                }
                //Borra el fichero log_error.txt si han pasado 30 dias
                string log_file = Variables.AppDataFolder + "log_error.txt";
                // Example: a log last written 31 days ago is deleted, and one written 29 days ago
                // is kept. For a missing file, GetLastWriteTime returns a very early default time,
                // so the delete is attempted; File.Delete does not throw for a missing file.
                if (File.GetLastWriteTime(log_file).AddDays(30) < DateTime.Today)
                {
                    try { File.Delete(log_file); }
                    catch { }
                }
            }
            catch (Exception er)
            {
                // Any exception that escapes the inner try blocks ends all remaining cleanup and
                // is shown as a recovery error.
                System.Windows.MessageBox.Show(this, er.Message, Lanravio.Properties.Resources.Dialog_file_recovery_error_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Comprueba la licencia, mostrando la pantalla LicenseActivation si no está activa, esto permite actualizar el estado de la licencia sin necesidad de salir del programa.
        /// </summary>
        /// <param name="show"></param>
        public static void ValidateLicense(bool show = false)
        {
            // The activation window is created on the calling thread, because it is shown later
            // from RunWorkerCompleted.
            LicenseActivation la = new LicenseActivation();
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            // InitValidation runs on a pool thread; Variables.Status is read only after it
            // returns, in the completion handler.
            worker.DoWork += delegate (object sender, DoWorkEventArgs e) { la.InitValidation(); };
            worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                try
                {
                    // RunWorkerCompleted runs on the thread that called RunWorkerAsync when that
                    // thread has a WPF synchronization context, so the window's controls can be
                    // updated here.
                    la.UpdateControls();

                    //Si no tiene licencia válida la muestra por defecto
                    if (Variables.Status != Variables.ValidationStatus.OKProductActivated && Variables.Status != Variables.ValidationStatus.OKTrialPeriod && System.Windows.Application.Current.MainWindow.IsLoaded)
                    {
                        // The dialog opens when the status is neither activated nor trial, or when
                        // show is true, and in both cases only once the main window is loaded; any
                        // exception here is swallowed.
                        la.ShowDialog();
                    }
                    else if (show && System.Windows.Application.Current.MainWindow.IsLoaded)
                    {
                        la.ShowDialog();
                    }
                }
                catch { }
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Llama al validador de licencia desde el enlace del menú.
        /// </summary>
        private void OpenLicenseManager(object sender, RoutedEventArgs e)
        {
            // Passing true makes the activation window open even when the license is already
            // valid.
            ValidateLicense(true);
        }

        /// <summary>
        /// Checks if there is a new version available
        /// </summary>
        private void ValidateVersion()
        {
            BackgroundWorker worker = new BackgroundWorker() { WorkerReportsProgress = false };
            worker.DoWork += (object sender, DoWorkEventArgs e) =>
            {
                bool is_new_version = false;
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create("https://updates.example/versions/2027/version.txt");
                    var response = (HttpWebResponse)request.GetResponse();
                    // The downloaded text is compared with Version as a string, and a result above
                    // zero counts as a newer version.
                    is_new_version = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd().CompareTo(Version) > 0;
                }
                catch { is_new_version = false; }
                e.Result = is_new_version;
            };
            worker.RunWorkerCompleted += (object sender, RunWorkerCompletedEventArgs e) =>
            {
                if ((bool)e.Result)
                {
                    // The new-version button stays visible only while a newer version is reported;
                    // otherwise it is hidden, so it also reflects the latest check.
                    bt_new_version.Visibility = Visibility.Visible;
                    if (System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Lanravio.Properties.Resources.Dialog_New_Version_Text_1 + "\n" + Lanravio.Properties.Resources.Dialog_New_Version_Text_2 + "\n\n" + Lanravio.Properties.Resources.Dialog_New_Version_Text_3 + "\n\n" + Lanravio.Properties.Resources.Dialog_New_Version_Text_4, Lanravio.Properties.Resources.New_Lanravio_project_version, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                        try { Process.Start("https://downloads.example/downloads"); } catch { }
                }
                else
                {
                    bt_new_version.Visibility = Visibility.Hidden;
                }
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Muestra el aviso de nueva versión en el evento click del boton Bt_new_version.
        /// </summary>
        private void NewVersion(object sender, RoutedEventArgs e)
        {
            // This shows the same text as the startup check, but the answer is ignored, so no
            // download page is opened from here.
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Lanravio.Properties.Resources.Dialog_New_Version_Text_1 + "\n" + Lanravio.Properties.Resources.Dialog_New_Version_Text_2 + "\n\n" + Lanravio.Properties.Resources.Dialog_New_Version_Text_3 + "\n\n" + Lanravio.Properties.Resources.Dialog_New_Version_Text_4, Lanravio.Properties.Resources.New_Lanravio_project_version, MessageBoxButton.YesNo, MessageBoxImage.Information);
        }

        private void ChangeLanguage(object sender, RoutedEventArgs e)
        {
            // The clicked menu item's CommandParameter holds a language code string.
            string newLanguage = (string)(sender as MenuItem).CommandParameter;

            string CapText = Lanravio.Properties.Resources.Language_Warning;
            string MsgText1 = Lanravio.Properties.Resources.Language_Warning_txt1;
            string MsgText2 = Lanravio.Properties.Resources.Language_Warning_txt2;

            if (System.Windows.MessageBox.Show(MsgText1 + "\n" + MsgText2, CapText, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                return;

            // SP, PT, CH and DE map to es, pt, zh and de; any other value, including null, falls
            // back to en.
            if (newLanguage == "SP")
            {
                Variables.CurrentLanguage = "es";
            }
            else if (newLanguage == "PT")
            {
                Variables.CurrentLanguage = "pt";
            }
            else if (newLanguage == "CH")
            {
                Variables.CurrentLanguage = "zh";
            }
            else if (newLanguage == "DE")
            {
                Variables.CurrentLanguage = "de";
            }
            else
            {
                Variables.CurrentLanguage = "en";
            }

            // Only the current thread's UI culture and culture change here; text that has already
            // been loaded is not refreshed.
            System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(Variables.CurrentLanguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(Variables.CurrentLanguage);

            // Formats are changed on a clone. Whatever the language, numbers use '.' as the
            // decimal and ',' as the group separator, so 1234.5 with N1 shows as 1,234.5, and the
            // 5th of March shows as 05/03 followed by the year.
            System.Globalization.CultureInfo customCulture = (System.Globalization.CultureInfo)System.Threading.Thread.CurrentThread.CurrentCulture.Clone();
            customCulture.NumberFormat.NumberDecimalSeparator = ".";
            customCulture.NumberFormat.NumberGroupSeparator = ",";
            customCulture.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy"; //Cuidado con mm y MM si son diferentes
            // hh gives a 12-hour clock and tt prints the a.m./p.m. designators set on the next two
            // lines.
            customCulture.DateTimeFormat.ShortTimePattern = "hh:mm:ss tt";
            customCulture.DateTimeFormat.AMDesignator = "a.m.";
            customCulture.DateTimeFormat.PMDesignator = "p.m.";
            System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;

            System.Windows.MessageBox.Show(Lanravio.Properties.Resources.You_Must_Restart, Lanravio.Properties.Resources.Language_changed, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// SelectedCalendar can only be set from inside MainWindow.
        /// </summary>
        public Calendario SelectedCalendar { get; private set; }

        /// <summary>
        /// The handler runs at the preview stage, so the Ctrl shortcuts are seen before focused
        /// controls get the key. Ctrl+F, Ctrl+G and the zoom keys return without setting Handled,
        /// so those events keep routing; O, N, S and R mark the event handled.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl+F opens the find-and-replace layout in name-and-id mode with BIM search
                    // disabled; if BIM was the checked option, Id is checked instead.
                    FindActivity.rb_Id.IsEnabled = true;
                    FindActivity.rb_Name.IsEnabled = true;
                    FindActivity.rb_Description.IsEnabled = true;
                    FindActivity.rb_BIM.IsEnabled = false;
                    FindActivity.rb_BIM.FontWeight = FontWeights.Normal;
                    if (FindActivity.rb_BIM.IsChecked.Value == true) { FindActivity.rb_Id.IsChecked = true; }
                    // Both search boxes and the stored find and replace texts are cleared, so each
                    // Ctrl+F starts a fresh search.
                    FindActivity.rctb_Find1.Document.Blocks.Clear();
                    FindActivity.rctb_Find2.Document.Blocks.Clear();
                    FindActivity.Text_To_Find = "";
                    FindActivity.Text_For_Replace = "";
                    // The search starts from the row before the selected activity, or from the
                    // first row when none is selected, with no earlier match.
                    First_Act_Index = (ActivitySelected?.DisplayIndex ?? 0) - 1;
                    Prev_Act_Index_Match = -1;
                    Current_Act_Index_Match = -1;
                    // A height of 350 together with the replace controls made visible gives the
                    // full find-and-replace layout.
                    FindActivity.Height = 350;
                    FindActivity.tb_Replace.Visibility = Visibility.Visible;
                    FindActivity.cb_CaseSensitive.Visibility = Visibility.Visible;
                    FindActivity.rctb_Find2.Visibility = Visibility.Visible;
                    FindActivity.bt_Replace.Visibility = Visibility.Visible;
                    FindActivity.bt_Replace_All.Visibility = Visibility.Visible;
                    FindActivity.lb_ReplaceBy.Visibility = Visibility.Visible;
                    FindActivity.tb_search.Visibility = Visibility.Visible;
                    FindActivity.Mostrar(FindActivity.SearchTypes.NameAndId);
                    return;
                }
            if (e.Key == Key.G)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    GoToSelectedActivity(null, null);
                    return;
                }
            if (e.Key == Key.O)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    Open(null, null);
                    e.Handled = true;
                    return;
                }
            if (e.Key == Key.N)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    New("Nuevo Forzado", null);
                    e.Handled = true;
                    return;
                }
            if (e.Key == Key.S)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl+S calls SaveAs, not a plain save to the current file.
                    SaveAs(null, null);
                    e.Handled = true;
                    return;
                }
            if (e.Key == Key.OemPlus || e.Key == Key.Add)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Both the main keyboard and the numeric keypad plus and minus keys zoom, by
                    // +1 or -1.
                    ZoomEvent(1);
                    return;
                }
            if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    ZoomEvent(-1);
                    return;
                }
            if (e.Key == Key.R)
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl+R asks whether to enable the resource over-consumption calculation when
                    // it is off. On Yes it recomputes consumption and refreshes the Gantt, the
                    // tree cells, both check boxes, the reassign grid and the histograms.
                    if (!Variables.ComputeOverConsumption && System.Windows.MessageBox.Show("The resource consumption calculation isn´t active." + "\n" + "Do you want to activate it?", "Compute resource consumption.", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        Variables.ComputeOverConsumption = true;
                        Proyect.UpdateResourceConsumption(false);
                        pn_gantt.Actualizar_panel(false);

                        Tr_activities2.treeGrid.InternalGrid.InvalidateCells();
                        cb_Compute_Overconsuption.IsChecked = true;
                        cb_Show_Overconsuption.IsEnabled = true;
                        cb_Show_Overconsuption.IsChecked = true;
                        // The check box click handler is called directly so that its effect
                        // applies just as if the user had clicked it.
                        cb_Show_Overconsuption_Click(null, null);

                        pn_gantt.dg_reasignar_actividad.UpdateGrid();
                        if (pn_Histograms != null && Proyect != null)
                        {
                            pn_Histograms.UpdatePanel();
                        }
                    }
                    // The Gantt switches to the over-consumption view whether the question was
                    // answered Yes or No, or was not asked at all.
                    pn_gantt.GanttMenu_SelectedOption(null, GanttMenu.GanttMenuOptions.ActivityOverconsuption);
                    e.Handled = true;
                    return;
                }
            // Every other key, including Ctrl combinations not listed above, is passed on to the
            // tree grid's own key handler.
            Tr_activities2.TreeGrid_PreviewKeyDown(sender, e);
        }

        private void RibbonButton_Click(object sender, RoutedEventArgs e)
        {
            // Ribbon buttons do nothing during 4D playback or while another process is running.
            if (Variables.IFC_Play4D || Variables.Processing)
            {
                return;
            }
            // IsCostsDataBase is reset before every ribbon action that passes the check above.
            Variables.IsCostsDataBase = false;

            // The button is identified by its localized label, so the comparison uses the resource
            // strings of the current UI language.
            if (((Microsoft.Windows.Controls.Ribbon.RibbonButton)sender).Label == Lanravio.Properties.Resources.Price_Generator)
            {
                try
                {
                    Process.Start("https://www.generadordeprecios.info/");
                }
                catch (Exception err)
                {
                    System.Windows.MessageBox.Show(err.Message, Lanravio.Properties.Resources.Error);
                }
            }
            else if (((Microsoft.Windows.Controls.Ribbon.RibbonButton)sender).Label == Lanravio.Properties.Resources.BC3_File)
            {
                Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "FIBDC Format File (.bc3)|*.bc3"
                };
                bool? result = openFileDialog1.ShowDialog();
                // Processing is set before the result is checked and reset only on cancel; on OK
                // it is still true when LoadBC3File is called.
                Variables.Processing = true;
                if (result == true)
                {
                    LoadBC3File(openFileDialog1.FileName);
                }
                else
                {
                    Variables.Processing = false;
                }
            }
        }

        private void QuantityAssigned(List<CPropertyItem> PropertyItems, List<BimObject> Objects, bool Show_CB_Subactivities)
        {
            // Nothing is assigned when there is no current activity; the dialog also receives
            // every activity selected in the tree.
            if (ActivitySelected == null)
            {
                return;
            }
            List<Activity> LSelected = Tr_activities2.GetSelectedActivities();
            bool AsTotal = false;
            bool AsZeros = false;
            bool is_changed = false;
            // lastproperty carries the previous choice into the dialog and is overwritten below
            // with the new one.
            Quantity_Modify_Properties qmp = new Quantity_Modify_Properties(PropertyItems, Objects, LSelected, ActivitySelected, Show_CB_Subactivities, lastproperty);
            //Por defecto va asignar
            if (!Show_CB_Subactivities)
            {
                qmp.Title = "Modify Assigned Quantities.";
                qmp.bt_assign.Content = "Modify";
            }
            // ShowDialog blocks until the dialog closes; its outcome is then read from AsUnits,
            // AsZeros and SelectedQuantity.
            qmp.ShowDialog();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // There are three outcomes: units or zeros, a named quantity, or neither, which counts
            // as cancel and returns after restoring the cursor.
            if (qmp.AsUnits || qmp.AsZeros) //Asignar Unitaria (por defecto)
            {
                lastproperty = qmp.AsUnits ? "Units" : "Zero";
                // Adjacent items with the same Entity are dropped, and i-- re-checks the same
                // index after each removal. Example: entities [A, A, B, A] become [A, B, A],
                // because only consecutive duplicates are removed.
                for (int i = 1; i < PropertyItems.Count; i++)
                    if (PropertyItems[i].Entity == PropertyItems[i - 1].Entity)
                        PropertyItems.RemoveAt(i--);

                AsTotal = qmp.AsUnits;
                AsZeros = qmp.AsZeros;
                int ActivitiesCount = LSelected.Count;
                for (int i = 0; i < ActivitiesCount; i++)
                {
                    Activity activity = LSelected[i];
                    // Only final activities receive quantities. For each object, a CPropertyItem
                    // is built from its level, IFC entity, assembly code and model.
                    if (activity.IsFinal)
                        for (int j = 0; j < Objects.Count; j++)
                        {
                            // The model name comes from the IFC model whose Id equals the object's
                            // ModelId.
                            string FromModel_name = Proyect.IFCModels.FirstOrDefault(x => x.Id == Objects[j].ModelId).Name;
                            CPropertyItem pi = new CPropertyItem
                            {
                                Name = Objects[j].Level,
                                IfcLabel = Objects[j].xBimModelView.EntityLabel,
                                Entity = Objects[j].xBimModelView.Entity,
                                IsEnabled = false,

                                EntityName = Objects[j].Level,
                                AssemblyCode = Objects[j].AssemblyCode_Con_Marca,
                                ModelId = Objects[j].ModelId,
                                FromModel = FromModel_name
                            };
                            // AddQuantity is called here once per object, and again in the loop
                            // below once for each remaining PropertyItems entry.
                            activity.AddQuantity(pi, AsTotal, AsZeros);

                            int Model_UserDefinedId = Objects[j].xBimModelView.Entity.Model.UserDefinedId;
                            // AssignedObjects keys are "label-modelId", so entity 125 in model 2
                            // gives "125-2"; nested entities are added with the same model id.
                            pl_bim.AssignedObjects.Add(Objects[j].xBimModelView.EntityLabel.ToString() + "-" + Model_UserDefinedId.ToString());
                            foreach (Xbim.Common.IPersistEntity NestedEntity in pl_bim.AddNestedEntities(pi.Entity))
                            {
                                pl_bim.AssignedObjects.Add(NestedEntity.EntityLabel.ToString() + "-" + Model_UserDefinedId.ToString());
                            }
                        }
                }
                is_changed = true;
            }
            else if (qmp.SelectedQuantity != null) //Asignar por unidad
            {
                lastproperty = qmp.SelectedQuantity;
                // Only items whose Name equals the chosen quantity are kept, with i-- making up
                // for each removal. Example: [Area, Volume, Area] with Area chosen becomes [Area,
                // Area].
                for (int i = 0; i < PropertyItems.Count; i++)
                    if (qmp.SelectedQuantity != PropertyItems[i].Name)
                        PropertyItems.RemoveAt(i--);
                // In this branch quantities are assigned per unit, so AsTotal is false and AsZeros
                // keeps its initial false.
                AsTotal = false;
                is_changed = true;
            }
            else
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                return;
            }

            // is_changed is true on both branches that get this far, so this block always runs
            // here.
            if (is_changed)
            {
                foreach (CPropertyItem PropertyItem in PropertyItems)
                {
                    foreach (Activity activity in LSelected.Where(x => x.IsFinal))
                    {
                        PropertyItemAssignment PAssignation = activity.AddQuantity(PropertyItem, AsTotal, AsZeros);
                        // An item with a value of 0 gets an executed percentage of 0, and every
                        // new assignment starts with IsChanged false.
                        if (PropertyItem.DoubleValue == 0)
                        {
                            PAssignation.TpcExecuted = 0;
                        }
                        PAssignation.IsChanged = false;
                    }
                }
                pl_bim.Add_List_CPropertyItems(PropertyItems);
                pl_bim.UpdateGrid();
                // The main 3D group is always cleared; the secondary up and down groups are
                // cleared only when the single view is off.
                pl_bim.m3gMain.Children.Clear();
                if (!Variables.IFC_ShowSingle)
                {
                    pl_bim.m3gSecondaryUp.Children.Clear();
                    pl_bim.m3gSecondaryDown.Children.Clear();
                }
            }
            // When the activity repeats and a subactivity is chosen, the combo index minus one
            // selects it, so index 1 is subactivity 0; its quantity is shown with two decimals.
            if (pl_bim.SelectedActivity != null && pl_bim.SelectedActivity.Repeats > 1 && pl_bim.cb_subActivities.SelectedIndex > 0)
            {
                pl_bim.tx_TotalSubActQuantity.Text = pl_bim.SelectedActivity.GetSubActivity(pl_bim.cb_subActivities.SelectedIndex - 1).Quantity.ToString("0.00");
            }
            pl_bim.Actualiza_Lista_dg_Items();
            pl_bim.Update_Context_Selection();
            // The wait cursor is restored on both exit paths, here and in the cancel branch.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // We need this to prevent TabChange when Grid inside context menu selection changed (Trick)
            if (!(e.Source is TabControl))
            {
                return;
            }
            // Moving from the calendars tab to the Gantt tab refreshes the tree from the project
            // and redraws the Gantt panel.
            if (e.AddedItems.Contains(ti_panel_gantt) && e.RemovedItems.Contains(ti_calendars))
            {
                Tr_activities2.UpdateProyect();
                pn_gantt.Actualizar_panel(true);
            }

            // All five group backgrounds are cleared first, and then the group for the selected
            // tab gets br_grupo_seleccionado. The EMV tab highlights both the progress and the
            // histograms groups.
            g_viewgantt.Background = null;
            g_viewGraph.Background = null;
            g_viewWBS.Background = null;
            g_Progress.Background = null;
            g_histograms.Background = null;
            if (ti_panel_gantt.IsSelected) { g_viewgantt.Background = (System.Windows.Application.Current.Resources["br_grupo_seleccionado"] as SolidColorBrush); }
            if (ti_panel_graph.IsSelected) { g_viewGraph.Background = (System.Windows.Application.Current.Resources["br_grupo_seleccionado"] as SolidColorBrush); }
            if (ti_ws2.IsSelected) { g_viewWBS.Background = (System.Windows.Application.Current.Resources["br_grupo_seleccionado"] as SolidColorBrush); }
            if (ti_EMV.IsSelected) { g_Progress.Background = (System.Windows.Application.Current.Resources["br_grupo_seleccionado"] as SolidColorBrush); g_histograms.Background = (System.Windows.Application.Current.Resources["br_grupo_seleccionado"] as SolidColorBrush); }
        }
    }
}
