/*
 * Handlers for the schedule-quality report, export, BCF, project cleanup and printing, all working
 * on the shared Proyect model. The quality check reads the activity graph and fills grids of one
 * QualityNetwork dialog that is reused across calls. Export and print first check the processing,
 * 4D-simulation and Permiteguardar flags. Cleanup finds empty activities and resources on a
 * BackgroundWorker, asks for confirmation, then removes them on the UI thread. Printing fills the
 * PrintOptions filter lists, switches tabs so the panels get laid out, shows the dialog modally,
 * and then restores the earlier selection and legend size.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Smart.Dialogos;
using Smart.Objetos;
using Smart.Paneles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing.Printing;
using System.Linq;
using System.Media;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml.Serialization;
using WinForms = System.Windows.Forms;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using ToolBar = System.Windows.Controls.ToolBar;
using Syncfusion.Windows.Tools.Controls;

namespace Smart {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every run rebuilds each section of the report from the current project, so repeated runs
        /// refresh the same dialog. Each percentage divides a count by total, the number of sorted
        /// activities, in double arithmetic. With no activities this yields NaN, not an exception.
        /// </summary>
        private void Quality_Test(object sender, RoutedEventArgs e) {
            if (quality == null) {
                quality = new Dialogos.QualityNetwork();
                // The handler is attached only when the dialog is created, so reopening the report
                // never subscribes it twice.
                quality.SelectedActivityEvent += new Dialogos.QualityNetwork.SelectedActivityHandler(SelectedActivity);
            }
            // Logic and schedule
            double p = 0, total = Proyect.SortedActivites.Count();
            // Values are the name plus a code: 1 means the activity has no relation at all on that
            // side, 2 means its relations are of the wrong kind. Dictionary.Add throws if two
            // final activities share an Id.
            Dictionary<string, Tuple<string, int>> d = new Dictionary<string, Tuple<string, int>>();
            // For an activity with predecessors, the inner loop stops at the first FS or SS
            // relation. So code 2 is given only when every predecessor is FF or SF, since those
            // never drive the activity's start.
            foreach (var x in Proyect.AllActivites.Where(x => x.IsFinal)) {
                if (x.SubActivities.Count() == 0) {
                    if (x.Predeccessors.Count == 0) {
                        d.Add(x.Id, new Tuple<string, int>(x.Name, 1));
                        p++;
                    } else {
                        bool flag_ss = false;
                        bool flag_fs = false;
                        foreach (var y in x.Predeccessors) {
                            if (y.Type == Relation.RType.FS) {
                                flag_fs = true;
                                break;
                            } else if (y.Type == Relation.RType.SS) {
                                flag_ss = true;
                                break;
                            }
                        }
                        if (!flag_ss && !flag_fs) {
                            d.Add(x.Id, new Tuple<string, int>(x.Name, 2));
                            p++;
                        }
                    }
                } else if (x.SubActivities.First().Predeccessors.Count() == 0) {
                    if (x.SubActivities.Any(y => y.Predeccessors.Count > 1) && x.Continuous) {
                        d.Add(x.Id, new Tuple<string, int>(x.Name, 2));
                    } else {
                        d.Add(x.Id, new Tuple<string, int>(x.Name, 1));
                    }
                }
            }
            quality.dg_starting_missing_logic.ItemsSource = d;
            quality.tb_sml.Text = Lanravio.Properties.Resources.Quality_Logic_Schedule_Starting + $" {p / total:P2}.";
            Dictionary<string, Tuple<string, int>> d1 = new Dictionary<string, Tuple<string, int>>();
            p = 0;
            // This is the finishing-side mirror of the check above. A leaf gets code 2 when none
            // of its successor relations is FS, FF or SF, so none depends on its finish.
            foreach (var x in Proyect.AllActivites.Where(x => x.IsFinal)) {
                if (x.SubActivities.Count() == 0) {
                    if (x.Successors.Count == 0) {
                        d1.Add(x.Id, new Tuple<string, int>(x.Name, 1));
                        p++;
                    } else {
                        bool flag_sf = false;
                        foreach (var y in x.Successors) {
                            if (y.Type == Relation.RType.FS || y.Type == Relation.RType.FF || y.Type == Relation.RType.SF) {
                                flag_sf = true;
                            }
                        }
                        if (!flag_sf) {
                            d1.Add(x.Id, new Tuple<string, int>(x.Name, 2));
                            p++;
                        }
                    }

                } else {
                    // A parent is listed once with code 1 if any subactivity lacks successors. The
                    // break stops a second Add for the same Id, which would throw.
                    foreach (var y in x.SubActivities) {
                        if (y.Successors.Count() == 0) {
                            d1.Add(x.Id, new Tuple<string, int>(x.Name, 1));
                            p++;
                            break;
                        }
                    }
                }
            }
            quality.dg_finishing_missing_logic.ItemsSource = d1;
            quality.tb_fml.Text = Lanravio.Properties.Resources.Quality_Logic_Schedule_Finishing + $" {p / total:P2}.";

            // Dursations and floats
            var dursAndFlotas = new Dictionary<string, Tuple<string, int>>();
            var dursSum = 0d;
            // Subactivities are shown under their parent's name but keyed by their own Id. The
            // average duration is dursSum divided by the activity count; for example, durations 4,
            // 6 and 20 give 10.00.
            foreach (var x in Proyect.SortedActivites) {
                dursSum += x.Duration;
                var name = x.IsSubActivity ? x.ParentName : x.Name;
                dursAndFlotas.Add(x.Id, new Tuple<string, int>(name, x.Duration));
            }
            quality.dg_durations.ItemsSource = dursAndFlotas;
            // Clearing the old sort descriptions keeps repeated runs from stacking keys. The view
            // is then sorted descending by the member behind the second column, which is the tuple
            // holding the duration. Setting SortDirection on the columns only changes the header
            // glyph.
            quality.dg_durations.Items.SortDescriptions.Clear();
            var column = quality.dg_durations.Columns[1];
            quality.dg_durations.Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, ListSortDirection.Descending));
            foreach (DataGridColumn col in quality.dg_durations.Columns)
            {
                col.SortDirection = null;
            }
            column.SortDirection = ListSortDirection.Ascending;
            quality.dg_durations.Items.Refresh();
            quality.tb_durs.Text = Lanravio.Properties.Resources.Quality_durs_and_floats_Durations + $" {dursSum / total:N2})";
            var starFlotas = new Dictionary<string, Tuple<string, int>>();
            dursSum = 0;
            foreach (var x in Proyect.SortedActivites) {
                // An activity's float is the larger of its starting and finishing float; for
                // example, 3 and 5 give 5. Both .Value reads throw if either float is null. Every
                // float goes into the sum, but only positive ones are listed, so the average still
                // spans all activities.
                var flot = Math.Max(x.StartingFloat.Value, x.FinishingFloat.Value);
                dursSum += flot;
                var name = x.IsSubActivity ? x.ParentName : x.Name;
                if (flot > 0) {
                    starFlotas.Add(x.Id, new Tuple<string, int>(name, flot));
                }
            }
            quality.dg_floats.ItemsSource = starFlotas;
            quality.dg_floats.Items.SortDescriptions.Clear();
            column = quality.dg_floats.Columns[1];
            quality.dg_floats.Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, ListSortDirection.Descending));
            foreach (DataGridColumn col in quality.dg_floats.Columns)
            {
                col.SortDirection = null;
            }
            column.SortDirection = ListSortDirection.Ascending;
            quality.dg_floats.Items.Refresh();
            quality.floats.Text = Lanravio.Properties.Resources.Quality_durs_and_floats_Floats + $" {dursSum / total:N2})";

            // Forced Starts
            var d2 = new Dictionary<string, Tuple<string, int>>();
            p = 0;
            foreach (var x in Proyect.SortedActivites) {
                // Any activity whose forcedStart is set is listed with code 2 and counted.
                if (x.forcedStart != null) {
                    d2.Add(x.Id, new Tuple<string, int>(x.IsSubActivity ? x.ParentName : x.Name, 2));
                    p++;
                }
            }
            quality.dg_forced_starts.ItemsSource = d2;
            quality.fs.Text = Lanravio.Properties.Resources.Quality_forced_starts_Forced + $" {p / total:P2}";

            // Critical Activities
            var d3 = new Dictionary<string, string>();
            p = 0;
            foreach (var x in Proyect.SortedActivites) {
                // An activity is critical when either float equals zero. A null float compares
                // unequal to 0 under lifted operators, so it does not by itself make an activity
                // critical.
                if (x.StartingFloat != 0 && x.FinishingFloat != 0) {
                    continue;
                }

                var name = x.IsSubActivity ? x.ParentName : x.Name;
                d3.Add(x.Id, name);
                p++;
            }
            quality.dg_critical_activities.ItemsSource = d3;
            quality.ca.Text = Lanravio.Properties.Resources.Quality_forced_starts_Critical + $" {p / total:P2}";

            // Logic and advance controls

            var d4 = new Dictionary<string, Tuple<string, double, string, double, string>>();
            p = 0;
            // Only final activities that already report progress are checked, against each
            // predecessor relation. The flag is not reset between predecessors, and the
            // ContainsKey test keeps one row per activity: the first predecessor that trips the
            // check.
            foreach (var x in Proyect.SortedActivites.Where(x => x.IsFinal && x.Tpcexecuted > 0)) {
                var flag = false;
                foreach (var y in x.Predeccessors) {
                    // The predecessor is found by trimmed Id among the sorted activities; First
                    // throws if no such Id exists.
                    var z = Proyect.SortedActivites.First(w => w.Id == y.FromActivity.Id.Trim());
                    // A successor that has started while its predecessor shows no progress, at
                    // 0.01 % or less after rounding, is inconsistent whatever the relation type.
                    if (Math.Round(z.Tpcexecuted, 2) <= 0.01 && Math.Round(x.Tpcexecuted, 2) > 0.01) {
                        flag = true;
                    } else if (z.Tpcexecuted > 0 && z.Tpcexecuted < 99.99) {
                        // inicio predecesora
                        var zExe = z.Duration * z.Tpcexecuted / 100;
                        // inicio sucesora
                        var xExe = x.Duration * x.Tpcexecuted / 100;
                        // With a learning factor below 1, progress follows the power curve A·t^B,
                        // where A = alpha / Duration and B = -log10(A) / log10(Duration), so 100 %
                        // is reached at t = Duration. Inverting the curve gives executed days. For
                        // example, Duration 10 and alpha 0.5 give A = 0.05 and B ≈ 1.301, so 40 %
                        // gives 8^(1/1.301) ≈ 4.94 days.
                        var predAlpha = z.GetAlphaLearinig();
                        double predA = 1d / z.Duration;
                        double predB = 1;
                        if (predAlpha < 1) {
                            predA = predAlpha / z.Duration;
                            predB = -Math.Log10(predA) / Math.Log10(z.Duration);
                            zExe = Math.Pow((z.Tpcexecuted / 100) * z.Duration / predAlpha, 1 / predB);
                        }
                        // inicio sucesora
                        var sucAlpha = x.GetAlphaLearinig();
                        double sucA = 1d / x.Duration;
                        double sucB = 1;
                        if (sucAlpha < 1) {
                            sucA = sucAlpha / x.Duration;
                            sucB = -Math.Log10(sucA) / Math.Log10(x.Duration);
                            xExe = Math.Pow((x.Tpcexecuted / 100) * x.Duration / sucAlpha, 1d / sucB);
                        }
                        // Turns the relation's progress lag on the predecessor into whole days
                        // through the inverse of the same power curve. With no learning effect (A
                        // = 1 / Duration, B = 1) this is floor(progress * Duration / 100), so a
                        // 50 % lag on 10 days gives 5 days.
                        // Rounding to 4 places first keeps values like 2.99999 from flooring to 2.
                        int daysP = (int)Math.Floor(Math.Round(Math.Pow((y.progressFromActivity / 100f) / predA, 1 / predB), 4));
                        // With IsMax, the fixed work lag and the progress-derived days compete and
                        // the larger one wins; otherwise they add. For example, a work lag of 2
                        // and daysP of 5 give 5 with IsMax and 7 without.
                        var fromValue = y.IsMax ? Math.Max(y.WorkFromActivity, daysP) : y.WorkFromActivity + daysP;
                        // On the successor side the value is rounded up with Ceiling, not down, so
                        // any fractional day counts as a full one.
                        int daysS = (int)Math.Ceiling(Math.Round(Math.Pow((y.progressToActivity / 100f) / sucA, 1 / sucB), 4));
                        var toValue = y.IsMax ? Math.Max(y.WorkToActivity, daysS) : y.WorkToActivity + daysS;

                        // This branch is reached only while the predecessor is partly done. FS is
                        // therefore always flagged, because the successor has started before its
                        // predecessor finished. SS flags when the predecessor's executed days are
                        // below the required lag. FF flags when the successor's remaining days are
                        // fewer than its lag. SF flags on either condition.
                        switch (y.Type) {
                            case Relation.RType.FS:
                                flag = true;

                                break;


                            case Relation.RType.SS:
                                // The x.Tpcexecuted > 0 test always holds here, because the outer
                                // filter only lets through activities with progress.
                                if (zExe < fromValue && x.Tpcexecuted > 0) {
                                    flag = true;
                                }
                                break;


                            case Relation.RType.FF:
                                if (x.Duration - xExe < toValue) {
                                    flag = true;
                                }
                                break;

                            case Relation.RType.SF:
                                if (zExe < fromValue || (x.Duration - xExe) < toValue) {
                                    flag = true;
                                }
                                break;
                        };
                    }
                    // Each row stores the successor's name and progress, then the predecessor's
                    // Id, its progress and the relation type, all rounded to two decimals.
                    if (flag && !d4.ContainsKey(x.Id)) {
                        d4.Add(x.Id, new Tuple<string, double, string, double, string>(x.Name, Math.Round(x.Tpcexecuted, 2), z.Id, Math.Round(z.Tpcexecuted, 2), y.Type.ToString()));
                        p++;
                    }
                }
            }
            quality.dg_inconsistent_progress.ItemsSource = d4;
            quality.ip.Text = Lanravio.Properties.Resources.Quality_Inconsistent_Control_Progress + $" {p / total:P2}.";

            // Controls
            var d5 = new Dictionary<string, Tuple<string, string>>();
            p = 0;
            if (Proyect.Controls.Count > 0) {
                // The reference date is the latest control date.
                var daeLastControl = Proyect.Controls.OrderBy(x => x.Date).Last().Date;
                foreach (var x in Proyect.SortedActivites.Where(x => x.IsFinal && x.Tpcexecuted < 99.99)) {
                    // Expected progress ends at the start date plus the whole executed days minus
                    // one, counting the start day as day one. For example, 5.7 executed days give
                    // the start date plus 4 days. Unfinished activities whose expected end falls
                    // before the last control are listed.
                    var expedtedE = x.StartDate.AddDays(Math.Floor(x.RealExecutedDays) - 1);
                    if (expedtedE < daeLastControl) {
                        d5.Add(x.Id, new Tuple<string, string>(x.Name, expedtedE.ToShortDateString()));
                        p++;
                    }
                }
                quality.dg_inconsistent_Control.ItemsSource = d5;
                quality.iec.Text = Lanravio.Properties.Resources.Quality_Inconsistent_Control_Date + " " + daeLastControl.ToShortDateString() + ": " + string.Format("{0:P2}.", p / total);
            } else {
                // Clearing the grid stops rows from an earlier run from remaining when the project
                // now has no controls.
                quality.dg_inconsistent_Control.ItemsSource = null;
                quality.iec.Text = Lanravio.Properties.Resources.Quality_Inconsistent_Control_Date + " No Controls";
            }
            // Show is non-modal, so the report stays open beside the main window.
            quality.Show();
        }
        private void ExportoToPortfolio(object sender, RoutedEventArgs e) {
            // Export is refused with a beep and a warning while anything is processing; the text
            // mentions a 4D simulation when that flag is set.
            if ((Smart.Objetos.Variables.Processing || Smart.Objetos.Variables.IFC_Play4D)) {
                System.Media.SystemSounds.Asterisk.Play();
                string t = Lanravio.Properties.Resources.Lanravio_is_processing;
                if (Smart.Objetos.Variables.IFC_Play4D) t += " a 4D Simulation.";
                System.Windows.MessageBox.Show(t, Lanravio.Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Without Permiteguardar the message depends on whether the status is ExpiredTrial.
            // ValidateLicense(false) is then called and the export is abandoned.
            if (!Smart.Objetos.Variables.Permiteguardar) {
                if (Smart.Objetos.Variables.Status == Smart.Objetos.Variables.ValidationStatus.ExpiredTrial)
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                else System.Windows.MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2
                   , Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                ValidateLicense(false);
                return;
            }
            // The control panel is saved before the project is passed to the modal PPMAccessDB
            // dialog.
            pn_control.Save();
            var p = new Smart.Dialogos.PPMAccessDB(Proyect);
            p.ShowDialog();
        }
        private void OpenBCF(object sender, RoutedEventArgs e) {
            // Because the main window owns it, the non-modal BCF manager stays above it and closes
            // with it.
            new Lanravio.Dialogos.BCF_Manager(Proyect) { Owner = Application.Current.MainWindow }.Show();
        }		
		/// <summary>
		/// The flow is a modal CleanProject dialog, a worker that computes the candidates, then a
		/// confirmation and removal on the UI thread. The progress dialog is closed on every
		/// completion path.
		/// </summary>
		private void RemoveEmptyActivities(object sender, RoutedEventArgs e) {
            var form = new CleanProject();
            form.ShowDialog();

            if (!form.IsOk) {
                return;
            }
            var progreso2 = new Dialogos.DialogoProgreso(Lanravio.Properties.Resources.Cleaning, Lanravio.Properties.Resources.Wizard_Remove_7, false) {
                ReportaProgreso = true
            };
            var b = new BackgroundWorker {
                WorkerReportsProgress = true
            };
            b.DoWork += (wsender, we) => {
                ((BackgroundWorker)wsender).ReportProgress(0, Lanravio.Properties.Resources.Computing_activities);
                var emptyActivities = new List<ActivityNode>();
                // Empty activities are collected by a walk that starts from the first top-level
                // activity and fills the list passed in.
                Proyect.ComputeEmptyActvities(Proyect.Activities.ElementAt(0), emptyActivities);

                List<Resource> emptyResources = null;
                // WithoutActivities decides whether empty resources are computed. It must be read
                // before the reset below, or resources would never be collected.
                if (Variables.WithoutActivities) {
                    emptyResources = Proyect.ComputeEmptyResources();
                }
                // All five Variables flags are reset on the worker thread once the lists are
                // built, so the next cleanup starts from false unless they are set again.
                Variables.WithoutQuantities = false;
                Variables.DurationIsOne = false;
                Variables.WithoutResources = false;
                Variables.WithoutRelations = false;
                Variables.WithoutActivities = false;
                we.Result = new Tuple<List<ActivityNode>, List<Resource>>(emptyActivities, emptyResources);
            };

            b.ProgressChanged += (wsender, we) => {
                // ProgressChanged is raised on the UI thread, so the progress dialog can be
                // updated directly. A null state adds an empty line.
                progreso2.agragar_linea(we.UserState?.ToString() ?? "");
            };

            b.RunWorkerCompleted += (wsender, we) => {
                var tp = we.Result as Tuple<List<ActivityNode>, List<Resource>>;
                var emptyActivities = tp.Item1;
                var emptyResources = tp.Item2;

                // Removing every activity is refused: the progress dialog closes, a message
                // explains why, and nothing is deleted.
                if (we.Result == null || emptyActivities.Count == Proyect.AllActivites.Count) {
                    progreso2.Close();
                    if (we.Result != null) MessageBox.Show(Lanravio.Properties.Resources.The_selection_includes_all, Lanravio.Properties.Resources.Invalid_selection, MessageBoxButton.OK, MessageBoxImage.Information);

                    return;
                }

                // The message shows the activity count, then "and" plus the resource count only
                // when activities came first. The warning text follows after a blank line.
                var sb = "";
                if (emptyActivities != null) {
                    sb += emptyActivities.Count.ToString() + " " + Lanravio.Properties.Resources.activities + " ";
                }
                if (emptyResources != null) {
                    sb += (sb == "" ? "" : " " + Lanravio.Properties.Resources.and + " ") + emptyResources.Count.ToString() + " " + Lanravio.Properties.Resources.resources + " ";
                }
                sb += Lanravio.Properties.Resources.will_be_deleted_from_the_project;
                sb += "\n\n" + Lanravio.Properties.Resources.Wizard_Remove_8;

                if (MessageBox.Show(System.Windows.Application.Current.MainWindow, sb, Lanravio.Properties.Resources.Removing_activities, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes) {
                    if (emptyActivities != null && emptyActivities.Count > 0) {
                        // The activity tree removes the activities itself, so the view and the
                        // project stay in step.
                        Tr_activities2.RemoveActivityList(emptyActivities);
                    }

                    if (emptyResources != null && emptyResources.Count > 0) {
                        // Resources are removed one at a time under a wait cursor. The resource
                        // tree grid is then repopulated and expanded so deleted rows vanish.
                        WinForms.Cursor.Current = WinForms.Cursors.WaitCursor;
                        for (int i = 0; i < emptyResources.Count; i++) {
                            Proyect.RemoveResource(emptyResources[i]);
                        }
                        WinForms.Cursor.Current = WinForms.Cursors.Default;
                        pn_project_resources.treeGrid.Populate();
                        pn_project_resources.treeGrid.ExpandAllNodes();
                    }
                    MessageBox.Show("The project has been successfully cleaned.", "Clean Project", MessageBoxButton.OK);
                }

                progreso2.Close();
            };
            b.RunWorkerAsync();
        }
		/// <summary>
		/// During a 4D simulation printing only beeps, and the Processing flag is not checked here.
		/// After the Permiteguardar check the full print path runs with the "ALL" command.
		/// </summary>
		private void Print_Click(object sender, RoutedEventArgs e) {
            if (Smart.Objetos.Variables.IFC_Play4D) {
                SystemSounds.Asterisk.Play();
                return;
            }

            if (!Smart.Objetos.Variables.Permiteguardar) {
                if (Smart.Objetos.Variables.Status == Smart.Objetos.Variables.ValidationStatus.ExpiredTrial)
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                else
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2
                        , Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                ValidateLicense(false);
                return;
            }
            Tr_activities2_PrintEvent("ALL");
        }       
		/// <summary>
		/// The LOB panel's own printing is used, with no options dialog and no flag checks.
		/// </summary>
		private void ImprimirLOB(object sender, RoutedEventArgs e) {
            pn_lob.ImprimirLOB();
        }
        /// <summary>
        /// Each filter list gets an "All …" entry at index 0 followed by the non-null names, and
        /// index 0 is selected so printing starts unfiltered. A list is left unset when the project
        /// or its collection is null.
        /// </summary>
        private void Tr_activities2_PrintEvent(string Command) {
            var dlg = new PrintOptions();

            if (Proyect != null && Proyect.Responsibles != null) {
                var l = new List<string> { "All Responsibles" };
                l.AddRange(Proyect.Responsibles.Where(x => x != null).Select(y => y.Name).ToList());
                dlg.cb_byResponsible.ItemsSource = l;
                dlg.cb_byResponsible.SelectedIndex = 0;
            }
            if (Proyect != null && Proyect.Departments != null) {
                var l = new List<string> { "All Departments" };
                l.AddRange(Proyect.Departments.Where(x => x != null).Select(y => y.Name).ToList());
                dlg.cb_byDepartment.ItemsSource = l;
                dlg.cb_byDepartment.SelectedIndex = 0;
            }
            if (Proyect != null && Proyect.Phases != null) {
                var l = new List<string> { "All Phases" };
                l.AddRange(Proyect.Phases.Where(x => x != null).Select(y => y.Name).ToList());
                dlg.cb_byPhase.ItemsSource = l;
                dlg.cb_byPhase.SelectedIndex = 0;
            }
            if (Proyect != null && Proyect.Zones != null) {
                var l = new List<string> { "All Zones" };
                l.AddRange(Proyect.Zones.Where(x => x != null).Select(y => y.Name).ToList());
                dlg.cb_byZone.ItemsSource = l;
                dlg.cb_byZone.SelectedIndex = 0;
            }
            // The selected tab and activity are saved here so they can be restored after the modal
            // dialog closes.
            var object2 = tc_central.SelectedItem;
            var object3 = ActivitySelected;
            // The first top-level activity is selected and the Gantt panel re-laid out before
            // PrintOptions takes its panels.
            SelectedActivity(Proyect.Activities.First(), null);
            pn_gantt.UpdateLayout();
            // For LOB or ALL, the Gantt tab is shown and laid out before the LOB tab is selected,
            // so both panels have been arranged while visible.
            if (Command == "LOB" || Command == "ALL") {
                ti_panel_gantt.IsSelected = true;
                pn_gantt.UpdateLayout();
                ti_panel_lob.IsSelected = true;
            }
            Tr_activities2.PrintEventPrepare();
            // For printing, the histogram legend is matched to the activity tree's width and fixed
            // at 750 high; setting both to NaN afterwards returns it to automatic sizing.
            g_histogram_legend.Width = Tr_activities2.Width;
            g_histogram_legend.Height = 750;
            dlg.Prepere(pn_gantt, Tr_activities2, Proyect, pn_Histograms, dg_resources, sp_schedule, pn_lob, Command, ti_panel_gantt);
            // ShowDialog blocks until the print options close, so the restore steps below run only
            // afterwards.
            dlg.ShowDialog();

            Tr_activities2.PrintEventComplete();
            // ActivitySelected is put back to the saved activity, which is then selected again.
            SelectedActivity(ActivitySelected = object3, null); //recupero
            tc_central.SelectedItem = object2;

            g_histogram_legend.Height = Double.NaN;
            g_histogram_legend.Width = Double.NaN;
        }

    }

}
