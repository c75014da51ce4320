/*
 * A WPF panel that lists the relations of the selected activity in a grid, lets the user pick one
 * and narrow the list by an endpoint id. Setting SelectedActivity refills the shared Relations
 * collection through CreateRelationList, rebinds the grid, flags repeated rows and rebuilds the
 * filter choices. Setting SelectedRelation moves the DataContext and grid selection to that
 * relation, raises SelectedRelationChanged and listens for its edits. Filter_Changed swaps the
 * grid to a filtered view, and Selection_Clear restores the full list.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Smart.Paneles
{
    /// <summary>
    /// Interaction logic for RelationshipsPanel.xaml
    /// </summary>
    public partial class RelationshipsPanel : UserControl
    {
        public Objetos.Proyect Project;
        Objetos.Relation selectedRelation;
        public delegate void SelectedRelationHandler(Objetos.Relation Relation);
        /// <summary>
        /// Raised with the current selection both when it changes and when the selected relation
        /// reports an edit.
        /// </summary>
        public event SelectedRelationHandler SelectedRelationChanged;

        public Objetos.Relation SelectedRelation
        {
            get => selectedRelation;
            set
            {
                // Assigning the same relation again returns early, so the event is not raised
                // twice and the handler is not subscribed twice.
                if (value == selectedRelation) return;

                // The old relation is unsubscribed first, so only edits to the current selection
                // reach RelationChanged.
                if (selectedRelation != null)
                    selectedRelation.RelationChanged -= RelationChanged;

                selectedRelation = value;
                DataContext = value;
                dg_relationships.SelectedItem = value;
                SelectedRelationChanged(SelectedRelation);
                if (selectedRelation != null)
                    selectedRelation.RelationChanged += RelationChanged;
            }
        }

        private void RelationChanged(Objetos.Relation Relation, string Porperty)
        {
            SelectedRelationChanged(SelectedRelation);
            // Resetting DataContext to null and back makes every binding re-read the edited
            // relation, which assigning the same object again would not do.
            DataContext = null;
            DataContext = selectedRelation;
        }

        /// <summary>
        /// A single collection is created once and cleared and refilled in place for every
        /// activity.
        /// </summary>
        readonly ObservableCollection<Objetos.Relation> Relations;

        Objetos.Activity selectedActivity;
        public Objetos.Activity SelectedActivity
        {
            get => selectedActivity;
            set
            {
                if (selectedActivity == value) return;
                selectedActivity = value;
                UpdateList();
            }
        }

        public RelationshipsPanel()
        {
            InitializeComponent();
            // The grid gets the panel itself as its DataContext, so its bindings do not follow the
            // selected relation that becomes the control's DataContext.
            dg_relationships.DataContext = this;
            Relations = new ObservableCollection<Objetos.Relation>();
            cb_relation_type.ItemsSource = Enum.GetValues(typeof(Objetos.Relation.RType)).Cast<Objetos.Relation.RType>();
        }

        public void SetProject(Objetos.Proyect project)
        {
            Project = project;
            // Clearing both selections empties the list and, if a relation was selected, raises
            // SelectedRelationChanged with null.
            SelectedActivity = null;
            SelectedRelation = null;
        }

        public void UpdateList()
        {
            Relations.Clear();
            if (selectedActivity != null)
                CreateRelationList(selectedActivity, Relations);

            // The selection field is saved and written back directly, bypassing the setter, so
            // rebinding the grid raises no event and keeps the same subscription.
            Objetos.Relation ls = selectedRelation;
            // Setting ItemsSource to null first drops any filtered view left by Filter_Changed
            // before binding the full list again.
            dg_relationships.ItemsSource = null;
            dg_relationships.ItemsSource = Relations;
            DuplicatedRows();
            selectedRelation = ls;


            // Filter choices are endpoint ids without '#', or containing "ALL", from both ends;
            // Union removes repeats and the last step drops ids containing the activity's own id,
            // e.g. "A10", "B2 # 3" and "ALL # X" give "A10" and "ALL # X".
            IEnumerable<string> From = Relations.Where(s => !s.FromId.Contains('#') || s.FromId.Contains("ALL")).Select(s => s.FromId);
            IEnumerable<string> To = Relations.Where(s => !s.ToId.Contains('#') || s.ToId.Contains("ALL")).Select(s => s.ToId);
            cb_filtr_from_to.ItemsSource = From.Union(To).Where(e => !e.Contains(selectedActivity.Id));
        }

        /// <summary>
        /// Da todas las relaciones que involucran a los "subactivities"
        /// de una Activity o Process activity
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="Relations"></param>
        public static void CreateRelationList(Objetos.Activity activity, ObservableCollection<Objetos.Relation> Relations)
        {
            // For a process, each subactivity's predecessors and then successors are scanned: a
            // relation with a group is added along with the other group members whose two
            // activities have different parent processes, while one without a group is added only
            // if it leads its group and crosses processes. A plain activity adds all of its
            // predecessors and successors, and repeats are flagged later by DuplicatedRows.
            if(activity.IsProcess )
            {
                foreach (Objetos.Activity Tarea in activity.SubActivities)
                {
                    for (int i = 0; i < Tarea.Predeccessors.Count; i++)
                    {
                        if (Tarea.Predeccessors[i].RelationGroup != null)
                        {
                            Relations.Add(Tarea.Predeccessors[i]);
                            for (int j = 0; j < Tarea.Predeccessors[i].RelationGroup.Count; j++)
                            {
                                if (Tarea.Predeccessors[i].RelationGroup[j] != Tarea.Predeccessors[i] && Tarea.Predeccessors[i].RelationGroup[j].FromActivity.ParentProcess != Tarea.Predeccessors[i].RelationGroup[j].ToActivity.ParentProcess)  //solo si la relacion pertenece a otro proceso
                                    Relations.Add(Tarea.Predeccessors[i].RelationGroup[j]);
                            }
                        }
                        else
                        {
                            if (Tarea.Predeccessors[i] == Tarea.Predeccessors[i].GroupLeader && Tarea.Predeccessors[i].FromActivity.ParentProcess != Tarea.Predeccessors[i].ToActivity.ParentProcess)
                                Relations.Add(Tarea.Predeccessors[i]);
                        }
                    }
                }
                foreach (Objetos.Activity Tarea in activity.SubActivities)
                {
                    for (int i = 0; i < Tarea.Successors.Count; i++)
                    {
                        if (Tarea.Successors[i].RelationGroup != null)
                        {
                            Relations.Add(Tarea.Successors[i]);
                            for (int j = 0; j < Tarea.Successors[i].RelationGroup.Count; j++)
                            {
                                if (Tarea.Successors[i].RelationGroup[j] != Tarea.Successors[i] && Tarea.Successors[i].RelationGroup[j].FromActivity.ParentProcess != Tarea.Successors[i].RelationGroup[j].ToActivity.ParentProcess) //solo si la relacion pertenece a otro proceso
                                    Relations.Add(Tarea.Successors[i].RelationGroup[j]);
                            }
                        }
                        else
                        {
                            if (Tarea.Successors[i] == Tarea.Successors[i].GroupLeader && Tarea.Successors[i].FromActivity.ParentProcess != Tarea.Successors[i].ToActivity.ParentProcess)
                                Relations.Add(Tarea.Successors[i]);
                        }
                    }
                }
            }
            else
            {
                for (int i = 0; i < activity.Predeccessors.Count; i++)
                    Relations.Add(activity.Predeccessors[i]);

                for (int i = 0; i < activity.Successors.Count; i++)
                    Relations.Add(activity.Successors[i]);
            }
        }

        public void AutoShowRelationshipsPanel_Click(object sender, RoutedEventArgs e)
        {
            // An unchecked or indeterminate box stores false.
            Objetos.Variables.AutoShowRelationshipsPanel = rp_ShowRelationshipsPanel.IsChecked.GetValueOrDefault();
        }

        private void Filter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The selection is null after Selection_Clear resets the items, so there is nothing to
            // filter.
            if (cb_filtr_from_to.SelectedValue == null) return;
            string FromTo = cb_filtr_from_to.SelectedValue.ToString();
            // Only the text before the first '#' is matched, with trailing spaces trimmed, e.g.
            // "ALL # P1" becomes "ALL".
            if (FromTo.Contains("#")) FromTo = FromTo.Substring(0, FromTo.IndexOf("#")).TrimEnd();

            IEnumerable<Objetos.Relation> From = Relations.Where(p => p.FromId.Contains(FromTo));
            IEnumerable<Objetos.Relation> To = Relations.Where(p => p.ToId.Contains(FromTo));
            var Final = From.Union(To);

            // The grid shows a lazy query over Relations, which itself keeps the full list.
            dg_relationships.ItemsSource = Final;
            DuplicatedRows();
        }

        private void Selection_Clear(object sender, RoutedEventArgs e)
        {
            // Dropping the choices before UpdateList lets them be rebuilt from the refreshed list.
            cb_filtr_from_to.ItemsSource = null;
            UpdateList();
        }

        private void DuplicatedRows()
        {
            // Rows are scanned from last to first: each flag is cleared, then set to "!" if an
            // earlier row has the same FromId, ToId and Type, so the first of rows 0 and 2 stays
            // unmarked and row 2 is flagged.
            for (int i = dg_relationships.Items.Count - 1; i >= 0; i--)
            {
                ((Objetos.Relation)dg_relationships.Items[i]).Duplicated = "";
                var Rel = (Objetos.Relation)dg_relationships.Items[i];
                for (int j = 0; j < i; j++)
                {
                    var Row = (Objetos.Relation)dg_relationships.Items[j];
                    if(Rel.FromId == Row.FromId && Rel.ToId == Row.ToId && Rel.Type == Row.Type)
                    {
                        ((Objetos.Relation)dg_relationships.Items[i]).Duplicated = "!";
                        break;
                    }
                }
            }
        }
    }
}
