/*
 * Code-behind for a WPF user control that lists a project's activities in a budget DataGrid, shows
 * the project totals in header text blocks, and exports the budget to an .xlsx report or to a BC3
 * text file. SetProject must run before the other members, because UpdateGrid, Update_Main_Values
 * and both exports read the Project field. A row selected in the grid is passed on through
 * SelectedActivityEvent. The grid's inner ScrollViewer is found lazily by SetScroll and reports
 * its vertical offset through ViewPortChanged. The Excel export keeps the options chosen in one
 * reused ExportBudgetOptions dialog in private fields, so each export opens with the previous
 * choices, and it can capture images of activities into Variables.recordDir before the report is
 * built.
 */
using Microsoft.Win32;
using Lanravio.Properties;
using Smart.Dialogos;
using Smart.Objetos;
using Smart.Reports;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Smart.Paneles
{
    /// <summary>
    /// Lógica de interacción para BudgetPanel.xaml
    /// </summary>
    public partial class BudgetPanel : UserControl
    {
        /// <summary>
        /// Project whose activities the grid lists; null until SetProject is called.
        /// </summary>
        private Smart.Objetos.Proyect Project;
        /// <summary>
        /// Last activity selected through the grid or SelectActivity; compared with the grid's
        /// SelectedItem so one selection is not reported twice, and restored as the viewer
        /// selection after image capture.
        /// </summary>
        private Activity SelectedActvity;
        /// <summary>
        /// One dialog instance lives as long as the panel and is shown on every export; its
        /// controls are loaded from the option fields below before it opens and read back into them
        /// after it closes.
        /// </summary>
        public ExportBudgetOptions Dialog_ExcelOptions = new ExportBudgetOptions();
        /// <summary>
        /// Scroll viewer taken from the grid's template; stays null until SetScroll finds it in the
        /// visual tree.
        /// </summary>
        private ScrollViewer ScrollViewer;
        
        /// <summary>
        /// Options carried from one Excel export to the next; these initial values apply to the
        /// first export of the session.
        /// </summary>
        private bool BillingColumns = false;
        private bool LongDescrip = false;
        private bool PricesDetailed = true;
        /// <summary>
        /// Passed to CreateBudgetReport as it stands; no dialog control reads or sets it.
        /// </summary>
        private bool BuggetSummary = true;
        private bool SumarizeLevels = false;
        private bool Detailed_Elements = false;
        /// <summary>
        /// Selected index of the dialog's cb_ID combo box; the report receives the content text of
        /// the selected item, not this index.
        /// </summary>
        private int cb_option = 0;
        private bool Projecttables = false;
        private bool OnlyResourcesInUse = true;
        private bool BudgetByResource = false;
        private bool ActivityImage = false;

        public BudgetPanel()
        {
            InitializeComponent();

            // Rows use the shared height from Variables.AltodeFila, and the header is 3 units
            // taller.
            dg_budget.RowHeight = Variables.AltodeFila;
            dg_budget.ColumnHeaderHeight = Variables.AltodeFila + 3;

            // Handlers are attached in code; the right-click handler opens the context menu from
            // anywhere in the grid.
            dg_budget.SelectionChanged += SelectionChanged;
            dg_budget.SizeChanged += DG_SizeChanged;
            dg_budget.PreviewMouseRightButtonDown += dg_budget_PreviewMouseRightButtonDown;
        }

        /// <summary>
        /// Raised with the activity picked in the grid, and with each activity during export image
        /// capture; no call in this panel passes the optional resource, so it stays null.
        /// </summary>
        public delegate void SelectedActivityHandler(Activity Activity, Resource res = null);
        public event SelectedActivityHandler SelectedActivityEvent;

        /// <summary>
        /// Carries the inner ScrollViewer's vertical offset each time the grid scrolls.
        /// </summary>
        public delegate void ViewPortChangedHandler(double Value);
        public event ViewPortChangedHandler ViewPortChanged;
        /// <summary>
        /// A size change can be the first point at which the grid's template exists, so the search
        /// for the scroll viewer is retried here.
        /// </summary>
        void DG_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetScroll();
            
        }

        /// <summary>
        /// computeOrder rebinds the grid to a new depth-first ordering of the activities;
        /// computeBudget has every final activity that is an ActivityNode recompute its budget and
        /// then refreshes the header totals. With both flags false, only SetScroll runs.
        /// </summary>
        public void UpdateGrid(bool computeOrder, bool computeBudget)
        {
            // Uses the Windows Forms cursor for the wait indicator; the default cursor is restored
            // at the end of the method.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            if (computeOrder == true)
            {
                dg_budget.ItemsSource = Project.DepthFirstOrder();
            }
            if (computeBudget == true)
            {
                for (int i = 0; i < Project.AllActivites.Count; i++)
                {
                    Activity activity = Project.AllActivites[i];
                    if (activity.IsFinal == true)
                    {
                        // Final activities that are not ActivityNode instances are skipped because
                        // the cast gives null.
                        ActivityNode nodeactivity = activity as ActivityNode;
                        if (nodeactivity != null)
                        {
                            nodeactivity.UpdateBudget();
                        }
                    }
                }
                // Drops any pending cell edit before the header totals are recomputed from the
                // activity values.
                dg_budget.CancelEdit();
                Update_Main_Values();
            }
            SetScroll();

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Must be called first; it stores the project, binds the grid to its depth-first order and
        /// tries to hook the scroll viewer.
        /// </summary>
        public void SetProject(Proyect Project)
        {
            this.Project = Project;

            dg_budget.ItemsSource = Project.DepthFirstOrder();
            SetScroll();
                        

        }

        /// <summary>
        /// Treats the first entry of AllActivites as the root, which holds the totals for the whole
        /// project. Values are formatted with N2, so 12345.6 becomes "12,345.60" in a culture that
        /// uses commas to group digits.
        /// </summary>
        public void Update_Main_Values()
        {
            // With an empty project the text blocks keep their earlier values.
            if (Project.AllActivites.Count == 0)
            {
                return;
            }
            Activity rootActivity = Project.AllActivites.First();

            tb_Proyect_currency.Text = Variables.ProjectCurrency;
            // The balance is drawn in red only when it is negative; zero stays black.
            tb_Proyect_balance.Foreground = rootActivity.TotalBalance < 0 ? Brushes.Red : Brushes.Black;
            tb_Proyect_budget.Text = string.Format("{0:N2}", rootActivity.TotalCost);
            tb_Proyect_billing.Text = string.Format("{0:N2}", rootActivity.TotalBilling);
            tb_Proyect_balance.Text = string.Format("{0:N2}", rootActivity.TotalBalance);
        }

        /// <summary>
        /// Selects an activity chosen outside the grid; if the grid already shows it, nothing
        /// happens.
        /// </summary>
        public void SelectActivity(Activity Activity)
        {
            if ((Activity)dg_budget.SelectedItem == Activity)
            {
                return;
            }
            // SelectedActvity is set before SelectedItem, so the SelectionChanged handler fired by
            // the next line sees the same activity and does not raise SelectedActivityEvent back
            // to the caller.
            SelectedActvity = Activity;
            dg_budget.SelectedItem = Activity;

        }
        
    /// <summary>
    /// Opens cm_budget on every right-button press over the grid.
    /// </summary>
    private void dg_budget_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      this.cm_budget.IsOpen = true;
    }

    /// <summary>
    /// Reports a selection made by the user. Cleared selections (null) and repeats of the stored
    /// activity raise no event.
    /// </summary>
    private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dg_budget.SelectedItem == null)
            {
                return;
            }
            if (SelectedActvity == (Activity)dg_budget.SelectedItem)
            {
                return;
            }
            // The stored activity is updated before the event is raised, so a handler that selects
            // the same activity again returns early.
            SelectedActvity = (Activity)dg_budget.SelectedItem;
            SelectedActivityEvent((Activity)dg_budget.SelectedItem);
        }

        /// <summary>
        /// Export handler for MenuItem clicks: a CommandParameter of "PROJECTION" builds the
        /// temporal projection report, and any other value builds the budget report, which goes
        /// through the options dialog and can include image capture. Each successful path opens the
        /// saved file at the end.
        /// </summary>
        private async void ExportoExcel(object sender, RoutedEventArgs e)
        {
            // Without permission to save, a message is shown that depends on whether the trial has
            // expired, the license check runs again, and nothing is exported.
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    _ = MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    _ = MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                MainWindow.ValidateLicense(false);
                return;
            }

            var dlg = new SaveFileDialog();
            String mensaje = "";
            // The default file name is the project name followed by " - Budget"; the projection
            // export replaces the suffix with a localized title.
            dlg.FileName = Project.Name + " - Budget";
            dlg.DefaultExt = ".xlsx";
            dlg.Filter = "Excel Files (.xlsx)|*.xlsx"; // Filter files by extension 
            // Throws if sender is not a MenuItem or has no CommandParameter, because the cast and
            // ToString run before the save dialog appears.
            string Command = ((MenuItem)sender).CommandParameter.ToString();
            if (Command == "PROJECTION") {
                dlg.FileName = Project.Name + " - " + Lanravio.Properties.Resources.Temporal_Budget_Projection;
            }


        if (dlg.ShowDialog() == true)
            {
                

                int TotalImagenes;
                int cont;
                GC.Collect();
                // Only the file name, without its folder, is passed to the open-file check; if the
                // check returns true the export stops.
                if (Proyect.CheckExcelFileIsOpen(Path.GetFileName(dlg.FileName)))
                {
                    return;
                }

                // The progress dialog is created here but only shown once the options dialog is
                // confirmed, and its automatic progress reporting is turned off.
                var dp = new DialogoProgreso("Excel Budget Report", "Processing Report", false) { ReportaProgreso = false };
                try
                {
                    // The projection report skips the id check, the options dialog and image
                    // capture; rb then empties recordDir before the file is opened.
                    if (Command == "PROJECTION") {
                        BudgetProjection.CreateBudgetProjectionReport(this.Project, dlg.FileName);
                        rb();
                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                        Proyect.ShowExcelFile(dlg.FileName);
                        return;
                    }
                    // Each activity id is tested against every entry in Variables.forbiden, and
                    // each match adds a line with the id and the entry. An id that contains two
                    // forbidden entries is listed twice. Any match ends the export after the
                    // message.
                    bool invalidname = false;
                    String CharsWarn = Lanravio.Properties.Resources.Dialog_Forbidden_Characters_Text_1;
                    foreach (var actividad in Project.AllActivites)
                    {
                        foreach (var chartest in Variables.forbiden)
                        {
                            if (actividad.Id.Contains(chartest))
                            {
                                CharsWarn += "\n  •" + actividad.Id + "\t" + chartest;
                                invalidname = true;
                            }
                        }
                    }
                    if (invalidname)
                    {
                        MessageBox.Show(CharsWarn, Lanravio.Properties.Resources.Dialog_Forbidden_Characters_Cap, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    Dialog_ExcelOptions.Owner = Application.Current.MainWindow;

                    // The options remembered from the last export are loaded into the dialog;
                    // cb_ID is enabled only when detailed elements are on.
                    Dialog_ExcelOptions.cb_billing.IsChecked = BillingColumns;
                    Dialog_ExcelOptions.cb_LongDesc.IsChecked = LongDescrip;
                    Dialog_ExcelOptions.cb_PricesDetailed.IsChecked = PricesDetailed;
                    Dialog_ExcelOptions.cb_Sum_Level.IsChecked = SumarizeLevels;
                    Dialog_ExcelOptions.cb_Sum_Element.IsChecked = Detailed_Elements;
                    Dialog_ExcelOptions.cb_ID.IsEnabled = Detailed_Elements;
                    Dialog_ExcelOptions.cb_ID.SelectedIndex = cb_option;
                    Dialog_ExcelOptions.cb_ActivityImage.IsChecked = ActivityImage;
                    Dialog_ExcelOptions.cb_ProjectTables.IsChecked = Projecttables;
                    Dialog_ExcelOptions.cb_PricedResources.IsChecked = BudgetByResource;
                    Dialog_ExcelOptions.cb_OnlyResourcesInUse.IsChecked = OnlyResourcesInUse;
                    Dialog_ExcelOptions.sl_opacity.Value = Variables.ModelOpacity;

                    // An activity gets an image only if it is final, has at least one quantity
                    // whose PropertyItem is disabled, and has at least one visible quantity. For
                    // example, three such activities make the dialog show "(3 Images).".
                    List<String> ListaImagenesActFactibles = new List<string>();
                    foreach (Activity activity in Project.AllActivites.Where(x => x.IsFinal == true))
                    {
                        if (activity.Quantities.Count > 0)
                        {
                            if (activity.Quantities.Any(x => x.PropertyItem.IsEnabled == false))
                            {
                                if (activity.Quantities.Any(x => x.Visible == true) && !ListaImagenesActFactibles.Contains(activity.Id))
                                {
                                    ListaImagenesActFactibles.Add(activity.Id);
                                }
                            }
                        }
                    }
                    var ProjectName = Application.Current.MainWindow.Title;
                    // The title counts as valid only when it contains no character above 0x7F; the
                    // dialog receives the result.
                    Dialog_ExcelOptions.ValidProjectName = !InvalidASCIICodes(ProjectName);
                    TotalImagenes = ListaImagenesActFactibles.Count;

                    Dialog_ExcelOptions.tb_Num_Act_Images.Text = "(" + TotalImagenes.ToString() + " Images).";

                    // Collects the distinct FromModel names of broken quantities among the
                    // disabled-property quantities of final activities.
                    List<string> ModelosNoEncontrados = new List<string>();
                    foreach (Activity act in Project.AllActivites.Where(x => x.IsFinal == true))
                    {
                        foreach (PropertyItemAssignment qw in act.Quantities.Where(x => x.PropertyItem.IsEnabled == false))
                        {
                            if (qw.IsBroken == true && !ModelosNoEncontrados.Contains(qw.FromModel))
                            {
                                ModelosNoEncontrados.Add(qw.FromModel);
                            }
                        }
                    }

                    // When models are missing, the user is asked whether to continue; answering No
                    // closes the progress dialog, which has not been shown yet, and returns.
                    if (ModelosNoEncontrados.Count() > 0)
                    {
                        mensaje = Lanravio.Properties.Resources.Dialog_Lost_Models_Text_1 + "\n";
                        foreach (var msg in ModelosNoEncontrados)
                        {
                            mensaje += "   • " + msg + "\n";
                        }
                        mensaje += "\n" + Lanravio.Properties.Resources.Dialog_Lost_Models_Text_2;
                        mensaje += "\n" + Lanravio.Properties.Resources.Dialog_Do_you_Want_to_continue;
                        if (System.Windows.MessageBox.Show(mensaje, Lanravio.Properties.Resources.Dialog_Lost_Models_Cap, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                        {
                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                            dp.Close();
                            return;
                        }
                    }

                    Dialog_ExcelOptions.lb_model_warning.Visibility = ModelosNoEncontrados.Count() > 0 ? Visibility.Visible : Visibility.Hidden;
                    Dialog_ExcelOptions.ShowDialog();
                    // Choices are read back whether the dialog was accepted or cancelled, so even
                    // a cancelled dialog's choices are kept for the next export.
                    BillingColumns = (bool)Dialog_ExcelOptions.cb_billing.IsChecked;
                    LongDescrip = (bool)Dialog_ExcelOptions.cb_LongDesc.IsChecked;
                    PricesDetailed = (bool)Dialog_ExcelOptions.cb_PricesDetailed.IsChecked;
                    SumarizeLevels = (bool)Dialog_ExcelOptions.cb_Sum_Level.IsChecked;
                    Detailed_Elements = (bool)Dialog_ExcelOptions.cb_Sum_Element.IsChecked;
                    cb_option = Dialog_ExcelOptions.cb_ID.SelectedIndex;
                    ActivityImage = (bool)Dialog_ExcelOptions.cb_ActivityImage.IsChecked;
                    Projecttables = (bool)Dialog_ExcelOptions.cb_ProjectTables.IsChecked;
                    BudgetByResource = (bool)Dialog_ExcelOptions.cb_PricedResources.IsChecked;
                    OnlyResourcesInUse = (bool)Dialog_ExcelOptions.cb_OnlyResourcesInUse.IsChecked;

                    // The report is built only when the dialog's Res is true; any other result
                    // returns without writing a file.
                    if (Dialog_ExcelOptions.Res == true)
                    {
                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                        dp.Show();
                        dp.SetOwner();
                        if (ActivityImage)
                        {
                            if (!Directory.Exists(Variables.recordDir))
                            {
                                Directory.CreateDirectory(Variables.recordDir);
                            }
                            // Clears images left in recordDir, creating the directory first if
                            // needed, so that only this run's frames reach the report.
                            rb();
                            cont = 0;
                            // The current selection is kept so it can be restored once every frame
                            // has been captured.
                            Activity StartingActivity = this.SelectedActvity;
                            // Variables.IsBudgetReport stays true only while the images are
                            // captured and is reset before the report is built.
                            Variables.IsBudgetReport = true;

                            dp.agragar_linea("Pre-Processing Images");
                            // First pass: for every final activity in turn, clears its wpfmesh and
                            // raises the selection on the dispatcher at Render priority. Each task
                            // is awaited and followed by a 250 ms pause before the next activity.
                            foreach (var act in Project.AllActivites.Where(x => x.IsFinal == true))
                            {
                                Task task = new Task(() =>
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {


                                        act.wpfmesh = null;
                                        PruebaBim.SubactBudgetReport = -1;
                                        SelectedActivityEvent(act);
                                    }, System.Windows.Threading.DispatcherPriority.Render);

                                });
                                task.Start();
                                await Task.WhenAll(task);
                                Thread.Sleep(250);
                            }

                            // Second pass, only for activities listed as image candidates: select
                            // the activity, report progress, then save a frame named after the id.
                            // With Cont 3 and TotalImagenes 8 the line shows 0.375 as a
                            // percentage, and ReportarProgreso receives 100*3/8 = 37 through
                            // integer division.
                            foreach (var act in Project.AllActivites.Where(x => x.IsFinal == true))
                            {
                                if (ListaImagenesActFactibles.Contains(act.Id))
                                {
                                    // Copies the counter so that each task's lambda keeps the
                                    // value of its own pass.
                                    int Cont = ++cont;
                                    var FrameName = act.Id;
                                    Task task = new Task(() =>
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            PruebaBim.SubactBudgetReport = -1;
                                            SelectedActivityEvent(act);
                                            // The id shown in the progress line is cut to its
                                            // first 25 characters.
                                            dp.agragar_linea("Processing Image: " + FrameName.Substring(0,Math.Min(FrameName.Length,25)) + "..." + "\t\t" + ((double)Cont / TotalImagenes).ToString("P1"));
                                            dp.ReportarProgreso((100 * Cont) / TotalImagenes);
                                        }, System.Windows.Threading.DispatcherPriority.Render);
                                        Thread.Sleep(500);
                                    });
                                    task.Start();
                                    await Task.WhenAll(task);


                                    // Saves the current PruebaBIMUI view as recordDir\<id>.png on
                                    // the dispatcher, after the selection task and its 500 ms
                                    // sleep have finished.
                                    Task task2 = new Task(() =>
                                    {
                                        lock (FrameName)
                                        {
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                UIElement x = new UIElement();
                                                x = PruebaBim.PruebaBIMUI;
                                                PruebaBim.SaveVideoFrame(Variables.recordDir, FrameName + ".png", x, true);
                                            }, System.Windows.Threading.DispatcherPriority.Render);
                                        }
                                    });
                                    task2.Start();
                                    await Task.WhenAll(task2);
                                    Thread.Sleep(250);
                                }
                            }
                            await Task.WhenAll();

                            // Selection returns to the activity that was selected before the
                            // capture started.
                            Variables.IsBudgetReport = false;
                            SelectedActivityEvent(StartingActivity);

                        }
                        dp.Close();

                        // Takes the displayed text of the selected cb_ID entry, which must be a
                        // ContentControl such as a ComboBoxItem, and passes it to the report.
                        string pc = ((ContentControl)Dialog_ExcelOptions.cb_ID.SelectedItem).Content.ToString();
                        // The report reads its images from recordDir, so this call has to come
                        // after capture and before rb empties the folder.
                        BudgetReport.CreateBudgetReport(Project, dlg.FileName, Variables.recordDir, LongDescrip, PricesDetailed, BillingColumns, SumarizeLevels, Detailed_Elements, pc, BuggetSummary, Projecttables, BudgetByResource, OnlyResourcesInUse, ActivityImage, false);
                    }
                    else
                    {
                        return;
                    }
                    // Removes the captured images, restores the cursor and opens the finished
                    // workbook.
                    rb();
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    Proyect.ShowExcelFile(dlg.FileName);
                }
                catch (Exception exception)
                {
                    // Any failure after the progress dialog is created closes that dialog and
                    // shows the exception message on the default desktop.
                    dp.Close();
                    _ = MessageBox.Show(exception.Message, "Error Processing Excel Report-", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;


            }



        }
        /// <summary>
        /// Scrolls the grid to an offset in pixels; if the scroll viewer still cannot be found, the
        /// call does nothing.
        /// </summary>
        public void ScrollToVerticalOffset(double offset)
        {
            if (ScrollViewer == null)
            {
                SetScroll();
            }
            if (ScrollViewer != null)
            {
                ScrollViewer.ScrollToVerticalOffset(offset);
            }
        }

        /// <summary>
        /// Expects the DataGrid template's first visual child to be a Decorator whose Child is the
        /// ScrollViewer. Once found, the viewer is kept and later calls return at once, so the
        /// ScrollChanged handler is attached only one time.
        /// </summary>
        private void SetScroll()
        {
            if (ScrollViewer == null)
            {
                if (VisualTreeHelper.GetChildrenCount(dg_budget) > 0)
                {
                    Decorator border = VisualTreeHelper.GetChild(dg_budget, 0) as Decorator;
                    if (border != null)
                    {
                        ScrollViewer = border.Child as ScrollViewer;
                        if (ScrollViewer != null)
                        {
                            ScrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
                            // Turning off content scrolling makes the offsets physical units
                            // instead of item counts, which keeps the offsets reported through
                            // ViewPortChanged in pixels.
                            ScrollViewer.CanContentScroll = false;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Passes the offset on and resizes column 3 of g_budget: below 500 units of width the
        /// column is hidden, otherwise it takes (ActualWidth - 40) / 3, so a width of 940 gives
        /// 300.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ViewPortChanged(ScrollViewer.VerticalOffset);
            if (this.ActualWidth < 500)
            {
                g_budget.ColumnDefinitions[3].Width = new GridLength(0);
            }
            else
            {
                g_budget.ColumnDefinitions[3].Width = new GridLength((this.ActualWidth - 40) / 3);
            }
        }
        /// <summary>
        /// Writes the project as FIEBDC-3 text records in UTF-8 in this order: header, currency,
        /// one concept per resource, the concept, text and breakdown of each final activity,
        /// measurement lines, and then the breakdown of each non-final activity. It has the same
        /// license gate as the Excel export.
        /// </summary>
        private void ExporttoBC3(object sender, RoutedEventArgs e)
        {
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    _ = MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    _ = MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                MainWindow.ValidateLicense(false);
                return;
            }
            SaveFileDialog Dialog = new SaveFileDialog
            {
                Filter = "FIBDC Format file (.bc3)|*.bc3",
                FileName = Project.Name
            };
            if (Dialog.ShowDialog() == true)
            {
                String Line;
                String ProjectFileName = Dialog.FileName;

                // Passing false for append overwrites an existing file.
                StreamWriter Document = new StreamWriter(ProjectFileName, false, Encoding.UTF8);
                Line = "~V|Lanravio Project|FIEBDC-3/2002|||UTF8|";
                Document.WriteLine(Line);
                Line = "~K|\\\\\\\\\\\\\\\\" + Variables.ProjectCurrency + "|||";
                Document.WriteLine(Line);
                // One concept record per resource in each chapter; a missing cost is written as
                // "0.00", and numbers use the current culture's ToString.
                for (int i = 0; i < Project.Chapters.Count; i++)
                {
                    for (int j = 0; j < Project.Chapters[i].Resources.Count; j++)
                    {
                        Line = "~C|" + Project.Chapters[i].Resources[j].ID + "|" + Project.Chapters[i].Resources[j].Unit + "|" + Project.Chapters[i].Resources[j].Name + "|" + (Project.Chapters[i].Resources[j].CostByConsuption.HasValue ? Project.Chapters[i].Resources[j].CostByConsuption.ToString() : "0.00") + "||" + Project.Chapters[i].Resources[j].Chapter + "|";
                        Document.WriteLine(Line);
                    }
                }

                // Each final activity is written as a concept priced 0.00 followed by its
                // description record; a breakdown record follows only when the activity has
                // resources.
                foreach (var act in Project.AllActivites.Where(x => x.IsFinal == true))
                {
                    Line = "~C|" + act.Id + "||" + act.Name + "|0.00||0|";
                    Document.WriteLine(Line);
                    Line = "~T|" + act.Id + "|" + act.Description + "|";
                    Document.WriteLine(Line);
                    Line = "~D|" + act.Id;
                    if (act.Resources.Count > 0)
                    {
                        Document.WriteLine(Line);
                        for (int i2 = 0; i2 < act.Resources.Count; i2++)
                        {
                            // The first component line begins with "|" and later ones with "\";
                            // each gives the resource ID and its consumption, and the "\|" line
                            // that follows closes the record.
                            Line = (i2 == 0 ? "|" : "\\") + act.Resources[i2].Resource.ID + "\\\\" + act.Resources[i2].Consuption.ToString();
                            Document.WriteLine(Line);
                        }
                        Line = "\\|";
                        Document.WriteLine(Line);
                    }
                }

                // Always false here, so measurements are skipped only for activities without
                // quantities.
                bool Ignore_Mediciones = false;

                foreach (var act in Project.AllActivites.Where(x => x.IsFinal == true))
                {
                    // The measurement record places the parent and the activity id in its key
                    // field and repeats QttyPending as the total.
                    Line = "~M|" + ((ActivityNode)act).Parent + "\\" + act.Id + "|1\\" + act.QttyPending.ToString() + "\\0\\0\\|" + act.QttyPending.ToString() + "|";
                    // Without quantities, the record is closed on the same line with an extra "|".
                    if (Ignore_Mediciones == true || act.Quantities.Count == 0)
                    {
                        Line = Line + "|";
                        Document.WriteLine(Line);
                        continue;
                    }
                    else
                    {
                        Document.WriteLine(Line);
                        foreach (var rs in act.Quantities)
                        {
                            string Description = rs.PropertyItem.EntityLabel.ToString() + "-" + rs.Name + " [" + rs.GlobalId + "]";
                            double ItemRepeats;
                            double Length;
                            double Wide;
                            double Width;
                            // The cases are tested in this order, so IsZero wins over IsUnity and
                            // over model quantities. A zero item writes 0 for all four fields, a
                            // unit item writes 1\1\0\0, a quantity from a model writes 1, its
                            // DoubleValue, 0 and 0, and any other item writes its stored count and
                            // dimensions.
                            if (rs.IsZero)
                            {
                                Wide = (Width = (Length = (ItemRepeats = 0.0)));
                            }
                            else if (rs.IsUnity)
                            {
                                ItemRepeats = (Length = 1.0);
                                Wide = (Width = 0.0);
                            }
                            else if (rs.FromModel != null && rs.FromModel != "")
                            {
                                ItemRepeats = 1.0;
                                Length = rs.PropertyItem.DoubleValue;
                                Wide = (Width = 0.0);
                            }
                            else
                            {
                                ItemRepeats = rs.ItemRepeats;
                                Length = rs.Length;
                                Wide = rs.Wide;
                                Width = rs.Width;
                            }
                            // Each measurement line is indented and lists the description and four
                            // values separated by backslashes.
                            Line = "   \\" + Description + "\\" + ItemRepeats.ToString() + "\\" + Length.ToString() + "\\" + Wide.ToString() + "\\" + Width.ToString() + "\\";
                            Document.WriteLine(Line);
                        }
                        Line = "|";
                        Document.WriteLine(Line);
                    }
                }

                // Each non-final activity gets a breakdown record. "##" marks an activity with no
                // parent (the root) and "#" marks any other one. Children that have their own
                // children get a "#" suffix, and every factor is written as 0.000.
                foreach (Activity activity in Project.AllActivites.Where(x => x.IsFinal == false))
                {
                    string EndSubChapter = (((ActivityNode)activity).Parent == null ? "##" : "#");
                    Line = "~D|" + activity.Id + EndSubChapter;
                    Document.WriteLine(Line);
                    LinkedList<ActivityNode> Childrens = ((ActivityNode)activity).Childrens;
                    for (int i3 = 0; i3 < Childrens.Count; i3++)
                    {
                        Line = (i3 == 0 ? "|" : "\\");
                        // ElementAt walks the LinkedList from its head for each index.
                        Line = Line + Childrens.ElementAt(i3).Id + ((Childrens.ElementAt(i3).ChildCount != 0) ? "#" : "") + "\\\\0.000";
                        Document.WriteLine(Line);
                    }
                    Line = "\\|";
                    Document.WriteLine(Line);
                }

                // Closes the writer so the text is flushed to the file, then confirms the export.
                Document.Close();
                _ = MessageBox.Show(Lanravio.Properties.Resources.Dialog_BC3_Project_Export_Text_1, Lanravio.Properties.Resources.Dialog_BC3_Project_Export_Cap, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
            }

        }


        /// <summary>
        /// Only switches to the wait cursor; the cursor is reset elsewhere, such as at the end of
        /// UpdateGrid.
        /// </summary>
        private void dg_budget_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
        }

        private void dg_budget_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only edits in the column shown at display index 5 refresh the header totals.
            if (e.Column.DisplayIndex != 5) {return; }
            Update_Main_Values();


        }

        /// <summary>
        /// Deletes every file directly inside Variables.recordDir; subdirectories are left
        /// untouched.
        /// </summary>
        internal static void rb(){
            foreach (var file in Directory.GetFiles(Variables.recordDir)) {File.Delete(file);}
        }

        /// <summary>
        /// Returns true if any character is above 0x7F; "Año" returns true because 'ñ' is 0xF1, and
        /// an empty string returns false.
        /// </summary>
        private bool InvalidASCIICodes(string input)
        {
            if (input.Any(c => c > 0x7f)) { return true;}
            return false;
        }

        /// <summary>
        /// Opens the polynomial formula window for the current project without blocking this panel.
        /// </summary>
        private void Polynomial_Formula_Click(object sender, RoutedEventArgs e)
        {
            Polynomial_Formulas p = new Polynomial_Formulas(this.Project);
            p.Show();
        }
    }
}
