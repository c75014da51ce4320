/*
 * Keeps a properties form in step with one selected activity and with two helper dialogs, one for
 * sub-activities and one for percentage and quantity editing. Setting SelectedActivity moves the
 * PropertyChanged subscription from the old activity to the new one, rebinds the form, passes the
 * activity to whichever dialog is visible, and recomputes the duration, learning and from-level
 * highlights. After that, the activity's change notifications drive the same refreshes, chosen by
 * property name. SetProject fills the combo boxes from the project and stores it, and the
 * ForcedStart handler reads the project start from it.
 */
using Smart.Dialogos;
using Smart.Objetos;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Smart.Paneles
{
    /// <summary>
    /// Lógica de interacción para PropertiesPanel.xaml
    /// </summary>
    public partial class PropertiesPanel : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Assigning an activity drives the whole panel refresh; assigning null unbinds the form
        /// and skips the highlight updates, which return early on null.
        /// </summary>
        public Smart.Objetos.Activity SelectedActivity
        {
            get { return selectedActivity; }
            set
            {
                // Assigning the same instance again returns here, so the handler is never
                // subscribed twice to one activity.
                if (selectedActivity == value) return;
                if (selectedActivity != null)
                {
                    // Unsubscribing the previous activity stops its later changes from repainting
                    // a form that no longer shows it.
                    selectedActivity.PropertyChanged -= SelectedActivity_PropertyChanged;
                }
                selectedActivity = value;
                if (selectedActivity != null)
                {
                    selectedActivity.PropertyChanged += SelectedActivity_PropertyChanged;
                }
                // Forzar cambio del data context
                this.sp_properties.DataContext = null;
                this.sp_properties.DataContext = selectedActivity;

                // Only visible dialogs are pushed the new activity; hidden ones receive it when
                // they are opened by Button_Click or Button_Click_Tpc.
                if (subActivities_edit.Visibility == Visibility.Visible)
                    subActivities_edit.SelectedActivity = this.SelectedActivity;

                if (TpcEdit.Visibility == Visibility.Visible)
                    TpcEdit.SelectedActivity = this.SelectedActivity;

                UpdateDurationColor();
                UpdateLearinigCurves();
                this.UpdateFromLevelColor();
            }
        }

        /// <summary>
        /// One notification can trigger several refreshes: for example, "Duration" reloads the
        /// sub-activity list, recolours the duration, and refreshes the percentage dialog when it
        /// is visible.
        /// </summary>
        private void SelectedActivity_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Duration" || e.PropertyName == "LevelIncreaseType" || e.PropertyName == "Fromlevel")
            {
                // Passing the current row index lets the list reload keep the same row selected.
                subActivities_edit.ActualizarLista(subActivities_edit.dg_activities.SelectedIndex);
            }

            if (e.PropertyName == "ForcedStart")
            {
                // A forced start on or before the project start is cleared. If the setter notifies
                // again, a null value compares false against the start date, so that pass takes
                // the else branch and paints the picker white.
                if (SelectedActivity.ForcedStart <= Project.ProjectStart) SelectedActivity.ForcedStart = null;
                else
                {
                    if (subActivities_edit.Visibility == Visibility.Visible)
                        subActivities_edit.SelectedActivity = this.SelectedActivity;

                    // An orange background marks an activity whose start is forced.
                    this.dp_forced_start.Background = selectedActivity.ForcedStart == null ? Brushes.White : Brushes.Orange;
                }
            }

            if (e.PropertyName == "ActivityOrder") this.UpdateFromLevelColor();

            if (e.PropertyName == "Duration") this.UpdateDurationColor();

            if (e.PropertyName == "Repeats") UpdateLearinigCurves();

            // Changes to executed percentage, duration or total quantity rebind the dialog and
            // rewrite its quantity text from QttyExec.
            if (TpcEdit.Visibility == Visibility.Visible)
            {
                if (e.PropertyName == "Tpcexecuted" || e.PropertyName == "Duration" || e.PropertyName == "TotalQuantity")
                {
                    TpcEdit.SelectedActivity = this.SelectedActivity;
                    TpcEdit.Dup_Qtty.Text = SelectedActivity.QttyExec.ToString();
                }
            }

            // A quantity change only rebinds the dialog; the quantity text box is left as it is.
            if (TpcEdit.Visibility == Visibility.Visible)
            {
                if (e.PropertyName == "Quantity")
                {
                    TpcEdit.SelectedActivity = this.SelectedActivity;
                }
            }
        }

        private Activity selectedActivity;
        /// <summary>
        /// Both dialogs are created once in the constructor, reused for every activity, and closed
        /// through Close.
        /// </summary>
        readonly Smart.Dialogos.SubActivities_Edit subActivities_edit;
        readonly Smart.Dialogos.TpcEdit TpcEdit;
        /// <summary>
        /// Stays null until SetProject is called.
        /// </summary>
        Smart.Objetos.Proyect Project;
        public PropertiesPanel()
        {
            InitializeComponent();
            this.subActivities_edit = new Smart.Dialogos.SubActivities_Edit();
            this.TpcEdit = new TpcEdit();
        }

        /// <summary>
        /// The project's level list also feeds the sub-activity dialog's level combo, so both offer
        /// the same levels.
        /// </summary>
        public void SetProject(Smart.Objetos.Proyect Proyect)
        {
            this.cb_responsible_activity.ItemsSource = Proyect.Responsibles;
            this.cb_department_activity.ItemsSource = Proyect.Departments;
            this.cb_area_activity.ItemsSource = Proyect.Areas;
            this.cb_phase_activity.ItemsSource = Proyect.Phases;
            this.cb_from_level_activity.ItemsSource = Proyect.Levels;
            this.cb_to_level_activity.ItemsSource = Activity.LevelIncreaseTypes;
            this.cb_behavior.ItemsSource = Activity.BehaviorTypes;
            this.cb_zone_activity.ItemsSource = Proyect.Zones;
            this.cb_learning.ItemsSource = Activity.LearningTypes;
            subActivities_edit.cb_levels.ItemsSource = Proyect.Levels;
            this.cb_calendar.ItemsSource = Proyect.Calendars;
            this.Project = Proyect;
        }

        /// <summary>
        /// Shrinking both name boxes to width 1 and restoring automatic width (NaN) after 100 ms
        /// makes the layout measure them again against the new panel size.
        /// </summary>
        public async void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.tb_long_name.Width = 1;
            this.tb_short_name.Width = 1;
            await Task.Delay(100);
            this.tb_long_name.Width = double.NaN;
            this.tb_short_name.Width = double.NaN;
        }

        /// <summary>
        /// Enter moves focus to the next control, as Tab would, which also commits a binding that
        /// updates on lost focus.
        /// </summary>
        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!(sender is TextBox textbox)) return;

            if (e.Key == Key.Return || e.Key == Key.Return) textbox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        /// <summary>
        /// Up, Down and Enter write the spinner's current value to its binding source at once,
        /// instead of waiting for focus to leave. Elements other than DoubleUpDown and
        /// IntegerUpDown leave the expression null, and nothing is written.
        /// </summary>
        private void Updown_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (!(sender is FrameworkElement fwUpdown)) return;

            System.Windows.Data.BindingExpression be = null;

            if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Return || e.Key == Key.Return)
            {
                if (fwUpdown is Xceed.Wpf.Toolkit.DoubleUpDown) be = fwUpdown.GetBindingExpression(Xceed.Wpf.Toolkit.DoubleUpDown.ValueProperty);
            }
            if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Return || e.Key == Key.Return)
            {
                if (fwUpdown is Xceed.Wpf.Toolkit.IntegerUpDown) be = fwUpdown.GetBindingExpression(Xceed.Wpf.Toolkit.IntegerUpDown.ValueProperty);
            }
            if (be != null) be.UpdateSource();
        }

        /// <summary>
        /// Opens the sub-activity dialog on the activity currently shown.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.subActivities_edit.SelectedActivity = this.SelectedActivity;
            this.subActivities_edit.Mostrar();
        }

        /// <summary>
        /// Closes both dialogs that the panel owns.
        /// </summary>
        public void Close()
        {
            this.subActivities_edit.Close();
            TpcEdit.Close();
        }

        /// <summary>
        /// Colours the duration controls and the colour box of a final activity, and sets whether
        /// its duration can be edited.
        /// </summary>
        private void UpdateDurationColor()
        {
            if (selectedActivity == null) return;

            // Activities
            this.tb_color.BorderBrush = Variables.Show_SubAc_Color && selectedActivity.IsFinal ? System.Windows.Media.Brushes.Orange : System.Windows.Media.Brushes.LightGray;

            // Duration
            if (!selectedActivity.IsFinal) return;

            // For a process, the duration is flagged when any sub-activity's duration differs from
            // the parent's. The loop stops at the first mismatch. For example, a parent of 10 with
            // sub-activities of 10 and 8 gets an orange border and a light yellow box.
            if (selectedActivity.IsProcess)
            {
                bool Difference = false;
                for (var subac = selectedActivity.SubActivities.First; subac != null && !Difference; subac = subac.Next)
                {
                    if (subac.Value.Duration != this.selectedActivity.Duration) Difference = true;
                }
                this.br_duration.BorderBrush = Difference ? System.Windows.Media.Brushes.Orange : System.Windows.Media.Brushes.White;
                this.tb_duration.Background = Difference ? System.Windows.Media.Brushes.LightYellow : System.Windows.Media.Brushes.White;

                // Conditioned duration is not offered for processes.
                this.cb_conditoned_duration.IsEnabled = false;
                return;
            }

            this.cb_conditoned_duration.IsEnabled = true;

            // A conditioned activity is flagged when its duration differs from the conditioned
            // value; for example, 12 against 10 gives orange and light yellow, while 10 against 10
            // stays white.
            this.br_duration.BorderBrush = this.selectedActivity.Conditionedduration && this.selectedActivity.Duration != this.selectedActivity.DurationConditioned ? System.Windows.Media.Brushes.Orange : System.Windows.Media.Brushes.White;
            this.tb_duration.Background = this.selectedActivity.Conditionedduration && this.selectedActivity.Duration != this.selectedActivity.DurationConditioned ? System.Windows.Media.Brushes.LightYellow : System.Windows.Media.Brushes.White;

            // While conditioned, the duration comes from the condition, so the text box is locked.
            if (this.selectedActivity.Conditionedduration)
            {
                this.tb_duration.IsEnabled = false;
            }
            else
            {
                this.tb_duration.IsEnabled = true;
            }
        }

        /// <summary>
        /// Learning curves apply only to single-repeat final activities. With any other repeat
        /// count, the activity's Learning is overwritten with the first learning type and the combo
        /// is disabled.
        /// </summary>
        private void UpdateLearinigCurves()
        {
            if (selectedActivity == null) return;

            if (selectedActivity.Repeats == 1)
            {
                // Learning
                this.cb_learning.IsEnabled = selectedActivity.IsFinal;
            }
            else
            {
                selectedActivity.Learning = Activity.LearningTypes[0];
                // Learning
                this.cb_learning.IsEnabled = false;
            }
        }

        /// <summary>
        /// Compares before assigning, so the spinner is not set to the value it already holds.
        /// </summary>
        public void ManualUpdate(Activity ac)
        {
            if (this.tbRepeats.Value != ac.Repeats) this.tbRepeats.Value = ac.Repeats;
        }

        /// <summary>
        /// Clears the from-level on the activity and on every sub-activity, then reloads the dialog
        /// list and the level highlight.
        /// </summary>
        private void VoidLevel(object sender, RoutedEventArgs e)
        {
            SelectedActivity.Fromlevel = null;
            foreach (var act in selectedActivity.SubActivities)
            {
                act.Fromlevel = null;
            }
            this.subActivities_edit.SelectedActivity = this.SelectedActivity;
            this.subActivities_edit.ActualizarLista();
            UpdateFromLevelColor();
        }

        /// <summary>
        /// A to-level only makes sense once a from-level is chosen. Clearing the from-level on a
        /// bound form resets the to-level to the Ascending entry.
        /// </summary>
        private void FromLevel_Changed(object sender, SelectionChangedEventArgs e)
        {
            this.cb_to_level_activity.IsEnabled = cb_from_level_activity.SelectedIndex != -1;

            if (cb_from_level_activity.SelectedIndex == -1 && this.sp_properties.DataContext != null)
            {
                cb_to_level_activity.SelectedItem = Lanravio.Properties.Resources.Ascending;
            }
            
            this.subActivities_edit.SelectedActivity = this.SelectedActivity;
            this.subActivities_edit.ActualizarLista();
        }

        /// <summary>
        /// Flags the from-level when it differs from the first sub-activity's level, or when
        /// sub-activity level positions go down anywhere in order. For example, positions 1, 3, 2
        /// are flagged at i = 2 because 3 &gt; 2. Pairs that include a null level are skipped.
        /// </summary>
        private void UpdateFromLevelColor()
        {
            if (selectedActivity == null) return;

            bool dif = false;
            if (selectedActivity.Fromlevel != selectedActivity.FirstSubActivity.Fromlevel)
            {
                dif = true;
            }
            else for (int i = 1; i < selectedActivity.SubActivities.Count(); i++)
            {
                double? fromlvl = selectedActivity.GetSubActivity(i - 1).Fromlevel?.Position;
                double? fromlvl1 = selectedActivity.GetSubActivity(i).Fromlevel?.Position;
                if (fromlvl > fromlvl1 && fromlvl != null && fromlvl1 != null)
                {
                    dif = true;
                    break;
                }
            }
            this.tx_FromLevel.Foreground = dif ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Black;
            this.tx_FromLevel.Background = dif ? System.Windows.Media.Brushes.LightYellow : System.Windows.Media.Brushes.White;
            this.tx_FromLevel.FontWeight = dif ? FontWeights.Bold : FontWeights.Normal;
            this.tx_FromLevel.ToolTip = dif ? Lanravio.Properties.Resources.Properties_FromLevel_ToolTip : "";
        }

        private void LevelIncreaseType_Changed(object sender, SelectionChangedEventArgs e)
        {
            this.cb_to_level_activity.IsEnabled = cb_from_level_activity.SelectedIndex != -1;

            // Razón: Por algún motivo el binding de la lista no funciona si se cambia el elemento seleccionado mediante el botón de círculo blanco
            if (SelectedActivity != null && (string)cb_to_level_activity.SelectedItem != SelectedActivity.LevelIncreaseType)
            {
                this.cb_to_level_activity.SelectedItem = SelectedActivity.LevelIncreaseType;
            }
            this.cb_to_level_activity.InvalidateVisual();

            // The dialog always gets the activity, but its list is reloaded only for a final
            // activity that has sub-activities.
            subActivities_edit.SelectedActivity = this.SelectedActivity;
            if (selectedActivity != null && selectedActivity.IsFinal && selectedActivity.SubActivities.Count > 0)
            {
                this.subActivities_edit.ActualizarLista();
            }
        }

        private void BehaviorType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedActivity != null && (string)cb_to_level_activity.SelectedItem != SelectedActivity.BehaviorType)
            {
                this.cb_behavior.SelectedItem = SelectedActivity.BehaviorType;
            }
            // Redraws the behaviour combo after any re-selection.
            this.cb_behavior.InvalidateVisual();
        }

        /// <summary>
        /// The percentage dialog opens only when the integrity check passes, or when the user
        /// chooses to go on despite the warning.
        /// </summary>
        private void Button_Click_Tpc(object sender, RoutedEventArgs e)
        {
            if (!Verify_SbA_Tpc_Integrity()) return;
            this.TpcEdit.SelectedActivity = this.SelectedActivity;
            this.TpcEdit.Mostrar();
        }

        private void Go_Link(object sender, RoutedEventArgs e)
        {
            // Opens the link text with doubled quote pairs removed; any failure is shown in an
            // error message box instead of propagating.
            try { System.Diagnostics.Process.Start(tb_Link.Text.Replace("\"\"", "")); }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Dialog_Error_Accessing_link_Cap, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// For each quantity with a non-zero value, compares its executed percentage with that of
        /// its linked sub-activity, rounded to four decimals. Values of 0.12344 and 0.12341 both
        /// round to 0.1234 and match. A mismatch asks the user; answering No returns false, and
        /// otherwise the method returns true.
        /// </summary>
        private bool Verify_SbA_Tpc_Integrity()
        {
            bool ValidateTPC = true;
            bool error = false;
            foreach (var item in SelectedActivity.Quantities)
            {
                if (item.DoubleValue != 0)
                {
                    foreach (var subs in SelectedActivity.SubActivities.Where(x => item.LinkedSubActivity == x))
                    {
                        if (Math.Round(item.TpcExecuted, 4) != Math.Round(subs.Tpcexecuted, 4))
                        {
                            error = true; break;
                        }
                        if (error) break;
                    }
                }
            }
            // The warning text joins three resource strings separated by blank lines.
            if (error && MessageBox.Show(Lanravio.Properties.Resources.Dialog_Tpc_Validate_Text_1 + "\n\n" + Lanravio.Properties.Resources.Dialog_Tpc_Validate_Text_2 + "\n\n" + Lanravio.Properties.Resources.Do_you_want_to_proceed, Lanravio.Properties.Resources.Warning, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                ValidateTPC = false;
            }
            return ValidateTPC;
        }
    }
}
