/*
 * Shows a grid with one editable row per activity node of the project and lets the user pick a
 * baseline and a control from two combo boxes. The chosen project, baseline and control sit in
 * static fields, and each row reads them through getter delegates whenever it is accessed. Row
 * edits are written straight into the baseline or control activity entries and then passed up the
 * activity tree; at the root they become the panel's BaseUpdated and ControlUpdated events.
 * Compute_Expected_tpc sets the expected percent complete of final activities from the latest
 * control date. The export handlers check the licence flag, save the current baseline and control,
 * and write Excel reports; the priced bill of quantities can first capture one image per activity
 * by raising SelectedActivityEvent and saving frames.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Lanravio.Properties;
using Smart.Dialogos;
using Smart.Objetos;
using Smart.Reports;
using Control = Smart.Objetos.Control;

namespace Smart.Paneles
{
    /// <summary>
    /// Interaction logic for ControlPanel.xaml
    /// </summary>
    public partial class ControlPanel : UserControl
    {
        /// <summary>
        /// Raised with the activity picked in the grid or being imaged for a report; every call in
        /// this class passes only the activity, so the resource argument stays at its default.
        /// </summary>
        public delegate void SelectedActivityHandler(Activity Activity, Resource res = null);
        /// <summary>
        /// Carries the panel's current baseline and control so listeners can redraw after edits,
        /// date changes, imports or baseline updates.
        /// </summary>
        public delegate void BaseUpdatedHandler(BaseLine baseLine, Control control);
        public delegate void ControlUpdatedHandler();
        /// <summary>
        /// One argument names the item to delete and the other is passed as null: the baseline
        /// representation from the baseline button, or the control representation from the control
        /// button.
        /// </summary>
        public delegate void DeleteBaseHandler(BaseLineRep baseLineRep, ControlRep controlRep);
        public delegate void ViewPortChangedHandler(double Value);

        /// <summary>
        /// Handed to every row so the row reads the panel's current baseline each time it needs it
        /// instead of keeping its own copy.
        /// </summary>
        public delegate BaseLine GetBaseLineDelegate();

        public delegate Control GetControlDelegate();

        /// <summary>
        /// Static, so the current project, baseline and control are shared by every ControlPanel
        /// instance and reach the rows through GetBaseLine and GetControl.
        /// </summary>
        private static Proyect Project;
        private static BaseLine BaseLine;
        private static Control Control;
        /// <summary>
        /// Maps each activity's GlobalId to its row; rows use it to find their children when
        /// summing and their parent when passing updates upward. If a GlobalId repeats, the first
        /// row keeps the key, though both rows still appear in the grid.
        /// </summary>
        private readonly Dictionary<int, ControlStrucutre> Strucutres = new Dictionary<int, ControlStrucutre>();
        /// <summary>
        /// Built by the field initializer, so it receives whatever the static Project holds when
        /// this panel is constructed; the same dialog object is reused for every BoQ export.
        /// </summary>
        public ExportBoQOptions Dialog_ExcelOptions = new ExportBoQOptions(Project);
        /// <summary>
        /// Grid item source; it stays null until the first UpdateGrid, and SelectActivity checks
        /// for that.
        /// </summary>
        private List<ControlStrucutre> Activities;
        /// <summary>
        /// Found lazily inside the grid's template by SetScroll; it stays null until the grid's
        /// visual tree exists.
        /// </summary>
        private ScrollViewer ScrollViewer;
        /// <summary>
        /// The activity most recently pushed in by SelectActivity. It is the target of a baseline
        /// update and is restored after BoQ image capture.
        /// </summary>
        private Activity SelectedActvity = null;

        public ControlPanel()
        {
            InitializeComponent();

            // The header is three units taller than a data row; for example, a row height of 20
            // gives a header height of 23.
            dg_control.RowHeight = Variables.AltodeFila;
            dg_control.ColumnHeaderHeight = Variables.AltodeFila + 3;

            dg_control.SelectionChanged += SelectionChanged;
            dg_control.SizeChanged += DG_SizeChanged;

            cb_Control.SelectionChanged += Control_SelectionChanged;
            // Opens the context menu in the preview phase, before the grid handles the right click
            // itself.
            dg_control.PreviewMouseRightButtonDown += dg_control_PreviewMouseRightButtonDown;
        }

        public event SelectedActivityHandler SelectedActivityEvent;

        public event BaseUpdatedHandler BaseUpdated;

        public event ControlUpdatedHandler ControlUpdated;

        public event DeleteBaseHandler DeleteBase;

        public event ViewPortChangedHandler ViewPortChanged;

        /// <summary>
        /// Resizing is used as a retry point for SetScroll, because the grid's template parts may
        /// not exist when the panel is constructed.
        /// </summary>
        private void DG_SizeChanged(object sender, SizeChangedEventArgs e) { SetScroll(); }

        #region AccionesXls

        private void dg_control_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) { cm_control.IsOpen = true; }

        /// <summary>
        /// Forwards a user selection only when the row's activity differs from SelectedActvity.
        /// This stops a programmatic selection made by SelectActivity from being sent back out. The
        /// event is raised first with the row's activity and then with SelectedActvity.
        /// </summary>
        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dg_control.SelectedItem != null && SelectedActvity != ((ControlStrucutre)dg_control.SelectedItem).Activity)
            {
                try
                {
                    // The event is invoked without a null check, so a handler must be attached
                    // before the grid selection can change.
                    SelectedActivityEvent.Invoke(((ControlStrucutre)dg_control.SelectedItem).Activity);
                    SelectedActivityEvent.Invoke(SelectedActvity);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        #endregion AccionesXls

        /// <summary>
        /// Rebuilds one row per ActivityNode in Project.AllActivites, in list order, and registers
        /// each row by GlobalId so rows can find their children and parent later. Entries that are
        /// not ActivityNode are skipped. It does nothing until SetProject has set Project.
        /// </summary>
        public void UpdateGrid()
        {
            if (Project == null)
            {
                return;
            }

            // Tries to hook the scroll viewer before the items are replaced, in case the template
            // was not ready on earlier attempts.
            SetScroll();
            Activities = new List<ControlStrucutre>();
            Strucutres.Clear();

            for (var i = 0; i < Project.AllActivites.Count; i++)
            {
                if (!(Project.AllActivites[i] is ActivityNode act))
                {
                    continue;
                }

                var controlstructure = new ControlStrucutre(act, GetBaseLine, GetControl, Strucutres);
                Activities.Add(controlstructure);

                if (!Strucutres.ContainsKey(Project.AllActivites[i].GlobalId))
                {
                    Strucutres.Add(Project.AllActivites[i].GlobalId, controlstructure);
                }

                // Every row, not only the root, is subscribed, because FinalUpdate and BIMUpdate
                // are raised by the row of the root activity and ActualCost is raised at each
                // level it passes through.
                controlstructure.PropertyChanged += ControlStrucutre_PropertyChanged;
            }

            dg_control.ItemsSource = Activities;
        }

        /// <summary>
        /// Turns row notifications into panel actions. ActualCost recomputes the control's totals
        /// and copies them onto the selected control representation. FinalUpdate arrives from the
        /// root after an aggregating update and raises BaseUpdated. BIMUpdate arrives from the root
        /// after an Executed edit and raises ControlUpdated.
        /// </summary>
        private void ControlStrucutre_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ActualCost" && Control != null)
            {
                // The cast of cb_Control.SelectedItem assumes the combo still shows the control
                // held in the Control field.
                Control.UpdateControl();
                ((ControlRep)cb_Control.SelectedItem).ActualCost = Control.ActualCost;
            }
            else if (e.PropertyName == "FinalUpdate")
            {
                BaseUpdated.Invoke(BaseLine, Control);
            }
            else if (e.PropertyName == "BIMUpdate")
            {
                ControlUpdated.Invoke();
            }
        }

        /// <summary>
        /// Both fields are nulled before the combo sources change. The selection handler that runs
        /// when cb_Control is cleared then finds no control to save and no item to load.
        /// </summary>
        public void SetProject(Proyect prj)
        {
            BaseLine = null;
            Control = null;

            Project = prj;

            cb_BaseLine.ItemsSource = Project.BaseLines;
            cb_Control.ItemsSource = Project.Controls;

            cb_BaseLine.SelectedValue = null;
            cb_Control.SelectedValue = null;

            isRowEditing = false;

            // While a row is in edit mode, both selectors are disabled so the baseline or control
            // cannot be switched under an open edit; they are enabled again when the row edit
            // ends.
            dg_control.BeginningEdit += (sender, e) =>
            {
                isRowEditing = true;
                cb_Control.IsEnabled = false;
                cb_BaseLine.IsEnabled = false;
            };

            dg_control.RowEditEnding += (sender, e) =>
            {
                isRowEditing = false;
                cb_Control.IsEnabled = true;
                cb_BaseLine.IsEnabled = true;
            };

            UpdateGrid();
        }

        /// <summary>
        /// Drops the current baseline and control without saving them. Because the fields are
        /// nulled first, the selection handler that runs on clearing cb_Control has nothing to
        /// save.
        /// </summary>
        public void Desvincular()
        {
            BaseLine = null;
            Control = null;
            cb_BaseLine.SelectedValue = null;
            cb_Control.SelectedValue = null;
        }

        /// <summary>
        /// True from a grid cell's BeginningEdit until its RowEditEnding; BaseLine_SelectionChanged
        /// uses it to reject baseline switches during an edit.
        /// </summary>
        private bool isRowEditing;

        /// <summary>
        /// Saves the outgoing baseline before loading the newly selected one from its
        /// representation, then refreshes the rows and recomputes expected percentages. If the
        /// selection becomes empty, the field keeps the previous baseline.
        /// </summary>
        private void BaseLine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var bl2 = (BaseLineRep)cb_BaseLine.SelectedItem;

            if (isRowEditing)
            {
                // Puts back the item that was just deselected, undoing the user's choice while a
                // row is being edited.
                cb_BaseLine.SelectedItem = e.RemovedItems[0];
                return;
            }

            if (BaseLine != null)
            {
                BaseLine.Save();
            }

            if (bl2 != null)
            {
                BaseLine = BaseLine.LoadBaseLine(bl2, Project);
            }

            dg_control.Items.Refresh();
            Compute_Expected_tpc();
        }

        /// <summary>
        /// Used by callers that already hold a loaded baseline. The old baseline is saved only when
        /// a non-null replacement is given, so passing null drops it unsaved.
        /// </summary>
        public void SetBaseLine(BaseLine baseLine, BaseLineRep baseLineRep)
        {
            if (BaseLine != null && baseLine != null)
            {
                BaseLine.Save();
            }

            BaseLine = baseLine;
            cb_BaseLine.SelectedItem = baseLineRep;
            // Discards any pending cell edit so it is not committed against the newly assigned
            // baseline.
            dg_control.CancelEdit();
            // The refresh is posted at background priority, so it runs after the combo change and
            // the cancelled edit have been processed.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { dg_control.Items.Refresh(); }));
            Compute_Expected_tpc();
        }

        /// <summary>
        /// The old control is saved only when both a new control and its representation are given.
        /// </summary>
        public void SetControl(Control control, ControlRep controlRep)
        {
            if (Control != null && control != null && controlRep != null)
            {
                Control.Save();
            }

            Control = control;

            // If controlRep differs from the current selection, Control_SelectionChanged runs
            // synchronously inside this assignment. It saves the control just assigned and
            // replaces the field with one loaded from controlRep.
            cb_Control.SelectedItem = controlRep;
            dg_control.CancelEdit();
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { dg_control.Items.Refresh(); }));
            Compute_Expected_tpc();
        }

        /// <summary>
        /// Clearing the picker does nothing. Picking a date with no control selected clears the
        /// picker again, which re-enters this handler and stops at the first check.
        /// </summary>
        private void ControlDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!dp_control_date.SelectedDate.HasValue)
            {
                return;
            }

            if (Control == null)
            {
                dp_control_date.SelectedDate = null;
            }
            else
            {
                if (Control.Date != dp_control_date.SelectedDate.GetValueOrDefault())
                {
                    Control.Date = dp_control_date.SelectedDate ?? DateTime.Today;
                    dg_control.Items.Refresh();
                    BaseUpdated.Invoke(BaseLine, Control);
                    ControlUpdated.Invoke();
                    Compute_Expected_tpc();
                }
            }
        }

        /// <summary>
        /// Saves the outgoing control, loads the selected one, makes it the project's current
        /// control and shows its date. If the selection is cleared, the field keeps the previous
        /// control.
        /// </summary>
        private void Control_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var c2 = (ControlRep)cb_Control.SelectedItem;

            // Uses the Windows Forms cursor, which is set back to the default at the end of this
            // handler.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            if (Control != null)
            {
                Control.Save();
            }

            if (c2 != null)
            {
                Control = Control.LoadControl(c2, Project);
                Project.CurrentControl = Control;
                dp_control_date.SelectedDate = Control.Date;
            }

            dg_control.Items.Refresh();
            ControlUpdated.Invoke();
            Compute_Expected_tpc();

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Sets TpcExpected for all final activities, or only for a when a is given and final. The
        /// reference point is the latest date among all project controls, not only the selected
        /// one. It needs a project, a baseline and at least one control.
        /// </summary>
        public void Compute_Expected_tpc(Activity a = null)
        {
            if (Project == null || BaseLine == null || Project.Controls.Count == 0)
            {
                return;
            }

            // Takes the maximum control date; for example, controls on day 3 and day 10 give day
            // 10.
            DateTime controlmax = DateTime.MinValue;

            for (int i = 0; i < Project.Controls.Count; i++)
            {
                if (Project.Controls[i].Date >= controlmax)
                {
                    controlmax = Project.Controls[i].Date;
                }
            }

            var Targets = new List<Activity>();

            if (a == null)
            {
                Targets = Project.AllActivites.FindAll(x => x.IsFinal);
            }
            else if (a.IsFinal)
            {
                Targets.Add(a);
            }

            foreach (Activity At in Targets)
            {
                // An activity with no baseline entry, or whose repeat count differs from the
                // baseline's, gets NaN rather than a percentage.
                if (!BaseLine.Activities.ContainsKey(At.GlobalId))
                {
                    At.TpcExpected = double.NaN;
                    continue;
                }

                BaseLineActivity b = BaseLine.Activities[At.GlobalId];
                if (b.Repeats != At.Repeats)
                {
                    At.TpcExpected = double.NaN;
                    continue;
                }

                // On or before the baseline start the expected value is 0.
                if (controlmax <= b.StartDate)
                {
                    At.TpcExpected = 0;
                    continue;
                }

                // From the day before the baseline finish onward the expected value is 100; for
                // example, a finish on day 20 gives 100 from day 19.
                if (controlmax >= b.FinishDate.AddDays(-1))
                {
                    At.TpcExpected = 100;
                    continue;
                }

                int ctrlday = 0;
                DateTime PreDate;

                // A process activity is split into b.Repeats sub-activities. The first loop adds
                // the baseline quantity of each completed sub-activity (its duration when
                // TotalQuantity is 0). It stops at the first sub-activity that is missing from the
                // baseline or whose day before finish is after controlmax, and leaves i at that
                // sub-activity.
                if (At.IsProcess)
                {
                    double Qe = 0;
                    int i;
                    BaseLineActivity o = null;
                    for (i = 0; i < b.Repeats; i++)
                    {
                        Activity act = At.GetSubActivity(i);
                        if (!BaseLine.Activities.ContainsKey(act.GlobalId))
                        {
                            break;
                        }

                        o = BaseLine.Activities[act.GlobalId];
                        if (o.FinishDate.AddDays(-1) > controlmax)
                        {
                            break;
                        }

                        if (At.TotalQuantity != 0)
                        {
                            Qe += o.Quantity;
                        }
                        else
                        {
                            Qe += o.Duration;
                        }
                    }

                    // The sub-activity where counting stopped must have a baseline entry;
                    // otherwise the result is NaN.
                    if (!BaseLine.Activities.ContainsKey(At.GetSubActivity(i).GlobalId))
                    {
                        At.TpcExpected = double.NaN;
                        continue;
                    }

                    // Walks day offsets from that sub-activity's baseline start with
                    // PreviewStartDate. For each day not after controlmax, it adds one day's share
                    // of the last read entry o, or one whole day when counting duration. For
                    // example, o with quantity 30 over duration 10 and four elapsed days adds 12.
                    DateTime d = BaseLine.Activities[At.GetSubActivity(i).GlobalId].StartDate;
                    while (true)
                    {
                        PreDate = At.PreviewStartDate(d, ctrlday);
                        if (PreDate > controlmax)
                        {
                            break;
                        }

                        if (At.TotalQuantity != 0)
                        {
                            Qe += o.Quantity / o.Duration;
                        }
                        else
                        {
                            Qe++;
                        }
                        ctrlday++;
                    }

                    // With quantities, the result is capped at 100; for example, Qe 45 against a
                    // baseline quantity of 60 gives 75. Without quantities, it is the share of
                    // ProcessDuration, with no cap.
                    if (At.TotalQuantity != 0)
                    {
                        At.TpcExpected = Qe >= b.Quantity ? 100 : 100 * Qe / b.Quantity;
                    }
                    else
                    {
                        At.TpcExpected = 100 * Qe / At.ProcessDuration;
                    }
                }
                else
                {
                    // With K = alpha / duration and n = -log10 K / log10 duration, K·duration^n
                    // equals 1, so the curve reaches 100 at the baseline duration. For example,
                    // alpha 2 and duration 10 give K 0.2 and n ≈ 0.699, and day 5 gives about
                    // 61.6.
                    double K = (At.GetAlphaLearinig()) / b.Duration;
                    double n = -(Math.Log10(K)) / (Math.Log10(b.Duration));
                    // At the end of the loop, ctrlday is one more than the number of offsets from
                    // 1 whose preview date is on or before controlmax, so it is at least 1.
                    do
                    {
                        ctrlday++;
                        PreDate = At.PreviewStartDate(b.StartDate, ctrlday);
                    } while (PreDate <= controlmax);

                    At.TpcExpected = ((K) * Math.Pow(ctrlday, n)) * 100;
                }
            }
        }

        #region XlsCreation

        /// <summary>
        /// Called from outside to sync the grid with an activity picked elsewhere. SelectedActvity
        /// is set before the grid selection, so SelectionChanged sees the same activity and does
        /// not raise the event again. If no row matches, Find returns null and the grid selection
        /// is cleared.
        /// </summary>
        public void SelectActivity(Activity act)
        {
            if (SelectedActvity == act || Activities == null)
            {
                return;
            }

            SelectedActvity = act;

            try
            {
                dg_control.SelectedItem = Activities.Find(x => x.Activity == act);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Checks the licence flag and shows the trial or licence message before revalidating. It
        /// requires a baseline, saves the baseline and any control, then writes the control report
        /// to the chosen file and opens it.
        /// </summary>
        private void ExportoExcel(object sender, RoutedEventArgs e)
        {
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                MainWindow.ValidateLicense(false);
                return;
            }

            if (BaseLine == null)
            {
                MessageBox.Show(Lanravio.Properties.Resources.No_base_line_selected__Please_select_one_in_the_selector_or_create_a_new_one_the_Main_tab, Lanravio.Properties.Resources.No_Baseline_selected_, MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }

            BaseLine.Save();

            if (Control != null)
            {
                Control.Save();
            }

            var dlg = new SaveFileDialog { FileName = Project.Name + " - BaseLine Report", DefaultExt = ".xlsx", Filter = "Excel Files (.xlsx)|*.xlsx" };

            if (dlg.ShowDialog() == true)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                try
                {
                    ControlReport.CreateControlReport(Project, BaseLine, dlg.FileName);
                    Proyect.ShowExcelFile(dlg.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Stop);
                }

                // The cursor is reset after the try block, so a failed report also restores it.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// The async method returns void, so this click handler starts the export and returns
        /// without waiting for it.
        /// </summary>
        private void ExportoBoQ(object sender, RoutedEventArgs e) { ExportPricedBillOfQuantitiesAsync(); }

        /// <summary>
        /// Runs a series of gates before the options dialog: the licence flag, at least one final
        /// activity with executed progress, availability of the K option, no final activity placed
        /// directly under the first top-level activity, a disclaimer, the target file not being
        /// open, and no forbidden characters in activity ids. It then optionally captures images,
        /// builds the report and restores the selection.
        /// </summary>
        public async void ExportPricedBillOfQuantitiesAsync()
        {
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                MainWindow.ValidateLicense(false);
                return;
            }

            if (!Project.AllActivites.Any(x => x.IsFinal && x.Tpcexecuted > 0))
            {
                MessageBox.Show(Lanravio.Properties.Resources.BoQ_No_Activities_Text_1, Lanravio.Properties.Resources.BoQ_No_Activities_Cap, MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }

            // The K value option is unchecked and disabled when the project has no polynomial
            // formula, and a label explains why.
            if (Project.Polynomial_Formula.Count == 0)
            {
                Dialog_ExcelOptions.cb_K_Value.IsChecked = false;
                Dialog_ExcelOptions.cb_K_Value.IsEnabled = false;
                Dialog_ExcelOptions.lb_No_Form.Content = Lanravio.Properties.Resources.BoQ_No_Formula_Text_1;
            }
            else
            {
                Dialog_ExcelOptions.cb_K_Value.IsEnabled = true;
                Dialog_ExcelOptions.lb_No_Form.Content = "";
            }

            var ToSelect = "";
            var Missed = new List<ActivityNode>();

            foreach (Activity Act in Project.AllActivites)
            {
                // Final activities whose parent is the first node of Project.Activities are
                // collected and listed, and they block the export. Names are cut to 40 characters,
                // so a 55-character name shows only its first 40.
                if (!Act.IsFinal || ((ActivityNode)Act).Parent.Id != Project.Activities.First.Value.Id)
                {
                    continue;
                }

                ToSelect += "•" + Act.Id + "\t" + Act.Name.Substring(0, Math.Min(Act.Name.Length, 40)) + "\n";
                Missed.Add((ActivityNode)Act);
            }

            if (Missed.Count > 0)
            {
                MessageBox.Show(
                    Lanravio.Properties.Resources.BoQ_Activities_Without_Chapter_Text_1 + "\n" + Lanravio.Properties.Resources.BoQ_Activities_Without_Chapter_Text_2 + "\n\n" + ToSelect,
                    Lanravio.Properties.Resources.BoQ_Activities_Without_Chapter_Cap, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (BaseLine != null)
            {
                BaseLine.Save();
            }

            if (Control != null)
            {
                Control.Save();
            }

            // Only a Yes answer continues; No ends the export after the baseline and control have
            // already been saved.
            if (MessageBox.Show(
                    Lanravio.Properties.Resources.BoQ_1 + "\n\n" + Lanravio.Properties.Resources.BoQ_2 + "\n\n" + Lanravio.Properties.Resources.BoQ_3 + "\n\n" + Lanravio.Properties.Resources.Do_you_want_to_proceed,
                    Lanravio.Properties.Resources.Legal_Disclaimer, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                return;
            }

            // The default file name includes today's short date with slashes replaced by hyphens,
            // since a slash cannot appear in a file name.
            var dlg = new SaveFileDialog
            {
                FileName = Project.Name + " - " + Lanravio.Properties.Resources.Payment_App + " - " + DateTime.Today.ToShortDateString().Replace("/", "-"),
                DefaultExt = ".xlsx",
                Filter = "Excel Files (.xlsx)|*.xlsx"
            };

            // The progress dialog is created here but shown only when activity images are
            // requested.
            var dp = new DialogoProgreso("Excel BoQ Report", "Processing Report") { ReportaProgreso = false };

            if (dlg.ShowDialog() == true)
            {
                GC.Collect();
                // The open-file check uses only the file name, not the full path. Whichever answer
                // the user gives, the export ends.
                if (Proyect.CheckExcelFileIsOpen(Path.GetFileName(dlg.FileName)))
                {
                    MessageBox.Show(Lanravio.Properties.Resources.BoQ_Error_Excel_Report_Open_Text_1, Lanravio.Properties.Resources.BoQ_Error_Excel_Report_Open_Cap,
                        MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    return;
                }

                var FindForbiden = false;

                // Each activity id is tested against every character in Variables.forbiden, so an
                // id with two different forbidden characters adds two lines to the message.
                var ActErrors = Lanravio.Properties.Resources.BoQ_Forbiden_Chars_Text;

                foreach (var act in Project.AllActivites)
                {
                    foreach (var c in Variables.forbiden)
                    {
                        if (!act.Id.Contains(c))
                        {
                            continue;
                        }

                        ActErrors += "\n  •" + act.Id + "\t" + c;
                        FindForbiden = true;
                    }
                }

                if (FindForbiden)
                {
                    MessageBox.Show(ActErrors, Lanravio.Properties.Resources.BoQ_Forbiden_Chars_Cap, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var InitialSelectedAct = SelectedActvity;

                var Title = Application.Current.MainWindow.Title;
                // Any title character above code 127 disables the image option; for example, 'é'
                // is 233.
                var TitleValido = !InvalidASCIICodes(Title);

                var ListaImagenesActFactibles = new List<string>();

                // An activity qualifies for an image when it is final, has nonzero executed
                // progress, has at least one quantity whose PropertyItem is disabled, and has at
                // least one visible quantity. Ids are listed once each.
                foreach (Activity Act in Project.AllActivites.Where(x => x.IsFinal))
                {
                    if (Act.Tpcexecuted != 0 && Act.Quantities.Count > 0)
                    {
                        if (Act.Quantities.Any(x => x.PropertyItem.IsEnabled == false))
                        {
                            if (Act.Quantities.Any(x => x.Visible) && !ListaImagenesActFactibles.Contains(Act.Id))
                            {
                                ListaImagenesActFactibles.Add(Act.Id);
                            }
                        }
                    }
                }

                var TotalImagenes = ListaImagenesActFactibles.Count;

                Dialog_ExcelOptions.cb_BaseLine.ItemsSource = Project.BaseLines;
                // Images can be chosen only when at least one activity qualifies and the window
                // title is plain ASCII.
                Dialog_ExcelOptions.ImagesEnabled = (TotalImagenes > 0) & TitleValido;
                Dialog_ExcelOptions.lb_Act_ImagesCount.Content = "(" + TotalImagenes + " Images).";
                Dialog_ExcelOptions.Validate();
                Dialog_ExcelOptions.sl_opacity.Value = Variables.ModelOpacity;

                var ListModelFilesWithMissingElements = new List<string>();

                // Collects the distinct source models of broken quantities with disabled property
                // items; any entry makes the warning label visible.
                foreach (Activity Act in Project.AllActivites.Where(x => x.IsFinal))
                {
                    foreach (PropertyItemAssignment Attr in Act.Quantities.Where(x => x.PropertyItem.IsEnabled == false))
                    {
                        if (Attr.IsBroken && !ListModelFilesWithMissingElements.Contains(Attr.FromModel))
                        {
                            ListModelFilesWithMissingElements.Add(Attr.FromModel);
                        }
                    }
                }

                Dialog_ExcelOptions.lb_model_warning.Visibility = ListModelFilesWithMissingElements.Count() > 0 ? Visibility.Visible : Visibility.Hidden;

                Dialog_ExcelOptions.Owner = Application.Current.MainWindow;

                Dialog_ExcelOptions.ShowDialog();

                // Res is read only after the modal dialog closes; when it is false, nothing
                // further happens and the global report flags stay unset.
                if (Dialog_ExcelOptions.Res)
                {
                    GC.Collect();
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                    Variables.IsBudgetReport = true;
                    Variables.IFC_ExportPricedBillOfQuantities = true;

                    // The id option passed to the report is the text content of the chosen combo
                    // item.
                    var OptionID = ((ContentControl)Dialog_ExcelOptions.cb_ID.SelectedItem).Content.ToString();

                    try
                    {
                        var BoQ_BaseLine = "";
                        // A baseline name is passed only for reports based on baseline costs;
                        // otherwise the report receives an empty string.
                        if (Dialog_ExcelOptions.rb_BasedOnBaseLineCosts.IsChecked.Value)
                        {
                            BoQ_BaseLine = ((BaseLineRep)Dialog_ExcelOptions.cb_BaseLine.SelectedItem).Name;
                        }

                        if (Dialog_ExcelOptions.cb_ActivityImage.IsChecked.Value)
                        {
                            if (!Directory.Exists(Variables.recordDir))
                            {
                                Directory.CreateDirectory(Variables.recordDir);
                            }

                            // The image folder is created if missing and emptied before capture so
                            // that only this run's frames are present; it is emptied again after
                            // the report.
                            Clean_img_folder();

                            var cont = 0;

                            dp.Show();
                            dp.SetOwner();
                            dp.agragar_linea("Pre-Processing Images");

                            // The first pass visits every final activity. For each, it clears the
                            // mesh and raises SelectedActivityEvent on the dispatcher at Send
                            // priority, awaits that work, and pauses 250 ms before the next
                            // activity.
                            foreach (Activity act in Project.AllActivites.Where(x => x.IsFinal))
                            {
                                var updateUITask = new Task(() =>
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        act.wpfmesh = null;
                                        PruebaBim.SubactBudgetReport = -1;
                                        SelectedActivityEvent.Invoke(act);
                                    }, DispatcherPriority.Send);
                                });

                                updateUITask.Start();
                                await Task.WhenAll(updateUITask);
                                Thread.Sleep(250);
                            }

                            // The second pass visits only activities that qualify for an image. It
                            // selects the activity and reports progress, waits 500 ms, then saves
                            // the frame as the activity id plus .png in the record folder.
                            foreach (var act in Project.AllActivites.Where(x => x.IsFinal))
                            {
                                var FrameName = act.Id;

                                if (ListaImagenesActFactibles.Contains(act.Id))
                                {
                                    ++cont;

                                    var updateUITask = new Task(() =>
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            PruebaBim.SubactBudgetReport = -1;
                                            SelectedActivityEvent.Invoke(act);

                                            // Progress for item 3 of 12 shows 25.0% (formatted for
                                            // the culture) and reports the integer 25; item 1 of 3
                                            // reports 33 because of integer division.
                                            dp.agragar_linea("Processing Image: " + FrameName + "\t\t" + ((double)cont / TotalImagenes).ToString("P1"));
                                            dp.ReportarProgreso((100 * cont) / TotalImagenes);
                                        }, DispatcherPriority.Send);

                                        Thread.Sleep(500); // wait for configuration idealy "get done event"
                                    });

                                    updateUITask.Start();
                                    await Task.WhenAll(updateUITask);

                                    var updateUITask2 = new Task(() =>
                                    {
                                        lock (FrameName)
                                        {
                                            Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                UIElement HR = new UIElement();
                                                HR = PruebaBim.PruebaBIMUI;
                                                PruebaBim.SaveVideoFrame(Variables.recordDir, FrameName + ".png", HR, true);

                                            }, DispatcherPriority.Send);
                                        }
                                    });

                                    updateUITask2.Start();
                                    await Task.WhenAll(updateUITask2);
                                    Thread.Sleep(250); // wait for configuration idealy "get done event"
                                }
                            }
                        }

                        // Receives the image folder and the list of activity ids with images,
                        // together with the cost basis chosen from the radio buttons and the
                        // option checkboxes.
                        PricedBoQReport.CreateBoQReport(
                            Project,
                            BoQ_BaseLine,
                            dlg.FileName,
                            Variables.recordDir,
                            ListaImagenesActFactibles,
                            OptionID,
                            Dialog_ExcelOptions.rb_BasedOnCurrentCost.IsChecked.Value,
                            Dialog_ExcelOptions.rb_BasedOnBaseLineCosts.IsChecked.Value,
                            Dialog_ExcelOptions.rb_BasedOnBilling.IsChecked.Value,
                            Dialog_ExcelOptions.cb_Sum_Level.IsChecked.Value,
                            Dialog_ExcelOptions.cb_Sum_Element.IsChecked.Value,
                            Dialog_ExcelOptions.cb_ActivityImage.IsChecked.Value,
                            Dialog_ExcelOptions.cb_K_Value.IsChecked.Value);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Stop);
                    }

                    await Task.WhenAll();
                    Clean_img_folder();

                    Variables.IsBudgetReport = false;
                    Variables.IFC_ExportPricedBillOfQuantities = false;
                    // The drawing flag is raised only around the event that restores the activity
                    // selected before the export.
                    PruebaBim.InicialyzeDrawings = true;
                    SelectedActvity = InitialSelectedAct;
                    SelectedActivityEvent.Invoke(SelectedActvity);
                    PruebaBim.InicialyzeDrawings = false;
                    dp.Close();

                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Passed to rows as a delegate, so they always read the baseline currently held by the
        /// panel.
        /// </summary>
        public BaseLine GetBaseLine()
        {
            return BaseLine;
        }

        public Control GetControl()
        {
            return Control;
        }

        /// <summary>
        /// Resolves the scroll viewer on demand and does nothing if the grid's template has not
        /// been built yet.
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
        /// Takes the first visual child of the grid and, when it is a Decorator, uses its child as
        /// the ScrollViewer. After it succeeds once, later calls return immediately. Turning off
        /// CanContentScroll makes offsets physical units rather than row counts, so another view
        /// can follow them.
        /// </summary>
        private void SetScroll()
        {
            if (ScrollViewer != null || VisualTreeHelper.GetChildrenCount(dg_control) == 0)
            {
                return;
            }

            if (VisualTreeHelper.GetChild(dg_control, 0) is Decorator border)
            {
                ScrollViewer = border.Child as ScrollViewer;

                if (ScrollViewer != null)
                {
                    ScrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
                    ScrollViewer.CanContentScroll = false;
                }
            }
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Sends every vertical offset change to ViewPortChanged; a handler must be attached
            // before the grid scrolls.
            ViewPortChanged.Invoke(ScrollViewer.VerticalOffset);
        }

        /// <summary>
        /// Saves the control and then the baseline, skipping whichever is not set.
        /// </summary>
        public void Save()
        {
            if (Control != null)
            {
                Control.Save();
            }

            if (BaseLine != null)
            {
                BaseLine.Save();
            }
        }

        /// <summary>
        /// The field is nulled before the combo is cleared, so the selection handler saves nothing
        /// and the control's unsaved changes are not written here.
        /// </summary>
        private void ClearControl_Click(object sender, RoutedEventArgs e)
        {
            Control = null;
            Project.CurrentControl = null;
            dp_control_date.SelectedDate = null;
            cb_Control.SelectedValue = null;
            dg_control.Items.Refresh();
        }

        /// <summary>
        /// The button's CommandParameter names what to delete. The last baseline cannot be removed
        /// while controls exist.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var target = (string)((Button)sender).CommandParameter;

            if (target == "BaseLine")
            {
                if (Project.BaseLines.Count == 1 && Project.Controls.Count > 0)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Control_BaseLine_Remove_Text_1 + "\n" + Lanravio.Properties.Resources.Control_BaseLine_Remove_Text_2, Lanravio.Properties.Resources.Control_BaseLine_Remove_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The baseline field is cleared before the event is raised, so it will not be
                // saved by a later selection change.
                BaseLine = null;
                DeleteBase.Invoke((BaseLineRep)cb_BaseLine.SelectedValue, null);
            }
            else if (target == "Control")
            {
                DeleteBase.Invoke(null, (ControlRep)cb_Control.SelectedValue);
            }

            Compute_Expected_tpc();
        }

        /// <summary>
        /// Requires a baseline and a selected final activity before opening the update dialog.
        /// </summary>
        private void UpdateActivityInBaseLine(object sender, RoutedEventArgs e)
        {
            if (BaseLine == null)
            {
                MessageBox.Show(Lanravio.Properties.Resources.No_base_line_selected__Please_select_one_in_the_selector_or_create_a_new_one_the_Main_tab, Lanravio.Properties.Resources.No_Baseline_selected_, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (SelectedActvity == null || !SelectedActvity.IsFinal)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Control_Update_BaseLine_Text_1 + "\n" + Lanravio.Properties.Resources.Control_Update_BaseLine_Text_2, Lanravio.Properties.Resources.Control_Update_BaseLine_Cap, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var act = SelectedActvity;
            var dialog = new UpdateBaseLineDialog(Project, act, BaseLine);
            // Because the activity is final at this point, these lines check and enable the
            // current-activity option and uncheck the all-project option.
            dialog.cb_actual_activity.IsChecked = act.IsFinal;
            dialog.cb_All_Proyect.IsChecked = !act.IsFinal;
            dialog.cb_actual_activity.IsEnabled = act.IsFinal;
            dialog.cb_actual_base_line.IsChecked = true;
            // Updating all baselines can be chosen only when the project has more than one.
            dialog.cb_All_base_line.IsEnabled = Project.BaseLines.Count > 1;
            dialog.ShowDialog();

            // After a full update, both fields are nulled and both selection handlers are called
            // directly. Nothing stale is saved over the updated data, and each item is reloaded
            // from the entry still selected in its combo.
            if (dialog.UpdateBaseLineDialogResult == UpdateBaseLineDialog.UpdateBaseLineDialogResults.AllUpdated)
            {
                BaseLine = null;
                BaseLine_SelectionChanged(null, null);
                Control = null;
                Control_SelectionChanged(null, null);
                BaseUpdated.Invoke(BaseLine, Control);
            }

            Compute_Expected_tpc();
        }

        /// <summary>
        /// Licence check, then writes a control template for the whole project to the chosen file
        /// and opens it.
        /// </summary>
        private void ExportTemplateToExcel(object sender, RoutedEventArgs e)
        {
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                MainWindow.ValidateLicense(false);
                return;
            }

            var dlg = new SaveFileDialog { FileName = Project.Name + " - Control Template", DefaultExt = ".xlsx", Filter = "Excel Files (.xlsx)|*.xlsx" };

            if (dlg.ShowDialog() == true)
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                try
                {
                    Reports.ControlTemplate.CreateControlTemplate(Project, dlg.FileName);
                    Proyect.ShowExcelFile(dlg.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Stop);
                }

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Licence check, then an options dialog. The control import option is offered only when a
        /// control is selected, and its label shows the control name and date in the current
        /// culture's short date format.
        /// </summary>
        private void ImportTemplateFromExcel(object sender, RoutedEventArgs e)
        {
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                MainWindow.ValidateLicense(false);
                return;
            }

            var dlg = new OpenFileDialog { Title = "Import Project Actual Costs", DefaultExt = ".xlsx", Filter = "Excel Files (.xlsx)|*.xlsx" };

            if (dlg.ShowDialog() == true)
            {
                var options = new Dialogos.ControlTemplate();
                options.cb_control.IsChecked = Control != null;
                options.cb_control.IsEnabled = Control != null;
                options.tb_Control_Name.Text = Control == null
                    ? Lanravio.Properties.Resources.Control_No_Control_selected
                    : Control.Name + " (" + Control.Date.ToString("d", CultureInfo.CurrentCulture) + ")";
                options.ShowDialog();

                // Proceeds only when the dialog is accepted and at least one of the two import
                // options is checked. After the import it raises BaseUpdated and rebuilds the
                // grid.
                if (options.Res && (options.cb_Act.IsChecked.Value || options.cb_control.IsChecked.Value))
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                    try
                    {
                        Reports.ControlTemplate.ImportTemplateFromExcel(Project, dlg.FileName, Control, options.cb_Act.IsChecked.Value, options.cb_control.IsChecked.Value);
                        BaseUpdated.Invoke(BaseLine, Control);
                        UpdateGrid();
                        MessageBox.Show(Lanravio.Properties.Resources.Dialog_Excel_Import_Actual_Costs_Text_1, Lanravio.Properties.Resources.Dialog_Excel_Import_Actual_Costs_Cap, MessageBoxButton.OK);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                }
            }

            // Placed outside the dialog branches, so the cursor is reset whether the import ran,
            // was cancelled or failed.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Sets the wait cursor whenever visibility changes, whether the panel is being shown or
        /// hidden.
        /// </summary>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
        }

        private bool InvalidASCIICodes(string input)
        {
            // True when any character is outside 7-bit ASCII; an empty string returns false.
            return input.Any(c => c > 127);
        }

        /// <summary>
        /// Deletes every file directly inside the record folder but not its subfolders;
        /// Directory.GetFiles throws if the folder does not exist.
        /// </summary>
        internal static void Clean_img_folder()
        {
            foreach (var file in Directory.GetFiles(Variables.recordDir))
            {
                File.Delete(file);
            }
        }

        #endregion XlsCreation

        /// <summary>
        /// Grid row for one activity node. It caches baseline values (quantity, unit cost, dates,
        /// planned value) and control values (quantity, unit cost, executed, actual cost). Setters
        /// write back into the matching baseline or control entry and notify upward. Rows of
        /// non-final activities show sums of their children, found through the shared dictionary.
        /// </summary>
        public class ControlStrucutre : INotifyPropertyChanged
        {
            /// <summary>
            /// Public backing fields are filled by UpdateValues and by the setters below.
            /// </summary>
            public Nullable<double> quantity;
            public Nullable<double> unitCost;
            public Nullable<double> executed;
            public Nullable<double> actualCost;
            public Nullable<double> earnedValue;
            public Nullable<double> unitCostLB;
            /// <summary>
            /// Copied from the control entry during a full reload.
            /// </summary>
            public int Repeats;
            public Nullable<DateTime> controlstart;
            public Nullable<DateTime> controlfinish;
            public Nullable<double> plannedValue;
            private Nullable<double> quantityLB;
            private readonly GetBaseLineDelegate GetBaseLine;
            private readonly GetControlDelegate GetControl;
            /// <summary>
            /// The control date used for the last aggregation. It is reset to null on every full
            /// reload, so the next ordinary call repeats the date-dependent pass once.
            /// </summary>
            private Nullable<DateTime> LastControlDate = null;
            private readonly Dictionary<int, ControlStrucutre> Strucutres;
            /// <summary>
            /// Reference identity of the baseline and control used for the last full reload; a
            /// different object triggers another reload.
            /// </summary>
            private BaseLine LastBaseLine = null;
            private Control LastControl = null;

            /// <summary>
            /// Reading Unit first refreshes the cached values, so displaying this column brings the
            /// row up to date.
            /// </summary>
            public string Unit { get { UpdateValues(); return Activity.Unit; } set { Activity.Unit = value; } }

            /// <summary>
            /// Writes only when the baseline has an entry for this activity; a null value is stored
            /// as 0. No change is announced.
            /// </summary>
            public Nullable<double> QuantityLB
            {
                get { return quantityLB; }
                set
                {
                    if (BaseLine != null && BaseLine.Activities.ContainsKey(Activity.GlobalId))
                    {
                        quantityLB = BaseLine.Activities[Activity.GlobalId].Quantity = value.GetValueOrDefault();
                    }
                }
            }

            /// <summary>
            /// PlannedValue is passed up with update set, so each ancestor sums its children again;
            /// the dependent indicators are then only announced.
            /// </summary>
            public Nullable<double> UnitCostLB
            {
                get { return unitCostLB; }
                set
                {
                    if (BaseLine != null && BaseLine.Activities.ContainsKey(Activity.GlobalId))
                    {
                        unitCostLB = BaseLine.Activities[Activity.GlobalId].UnitCost = value.GetValueOrDefault();
                        PropagateUpdate("PlannedValue", true);
                        PropagateUpdate("EarnedValue");
                        PropagateUpdate("CostVariation");
                        PropagateUpdate("CostPerfIndex");
                        PropagateUpdate("ScheduleVariation");
                        PropagateUpdate("PerfIndex");
                    }
                }
            }

            /// <summary>
            /// Filled by UpdateValues; assigning it does not write to the baseline.
            /// </summary>
            public Nullable<DateTime> StartDateLB { get; set; }

            public Nullable<DateTime> FinishDateLB { get; set; }

            /// <summary>
            /// Read live from the control entry, not cached. A null assignment is ignored.
            /// </summary>
            public Nullable<DateTime> ControlStart
            {
                get
                {
                    if (Control != null && Control.Activities.ContainsKey(Activity.GlobalId))
                    {
                        return Control.Activities[Activity.GlobalId].ControlStart;
                    }

                    return null;
                }
                set
                {
                    if (value.HasValue && Control != null && Control.Activities.ContainsKey(Activity.GlobalId))
                    {
                        Control.Activities[Activity.GlobalId].ControlStart = value.Value;
                    }
                }
            }

            /// <summary>
            /// Like ControlStart, but the nullable value is stored as given.
            /// </summary>
            public Nullable<DateTime> ControlFinish
            {
                get
                {
                    if (Control != null && Control.Activities.ContainsKey(Activity.GlobalId))
                    {
                        return Control.Activities[Activity.GlobalId].ControlFinish;
                    }

                    return null;
                }
                set
                {
                    if (value.HasValue && Control != null && Control.Activities.ContainsKey(Activity.GlobalId))
                    {
                        Control.Activities[Activity.GlobalId].ControlFinish = value;
                    }
                }
            }

            public Nullable<double> PlannedValue => plannedValue;

            /// <summary>
            /// The control quantity feeds EarnedValue, so ancestors are summed again through
            /// PropagateUpdate.
            /// </summary>
            public Nullable<double> Quantity
            {
                get { return quantity; }
                set
                {
                    if (Control != null && Control.Activities.ContainsKey(Activity.GlobalId))
                    {
                        quantity = Control.Activities[Activity.GlobalId].Quantity = value.GetValueOrDefault();
                        PropagateUpdate("EarnedValue", true);
                        PropagateUpdate("CostVariation");
                        PropagateUpdate("CostPerfIndex");
                        PropagateUpdate("ScheduleVariation");
                        PropagateUpdate("PerfIndex");
                    }
                }
            }

            public Nullable<double> UnitCost
            {
                get { return unitCost; }
                set
                {
                    if (Control != null && Control.Activities.ContainsKey(Activity.GlobalId))
                    {
                        unitCost = Control.Activities[Activity.GlobalId].UnitCost = value.GetValueOrDefault();
                    }
                }
            }

            /// <summary>
            /// Executed is a percentage, divided by 100 in EarnedValue. The final BIMUpdate climbs
            /// without notifying rows, and the root raises it for the panel's ControlUpdated.
            /// </summary>
            public Nullable<double> Executed
            {
                get { return executed; }
                set
                {
                    if (Control != null && Control.Activities.ContainsKey(Activity.GlobalId))
                    {
                        executed = Control.Activities[Activity.GlobalId].TPCExecuted = value.GetValueOrDefault();
                        PropagateUpdate("EarnedValue", true);
                        PropagateUpdate("CostVariation");
                        PropagateUpdate("CostPerfIndex");
                        PropagateUpdate("ScheduleVariation");
                        PropagateUpdate("PerfIndex");
                        PropagateUpdate("BIMUpdate");
                    }
                }
            }

            /// <summary>
            /// Only final activities accept an actual cost. Ancestors sum it, and each level's
            /// ActualCost notification makes the panel recompute the control totals.
            /// </summary>
            public Nullable<double> ActualCost
            {
                get { return actualCost; }
                set
                {
                    if (Control != null && Control.Activities.ContainsKey(Activity.GlobalId) && Activity.IsFinal)
                    {
                        actualCost = Control.Activities[Activity.GlobalId].ActualCost = value.GetValueOrDefault();
                        if (Activity.IsFinal)
                        {
                            PropagateUpdate("ActualCost", true);
                        }
                        PropagateUpdate("CostVariation");
                        PropagateUpdate("CostPerfIndex");
                    }
                }
            }

            public Nullable<double> PlannedValueControl { get; set; }

            /// <summary>
            /// For final activities: Executed × control quantity × baseline unit cost / 100, and
            /// null if any of them is null. For example, 40, 250 and 12 give 1200. Non-final rows
            /// return the stored sum of their children.
            /// </summary>
            public Nullable<double> EarnedValue
            {
                get
                {
                    if (Activity.IsFinal)
                    {
                        return (Executed * Quantity * unitCostLB) / 100;
                    }
                    else
                    {
                        return earnedValue;
                    }
                }
            }

            /// <summary>
            /// Earned value minus actual cost; for example, 1200 − 1500 = −300. It is null when
            /// either value is missing.
            /// </summary>
            public Nullable<double> CostVariation
            {
                get
                {
                    var eV = EarnedValue;
                    var aC = ActualCost;

                    if (eV.HasValue && aC.HasValue)
                    {
                        return eV.GetValueOrDefault() - aC.GetValueOrDefault();
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            /// <summary>
            /// Earned value over actual cost; for example, 1200 / 1500 = 0.8. Since this is double
            /// division, an actual cost of 0 gives infinity or NaN instead of throwing.
            /// </summary>
            public Nullable<double> CostPerfIndex
            {
                get
                {
                    var eV = EarnedValue;
                    var aC = ActualCost;

                    if (eV.HasValue && aC.HasValue)
                    {
                        return eV.GetValueOrDefault() / aC.GetValueOrDefault();
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            /// <summary>
            /// Earned value minus the baseline budget up to the control date.
            /// </summary>
            public Nullable<double> ScheduleVariation
            {
                get
                {
                    var eV = EarnedValue;
                    var pV = PlannedValueControl;

                    if (eV.HasValue && pV.HasValue)
                    {
                        return eV.GetValueOrDefault() - pV.GetValueOrDefault();
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            /// <summary>
            /// Earned value over the baseline budget up to the control date. The empty setter
            /// ignores values written by the grid.
            /// </summary>
            public Nullable<double> PerfIndex
            {
                get
                {
                    var eV = EarnedValue;
                    var pV = PlannedValueControl;

                    if (eV.HasValue && pV.HasValue)
                    {
                        return eV.GetValueOrDefault() / pV.GetValueOrDefault();
                    }
                    else
                    {
                        return null;
                    }
                }

                set { }
            }

            public ActivityNode Activity { get; set; }

            /// <summary>
            /// Evaluated on each access, so the row always sees the panel's current selection.
            /// </summary>
            private BaseLine BaseLine => GetBaseLine();

            private Control Control => GetControl();

            /// <summary>
            /// Shares the panel's dictionary, so lookups see every row that UpdateGrid has
            /// registered.
            /// </summary>
            public ControlStrucutre(ActivityNode activity, GetBaseLineDelegate getBaseLine, GetControlDelegate getControl, Dictionary<int, ControlStrucutre> strucutres)
            {
                Activity = activity;
                GetBaseLine = getBaseLine;
                GetControl = getControl;
                Strucutres = strucutres;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public virtual void OnPropertyChanged(string property)
            {
                if (property != null)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
                }
            }

            /// <summary>
            /// Does a full reload when the baseline or control object differs from the last
            /// refresh, or when forced: it clears the caches, reads the baseline and control
            /// entries, and for non-final rows refreshes each child and sums them. Otherwise it
            /// acts only when the control date has changed, summing the children again or
            /// recomputing planned value. Every child must be present in the dictionary.
            /// </summary>
            public void UpdateValues(bool forced = false)
            {
                if (LastControl != Control || LastBaseLine != BaseLine || forced)
                {
                    LastBaseLine = BaseLine;
                    LastControl = Control;
                    LastControlDate = null;

                    unitCostLB = quantityLB = plannedValue = null;
                    StartDateLB = FinishDateLB = null;

                    if (LastBaseLine != null && LastBaseLine.Activities.ContainsKey(Activity.GlobalId))
                    {
                        quantityLB = LastBaseLine.Activities[Activity.GlobalId].Quantity;
                        unitCostLB = LastBaseLine.Activities[Activity.GlobalId].UnitCost;
                        StartDateLB = LastBaseLine.Activities[Activity.GlobalId].StartDate;
                        FinishDateLB = LastBaseLine.Activities[Activity.GlobalId].FinishDate;
                        UpdatePlannedValue();
                    }

                    quantity = unitCost = executed = actualCost = null;

                    if (LastControl != null && LastControl.Activities.ContainsKey(Activity.GlobalId))
                    {
                        quantity = LastControl.Activities[Activity.GlobalId].Quantity;
                        unitCost = LastControl.Activities[Activity.GlobalId].UnitCost;
                        executed = LastControl.Activities[Activity.GlobalId].TPCExecuted;
                        actualCost = LastControl.Activities[Activity.GlobalId].ActualCost;
                        Repeats = LastControl.Activities[Activity.GlobalId].Repeats;
                    }

                    if (!Activity.IsFinal)
                    {
                        // Sums start at 0, so a non-final row shows 0 rather than null even when
                        // none of its children has data.
                        plannedValue = actualCost = earnedValue = PlannedValueControl = 0;

                        foreach (ActivityNode actControl in Activity.Childrens)
                        {
                            ControlStrucutre controlStrucutre = Strucutres[actControl.GlobalId];
                            controlStrucutre.UpdateValues();

                            plannedValue = plannedValue + (controlStrucutre.PlannedValue ?? 0);
                            earnedValue = earnedValue + (controlStrucutre.EarnedValue ?? 0);
                            actualCost = actualCost + (controlStrucutre.ActualCost ?? 0);
                            PlannedValueControl = PlannedValueControl + (controlStrucutre.PlannedValueControl ?? 0);
                        }
                    }
                }
                else
                {
                    // With the same baseline and control objects, only a change in the control's
                    // date triggers recomputation.
                    if (LastControl != null && LastControl.Date != LastControlDate)
                    {
                        LastControlDate = LastControl.Date;

                        if (!Activity.IsFinal)
                        {
                            actualCost = earnedValue = plannedValue = PlannedValueControl = 0;

                            foreach (ActivityNode actControl in Activity.Childrens)
                            {
                                ControlStrucutre controlStrucutre = Strucutres[actControl.GlobalId];
                                controlStrucutre.UpdateValues();

                                plannedValue = plannedValue + (controlStrucutre.PlannedValue ?? 0);
                                earnedValue = earnedValue + (controlStrucutre.EarnedValue ?? 0);
                                actualCost = actualCost + (controlStrucutre.ActualCost ?? 0);
                                PlannedValueControl = PlannedValueControl + (controlStrucutre.PlannedValueControl ?? 0);
                            }
                        }
                        else
                        {
                            // A final row clears its planned values here. UpdatePlannedValue
                            // restores them when the baseline has an entry; otherwise they stay
                            // null.
                            plannedValue = PlannedValueControl = null;
                        }

                        if (LastBaseLine != null && LastBaseLine.Activities.ContainsKey(Activity.GlobalId))
                        {
                            UpdatePlannedValue();
                        }
                    }
                }
            }

            /// <summary>
            /// Adds every daily budget to the total planned value, and those on or before the
            /// control date to PlannedValueControl. For example, 100 per day over days 1–5 with
            /// control day 3 gives 500 and 300. The caller must ensure that LastBaseLine has an
            /// entry for this activity.
            /// </summary>
            public void UpdatePlannedValue()
            {
                plannedValue = 0;
                PlannedValueControl = 0;

                var ControlDate = LastControl?.Date;

                foreach (KeyValuePair<DateTime, double> Item in LastBaseLine.Activities[Activity.GlobalId].DayBudget)
                {
                    plannedValue = plannedValue + Item.Value;

                    if (ControlDate.HasValue && Item.Key <= ControlDate.GetValueOrDefault())
                    {
                        PlannedValueControl = PlannedValueControl + Item.Value;
                    }
                }
            }

            /// <summary>
            /// Climbs from this row to the root through the parent's GlobalId. When update is set,
            /// each non-final row sums its children's planned, earned and actual values again;
            /// PlannedValueControl is not summed here. Each level announces the property, except
            /// BIMUpdate. At the root, update raises FinalUpdate; otherwise a BIMUpdate property
            /// raises BIMUpdate.
            /// </summary>
            public void PropagateUpdate(string property, bool update = false)
            {
                if (update && !Activity.IsFinal)
                {
                    plannedValue = earnedValue = actualCost = 0;
                    foreach (ActivityNode actControl in Activity.Childrens)
                    {
                        ControlStrucutre controlStrucutre = Strucutres[actControl.GlobalId];
                        controlStrucutre.UpdateValues();

                        plannedValue = plannedValue + (controlStrucutre.PlannedValue ?? 0);
                        earnedValue = earnedValue + (controlStrucutre.EarnedValue ?? 0);
                        actualCost = actualCost + (controlStrucutre.ActualCost ?? 0);
                    }
                }

                if (property != "BIMUpdate")
                {
                    OnPropertyChanged(property);
                }

                if (Activity.Parent != null)
                {
                    // The parent's row must be registered in the dictionary for the climb to
                    // continue.
                    Strucutres[Activity.Parent.GlobalId].PropagateUpdate(property, update);
                }
                else if (update)
                {
                    OnPropertyChanged("FinalUpdate");
                }
                else if (!update && Activity.Parent == null && property == "BIMUpdate")
                {
                    OnPropertyChanged("BIMUpdate");
                }
            }
        }
    }
}
