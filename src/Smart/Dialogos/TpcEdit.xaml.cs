/*
 * Reusable window for recording how much of an activity has been executed, using its subactivities
 * listed in a grid. Assigning SelectedActivity rebuilds the grid and the executed-quantity
 * spinner. The buttons and the grid's cell edit then set Tpcexecuted from the share of subactivity
 * quantities, or from the share of the subactivity count when there are no quantities, and refresh
 * the spinner. Closing only hides the window, so Mostrar can show the same instance again.
 */
using System;
using System.Windows;
using Smart.Objetos;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Diagnostics;

namespace Smart.Dialogos
{
    public partial class TpcEdit : Window
    {
        private Activity selectedActivity;
        /// <summary>
        /// Assignments are dropped while IsEditing is true. Otherwise any pending grid edit is
        /// cancelled, then the new activity becomes the data context and the grid is rebuilt at the
        /// current selected index.
        /// </summary>
        public Activity SelectedActivity
        {
            get { return selectedActivity; }
            set
            {
                if (!IsEditing)
                {
                    dg_Tpc_activities.CancelEdit();
                    selectedActivity = value;
                    this.DataContext = SelectedActivity;
                    Actualizar(dg_Tpc_activities.SelectedIndex);
                }
            }
        }

        private List<Activity> ActivityList;

        private Proyect Proyect;

        public TpcEdit()
        {
            InitializeComponent();
        }

        public void Mostrar()
        {
            Owner = Application.Current.MainWindow;
            Visibility = Visibility.Visible;
        }

        public void Ocultar()
        {
            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Cancelling the close and hiding instead keeps the instance alive, so the Close call in
        /// Ok also just hides it.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            Ocultar();
        }

        public void SetProject(Proyect Proyect)
        {
            this.Proyect = Proyect;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        private void Ok(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private bool IsEditing;
        /// <summary>
        /// Needs a selected activity. Its subactivities are copied into a fresh list, and clearing
        /// ItemsSource first makes the grid drop its old rows before it binds the new list.
        /// </summary>
        private void Actualizar(int index = 0)
        {
            ActivityList = new List<Activity>();

            foreach (Activity item in selectedActivity.SubActivities)
            {
                ActivityList.Add(item);
            }

            dg_Tpc_activities.ItemsSource = null;

            dg_Tpc_activities.ItemsSource = ActivityList;
            dg_Tpc_activities.SelectedIndex = index;

            Dup_Qtty.Value = selectedActivity.QttyExec;
        }

        private void SetAsFinished(object sender, RoutedEventArgs e)
        {
            int SelectedIndex = dg_Tpc_activities.SelectedIndex;
            double sum = 0.0;
            double tot = selectedActivity.Quantity;
            if (selectedActivity.TotalQuantity == 0)
            {
                // With no total quantity, progress counts subactivities up to and including the
                // selected one: index 2 of 4 gives 100 * 3 / 4 = 75.
                selectedActivity.Tpcexecuted = 100.0 * (SelectedIndex + 1) / selectedActivity.SubActivities.Count;
            }
            else
            {
                // Otherwise it sums quantities through the selected row: with quantities 10, 20,
                // 30 and an activity quantity of 60, index 1 gives 30 / 60 = 50%.
                for (int i = 0; i <= SelectedIndex; i++)
                {
                    sum += selectedActivity.GetSubActivity(i).Quantity;
                }
                selectedActivity.Tpcexecuted = 100.0 * sum / tot;
            }
            Dup_Qtty.Value = selectedActivity.QttyExec;
        }
        private void SetAsNotStarted(object sender, RoutedEventArgs e)
        {
            // Same as SetAsFinished but excluding the selected row: index 2 of 4 gives 50, and
            // with quantities 10, 20, 30 over 60, index 1 gives 10 / 60 ≈ 16.7%.
            int SelectedIndex = dg_Tpc_activities.SelectedIndex;
            double sum = 0.0;
            double tot = selectedActivity.Quantity;
            if (selectedActivity.TotalQuantity == 0)
            {
                selectedActivity.Tpcexecuted = 100.0 * (SelectedIndex) / selectedActivity.SubActivities.Count;
            }
            else
            {
                for (int i = 0; i < SelectedIndex; i++)
                {
                    sum += selectedActivity.GetSubActivity(i).Quantity;
                }
                selectedActivity.Tpcexecuted = 100.0 * sum / tot;
            }
            Dup_Qtty.Value = selectedActivity.QttyExec;
        }

        // TPC Edit control GUI *************************

        // Units exected Changed ************************
        private void Units_Exected_Changed(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Stops on a zero Quantity so there is no division by zero; otherwise 15 executed of
            // 60 gives a Tpcexecuted of 25.
            if (selectedActivity == null || Dup_Qtty.Value == null || selectedActivity.Quantity == 0) return;


            double? 
            val = 100 * Dup_Qtty.Value / selectedActivity.Quantity;


            selectedActivity.Tpcexecuted = (double)val;
        }

        private void Tpc_Eecuted_Changed(object sender, TextChangedEventArgs e)
        {
            Dup_Qtty.Value = selectedActivity.QttyExec;
        }
        private void Tpc_Partial_Changed(object sender, DataGridCellEditEndingEventArgs e)
        {
            int SelectedIndex = dg_Tpc_activities.SelectedIndex;
            if (SelectedIndex == -1) return;
            IsEditing = true;
            double Partial;
            // Text that does not parse counts as 0.
            double.TryParse(((TextBox)e.EditingElement).Text, out Partial);
            double sum = 0.0;
            // The typed percentage applies only to the selected row: with quantities 10, 20, 30
            // over 60, index 2 and 50 give 10 + 20 + 15 = 45, which is 75%.
            for (int i = 0; i < SelectedIndex; i++)
            {
                sum += selectedActivity.GetSubActivity(i).Quantity;
            }
            sum += selectedActivity.GetSubActivity(SelectedIndex).Quantity * Partial / 100;
            if (selectedActivity.Quantity > 0)
            {
                selectedActivity.Tpcexecuted = 100.0 * sum / selectedActivity.Quantity;
            }
            else
            {
                // Without a quantity, each subactivity weighs equally: index 1 of 4 with 50 gives
                // 25 + 12.5 = 37.5.
                selectedActivity.Tpcexecuted = 100.0 * SelectedIndex / selectedActivity.SubActivities.Count + (double)Partial / selectedActivity.SubActivities.Count;
            }

            Dup_Qtty.Value = sum;

            IsEditing = false;

            Actualizar(SelectedIndex);
        }
    }
}
