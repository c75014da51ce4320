/*
 * A window that edits the sub-activities of one Activity: it can reorder them, insert new ones and
 * delete them. Assigning SelectedActivity binds that activity as the DataContext and fills
 * ActivityList, a List copy of its linked SubActivities that the grid shows row by row. Each edit
 * asks the user to confirm, changes the linked list, renumbers the sub-activities, raises
 * "ActivityOrder" and rebuilds the grid. Moves and inserts also remove the relations that join
 * activities with the same ParentProcess, then chain the sub-activities again in their new order.
 * Closing only hides the window, so Mostrar can show it again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Smart.Objetos;
using Lanravio.Properties;

namespace Smart.Dialogos
{
    /// <summary>
    /// Interaction logic for SubActivities_Edit.xaml
    /// </summary>
    public partial class SubActivities_Edit : Window
    {
        #region Variables

        Activity selectedActivity;
        public Activity SelectedActivity
        {
            get { return selectedActivity; }
            // Assigning the same activity again does nothing. Otherwise any pending cell edit is
            // cancelled before the DataContext changes, and the rebuilt list keeps the current row
            // index.
            set
            {
                if (selectedActivity == value)
                    return;
                dg_activities.CancelEdit();
                selectedActivity = value;
                DataContext = SelectedActivity;
                ActualizarLista(dg_activities.SelectedIndex);
            }
        }

        #endregion
        #region MÉTODOS

        public SubActivities_Edit()
        {
            InitializeComponent();
        }

        /// <summary>
        /// La ventana deja de ser visible.
        /// </summary>
        public void Ocultar()
        {
            Visibility = Visibility.Hidden;
        }


        /// <summary>
        /// La ventana se hace visible.
        /// </summary>
        public void Mostrar()
        {
            Owner = System.Windows.Application.Current.MainWindow;
            Visibility = Visibility.Visible;
            // Items.Count is read before the list is rebuilt, so it counts the rows from the
            // previous display.
            ActualizarLista(dg_activities.Items.Count > 0 ? 0 : -1);
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // The close is cancelled and the window hidden, which keeps this instance reusable.
            e.Cancel = true;
            Ocultar();
        }

        public void SetProject(Proyect Proyect)
        {
            this.Proyect = Proyect;
        }

        #endregion

        #region EVENTOS

        private void MoveUp(object sender, RoutedEventArgs e)
        {
            // The first row has nothing above it. A missing selection (-1) is only caught after
            // the user confirms.
            if (dg_activities.SelectedIndex == 0) return;
            if (MessageBox.Show(Lanravio.Properties.Resources.Do_you_want_to_move_the_selected_sub_activity_, Lanravio.Properties.Resources.Move_Sub_activity, MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                int index = dg_activities.SelectedIndex;
                if (index < 0)
                    return;

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                Activity a0 = ActivityList[index - 1];
                Activity a1 = ActivityList[index];

                // Swap by insert-and-remove. With [A,B,C] and index 1, a copy of B goes before A,
                // giving [B,A,B,C]. Removing the node after A then drops the old B, leaving
                // [B,A,C].
                LinkedListNode<Activity> node = selectedActivity.SubActivities.Find(a0);
                selectedActivity.SubActivities.AddBefore(node, a1);
                selectedActivity.SubActivities.Remove(node.Next);

                // Relations inside the process are removed and then rebuilt from the new order.
                EliminaRelaciones();
                ActualizarRelaciones();
                ActualizarLista(index - 1);
                selectedActivity.UpdateSubactivityNumber();
                selectedActivity.RaiseCustom("ActivityOrder");
                dg_activities.SelectedIndex = index - 1;
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void MoveDown(object sender, RoutedEventArgs e)
        {
            if (dg_activities.SelectedIndex == selectedActivity.SubActivities.Count - 1) return;
            if (MessageBox.Show(Lanravio.Properties.Resources.Do_you_want_to_move_the_selected_sub_activity_, Lanravio.Properties.Resources.Move_Sub_activity, MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                int index = dg_activities.SelectedIndex;
                if (index < 0)
                    return;

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                Activity a0 = ActivityList[index];

                // With [A,B,C] and index 1, B is added after C, giving [A,B,C,B]. Remove(a0) then
                // deletes the first B, leaving [A,C,B].
                LinkedListNode<Activity> node = selectedActivity.SubActivities.Find(a0);
                selectedActivity.SubActivities.AddAfter(node.Next, a0);
                selectedActivity.SubActivities.Remove(a0);

                EliminaRelaciones();
                ActualizarRelaciones();
                ActualizarLista(index + 1);
                selectedActivity.UpdateSubactivityNumber();
                selectedActivity.RaiseCustom("ActivityOrder");
                dg_activities.SelectedIndex = index + 1;
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void Insert(object sender, RoutedEventArgs e)
        {
            // Insertion is refused while Repeats is 1.
            if (selectedActivity.Repeats == 1) return;
            if (MessageBox.Show(Lanravio.Properties.Resources.Do_you_want_to_insert_a_new_sub_activity_, Lanravio.Properties.Resources.Insert_Sub_activity, MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                int index = dg_activities.SelectedIndex;
                if (index < 0)
                    return;

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                Activity a1 = ActivityList[index];

                // The new sub-activity goes before the selected row, and selection then stays on
                // the same index.
                selectedActivity.AddSubActivityBefore(a1);
                selectedActivity.UpdateSubactivityNumber();

                EliminaRelaciones();
                ActualizarRelaciones();
                ActualizarLista(index);
                selectedActivity.RaiseCustom("ActivityOrder");
                dg_activities.SelectedIndex = index;
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void Delete(object sender, RoutedEventArgs e)
        {
            // Deletion does nothing unless Repeats is above 2.
            if (selectedActivity.Repeats <= 2) return;
            if (MessageBox.Show(Lanravio.Properties.Resources.Do_you_want_to_delete_the_selected_sub_activity_, Lanravio.Properties.Resources.Delete_Sub_activity_, MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                int index = dg_activities.SelectedIndex;
                if (index < 0)
                    return;

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // The row to remove is taken from the grid's SelectedValue, not from ActivityList.
                Activity a = (Activity)dg_activities.SelectedValue;
                selectedActivity.RemoveSubActivity(a);

                selectedActivity.UpdateSubactivityNumber();

                ActualizarLista(index);
                selectedActivity.RaiseCustom("ActivityOrder");
                dg_activities.SelectedIndex = index;
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Every relation of a sub-activity whose two ends share the same ParentProcess is removed
        /// from both the source's Successors and the target's Predeccessors.
        /// </summary>
        private void EliminaRelaciones()
        {
            Relation r;
            foreach (Activity s in selectedActivity.SubActivities)
            {
                for (int i = 0; i < s.Predeccessors.Count; i++)
                {
                    if (s.Predeccessors[i].ToActivity.ParentProcess == s.Predeccessors[i].FromActivity.ParentProcess)
                    {
                        r = s.Predeccessors[i];
                        s.Predeccessors[i].FromActivity.Successors.Remove(r);
                        s.Predeccessors[i].ToActivity.Predeccessors.Remove(r);
                        // Removing r shifts later entries down one place, so i steps back to read
                        // the same index again.
                        i--;
                    }
                }
                for (int i = 0; i < s.Successors.Count; i++)
                {
                    if (s.Successors[i].ToActivity.ParentProcess == s.Successors[i].FromActivity.ParentProcess)
                    {
                        r = s.Successors[i];
                        s.Successors[i].ToActivity.Predeccessors.Remove(r);
                        s.Successors[i].FromActivity.Successors.Remove(r);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Links each consecutive pair of sub-activities with a new FS relation, with both numeric
        /// arguments 0. For A, B, C this makes A→B and B→C, and the first item gets no incoming
        /// link.
        /// </summary>
        private void ActualizarRelaciones()
        {
            Activity previous = null;
            foreach (Activity s in selectedActivity.SubActivities)
            {
                ActivityList.Add(s);
                if (previous != null)
                    new Relation(previous, s, Relation.RType.FS, 0f, 0f);
                previous = s;
            }
        }

        #endregion

        #region Lista de sub actividades

        /// <summary>
        /// Returns early when no activity is selected. Otherwise it replaces ActivityList with a
        /// fresh copy of SubActivities, so grid row indexes match list positions; index is the row
        /// to select, and -1 selects none.
        /// </summary>
        public void ActualizarLista(int index = -1)
        {
            if (SelectedActivity == null)
                return;

            ActivityList = new List<Activity>();
            foreach (Activity a in SelectedActivity.SubActivities)
                ActivityList.Add(a);
            dg_activities.ItemsSource = null;
            dg_activities.ItemsSource = ActivityList;
            dg_activities.SelectedIndex = index;
            dg_activities.UpdateLayout();

            // A Repeats value of 1 disables all four edit buttons; any other value enables them.
            if (SelectedActivity.Repeats == 1)
            {
                btMoveUp.IsEnabled = false;
                btMoveDown.IsEnabled = false;
                btInsert.IsEnabled = false;
                btDelete.IsEnabled = false;
            }
            else
            {
                btMoveUp.IsEnabled = true;
                btMoveDown.IsEnabled = true;
                btInsert.IsEnabled = true;
                btDelete.IsEnabled = true;
            }
        }

        List<Activity> ActivityList;
        Proyect Proyect;
        #endregion

        private void dg_activities_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                MoveUp(null, null);
                e.Handled = true;
                dg_activities.Focus();
            }
            if (e.Key == Key.Down && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                MoveDown(null, null);
                e.Handled = true;
                dg_activities.Focus();
            }
            if ((e.Key == Key.I || e.Key == Key.I) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                Insert(null, null);
                e.Handled = true;
                dg_activities.Focus();
            }
            if (e.Key == Key.Delete && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
            {
                Delete(null, null);
                e.Handled = true;
                dg_activities.Focus();
            }
        }
    }
}
