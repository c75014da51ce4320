/*
 * Runs the main window's closing sequence and its start-up work once the window has first
 * rendered. It keeps the Gantt, line-of-balance and histogram views scrolled and zoomed together.
 * It adds, merges, selects and deletes project resources, and sends activity changes out to every
 * panel. UpdateActivity is the central dispatcher: callers pass a property string that picks which
 * panels to refresh. While LockUpdate is in force, UpdateActivity returns at once, so batch edits
 * are wrapped in LockUpdate/UnlockUpdate and followed by a single update. AddResource merges
 * incoming resources by ID, and the cost-conflict answers it stores in Objetos.Variables are
 * shared with NewActivity, which resets the list of IDs already asked about.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Syncfusion.Windows.Controls.Grid;
using Syncfusion.Windows.Tools.Controls;
using Smart.Dialogos;

namespace Smart
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region INIT Y RESPONSIVE
        /// <summary>
        /// Cerramos los modelos abiertos.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // With unsaved changes the user gets Yes/No/Cancel: Yes saves and then keeps closing,
            // No closes without saving, and Cancel keeps the window open. Without unsaved changes
            // there is only a plain yes/no exit confirmation.
            if (Objetos.Variables.IsNeededToSaveProject)
            {
                MessageBoxResult Result = MessageBox.Show(Lanravio.Properties.Resources.Save_Changes, "Lanravio Project", MessageBoxButton.YesNoCancel);

                if (Result == MessageBoxResult.Yes)
                {
                    // Once SaveAs returns, the code goes on to the shutdown block below.
                    SaveAs(null,null);       
                }
                else if (Result == MessageBoxResult.Cancel)
                {
                    // Setting e.Cancel keeps the window open, and the return skips the whole
                    // shutdown block.
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                if (MessageBox.Show(Lanravio.Properties.Resources.Dialog_Do_you_want_exit_Lanravio_Text_1, "Lanravio Project", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    return;
                }
            }

            // Steps run in order: panels close, settings are saved, the dock layout is saved, the
            // workspace is cleaned, then the application shuts down. If a step throws, the steps
            // after it are skipped and the catch below discards the exception.
            try
            {

                // Null-conditional calls let closing proceed even when a panel or the project was
                // never created.
                pn_gantt?.Cerrar();
                pn_graph?.Close();
                Tr_activities2?.Cerrar();
                pn_properties?.Close();
                Objetos.Variables.SaveSettings();

                if (Objetos.Variables.SaveDockState)
                {
                    // The file path is plain string concatenation, so AppDataFolder has to end
                    // with a path separator.
                    dockingManager.SaveDockState(Objetos.Variables.AppDataFolder + "docksate.xml");
                }

                Proyect?.CleanWorkSpace();
                Application.Current.Shutdown();            
            }
            catch
            {
               
            }
            
        }

        /// <summary>
        /// LockUpdate remembers the previous lock state before forcing the lock on, and
        /// UnlockUpdate restores that saved state instead of clearing it. A lock taken while
        /// already locked therefore stays locked after its own unlock, and the outer unlock
        /// restores the state from before the outer lock.
        /// </summary>
        public void LockUpdate()
        {
            // Worked trace, starting with lockUpdate false: Lock saves false and sets true; a
            // nested Lock saves true; the first Unlock restores true; the second restores false.
            // Calls must pair one to one.
            _lockUpdate.Push(lockUpdate);
            lockUpdate = true;
        }
        public void UnlockUpdate()
        {
            lockUpdate = _lockUpdate.Pop();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // A fresh project is created before the key handler and version check, so the queued
            // work below has a project to navigate.
            New(null, null);
            GanttPanel.PreviewKeyDown += MainWindow_PreviewKeyDown;
            ValidateVersion();
            // BeginInvoke only queues this lambda, so SetRelationshipPropertiesOwner further down
            // runs first. The queued code then holds the dispatcher thread for 500 ms before
            // jumping to the project start.
            Application.Current.Dispatcher.BeginInvoke( new Action(() =>
            {
                Thread.Sleep(500);
                GoToProjectStart(null, null);

                // The find dialog is created once and kept. Its find, replace and replace-all
                // buttons all share the Find handler.
                FindActivity = new FindActivity();
                FindActivity.bt_find.Click += Find;
                FindActivity.bt_Replace.Click += Find;
                FindActivity.bt_Replace_All.Click += Find;    
                

            }), System.Windows.Threading.DispatcherPriority.Normal);



            pn_gantt.SetRelationshipPropertiesOwner();
        }

        private void VScrollBar_ValueChanged(object sender, EventArgs e)
        {
            // The scroll bar and the panels use different origins. With Value 100 the Gantt
            // viewport moves to -76 (negated plus 24) and the budget grid scrolls to 74 (minus
            // 26).
            double Value = ScrollInfo.Value;
            pn_gantt.MoveViewPort(Value*(-1) + 24);
            pn_budget.ScrollToVerticalOffset(Value-26);
        }

        private void Gantt_SizeChanged(object sender, SizeChangedEventArgs e)
        {   
            // SizeChanged can arrive while ScrollInfo is still null, and then nothing is done.
            if (ScrollInfo == null) { return; }
            double Value = ScrollInfo.Value;
            // The grid size is recomputed first, then the current scroll value is reapplied, so
            // after a resize the viewport stays at the same place.
            pn_gantt.GridSize_Changed(null, null);
            pn_gantt.MoveViewPort(Value * (-1) + 24);
        }

        private void ViewPortChanged(double Value)
        {
            // This maps the viewport back to the scroll bar by adding 26. A viewport value of 50
            // sets the scroll bar to 76.
            ScrollInfo.Value = Value + 26;
        }

        private void Ribbon_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
          

        }
        private void Sc_gantt_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The Gantt panel is given the new size of its scroll viewer on each resize.
            pn_gantt.SetDimnesions(sc_gantt);
        }

        private void Sc_lob_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            pn_lob.SetDimnesions(sc_lob);
            // After resizing, the LOB panel applies the global ActualScale again so its drawing
            // matches the current zoom.
            pn_lob.Scale(Objetos.Variables.ActualScale);
        }

        private void Cood_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Only horizontal movement is synchronised; vertical-only scrolling of any of the
            // three views is ignored here.
            if (e.HorizontalChange != 0)
            {
                // Whichever of the three viewers raised the event pushes its horizontal offset to
                // the other two. Moving them can raise their own ScrollChanged, which brings
                // execution back here.
                if(sender == sc_lob)
                {
                    sc_gantt.ScrollToHorizontalOffset(sc_lob.HorizontalOffset);
                    sc_histrogram.ScrollToHorizontalOffset(sc_lob.HorizontalOffset);
                }                
                else if (sender == sc_gantt)
                {
                    sc_lob.ScrollToHorizontalOffset(sc_gantt.HorizontalOffset);
                    sc_histrogram.ScrollToHorizontalOffset(sc_gantt.HorizontalOffset);
                }                
                else if (sender == sc_histrogram)
                {
                    sc_gantt.ScrollToHorizontalOffset(sc_histrogram.HorizontalOffset);
                    sc_lob.ScrollToHorizontalOffset(sc_histrogram.HorizontalOffset);
                }


                // All three panels are told about the horizontal scroll whichever viewer started
                // it.
                pn_gantt.AddHorizontalDeltaScroll();
                pn_lob.AddHorizontalDeltaScroll();
                pn_Histograms.AddHorizontalDeltaScroll();
            }
                        
        }

        private void ZoomMouseWheel(object sender, MouseWheelEventArgs e)
        {

            // The same wheel delta goes to all three panels so they zoom together.
            pn_gantt.ZoomMouseWheel(e.Delta);
            pn_lob.ZoomMouseWheel(e.Delta);
            pn_Histograms.ZoomMouseWheel(e.Delta);

        }
        private void ZoomEvent(int Direction)
        {
            // Direction takes the place of the wheel delta, and the extra true argument goes to
            // all three panels alike.
            pn_gantt.ZoomMouseWheel(Direction,true);
            pn_lob.ZoomMouseWheel(Direction,true);
            pn_Histograms.ZoomMouseWheel(Direction, true);
        }
        #endregion

        #region RESOURCES 
        private void Dg_phases_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            // PhaseIndex is cleared and refilled in the order of Proyect.Phases, so each phase's
            // position in the index matches its position in the list.
            Objetos.Variables.PhaseIndex.Clear();
            foreach (Objetos.Phase phase in Proyect.Phases)
            {
                Objetos.Variables.PhaseIndex.Add(phase.ID);
            }
        }
        #endregion

        private void CalendarUpdated(string Event)
        {
            // "DeadLine" only redraws the deadline marks in the Gantt and LOB views. Any other
            // event string does a full calendar-driven refresh.
            if(Event == "DeadLine") // Gestión del Gantt - Deadline
            {
                pn_gantt.UpdateDeadLine();
                pn_lob.UpdateDeadLine();
               
            }
            else
            {
                // The BIM player date is reset to the project start, and only when a project
                // exists; the panel refreshes that follow run in either case, with the Gantt
                // deadline last.
                if (Proyect != null) { pl_bim.CurrentDate = Proyect.ProjectStart; }
                pn_gantt.Actualizar_panel();
                pn_lob.UpdatePanel(false);
                pn_calendar.UpdateActivity();
                pn_Histograms.UpdatePanel();
                pn_graph.UpdatePanel();
                pn_gantt.UpdateDeadLine();
            }
        }

        private void NewRelation(Objetos.Relation Relation)
        {
            // Crear_relacion reports whether the relation was added. When it returns false, no
            // other view is touched.
            bool added = pn_gantt.Crear_relacion(Relation, true);
            if (added)
            {                
                pn_gantt.Actualizar_panel();
                pn_graph.SelectRelation(Relation, true);
                pn_graph.UpdatePanel();
                pn_lob.UpdatePanel(false);
                pl_relationships.UpdateList();
                // The Gantt's selected relation is set last, after the other views have been
                // refreshed.
                pn_gantt.SelectedRelation = Relation;
            }
        }

        private void SelectedRelationChanged(Objetos.Relation Relation)
        {
            // One relation selection is handed to three views; none of them is redrawn here.
            pn_gantt.SelectedRelation = Relation;
            pl_relationships.SelectedRelation=Relation;
            pn_graph.ActiveRelation = Relation;            
        }

        void AddResourceFromActivity(Objetos.Activity nw)
        {
            // The activity tree stays locked for the whole merge and is unlocked only after the
            // resource tree has been rebuilt.
            Tr_activities2.Lock();
            Objetos.Resource nr;
            for (int i = 0; i < nw.Resources.Count; i++)
            {
                // AddResource returns the project's instance for this ID. If that differs from the
                // activity's object, the activity is registered on the project instance and its
                // assignment is re-pointed, so both share one resource object.
                nr = AddResource(nw.Resources[i].Resource,true);
                if (nw.Resources[i].Resource != nr)
                    { nr.AddActivity(nw); nw.Resources[i].Resource = nr; }
                
            }

            // The resource tree is rebuilt and expanded once more after every assignment has been
            // merged.
            pn_project_resources.treeGrid.Populate();
            pn_project_resources.treeGrid.ExpandAllNodes();
            Tr_activities2.Unlock();
        }

        public Objetos.Resource AddResource(Objetos.Resource res_in_DB, bool updateTree)
        {
            // The incoming calendar is dropped. A calendar is assigned further down only when the
            // project instance has none and the ID has no '%'.
            res_in_DB.Calendar = null;
            // Resources whose ID contains '%' get a consumption cost of zero, and they never
            // receive the natural calendar below.
            if (res_in_DB.ID.Contains("%"))
            {
                res_in_DB.CostByConsuption = 0;
            }

            // The target chapter is the one whose ID matches the resource's Chapter, else the
            // project's last chapter. With no chapters at all, the method returns null and adds
            // nothing.
            var Chapter = Proyect.Chapters.FirstOrDefault(x => x.ID == res_in_DB.Chapter);
            if(Chapter == null && Proyect.Chapters.Count > 0)
            {
                Chapter =  Proyect.Chapters.Last();
            }

            if (Chapter == null)
            {
                return null;            
            }

            // Every chapter is searched, not just the target one, so an ID already used in any
            // chapter counts as existing.
            Objetos.Resource this_Proyect = null;
            foreach(var chapt in Proyect.Chapters)
            {
                this_Proyect = chapt.Resources.FirstOrDefault(x => x.ID == res_in_DB.ID);
                if (this_Proyect != null) { break; }
            }

            if (this_Proyect == null)
            {
                Chapter.AddResource(res_in_DB);
            }
            else if (this_Proyect.CostByConsuption != res_in_DB.CostByConsuption)
            {

                // The dialog appears only when costs differ, this ID has not been asked about
                // since List_Res_Updated was last reset, and no "always" answer is stored. When no
                // dialog is shown, the last stored ResourcesAction decides.
                if (!Objetos.Variables.List_Res_Updated.Contains(this_Proyect.ID) && (Objetos.Variables.ResourcesAction != ResourceOverwrite.ResponseType.Update_Always_Yes && Objetos.Variables.ResourcesAction != ResourceOverwrite.ResponseType.Update_Always_No))
                {                    
                    var NotifyUpd = new Dialogos.ResourceOverwrite(res_in_DB.ID, res_in_DB.Name, (double)this_Proyect.CostByConsuption, (double)res_in_DB.CostByConsuption)
                    { Topmost = true,};
                    NotifyUpd.ShowDialog();
                    // The answer is stored globally, so it can also decide later conflicts for
                    // other IDs.
                    Objetos.Variables.ResourcesAction = NotifyUpd.response;
                    Objetos.Variables.List_Res_Updated.Add(res_in_DB.ID);
                }

                // Yes or Always Yes copies the incoming cost into the project. Any other answer
                // copies the project cost into the incoming object. Example: project 10, incoming
                // 12, answer No: both end at 10.
                if (Objetos.Variables.ResourcesAction == ResourceOverwrite.ResponseType.Update_Always_Yes || Objetos.Variables.ResourcesAction == ResourceOverwrite.ResponseType.Update_Yes)
                    this_Proyect.CostByConsuption = res_in_DB.CostByConsuption;
                else
                    res_in_DB.CostByConsuption = this_Proyect.CostByConsuption;
            }
            // An existing project resource always wins; otherwise the incoming object becomes the
            // project's resource.
            this_Proyect = this_Proyect ?? res_in_DB;
            if (this_Proyect.Calendar == null && !res_in_DB.ID.Contains("%")){this_Proyect.Calendar = Proyect.NaturalCalendar;}

            // Passing updateTree as false lets a caller add several resources and rebuild the tree
            // only once.
            if (updateTree)
            {
                pn_project_resources.treeGrid.Populate();
                pn_project_resources.treeGrid.ExpandAllNodes();
            }
            
            return this_Proyect;
        }

        private void NewResource_Click(object sender, RoutedEventArgs e)
        {
            // Validation order: the ID must not already be in ResourceIndex, a chapter must be
            // selected, and the trimmed ID must not be empty. Any failure shows a message and adds
            // nothing.
            if (Objetos.Variables.ResourceIndex.ContainsKey(tb_nr_id.Text))
            {
                System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Same_Resource_Id_1, Lanravio.Properties.Resources.Same_Resource_Id_0);
                return;
            }

            if (cb_nr_chapter.SelectedValue == null)
            {
                System.Windows.MessageBox.Show(Lanravio.Properties.Resources.No_chapter_selected_1, Lanravio.Properties.Resources.No_chapter_selected_0);
                return;
            }

            tb_nr_id.Text = tb_nr_id.Text.Trim();
            if (tb_nr_id.Text == "")
            {
                System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Dialog_Resource_ID_Error_Text_1, Lanravio.Properties.Resources.Dialog_Resource_ID_Error_Cap,MessageBoxButton.OK,MessageBoxImage.Hand);
                return;
            }

            // A new resource starts with full availability, 1.0. WorkByDay is JornadaRecursos when
            // the chapter ID appears in CapitulosJornadaTipo, and 1 otherwise.
            Objetos.Resource new_resource = new Objetos.Resource()
            {
                ID = tb_nr_id.Text,
                Name = tb_nr_name.Text,
                Chapter = ((Objetos.Chapter)cb_nr_chapter.SelectedValue).ID.ToString(),
                MaximunAvalability = 1.0,
                WorkByDay = Array.IndexOf(Objetos.Variables.CapitulosJornadaTipo, ((Objetos.Chapter)cb_nr_chapter.SelectedValue).ID) >= 0 ? Objetos.Variables.JornadaRecursos : 1
            };

            AddResource(new_resource, true);

            // The chapter ID is parsed as an integer and used as an index into the tree's
            // top-level nodes. For chapter "2" that is Nodes[2]; a non-numeric ID makes int.Parse
            // throw FormatException.
            int idx_chapter = int.Parse(new_resource.Chapter);            
            // FirstOrDefault gives null when no child node has the new ID, and that null is then
            // set as the selection and shown in the details.
            GridTreeNode node = pn_project_resources.treeGrid.InternalGrid.Nodes[idx_chapter].ChildNodes.FirstOrDefault(x => ((Objetos.Resource)x.Item).ID == new_resource.ID); ;
            
            pn_project_resources.treeGrid.SelectedNode = node;
            pn_project_resources.UpdateDetails(node);
        }

        private void Open_NewResource()
        {
            // Opening the form always clears the ID and name fields left from the previous entry.
            gb_New_Resource.Visibility = Visibility.Visible;
            tb_nr_id.Text = "";
            tb_nr_name.Text = "";
        }
        private void Close_NewResource_Click(object sender, RoutedEventArgs e)
        {
            // Closing the new-resource form brings back the find/add group of the resources panel.
            pn_project_resources.gr_Find_Add.Visibility = Visibility.Visible;
            gb_New_Resource.Visibility = Visibility.Hidden;
        }

        private void Sort_Resources()
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            foreach (Objetos.Chapter chapter in Proyect.Chapters)
            {
                // Resources are sorted by ID as strings, so "R10" comes before "R2". Each
                // chapter's existing collection is cleared and refilled rather than replaced.
                List<Objetos.Resource> chapter_resources = chapter.Resources.OrderBy(x => x.ID).ToList();

                chapter.Resources.Clear();
                foreach (Objetos.Resource resource in chapter_resources)
                {
                    chapter.Resources.Add(resource);
                }
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void SelectResourceHandler(string ResourceId, bool Selected)
        {

            // The ID is first looked up as a resource across all chapters, stopping at the first
            // match.
            Objetos.Resource resource = null;
            for (int idx = 0; idx < Proyect.Chapters.Count; idx++)
            {
                if ((resource = Proyect.Chapters[idx].FindResource(ResourceId)) != null) { break; }
            }

            if (resource == null)
            {
                // When no resource matches, the ID is read as a chapter index and all of that
                // chapter's resources are selected or deselected. For example, "3" with no
                // resource "3" toggles every resource in Chapters[3].
                var nr = Int32.Parse(ResourceId);

                foreach (var res in Proyect.Chapters[nr].Resources)
                {
                    if (Selected && !this.SelectedResources.Contains(res))
                    {
                        this.SelectedResources.Add(res);
                    }
                    else if (!Selected && this.SelectedResources.Contains(res))
                    {
                        this.SelectedResources.Remove(res);
                    }
                }
            }
            else
            {
                // The Contains checks keep the selection free of duplicates and skip removing
                // resources that are not selected.
                if (Selected && !this.SelectedResources.Contains(resource))
                {
                    this.SelectedResources.Add(resource);
                }
                else if (!Selected && this.SelectedResources.Contains(resource))
                {
                    this.SelectedResources.Remove(resource);
                }
            }

           
            // The calendar always gets the selection. The Gantt gets null when nothing is selected
            // and is redrawn only while its tab is open.
            pn_calendar.SelectGroup(SelectedResources);
            pn_gantt.SelectedResources = SelectedResources.Count > 0 ? SelectedResources : null;
            if(ti_panel_gantt.IsSelected) { pn_gantt.Actualizar_panel(false); }
            
        }
        #region UPDATE ACTIVITY

        public void AssignResource(List<Objetos.Resource> Resources, Paneles.ProjectResourcesPanel.ResourceDestination ResourceDestination)
        {
            // Nothing happens without a selected activity, even for the budget-refresh path below.
            if (ActivitySelected == null)
                return;

            if (Resources != null)
            {
                if (ResourceDestination == Paneles.ProjectResourcesPanel.ResourceDestination.Activity)
                {
                    var activities= Tr_activities2.GetSelectedActivities();
                    // The lock makes UpdateActivity return at once for any call made while the
                    // loop runs. Chapters are skipped, only final activities receive resources,
                    // with quantity 0, and every selected activity raises its update.
                    LockUpdate();
                    for (int i = 0; i < activities.Count; i++)
                    {
                        if (activities[i].IsFinal)
                        {
                            for (int x = 0; x < Resources.Count; x++)
                            {
                                if (!Resources[x].IsChapter)
                                {
                                    activities[i].AddResource(Resources[x], 0, true);
                                }
                            }
                        }
                        activities[i].RaiseUpdate(false);
                    }
                    UnlockUpdate();
                }
                else
                {
                    // Any other destination sends the resources to the histograms instead, and
                    // they are redrawn once after all are added.
                    for (int i = 0; i < Resources.Count; i++)
                    {
                        pn_Histograms.AddResource(Resources[i], false);
                    }
                    pn_Histograms.UpdatePanel();
                }
            }
            else
            {
                // A null list means a cost refresh: every final activity recomputes its unit cost,
                // followed by one "ALL" update and a budget grid refresh when the grid exists.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                foreach (Objetos.Activity activity in Proyect.AllActivites.FindAll(x => x.IsFinal))
                {
                    activity.UnitCostUpdated(true);
                }
                UpdateActivity(null, "ALL");

                if (pn_budget.dg_budget != null)
                {
                    pn_budget.UpdateGrid(false,true);
                }
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }


           
            // The resources grid is refreshed on every path that gets past the selected-activity
            // check.
            pl_resources.UpdateGrid();
        }

        private void ResourceDelete(List<Objetos.Resource> Resources,Paneles.ProjectResourcesPanel.ResourceDeleteStatus ResourceDeleteStatus)
        {
            // Deletion comes in two calls. Start takes the update lock and Finish releases it, so
            // Finish must follow every Start or the views stay locked.
            if(ResourceDeleteStatus== Paneles.ProjectResourcesPanel.ResourceDeleteStatus.Start)
            {
                LockUpdate();
            }
            else if(ResourceDeleteStatus== Paneles.ProjectResourcesPanel.ResourceDeleteStatus.Finish)
            {
                // On Finish each resource leaves ResourceIndex and the histograms, then
                // consumption and the Gantt are recomputed once before the lock is released. The
                // list is not read on Start.
                for(int i=0;i<Resources.Count;i++)
                {
                    Objetos.Variables.ResourceIndex.Remove(Resources[i].ID);
                    pn_Histograms.RemoveResource(Resources[i], false);
                }
                pn_Histograms.UpdatePanel();
                Proyect.UpdateResourceConsumption(false);
                pn_gantt.Actualizar_panel(false);

                UnlockUpdate();
            }

            // Details are cleared on both Start and Finish.
            pn_project_resources.UpdateDetails(null);
        }

        private void AssignationDelete(Objetos.Activity Activity, Objetos.Resource Resource)
        {
            // The removal runs under the lock. The UnitCost update comes only after UnlockUpdate,
            // because UpdateActivity would return immediately while locked.
            LockUpdate();
            Activity.RemoveResource(Resource,true,true);
            UnlockUpdate();
            UpdateActivity(Activity, "UnitCost");            
        }

        private void RemoveActivity(Objetos.Activity Activity, bool Update = true)
        {
            // A null activity skips the removal steps but still refreshes, when asked, and marks
            // the project as changed.
            if(Activity != null)
            {
                // Linked quantities in dependent activities are removed first, while the activity
                // still lists its dependents.
                UpdateActivitylinkedquantities(Activity, "Delete");
                pn_lob.RemoveActivity(Activity);
                pn_WBS2.Update(false);
                pn_graph.RemoveActivity(Activity, false);
                pl_bim.RemoveActivity(Activity);
                
                if (Objetos.Variables.ActivityIndex.ContainsKey(Activity.Id)) { Objetos.Variables.ActivityIndex.Remove(Activity.Id); }               
            }
            // Passing Update as false lets group deletion defer the budget, control, BIM and graph
            // refreshes.
            if (Update)
            {
                pn_budget.UpdateGrid(true, true);
                pn_control.UpdateGrid();
                pl_bim.Update_Context_Selection(null);
                pn_graph.UpdatePanel();
            }
            Objetos.Variables.IsNeededToSaveProject = true;
        }

        private void RemoveActivityGroup(List<Objetos.Activity> activities)
        {
            // The activity list is not used: a group removal only recomputes EVM and redraws the
            // histograms.
            UpdateEVM(false);
            pn_Histograms.UpdatePanel();
        }

        private void NewActivity(Objetos.ActivityNode Activity,bool reindex, bool recompute)
        {
            // Only final activities reach the budget, control, graph and LOB views. During a
            // database import the budget, control and graph refreshes are skipped, but the LOB
            // view still gets the activity.
            if (Activity.IsFinal)
            {
                if (!Objetos.Variables.IsImportingDataBase)
                {
                    pn_budget.UpdateGrid(reindex, recompute);
                    pn_control.UpdateGrid();
                    pn_graph.AddActivity(Activity, true);
                }
                pn_lob.AddActivity(Activity);            

                if (Activity.Resources.Count() > 0)
                {
                    // A new List_Res_Updated means the cost-conflict dialog in AddResource can ask
                    // again about every ID this activity brings in.
                    Objetos.Variables.List_Res_Updated = new List<string>();
                    this.AddResourceFromActivity(Activity);
                }
            }

            if (reindex)
            {
                pn_WBS2.Update(false);
            }

            Objetos.Variables.IsNeededToSaveProject = true;
        }

        private void UpdateActivity(Objetos.Activity Activity, string Property)
        {
            // The method returns at once while updates are locked, before the project finish is
            // set (DateTime.MinValue), or during processing or IFC processing.
            if (lockUpdate || Proyect.ProjectFinish == DateTime.MinValue) { return; }
            if (Objetos.Variables.Processing || Objetos.Variables.IsProcessing_IFC) { return; }


            // The finish date shown is ProjectFinish minus one day; a finish of the 10th displays
            // as the 9th. From another thread, the write is marshalled to the text box's
            // dispatcher.
            if (pn_calendar.tb_ProjectFinishDate.Dispatcher.CheckAccess())
            {
                pn_calendar.tb_ProjectFinishDate.Text = Proyect.ProjectFinish.AddDays(-1).ToShortDateString().ToString(System.Globalization.CultureInfo.CurrentCulture);
            }
            else
            {
                pn_calendar.tb_ProjectFinishDate.Dispatcher.Invoke(new Action(() => { pn_calendar.tb_ProjectFinishDate.Text = Proyect.ProjectFinish.AddDays(-1).ToShortDateString().ToString(System.Globalization.CultureInfo.CurrentCulture);  }));
            }
            
            // A null activity with "ALL" refreshes every panel and returns without marking the
            // project as changed.
            if (Activity == null && Property == "ALL")
            {
                pl_resources.UpdateGrid();
                pn_budget.UpdateGrid(true, true);
                pn_control.UpdateGrid();

                pl_relationships.UpdateList();
                pn_graph.UpdateActivity(Activity);            
                pn_lob.UpdatePanel(false);
                pn_Histograms.UpdatePanel();
                pn_calendar.UpdateActivity();  
                pn_WBS2.Update(false);

                pl_bim.Update_Context_Selection(null);
                pl_bim.UpdateGrid();
                pl_resources.UpdateGrid();
                pn_gantt.Actualizar_panel();
                return;
            }

            // Any other property, null included, marks the project as changed.
            if (Property != "ALL") { Objetos.Variables.IsNeededToSaveProject = true; }

            // A null activity and property gives a general refresh, then falls through to the
            // null-activity block below.
            if (Activity == null && Property == null)
            {
                pn_gantt.Actualizar_panel();
                pn_WBS2.Update(false);
                pn_budget.UpdateGrid(true, false);
                pn_control.UpdateGrid();
                pn_gantt.dg_reasignar_actividad?.UpdateGrid();
                pn_graph.UpdatePanel();
            }

            if (Activity == null && Property == "ActivityResources") 
            {
                var selectedNodes=pn_project_resources.treeGrid.InternalGrid?.SelectedNodes;
                if (selectedNodes != null && selectedNodes.Count > 0)
                {
                    var node = selectedNodes.First();
                    if (node != null)
                    {
                        pn_project_resources.UpdateDetails(node);
                    }
                }
                
            }

            if(Activity==null && Property == "UpdateDDBB")
            {
                // Each open database-selection dialog refreshes its own content.
                foreach (ActivitySelect_From_DataBase x in Application.Current.Windows.OfType<ActivitySelect_From_DataBase>())
                {
                    x.UpdateDialog();
                }
                
            }

            // Every null-activity call that gets this far also refreshes relationships, graph, LOB
            // and histograms.
            if (Activity == null)
            {
                pl_relationships.UpdateList();
                pn_graph.UpdateActivity(Activity);
                pn_lob.UpdatePanel(false);
                pn_Histograms.UpdatePanel();
            }

            if(Property== "Graph")
            {
                Graph_Mode_Click(null, null);
            }

            if(Property== "Color")
            {
                // The selected activity's colour is copied to every activity in the selection.
                // Each copy refreshes every view and recomputes resource consumption, so the work
                // grows with the selection size.
                var activity = ActivitySelected;
                foreach (var act in Objetos.Proyect.GetSelection())
                {
                    act.Color = activity.Color;
                    
                    pn_WBS2.Update_ID_Color(act);
                    pn_calendar.UpdateActivity();
                    pn_lob.UpdateActivity(act);
                    pn_graph.UpdateActivity(act);
                    pn_gantt.Actualizar_actividad(act);
                    pn_Histograms.UpdateActivity(act);
                    Proyect.UpdateResourceConsumption(false);
                    pn_gantt.dg_reasignar_actividad.Actualiza_Tpc(act);
                }
            }

            // Expected progress is recomputed for every call that gets this far, whatever the
            // property.
            pn_control.Compute_Expected_tpc();
            if (Property == "Tpcexecuted" )
            {
                pl_bim.UpdateGrid();
                pl_bim.ActualizarTextosCantidades();   
                pn_project_resources.updateGrid();
                pn_graph.UpdateSelectedActivity();
            }

            if (Property == "Name")
            {
                pn_WBS2.UpdateToolTip(Activity);
                pn_graph.UpdateSelectedActivity();
            }

            if (Property == "Calendar")
            {
                pn_calendar.UpdateCalendar();
            }

            if(Property== "CalendarList")
            {
                pn_calendar.UpdateCalendarList();
            }

            // These schedule properties return at the end of this block, so none of the checks
            // further down apply to them.
            if (Property == "FinishDate" || Property == "Repeats" || Property == "Fromlevel" || Property == "LevelIncreaseType" || Property=="Visible")
            {
                if(Property == "Repeats")
                {
                    pl_relationships.UpdateList();
                    pl_bim.Update_SubActivity_Selected();
                    pn_lob.UpdateActivity(Activity);
                    pn_graph.UpdatePanel();

                    if (pl_BIMObjects.dg_QttySelectBy != null)
                    {
                        pl_BIMObjects.dg_QttySelectBy.Update(ActivitySelected);
                    }
                    // Executed progress is redistributed first, and executed days are then
                    // recomputed with true.
                    Activity.Redistribute_TpcExecuted();
                    Activity.ComputeExcutedDays(true);

                    if (pn_gantt.dg_reasignar_actividad!=null && pn_gantt.dg_reasignar_actividad.IsVisible)
                    {
                        // The reassignment grid is re-shown for this activity only while it exists
                        // and is visible.
                        pn_gantt.dg_reasignar_actividad.Mostrar(Activity);
                    }
                }

                pn_gantt.Actualizar_actividad(Activity);
                pn_Histograms.UpdatePanel();
                pn_calendar.UpdateActivity();

                
                if (Property == "FinishDate")
                {
                    // A finish-date change updates all activities in the graph, not just this one,
                    // and refreshes the reassignment grid.
                    pn_graph.UpdateAllActivities(Activity);
                    pn_gantt.dg_reasignar_actividad?.UpdateGrid();
                }
                else { pn_graph.UpdateActivity(Activity); }

                // The calendar gets a second refresh when this activity is the one selected there.
                if (Property == "FinishDate" && pn_calendar.SelectedActivity == Activity)
                {
                    pn_calendar.UpdateActivity();
                }
                pn_lob.UpdatePanel(false);
                return;
            }

            if (Property == "identificador")
            {
                // The activity whose Index is 1 also gives the project its name.
                if (Activity.Index == 1) { Proyect.Name = Activity.Id; }
                pn_graph.UpdateSelectedActivity();
                pn_lob.UpdateActivity(Activity);
                pn_WBS2.Update_ID_Color(Activity);
                Tr_activities2.UpdateLayout();
                return;
            }

            if (Property == "Relation")
            {
                // A relation change refreshes graph, histograms and relationships list, then
                // returns.
                pn_graph.UpdatePanel();
                pn_Histograms.UpdatePanel();
                pl_relationships.UpdateList();
                return;
            }
            if (Property == "TextosUnitCost")
            {
                pl_resources.UpdateGrid();
                return;
            }

            if (Property == "UnitCost")
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                pl_resources.UpdateGrid();
                pn_budget.Update_Main_Values();
                pl_resources.Update();

                // These boxes show the selected activity's Rendimiento, which need not be the
                // Activity argument.
                pn_properties.tb_rendimiento.Text = ActivitySelected.Rendimiento.ToString();
                pl_resources.tb_rendimiento.Text = ActivitySelected.Rendimiento.ToString();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                return;
            }

            // CompleteBudget does not return, so later checks still run, though none of them match
            // this string.
            if(Property== "CompleteBudget")
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                pl_resources.UpdateGrid();
                pn_budget.UpdateGrid(false, true);
                Proyect.UpdateResourceConsumption(false);
                pn_Histograms.UpdatePanel();
                pn_gantt.Actualizar_panel(false);

                if (pn_gantt.dg_reasignar_actividad != null && pn_gantt.dg_reasignar_actividad.IsVisible)
                {
                    pn_gantt.dg_reasignar_actividad.UpdateGrid();
                }
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }

            if (Property == "Quantity")
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;               
                Proyect.UpdateResourceConsumption(false);
                UpdateActivitylinkedquantities(Activity, "Update");
                // Pending quantity is Quantity minus QttyExec. For 100 with 40 executed it becomes
                // 60.
                Activity.QttyPending = Activity.Quantity - Activity.QttyExec;

                pl_bim.UpdateGrid();
                pl_bim.ActualizarTextosCantidades();
                pn_Histograms.UpdatePanel();
                pl_resources.SelectedActivity = Activity;
                pn_gantt.Actualizar_panel(false);
                pn_gantt.dg_reasignar_actividad?.UpdateGrid();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                return;
            }

            if (Property == "Bim")
            {
                pl_bim.Update_Context_Selection(null);
                pn_WBS2.Update_ID_Color(Activity);
                return;
            }

            // "Resources" with a null activity matches nothing here and ends the method.
            if (Property == "Resources" && Activity != null)
            {
                AddResourceFromActivity(Activity);
                pn_project_resources.treeGrid.Populate();
                pn_project_resources.treeGrid.ExpandAllNodes();
                return;
            }

            if (Property == "ActivityOrder" && Activity != null)
            {
                // A reorder recomputes the process for this activity, then refreshes properties,
                // LOB and BIM sub-activity views.
                pn_gantt.Actualizar_proceso_v2(Activity, false,true);
                pn_properties.ManualUpdate(Activity);
                pn_lob.UpdatePanel(false);
                pl_bim.Update_SubActivity_Selected();

                return;
            }

            if(Property== "Budget")
            {
                // A "Budget" change refreshes only the budget's main values.
                pn_budget.Update_Main_Values();
            }

        }

        public void UpdateActivitylinkedquantities(Objetos.Activity act, string Action)
        {
            // A dependent's quantity is linked when its Name contains "@[" + act.Id + "]". For Id
            // "A5" this matches "@[A5]" but not "@[A50]", because the closing bracket is part of
            // the pattern. Quantities with a null Name are skipped.
            for (int ap = 0; ap < act.Dependientes.Count; ap++)
            {
                var oa = act.Dependientes[ap];
                // The scan runs backwards, so a removal does not shift the next quantity to be
                // checked.
                for (int j = oa.Quantities.Count - 1; j >= 0; j--)
                {
                    if (oa.Quantities[j].Name != null && oa.Quantities[j].Name.Contains("@[" + act.Id + "]"))
                    {
                        // Update copies the activity's TotalQuantity into each linked quantity's
                        // Length. Delete removes the quantity and drops the activity from the
                        // dependent's QuantityLink.
                        if (Action == "Update") { oa.Quantities[j].Length = (double)act.TotalQuantity; }
                        else if (Action == "Delete")
                        {
                            oa.QuantityLink.Remove(act);
                            oa.Quantities.Remove(oa.Quantities[j]);
                        }
                    }
                }
            }
        }
        #endregion

    }

}
