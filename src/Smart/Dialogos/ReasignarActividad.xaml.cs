/*
 * Keeps a reusable window for reassigning resources to an activity: Mostrar binds it to a single
 * activity or walks that activity's subactivities, and the previous and next buttons step through
 * the subactivities one at a time. On each switch, every resource row of the parent activity is
 * re-pointed at the activity or subactivity being shown, and that activity or subactivity becomes
 * the DataContext. Subordinate_Click stretches durations so that the selected resource's needs fit
 * its maximum availability, then raises resource availabilities and calls UpdateGrid to rebind.
 * Closing only hides the window, so Mostrar can show the same instance again.
 */
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;

namespace Smart.Dialogos {
    public partial class ReasignarActividad : Window {
        /// <summary>
        /// Activity passed to Mostrar; its Resources list is shared by every subactivity view, and
        /// Delete and Subordinate act on it.
        /// </summary>
        private Activity activity = null;
        /// <summary>
        /// Current subactivity node, or null when the activity has Repeats == 1; Actualiza_Tpc and
        /// the navigation buttons branch on it.
        /// </summary>
        private LinkedListNode<Activity> subactivity = null;
        public ReasignarActividad() {
            InitializeComponent();
            // The window starts hidden and is revealed only through Mostrar.
            Visibility = Visibility.Hidden;
            // PreviewKeyDown tunnels to the window's handler before the DataGrid handles the key
            // itself.
            this.dg_ReasignaciónActividad.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(Resources_PreviewKeyDown);
        }
        private void Button_Click(object sender, RoutedEventArgs e) {
            Button Btn = (Button)sender;
            // Only the CANCEL parameter is acted on; it hides rather than closes.
            if (((string)Btn.CommandParameter) == "CANCEL") {
                Ocultar(); return;
            }
        }
        /// <summary>
        /// When overconsumption is not being computed, each resource used by the activity is asked
        /// to refresh its consumption.
        /// </summary>
        private void CalcularConsumos(Activity act) {
            if (!Variables.ComputeOverConsumption) {
                foreach (ActivityResource arcs in act.Resources) {
                    arcs.Resource.UpdateConsumption();
                }
            }
        }
        public void Mostrar(Activity Activity) {
            // Owning the window to the main window keeps it above the main window.
            this.Owner = Application.Current.MainWindow;
            this.Visibility = Visibility.Visible;
            this.activity = Activity;
            // Duration at or above ProposedDuration shows blue on white; a shorter duration shows
            // red on yellow as a warning.
            if (activity.Duration >= activity.ProposedDuration) {
                tx_p_duration.Foreground = Brushes.Blue;
                tx_p_duration.Background = Brushes.White;
            } else {
                tx_p_duration.Foreground = Brushes.Red;
                tx_p_duration.Background = Brushes.Yellow;
            }
            int[] numbersActivityReassing = { 4, 6, 7, 8, 9 };
            for (int indcol = 0; indcol < (numbersActivityReassing.Length - 1); indcol++) {
                dg_ReasignaciónActividad.Columns[numbersActivityReassing[indcol]].Visibility = Variables.ComputeOverConsumption ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            }
            tx_Overconsumption.Text = Variables.ComputeOverConsumption ? "" : "Overconsumption calculation isn't selected";
            // With Repeats == 1 the activity itself is bound; otherwise the first subactivity is
            // bound and the navigation buttons appear, so any other Repeats value expects at least
            // one subactivity.
            if (Activity.Repeats == 1) {
                for (Int32 i = 0; i < this.activity.Resources.Count; i++) {
                    // Each row is pointed back at the parent activity, undoing any earlier
                    // subactivity selection.
                    this.activity.Resources[i].Activity = this.activity;
                }
                this.DataContext = this.activity;
                this.subactivity = null;
                this.tbc_dd_subactivity.Text = "";
                this.tbc_dd_act_subactivity.Text = Lanravio.Properties.Resources.Activity_Id + " :  " + this.activity.Id; //id de la actividad
                this.btprevious.Visibility = Visibility.Collapsed;
                this.btnext.Visibility = Visibility.Collapsed;
                Actualiza_Tpc(Activity);
            } else {
                this.subactivity = this.activity.SubActivities.First;
                for (Int32 i = 0; i < this.activity.Resources.Count; i++) {
                    // The parent's resource rows are re-pointed at the first subactivity before
                    // the DataContext is set to it.
                    this.activity.Resources[i].Activity = this.subactivity.Value;
                }
                this.DataContext = this.subactivity.Value;
                this.tbc_dd_subactivity.Text = Lanravio.Properties.Resources.Sub_activity + " :  " + this.subactivity.Value.Id + " - " + this.subactivity.Value.Name;
                this.tbc_dd_act_subactivity.Text = Lanravio.Properties.Resources.Sub_activity + " :  " + this.subactivity.Value.Id + " - " + this.subactivity.Value.Name;
                this.btprevious.Visibility = Visibility.Visible;
                this.btnext.Visibility = Visibility.Visible;
                Actualiza_Tpc(this.subactivity.Value);
            }
        }
        /// <summary>
        /// Builds the progress label from Tpcexecuted: 0 gives an empty label, a complete value
        /// gives "Finished", and anything between gives "In execution". The parameter is read only
        /// when no subactivity is selected.
        /// </summary>
        public void Actualiza_Tpc(Activity Activity) {
            String txb_Alert;
            if (subactivity == null) {
                if (Activity.Tpcexecuted == 0.00) {
                    txb_Alert = "";
                } else if (Activity.Tpcexecuted == 100.00) {
                    txb_Alert = "Finished";
                } else {
                    txb_Alert = "In execution";
                }
            } else {
                if (subactivity.Value.Tpcexecuted == 0.00) {
                    txb_Alert = "";
                } else if (subactivity.Value.Tpcexecuted >= 99.999) {
                    txb_Alert = "Finished";
                } else {
                    txb_Alert = "In execution";
                }
                // Navigation buttons are painted white at the list ends and yellow where a further
                // step is possible; for a two-item list, the first shows previous white and next
                // yellow.
                if (subactivity.Value == subactivity.List.First.Value) {
                    btprevious.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
                } else {
                    btprevious.Background = new SolidColorBrush(System.Windows.Media.Colors.Yellow);
                }
                if (subactivity.Value == subactivity.List.Last.Value) {
                    btnext.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
                } else {
                    btnext.Background = new SolidColorBrush(System.Windows.Media.Colors.Yellow);
                }
            }
            this.txb_Alert.Text = txb_Alert;
        }
        public void SeleccionarActividad(Activity Activity) {
            // Follows selection changes only while the window is already open and the activity
            // differs; a hidden window stays hidden.
            if (Visibility == Visibility.Visible && activity != Activity) {
                Mostrar(Activity);
            }
        }
        private void Resources_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Delete) {
                if (dg_ReasignaciónActividad.SelectedValue != null) {
                    // Rows with an open cell edit are skipped, so Delete inside a cell edits text
                    // instead of removing the resource.
                    if (activity != null && !((DataGridRow)dg_ReasignaciónActividad.ItemContainerGenerator.ContainerFromIndex(dg_ReasignaciónActividad.SelectedIndex)).IsEditing) {
                        int index = this.dg_ReasignaciónActividad.SelectedIndex;
                        // Removes the selected resource from the parent activity, not from the
                        // shown subactivity; marking the event handled stops the grid's own
                        // delete.
                        this.activity.RemoveResource(((ActivityResource)this.dg_ReasignaciónActividad.SelectedItem).Resource, true, true);
                        e.Handled = true;
                        // Keeps the cursor near the deleted row: with 4 items left after deleting
                        // index 2, index 2 stays selected; after deleting the last row at index 4
                        // of 5, index 3 is selected.
                        dg_ReasignaciónActividad.SelectedIndex = dg_ReasignaciónActividad.Items.Count > index + 1 ? index : index - 1;
                    }
                }
            }
        }
        public void Ocultar() {
            Visibility = Visibility.Hidden;
        }
        private void Window_Deactivated(object sender, EventArgs e) {
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            // Cancelling the close keeps the window instance alive for later Mostrar calls.
            e.Cancel = true;
            Ocultar();
        }
        private void bt_previous(object sender, RoutedEventArgs e) {
            // At the first subactivity the click does nothing.
            if (subactivity.Previous == null) {
                return;
            }
            subactivity = subactivity.Previous;
            // Resource rows are shared, so they are re-pointed at the new subactivity, and
            // Items.Refresh makes the grid re-read the same row objects.
            for (Int32 i = 0; i < this.activity.Resources.Count; i++) {
                this.activity.Resources[i].Activity = this.subactivity.Value;
            }
            this.DataContext = this.subactivity.Value;
            dg_ReasignaciónActividad.Items.Refresh();
            this.tbc_dd_subactivity.Text = Lanravio.Properties.Resources.Sub_activity + " :  " + this.subactivity.Value.Id + " - " + this.subactivity.Value.Name;
            this.tbc_dd_act_subactivity.Text = Lanravio.Properties.Resources.Sub_activity + " :  " + this.subactivity.Value.Id + " - " + this.subactivity.Value.Name;
            Actualiza_Tpc(subactivity.Value);
            // The duration colouring is repeated here because Mostrar set it only for the starting
            // activity.
            if (this.subactivity.Value.Duration >= this.subactivity.Value.ProposedDuration) {
                tx_p_duration.Foreground = Brushes.Blue;
                tx_p_duration.Background = Brushes.White;
            } else {
                tx_p_duration.Foreground = Brushes.Red;
                tx_p_duration.Background = Brushes.Yellow;
            }
        }
        private void bt_next(object sender, RoutedEventArgs e) {
            // At the last subactivity the click does nothing; otherwise it mirrors bt_previous one
            // node forward.
            if (subactivity.Next == null) {
                return;
            }
            subactivity = subactivity.Next;
            for (Int32 i = 0; i < this.activity.Resources.Count; i++) {
                this.activity.Resources[i].Activity = subactivity.Value;
            }
            this.DataContext = this.subactivity.Value;
            dg_ReasignaciónActividad.Items.Refresh();
            this.tbc_dd_subactivity.Text = Lanravio.Properties.Resources.Sub_activity + " :  " + this.subactivity.Value.Id + " - " + subactivity.Value.Name;
            this.tbc_dd_act_subactivity.Text = Lanravio.Properties.Resources.Sub_activity + " :  " + this.subactivity.Value.Id + " - " + subactivity.Value.Name;
            Actualiza_Tpc(subactivity.Value);
            if (this.subactivity.Value.Duration >= this.subactivity.Value.ProposedDuration) {
                tx_p_duration.Foreground = Brushes.Blue;
                tx_p_duration.Background = Brushes.White;
            } else {
                tx_p_duration.Foreground = Brushes.Red;
                tx_p_duration.Background = Brushes.Yellow;
            }
        }

        /// <summary>
        /// Rebinds the window after data changes while keeping the selected row; any open or new
        /// grid row is committed first, so its edit is kept when the binding is reset.
        /// </summary>
        public void UpdateGrid() {
            if (activity != null) {
                if (dg_ReasignaciónActividad != null) {
                    int index = dg_ReasignaciónActividad.SelectedIndex;
                    // The cast assumes the grid's ItemsSource yields a ListCollectionView.
                    ListCollectionView collectionView = (ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(this.dg_ReasignaciónActividad.ItemsSource);
                    if (collectionView.IsEditingItem) {
                        collectionView.CommitEdit();
                    }
                    if (collectionView.IsAddingNew) {
                        collectionView.CommitNew();
                    }
                    Activity currentDataContext = this.DataContext as Activity;
                    // Setting DataContext to null and back forces every binding to re-read its
                    // values, even when the object reference is unchanged.
                    this.DataContext = null;
                    this.DataContext = currentDataContext;
                    if (currentDataContext.Duration >= currentDataContext.ProposedDuration) {
                        tx_p_duration.Foreground = Brushes.Blue;
                        tx_p_duration.Background = Brushes.White;
                    } else {
                        tx_p_duration.Foreground = Brushes.Red;
                        tx_p_duration.Background = Brushes.Yellow;
                    }
                    int[] numbersActivityReassing = { 4, 6, 7, 8, 9 };
                    for (int indcol = 0; indcol < (numbersActivityReassing.Length - 1); indcol++) {
                        dg_ReasignaciónActividad.Columns[numbersActivityReassing[indcol]].Visibility = Variables.ComputeOverConsumption ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                    }
                    tx_Overconsumption.Text = Variables.ComputeOverConsumption ? "" : "Overconsumption calculation isn't selected";
                    // The index saved before rebinding is restored, since the reset can clear the
                    // selection.
                    dg_ReasignaciónActividad.SelectedIndex = index;
                }
            }
        }
        private void Subordinate_Click(object sender, RoutedEventArgs e) {
            // The selected grid row gives the resource whose availability limits the activity.
            Resource selectedResource = ((ActivityResource)dg_ReasignaciónActividad.SelectedItem).Resource;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            if (this.activity.Repeats == 1) {
                ///Subordinar Sin grupos
                double needs = this.activity.ResourcesNeeds[selectedResource.ID];
                double? avaliabilityRes = selectedResource.MaximunAvalability;
                double? result;
                if (avaliabilityRes == null)
                    result = null;
                else
                    result = needs / (double)avaliabilityRes;
                // A resource with no maximum availability leaves everything unchanged.
                if (result == null)
                    return;
                double yi = (double)result;
                int resultduration = (int)Math.Ceiling(yi * activity.Duration);
                // Confirmation is asked only when the duration would actually change.
                if (resultduration != activity.Duration) {
                    string text = Lanravio.Properties.Resources.Dialog_Subordination_Result_Text_1;
                    text += "\n    • [" + activity.Id + "]\t" + resultduration.ToString() + " " + Lanravio.Properties.Resources.Days;
                    text += "\n\n" + Lanravio.Properties.Resources.Do_you_want_to_proceed;
                    if (System.Windows.MessageBox.Show(text, Lanravio.Properties.Resources.Dialog_Subordination_Result_Cap, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.No) {
                        return;
                    }
                }
                activity.Duration = (int)Math.Ceiling(yi * activity.Duration);
                foreach (ActivityResource res in activity.Resources) {
                    Resource resource = res.Resource;
                    // Peak consumption is rounded up to hundredths, so 3.141 becomes 3.15;
                    // chapters "1" and "2" round further to whole units, giving 4.
                    double newa = Math.Ceiling(res.RealMaxConsumption * 100) / 100;
                    if (resource.Chapter == "1" || resource.Chapter == "2") {
                        newa = Math.Ceiling(newa);
                    }
                    // Availability is only ever raised; a null availability compares false and is
                    // left as it is.
                    if (newa >= resource.MaximunAvalability) {
                        resource.MaximunAvalability = newa;
                    }
                }
            } else {
                ///Subordinar Con grupos
                Dictionary<Activity, int> act_new_duration = new Dictionary<Activity, int>();
                string text = Lanravio.Properties.Resources.Dialog_Subordination_Result_Text_2;
                int count = 0;
                foreach (Activity act in activity.SubActivities) {
                    double needs = act.ResourcesNeeds[selectedResource.ID];
                    double? avaliabilityRes = selectedResource.MaximunAvalability;
                    if (avaliabilityRes == null)
                        return;
                    double yi = needs / (double)avaliabilityRes;
                    int resultduration = (int)Math.Ceiling(yi * act.Duration);
                    act_new_duration.Add(act, resultduration);
                    // At most 15 subactivities are listed in the message; longer lists end with
                    // the "and others" line.
                    if ((count++) < 15) {
                        text += "\n    • " + Lanravio.Properties.Resources.Sub_activity + " [" + act.Id + "]\t[" + resultduration.ToString() + "] " + Lanravio.Properties.Resources.Days;
                    }
                }
                if (activity.SubActivities.Count > 15) {
                    text += "\n" + Lanravio.Properties.Resources.Dialog_And_Others + "...";
                }
                text += "\n\n" + Lanravio.Properties.Resources.Do_you_want_to_proceed;
                if (System.Windows.MessageBox.Show(text, Lanravio.Properties.Resources.Dialog_Subordination_Result_Cap, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.No) {
                    return;
                }
                // Applied only after confirmation, using the precomputed durations.
                foreach (Activity act in activity.SubActivities) {
                    act.Duration = act_new_duration[act];
                }
                // Same availability raise as the single-activity path, using the parent activity's
                // resource rows.
                foreach (ActivityResource res in activity.Resources) {
                    Resource resource = res.Resource;
                    double newa = Math.Ceiling(res.RealMaxConsumption * 100) / 100;
                    if (resource.Chapter == "1" || resource.Chapter == "2") {
                        newa = Math.Ceiling(newa);
                    }
                    if (newa >= resource.MaximunAvalability) {
                        resource.MaximunAvalability = newa;
                    }
                }
            }
            // Rebinds so the new durations, availabilities and colours show.
            UpdateGrid();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }
    }
}
