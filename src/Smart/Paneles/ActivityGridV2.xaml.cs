using Newtonsoft.Json.Linq;
using Smart.Dialogos;
using Smart.Objetos;
using Smart.Reports;
using Smart.UI;
using Syncfusion.Windows.Controls.Grid;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ScrollControl = Syncfusion.Windows.Controls.Scroll.ScrollControl;
using VirtualizingCellsControl = Syncfusion.Windows.Controls.Cells.VirtualizingCellsControl;
using RowColumnIndex = Syncfusion.Windows.Controls.Cells.RowColumnIndex;

namespace Smart.Paneles
{

    public partial class ActivityGridV2
    {

        /// <summary>
        /// Raised with the activity whose details should be shown. SelectMain, DisplayProperties,
        /// SelectActivity and the import override all invoke it without a null check, so a handler
        /// must be attached before any of them runs.
        /// </summary>
        public event SelectedActivityHandler SelectedActivity;
        /// <summary>
        /// Bound project, null until the first SetProyect call. SetProyect checks this null to
        /// subscribe the selection handler only once.
        /// </summary>
        public Proyect proyect = null;
        /// <summary>
        /// Raised after a node is created or reshaped, with the node, a reindex flag and a refresh
        /// flag. Add, Insert_After, Insert_Level, MoveToNewLevel, TransformIntoActivity and the
        /// import override each pass their own combination of flags.
        /// </summary>
        public event NewActivityHandler NewActivity;
        /// <summary>
        /// Remove raises this with Update false for each descendant and finally for the removed
        /// node itself. TransformIntoActivity raises it with Update true per descendant. Batch
        /// removals raise it once more with a null activity and Update true.
        /// </summary>
        public event RemoveActivityHandler RemoveActivity;
        /// <summary>
        /// Raised only through UpdateEventHandler, the callback handed to
        /// proyect.RemoveBaseLineAndControlAsync after deletions and transformations.
        /// </summary>
        public event RemoveActivityGroupHandler RemoveActivityGroup;
        /// <summary>
        /// General change notification. The first argument is the affected activity or null; the
        /// second is a property name such as "Budget", "ALL" or "CalendarList", or null for a plain
        /// refresh. Most edit paths invoke it without a null check.
        /// </summary>
        public event UpdateActivityHandler UpdateActivity;
        /// <summary>
        /// Raised by the last step of the load that SetGantt starts, after the LOB panel is updated
        /// and the progress dialog is closed, and just before LoadComplete becomes true.
        /// </summary>
        public event PorjectLoadCompleteHandler PorjectLoadComplete;
        /// <summary>
        /// Raised with "GANTT" by ImprimirGANTT, and only after the license check passes.
        /// </summary>
        public event PrintEventHandler PrintEvent;
        /// <summary>
        /// Raised with 1 for the context menu item whose CommandParameter is "IN", and with -1 for
        /// any other zoom item.
        /// </summary>
        public event ZoomEventHandler ZoomEvent;

        /// <summary>
        /// One delegate instance, created in the constructor and added to every activity's
        /// PropertyChanged. Desvincular can detach it with -= only because the same instance is
        /// reused everywhere.
        /// </summary>
        public PropertyChangedEventHandler PCA = null;
        private Gantt pn_gantt = null;
        private LOB lob = null;
        /// <summary>
        /// Counter for generated ids of the form "Act - n". SetProyect resets it to 1, and callers
        /// pre-increment it, so the first generated id after a project is set is "Act - 2".
        /// </summary>
        private int ac_id;
        /// <summary>
        /// While true, ActivityPropertyChanged, TreeGrid_ExpandStateChanged, DisplayProperties, Up,
        /// Down and SelectActivity skip their reactions. Lock and Unlock set it, and the paste and
        /// update workers also assign it directly.
        /// </summary>
        public bool LockUpdate = false;
        /// <summary>
        /// Snapshot of each activity's GridTreeNode.Expanded. GetExpandStatus fills it and
        /// UpdateExpandStatus writes it back, around edits that rebuild or move grid nodes.
        /// </summary>
        private Dictionary<Activity, bool> ExpandedState = new Dictionary<Activity, bool>();
        /// <summary>
        /// Grid nodes captured by Copy. The SortedSet enumerates them in TreeGridNodeComparer
        /// order, which is the order PasteWork pastes them in, and it keeps only one of any nodes
        /// the comparer treats as equal.
        /// </summary>
        private readonly SortedSet<GridTreeNode> CopiedActivities;
        /// <summary>
        /// Relations between copied activities, collected by Copy. After the pasted clones exist,
        /// PasteReportProgress recreates each of them between the matching clones.
        /// </summary>
        private readonly List<Relation> CopiedRelations;
        /// <summary>
        /// Import dialog. Its SelectedOption event drives AddActivity_SelectedOption, and
        /// SelectActivity keeps its SelectedActivity current.
        /// </summary>
        private readonly ImportActivity ActivityImport;
        /// <summary>
        /// Horizontal scroll offset captured on every mouse press and restored on mouse up, so a
        /// click leaves the horizontal scroll where it was.
        /// </summary>
        private double savedHorizontalOffset = 0;
        /// <summary>
        /// While true, TreeGrid_ExpandStateChanged leaves the cursor alone. CustomExpand sets it
        /// for the length of its own run, since it manages the wait cursor itself.
        /// </summary>
        private bool IsFromContextMenu = false;
        /// <summary>
        /// LoadDone is the load worker's handshake: LoadWork clears it before each ReportProgress
        /// and spins until LoadReportProgress sets it on the UI thread. LoadComplete stays false
        /// from SetGantt until the final load step, and SelectedNodesCollectionChanged ignores
        /// selections meanwhile.
        /// </summary>
        private bool LoadDone = false, LoadComplete = false;
        /// <summary>
        /// Number of activities reported so far by the load worker, reset in SetGantt and used for
        /// the progress text. Several methods declare a local cont that hides this field.
        /// </summary>
        private int cont = 0;
        /// <summary>
        /// Receives pn_gantt.LockUpdate at the start of ActivityPropertyChanged. Insert_After
        /// declares a local aux that hides this field.
        /// </summary>
        private bool aux = false;
        /// <summary>
        /// Public flag that DisplayProperties sets to true before raising SelectedActivity and back
        /// to false afterwards.
        /// </summary>
        public bool ComesFromTreeGrid = false;
        /// <summary>
        /// Guards Insert_Level against re-entry. A call made while this is set only plays the
        /// asterisk sound.
        /// </summary>
        bool IsProcessinfEdition = false;
        /// <summary>
        /// Copy of the activities handed to AddDDActivity. It is consumed, and in the REPLACE case
        /// shortened, by AddActivity_SelectedOption.
        /// </summary>
        private List<ActivityNode> DDActivity;
        /// <summary>
        /// Source project when activities come from a merge. When non-null, the import matches
        /// calendars by name, remaps levels, adds IFC models and merges relation lists.
        /// </summary>
        private Proyect ImportedProjectFromMergeProject;
        /// <summary>
        /// Import callback. It is invoked with true when an import or update finishes and with
        /// false when it is cancelled.
        /// </summary>
        System.Action<bool> LoadCompleteActivities;

        /// <summary>
        /// Creates the import dialog and subscribes to its choice. The frozen columns and the Enter
        /// behaviour are applied inside the ModelLoaded handler, so they are set again each time
        /// the grid raises that event.
        /// </summary>
        public ActivityGridV2()
        {
            this.InitializeComponent();
            PCA = new PropertyChangedEventHandler(ActivityPropertyChanged);
            ac_id = 1;
            ActivityImport = new ImportActivity();
            ActivityImport.SelectedOption += AddActivity_SelectedOption;
            treeGrid.ModelLoaded += (s, e) =>
            {
                ((GridModel)treeGrid.Model).FrozenColumns = 3;
                ((GridModel)treeGrid.Model).Options.EnterKeyBehaviour = EnterKeyBehaviour.MoveDown;
            };
            // The comparer decides both the paste order and which nodes count as duplicates in the
            // copy set.
            CopiedActivities = new SortedSet<GridTreeNode>(new TreeGridNodeComparer());
            CopiedRelations = new List<Relation> { };
        }

        /// <summary>
        /// Restores the offset saved in treeGrid_PreviewMouseDown, so the horizontal scroll
        /// position survives the click.
        /// </summary>
        private void treeGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            GetScrollViewer(treeGrid).ScrollToHorizontalOffset(savedHorizontalOffset);
        }

        /// <summary>
        /// Depth-first search of the visual tree in child order, starting with obj itself. It
        /// returns the first ScrollViewer found, or null when the subtree has none.
        /// </summary>
        private ScrollViewer GetScrollViewer(DependencyObject obj)
        {
            if (obj is ScrollViewer)
            {
                return (ScrollViewer)obj;
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(obj);

            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                ScrollViewer result = GetScrollViewer(child);

                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        /// <summary>
        /// Binds a project to the grid. It renumbers the project, rebinds the grid and its items
        /// behaviour, rebuilds the rows, then restores each row's saved Expanded state.
        /// </summary>
        public void SetProyect(Proyect Project)
        {
            // A new project restarts generated ids from "Act - 2".
            ac_id = 1;
            Project.Index();
            // The items behaviour is detached before the DataContext swap and attached again after
            // it, so it is attached to the grid with the new project as context.
            itemsBehavior.Detach();
            treeGrid.DataContext = Project;
            itemsBehavior.Attach(treeGrid);
            // Only the first project reaches this branch, so the selection handler is subscribed
            // exactly once however many projects are loaded later.
            if (proyect == null)
            {
                treeGrid.SelectedNodes.CollectionChanged += SelectedNodesCollectionChanged;
                ((GridModel)treeGrid.Model).Options.EnterKeyBehaviour = EnterKeyBehaviour.MoveDown;
            }

            proyect = Project;
            treeGrid.Populate();
            // Every node is expanded first so that all GridTreeNodes exist. Then the saved
            // Expanded flag of each activity is restored; the lock keeps the expand handler from
            // overwriting those flags first.
            Lock();
            treeGrid.ExpandAllNodes();
            Unlock();
            foreach (GridTreeNode node in treeGrid.InternalGrid.Nodes)
            {
                node.Expanded = ((ActivityNode)node.Item).Expanded;
            }
            // Cycles the first grid node through collapse and expand while keeping its current
            // grid state, which refreshes its rows after the flags were restored above.
            UpdateGridNode(treeGrid.InternalGrid.Nodes[0], false);

            // Makes the import dialog owned by the application's main window.
            ActivityImport.Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// Selects the first root activity in listeners and in the Gantt and returns it. For a
        /// project without activities it raises nothing and returns null.
        /// </summary>
        public ActivityNode SelectMain()
        {
            if (proyect.Activities.First != null)
            {
                SelectedActivity(proyect.Activities.First.Value);
                pn_gantt.Seleccionar_actvidad((Activity)proyect.Activities.First.Value);
                return proyect.Activities.First.Value;
            }

            return null;
        }

        /// <summary>
        /// Runs when the user expands or collapses a row. It stores the new state on the activity,
        /// marks every activity that has a grid node as Visible, renumbers, and refreshes the Gantt
        /// and listeners.
        /// </summary>
        private void TreeGrid_ExpandStateChanged(object sender, GridTreeNodeEventArgs e)
        {
            // Programmatic expansions made under Lock, such as ExpandAllNodes in SetProyect, stop
            // here and leave the saved Expanded flags untouched.
            if (LockUpdate) {return; }
            if (!IsFromContextMenu)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
            ((ActivityNode)e.Node.Item).Expanded = e.Node.Expanded;
            List<GridTreeNode> grid = treeGrid.InternalGrid.Nodes;
            // The Visible changes are made under the lock because "Visible" is one of the names
            // ActivityPropertyChanged reacts to; without the lock each row would raise its own
            // UpdateActivity.
            Lock();
            proyect.InvalidateVisuals();
            for (int i = 0; i < grid.Count; i++)
            {
                ActivityNode child = (ActivityNode)grid[i].Item;
                child.Visible = true;
            }
            Unlock();
            proyect.Index();

            // Before SetGantt has run there is no Gantt, so the handler stops after updating the
            // model.
            if (pn_gantt == null) { return; }
            pn_gantt.Actualizar_panel(false, null);
            UpdateActivity(null, null);
            // After the Gantt refresh, the selection background of the last activity in
            // Variables.ChildSelectedActivities is drawn again.
            if (Variables.ChildSelectedActivities.Count > 0)
            {
                pn_gantt.Show_Selection_Background(Variables.ChildSelectedActivities.Last(), true);
            }
            if (!IsFromContextMenu)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                }), System.Windows.Threading.DispatcherPriority.Render);
            }   
            UpdateActivity(null, null);
        }
        
        /// <summary>
        /// Context-menu command that opens the tree down to the last level of chapters. It walks
        /// all nodes breadth first from the first grid node, all under Lock so the expand handler
        /// stays quiet.
        /// </summary>
        public void CustomExpand(object sender, RoutedEventArgs e)
        {
            Lock();
            IsFromContextMenu = true;

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            }), System.Windows.Threading.DispatcherPriority.Render);

            Queue<GridTreeNode> Nodes = new Queue<GridTreeNode>();
            Nodes.Enqueue(treeGrid.InternalGrid.Nodes[0]);
            while (Nodes.Count > 0)
            {
                GridTreeNode node = Nodes.Dequeue();

                // A node is expanded only if at least one child is not final. Example: Root > [C1
                // > [a, b], C2 > [D > [c]]] leaves Root and C2 expanded and C1 and D collapsed,
                // because their children are all final.
                bool Expanded = false;
                foreach (GridTreeNode child in node.ChildNodes)

                {
                    if (!((Activity)child.Item).IsFinal)
                    {
                        Expanded = true;
                    }
                    Nodes.Enqueue(child);
                }
                // The same value goes to the grid node and to the activity's Expanded and Visible
                // flags, so the state survives the next SetProyect.
                node.Expanded = Expanded;
                ((ActivityNode)node.Item).Expanded = ((ActivityNode)node.Item).Visible = Expanded;
            }
            Unlock();
            // After the lock is released, the first node is refreshed with its current grid state,
            // then the project is renumbered and the Gantt redrawn.
            UpdateGridNode(treeGrid.InternalGrid.Nodes[0], false);
            proyect.Index();
            pn_gantt.Actualizar_panel(false, null);
            UpdateActivity(null, null);

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }), System.Windows.Threading.DispatcherPriority.Render);
            IsFromContextMenu = false;
        }
        
        /// <summary>
        /// Called without Lock, so LockUpdate does not suppress TreeGrid_ExpandStateChanged while
        /// the nodes expand.
        /// </summary>
        public void ExpandAll(object sender, RoutedEventArgs e)
        {
            treeGrid.ExpandAllNodes();
        }
        
        /// <summary>
        /// Connects the Gantt and LOB panels and starts the background load that draws every
        /// activity and relation into them. A progress dialog is shown until the last load step
        /// closes it.
        /// </summary>
        public void SetGantt(Gantt pn_gantt, LOB lob)
        {
            // The Gantt's SelectedActivity event is subscribed only on the first call, while
            // pn_gantt is still null.
            bool dointhepast = (this.pn_gantt == null);
            this.pn_gantt = pn_gantt;
            if (dointhepast)
            {
                pn_gantt.SelectedActivity += SelectActivity;
            }
            this.lob = lob;
            BackgroundWorker worker = new BackgroundWorker();
            cont = 0;
            // The dialog is stored in the field p, which LoadReportProgress writes to and closes
            // in its last step.
            p = new DialogoProgreso(Lanravio.Properties.Resources.Loading_Lanravio_Project_file + " ...", Lanravio.Properties.Resources.Please_wait__this_operation_may_take_several_seconds, false);
            p.Show();
            p.SetOwner();
            worker.WorkerSupportsCancellation = false;
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(LoadWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(LoadReportProgress);
            // Both flags are reset here, before the worker starts, so selection events are ignored
            // for the whole load.
            LoadDone = false;
            LoadComplete = false;
            worker.RunWorkerAsync();
        }
        
        /// <summary>
        /// Runs on the UI thread for each item LoadWork reports. The progress value selects the
        /// step: 1 draws an activity, 2 a relation, 3 refreshes the Gantt and any other value
        /// finishes the load. Each branch ends by setting LoadDone, which releases the waiting
        /// worker.
        /// </summary>
        private void LoadReportProgress(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 1) //Agrego Actividades
            {
                cont++;
                ActivityNode ac = ((ActivityNode)e.UserState);
                // Text is added only on every fifth activity. For example, at cont 10 of 200
                // activities the line reads "10 / 200" followed by 0.05 formatted as a one-decimal
                // percentage.
                if (cont % 5 == 0)
                {
                    string txt = Lanravio.Properties.Resources.Adding_activity + ": " + cont.ToString("N0") + " / " + proyect.AllActivites.Count().ToString("N0");
                    txt = txt + " (" + ((double)cont / (double)proyect.AllActivites.Count()).ToString("P1") + ")";
                    p.agragar_linea(txt);
                }
                // Each activity is drawn in the Gantt and added to the LOB panel in the same order
                // the worker reports it.
                pn_gantt.Dibujar_actividad(ac, false, false);
                lob.AddActivity(ac);
                LoadDone = true;
            }
            else if (e.ProgressPercentage == 2) //Agrego Relaciones
            {
                Relation rel = (Relation)e.UserState;
                p.agragar_linea(Lanravio.Properties.Resources.Adding_relation_From + " " + rel.FromActivity.Id + " " + Lanravio.Properties.Resources.To + " " + rel.ToActivity.Id);
                // The relation is created in the Gantt. The true flag is passed for every relation
                // during the load.
                pn_gantt.Crear_relacion(rel, true);
                LoadDone = true;
            }
            else if (e.ProgressPercentage == 3)
            {
                p.agragar_linea(Lanravio.Properties.Resources.Updating_Gantt_Panel);
                // Step 3 comes after all activities and relations are drawn and refreshes the
                // whole Gantt panel.
                pn_gantt.Actualizar_panel(true, null);
                LoadDone = true;
            }
            else
            {
                // Reached for any value other than 1 to 3; LoadWork sends 4 as its last report.
                p.agragar_linea(Lanravio.Properties.Resources.Updating_Flow_Lines_Panel);
                lob.UpdatePanel(false);
                p.Close();
                LoadDone = true;
                PorjectLoadComplete();
                LoadComplete = true;
                // LoadWork read ProcessRelations at its start; both relation lists are cleared
                // once the load has finished.
                proyect.SubRelations = null;
                proyect.ProcessRelations = null;
            }
        }
        
        /// <summary>
        /// Runs on the worker thread and visits activities breadth first from the roots. For each
        /// activity it attaches PCA, hands it to the UI thread and waits, while collecting
        /// relations to send afterwards in the same one-at-a-time way.
        /// </summary>
        public void LoadWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            Queue<ActivityNode> ToIterate = new Queue<ActivityNode>();
            List<Relation> AllRelations = new List<Relation>();
            ActivityNode node;
            // Root activities seed the queue, and their successors are collected here as well as
            // when each root is dequeued below.
            foreach (ActivityNode r1 in proyect.Activities)
            {
                ToIterate.Enqueue(r1);
                AllRelations.AddRange(r1.Successors);
            }
            //Cargo Las Relaciones en procesos que provienen
            if (proyect.ProcessRelations != null)
            {
                AllRelations.AddRange(proyect.ProcessRelations);
            }
            ActivityNode FinalActivity = null;
            while (ToIterate.Count > 0)
            {
                // PCA is attached on the worker thread, before the activity is drawn.
                node = ToIterate.Dequeue();
                node.PropertyChanged += PCA;
                LoadDone = false;
                worker.ReportProgress(1, node);//Agrego Actividades
                // Spin until LoadReportProgress has handled this item on the UI thread. The 15 ms
                // sleep bounds how often the flag is polled.
                while (!LoadDone)
                {
                    Thread.Sleep(15);
                }
                AllRelations.AddRange(node.Successors);
                foreach (ActivityNode ch in node.Childrens)
                {
                    ToIterate.Enqueue(ch);
                }
                // For a process, only successors of its sub-activities that point outside the
                // process are collected. Relations between two sub-activities are left out.
                if (node.IsProcess)
                {
                    foreach (Activity child in node.SubActivities)
                    {
                        for (int i = 0; i < child.Successors.Count; i++)
                        {
                            if (!child.Successors[i].ToActivity.IsSubActivity)
                            {
                                AllRelations.Add(child.Successors[i]);
                            }
                        }
                    }
                }
                // Records the first final activity met in breadth-first order. It is sent with the
                // last report.
                if (node.IsFinal && FinalActivity == null)
                {
                    FinalActivity = node;
                }
            }
            for (int i = 0; i < AllRelations.Count; i++)
            {
                LoadDone = false;
                worker.ReportProgress(2, AllRelations[i]);
                while (!LoadDone)
                {
                    Thread.Sleep(15);
                }
            }
            // The topological sort is computed here on the worker thread, after every relation has
            // been created in the Gantt.
            proyect.SortedActivites = pn_gantt.TopologicalSort();

            if (proyect.Activities.Count > 0)
            {
                // The project takes the Id of its first root activity as its name.
                proyect.Name = proyect.Activities.First.Value.Id;
            }
            // The last two reports use the same handshake, so the Gantt refresh completes before
            // the final step runs.
            LoadDone = false;
            worker.ReportProgress(3, null);
            while (!LoadDone)
            {
                Thread.Sleep(15);
            }
            LoadDone = false;
            worker.ReportProgress(4, FinalActivity);
            while (!LoadDone)
            {
                Thread.Sleep(15);
            }
            // After loading, every activity's wpfmesh reference is cleared.
            foreach (Activity act in proyect.AllActivites)
            {
                act.wpfmesh = null;
            }
        }


        /// <summary>
        /// Asks for confirmation, naming the last selected activity, then inserts a new level after
        /// the grid's SelectedNode.
        /// </summary>
        public void MenuItem_Insert_Level_Click(object sender, RoutedEventArgs e)
        {
            GridTreeNode tn_selected = (GridTreeNode)treeGrid.SelectedNode;
            string caption = Lanravio.Properties.Resources.Dialog_Add_New_Level_Text_1;
            caption = caption + "\n" + Lanravio.Properties.Resources.Dialog_Add_New_Level_Text_2;
            caption = caption + ": [" + GetSelectedActivities().Last().Id + "] ?";
            if (MessageBox.Show(caption, Lanravio.Properties.Resources.Dialog_Add_New_Level_Cap, MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }
            Insert_Level(tn_selected);
        }

        /// <summary>
        /// Add does not refresh the whole Gantt itself in every case, so this menu path follows it
        /// with a full panel refresh.
        /// </summary>
        public void MenuItem_Add_Click(object sender, RoutedEventArgs e)
        {
            GridTreeNode tn_selected = (GridTreeNode)treeGrid.SelectedNode;
            Add(tn_selected);
            pn_gantt.Actualizar_panel(true, null);
        }

        /// <summary>
        /// Inserts a new activity relative to the grid's SelectedNode; Insert_After decides whether
        /// it becomes a sibling or a first child.
        /// </summary>
        public void MenuItem_Insert_After_Click(object sender, RoutedEventArgs e)
        {
            GridTreeNode tn_selected = (GridTreeNode)treeGrid.SelectedNode;
            Insert_After(tn_selected);
        }

        /// <summary>
        /// Deletes every selected row with all its descendants after two confirmations: one lists
        /// what will be removed, and one names chapters that would be left without children. Root
        /// rows cannot be deleted.
        /// </summary>
        private void MenuItem_Remove_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            }), System.Windows.Threading.DispatcherPriority.Render);
            List<GridTreeNode> selectedNodes = new List<GridTreeNode>();
            selectedNodes.AddRange(treeGrid.SelectedNodes);
            // A selected row whose activity has no parent is a root, and the whole command is
            // refused.
            if (selectedNodes.Any(x => ((ActivityNode)x.Item).Parent == null))
            {
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Root_node_cannot_be_deleted, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Selected nodes are processed from the highest Index down, which is also the order
            // their subtrees enter ToRemove.
            selectedNodes = selectedNodes.OrderByDescending(o => ((Activity)o.Item).Index).ToList();
            //se extraen todas as actividades y suchijos de actividades
            List<Activity> ToRemove = new List<Activity>();
            // Post-order walk: every descendant is listed before its node, and Contains skips
            // activities already listed by an overlapping selection. Example: selecting C with
            // finals a and b yields [a, b, C].
            void Computechildrens(GridTreeNode node)
            {
                foreach (GridTreeNode ch in node.ChildNodes)
                {
                    Computechildrens(ch);
                }
                if (!ToRemove.Contains((Activity)node.Item))
                {
                    ToRemove.Add((Activity)node.Item);
                }
            }
            foreach (GridTreeNode dg in selectedNodes)
            {
                Computechildrens(dg);
            }
            Lock();
            // Expand states are saved before anything is removed, so UpdateExpandStatus can
            // restore them for the rows that remain.
            GetExpandStatus();

            // This local cont hides the field. It is not reset between the two listings, so the
            // chapter list shares the count: with 3 removed items, chapter lines are printed while
            // cont stays below 15, which allows 11 lines.
            int cont = 0; string txt = "";
            List<ActivityNode> EmptyChaptersAfterRemove = new List<ActivityNode>();
            // A non-final activity that is kept but whose children are all being removed becomes
            // an empty chapter. A non-final activity that already has no children also matches,
            // since 0 equals 0.
            foreach (Activity p in proyect.AllActivites.Where(x => !x.IsFinal))
            {
                if (!ToRemove.Contains(p))
                {
                    int number_to_be_removed = ((ActivityNode)p).Childrens.ToList().Intersect(ToRemove).ToList().Count();
                    if (((ActivityNode)p).Childrens.Count() == number_to_be_removed)
                    {
                        EmptyChaptersAfterRemove.Add((ActivityNode)p);
                    }
                }
            }

            txt = "";
            // The list is read backwards, so parents print before their children. Each line is
            // indented 4 spaces per ancestor by ComputeNodeLevel and marked "·" for a final
            // activity or "•" otherwise. Only the first 34 lines are shown before the "and others"
            // line.
            for (int i = ToRemove.Count - 1; i >= 0; i--)
            {
                cont++;
                if (cont < 35)
                {
                    txt = txt + ComputeNodeLevel((ActivityNode)ToRemove[i]);
                    txt = txt + (ToRemove[i].IsFinal ? "· " : "• ") + ToRemove[i].Id + "\n";
                }
                else
                {
                    txt = txt + Lanravio.Properties.Resources.Dialog_And_Others + "\n";
                    break;
                }
            }
            // The first confirmation shows the total count of activities to remove and the list
            // built above. No means nothing is changed.
            MessageBoxResult result = MessageBox.Show(
                Lanravio.Properties.Resources.Dialog_Delete_Activities_Text_1 + " (" + ToRemove.Count().ToString() + " items).\n" +
                txt + "\n" +
                Lanravio.Properties.Resources.Dialog_Do_you_Want_to_continue, Lanravio.Properties.Resources.Dialog_Delete_Activities_Cap, MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (result == MessageBoxResult.No)
            {
                Unlock();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                return;
            }
            // A root chapter cannot be left empty, so that case is refused outright. Otherwise the
            // user confirms that the listed chapters are turned into activities.
            if (EmptyChaptersAfterRemove.Count > 0)
            {
                if (EmptyChaptersAfterRemove.Any(x => x.Parent == null))
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Dialog_Delete_Activities_Text_2, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    Unlock();
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    return;
                }
                txt = "";
                for (int i = EmptyChaptersAfterRemove.Count - 1; i >= 0; i--)
                {
                    cont++;
                    if (cont < 15)
                    {
                        txt = txt + "\t• " + EmptyChaptersAfterRemove[i].Id + "\n";
                    }
                    else
                    {
                        txt = txt + Lanravio.Properties.Resources.Dialog_And_Others;
                        break;
                    }
                }
                result = MessageBox.Show(Lanravio.Properties.Resources.Dialog_Chapters_into_Activities_Text_1 + "\n" + txt + "\n" + Lanravio.Properties.Resources.Dialog_Do_you_Want_to_continue,
                    Lanravio.Properties.Resources.Dialog_Chapters_into_Activities_Cap, MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.No)
                {
                    Unlock();
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    return;
                }
            }

            // Each Remove call runs its own Lock and Unlock, and Unlock always clears LockUpdate,
            // so the lock taken above is already released after the first removal.
            for (int i = 0; i < selectedNodes.Count; i++)
            {
                if (ToRemove.Contains((Activity)selectedNodes[i].Item))
                {
                    // An exception from one Remove is swallowed and the loop goes on with the
                    // remaining nodes.
                    try
                    {
                        Remove(selectedNodes[i]);
                    }
                    catch
                    { }
                }
            }
            // One general RemoveActivity notification is raised after the whole batch.
            RemoveActivity(null, true);
            // Chapters emptied by the removal are given the application's "br_verde" brush.
            foreach (ActivityNode ein in EmptyChaptersAfterRemove)
            {
                ein.Brush = Application.Current.Resources["br_verde"] as System.Windows.Media.SolidColorBrush;
            }
            UpdateExpandStatus();

            var vv = ((ScrollControl)treeGrid.InternalGrid).VScrollBar.Value;
            ((ScrollControl)treeGrid.InternalGrid).VScrollBar.Value = vv;
            // Baselines and controls of the removed activities are dropped asynchronously, and
            // UpdateEventHandler raises RemoveActivityGroup when that finishes.
            proyect.RemoveBaseLineAndControlAsync(ToRemove, UpdateEventHandler);
            Unlock();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Returns four spaces per ancestor, for indenting the delete list. Example: a root gives
        /// "", its child 4 spaces and a grandchild 8. A null node also gives "".
        /// </summary>
        public static string ComputeNodeLevel(ActivityNode an)
        {
            string texto = "";
            if (an == null) { return texto; }
            if (an.Parent != null)
            {
                texto = ComputeNodeLevel(an.Parent) + "    ";
            }
            return texto;
        }

        /// <summary>
        /// Removes the given activities without confirmation. Activities with no grid node are
        /// skipped, and each remaining one is detached from its parent, or from the project when it
        /// is a root, and from the Gantt. An empty list returns before the cursor changes.
        /// </summary>
        public void RemoveActivityList(List<ActivityNode> toDelete)
        {
            if (toDelete.Count == 0) { return; }
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            }), System.Windows.Threading.DispatcherPriority.Render);

            List<GridTreeNode> treenodes = new List<GridTreeNode>();
            GridTreeNode gtn;
            for (int i = 0; i < toDelete.Count; i++)
            {
                gtn = FindNode(toDelete[i]);
                if (gtn != null)
                {
                    treenodes.Add(gtn);
                }
            }
            // Rows are removed from the highest Index down.
            treenodes = treenodes.OrderByDescending(o => ((Activity)o.Item).Index).ToList();
            GetExpandStatus();
            Lock();
            for (int i = 0; i < treenodes.Count; i++)
            {
                GridTreeNode gt = treenodes[i];
                // Unlock is called just before the last item, so property changes raised by the
                // final removal are not suppressed by LockUpdate.
                if (i == treenodes.Count - 1)
                {
                    Unlock();
                }
                ActivityNode item = (ActivityNode)gt.Item;
                ActivityNode parent = item.Parent;
                // Only child rows are removed from their grid parent here. Root activities are
                // removed from the project alone, and their rows are dealt with by the
                // ExpandAllNodes and UpdateExpandStatus calls below.
                if (parent != null)
                {
                    parent.RemoveChildren(item);
                    gt.ParentNode.ChildNodes.Remove(gt);
                }
                else
                {
                    proyect.RemoveChildren(item);
                }
                pn_gantt.Remover_actividad(item, false);
            }
            proyect.Index();
            // After renumbering, the Gantt's topological order is rebuilt, since removed
            // activities may have carried relations.
            proyect.SortedActivites = pn_gantt.TopologicalSort();
            RemoveActivity(null, true);
            double vv = ((ScrollControl)treeGrid.InternalGrid).VScrollBar.Value;
            ((ScrollControl)treeGrid.InternalGrid).VScrollBar.Value = vv;
            // All nodes are expanded first, then the states saved by GetExpandStatus are written
            // back over them.
            treeGrid.ExpandAllNodes();
            UpdateExpandStatus();
            pn_gantt.LockUpdate = false;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Records the grid Expanded state of each activity that currently has a node in
        /// InternalGrid.Nodes; activities without a node are left out. Each lookup is a linear
        /// Find, so the cost grows with the square of the activity count.
        /// </summary>
        private void GetExpandStatus()
        {
            ExpandedState.Clear();
            foreach (Activity act in proyect.AllActivites)
            {
                GridTreeNode gt = treeGrid.InternalGrid.Nodes.Find(x => x.Item == act);
                if (gt != null)
                {
                    ExpandedState.Add(act, gt.Expanded);
                }
            }
        }

        /// <summary>
        /// Writes saved states back only for activities that have both a grid node and a saved
        /// entry, so nodes created since the snapshot keep their current state. It then relays out
        /// the grid and refreshes the whole Gantt.
        /// </summary>
        private void UpdateExpandStatus()
        {
            foreach (Activity act in proyect.AllActivites)
            {
                GridTreeNode gt = treeGrid.InternalGrid.Nodes.Find(x => x.Item == act);
                if (gt != null && ExpandedState.ContainsKey(act))
                {
                    gt.Expanded = ExpandedState[act];
                }
            }
            treeGrid.UpdateLayout();
            pn_gantt.Actualizar_panel(true, null);
        }

        /// <summary>
        /// Callback for proyect.RemoveBaseLineAndControlAsync. It passes the processed activities
        /// on as RemoveActivityGroup.
        /// </summary>
        public void UpdateEventHandler(List<Activity> activities)
        {
            RemoveActivityGroup(activities);
        }

        /// <summary>
        /// Acts only on treeGrid.SelectedNode, not on a multi-selection. The Level_Down, Up and
        /// Down handlers below follow the same pattern around their own command.
        /// </summary>
        private void MenuItem_Level_Up_Click(object sender, RoutedEventArgs e)
        {
            //Extarigo los ítems de la activiadde selecconada
            GridTreeNode tn_selected = (GridTreeNode)treeGrid.SelectedNode; 
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            Level_Up(tn_selected);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void MenuItem_Level_Down_Click(object sender, RoutedEventArgs e)
        {
            GridTreeNode tn_selected = (GridTreeNode)treeGrid.SelectedNode; 
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            Level_Down(tn_selected);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void MenuItem_Up_Click(object sender, RoutedEventArgs e)
        {
            GridTreeNode tn_selected = (GridTreeNode)treeGrid.SelectedNode; 
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            Up(tn_selected);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void MenuItem_Down_Click(object sender, RoutedEventArgs e)
        {
            GridTreeNode tn_selected = (GridTreeNode)treeGrid.SelectedNode; 
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            Down(tn_selected);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// After a successful MoveToNewLevel, the moved activity's Parent is the newly created
        /// level, so the new level is what gets selected and announced.
        /// </summary>
        private void MenuItem_Click_Move_To_New_Level(object sender, RoutedEventArgs e)
        {
            GridTreeNode tn_selected = (GridTreeNode)treeGrid.SelectedNode; 
            MoveToNewLevel(tn_selected);
            NewActivity((ActivityNode)tn_selected.Item, true, true);
            SelectActivity((Activity)((ActivityNode)tn_selected.Item).Parent);
            UpdateActivity(null, null);
        }

        /// <summary>
        /// Only a final activity can become a level; for any other activity an information message
        /// is shown and nothing changes.
        /// </summary>
        private void MenuItem_Click_Transform_Into_Level(object sender, RoutedEventArgs e)
        {
            GridTreeNode tn_selected = (GridTreeNode)treeGrid.SelectedNode;
            if (!((Activity)tn_selected.Item).IsFinal)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Transform_into_Chapter_Error_Text_1, Lanravio.Properties.Resources.Dialog_Transform_into_Chapter_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            TransformIntoLevel(tn_selected);
        }

        /// <summary>
        /// Ignores empty selections and anything before the load is complete. Only the first
        /// selected node drives the property display and the Gantt's CurrentActivity.
        /// </summary>
        private void SelectedNodesCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (treeGrid.SelectedNodes.Count == 0 || !LoadComplete) { return; }
            ActivityNode node = (ActivityNode)treeGrid.SelectedNodes[0].Item;
            DisplayProperties(node);
            pn_gantt.CurrentActivity = (Activity)node;
        }

        /// <summary>
        /// Adds an activity as a new root. The grid is rebuilt with Populate and expanded under the
        /// lock so the expand handler does not rewrite saved flags, then the project is renumbered
        /// and the activity drawn.
        /// </summary>
        public void AddRoot(ActivityNode an)
        {
            an.PropertyChanged += PCA;
            proyect.AddRootChildren(an);
            treeGrid.Populate();
            Lock();
            treeGrid.ExpandAllNodes();
            Unlock();
            // With a null node RefreshGrid only attempts a selection, which ignores null.
            RefreshGrid(null);
            proyect.Index();
            pn_gantt.Dibujar_actividad(an, true, true);
        }

        /// <summary>
        /// Builds a new activity with the given Id, the name "No Name" and the project's default
        /// calendar, already subscribed to PCA.
        /// </summary>
        private ActivityNode NewActivityNode(string Id)
        {
            ActivityNode an = new ActivityNode();
            an.Id = Id;
            an.Name = "No Name";
            an.Calendar = proyect.DefaultCalendar;
            an.PropertyChanged += PCA;

            return an;
        }

        /// <summary>
        /// Subscribes an existing activity, such as an imported or pasted one, to PCA before it is
        /// placed in the tree.
        /// </summary>
        private ActivityNode AttachActivityNode(ActivityNode ActivityNode)
        {
            ActivityNode.PropertyChanged += PCA;

            return ActivityNode;
        }

        /// <summary>
        /// Reacts to an activity's property changes by redrawing the Gantt and notifying listeners.
        /// Changes made under LockUpdate or while Variables.IsComputeTimesLocked is set are
        /// ignored.
        /// </summary>
        private void ActivityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (LockUpdate || Variables.IsComputeTimesLocked) { return; }
            // lock(this) makes calls from different threads run one at a time.
            lock (this)
            {
                // The lock makes any property changes raised by the redraw calls below return at
                // the first check instead of re-entering this handler.
                Lock();
                ActivityNode act = (ActivityNode)sender;
                // While the Gantt has its own LockUpdate set, none of the branches of this
                // if-chain run. The name lists further down still raise UpdateActivity, so
                // "Budget", for example, is reported even when the Gantt is locked.
                aux = pn_gantt.LockUpdate;
                if (aux)
                {
                    aux = false;
                }
                else if (e.PropertyName == "CompleteBudget")
                {
                    UpdateActivity(act, e.PropertyName);
                }
                else if (e.PropertyName == "Fromlevel")
                {
                    UpdateActivity(act, e.PropertyName);
                }
                else if (e.PropertyName == "FinishDate")
                {
                    // A new finish date redraws the activity, runs Acomadar_actvidades_atras and
                    // UpdateFinishDate, then refreshes the panel before listeners are told.
                    pn_gantt.Dibujar_actividad(act, false, true);
                    pn_gantt.Acomadar_actvidades_atras(act);
                    act.UpdateFinishDate();
                    pn_gantt.Actualizar_panel(false, null);
                    UpdateActivity(act, e.PropertyName);
                }
                else if (e.PropertyName == "Repeats")
                {
                    // A change in repeats rebuilds the process in the Gantt through
                    // Actualizar_proceso_v2, then follows the same rescheduling steps as a finish
                    // date change.
                    aux = true;
                    pn_gantt.Actualizar_proceso_v2(act, true, false);
                    pn_gantt.Acomadar_actvidades_atras(act);
                    act.UpdateFinishDate();
                    pn_gantt.Actualizar_panel(false, null);
                    UpdateActivity(act, e.PropertyName);
                }
                else if (e.PropertyName == "ActivityOrder")
                {
                    // A change in activity order renumbers the process through
                    // Actualizar_indices_proceso before the same rescheduling steps.
                    aux = true;
                    pn_gantt.Actualizar_indices_proceso(act, true, true);
                    pn_gantt.Acomadar_actvidades_atras(act);
                    act.UpdateFinishDate();
                    pn_gantt.Actualizar_panel(false, null);
                    UpdateActivity(act, e.PropertyName);
                }
                else if (e.PropertyName == "Name")
                {
                    UpdateActivity(act, e.PropertyName);
                }
                else if (e.PropertyName == "TextosUnitCost")
                {
                    UpdateActivity(act, e.PropertyName);
                }

                // These property names need only a listener notification. They are checked whether
                // or not the Gantt was locked.
                if (
                    e.PropertyName == "LevelIncreaseType" || e.PropertyName == "Visible" || e.PropertyName == "identificador" ||
                    e.PropertyName == "Relation" || e.PropertyName == "UnitCost" || e.PropertyName == "Quantity" ||
                    e.PropertyName == "ProposedDuration" || e.PropertyName == "Calendar" || e.PropertyName == "Bim" ||
                    e.PropertyName == "Color" || e.PropertyName == "ALL" ||
                    e.PropertyName == "Budget")
                {
                    UpdateActivity(act, e.PropertyName);
                }
                if (e.PropertyName == "Tpcexecuted")
                {
                    UpdateActivity(act, e.PropertyName);
                }

                // The handler returns at the top whenever LockUpdate is already set, so it was
                // false on entry and Unlock's reset to false matches that.
                Unlock();
            }
        }
        /// <summary>
        /// Raises SelectedActivity for a non-null activity unless updates are locked.
        /// </summary>
        public void DisplayProperties(ActivityNode ac = null)
        {
            ComesFromTreeGrid = true;
            if (ac == null) { return; }
            if (!LockUpdate)
            {
                SelectedActivity(ac);
            }
            ComesFromTreeGrid = false;
        }

        /// <summary>
        /// Expands tn and each of its ancestors up to the root, setting the Expanded flag on each
        /// activity it opens. A null node does nothing.
        /// </summary>
        public void ExpandParent(GridTreeNode tn)
        {
            if (tn == null) { return; }
            if (!tn.Expanded)
            {
                treeGrid.ExpandNode(tn);
                ((ActivityNode)tn.Item).Expanded = true;
            }
            if (tn.ParentNode != null)
            {
                ExpandParent(tn.ParentNode);
            }
        }
        
        /// <summary>
        /// Makes the row of an activity visible by expanding every ancestor from the top down, then
        /// the row itself. Rows are matched by Id, not by reference.
        /// </summary>
        public void ExpandItem(Activity act)
        {
            GridTreeNode ToExpand = null;
            // Only nodes below the first grid node are compared; that node itself never matches.
            // The check at the top stops further descent once a match has been recorded.
            void FindNodeToExpand(GridTreeNode parent)
            {
                if (ToExpand != null) { return; }
                foreach (GridTreeNode node in parent.ChildNodes)
                {
                    if ( ((Activity)node.Item).Id == act.Id )
                    {
                        ToExpand = node;
                    }else
                    {
                        foreach(GridTreeNode ch in parent.ChildNodes)
                        {
                            FindNodeToExpand(ch);
                        }
                    }
                }
            }
            FindNodeToExpand(treeGrid.InternalGrid.Nodes[0]);
            if (ToExpand == null) { return; }
            // Collects the found node and each ancestor up to the root.
            List<GridTreeNode> ToExpandInstances = new List<GridTreeNode>();
            GridTreeNode stem = ToExpand;
            do
            {
                ToExpandInstances.Add(stem);
                stem = stem.ParentNode;
            } while (stem != null);
            // The list runs from the node up to the root, so reading it backwards expands parents
            // before children.
            for (int i = ToExpandInstances.Count-1;i>=0; i--)
            {
                treeGrid.ExpandNode(ToExpandInstances[i]);
            }
            treeGrid.ExpandNode(ToExpand);
        }

        /// <summary>
        /// Creates a "New Level" activity right after the selected one under the same parent, with
        /// one new child activity "Act - n". The model and the grid nodes are changed in the same
        /// way. With TransfornIntoLevel the new level takes over the selected activity's Id, name,
        /// description and colour.
        /// </summary>
        public void Insert_Level(GridTreeNode tn_selected, bool TransfornIntoLevel = false)
        {
            // A second call while one is in progress only plays the asterisk sound.
            if (IsProcessinfEdition)
            {
                SystemSounds.Asterisk.Play();
                return;
            }
            bool Istono = false;
            // For a root row the node at position 1 of InternalGrid.Nodes is used instead. The new
            // level is then selected and moved up once with MenuItem_Up_Click.
            if (tn_selected.ParentNode == null)
            {
                Istono = true; tn_selected= treeGrid.InternalGrid.Nodes[1];
            }
            IsProcessinfEdition = true;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            ActivityNode an_selected = tn_selected == null ? null : (ActivityNode)tn_selected.Item;
            ActivityNode Patern = tn_selected == null ? null : an_selected.Parent;
            ActivityNode newparent = NewActivityNode("New Level");
            //Agrego el nuevo nivel como parent
            ExpandParent(tn_selected);
            Patern.AddChildrenAfter(an_selected, newparent);
            // The new level starts with a single generated child, so it has at least one activity
            // beneath it.
            newparent.AddChildren(NewActivityNode("Act - " + (++ac_id).ToString()));
            //Saco el indice donde debo insertar el nodo hijo
            int ind = tn_selected.ParentNode.ChildNodes.IndexOf(tn_selected);
            //Creo el GridTreeNode del parent
            GridTreeNode parent = new GridTreeNode(tn_selected == null ? 0 : tn_selected.Level, newparent, true, tn_selected.ParentNode);
            // The level row goes right after the selected row, at the selected node's Level, and
            // its child row goes one Level deeper.
            tn_selected.ParentNode.ChildNodes.Insert(ind + 1, parent);
            //Inserto el GridTreeNode del nodo hijo
            parent.ChildNodes.Insert(
                0, new GridTreeNode(
                    tn_selected == null ? 0 : tn_selected.Level + 1,
                    (ActivityNode)newparent.Childrens.First.Value, true, parent));
            // Both new activities are announced without refresh; the grid is refreshed once below.
            NewActivity(newparent, true, false);
            NewActivity((ActivityNode)newparent.Childrens.First.Value, true, false);
            // The selected activity's Id is removed from Variables.ActivityIndex before the new
            // level takes it, so that Id belongs to the new level from now on.
            if (TransfornIntoLevel)
            {
                Variables.ActivityIndex.Remove(an_selected.Id);
                newparent.Id = an_selected.Id;
                newparent.Name = an_selected.Name;
                newparent.Description = an_selected.Description;
                newparent.Color = an_selected.Color;
            }
            proyect.Index();
            pn_gantt.Dibujar_actividad(newparent, true, true);
            // Refreshes the selected row and its parent and selects the generated child.
            RefreshGrid(tn_selected, FindNode((ActivityNode)newparent.Childrens.First.Value));
            IsProcessinfEdition = false;
            // For a root row the new level was placed after the node at position 1, and the Up
            // command moves it one place earlier.
            if (Istono)
            {
                SelectActivity((Activity)newparent);
                MenuItem_Up_Click(null, null);
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Appends an activity at the end of a level and returns its new grid node, so paste and
        /// import can nest later items under it. A final selection gets a new sibling appended
        /// after its last sibling. A non-final selection gets a new last child. A null selection
        /// adds a root.
        /// </summary>
        public GridTreeNode Add(GridTreeNode tn, ActivityNode ActivityNode = null, bool IsMOdel = true, bool refresh = true)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            ActivityNode an_selected = null;
            ActivityNode Patern = null;
            // Example: with C > [A, B], selecting A appends after B under C, and selecting C also
            // appends after B, as C's last child.
            if (tn != null)
            {
                an_selected = (ActivityNode)tn.Item;
                Patern = an_selected.IsFinal ? an_selected.Parent : an_selected;
            }
            // A given activity, from an import or a paste, is subscribed and used as is. Otherwise
            // a new one with a generated id is made.
            ActivityNode child = ActivityNode != null ? AttachActivityNode(ActivityNode) : NewActivityNode("Act - " + (++ac_id).ToString());
            GridTreeNode GTA;
            ExpandParent(tn);
            // A root addition rebuilds the grid with Populate and returns the last root node.
            if (Patern == null)
            {
                proyect.AddRootChildren(child);
                treeGrid.Populate();
                Lock();
                treeGrid.ExpandAllNodes();
                Unlock();
                GTA = treeGrid.InternalGrid.RootNodes[treeGrid.InternalGrid.RootNodes.Count - 1];
            }
            else if (an_selected == Patern)
            {
                // The child is appended both to the model and, at the same position, to the grid
                // node's ChildNodes.
                Lock();
                Patern.AddChildrenLast(child);
                int ind = tn.ChildNodes.Count;
                tn.ChildNodes.Insert(
                    ind, new GridTreeNode(
                        tn == null ? 0 : tn.Level + 1,
                        child, true, tn));
                GTA = tn.ChildNodes[ind];
                Unlock();
            }
            else
            {
                // When the selection is final, the new row is appended to the selected row's
                // parent, at the selected row's Level.
                Lock();
                ((ActivityNode)Patern).AddChildrenLast(child);
                int ind = tn.ParentNode.ChildNodes.Count;
                tn.ParentNode.ChildNodes.Insert(
                    ind, new GridTreeNode(
                        tn == null ? 0 : tn.Level,
                        child, true, tn.ParentNode));
                GTA = tn.ParentNode.ChildNodes[ind];
                Unlock();
            }

            // Renumbering must come before drawing and before the refresh below, which scrolls to
            // the child's Index.
            proyect.Index();
            Lock();
            pn_gantt.Dibujar_actividad(child, !LockUpdate, true);
            child.UpdateFinishDate();
            Unlock();
            // The refresh flag goes unchanged to listeners. Import passes false to avoid one full
            // refresh per item.
            NewActivity(child, true, refresh);
            if (refresh)
            {
                RefreshGrid(tn, FindNode(child));
                // Scrolls to the smaller of the new row's Index and the current row. For example,
                // with the child at row 120 and the cursor on row 15, row 15 stays in view.
                treeGrid.InternalGrid.ScrollInView(new RowColumnIndex(Math.Min(child.Index, Math.Max(treeGrid.InternalGrid.CurrentCell.RowIndex, 0)), 1));
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            return GTA;
        }

        /// <summary>
        /// Inserts an activity right after the selected one. When the selection is a level, the new
        /// activity becomes that level's first child instead. It returns the new grid node, or null
        /// for a root insertion or when the parent refuses the insertion.
        /// </summary>
        public GridTreeNode Insert_After(GridTreeNode tn, ActivityNode ActivityNode = null)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            GridTreeNode GTA = null;
            ActivityNode an_selected = null;
            ActivityNode Patern = null;
            ActivityNode child;
            if (tn != null)
            {
                an_selected = (ActivityNode)tn.Item;
                Patern = an_selected.IsFinal ? an_selected.Parent : an_selected;
            }
            child = ActivityNode != null ? AttachActivityNode(ActivityNode) : NewActivityNode("Act - " + (++ac_id).ToString());
            ExpandParent(tn);
            // At root level the grid is rebuilt with Populate, so no single new node is returned.
            if (Patern == null)
            {
                if (an_selected != null)
                {
                    proyect.AddChildrenAfter(an_selected, child);

                }
                else
                {
                    proyect.AddRootChildren(child);
                }
                treeGrid.Populate();
                Lock();
                treeGrid.ExpandAllNodes();
                Unlock();
            }
            else if (an_selected == Patern)
            {
                // Selecting a non-final activity puts the new one at the top of its children, at
                // position 0 in both the model and the grid.
                Patern.AddChildren(child);
                int ind = 0;
                tn.ChildNodes.Insert(
                    ind, new GridTreeNode(
                        tn == null ? 0 : tn.Level + 1,
                        child, true, tn));
                GTA = tn.ChildNodes[ind];
            }
            else
            {
                // AddChildrenAfter reports whether it inserted the child. When it did not, the
                // method returns null with the grid untouched.
                if (((ActivityNode)Patern).AddChildrenAfter(an_selected, child))
                {
                    int ind = tn.ParentNode.ChildNodes.IndexOf(tn);
                    tn.ParentNode.ChildNodes.Insert(
                        ind + 1, new GridTreeNode(
                            tn == null ? 0 : tn.Level,
                            child, true, tn.ParentNode));
                    GTA = tn.ParentNode.ChildNodes[ind + 1];
                }
                else
                {
                    return null;
                }
            }

            proyect.Index();
            // This local aux, which hides the field, keeps LockUpdate as it was before Lock, and
            // that value decides the second argument to Dibujar_actividad.
            bool aux = LockUpdate;
            Lock();
            pn_gantt.Dibujar_actividad(child, !aux, true);
            child.UpdateFinishDate();
            Unlock();
            // Listeners are told without refresh, then only the selected row and its parent are
            // refreshed, with the new row selected.
            NewActivity(child, true, false);
            RefreshGrid(tn, FindNode(child));
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            return GTA;
        }

        /// <summary>
        /// Deletes one row and its whole subtree. It removes the row from the model and the grid,
        /// then walks the subtree breadth first to erase each activity from the Gantt and from
        /// chapter resources, with a progress dialog. Afterwards it renumbers, re-sorts and selects
        /// the row just above.
        /// </summary>
        public void Remove(GridTreeNode tn)
        {
            if (tn == null) { return; }

            ActivityNode an_selected = (ActivityNode)tn.Item;
            ActivityNode Patern = an_selected.Parent;
            // An activity with Index 1 is refused as the root row.
            if (an_selected.Index == 1)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Root_node_cannot_be_deleted, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            // The Gantt's own lock stays set for the whole removal and is cleared after the final
            // refresh.
            pn_gantt.LockUpdate = true;
            Lock();
            // The row above is found before renumbering changes the indexes, so it can be selected
            // afterwards.
            GridTreeNode Previous = FindPrevious(an_selected);
            // A root is removed from the project and the grid rebuilt; any other row is removed
            // from its parent's children and its parent's grid list.
            if (Patern == null)
            {
                proyect.RemoveChildren(an_selected);
                treeGrid.Populate();
                treeGrid.ExpandAllNodes();
            }
            else
            {
                Patern.RemoveChildren(an_selected);
                tn.ParentNode.ChildNodes.Remove(tn);
            }

            DialogoProgreso dp = new DialogoProgreso("Remove items Project.", "Deleting items.", false);
            dp.Show();
            // Breadth-first queue over the removed subtree, starting with the node itself.
            Queue<ActivityNode> ToRemove = new Queue<ActivityNode>();
            ToRemove.Enqueue(an_selected);
            // The total includes the node itself while the count covers descendants only. Example:
            // a chapter with 3 finals gives total 4, and the last progress line reads "3 / 4".
            int total = CountNodeAndChildren(an_selected), cont = 0;
            ActivityNode FirstNode = an_selected;
            while (ToRemove.Count > 0)
            {
                Variables.Processing = true;
                an_selected = ToRemove.Dequeue();
                pn_gantt.Remover_actividad(an_selected, true);
                // Descendants are announced one by one as they are processed. The starting node is
                // announced once, after the walk.
                if (an_selected != FirstNode)
                {
                    RemoveActivity(an_selected, false);
                    cont++;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        dp.agragar_linea("Deleting item: " + cont.ToString("N0") + " / " + total.ToString("N0") + "\t" + an_selected.Id);
                    }), System.Windows.Threading.DispatcherPriority.Render);
                }
                foreach (ActivityNode node in an_selected.Childrens)
                {
                    ToRemove.Enqueue(node);
                }
                //Remuevo del chapter
                if (an_selected.IsFinal)
                {
                    // A final activity is detached from every resource, in every chapter, that
                    // lists it.
                    foreach (Chapter ch in proyect.Chapters)
                    {
                        foreach (Resource rs in ch.Resources.Where(x => x.Activities.Contains((Activity)an_selected)))
                        {
                            rs.Activities.Remove((Activity)an_selected);
                        }
                    }
                }
            }

            // Counts a node plus all its descendants recursively. A null node counts 0.
            int CountNodeAndChildren(ActivityNode an)
            {
                if (an == null) { return 0; }
                int supto = 1;
                foreach (ActivityNode child in an.Childrens)
                {
                    supto = supto + CountNodeAndChildren(child);
                }
                return supto;
            }

            dp.Close();
            // Variables.Processing is set for each node of the walk and cleared once it ends.
            Variables.Processing = false;
            an_selected.ClearActivity();
            proyect.Index();
            proyect.SortedActivites = pn_gantt.TopologicalSort();
            RemoveActivity(FirstNode, false);
            // When nothing is left in the project, only Previous is used for selection.
            if (proyect.Activities.Count == 0)
            {
                tn = null;
            }
            // The grid lock is released before RefreshGrid, which takes and releases its own.
            Unlock();
            RefreshGrid(tn, Previous);
            pn_gantt.LockUpdate = false;
            pn_gantt.Actualizar_panel(true, null);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Outdents a row: the activity moves from its parent to the grandparent, directly after
        /// its old parent. Example: Root &gt; [C &gt; [A, B]] with B selected becomes Root &gt; [C
        /// &gt; [A], B].
        /// </summary>
        public void Level_Up(GridTreeNode tn)
        {
            if (treeGrid.InternalGrid == null || tn == null) { return; }
            if (tn.ParentNode == null)
            {
                SystemSounds.Asterisk.Play();
                return;
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            ActivityNode an_selected = (ActivityNode)tn.Item;
            ActivityNode Patern = an_selected.Parent;
            // An only child is refused, since moving it would leave its parent empty. Example: C >
            // [A] with A selected shows the "level up" message.
            if (Patern == null || Patern.Childrens.Count == 1 || proyect == null) { SystemSounds.Asterisk.Play(); MessageBox.Show(Lanravio.Properties.Resources.Dialog_Error_Changing_Level_UP_1, Lanravio.Properties.Resources.Dialog_Error_Changing_Level_Cap, MessageBoxButton.OK, MessageBoxImage.Information); return; }
            ActivityNode newparent = Patern.Parent;
            // A child of a root has no grandparent to move to, so it is refused.
            if (newparent == null)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Error_Changing_Level_UP_2, Lanravio.Properties.Resources.Dialog_Error_Changing_Level_Cap, MessageBoxButton.OK, MessageBoxImage.Information); SystemSounds.Asterisk.Play(); return;
            }

            Lock();
            Patern.RemoveChildren(an_selected);
            Unlock();
            //Borro Nodo stem, saco estado de espresión y restituyo nodos
            tn.ParentNode.ChildNodes.Remove(tn);
            // The old parent's HasChildNodes is updated right after the row leaves it.
            tn.ParentNode.HasChildNodes = tn.ParentNode.ChildNodes.Count > 0;
            // Expand states are saved before the new row is built, and restored after the refresh
            // below.
            GetExpandStatus();
            if (newparent == null)
            {
                proyect.AddChildrenAfter(Patern, an_selected);
                GridTreeNode d = tn.ParentNode;
                //Si el nuevo parent es root...

                treeGrid.InternalGrid.RootNodes.Add(tn = new GridTreeNode(
                    tn.ParentNode.Level, an_selected, true, tn.ParentNode.ParentNode));
                treeGrid.InternalGrid.Nodes.Add(tn);
                Lock();
                UpdateGridNode(d);
                Unlock();
            }
            else
            {
                // The new row is created from scratch at the old parent's Level and inserted right
                // after the old parent's row, keeping the Expanded state of the row it replaces.
                if (tn.ParentNode.ParentNode != null)
                {
                    newparent.AddChildrenAfter(Patern, an_selected);
                    int ind = tn.ParentNode.ParentNode.ChildNodes.IndexOf(tn.ParentNode);
                    tn.ParentNode.ParentNode.ChildNodes.Insert(ind + 1, tn = new GridTreeNode(tn.ParentNode.Level, an_selected, tn.Expanded, tn.ParentNode.ParentNode));
                }
                else
                {
                    SystemSounds.Asterisk.Play();
                    return;
                }
            }
            ((VirtualizingCellsControl)treeGrid.InternalGrid).InvalidateCells();
            // The grid cells are invalidated and the project renumbered before the refresh.
            proyect.Index();
            RefreshGrid(tn);
            Lock();
            an_selected.UpdateFinishDate();
            UpdateActivity(null, null);
            // A deep update rebuilds the moved row's subtree from its activities' saved Expanded
            // flags.
            UpdateGridNode(tn, true);
            Unlock();
            UpdateExpandStatus();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Indents a row: the activity becomes the last child of its previous sibling, which must
        /// exist and be a level. Example: Root &gt; [C1 &gt; [a], x] with x selected becomes Root
        /// &gt; [C1 &gt; [a, x]].
        /// </summary>
        public void Level_Down(GridTreeNode tn)
        {
            if (tn == null) { return; }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            ActivityNode an_selected = (ActivityNode)tn.Item; //Nodo de Actividad
            ActivityNode Patern = an_selected.Parent; //Nodo de Actividad Parent
            // The row's ancestors are opened first so it stays visible.
            ExpandParent(tn);

            // At root level only the model changes here, moving the activity under the previous
            // root.
            if (Patern == null)
            {
                LinkedListNode<ActivityNode> newparent = proyect.Activities.Find(an_selected).Previous;
                if (newparent == null || newparent.Value.IsFinal)
                {
                    SystemSounds.Asterisk.Play();
                    return;
                }
                //Tengo nuevo parent
                proyect.RemoveChildren(an_selected);
                newparent.Value.AddChildrenLast(an_selected);
            }
            else if (tn.ParentNode != null)
            {
                LinkedListNode<ActivityNode> newparent = Patern.Childrens.Find(an_selected).Previous;
                GridTreeNode pa = tn.ParentNode;
                int ind = pa.ChildNodes.IndexOf(tn);
                // There must be a previous sibling, it must not be final, and the row must be
                // found in its parent's grid list; otherwise a message explains the refusal.
                if (newparent == null || newparent.Value.IsFinal ||  ind < 0)
                {
                    SystemSounds.Asterisk.Play();
                    MessageBox.Show(Lanravio.Properties.Resources.Dialog_Error_Changing_Level_DOWN_1, Lanravio.Properties.Resources.Dialog_Error_Changing_Level_Cap, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                pa.ChildNodes.Remove(tn);
                // The row is rebuilt one Level deeper at the end of the previous sibling's grid
                // children.
                pa.ChildNodes[ind - 1].ChildNodes.Add(tn = new GridTreeNode(tn.Level + 1, an_selected, tn.Expanded, pa.ChildNodes[ind - 1]));
                
                Lock();
                // When the new parent row is collapsed, the moved activity is marked not visible
                // and tn switches to the parent row, so refresh and selection target a row that is
                // shown.
                if (!tn.ParentNode.Expanded)
                {
                    tn = tn.ParentNode;
                    an_selected.Visible = false;
                }
                UpdateGridNode(pa, true);
                Patern.RemoveChildren(an_selected);
                newparent.Value.AddChildrenLast(an_selected);
                Unlock();
            }
            else 
            {
                SystemSounds.Asterisk.Play();
                return;
            }
            // Renumbering, cell invalidation and date recomputation follow, then listeners, the
            // grid and the Gantt are refreshed.
            proyect.Index();
            ((VirtualizingCellsControl)treeGrid.InternalGrid).InvalidateCells();
            Lock();
            an_selected.UpdateFinishDate();
            Unlock();
            UpdateActivity(null, null);
            RefreshGrid(tn);
            pn_gantt.Actualizar_panel(false, null);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Swaps a row with its previous sibling in both the grid list and the model; a first row
        /// only plays the asterisk sound. Expand states are saved first and restored at the end.
        /// </summary>
        public void Up(GridTreeNode tn)
        {
            if (tn == null) { return; }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            GetExpandStatus();
            ActivityNode an_selected = (ActivityNode)tn.Item; //Nodo de Actividad
            ActivityNode Patern = an_selected.Parent; //Nodo de Actividad Parent
            if (Patern == null)
            {
                LinkedListNode<ActivityNode> rang = proyect.Activities.Find(an_selected).Previous;
                if (rang == null) { SystemSounds.Asterisk.Play(); return; }
                int ind = treeGrid.InternalGrid.RootNodes.IndexOf(tn);
                if (ind <= 0) { SystemSounds.Asterisk.Play(); return; }
                // For a root row the RootNodes entries are swapped in place, then the model order
                // is changed to match.
                treeGrid.InternalGrid.RootNodes[ind] = treeGrid.InternalGrid.RootNodes[ind - 1];
                treeGrid.InternalGrid.RootNodes[ind - 1] = tn;

                Lock();
                proyect.RemoveChildren(an_selected);
                proyect.AddChildrenBefore(rang.Value, an_selected);
                Unlock();
            }
            else
            {
                LinkedListNode<ActivityNode> rang = Patern.Childrens.Find(an_selected).Previous;
                if (rang == null) { MessageBox.Show(Lanravio.Properties.Resources.Dialog_Error_Changing_Location_UP_1, Lanravio.Properties.Resources.Dialog_Error_Changing_Location_Cap, MessageBoxButton.OK, MessageBoxImage.Information); SystemSounds.Asterisk.Play(); return; }
                int ind = tn.ParentNode.ChildNodes.IndexOf(tn);
                if (ind <= 0) { SystemSounds.Asterisk.Play(); return; }
                // Swaps the two grid nodes inside the parent's ChildNodes, then moves the activity
                // before its former predecessor in the model.
                tn.ParentNode.ChildNodes[ind] = tn.ParentNode.ChildNodes[ind - 1];
                tn.ParentNode.ChildNodes[ind - 1] = tn;
                Lock();
                Patern.RemoveChildren(an_selected);
                Patern.AddChildrenBefore(rang.Value, an_selected);
                Unlock();
            }

            UpdateActivity(null, null);
            if (!LockUpdate)
            {
                pn_gantt.LockUpdate = false;
                // The Gantt is refreshed only over the rows that moved. Example: a visible level
                // at Index 10 with ChildCount 3, moved above a sibling that starts at 8, gives
                // Actualizar_panel(8, 13).
                int start = an_selected.Index;
                if (!an_selected.IsFinal && an_selected.Visible)
                {
                    start = start + an_selected.ChildCount;
                }
                proyect.Index();
                pn_gantt.Actualizar_panel(an_selected.Index, start);
            }
            ((VirtualizingCellsControl)treeGrid.InternalGrid).InvalidateCells();
            RefreshGrid(tn);
            // Expand states saved at the start are written back after the refresh.
            UpdateExpandStatus();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Swaps a row with its next sibling. At root level only the model order changes; below the
        /// root, the grid list and the model are swapped together.
        /// </summary>
        public void Down(GridTreeNode tn)
        {
            if (tn == null) { return; }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            GetExpandStatus();
            ActivityNode an_selected = (ActivityNode)tn.Item; //Nodo de Actividad
            ActivityNode Patern = an_selected.Parent; //Nodo de Actividad Parent

            if (Patern == null)
            {
                LinkedListNode<ActivityNode> rang = proyect.Activities.Find(an_selected).Next;
                if (rang == null) { SystemSounds.Asterisk.Play(); return; }
                proyect.RemoveChildren(an_selected);
                proyect.AddChildrenAfter(rang.Value, an_selected);
            }
            else
            {
                LinkedListNode<ActivityNode> rang = Patern.Childrens.Find(an_selected).Next;
                if (rang == null) { MessageBox.Show(Lanravio.Properties.Resources.Dialog_Error_Changing_Location_DOWN_1, Lanravio.Properties.Resources.Dialog_Error_Changing_Location_Cap, MessageBoxButton.OK, MessageBoxImage.Information); SystemSounds.Asterisk.Play(); return; }
                int ind = tn.ParentNode.ChildNodes.IndexOf(tn);
                // The last row of a level, or a row not found in its parent's list, cannot move
                // down.
                if (ind == tn.ParentNode.ChildNodes.Count - 1 || ind < 0) { SystemSounds.Asterisk.Play(); return; }
                tn.ParentNode.ChildNodes[ind] = tn.ParentNode.ChildNodes[ind + 1];
                tn.ParentNode.ChildNodes[ind + 1] = tn;
                Lock();
                Patern.RemoveChildren(an_selected);
                Patern.AddChildrenAfter(rang.Value, an_selected);
                Unlock();
            }

            ((VirtualizingCellsControl)treeGrid.InternalGrid).InvalidateCells();
            UpdateActivity(null, null);
            if (!LockUpdate)
            {
                pn_gantt.LockUpdate = false;
                // The refresh starts at the old Index and ends at the new one plus the children
                // shown. Example: a final at Index 8 moved below a two-row sibling gives
                // Actualizar_panel(8, 10).
                int start = an_selected.Index;
                proyect.Index();
                pn_gantt.Actualizar_panel(start, an_selected.Index + (an_selected.Visible ? an_selected.ChildCount : 0));
            }
            RefreshGrid(tn);
            UpdateExpandStatus();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Wraps a row in a new "New Level" activity placed at its position. Example: C &gt; [A, B]
        /// with A selected becomes C &gt; [New Level &gt; [A], B]. The row's subtree is then fully
        /// expanded.
        /// </summary>
        public void MoveToNewLevel(GridTreeNode tn)
        {
            if (tn == null) { return; }
            ActivityNode NewParent;
            ActivityNode tochild = (ActivityNode)tn.Item;
            if (tn.ParentNode == null)
            {
                SystemSounds.Asterisk.Play();
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Move_to_New_Level_Error_Text_1, Lanravio.Properties.Resources.Dialog_Move_to_New_Level_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            //Tomo el parent
            int ind = tn.ParentNode.ChildNodes.IndexOf(tn);
            ExpandParent(tn);
            if (ind < 0)//Esto no deberia nunca ocurrir
            {
                SystemSounds.Asterisk.Play();
                return;
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            //Creo la nueva actividad "chapter"
            NewParent = NewActivityNode("New Level");
            Lock();
            // The new level is inserted right after the activity, the activity is detached, and
            // then it is added back as the level's only child.
            tochild.Parent.AddChildrenAfter((ActivityNode)tn.Item, NewParent);
            tochild.Parent.RemoveChildren(tochild);
            //Agrego el anterior tn al nuevo parent y lo dejo en la misma posición
            GridTreeNode NewTopNode = new GridTreeNode(
                tn == null ? 0 : tn.Level,
                NewParent, true,
                tn.ParentNode);
            // The new level's grid node takes the old row's slot, and the old row records the new
            // level as its ParentItem.
            tn.ParentNode.ChildNodes[ind] = NewTopNode;
            tn.ParentItem = NewTopNode.Item;
            NewParent.AddChildren(tochild);
            //Recalcular las fechas 
            tochild.UpdateFinishDate();//Esto tambien sirve para recalcular las fechas
            // Renumbering and re-sorting come before the new level's own finish date is computed
            // and it is drawn.
            proyect.Index();
            proyect.SortedActivites = pn_gantt.TopologicalSort();
            NewParent.UpdateFinishDate();
            NewActivity(NewParent, true, true);
            pn_gantt.Dibujar_actividad(NewParent, true, true);
            Unlock();
            RefreshGrid(tn);
            Lock();
            //Lo expando
            Queue<GridTreeNode> Nodes = new Queue<GridTreeNode>();
            Nodes.Enqueue(tn);
            while (Nodes.Count > 0)
            {
                GridTreeNode node = Nodes.Dequeue();

                // Every node in the moved row's subtree, including the row itself, is marked
                // Expanded and Visible in both the grid and the model.
                bool Expanded = true;
                foreach (GridTreeNode child in node.ChildNodes)
                {
                    Nodes.Enqueue(child);
                }
                node.Expanded = Expanded;
                ((ActivityNode)node.Item).Expanded = ((ActivityNode)node.Item).Visible = Expanded;
            }
            // A deep update from the first grid node rebuilds all rows from the activities'
            // Expanded flags.
            UpdateGridNode(treeGrid.InternalGrid.Nodes[0], true);
            Unlock();
            proyect.Index();
            pn_gantt.Actualizar_panel(false, null);
            UpdateActivity(null, null);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Turns a final activity into a level. Insert_Level first creates a level after it that
        /// takes its Id, name, description and colour, together with one new child. Then the
        /// original row is removed, and baseline and control data are dropped for the original
        /// activity.
        /// </summary>
        public void TransformIntoLevel(GridTreeNode tn)
        {
            if (tn == null) { return; }

            string id = ((Activity)tn.Item).Id, Tname = ((Activity)tn.Item).Name, tdesc = ((Activity)tn.Item).Description;
            string caption = Lanravio.Properties.Resources.Dialog_Transform_into_Chapter_Text_1;
            // The name is cut to at most 35 characters in the confirmation text.
            caption = caption + "\n\t[" + id + "]\t" + Tname.Substring(0, Math.Min(35, Tname.Length)) + "\n";
            caption = caption + Lanravio.Properties.Resources.Dialog_Transform_into_Chapter_Text_2 + "\n" + Lanravio.Properties.Resources.Dialog_Do_you_Want_to_continue;
            if (MessageBox.Show(caption, Lanravio.Properties.Resources.Dialog_Transform_into_Chapter_Cap, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.No)
            {
                return;
            }
            // This local NewActivity holds the original activity of tn, and inside this method it
            // hides the NewActivity event.
            Activity NewActivity = (Activity)tn.Item;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor; 
            // After this call the level carries the same Id as the activity about to be removed.
            Insert_Level(tn, true);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor; 
            Remove(tn);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            RemoveActivity(null, true);


            // The original activity object is marked non-final and stored again under its Id in
            // Variables.ActivityIndex, then handed to RemoveBaseLineAndControlAsync.
            NewActivity.IsFinal = false;
            Variables.ActivityIndex.Add(NewActivity.Id, NewActivity);
            List<Activity> ToUpdate = new List<Activity>() { NewActivity };
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            proyect.RemoveBaseLineAndControlAsync(ToUpdate, UpdateEventHandler);
            SelectActivity(tn);
            double vv = ((ScrollControl)treeGrid.InternalGrid).VScrollBar.Value;
            ((ScrollControl)treeGrid.InternalGrid).VScrollBar.Value = vv;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Turns a level back into a final activity. Every descendant is removed from the Gantt and
        /// announced, the children are dropped, and the activity keeps its former span as its
        /// duration, starting at the project start.
        /// </summary>
        public void TransformIntoActivity(GridTreeNode tn)
        {
            if (tn == null) { return; }
            ActivityNode an = (ActivityNode)tn.Item;
            Queue<ActivityNode> ToRemove = new Queue<ActivityNode>();
            foreach (ActivityNode ach in an.Childrens)
            {
                ToRemove.Enqueue(ach);
            }
            ActivityNode item;
            // Breadth-first over all descendants. Each one is removed from the Gantt and announced
            // before its own children are queued and cleared.
            while (ToRemove.Count > 0)
            {
                item = ToRemove.Dequeue();
                pn_gantt.Remover_actividad(item, true);
                RemoveActivity(item, true);

                foreach (ActivityNode ch in item.Childrens)
                {
                    ToRemove.Enqueue(ch);
                }
                item.RemoveAllChildren();
            }
            // Start and finish are captured before the children are dropped, and their
            // CountDaysBetween becomes the new duration.
            DateTime start = an.StartDate;
            DateTime finish = an.FinishDate;
            int lenght = an.CountDaysBetween(start, finish);
            an.RemoveAllChildren();
            // The activity is placed at the project start and marked final, then renumbered and
            // re-sorted before it is announced.
            an.StartDate = proyect.ProjectStart;
            an.Duration = lenght;
            an.IsFinal = true;
            proyect.Index();
            proyect.SortedActivites = pn_gantt.TopologicalSort();
            NewActivity(an, true, true);
            // The grid is rebuilt from the model and expanded under the lock.
            treeGrid.Populate();
            pn_gantt.LockUpdate = false;
            if (!LockUpdate)
            {
                pn_gantt.Actualizar_panel(true, null);
            }
            Lock();
            treeGrid.ExpandAllNodes();
            Unlock();
            RefreshGrid(tn);

        }

        /// <summary>
        /// Refreshes a row and its parent row under the lock, then selects `selected`, or tn when
        /// none is given. A null tn only attempts that selection.
        /// </summary>
        private void RefreshGrid(GridTreeNode tn, GridTreeNode selected = null)
        {
            Lock();
            if (tn != null)
            {
                UpdateGridNode(tn);
                if (tn.ParentNode != null)
                {
                    UpdateGridNode(tn.ParentNode);
                }
            }
            Unlock();
            // The selection runs after Unlock.
            SelectActivity(selected == null ? tn : selected);
        }

        /// <summary>
        /// Refreshes a row by collapsing and re-expanding it, then collapses it again if it was not
        /// expanded. This is how the methods here refresh a node after its ChildNodes list was
        /// edited.
        /// </summary>
        public void UpdateGridNode(GridTreeNode tn, bool deepUpdate = false)
        {
            // A deep update takes the state from the activity's Expanded flag, not the grid's, and
            // recurses into every child. For example, a row collapsed in the grid whose activity
            // says Expanded ends up expanded.
            bool wasExpanded = deepUpdate ? ((ActivityNode)tn.Item).Expanded : tn.Expanded;
            treeGrid.CollapseNode(tn);
            treeGrid.ExpandNode(tn);
            if (deepUpdate)
            {
                for (int i = 0; i < tn.ChildNodes.Count; i++)
                {
                    UpdateGridNode(tn.ChildNodes[i], deepUpdate);
                }
            }
            if (!wasExpanded)
            {
                treeGrid.CollapseNode(tn);
            }
        }

        /// <summary>
        /// Depth-first, pre-order search from the root nodes for the row holding this exact
        /// activity. It returns the first match, or null; the loop stops as soon as a nested search
        /// succeeds.
        /// </summary>
        private GridTreeNode FindNode(ActivityNode an, GridTreeNode parent = null)
        {
            List<GridTreeNode> lis;
            if (parent == null)
            {
                lis = treeGrid.InternalGrid.RootNodes;
            }
            else
            {
                lis = parent.ChildNodes;
            }
            GridTreeNode UltimatetN = null;
            for (int i = 0; i < lis.Count && UltimatetN == null; i++)
            {
                if ((ActivityNode)lis[i].Item == an)
                {
                    return lis[i];
                }
                UltimatetN = FindNode(an, lis[i]);
            }
            return UltimatetN;
        }
        /// <summary>
        /// Same pre-order search, matching by activity Id instead of by reference. With repeated
        /// Ids the first row in tree order wins.
        /// </summary>
        private GridTreeNode FindNodeById(string id, GridTreeNode parent = null)
        {
            List<GridTreeNode> lis;
            if (parent == null)
            {
                lis = treeGrid.InternalGrid.RootNodes;
            }
            else
            {
                lis = parent.ChildNodes;
            }
            GridTreeNode UltimatetN = null;
            for (int i = 0; i < lis.Count && UltimatetN == null; i++)
            {
                if (((ActivityNode)lis[i].Item).Id == id)
                {
                    return lis[i];
                }
                UltimatetN = FindNodeById(id, lis[i]);
            }
            return UltimatetN;
        }
        /// <summary>
        /// Overload for a reference typed as Activity. A call with an ActivityNode-typed argument
        /// resolves to the overload above instead.
        /// </summary>
        private GridTreeNode FindNode(Activity an, GridTreeNode parent = null)
        {
            List<GridTreeNode> lis;
            if (parent == null)
            {
                lis = treeGrid.InternalGrid.RootNodes;
            }
            else
            {
                lis = parent.ChildNodes;
            }
            GridTreeNode UltimatetN = null;
            for (int i = 0; i < lis.Count && UltimatetN == null; i++)
            {
                if ((Activity)lis[i].Item == an)
                {
                    return lis[i];
                }
                UltimatetN = FindNode(an, lis[i]);
            }
            return UltimatetN;
        }

        /// <summary>
        /// Saves the horizontal offset for treeGrid_MouseUp. Right-button presses are marked
        /// handled here, so they do not continue as ordinary presses.
        /// </summary>
        private void treeGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ScrollViewer svv = GetScrollViewer(treeGrid);
            if (svv != null)
            {
                savedHorizontalOffset = svv.HorizontalOffset;
            }
            // Only the right button is swallowed; left presses go on to the grid.
            if (e.RightButton == MouseButtonState.Pressed)
            {
                e.Handled = true;
            }
        }
        
        /// <summary>
        /// Selects an activity in the grid and tells either listeners or the Gantt. With more than
        /// one selected node it only refreshes the import dialog. ShowContext true also opens the
        /// context menu.
        /// </summary>
        public void SelectActivity(Activity Activity, bool? ShowContext = null)
        {
            // With a multi-selection nothing else changes, so the grid selection is preserved.
            if (Variables.SelectedactivitiesNodes.Count > 1) { ActivityImport.Update(); return; }
            ActivityImport.SelectedActivity = Activity;
            // Opening the context menu happens before any of the early returns below.
            if (ShowContext == true)
            {
                treeGrid.ContextMenu.IsOpen = true;
            }
            // Si no hay activdad seleccionada // Si la activida Seleccionada es la misma activada ( Para no generar Recursividad)
            if (treeGrid.SelectedNode != null && (Activity)((GridTreeNode)treeGrid.SelectedNode).Item == Activity) { return; }
            if (Activity == null)
            {
                UpdateActivity(null, null);
                return;
            }
            // Under LockUpdate the grid selection is not moved.
            if (LockUpdate) { return; }
            Lock();
            SelectActivity(FindNode(Activity));
            // Passing ShowContext, either true or false, raises SelectedActivity; leaving it null
            // selects the activity in the Gantt instead.
            if (ShowContext != null)
            {
                SelectedActivity(Activity);
            }else
            {
                pn_gantt.Seleccionar_actvidad(Activity);
            }
            Unlock();
        }
        
        /// <summary>
        /// Replaces the grid selection with one row and activates its cell in the current column. A
        /// null node does nothing.
        /// </summary>
        private void SelectActivity(GridTreeNode GridTreeNode)
        {
            if (GridTreeNode == null) { return; }
            treeGrid.SelectedNodes.Clear();
            treeGrid.InternalGrid.CurrentCell.Deactivate();
            treeGrid.SelectedNode = GridTreeNode;
            // The row to activate is the activity's Index, so Index must already match the grid
            // row numbering; callers renumber before selecting.
            treeGrid.InternalGrid.CurrentCell.Activate(((Activity)GridTreeNode.Item).Index, treeGrid.InternalGrid.CurrentCell.ColumnIndex);
        }
        
        /// <summary>
        /// Starts an import. It stores the activities, the optional source project and the
        /// callback, then shows the dialog. The work happens when the dialog raises SelectedOption.
        /// </summary>
        public void AddDDActivity(List<ActivityNode> tmpact, Proyect ImportedProject = null, System.Action<bool> loadComplete = null, bool IsProjectUpdate = false)
        {
            // ToList makes a separate list, so later changes to the caller's list do not affect
            // this one.
            DDActivity = tmpact.ToList();
            ImportedProjectFromMergeProject = ImportedProject;
            LoadCompleteActivities = loadComplete;
            ActivityImport.Mostrar(DDActivity, IsProjectUpdate);
        }

        /// <summary>
        /// Applies the choice from the import dialog. For a single activity, OVERRIDE copies it
        /// into the selected one, AFTER inserts it after the selection and AT appends it there. For
        /// several activities, UPDATE refreshes matching activities in place, while AT and REPLACE
        /// add the whole imported tree on a worker.
        /// </summary>
        private void AddActivity_SelectedOption(string Action, double CurrencyRate)
        {
            ActivityImport.Ocultar();

            // Imports from a costs database need a TempId on every activity; if any is missing,
            // their names are listed and the import is cancelled.
            if (Variables.IsCostsDataBase)
            {
                List<ActivityNode> EmptyTempId = DDActivity.Where(x => x.TempId == null || x.TempId == "").ToList();
                if (EmptyTempId.Count > 0)
                {
                    string txt = Lanravio.Properties.Resources.Dialog_Error_Add_Activity_DB_Text_1;
                    // At most 27 names are listed. Example: with 40 missing, i runs to 26, then
                    // "and 15 more..." is appended, since 40 - 25 = 15.
                    for (int i = 0; i < EmptyTempId.Count; i++)
                    {
                        txt = txt + "\n  • " + EmptyTempId[i].Name;
                        if (i > 25)
                        {
                            txt = txt + "\n" + Lanravio.Properties.Resources.and + " " + (EmptyTempId.Count - 25).ToString() + Lanravio.Properties.Resources.more + "...";
                            break;
                        }
                    }
                    Application.Current.Dispatcher.Invoke(new Action(() => {
                        MessageBox.Show(Application.Current.MainWindow, txt,
                        Lanravio.Properties.Resources.Dialog_Error_Add_Activity_DB_Cap, MessageBoxButton.OK, MessageBoxImage.Stop);
                    }), System.Windows.Threading.DispatcherPriority.Send);
                    Action = "CANCEL"; 
                }
            }
            // Cancelling rebuilds Variables.ActivityIndex from the project, keeping the first
            // activity for each Id, and reports false to the callback.
            if (Action == "CANCEL") 
            {
                Variables.ActivityIndex.Clear();
                //Creo el nuevo indice
                foreach (Activity ac in proyect.AllActivites)
                {
                    if (!Variables.ActivityIndex.ContainsKey(ac.Id))
                    {
                        Variables.ActivityIndex.Add(ac.Id, ac);
                    }
                }
                Variables.Processing = false;
                LoadCompleteActivities?.Invoke(false);
                return;
            }
            // Without a selected row the method returns here, before any change.
            if ((GridTreeNode)treeGrid.SelectedNode == null) { return; }
            GridTreeNode InitialSelectedTreeNode = (GridTreeNode)treeGrid.SelectedNode;
            GridTreeNode FinalSelectedTreeNode = (GridTreeNode)treeGrid.SelectedNode;

            HashSet<Resource> Resources = new HashSet<Resource>();
            for (int i = 0; i < DDActivity.Count; i++)
            {
                // Quantity EntityLabels are renumbered from 1 within each imported activity.
                for (int j = 0; j < DDActivity[i].Quantities.Count(); j++)
                {
                    DDActivity[i].Quantities[j].PropertyItem.EntityLabel = j + 1;
                }
                // Outside a merge, or when an activity has no calendar, the project's default
                // calendar is used.
                if (ImportedProjectFromMergeProject == null || DDActivity[i].Calendar == null)
                {
                    DDActivity[i].Calendar = proyect.DefaultCalendar;
                }
                else
                {
                    // In a merge, calendars are matched by Name. An unknown one is added to the
                    // project, so later activities with the same calendar name reuse it.
                    Calendario tm = DDActivity[i].Calendar, cat = null;
                    for (int k = 0; k < proyect.Calendars.Count && cat == null; k++)
                    {
                        if (proyect.Calendars[k].Name == tm.Name)
                        {
                            cat = proyect.Calendars[k];
                        }
                    }
                    if (cat == null)
                    {
                        proyect.Calendars.Add(cat = tm);
                    }
                    DDActivity[i].Calendar = cat;
                }
            }
            // Calendars may have been added, so listeners get the "CalendarList" notification.
            UpdateActivity(null, "CalendarList");
            for (int i = 0; i < DDActivity.Count; i++)
            {
                for (int j = 0; j < DDActivity[i].Resources.Count; j++)
                {
                    Resources.Add(DDActivity[i].Resources[j].Resource);
                }
            }
            // The HashSet holds each shared resource once, so its cost is converted once. Example:
            // CostByConsuption 100 at rate 0.9 becomes 90.
            foreach (Resource r in Resources)
            {

                r.CostByConsuption = r.CostByConsuption * CurrencyRate;
            }

            // A single imported activity is handled on the UI thread without a worker.
            if (DDActivity.Count == 1)
            {
                ActivityNode ts = (ActivityNode)InitialSelectedTreeNode.Item; 

                // OVERRIDE clones the imported data into the selected activity under the lock,
                // copies unit, name and description, then clears the imported object.
                if (Action == "OVERRIDE")
                {
                    Lock();
                    bool savepct = false;
                    // savepct is false, so the fifth CloneInto argument is false for this import.
                    DDActivity[0].CloneInto(ts, false, true, false, savepct);

                    ts.Unit = DDActivity[0].Unit;
                    ts.Name = DDActivity[0].Name;
                    ts.Description = DDActivity[0].Description;
                    DDActivity[0].ClearActivity();
                    Unlock();
                    // The activity's resource handler is invoked directly after the clone.
                    SelectedActivity(ts);
                    NewActivity(ts, true, false);
                    ts.ResourcePropertyChanged(null, null);
                    LoadCompleteActivities?.Invoke(true);
                    Variables.Processing = false;
                }
                else if (Action == "AFTER")
                {
                    // The Lock and Unlock pair leaves LockUpdate false before Insert_After runs.
                    Lock();
                    Unlock();
                    Insert_After(InitialSelectedTreeNode, DDActivity[0]);
                    Variables.Processing = false;
                    LoadCompleteActivities?.Invoke(true);
                }
                else if (Action == "AT")
                {
                    // AT appends the activity with Add's rules: after the last sibling of a final
                    // selection, or as the last child of a level.
                    Add(InitialSelectedTreeNode, DDActivity[0]);
                    Variables.Processing = false;
                    LoadCompleteActivities?.Invoke(true);
                }
                // After any single-activity import, times are recomputed and the Id index rebuilt.
                proyect.ComputeTimes(null);
                Variables.ActivityIndex.Clear();
                //Creo el nuevo indice
                foreach (Activity ac in proyect.AllActivites)
                {
                    if (!Variables.ActivityIndex.ContainsKey(ac.Id))
                    {
                        Variables.ActivityIndex.Add(ac.Id, ac);
                    }
                }

                UpdateActivity(ts, "UnitCost");
                UpdateActivity(null, "Budget");
                UpdateActivity(null, "CompleteBudget");
                UpdateActivity(null, "UpdateDDBB");
                //Actualiza los recursos asociados a los chapters
                foreach (Chapter ch in proyect.Chapters)
                {
                    foreach (Resource res in ch.Resources)
                    {
                        res.Activities.Clear();
                    }
                }
                Resource act_res = new Resource();
                // Each chapter resource's activity list is rebuilt from scratch. Every final
                // activity is added to the chapter resource whose chapter ID and resource ID match
                // its own resource entries.
                foreach (Activity ac in proyect.AllActivites.Where(x => x.IsFinal))
                {
                    foreach (ActivityResource acc in ac.Resources)
                    {
                        proyect.Chapters.FirstOrDefault(x => x.ID == acc.Resource.Chapter).Resources.
                         FirstOrDefault(y => y.ID == acc.Resource.ID)?.Activities.Add(ac);
                    }
                }
                return;
            }
            else
            {
                // UPDATE changes existing activities in place from the imported data, after a
                // dialog chooses which fields to update.
                if (Action == "UPDATE")
                {
                    // If the dialog is closed without confirming, the import ends with a false
                    // callback.
                    Import_Activity_ProjectUpdate endro = new Import_Activity_ProjectUpdate();
                    endro.ShowDialog();
                    if (!endro.response)
                    {
                        ActivityImport.Ocultar();
                        Variables.Processing = false;
                        LoadCompleteActivities?.Invoke(false);
                        return;
                    }
                    // The option values are read here on the UI thread; the worker and its handler
                    // only use these local copies.
                    bool updateColor = endro.cb_color.IsChecked.Value;
                    bool updateName = endro.cb_name.IsChecked.Value;
                    bool updateDescription = endro.cb_description.IsChecked.Value;
                    bool QttyUdpdate = endro.rb_Qtty_All.IsChecked.Value;
                    bool QttySumarized = endro.rb_Qtty_Sumarized.IsChecked.Value;
                    bool TpcExecutedUdpdate = endro.cb_Tpc_Executed.IsChecked.Value;
                    bool updateActualCost = endro.rb_Costs_AC.IsChecked.Value;
                    bool updateAllCost = endro.rb_Costs_All.IsChecked.Value;
                    // The worker only walks and pairs activities. Each pair is applied in
                    // ProgressChanged on the UI thread, with PasteDone as the handshake.
                    BackgroundWorker UpdateActivites = new BackgroundWorker() { WorkerReportsProgress = true };
                    DialogoProgreso pb = new DialogoProgreso(Lanravio.Properties.Resources.Updating_activities, Lanravio.Properties.Resources.Importing_Activities, false) { ReportaProgreso = true };
                    pb.Show();
                    pb.SetOwner();
                    // TotalToMatch is the project's activity count taken before the update.
                    int TotalToMatch = proyect.AllActivites.Count(), ContTotales = 0;
                    int Cont_Updated_Actvities = 0, Cont_Updated_Chapters = 0, Cont_Updated_Resources=0,Cont_Added_Resources = 0;
                    // Source and Destiny are shared between the worker and its progress handler.
                    // The worker sets Source before each report and waits on PasteDone, so Source
                    // does not change while the handler uses it.
                    ActivityNode Source = new ActivityNode();
                    Activity Destiny = new Activity();
                    // Maps an imported final activity to the final descendants of the project
                    // level whose Id equals its TempId.
                    Dictionary<Activity, List<Activity>> DescendantsToUpdate = new Dictionary<Activity, List<Activity>>();
                    List<Activity> List_Act_Updated = new List<Activity>();
                    Variables.List_Res_Updated = new List<string>();
                    // Runs on the worker thread. Phase one updates every final activity under a
                    // matched project level from the same imported activity. Phase two updates
                    // each remaining project activity from the imported activity whose TempId
                    // equals its Id.
                    UpdateActivites.DoWork += (s1, e1) =>
                    {
                        // The step value is passed as the report's percentage; the progress
                        // handler here does not use it.
                        double fc = 100d / (double)DDActivity.Count;

                        double stepforklessdownload = 0;
                        Lock();
                        // Only imported final activities whose TempId names a non-final project
                        // activity take part in phase one.
                        DDActivity.Where(x => x.IsFinal).ToList().ForEach(item => {
                            Activity destiny = proyect.AllActivites.FirstOrDefault(x => x.Id == item.TempId && !x.IsFinal);
                            if (destiny != null)
                            {
                                DescendantsToUpdate.Add(item, GetFinalDescendants(destiny, new List<Activity>()));
                            }
                        });
                        // Source.TempId is overwritten with the imported activity's own Id before
                        // its descendants are updated.
                        foreach(Activity act in DescendantsToUpdate.Keys)
                        {
                            Source = (ActivityNode)act;
                            Source.TempId = act.Id;
                            foreach (Activity itm in DescendantsToUpdate[act])
                            {
                                ContTotales++;
                                PasteDone = false;
                                UpdateActivites.ReportProgress((int)stepforklessdownload, itm);
                                stepforklessdownload += fc;
                                // Spins until the UI-thread handler has applied this pair.
                                while (PasteDone == false)
                                {
                                    Thread.Sleep(25);
                                }
                                List_Act_Updated.Add(itm);
                            }
                        }


                        // Activities already updated in phase one are skipped.
                        foreach (Activity itm in proyect.AllActivites)
                        {
                            Lock();
                            ContTotales++;
                            if (!List_Act_Updated.Contains(itm))
                            {
                                // The imported activity is found by TempId. When none matches,
                                // nothing is reported for this project activity.
                                Source = (ActivityNode)DDActivity.FirstOrDefault(x => x.TempId == itm.Id);
                                if (Source != null)
                                {
                                    PasteDone = false;
                                    UpdateActivites.ReportProgress((int)stepforklessdownload, itm);
                                    stepforklessdownload += fc;
                                    while (PasteDone == false)
                                    {
                                        Thread.Sleep(25);
                                    }
                                }
                            }
                        }
                        Unlock();
                        LockUpdate = false;
                    };
                    // Runs on the UI thread and applies Source to the reported project activity.
                    // It always ends by setting PasteDone so the worker continues.
                    UpdateActivites.ProgressChanged += (s1, e1) =>
                    {
                        // UserState is the project activity to update.
                        Destiny = (ActivityNode)e1.UserState;
                        if (Destiny.IsFinal)
                        {
                            Application.Current.Dispatcher.Invoke(() => {
                                double ff = (double)ContTotales / (double)proyect.AllActivites.Count();
                                // The name is cut to 35 characters, with "..." added when longer.
                                // The percentage is ContTotales over the current activity count.
                                pb.agragar_linea(Lanravio.Properties.Resources.Updating_activity + " (" + ff.ToString("P2") + ")\t" + Destiny.TempId + ": " + Destiny.Name.Substring(0, Math.Min(35, Destiny.Name.Length)) + (Destiny.Name.Length > 35 ? "..." : ""));
                            }, System.Windows.Threading.DispatcherPriority.Render);
                        }

                        // Updated levels and updated final activities are counted separately for
                        // the result message.
                        if (Destiny != null && Source != null)
                        {
                            if (Destiny.IsFinal)
                            {
                                Cont_Updated_Actvities++;
                            }
                            else if (!Destiny.IsFinal)
                            {
                                Cont_Updated_Chapters++;
                            }

                            Activity itm = Destiny;
                            // With LockUpdate set, ActivityPropertyChanged ignores each property
                            // assignment. One "ALL" notification is sent when the worker
                            // completes.
                            LockUpdate = true;
                            if (updateName) { itm.Name = Source.Name; }
                            if (updateDescription) { itm.Description = Source.Description; }
                            // The colour is copied only when Variables.ImportFileType is "Lanravio
                            // Project".
                            if (updateColor && Variables.ImportFileType == "Lanravio Project") { itm.Color = Source.Color; }
                            // The unit is copied whatever options were chosen.
                            itm.Unit = Source.Unit;
                            if (itm.IsFinal)
                            {
                                
                                if (TpcExecutedUdpdate)
                                {
                                    itm.Tpcexecuted = Source.Tpcexecuted.GetValueOrDefault();
                                }
                                if (QttyUdpdate)
                                {
                                    // Summarized mode replaces all quantity lines with a single
                                    // line carrying the imported total.
                                    if (QttySumarized)
                                    {
                                        // Example: an imported Quantity of 250 gives one line with
                                        // DoubleValue and Length 250, Width 0 and ItemRepeats 1.
                                        double q1 = Source.Quantity.GetValueOrDefault();
                                        itm.Quantities.Clear();
                                        PropertyItemAssignment nw2 = new PropertyItemAssignment()
                                        {
                                            DoubleValue = q1, Name = "Total Updated quantity", IsUnity = false, IsZero = false,
                                            ItemRepeats = 1, Length = q1, Width = 0, Wide = 0, 
                                            TpcExecuted = TpcExecutedUdpdate ? (double)Source.Tpcexecuted : 0,
                                        };
                                        itm.Quantities.Add(nw2);
                                        itm.Tpcexecuted = Source.Tpcexecuted.GetValueOrDefault();

                                    }
                                    else
                                    {
                                        // Otherwise each imported quantity line is copied field by
                                        // field into a new assignment. Progress per line is kept
                                        // only when that option is set.
                                        List<PropertyItemAssignment> q2 = new List<PropertyItemAssignment>();
                                        q2 = Source.Quantities.ToList();
                                        itm.Quantities.Clear();
                                        if (TpcExecutedUdpdate)
                                        {
                                            itm.Tpcexecuted = Source.Tpcexecuted.GetValueOrDefault();
                                        }
                                        foreach (PropertyItemAssignment n in q2)
                                        {
                                            PropertyItemAssignment nw = new PropertyItemAssignment()
                                            {
                                                Name = n.Name, DoubleValue = n.DoubleValue, IsUnity = n.IsUnity, IsZero = n.IsZero,
                                                ItemRepeats = n.ItemRepeats, Length = n.Length, Width = n.Width,
                                                Wide = n.Wide,
                                                TpcExecuted = TpcExecutedUdpdate ? n.TpcExecuted : 0,
                                            };
                                            // Copied lines get their PropertyItem disabled.
                                            nw.PropertyItem.IsEnabled = false;
                                            itm.Quantities.Add(nw);

                                        }
                                    }
                                }
                                if (updateActualCost)
                                {
                                    itm.Actualcost = Source.Actualcost;
                                }
                                // Full cost update makes the activity's resources match the
                                // imported ones: missing ones are removed, new ones added, and
                                // shared ones reconciled.
                                if (updateAllCost)
                                {
                                    Resource res_destino = null;
                                    // Iterates backwards so removing an entry does not skip the
                                    // next one.
                                    for (int j = itm.Resources.Count() - 1; j >= 0; j--)
                                    {
                                        res_destino = itm.Resources[j].Resource;
                                        if (Source.Resources.FirstOrDefault(x => x.Resource.ID == res_destino.ID) == null)
                                        {
                                            itm.RemoveResource(res_destino, true, true);
                                        }
                                    }
                                    foreach (ActivityResource act_res in Source.Resources)
                                    {
                                        ActivityResource res_existente = itm.Resources.FirstOrDefault(x => x.Resource.ID == act_res.Resource.ID);
                                        if (res_existente == null)
                                        {
                                            Resource rs = act_res.Resource;
                                            itm.AddResource(rs, act_res.Consuption, true);
                                            Cont_Added_Resources++;
                                        }
                                        else
                                        {
                                            // Resources whose ID contains "%" keep their existing
                                            // settings; no chapter, cost or consumption changes
                                            // are applied to them.
                                            if (!act_res.Resource.ID.Contains("%"))
                                            {
                                                Cont_Updated_Resources++;
                                                // Chapter values are parsed as integers and then
                                                // used as indexes into proyect.Chapters when a
                                                // resource changes chapter.
                                                int a1 = int.Parse(act_res.Resource.Chapter);
                                                int a2 = int.Parse(res_existente.Resource.Chapter);
                                                if (a1 != a2)
                                                {
                                                    // A resource moved into one of
                                                    // Variables.CapitulosJornadaTipo gets
                                                    // Variables.JornadaRecursos as WorkByDay; otherwise
                                                    // WorkByDay is cleared.
                                                    if (Array.IndexOf(Variables.CapitulosJornadaTipo, act_res.Resource.Chapter) >= 0)
                                                    {
                                                        act_res.Resource.WorkByDay = Variables.JornadaRecursos;
                                                    }
                                                    else
                                                    {
                                                        act_res.Resource.WorkByDay = null;
                                                    }
                                                    // The moved resource keeps the existing Consumption,
                                                    // replaces the old entry on the activity and is
                                                    // registered with the activity.
                                                    act_res.Resource.Consumption = res_existente.Resource.Consumption;
                                                    itm.Resources.Remove(res_existente);
                                                    proyect.Chapters[a2].RemoveResource(res_existente.Resource);
                                                    proyect.Chapters[a1].AddResource(act_res.Resource);
                                                    itm.Resources.Add(act_res);
                                                    if (!act_res.Resource.Activities.Contains(itm))
                                                    {
                                                        act_res.Resource.AddActivity(itm);
                                                    }
                                                }
                                                // When unit costs differ, the user decides which one
                                                // wins.
                                                if (res_existente.Resource.CostByConsuption != act_res.Resource.CostByConsuption)
                                                {
                                                    // The user is asked at most once per resource ID in
                                                    // this update, and not at all after an "always"
                                                    // answer.
                                                    bool ask = Variables.ResourcesAction != Dialogos.ResourceOverwrite.ResponseType.Update_Always_Yes &&
                                                        Variables.ResourcesAction != Dialogos.ResourceOverwrite.ResponseType.Update_Always_No;
                                                    if (!Variables.List_Res_Updated.Contains(res_existente.Resource.ID) & ask)
                                                    {
                                                        // The progress dialog is hidden while the question
                                                        // is open and shown again after it.
                                                        pb.Visibility = Visibility.Hidden;
                                                        string idres = res_existente.Resource.ID;
                                                        string nameres = res_existente.Resource.Name;

                                                        Dialogos.ResourceOverwrite ow = new Dialogos.ResourceOverwrite(idres, nameres,
                                                            (double)res_existente.Resource.CostByConsuption,
                                                            (double)act_res.Resource.CostByConsuption)
                                                        { Topmost = true };
                                                        ow.ShowDialog();
                                                        pb.Visibility = Visibility.Visible;
                                                        Variables.ResourcesAction = ow.response;
                                                        Variables.List_Res_Updated.Add(res_existente.Resource.ID);
                                                    }
                                                    // A yes answer gives the project resource the
                                                    // imported cost; any other answer gives the imported
                                                    // resource the project's cost.
                                                    if (Variables.ResourcesAction == Dialogos.ResourceOverwrite.ResponseType.Update_Always_Yes
                                                        || Variables.ResourcesAction == Dialogos.ResourceOverwrite.ResponseType.Update_Yes)
                                                    {
                                                        res_existente.Resource.CostByConsuption = act_res.Resource.CostByConsuption;
                                                    }
                                                    else
                                                    {
                                                        act_res.Resource.CostByConsuption = res_existente.Resource.CostByConsuption;
                                                    }
                                                }
                                                // The imported consumption replaces the existing one
                                                // for every shared resource.
                                                res_existente.Consuption = act_res.Consuption;
                                            }
                                        }
                                        
                                    }
                                    UpdateActivity(itm, "Resources");
                                }
                            }
                            // The flag is cleared after each pair, so the worker's own reports are
                            // not blocked.
                            LockUpdate = false;
                        }
                        // Set even when nothing was updated, so the worker never waits forever on
                        // a skipped pair.
                        PasteDone = true;
                    };
                    // Rebuilds the Id index, re-sorts, refreshes everything, then shows a summary
                    // with the counts of updated chapters and activities.
                    UpdateActivites.RunWorkerCompleted += (s2, e2) =>
                    {
                        Variables.ActivityIndex.Clear();
                        //Creo el nuevo indice
                        foreach (Activity ac in proyect.AllActivites)
                        {
                            if (!Variables.ActivityIndex.ContainsKey(ac.Id))
                            {
                                Variables.ActivityIndex.Add(ac.Id, ac);
                            }
                        }

                        pb.Close();
                        proyect.SortedActivites = pn_gantt.TopologicalSort();
                        UpdateActivity(null, "ALL");
                        pn_gantt.Actualizar_panel(true, null);
                        Variables.Processing = false;
                        // The summary separators are 70 and 50 dashes wide.
                        string Nduped_txt = Lanravio.Properties.Resources.Dialog_Update_Project_Results_Cap + "\n\n";
                        Nduped_txt = Nduped_txt + new string('-', 70) + "\n";
                        Nduped_txt = Nduped_txt + Lanravio.Properties.Resources.Dialog_Update_Project_Results_Text_1 + "\t\t";
                        Nduped_txt = Nduped_txt + Lanravio.Properties.Resources.Dialog_Update_Project_Results_Text_2 + " + " + (TotalToMatch - 1).ToString() + "\n";
                        Nduped_txt = Nduped_txt + new string('-', 70) + "\n";
                        Nduped_txt = Nduped_txt + Lanravio.Properties.Resources.Dialog_Update_Project_Results_Text_3 + "\n";
                        Nduped_txt = Nduped_txt + "\t• " + Lanravio.Properties.Resources.Dialog_Update_Project_Results_Text_4 + "\t" + (Cont_Updated_Chapters).ToString() + "\n";
                        Nduped_txt = Nduped_txt + "\t• " + Lanravio.Properties.Resources.Dialog_Update_Project_Results_Text_5 + "\t" + (Cont_Updated_Actvities).ToString() + "\n";
                        Nduped_txt = Nduped_txt + new string('-', 50) + "\n";
                        Nduped_txt = Nduped_txt + Lanravio.Properties.Resources.Dialog_Update_Project_Results_Text_6 + "\t" + (Cont_Updated_Chapters + Cont_Updated_Actvities).ToString() + "\n";
                        Nduped_txt = Nduped_txt + new string('-', 50) + "\n";
                        MessageBox.Show(Nduped_txt, Lanravio.Properties.Resources.Dialog_Update_Project_Results_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                    };
                    UpdateActivites.RunWorkerAsync();
                    return;
                }
                // Old root children queued here are removed only after a REPLACE import finishes.
                List<GridTreeNode> ToDelete = new List<GridTreeNode>();
                // Parsed as (AT with more than one activity) or REPLACE, so REPLACE proceeds for
                // any count.
                if (Action == "AT" && DDActivity.Count > 1 || Action == "REPLACE")
                {
                    // For S10 files the first activity stays first and the rest are sorted by Id
                    // as strings. Example: "2", "10", "1" become "1", "10", "2".
                    if (Variables.ImportFileType == "S10")
                    {
                        DDActivity = DDActivity.Take(1).Concat(DDActivity.Skip(1).OrderBy(x => x.Id)).ToList();
                    }

                    // In a merge, imported levels are matched to project levels by Position and by
                    // ID equal to the imported OriginalID.
                    if (ImportedProjectFromMergeProject!= null)
                    {
                        foreach (DLevel level in ImportedProjectFromMergeProject.Levels)
                        {
                            bool check = false;
                            foreach (DLevel lvl in proyect.Levels)
                            {
                                // On a match, imported activities that referenced the imported
                                // level are pointed at the project's level.
                                if (lvl.Position == level.Position && lvl.ID == level.OriginalID)
                                {
                                    check = true;
                                    for (int j = 0; j < DDActivity.Count; j++)
                                    {
                                        if (DDActivity[j].Fromlevel == level)
                                        {
                                            DDActivity[j].Fromlevel = lvl;
                                        }
                                    }
                                    break;
                                }
                            }
                            // An unmatched imported level is added to the project as it is.
                            if (!check)
                            {
                                proyect.Levels.Add(level);
                            }
                        }

                        // SubRelations is replaced by a new dictionary holding the imported
                        // entries, and imported process relations are appended to any existing
                        // list.
                        proyect.SubRelations = new Dictionary<Relation, List<Relation>>();
                        {
                            foreach (KeyValuePair<Relation, List<Relation>> Rel in ImportedProjectFromMergeProject.SubRelations)
                            {
                                proyect.SubRelations.Add(Rel.Key, Rel.Value);
                            }
                            if (ImportedProjectFromMergeProject.ProcessRelations != null)
                            {
                                if (proyect.ProcessRelations == null)
                                {
                                    proyect.ProcessRelations = new List<Relation>();
                                }
                                proyect.ProcessRelations.AddRange(ImportedProjectFromMergeProject.ProcessRelations);
                            }
                        }
                    }

                    // tr will hold the imported root in the REPLACE case.
                    ActivityNode tr = null; 
                    Lock();
                    // REPLACE keeps the project's first root row, queues its current children for
                    // deletion, and lets the first imported activity's Id, name and description
                    // overwrite that root. Imported children of that activity are re-parented to
                    // the kept root.
                    if (Action == "REPLACE")
                    {
                        InitialSelectedTreeNode = treeGrid.InternalGrid.RootNodes[0];
                        foreach (GridTreeNode gr in InitialSelectedTreeNode.ChildNodes)
                        {
                            ToDelete.Add(gr);
                        }
                        tr = DDActivity[0];
                        DDActivity.RemoveAt(0);
                        foreach (ActivityNode an in DDActivity)
                        {
                            if (an.Parent == tr)
                            {
                                an.Parent = (ActivityNode)InitialSelectedTreeNode.Item;
                            }
                        }
                        // The imported root's Id is removed from the index, since the kept root
                        // takes it.
                        Variables.ActivityIndex.Remove(tr.Id);
                        proyect.Activities.First.Value.Id = tr.Id;
                        proyect.Activities.First.Value.Name = tr.Name;
                        proyect.Activities.First.Value.Description = tr.Description;

                    }

                    BackgroundWorker bwDD = new BackgroundWorker() { WorkerReportsProgress = true };
                    // Maps an activity's GlobalId to the grid node created for it, so children can
                    // be attached under their parent's node.
                    Dictionary<int, GridTreeNode> tHash = new Dictionary<int, GridTreeNode>();
                    DialogoProgreso dpDD = new DialogoProgreso(Lanravio.Properties.Resources.Processing_file + " " + Variables.ImportFileType, Lanravio.Properties.Resources.Importing_Activities, false) 
                    { ReportaProgreso = false }; dpDD.SetOwner();
                    dpDD.Show();
                    // Local count of activity lines for the progress text; the ProgressChanged
                    // handler below increments it.
                    int cont = 1;
                    // Runs on the worker thread. It adds IFC models, then every imported activity
                    // in list order, then every collected relation, each handed to the UI thread
                    // with the PasteDone handshake.
                    bwDD.DoWork += (s, e) =>
                    {
                        //Proceso para fed updated
                        Dictionary<string, string> map_replaced_mdedelid = new Dictionary<string, string>();
                        // For a REPLACE from another project, non-federated models are removed
                        // first, on the UI thread.
                        if (ImportedProjectFromMergeProject != null)
                        {
                            if(Action == "REPLACE")
                            {
                                Application.Current.Dispatcher.Invoke(() => {
                                    for (int i = proyect.IFCModels.Count - 1; i >= 0; i--)
                                    {
                                        if (!proyect.IFCModels[i].IsFederated)
                                        {
                                            proyect.IFCModels.RemoveAt(i);
                                        }
                                    }
                                }, System.Windows.Threading.DispatcherPriority.Input);
                            }

                            // Imported non-federated models whose Name is not in the project get a
                            // new global id. The old-to-new id pair is kept so quantity links can
                            // be remapped below.
                            foreach (IFCModel model in ImportedProjectFromMergeProject.IFCModels)
                            {
                                if (!model.IsFederated && !proyect.IFCModels.Any(x => x.Name == model.Name))
                                {
                                    string olt = model.Id;
                                    model.Id = Variables.NextGlobalId(-1).ToString();
                                    map_replaced_mdedelid.Add(olt, model.Id);
                                    // Model reports do not wait for PasteDone; the progress
                                    // handler adds the file when it handles the report.
                                    bwDD.ReportProgress((int)0, model);
                                }
                            }
                        }

                        int i;
                        double fc = 100d / (double)DDActivity.Count;

                        double stepforklessdownload = 0;
                        Lock();
                        List<Relation> Relations = new List<Relation>();
                        if (proyect.ProcessRelations != null)
                        {
                            Relations.AddRange(proyect.ProcessRelations);
                        }
                        // Variables.IsImportingDataBase stays set until the last two items.
                        // Example: with 10 items it is cleared when i reaches 8.
                        Variables.IsImportingDataBase = true;
                        for (i = 0; i < DDActivity.Count; i++)
                        {
                            ActivityNode item = DDActivity[i];
                            // Non-final activities with no children are skipped, so empty chapters
                            // are not imported.
                            if (item.IsFinal || item.Childrens.Count != 0)
                            {
                                Lock();
                                PasteDone = false;
                                if (i >= DDActivity.Count - 2)
                                {
                                    Variables.IsImportingDataBase = false;
                                }
                                // With AT, imported roots are placed under the selected activity.
                                if (Action == "AT" && item.Parent == null)
                                {
                                    item.Parent = (ActivityNode)InitialSelectedTreeNode.Item;
                                }
                                // Relations are collected before the children list is cleared. For
                                // processes, only sub-activity successors that leave the process
                                // are kept.
                                Relations.AddRange(item.Successors);

                                if (item.IsProcess)
                                {
                                    foreach (Activity child in item.SubActivities)
                                    {
                                        for (int j = 0; j < child.Successors.Count; j++)
                                        {
                                            if (!child.Successors[j].ToActivity.IsSubActivity) { Relations.Add(child.Successors[j]); }
                                        }
                                    }
                                }
                                item.Childrens.Clear();
                                item.ChildCount = 0;    // Each child re-added below counts itself again

                                //Volver a colocar soportes.
                                if (ImportedProjectFromMergeProject != null)
                                {
                                    // Every imported quantity is marked broken, and its model id
                                    // is replaced when that model was added under a new id.
                                    foreach (PropertyItemAssignment p in item.Quantities)
                                    {
                                        p.IsBroken = true;
                                        if (p.PropertyItem != null && p.PropertyItem.ModelId != null && map_replaced_mdedelid.ContainsKey(p.PropertyItem.ModelId))
                                        {
                                            p.PropertyItem.ModelId = map_replaced_mdedelid[p.PropertyItem.ModelId];
                                        }
                                    }
                                }

                                // XBNode adds the row synchronously on the UI thread, so the
                                // report below only logs progress.
                                XBNode(item);
                                // Each report waits for PasteDone before the next item.
                                bwDD.ReportProgress((int)stepforklessdownload, item);
                                stepforklessdownload += fc;
                                while (PasteDone == false)
                                {
                                    Thread.Sleep(50);
                                }
                            }
                        }
                        Variables.IsImportingDataBase = false;

                        // Proceso de creación de relaciones
                        fc = 100d / (double)Relations.Count;
                        // With no relations the step becomes infinite, but the loop body below
                        // never runs.
                        stepforklessdownload = 0;
                        Lock();
                        for (i = 0; i < Relations.Count; i++)
                        {
                            PasteDone = false;
                            bwDD.ReportProgress((int)stepforklessdownload, Relations[i]);
                            stepforklessdownload += fc;
                            while (PasteDone == false)
                            {
                                Thread.Sleep(25);
                            }
                        }
                        Unlock();

                        // Adds an activity's row on the UI thread under the node already created
                        // for its parent, or under the selected node when the parent has none. A
                        // parent must therefore come earlier in the list than its children, or the
                        // child lands under the selected node.
                        void XBNode(ActivityNode actnode)
                        {
                            // Looks up the parent's grid node by GlobalId in tHash.
                            GridTreeNode grid = actnode.Parent != null &&  tHash.TryGetValue(actnode.Parent.GlobalId, out GridTreeNode v)? v : InitialSelectedTreeNode;
                            try
                            {
                                // Add is called with refresh false, and the returned node is
                                // stored under the activity's GlobalId; an activity already in
                                // tHash is not added twice.
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    Lock();
                                    if (!tHash.ContainsKey(actnode.GlobalId))
                                    {
                                        tHash.Add(actnode.GlobalId, Add(grid, actnode, false, false));
                                        if (actnode.IsFinal && Variables.IsCostsDataBase)
                                        {
                                            actnode.forcedStart = null;
                                        }
                                    }
                                }), System.Windows.Threading.DispatcherPriority.Render);
                            }
                            finally
                            {
                                Unlock();
                            }
                        }
                    };
                    // Runs on the UI thread for the import worker. The type of UserState selects
                    // whether it logs an activity, creates a relation, shows a text line or adds
                    // an IFC model.
                    bwDD.ProgressChanged += (s, e) =>
                    {
                        ActivityNode actnode;
                        if (e != null && e.UserState != null)
                        {
                            // Activity reports only write the progress line, because XBNode has
                            // already added the row.
                            if (e.UserState is ActivityNode node) 
                            {
                                actnode = node;
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    cont++;
                                    string txt = Lanravio.Properties.Resources.Adding_activity +" - "+cont.ToString("N0")+" / "+DDActivity.Count.ToString("N0");
                                    txt = txt+" - (" + ((double)cont / (double)DDActivity.Count).ToString("P2") + ") - " + actnode.TempId;
                                    dpDD.agragar_linea(txt);
                                    dpDD.ReportarProgreso(e.ProgressPercentage);
                                }), System.Windows.Threading.DispatcherPriority.Input);
                            } 
                            else if (e.UserState is Relation rel)
                            {
                                // The relation is created in the Gantt with the true flag, and the
                                // line is written to the dialog held in the field p.
                                p.agragar_linea(Lanravio.Properties.Resources.Adding_relation_From + " " + rel.FromActivity.Id + " " + Lanravio.Properties.Resources.To + " " + rel.ToActivity.Id);
                                pn_gantt.Crear_relacion(rel, true);
                                dpDD.ReportarProgreso(e.ProgressPercentage);
                            }else if (e.UserState is string txti_ )
                            {
                                dpDD.agragar_linea(txti_);
                            }
                            else if (e.UserState is IFCModel model)
                            {
                                // Adds the model file to the project, passing the model's Embedded
                                // flag.
                                dpDD.agragar_linea(Lanravio.Properties.Resources.Adding_model + ": " + model.Name);
                                proyect.AddIFCFile(model, model.Embedded);
                            }
                        }

                        // Setting PasteDone releases the waiting worker, whatever the report type.
                        PasteDone = true;
                    };

                    // Runs on the UI thread after the worker finishes. It removes old rows for
                    // REPLACE, applies imported Ids, rebuilds indexes and chapter resource lists,
                    // refreshes the views, and handles costs-database quantities and REPLACE
                    // baselines.
                    bwDD.RunWorkerCompleted += (s, e) =>
                    {
                        Variables.ActivityIndex.Clear();
                        //Creo el nuevo indice
                        foreach (Activity ac in proyect.AllActivites)
                        {
                            if (!Variables.ActivityIndex.ContainsKey(ac.Id))
                            {
                                Variables.ActivityIndex.Add(ac.Id, ac);
                            }
                        }
                        dpDD.Close();
                        // The old children of the kept root are removed only now, after the
                        // imported rows exist.
                        if(Action == "REPLACE" && ToDelete.Count > 0)
                        {
                            foreach(GridTreeNode gtd in ToDelete)
                            {
                                Remove(gtd);
                            }
                        }
                        Unlock();
                        // An activity with a TempId takes it as its Id unless that Id is already
                        // in the index. Example: TempId "02.01" is applied only if no activity
                        // already has Id "02.01".
                        foreach (Activity ac in proyect.AllActivites.Where(x=>x.TempId!=null))
                        {
                            if (!Variables.ActivityIndex.ContainsKey(ac.TempId))
                            {
                                ac.Id = ac.TempId;
                            }
                        }
                        //Creo el nuevo indice
                        Variables.ActivityIndex.Clear();
                        foreach (Activity ac in proyect.AllActivites)
                        {
                            if (!Variables.ActivityIndex.ContainsKey(ac.Id))
                            {
                                Variables.ActivityIndex.Add(ac.Id, ac);
                            }
                        }

                        //Actualiza los recursos asociados a los chapters
                        foreach (Chapter ch in proyect.Chapters)
                        {
                            foreach (Resource res in ch.Resources)
                            {
                                res.Activities.Clear();
                            }
                        }
                        Resource act_res = new Resource();
                        foreach (Activity ac in proyect.AllActivites.Where(x => x.IsFinal))
                        {
                            foreach (ActivityResource acc in ac.Resources)
                            {
                                proyect.Chapters.FirstOrDefault(x => x.ID == acc.Resource.Chapter).Resources.
                                    FirstOrDefault(y => y.ID == acc.Resource.ID)?.Activities.Add(ac);
                            }
                        }
                        // The topological order, the Gantt, the expand state and the callback
                        // follow the Id changes.
                        proyect.SortedActivites = pn_gantt.TopologicalSort();
                        pn_gantt.Actualizar_panel(true, null);
                        treeGrid.ExpandAllNodes();
                        LoadCompleteActivities?.Invoke(true);
                        // The merged relation lists are cleared once the import is done.
                        proyect.SubRelations = null; proyect.ProcessRelations = null;
                        // Selection of the last imported child and then of the first imported
                        // activity is attempted, and exceptions are ignored.
                        try
                        {
                            GridTreeNode LastChildTreeNode = InitialSelectedTreeNode.ChildNodes.Count > 0 ? InitialSelectedTreeNode.ChildNodes.Last() : InitialSelectedTreeNode;
                            RefreshGrid(InitialSelectedTreeNode, LastChildTreeNode);
                            FinalSelectedTreeNode = treeGrid.InternalGrid.Nodes.FirstOrDefault(x => ((Activity)x.Item).Id == DDActivity.First().Id);
                            RefreshGrid(FinalSelectedTreeNode);
                        }
                        catch
                        {}
                        // For a costs database the user chooses whether imported quantities are
                        // kept.
                        if (Variables.IsCostsDataBase)
                        {
                            var MB = MessageBox.Show(Lanravio.Properties.Resources.DB_Import_Quantities_Text_1,
                                Lanravio.Properties.Resources.DB_Import_Quantities_Cap,
                                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes, MessageBoxOptions.DefaultDesktopOnly);
                            // No clears quantities and progress of every imported final activity,
                            // writing a progress line on every fifth index.
                            if (MB == MessageBoxResult.No)
                            {
                                for (int i = 0; i < DDActivity.Count; i++)
                                {
                                    if (DDActivity[i].IsFinal)
                                    {
                                        if (i % 5 == 0)
                                        {
                                            Application.Current.Dispatcher.Invoke(new Action(() =>
                                            {
                                                dpDD.agragar_linea("Updating item: " + DDActivity[i].TempId + "\t(" + ((double)i / (double)DDActivity.Count()).ToString("P2") + ")");
                                            }), System.Windows.Threading.DispatcherPriority.Input);
                                        }
                                        DDActivity[i].Quantities.Clear();
                                        DDActivity[i].Tpcexecuted = 0;
                                    }
                                }
                            }else
                            {
                                // Yes keeps the quantities and calls Redistribute_TpcExecuted on
                                // every imported final activity.
                                for (int i2 = 0; i2 < DDActivity.Count; i2++)
                                {
                                    if (DDActivity[i2].IsFinal)
                                    {
                                        DDActivity[i2].Redistribute_TpcExecuted();
                                    }
                                }
                            }
                        }

                        // REPLACE clears all baselines and controls and hides the baseline in the
                        // Gantt.
                        if (Action == "REPLACE")
                        {
                            proyect.BaseLines.Clear();
                            proyect.Controls.Clear();
                            Variables.Gantt_Show_BaseLine = false;
                            pn_gantt.HiddeBaseLine();
                        }

                        // Listeners get "ALL" first, then "Graph", "Budget", "CompleteBudget" and
                        // "UpdateDDBB"; the federation update in a merge runs in between.
                        UpdateActivity(null, "ALL");
                        if (ImportedProjectFromMergeProject != null)
                        {
                            proyect.UpdateFederation(true);
                        }
                        UpdateActivity(null, "Graph");
                        UpdateActivity(null, "Budget");
                        UpdateActivity(null, "CompleteBudget");
                        UpdateActivity(null, "UpdateDDBB");
                        Variables.Processing = false;
                    };
                    bwDD.RunWorkerAsync();
                }
            }
        }
        /// <summary>
        /// Calls UpdateNodeGaps on each root activity only.
        /// </summary>
        public void UpdateProyect()
        {
            foreach (ActivityNode node in proyect.Activities)
            {
                node.UpdateNodeGaps();
            }
        }

        /// <summary>
        /// Collects final activities in pre-order into L and returns it. The item itself is
        /// included if final. Example: C &gt; [a, D &gt; [b]] gives [a, b].
        /// </summary>
        internal static List<Activity> GetFinalDescendants(Activity item, List<Activity> L)
        {
            if (item.IsFinal)
            {
                L.Add(item);
            }
            foreach (ActivityNode child in ((ActivityNode)item).Childrens)
            {
                GetFinalDescendants(child, L);
            }
            return L;
        }

        /// <summary>
        /// LockUpdate as it was at the last Lock call.
        /// </summary>
        private bool t_lock = false;
        /// <summary>
        /// Locks the updates on the panel whatever Gantt or Treegrid
        /// </summary>
        public void Lock()
        {
            // Lock records the previous value and sets LockUpdate.
            t_lock = LockUpdate;
            LockUpdate = true;
        }

        /// <summary>
        /// Unlocks the updates on the panels
        /// </summary>
        public void Unlock()
        {
            // The recorded value is overwritten at once, so after any Unlock LockUpdate is false.
            // Example: Lock(); Lock(); Unlock(); leaves it false even though the outer Lock has
            // not been released.
            LockUpdate = t_lock;
            LockUpdate = false;
        }

        /// <summary>
        /// Close the  child clidows
        /// </summary>
        public void Cerrar()
        {
            // Closes the import dialog.
            ActivityImport.Close();
        }

        /// <summary>
        /// res is optional and defaults to null.
        /// </summary>
        public delegate void SelectedActivityHandler(Activity Activity, Resource res = null);
        /// <summary>
        /// Update true marks a general notification after a batch.
        /// </summary>
        public delegate void RemoveActivityHandler(Activity Activity, bool Update);
        public delegate void RemoveActivityGroupHandler(List<Activity> activities);
        /// <summary>
        /// Activity and Property may both be null for a general refresh.
        /// </summary>
        public delegate void UpdateActivityHandler(Activity Activity, string Property);
        /// <summary>
        /// reindex and refresh are passed unchanged from the creating method.
        /// </summary>
        public delegate void NewActivityHandler(ActivityNode Activity, bool reindex, bool refresh);

        /// <summary>
        /// Detaches PCA from every activity returned by DepthFirstOrder. With no project set it
        /// does nothing.
        /// </summary>
        public void Desvincular()
        {
            if (proyect!=null)
            {
                List<Activity> nodos = proyect.DepthFirstOrder();
                for (int i = 0; i < nodos.Count; i++)
                {
                    nodos[i].PropertyChanged -= PCA;
                }
            }
        }

        /// <summary>
        /// Pre-order search for the row whose activity Index is one less than an's, that is, the
        /// row just above. Example: Index 7 finds the row at Index 6; Index 1 finds nothing and
        /// returns null.
        /// </summary>
        public GridTreeNode FindPrevious(ActivityNode an, GridTreeNode parent = null)
        {
            List<GridTreeNode> lis;
            if (parent == null)
            {
                lis = treeGrid.InternalGrid.RootNodes;
            }
            else
            {
                lis = parent.ChildNodes;
            }
            GridTreeNode UltimatetN = null;
            for (int i = 0; i < lis.Count && UltimatetN == null; i++)
            {
                // Index is compared, not reference, so the result depends on the current
                // numbering.
                if (((Activity)lis[i].Item).Index == (an.Index - 1))
                {
                    return lis[i];
                }
                UltimatetN = FindPrevious(an, lis[i]);
            }
            return UltimatetN;
        }

        /// <summary>
        /// Printing needs the save permission; otherwise a trial or license message is shown,
        /// depending on Variables.Status, and validation is started again.
        /// </summary>
        private void ImprimirGANTT(object sender, RoutedEventArgs e)
        {
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2,
                        Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // ValidateLicense is called with false after the message, and the print is not
                // raised.
                MainWindow.ValidateLicense(false);
                return;
            }
            PrintEvent("GANTT");
        }

        /// <summary>
        /// Prepares the grid for printing. It scrolls to the top, sizes the grid to the Gantt's
        /// arranged height, sizes the control to the visible columns, and clears the selection.
        /// PrintEventComplete undoes these changes.
        /// </summary>
        public void PrintEventPrepare()
        {
            // Scroll position, height and selection are saved for PrintEventComplete.
            prevScroll = ((ScrollControl)treeGrid.InternalGrid).VScrollBar.Value;
            ((ScrollControl)treeGrid.InternalGrid).VScrollBar.Value = 0;
            prevHeight = ((FrameworkElement)treeGrid.InternalGrid).ActualHeight;
            ((FrameworkElement)treeGrid.InternalGrid).Height = pn_gantt.ArrangeHeight;
            // The width adds column widths to 2 until it exceeds the grid's width, keeping the
            // column that crossed. Example: widths 100, 150, 80 and 200 on a 300-wide grid give
            // 102, 252, then 332, and the loop stops.
            double ramann = 1;
            Width = 2;
            foreach (GridTreeColumn col in treeGrid.Columns)
            {
                Width += ramann * col.Width;
                //Oculta la columna de control
                if (Width > ((FrameworkElement)treeGrid).ActualWidth) { break; }
            }
            // The width is at least the sum of the first three columns, which are the frozen ones.
            // In the example, max(332, 330) is 332.
            Width = Math.Max(Width, ramann*(treeGrid.Columns[0].Width + treeGrid.Columns[1].Width + treeGrid.Columns[2].Width));
            ((FrameworkElement)treeGrid).VerticalAlignment = VerticalAlignment.Top;
            // The selected activity is remembered and then unselected in both the Gantt and the
            // grid.
            prevActivity = treeGrid.SelectedNode==null ? null : (Activity)((GridTreeNode)treeGrid.SelectedNode).Item;
            pn_gantt.Seleccionar_actvidad(null);
            treeGrid.SelectedNodes.Clear();
        }

        /// <summary>
        /// Restores what PrintEventPrepare changed. The height goes back to automatic, and the
        /// selection, scroll and alignment are restored.
        /// </summary>
        public void PrintEventComplete()
        {
            ((FrameworkElement)treeGrid.InternalGrid).Height = Double.NaN;
            pn_gantt.Seleccionar_actvidad(prevActivity);
            ((ScrollControl)treeGrid.InternalGrid).VScrollBar.Value = prevScroll;
            ((FrameworkElement)treeGrid).VerticalAlignment = VerticalAlignment.Stretch;
            // The grid is arranged with the saved height through BeginInvoke, so this runs after
            // this method has returned.
            Application.Current.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            new Action(() =>
            {
                ((UIElement)treeGrid.InternalGrid).Arrange(new Rect(new Size(((FrameworkElement)treeGrid.InternalGrid).ActualWidth, prevHeight)));
            }));
            // Setting Width to NaN returns the control to automatic width in WPF.
            Width = Double.NaN;
        }

        /// <summary>
        /// Values saved by PrintEventPrepare for PrintEventComplete.
        /// </summary>
        double prevHeight, prevScroll;
        Activity prevActivity;


        /// <summary>
        /// Keyboard shortcuts for the grid. They act only when no cell is being edited and a row is
        /// selected. The tests run in order and each match returns, so a combination with Shift has
        /// to be tested before the same key with Ctrl alone.
        /// </summary>
        public void TreeGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While editing, every key goes to the cell editor.
            if (treeGrid.InternalGrid.CurrentCell.IsEditing)
            {
                return;
            }
            //Ignoro los atajos si no tengo celdad seleccionada
            if ((GridTreeNode)treeGrid.SelectedNode == null) { return; }

            string txt = "";
            ActivityNode an; List<Activity> selectedActivities = GetSelectedActivities();

            an = ((ActivityNode)((GridTreeNode)treeGrid.SelectedNode).Item); //Nodo de Actividad
            if (an == null)
            {
                return;
            }
            // Ctrl+C, or Insert with either Ctrl key, copies the selection.
            if (e.Key == Key.C || e.Key == Key.Insert)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    Copy(null, null);
                    return;
                }
            }
            //Control + Shist + V
            if ((e.Key == Key.V
                && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                ) || (e.Key == Key.Insert)
                && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightShift)
                ))
            {
                // By operator precedence this branch also matches Insert with Left Ctrl or Right
                // Shift. Ctrl+Insert has already returned above, so Right Shift+Insert pastes
                // costs here as well as Ctrl+Shift+V.
                if (CopiedActivities.Count == 0)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Dialog_Paste_activity_None,
                                        Lanravio.Properties.Resources.Dialog_Paste_activity_Costs_Cap, MessageBoxButton.OK);
                    e.Handled = true;
                    return;
                }
                //Construir Texto
                txt = Lanravio.Properties.Resources.Dialog_Paste_activity_Costs_Text_2 +"\t[" + ((Activity)CopiedActivities.First().Item).Id + "]";
                txt = txt + "\n" + Lanravio.Properties.Resources.Dialog_Will_be_pasted_Text + "\t[" + an.Id + "]";
                txt = txt + "\n\n" + Lanravio.Properties.Resources.Dialog_Do_you_Want_to_continue;
                e.Handled = true;
                // The costs paste passes the string "Costs" as sender, and PasteOptions reads its
                // command name from that string.
                PasteOptions("Costs", null);
                return;
            }

            if (e.Key == Key.D
                && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                && (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) || (e.Key == Key.Insert)
                && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightShift)
                ))
            {
                // The Insert half of this test repeats the previous branch's, so Insert never
                // reaches it; only Ctrl+Shift+D pastes durations.
                if (CopiedActivities.Count == 0)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Dialog_Paste_activity_None,
                                        Lanravio.Properties.Resources.Dialog_Paste_activity_Durs_Cap, MessageBoxButton.OK);
                    e.Handled = true;
                    return;
                }

                e.Handled = true;
                PasteOptions("Durations", null);
                return;
            }
            //Control + D    
            if (e.Key == Key.D)
            {
                // Ctrl+D copies the selection and pastes it at once, after one confirmation.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    
                    Copy(null, null);
                    if (CopiedActivities.Count == 0)
                    {
                        MessageBox.Show(Lanravio.Properties.Resources.Dialog_Duplicate_Activities_Text_1,
                            Lanravio.Properties.Resources.Dialog_Duplicate_Activities_Cap, MessageBoxButton.OK);
                        e.Handled = true;
                        return;
                    }
                    txt = Lanravio.Properties.Resources.Dialog_Duplicate_Activities_Text_2 + " [" + an.Id + "]?";
                    if (CopiedActivities.Count > 1)
                    {
                        txt = txt + "\n" + Lanravio.Properties.Resources.Dialog_And_Others;
                    }

                    if (MessageBox.Show(txt, Lanravio.Properties.Resources.Dialog_Duplicate_Activities_Cap, MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        e.Handled = true;
                        return;
                    }
                    // Paste with a null event shows no second confirmation.
                    Paste(null, null);
                    return;
                }
            }
            //Control + V
            if ((e.Key == Key.V && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))) 
                || (e.Key == Key.Insert) && (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightShift)))
            {
                // Ctrl+Shift+V and Insert were handled above, so in practice only Ctrl+V reaches
                // this branch.
                if (CopiedActivities.Count == 0)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Dialog_Paste_activity_None, Lanravio.Properties.Resources.Dialog_Paste_activities_All_Cap, MessageBoxButton.OK);
                    e.Handled = true;
                    return;
                }
                txt = Lanravio.Properties.Resources.Dialog_Paste_activities_All_Text_1 +" [" + ((Activity)CopiedActivities.First().Item).Id + "]?";
                if (CopiedActivities.Count > 1)
                {
                    txt = txt + "\n" + Lanravio.Properties.Resources.Dialog_And_Others;
                }
                if (MessageBox.Show(txt,
                    Lanravio.Properties.Resources.Dialog_Paste_activities_All_Cap, MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    e.Handled = true;
                    return;
                }
                // Confirmation already happened here, so Paste is called with null.
                Paste(null, null);
                return;
            }
            //Suprimir
            if (e.Key == Key.Delete)
            {
                // Ctrl+Delete runs the delete command, then sends the "ActivityResources"
                // notification.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    MenuItem_Remove_Click(null, null);
                    e.Handled = true;
                    UpdateActivity(null, "ActivityResources");
                    return;
                }
            }
            //Control + ↑ y ↓
            if (e.Key == Key.Up)
            {
                // Ctrl+Shift+Up and Ctrl+Shift+Down are consumed with no action, before the
                // Ctrl+Up and Ctrl+Down move commands are tested.
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        e.Handled = true;
                        return;
                    }
                } 
            }
            if (e.Key == Key.Down)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        e.Handled = true;
                        return;
                    }
                } 
            }
            // Ctrl+Up and Ctrl+Down move the row among its siblings.
            if (e.Key == Key.Up)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    MenuItem_Up_Click(null, null);
                    e.Handled = true;
                    return;
                }
            }
            if (e.Key == Key.Down)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    MenuItem_Down_Click(null, null);
                    e.Handled = true;
                    return;
                }
            }

            //Control + i
            if (e.Key == Key.I)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    txt = Lanravio.Properties.Resources.Dialog_Insert_Activity_Text_1 +": [" + selectedActivities.Last().Id + "]?";
                    if (MessageBox.Show(txt, Lanravio.Properties.Resources.Dialog_Insert_Activity_Cap, MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        e.Handled = true;
                        return;
                    }
                    MenuItem_Insert_After_Click(null, null);
                    e.Handled = true;
                    return;
                }
            }
            //Control + a
            if (e.Key == Key.A)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    txt = Lanravio.Properties.Resources.Dialog_Add_New_Activity_Text_1;
                    if (MessageBox.Show(txt, Lanravio.Properties.Resources.Dialog_Add_New_Activity_Cap, MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        e.Handled = true;
                        return;
                    }
                    MenuItem_Add_Click(null, null);
                    e.Handled = true;
                    return;
                }
            }
            //Control + L
            if (e.Key == Key.L)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl+L inserts a level; the menu handler asks for its own confirmation.
                    MenuItem_Insert_Level_Click(null, null);
                    e.Handled = true;
                    return;
                }
            }
            //Control + ←
            if (e.Key == Key.Left)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl+Left outdents and Ctrl+Right indents the selected row.
                    if (!treeGrid.InternalGrid.CurrentCell.IsEditing)
                    {
                        MenuItem_Level_Up_Click(null, null);
                        e.Handled = true;
                        return;
                    }
                }
            }
            //Control + →
            if (e.Key == Key.Right)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (!treeGrid.InternalGrid.CurrentCell.IsEditing)
                    {
                        MenuItem_Level_Down_Click(null, null);
                        e.Handled = true;
                        return;
                    }
                }
            }
            //Control + M
            if (e.Key == Key.M)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl+M needs a selection and a confirmation before wrapping the row in a new
                    // level.
                    if (selectedActivities.Count == 0)
                    {
                        MessageBox.Show(Lanravio.Properties.Resources.Dialog_Move_to_New_Level_Text_1, 
                            Lanravio.Properties.Resources.Dialog_Move_to_New_Level_Cap, MessageBoxButton.OK);
                        e.Handled = true;
                        return;
                    }
                    txt = Lanravio.Properties.Resources.Dialog_Move_to_New_Level_Text_2 + " [" + selectedActivities.Last().Id + "] ";
                    txt = txt + Lanravio.Properties.Resources.Dialog_Move_to_New_Level_Text_3;
                    if (MessageBox.Show(txt, Lanravio.Properties.Resources.Dialog_Move_to_New_Level_Cap, MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        e.Handled = true;
                        return;
                    }

                    MenuItem_Click_Move_To_New_Level(null, null);
                    e.Handled = true;
                    return;
                }
            }
            //Control + T
            if (e.Key == Key.T)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Ctrl+T turns the selected final activity into a level; the command asks for
                    // confirmation.
                    MenuItem_Click_Transform_Into_Level(null, null);
                    e.Handled = true;
                    return;
                }
            }
            //Desactiva el final de la Tabla
            if (e.Key == Key.Right
                && !treeGrid.InternalGrid.CurrentCell.IsEditing
                && treeGrid.InternalGrid.CurrentCell.ColumnIndex == treeGrid.InternalGrid.Columns.Count)
            {
                // Right is swallowed in the column numbered Columns.Count, so the caret cannot
                // move past it.
                e.Handled = true;
                return;
            }
            // Left is swallowed in column 2, so the caret cannot move left from there.
            if (e.Key == Key.Left 
                && !treeGrid.InternalGrid.CurrentCell.IsEditing
                && treeGrid.InternalGrid.CurrentCell.ColumnIndex == 2
                )
                {
                e.Handled = true;
            }

        }
        /// <summary>
        /// Menu command that copies the current selection and pastes it at once at the selected
        /// row, after one confirmation.
        /// </summary>
        private void Duplicate(object sender, RoutedEventArgs e)
        {
            ActivityNode actnode = (ActivityNode)((GridTreeNode)treeGrid.SelectedNode).Item;
            if (actnode == null)
            {
                return;
            }
            Copy(null, null);
            if (CopiedActivities.Count == 0)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Duplicate_Activities_Text_1,
                    Lanravio.Properties.Resources.Dialog_Duplicate_Activities_Cap, MessageBoxButton.OK);
                e.Handled = true;
                return;
            }
            string txt = Lanravio.Properties.Resources.Dialog_Duplicate_Activities_Text_2 + " [" + actnode.Id + "]?";
            if (CopiedActivities.Count > 1)
            {
                txt = txt + "\n" + Lanravio.Properties.Resources.Dialog_And_Others;
            }
            if (MessageBox.Show(txt, Lanravio.Properties.Resources.Dialog_Duplicate_Activities_Cap, MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                e.Handled = true;
                return;
            }
            // Paste with a null event skips its own confirmation.
            Paste(null, null);
            e.Handled = true;
        }

        /// <summary>
        /// Captures the selected rows and the relations among them for Paste. A level is copied
        /// only if at least one of its direct children is also selected; final activities are
        /// always copied.
        /// </summary>
        private void Copy(object sender, RoutedEventArgs e)
        {
            if (treeGrid.SelectedNode != null)
            {
                CopiedActivities.Clear();
                CopiedRelations.Clear();
                List<Activity> selected = new List<Activity>();
                for (int i = 0; i < treeGrid.SelectedNodes.Count; i++)
                {
                    // Example: selecting chapter C alone copies nothing, and the duplicate command
                    // reports that; selecting C together with its child a copies both.
                    if (!((ActivityNode)treeGrid.SelectedNodes[i].Item).IsFinal)
                    {
                        int cont = 0;
                        for (int j = 0; j < treeGrid.SelectedNodes[i].ChildNodes.Count; j++)
                        {
                            if (treeGrid.SelectedNodes.Contains(treeGrid.SelectedNodes[i].ChildNodes[j]))
                            {
                                cont++;
                            }
                        }
                        if (cont == 0)
                        {
                            continue;
                        }
                    }
                    // selected mirrors the copied activities and is used below to decide which
                    // relations to keep.
                    CopiedActivities.Add(treeGrid.SelectedNodes[i]);
                    selected.Add((Activity)treeGrid.SelectedNodes[i].Item);
                }
                Activity aca;
                foreach (GridTreeNode tn in CopiedActivities)
                {
                    aca = (Activity)tn.Item;
                    for (int j = 0; j < aca.Successors.Count; j++)
                    {
                        // A successor is kept when its target, or the process that contains its
                        // target, was copied. Contains prevents duplicates.
                        if (selected.Contains(aca.Successors[j].ToActivity) || selected.Contains(aca.Successors[j].ToActivity.ParentProcess))
                        {
                            if (!CopiedRelations.Contains(aca.Successors[j]))
                            {
                                CopiedRelations.Add(aca.Successors[j]);
                            }
                        }
                    }
                    if (aca.IsProcess)
                    {
                        foreach (Activity child in aca.SubActivities)
                        {
                            for (int j = 0; j < child.Successors.Count; j++)
                            {
                                if ( selected.Contains(child.Successors[j].ToActivity.ParentProcess) || selected.Contains(child.Successors[j].ToActivity))
                                {
                                    if (!CopiedRelations.Contains(child.Successors[j]))
                                    {
                                        // For sub-activities of a copied process, only leader
                                        // relations that cross into a different process are kept.
                                        if (child.Successors[j].IsLeader || child.Successors[j].GroupLeader == child.Successors[j])
                                        {
                                            if (child.Successors[j].ToActivity.ParentProcess != child.Successors[j].FromActivity.ParentProcess)
                                            {
                                                CopiedRelations.Add(child.Successors[j]);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pastes the copied rows with a worker. Clones are created one at a time on the UI thread
        /// and mapped to their originals, then the copied relations are recreated between the
        /// clones.
        /// </summary>
        private void Paste(object sender, RoutedEventArgs e)
        {
            // A menu call, with a non-null event, checks the clipboard and asks for confirmation.
            // Keyboard and Duplicate calls pass null and skip both.
            if (e!= null)
            {
                if (CopiedActivities.Count == 0)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Dialog_Paste_activity_None, Lanravio.Properties.Resources.Dialog_Paste_activities_All_Cap, MessageBoxButton.OK);
                    e.Handled = true;
                    return;
                }

                string txt = Lanravio.Properties.Resources.Dialog_Paste_activities_All_Text_1 + " [" + ((Activity)CopiedActivities.First().Item).Id + "]";
                if (CopiedActivities.Count > 1)
                {
                    txt = txt + "\n" + Lanravio.Properties.Resources.Dialog_And_Others;
                }
                txt = txt + "?";

                if (MessageBox.Show(txt, Lanravio.Properties.Resources.Dialog_Paste_activities_All_Cap, MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    e.Handled = true;
                    return;
                }

            }

            //Entonces es un copia
            Map = new Dictionary<Activity, GridTreeNode>();
            // Map and ToSelect are fresh for every paste.
            ToSelect = null;
            // The progress dialog goes into the field p, which PasteReportProgress writes to and
            // closes.
            BackgroundWorker PasteWorker = new BackgroundWorker();
            p = new DialogoProgreso(Lanravio.Properties.Resources.Pasting_activities + " ...", Lanravio.Properties.Resources.Please_wait__this_operation_may_take_several_seconds, false)
            {ReportaProgreso = false};
            p.Show();
            p.SetOwner();
            PasteWorker.WorkerSupportsCancellation = false;
            PasteWorker.WorkerReportsProgress = true;
            PasteWorker.DoWork += new DoWorkEventHandler(PasteWork);
            PasteWorker.ProgressChanged += new ProgressChangedEventHandler(PasteReportProgress);
            PasteWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(PasteRunWorkerCompleted);
            PasteWorker.RunWorkerAsync();
        }
        /// <summary>
        /// Handshake flag shared by the paste, update and import workers. Each DoWork clears it
        /// before a report and spins until its ProgressChanged handler sets it.
        /// </summary>
        bool PasteDone = false;
        /// <summary>
        /// Maps each copied activity to the grid node of its pasted clone.
        /// </summary>
        Dictionary<Activity, GridTreeNode> Map;
        /// <summary>
        /// First pasted row, selected when the paste ends.
        /// </summary>
        GridTreeNode ToSelect;
        /// <summary>
        /// Progress dialog shared by the load, paste and import paths.
        /// </summary>
        private DialogoProgreso p;
        /// <summary>
        /// Copies only costs or only durations from the single copied activity into the selected
        /// one. The command name comes from a menu item's CommandParameter or, for keyboard calls,
        /// from the sender string.
        /// </summary>
        private void PasteOptions(object sender, RoutedEventArgs e)
        {
            // Exactly one copied activity is required.
            if (CopiedActivities.Count != 1)
            {
                MessageBox.Show(Lanravio.Properties.Resources.This_option_only_allows_pasting_one_activity, Lanravio.Properties.Resources.Paste_Options, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ActivityNode PasteInto = (ActivityNode)((GridTreeNode)treeGrid.SelectedNode).Item;
            if (PasteInto == null)
            {
                return;
            }
            ActivityNode copidata = (ActivityNode)CopiedActivities.FirstOrDefault()?.Item;
            if (copidata ==null)
            {
                return;
            }
            // Every return from here on calls Unlock first.
            Lock();
            string commandname;
            // A keyboard call passes a string, so the cast to MenuItem throws and the catch uses
            // sender.ToString(). Example: "Costs" gives the command name "Costs".
            try { commandname = ((MenuItem)sender).CommandParameter.ToString();}
            catch { commandname = sender.ToString(); }
            string notificationMessage = "";
            if (commandname == "Durations")
            {
                // Durations with different sub-activity counts ask for confirmation and then
                // proceed anyway.
                if (copidata.SubActivities.Count != PasteInto.SubActivities.Count)
                {
                    notificationMessage = Lanravio.Properties.Resources.Not_equal_number_of_Subactivities;
                    notificationMessage = notificationMessage +  "\n\n"+Lanravio.Properties.Resources.Dialog_Do_you_Want_to_continue;
                    if (MessageBox.Show(notificationMessage, Lanravio.Properties.Resources.Dialog_Pasta_Detail_Cap + " [" + commandname + "]", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        Unlock();
                        return;
                    }
                }
                else
                {
                    notificationMessage = Lanravio.Properties.Resources.Dialog_Pasta_Detail_Text_1 + " [" + commandname + "] " + Lanravio.Properties.Resources.From+":\n\t• [" + copidata.Id + "]";
                    notificationMessage = notificationMessage + "\n" + Lanravio.Properties.Resources.into+"\n\t• [" + PasteInto + "]";
                    if (MessageBox.Show(notificationMessage, Lanravio.Properties.Resources.Dialog_Pasta_Detail_Cap + " [" + commandname + "]", MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        Unlock();
                        return;
                    }
                }
            }
            // Costs and Durations call CloneInto with a different one of its middle flags set.
            // Costs then updates unit cost and budget; Durations rebuilds and redraws the process.
            if (commandname == "Costs")
            {
                notificationMessage = Lanravio.Properties.Resources.Dialog_Pasta_Detail_Text_1 + " [" + commandname + "] " + Lanravio.Properties.Resources.From + ":\n\t• [" + copidata.Id + "]";
                notificationMessage = notificationMessage + "\n" + Lanravio.Properties.Resources.into + "\n\t• [" + PasteInto + "]";
                if (MessageBox.Show(notificationMessage, Lanravio.Properties.Resources.Dialog_Pasta_Detail_Cap + " [" + commandname + "]", MessageBoxButton.YesNo) == MessageBoxResult.No)
                {
                    Unlock();
                    return;
                }
                // CloneInto copies from the copied activity into the selected one, and
                // UnitCostUpdated(true) follows before the budget notification.
                copidata.CloneInto(PasteInto, false, true, false, false);
                PasteInto.UnitCostUpdated(true);
                UpdateActivity(PasteInto, "CompleteBudget");
            }
            else if (commandname == "Durations")
            {
                // After cloning durations, the process is rebuilt and the activity redrawn, then
                // "Repeats" is announced.
                copidata.CloneInto(PasteInto, false, false, true, false);
                pn_gantt.Actualizar_proceso_v2(PasteInto, true, false);
                pn_gantt.Dibujar_actividad(PasteInto, true, true);
                UpdateActivity(PasteInto, "Repeats");
            }
            Unlock();
        }

        /// <summary>
        /// Invalidates the grid cells once the paste worker has finished.
        /// </summary>
        private void PasteRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ((VirtualizingCellsControl)treeGrid.InternalGrid).InvalidateCells();
        }

        /// <summary>
        /// Runs on the UI thread. Values up to 55 paste one activity; larger values, sent once as
        /// 60, recreate the relations and finish. PasteWork spreads activities over 0 to just under
        /// 50, for example 0, 12, 25 and 37 for four items.
        /// </summary>
        private void PasteReportProgress(object sender, ProgressChangedEventArgs e)
        {
            LockUpdate = true;
            // LockUpdate is held for each report and cleared at the end.
            if (e.ProgressPercentage <= 55)
            {
                ActivityNode an, crt;
                PasteDone = false;
                // The dialog value is doubled, so the activity phase fills about 0 to 98.
                p.ReportarProgreso(e.ProgressPercentage * 2);
                crt = (ActivityNode)e.UserState;
                p.agragar_linea(Lanravio.Properties.Resources.Pasting_Activity + ": " + crt.Id);
                // The clone keeps the original's Id, is filled by CloneInto and is marked final;
                // it becomes a level only if a later child is pasted under it.
                an = NewActivityNode(crt.Id);
                crt.CloneInto(an, true, false, false, true);
                crt.Visible = true;
                an.IsFinal = true;
                //Para Aquellos nodos que quedan vacíos se revisa que exista un nodo parenet.
                GridTreeNode TreeParent;
                // If the original's parent was already pasted, the clone goes under that parent's
                // clone, which becomes a non-final, expanded level with the parent's colour.
                // Nesting is therefore rebuilt only when a parent precedes its children in paste
                // order.
                if (crt.Parent != null && Map.ContainsKey(crt.Parent))
                {
                    ((ActivityNode)Map[crt.Parent].Item).IsFinal = false;
                    Map[crt.Parent].Expanded = true;
                    ((ActivityNode)Map[crt.Parent].Item).Color = crt.Parent.Color;
                    TreeParent = Add(Map[crt.Parent], an, true, true);
                }
                else//Agrego wn el nodo seleccionado
                {
                    // Otherwise the clone is added at the selected row, following Add's rules.
                    TreeParent = (GridTreeNode)treeGrid.SelectedNode;
                    TreeParent = Add(TreeParent, an, true, true);
                }
                // The mapping lets later children and the relation phase find this clone.
                Map.Add(crt, TreeParent);
                // The first pasted row is remembered for selection.
                if (ToSelect == null)
                {
                    ToSelect = TreeParent;
                }
                PasteDone = true;
            }
            else if (e.ProgressPercentage > 50)
            {
                // Each copied relation is rebuilt between the clones of its ends.
                Dictionary<Relation, Relation> cret = new Dictionary<Relation, Relation>();
                Activity f=null, to = null;
                for (int i = 0; i < CopiedRelations.Count; i++)
                {
                    // A sub-activity end is matched by position: both SubActivities lists are
                    // walked together. Example: the 3rd sub-activity of a copied process maps to
                    // the 3rd sub-activity of its clone.
                    if (CopiedRelations[i].FromActivity.IsSubActivity)
                    {
                        LinkedListNode<Activity> node = ((Activity)Map[CopiedRelations[i].FromActivity.ParentProcess].Item).SubActivities.First;
                        for (LinkedListNode<Activity> ent = CopiedRelations[i].FromActivity.ParentProcess.SubActivities.First; ent != null; ent = ent.Next)
                        {
                            if (ent.Value == CopiedRelations[i].FromActivity)
                            {
                                break;
                            }
                            node = node.Next;
                        }
                        f = node.Value;
                    }
                    else
                    {
                        f = (Activity)Map[CopiedRelations[i].FromActivity].Item;
                    }

                    if (CopiedRelations[i].ToActivity.IsSubActivity)
                    {
                        LinkedListNode<Activity> node = ((Activity)Map[CopiedRelations[i].ToActivity.ParentProcess].Item).SubActivities.First;
                        for (LinkedListNode<Activity> ent = CopiedRelations[i].ToActivity.ParentProcess.SubActivities.First; ent != null; ent = ent.Next)
                        {
                            if (ent.Value == CopiedRelations[i].ToActivity)
                            {
                                break;
                            }
                            node = node.Next;
                        }
                        to = node.Value;
                    }
                    else
                    {
                        to = (Activity)Map[CopiedRelations[i].ToActivity].Item;
                    }
                    // CloneRelation builds the new relation from the mapped ends; originals are
                    // keys so each is cloned once.
                    cret.Add(CopiedRelations[i], CopiedRelations[i].CloneRelation(f, to));
                }
                foreach (Relation rel in cret.Values)
                {
                    //Visualiza la relación sin actualizar los sucesores, esto se hace pot anticipado en la cotofación
                    pn_gantt.Crear_relacion(rel, false);
                    if (rel.RelationGroup != null)
                    {
                        rel.SetLockUpdate(true);
                        rel.WorkFromActivity = rel.WorkFromActivity;
                        rel.WorkToActivity = rel.WorkToActivity;
                        rel.ProgressFromActivity = rel.ProgressFromActivity;
                        rel.ProgressToActivity = rel.ProgressToActivity;
                        rel.Delay = rel.Delay;
                        rel.SetLockUpdate(false);
                    }
                }
                // The topological order is rebuilt after all relations are created.
                proyect.SortedActivites = pn_gantt.TopologicalSort();
                // The first pasted row is selected and the Gantt refreshed from it.
                if (ToSelect != null)
                {
                    SelectActivity(ToSelect);
                    pn_gantt.Actualizar_panel(true, (Activity)ToSelect.Item);
                }
                UpdateActivity(null, null); p.Close();
            }
            // Cleared whatever branch ran.
            LockUpdate = false;
        }

        /// <summary>
        /// Runs on the worker thread and hands each copied row to the UI thread one at a time,
        /// waiting 100 ms between checks of PasteDone, then sends 60 to start the relation phase.
        /// </summary>
        private void PasteWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            // factor spreads the rows over 0 to under 50. Example: 4 rows give 12.5 per row.
            double factor = 50d / (double)CopiedActivities.Count, porcentaje = 0d;
            Lock();
            int kwait = 100;
            foreach (GridTreeNode gr in CopiedActivities)
            {
                // Rows are sent in CopiedActivities order, the order of the SortedSet's comparer.
                PasteDone = false;
                worker.ReportProgress((int)porcentaje, gr.Item);
                porcentaje += factor;
                while (PasteDone == false)
                {
                    Thread.Sleep(kwait);
                }
            }
            // LockUpdate is cleared before the relation phase starts.
            Unlock();
            LockUpdate = false;
            // 60 is above the 55 threshold, so this report runs the relation branch.
            worker.ReportProgress(60);
        }

        /// <summary>
        /// Returns the activities of the selected rows in SelectedNodes order, or an empty list.
        /// </summary>
        public List<Activity> GetSelectedActivities()
        {
            List<Activity> sel = new List<Activity>();
            foreach (GridTreeNode row in treeGrid.SelectedNodes)
            {
                sel.Add((Activity)(ActivityNode)row.Item);
            }
            return sel;
        }


        /// <summary>
        /// Opens the Gantt's activity over-consumption view.
        /// </summary>
        private void ShowActivityResources(object sender, RoutedEventArgs e)
        {
            pn_gantt.GanttMenu_SelectedOption(null, GanttMenu.GanttMenuOptions.ActivityOverconsuption);
        }

        /// <summary>
        /// "IN" zooms in by one step; any other parameter zooms out.
        /// </summary>
        private void ContextMenuZoom(object sender, RoutedEventArgs e)
        {
            if ((string)((MenuItem)sender).CommandParameter == "IN")
            {
                ZoomEvent(1);
            }
            else
            {
                ZoomEvent(-1);
            }
        }
        /// <summary>
        /// Improvisado, para llegar a que nivel a que nivel hacer zoom para tener la gráfca en el tamaño correcto
        /// </summary>
        /// <param name="objetive"></param>
        public void ApplyPrintZoom(double objetive)
        {
            // Steps the Gantt zoom by ±120 until Variables.ActualScale is within 0.001 of the
            // target, with at most 25 steps.
            double x = 120, tolerance = 0.001;
            int cont = 0, maxintents = 25;
            // A target of 1 only zooms in, until the scale reaches at least 0.999. Any other
            // target only zooms out, while the scale is above target + 0.001. Example: target 0.5
            // from scale 1 zooms out until the scale is 0.501 or less, or 25 steps have run.
            if(objetive==1d)
            {
                while(Variables.ActualScale + tolerance < 1d && cont<maxintents)
                {
                    cont++;
                    pn_gantt.ZoomMouseWheel(x, true);
                }
            }
            else
            {
                while (Variables.ActualScale > objetive+tolerance  && cont < maxintents)
                {
                    cont++;
                    pn_gantt.ZoomMouseWheel(-x, true);
                }
            }
        }

        /// <summary>
        /// Exports the Gantt to an .xlsx file for the final activities that match the chosen
        /// responsible, department, phase and zone, plus all their ancestors. The date range
        /// applies only when the range option is checked. Export requires the save permission.
        /// </summary>
        private void ExportGanttToExcel(object sender, RoutedEventArgs e)
        {
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.Trial_Expired_0,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2,
                        Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                MainWindow.ValidateLicense(false);
                return;
            }
            //Dialogo para guardar .xlsx
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog()
            {
                FileName = proyect.Name + " - Gantt Report",
                DefaultExt = ".xlsx",
                Filter = "Excel Files (.xlsx)|*.xlsx"
            };
            // The file name is chosen before the options dialog; cancelling the file dialog does
            // nothing.
            if (dlg.ShowDialog() == true) //Guardar
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                try
                {
                    // The options dialog gets the project, and the export runs only when it
                    // returns a positive Response.
                    Export_Gantt_Excell_Options epr = new Export_Gantt_Excell_Options();
                    epr.proyect = proyect;
                    epr.ShowDialog();
                    if (epr.Response)
                    {
                        string exportByResponsible = epr.cb_byResponsible.SelectedItem.ToString();
                        string exportByDepartment = epr.cb_byDepartment.SelectedItem.ToString();
                        string exportByPhase = epr.cb_byPhase.SelectedItem.ToString();
                        string exportByZone = epr.cb_byZone.SelectedItem.ToString();

                        // Without the range option both dates are null.
                        DateTime? dateFrom = epr.rb_range.IsChecked.Value ? epr.dp_from_date.SelectedDate : null;
                        DateTime? dateTo = epr.rb_range.IsChecked.Value ? epr.dp_to_date.SelectedDate : null;

                        List<Activity> selectedActivities = new List<Activity>() ;
                        // A filter whose selected text starts with "All" matches every activity;
                        // otherwise names must be equal.
                        foreach (Activity ac in proyect.AllActivites.Where(x => x.IsFinal))
                        {
                            if (exportByResponsible.StartsWith("All") || ac.Responsible.Name == exportByResponsible)
                            {
                                if (exportByDepartment.StartsWith("All") || ac.Department.Name == exportByDepartment)
                                {
                                    if (exportByPhase.StartsWith("All") || ac.Phase.Name == exportByPhase)
                                    {
                                        if (exportByZone.StartsWith("All") || ac.Zone.Name == exportByZone)
                                        {
                                            selectedActivities.Add(ac);
                                        }
                                    }
                                }
                            }
                        }

                        // Ancestors of each matching activity are added once, so the report keeps
                        // the hierarchy rows above them.
                        List<Activity> activitiesWithParents = new List<Activity>(selectedActivities);
                        foreach (Activity ac in selectedActivities)
                        {
                            for (Activity par = ((ActivityNode)ac).Parent; par != null; par = ((ActivityNode)par).Parent)
                            {
                                if (!activitiesWithParents.Contains(par))
                                {
                                    activitiesWithParents.Add(par);
                                }
                            }
                        }

                        // With no match a message is shown and nothing is written.
                        if (selectedActivities.Count == 0)
                        {
                            MessageBox.Show(Lanravio.Properties.Resources.No_activities_match_the_criteria,
                                "",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }

                        // After the report is created, the file is opened with
                        // Proyect.ShowExcelFile.
                        GanttReport.CreateGanttReport(proyect, dlg.FileName, activitiesWithParents, dateFrom, dateTo);
                        Proyect.ShowExcelFile(dlg.FileName);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the dialogs or the export is shown as a message.
                    MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Exports the whole project report to an .xlsx file and opens it. It needs the same save
        /// permission as the other exports.
        /// </summary>
        private void ExportoExcel(object sender, RoutedEventArgs e)
        {
            //Verifica uan licencia
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2,
                        Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                MainWindow.ValidateLicense(false);
                return;
            }
            //Dialogo para guardar .xlsx
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog()
            {
                FileName = proyect.Name + " -" + Lanravio.Properties.Resources.Project,
                DefaultExt = ".xlsx",
                Filter = "Excel Files (.xlsx)|*.xlsx"
            };
            if (dlg.ShowDialog() == true) //Guardar
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                try
                {
                    // Exceptions from the report or from opening the file are shown as a message.
                    ProjectReport.CreateProjectReport(proyect, dlg.FileName);
                    Proyect.ShowExcelFile(dlg.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        /// <summary>
        /// Signature of PorjectLoadComplete; it has no arguments.
        /// </summary>
        public delegate void PorjectLoadCompleteHandler();

        /// <summary>
        /// Command names the print handler receives; this file sends "GANTT".
        /// </summary>
        public delegate void PrintEventHandler(string Command);

        /// <summary>
        /// Direction is 1 to zoom in and -1 to zoom out.
        /// </summary>
        public delegate void ZoomEventHandler(int Direction);
    }
}
