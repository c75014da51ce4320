/*
 * Shows an activity's current schedule and cost figures beside those stored for it in a chosen
 * baseline, and on confirmation writes activity data into baselines and controls. The constructor
 * fills the "new" column from the Activity and the "actual" column from the baseline entry keyed
 * by GlobalId, and builds tooltips that list dates for each sub-activity. Update_Click picks this
 * activity or all sorted project activities. It updates either the given baseline or every
 * baseline the project lists, then loads, updates and saves every control. The caller reads
 * UpdateBaseLineDialogResult after closing.
 */
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para UpdateBaseLineDialog.xaml
    /// </summary>
    public partial class UpdateBaseLineDialog : Window
    {
        /// <summary>
        /// None remains when the window closes through any button whose CommandParameter is not
        /// "OK"; AllUpdated is set only after baselines and controls were saved.
        /// </summary>
        public enum UpdateBaseLineDialogResults
        {
            None,
            AllUpdated,
        }
        private readonly Activity Activity;
        private readonly Proyect Project;
        private readonly BaseLine BaseLine;
        public UpdateBaseLineDialogResults UpdateBaseLineDialogResult = UpdateBaseLineDialogResults.None;
        public UpdateBaseLineDialog(Proyect project, Activity Activity, BaseLine baseLine)
        {
            InitializeComponent();
            Owner = System.Windows.Application.Current.MainWindow;


            // Both columns start empty, so a null activity or a baseline without this activity
            // leaves the fields blank.
            tb_actual_start_date.Text = "";
            tb_actual_duration.Text = "";
            tb_actual_subactivities.Text = "";
            tb_actual_total_duration.Text = "";
            tb_actual_unit_cost.Text = "";
            tb_actual_quantity.Text = "";
            tb_actual_planned_value.Text = "";

            tb_new_start_date.Text = "";
            tb_new_duration.Text = "";
            tb_new_subactivities.Text = "";
            tb_new_total_duration.Text = "";
            tb_new_unit_cost.Text = "";
            tb_new_quantity.Text = "";
            tb_new_planned_value.Text = "";



            this.Activity = Activity;
            BaseLine = baseLine;
            Project = project;

            if (Activity != null)
            {
                // The finish shown is FinishDate minus one day; e.g. StartDate day 10 and
                // FinishDate day 12 display as day 10 - day 11.
                tb_new_start_date.Text = Activity.StartDate.ToShortDateString().ToString() + " - " + 
                    Activity.FinishDate.AddDays(-1).ToShortDateString().ToString();
                tb_new_duration.Text = Activity.Duration.ToString();
                tb_new_subactivities.Text = Activity.Repeats.ToString();
                // Total here is Duration times Repeats, e.g. 3 x 4 = 12, while the baseline column
                // shows its stored ProcessDuration.
                tb_new_total_duration.Text= (Activity.Duration*Activity.Repeats).ToString();

                tb_new_unit_cost.Text = Math.Round(Activity.UnitCost,2).ToString("N2");
                tb_new_quantity.Text = Math.Round(Activity.Quantity,2).ToString("N2");
                // The product is not rounded first; N2 formatting rounds it to two decimals, e.g.
                // 2.5 x 10.004 shows 25.01.
                tb_new_planned_value.Text = (Activity.Quantity * Activity.UnitCost).ToString("N2");

                string tooltip = "Dates in Project\n";
                tooltip += "Activity: " + Activity.Id + "\n";
                tooltip += "\tStart: " + Activity.StartDate.ToShortDateString();
                tooltip += "\tFinsih: " + Activity.FinishDate.AddDays(-1).ToShortDateString();
                tooltip += "\n";
                // Sub-activity lines are added only when the activity repeats more than once.
                if (Activity.Repeats > 1)
                {
                    tooltip += "Sub-Activities:\n";

                    foreach (var subact in Activity.SubActivities)
                    {
                        tooltip += "\tSub-Act: " + subact.Id;
                        tooltip += "\tStart: " + subact.StartDate.ToShortDateString();
                        tooltip += "\tFinsih: " + subact.FinishDate.AddDays(-1).ToShortDateString();
                        tooltip += "\n";
                    }
                }
                tt_new_dates_tooltip.Content = (tooltip);


                // The actual column and baseline tooltip are filled only when the baseline has an
                // entry under the activity's GlobalId.
                if (baseLine != null && baseLine.Activities.ContainsKey(Activity.GlobalId))
                {
                    BaseLineActivity BASEacti =  baseLine.Activities[Activity.GlobalId];

                    tb_actual_start_date.Text =
                    BASEacti.StartDate.ToShortDateString() + " - " +
                    BASEacti.FinishDate.AddDays(-1).ToShortDateString();
                    tb_actual_duration.Text = BASEacti.Duration.ToString();
                    tb_actual_subactivities.Text = BASEacti.Repeats.ToString();
                    tb_actual_total_duration.Text = BASEacti.ProcessDuration.ToString();

                    tb_actual_unit_cost.Text = Math.Round(BASEacti.UnitCost, 2).ToString("N2");
                    tb_actual_quantity.Text = Math.Round(BASEacti.Quantity, 2).ToString("N2");
                    tb_actual_planned_value.Text = Math.Round(BASEacti.Quantity * BASEacti.UnitCost, 2).ToString("N2");

                    tooltip = "Dates in "+ baseLine.Name+"\n";
                    tooltip += "Activity: " + Activity.Id + "\n";
                    tooltip += "\tStart: " + BASEacti.StartDate.ToShortDateString();
                    tooltip += "\tFinsih: " + BASEacti.FinishDate.AddDays(-1).ToShortDateString();
                    tooltip += "\n";
                    // The list of sub-activities comes from the current activity, while their
                    // dates are looked up in the baseline by each sub-activity's own GlobalId.
                    if (BASEacti.Repeats > 1)
                    {
                        tooltip += "Sub-Activities:\n";
                        foreach (var subact in Activity.SubActivities)
                        {
                            tooltip += "\tSub-Act: " + subact.Id;
                            // A sub-activity missing from the baseline gets a note instead of
                            // dates, so the indexer below is never used with an absent key.
                            if (!baseLine.Activities.ContainsKey(subact.GlobalId))
                            {
                                tooltip += "\tSubactivity not found in Base-Line";
                                tooltip += "\n";
                                continue;
                            }
                            tooltip += "\tStart: " + baseLine.Activities[subact.GlobalId].StartDate.ToShortDateString();
                            tooltip += "\tFinsih: " + baseLine.Activities[subact.GlobalId].FinishDate.AddDays(-1).ToShortDateString();
                            tooltip += "\n";
                        }
                    }
                    tt_baseline_dates_tooltip.Content = (tooltip);
                }

            }

        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            // Only the button whose CommandParameter is "OK" writes anything; any other button
            // just closes.
            if ((string)((Button)sender).CommandParameter == ("OK"))
            {
                List<Activity> actiToUpdate;
                // Checked limits the update to the dialog's activity; otherwise every activity in
                // Project.SortedActivites is used.
                if (cb_actual_activity.IsChecked == true)
                {
                    actiToUpdate = new List<Activity> { Activity };
                }
                else
                {
                    actiToUpdate = Project.SortedActivites;
                }
                // Checked updates and saves only the baseline passed in; otherwise each baseline
                // listed in Project.BaseLines is loaded, updated and saved in turn.
                if (cb_actual_base_line.IsChecked == true)
                {
                    for (int a = 0; a < actiToUpdate.Count; a++)
                    {
                        BaseLine.UpdateActivity(actiToUpdate[a]);
                    }
                    BaseLine.Save();
                }
                else
                {
                    for (int i = 0; i < Project.BaseLines.Count; i++)
                    {
                        var baseLinA = BaseLine.LoadBaseLine(Project.BaseLines[i],Project);
                        for (int a = 0; a < actiToUpdate.Count; a++)
                        {
                            baseLinA.UpdateActivity(actiToUpdate[a]);
                        }
                        baseLinA.Save();
                    }
                }

                // Controls are updated whichever baseline option was chosen.
                for (int i = 0; i < Project.Controls.Count; i++)
                {
                    var control = Objetos.Control.LoadControl(Project.Controls[i], Project);
                    for (int a = 0; a < actiToUpdate.Count; a++)
                    {
                        // The second argument is true for every control but the last; e.g. with 3
                        // controls, i = 0 and 1 pass true and i = 2 passes false.
                        control.AddIfNotExixst(actiToUpdate[a], (Project.Controls.Count == i + 1 ? false : true));
                    }
                    control.Save();
                }
                UpdateBaseLineDialogResult = UpdateBaseLineDialogResults.AllUpdated;
            }
            Close();
        }

        private void Option_Click(object sender, RoutedEventArgs e)
        {
            CheckBox button = (CheckBox)sender;
        }
    }
}
