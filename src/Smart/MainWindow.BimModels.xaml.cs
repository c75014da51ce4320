/*
 * Finishes loading a BIM model into the project, and removes one again. BIM_ModelLoadComplete
 * fills the object panel and, in wizard mode, builds activities from the model's codes. It then
 * runs UpdateIFCLinks on a BackgroundWorker behind a progress dialog. The completion handler
 * rebuilds the assigned-object set, imports levels, may create level activities or sub-activities,
 * registers the model, shows duplicate links and opens the next model in IFCLoadQueue.
 * RemoveBlanckActivities prunes activities left without quantities, and RemoveIFC detaches a model
 * and can drop the quantities that came from it.
 */
using Lanravio.Dialogos;
using Smart.Dialogos;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Xbim.Common;
using MessageBox = System.Windows.MessageBox;

namespace Smart
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Content BIM BOM

        /// <summary>
        /// Receives the loaded objects, the model and a GlobalId lookup that is passed on to
        /// UpdateIFCLinks. Most of the work happens later, in the worker's completion handler, so
        /// this method returns while the links are still being updated.
        /// </summary>
        private void BIM_ModelLoadComplete(List<BimObject> BimObjects, IFCModel iFCModel, Dictionary<string, BimObject> GlobalIdBimObject)
        {
            // A null model only clears the current model name in the BIM objects panel. Nothing
            // else is touched, including the IsProcessing_IFC flag.
            if (iFCModel == null)
            {
                pl_BIMObjects.textBoxcurrentmodel.Text = "";
                return;
            }
            // These locals are captured by the completion handler below. HayMatch stays true
            // unless every final activity ends up with no quantities, and it decides whether
            // levels are imported automatically.
            int contempty = 0;
            int conttotal = 0;
            bool HayMatch = true;
            // A model that loaded with errors still shows its objects and refreshes the panels,
            // then shows its messages, but skips linking, level import and the queue, so the next
            // queued model is not opened from here.
            if (iFCModel.Staus == IFCModel.LoadSatus.Errors)
            {
                Variables.IsProcessing_IFC = false;
                pl_BIMObjects.SetObjects(BimObjects);
                PostLoadUpdate();
                pl_bim.Update_Context_Selection(null);
                pl_bim.UpdateGrid();
                MessageBox.Show(this, iFCModel.Messages, Lanravio.Properties.Resources.IFC_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            pl_BIMObjects.SetObjects(BimObjects);
            // The name falls back to the file name, for example a File of "C:\models\tower.ifc"
            // gives the Name "tower.ifc". The name is used for the progress caption, the model
            // list order and the text box.
            if (iFCModel.Name == null) iFCModel.Name = System.IO.Path.GetFileName(iFCModel.File);
            // Both collections are emptied before assignment, so the warning below lists only the
            // nodes filled during this load.
            pl_BIMObjects.NodeWithActs.Clear();
            pl_BIMObjects.DescendCriteria.Clear();

                // Wizard mode builds the project from the model's codes before linking. LockUpdate
                // here is paired with UnlockUpdate at the end of this branch.
                if (Variables.Create_Proyect_From_Wizard)
                {
                LockUpdate();
                // The activity index is rebuilt from scratch, keyed by activity Id, so it matches
                // the project's current activity list before the codes are read.
                Variables.ActivityIndex.Clear();
                    foreach (Activity item in Proyect.AllActivites)
                    {
                        Variables.ActivityIndex.Add(item.Id, item);
                    }
                    Proyect.ReadFromAcode();
                    Variables.Can_Load_IFC = false;
                 LoadProjectBasic(Proyect);

               
                             // The assignment call takes the first object, which is why the list
                             // must not be empty.
                             if (Variables.Assign_BIM_Elements_By_Id && BimObjects.Count > 0)  
                {
                    pl_BIMObjects.AsignaObjetosConActividades(BimObjects[0]);
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                    // The pruning runs on the dispatcher at Render priority, and the call waits
                    // until the block has finished.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        List<ActivityNode> NoFinalActivitites = new List<ActivityNode>();
                        foreach (KeyValuePair<string, string> item in Proyect.IFCModel.Orderered_ACodes_Names)
                        {
                            // The model's code becomes an activity Id, optionally joined with the
                            // block mark. For example, key "A1", separator "." and mark "B" give
                            // "A1.B" when the mark is an activity, or "B.A1" otherwise.
                            string Id = item.Key;
                            if (Variables.IFC_Add_ACodeMarcaBloque && Variables.IFC_ACodeMarcaBloque != "")
                            {
                                if (Variables.IFC_ACodeMarcaBloqueAsActivity)
                                {
                                    Id = item.Key + Variables.IFC_ACodeSeparator + Variables.IFC_ACodeMarcaBloque;
                                }
                                else
                                {
                                    Id = Variables.IFC_ACodeMarcaBloque + Variables.IFC_ACodeSeparator + item.Key;
                                }
                            }
                            // Activities found for a code that received no quantities are
                            // collected as candidates for removal.
                            ActivityNode activity2 = (ActivityNode)Proyect.AllActivites.FirstOrDefault(x => x.Id == Id);
                            if (activity2 != null && activity2.Quantities.Count == 0)
                            {
                                NoFinalActivitites.Add(activity2);
                            }
                        }
                        // Climbs from each candidate and adds a parent once all of its children
                        // are already listed. For example, if both children of P are empty, P is
                        // added, and then P's parent is checked the same way. A parent with any
                        // child that has quantities stops the climb.
                        List<ActivityNode> toDeleteActsParents = new List<ActivityNode>(NoFinalActivitites);
                        foreach (ActivityNode noFinalAct in NoFinalActivitites)
                        {
                            ActivityNode parent = new ActivityNode();
                            parent = noFinalAct;
                            while (parent.Parent != null && parent.Parent.Childrens.All(x => toDeleteActsParents.Contains(x)))
                            {
                                toDeleteActsParents.Add(parent.Parent);
                                parent = parent.Parent;

                            }
                        }
                        // RemoveActivityList is called only when there is something to remove.
                        if (toDeleteActsParents.Count() > 0)
                        {
                            Tr_activities2.RemoveActivityList(toDeleteActsParents);
                        }
                        // The Gantt panel is refreshed before TopologicalSort, so the sorted order
                        // reflects the pruned tree. The graph and line-of-balance panels then
                        // follow.
                        pn_gantt.Actualizar_panel(true, null);
                        Proyect.SortedActivites = pn_gantt.TopologicalSort();
                        pn_graph.SetProject(Proyect);
                        pn_lob.RemoveEmptyLines();
                        
                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

                    }, DispatcherPriority.Render);
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

                }
                    UnlockUpdate();
            }
            else if (Variables.Assign_BIM_Elements_By_Id && BimObjects.Count>0)
            {
                pl_BIMObjects.AsignaObjetosConActividades(BimObjects[0]);
            }
            // NodeWithActs is filled during assignment. When it is not empty, the warning lists
            // each entry on its own line as " * name".
            if (pl_BIMObjects.NodeWithActs.Count > 0)
            {
                string ElementsList = Lanravio.Properties.Resources.Dialog_Elements_assigned_To_Chapters_Text_1;
                foreach (string key in pl_BIMObjects.NodeWithActs)
                {
                    ElementsList = ElementsList + " * " + key + "\n";
                }
                ElementsList += "\n\n"; ElementsList += Lanravio.Properties.Resources.Dialog_Elements_assigned_To_Chapters_Text_2; ElementsList += Lanravio.Properties.Resources.Dialog_Elements_assigned_To_Chapters_Text_3;
                MessageBox.Show(this, ElementsList, Lanravio.Properties.Resources.Dialog_Elements_assigned_To_Chapters_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            BackgroundWorker bw = new BackgroundWorker();

            // Long names are shortened to the first and last 18 characters around "...". For
            // example, a 50-character name becomes 18 + 3 + 18 = 39 characters.
            string IFCName = iFCModel.Name; int maxChar = 36;
            if (IFCName != null && IFCName.Length > maxChar)
                IFCName = IFCName.Substring(0, maxChar / 2) + "..." + IFCName.Substring(IFCName.Length - maxChar / 2, maxChar / 2);
            // The dialog shows text lines only. ReportaProgreso is false here, while the
            // percentage is still passed to it in ProgressChanged.
            DialogoProgreso dp = new DialogoProgreso("IFC Links", "Updating IFC links: " + IFCName, false) { ReportaProgreso = false };

            dp.Show();
            dp.SetOwner();
            bw.WorkerReportsProgress = true;

            // The worker receives bw so that UpdateIFCLinks can report progress. Its result is
            // read in the completion handler as the list of duplicate property assignments.
            bw.DoWork += ((object sender, DoWorkEventArgs e) =>
            {
                e.Result = UpdateIFCLinks(iFCModel, false, bw, BimObjects, GlobalIdBimObject);
            });
            // A report carrying a UserState adds that text as a new dialog line. The percentage is
            // always forwarded, with or without text.
            bw.ProgressChanged += ((object sender, ProgressChangedEventArgs e) =>
            {
                if (e.UserState != null)
                {
                    dp.agragar_linea(e.UserState == null ? "Error" : e.UserState.ToString());
                    dp.UpdateLayout();
                }
                dp.ReportarProgreso(e.ProgressPercentage);
            });
            // The handler runs in this order: rebuild the assigned objects, close the progress
            // dialog, check for matches, handle levels, register a new model, show duplicates,
            // then move on to the queue and refresh the panels.
            bw.RunWorkerCompleted += ((object sender, RunWorkerCompletedEventArgs e) =>
            {
                // The lookup is no longer needed once the links are updated.
                pl_bim.GlobalIdBimObject = null;
                // The levels dialog is created up front because its Embedded property is also set
                // when the model is registered, even if the dialog is never shown.
                Smart.Dialogos.IFCLevelsImport dialogo_niveles_importar = new Smart.Dialogos.IFCLevelsImport(pl_bim.IFCLevels, iFCModel, Proyect);

                if (Variables.Assign_BIM_Elements_By_Id)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {

                        dp.agragar_linea("Analysing activities without BIM elements");
                    }, DispatcherPriority.Render);
                    // conttotal counts final activities. contempty counts the final activities
                    // that have neither quantity assignments nor a total quantity.
                    conttotal = 0;
                    contempty = 0;
                    for (int x = 0; x < Proyect.AllActivites.Count; x++)
                    {
                        if (Proyect.AllActivites[x].IsFinal)
                        {
                            conttotal++;
                        }
                        if (Proyect.AllActivites[x].IsFinal && Proyect.AllActivites[x].Quantities.Count == 0 && Proyect.AllActivites[x].TotalQuantity == 0)
                        {
                            contempty++;
                        }
                    }
                    //Actilizar todas las hojas
                    pl_bim.AssignedObjects.Clear();
                    // The activity percentage is measured against all activities while only final
                    // ones are iterated. It therefore stays below 100% when the project has
                    // non-final activities.
                    int cont_act = 0;
                    int cont_act_Tot = Proyect.AllActivites.Count();
                    foreach (Activity act in Proyect.AllActivites.Where(x => x.IsFinal == true))
                    {
                        cont_act++;
                        int cont_qtty = 0;
                        foreach (PropertyItemAssignment qtty in act.Quantities)
                        {
                            cont_qtty++;
                            // Progress text is posted only on the 1st, 26th, 51st and later
                            // quantities, one in every 25, to limit dispatcher calls.
                            if ((cont_qtty - 1) % 25 == 0) Application.Current.Dispatcher.Invoke(() =>
                            {
                                dp.agragar_linea("Updating Activities and Quantities : Activities: " + (cont_act / (double)cont_act_Tot).ToString("P2") + " / Qtties: " + (cont_qtty / (double)act.Quantities.Count()).ToString("P2"));
                            }, DispatcherPriority.Render);
                            // Only property items that are not enabled and have an entity with a
                            // model are recorded. Each key is "EntityLabel-UserDefinedId", for
                            // example "123-0", and nested entities are added with the same format.
                            if (qtty.PropertyItem != null && !qtty.PropertyItem.IsEnabled && qtty.PropertyItem.Entity != null && qtty.PropertyItem.Entity.Model != null)
                            {
                                pl_bim.AssignedObjects.Add(qtty.PropertyItem.Entity.EntityLabel.ToString() + "-" + qtty.PropertyItem.Entity.Model.UserDefinedId.ToString());
                                foreach (IPersistEntity item in pl_bim.AddNestedEntities(qtty.PropertyItem.Entity))
                                {
                                    pl_bim.AssignedObjects.Add(item.EntityLabel.ToString() + "-" + item.Model.UserDefinedId.ToString());
                                }
                            }

                        }


                    }
                }
                // The progress dialog is closed before any message box or level dialog appears.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    dp.Close();
                }, DispatcherPriority.Render);
                // The no-match warning also appears when the project has no final activities,
                // since 0 equals 0. It then clears HayMatch, which routes level import to the
                // dialog.
                if (Variables.Assign_BIM_Elements_By_Id && contempty == conttotal && Variables.Assign_BIM_Elements_By_Id)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.No_BIM_match_1 + "\n\n" + Lanravio.Properties.Resources.No_BIM_match_2 + "\n" + Lanravio.Properties.Resources.No_BIM_match_3, Lanravio.Properties.Resources.Wizard_0, MessageBoxButton.OK, MessageBoxImage.Warning);

                    HayMatch = false;
                }
                dg_phases.ItemsSource = Proyect.Phases;
                // The level step runs only for a newly added model, or when the panel reports new
                // levels.
                if (iFCModel.IsNew || (pl_bim.IFCLevels.Count > 0 && pl_bim.IsNewLevel))
                {
                    if (HayMatch)
                    {
                        // When there is a match, levels are imported and sorted without asking the
                        // user.
                        Proyect.ImportLevels(pl_bim.IFCLevels);
                        SortLevelsbyPosition(null, null);
                        dg_leves.Items.Refresh();
                        Smart.Dialogos.DialogoProgreso dp_niveles = new Smart.Dialogos.DialogoProgreso(Lanravio.Properties.Resources.Processing, "Creating Activity items by Levels", false) { ReportaProgreso = true };
                        dp_niveles.Show();
                        dp_niveles.SetOwner();
                        dp_niveles.UpdateLayout();
                        // There are two modes: activities per level under each parent, or
                        // sub-activities. When neither is set, only the levels are imported.
                        if (Variables.OrganizeByActivityLevels)
                        {
                            //CREACION DE SUBACTIVIDADES
                            try
                            {
                                // The current level state and level positions are read before the
                                // level activities are created, and the first object is passed in
                                // as the position source.
                                pl_BIMObjects.Estado_Actual_Niveles();
                                pl_BIMObjects.Establecer_Posiciones_a_Niveles(BimObjects[0]);
                                List<ActivityNode> createdLevelActivities = pl_BIMObjects.Crear_Atividades_ByLevel();
                                ActivityNode cur_levelAct = null;
                                // The graph and Gantt panels stop updating while tree nodes are
                                // inserted. They are reopened after the relations are added.
                                this.pn_graph.LockUpdate = true;
                                this.pn_gantt.LockUpdate = true;
                                foreach (ActivityNode levelAct in createdLevelActivities)
                                {
                                    ActivityNode actparent = levelAct.Parent;
                                    // A parent that has no child nodes in the tree yet is turned
                                    // into a summary. A level is inserted, the last node with the
                                    // parent's Id is removed, the parent is put back into the
                                    // index, and the parent is marked non-final.
                                    var actTreeNode = Tr_activities2.treeGrid.InternalGrid.Nodes.FirstOrDefault(x => ((Activity)x.Item).Id == actparent.Id);
                                    if (actTreeNode.ChildNodes.Count == 0)
                                    {
                                        Tr_activities2.Insert_Level(actTreeNode, true);
                                        var internalNode = Tr_activities2.treeGrid.InternalGrid.Nodes.LastOrDefault(x => ((Activity)x.Item).Id == actparent.Id);
                                        if (internalNode != null)
                                        {
                                            Tr_activities2.Remove(internalNode);
                                        }
                                        RemoveActivity(null, true);
                                        Variables.ActivityIndex.Add(actparent.Id, (Activity)actparent);
                                        actparent.IsFinal = false;
                                    }
                                    // Each level activity is added under its parent's tree node.
                                    Tr_activities2.Add(actTreeNode, levelAct, true, true);
                                    // A progress line is written once per parent, because
                                    // consecutive level activities share a parent. The name is cut
                                    // to at most 25 characters.
                                    if (cur_levelAct != actparent)
                                    {
                                        string text = actparent.Id + " - " + actparent.Name.Substring(0, Math.Min(actparent.Name.Length, 25));
                                        dp_niveles.agragar_linea("Adding Items to activity: " + text);
                                    }
                                    cur_levelAct = actparent;
                                }
                                // The children of each parent are ordered by level position and
                                // chained finish-to-start with zero lag. For example, levels 0, 1
                                // and 2 give 0→1 and 1→2, and a link is skipped if it already
                                // exists as a successor.
                                foreach (ActivityNode item in createdLevelActivities.Select(x => x.Parent).Distinct().ToList())
                                {
                                    List<ActivityNode> children = item.Childrens.OrderBy(x => x.Fromlevel.Position).ToList();
                                    for (int i = 1; i < children.Count; i++)
                                    {
                                        if (!children[i - 1].Successors.Any(x => x.ToActivity == children[i]))
                                        {
                                            ActivityNode fromAct = children[i - 1];
                                            ActivityNode toAct = children[i];
                                            NewRelation(new Relation((Activity)fromAct, (Activity)toAct, Relation.RType.FS, 0, 0));
                                        }
                                    }
                                }
                                pn_gantt.pu_propiedades_conector.Ocultar();
                                this.pn_graph.LockUpdate = false;
                                this.pn_gantt.LockUpdate = false;
                                // The first activity is selected and the tree is scrolled to the
                                // top.
                                SelectedActivity(Proyect.AllActivites[0]);

                                this.Tr_activities2.treeGrid.InternalGrid.VScrollBar.Value = 0;
                                // Activities are ordered by Index first, then sorted coarsely by
                                // topology, before every panel is refreshed with the new order.
                                Proyect.SortedActivites = Proyect.SortedActivites.OrderBy(x => x.Index).ToList();
                                Proyect.SortedActivites = Proyect.CoarseTopologicalSort();
                                pn_gantt.Actualizar_panel(true);

                                pn_lob.UpdatePanel(false);

                                pn_graph.UpdatePanel();

                                pn_WBS2.Update(false);

                                pn_control.UpdateGrid();

                                pn_budget.UpdateGrid(true, true);
                            }
                            catch (Exception)
                            {
                                // A failure anywhere in the level creation shows one error
                                // message. Tree and relation changes made before the failure stay
                                // in place.
                                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Error_Creating_Subactities_Text_1 + "\n" +
                                                                                    Lanravio.Properties.Resources.Dialog_Error_Creating_Subactities_Text_2,
                                                                                    Lanravio.Properties.Resources.Dialog_Error_Creating_Subactities_Cap,
                                                                                    MessageBoxButton.OK,
                                                                                    MessageBoxImage.Error);
                            }
                        }
                        else if (Variables.OrganizeBySubActivities)
                        {
                            //CREACION DE SUBACTIVIDADES
                            try
                            {
                                // The sub-activity mode uses the same level preparation and then
                                // leaves the whole creation to the panel.
                                pl_BIMObjects.Estado_Actual_Niveles();
                                pl_BIMObjects.Establecer_Posiciones_a_Niveles(BimObjects[0]);
                                pl_BIMObjects.Crear_Subactividades();
                            }
                            catch (Exception)
                            {
                                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Error_Creating_Subactities_Text_1 + "\n" +
                                                                                    Lanravio.Properties.Resources.Dialog_Error_Creating_Subactities_Text_2,
                                                                                    Lanravio.Properties.Resources.Dialog_Error_Creating_Subactities_Cap,
                                                                                    MessageBoxButton.OK,
                                                                                    MessageBoxImage.Error);
                            }
                        }
                        

                        dp_niveles.Close();
                        // Removing empty activities is offered only for a new model outside the
                        // wizard, with Id assignment on, and only after the user answers Yes.
                        if (iFCModel.IsNew && !Variables.Create_Proyect_From_Wizard && Variables.Assign_BIM_Elements_By_Id)
                        {

                            if (MessageBox.Show(Lanravio.Properties.Resources.Wizard_Remove_1 + "\n\n" + Lanravio.Properties.Resources.Wizard_Remove_2 + "\n\n" + Lanravio.Properties.Resources.Wizard_Remove_3, Lanravio.Properties.Resources.Wizard_0, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                            {
                                // A new progress dialog replaces the one that was closed. It is
                                // shown on the dispatcher before RemoveBlanckActivities runs.
                                dp_niveles = new Smart.Dialogos.DialogoProgreso(Lanravio.Properties.Resources.Wizard_Remove_6, Lanravio.Properties.Resources.Wizard_Remove_7, false) { ReportaProgreso = true };
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    dp_niveles.Show();
                                    dp_niveles.SetOwner();
                                    dp_niveles.UpdateLayout();
                                }, DispatcherPriority.Render);
                                RemoveBlanckActivities();

                                dp_niveles.Close();
                            }
                        }

                        //REMOVE ACTIVITIES WITHOUT QTTES
                    }
                    else
                    {

                        // With no match, levels are imported only if the user confirms in the
                        // levels dialog.
                        dialogo_niveles_importar.ShowDialog();
                        if (dialogo_niveles_importar.Import)
                        {
                            Proyect.ImportLevels(pl_bim.IFCLevels);
                            SortLevelsbyPosition(null, null);
                            dg_leves.Items.Refresh();
                        }
                    }
                }
                // A new model becomes the project's current model and is added to its files. The
                // assignment inside the call sets Embedded to false and also passes false.
                if (iFCModel.IsNew)
                {
                    Proyect.IFCModel = iFCModel;
                    Proyect.AddIFCFile(iFCModel, dialogo_niveles_importar.Embedded = false);
#pragma warning disable CS0252 // Possible unintended reference comparison; left hand side needs cast
                    if (Proyect.IFCModel.Name != null)
#pragma warning restore CS0252 // Possible unintended reference comparison; left hand side needs cast
                        pl_BIMObjects.textBoxcurrentmodel.Text = Proyect.IFCModel.Name.ToString();
                    Proyect.UpdateFederation(true);
                }

                // The worker's result is cast to the duplicate list. The IFCLinks dialog opens
                // only when there is at least one duplicate.
                List<PropertyItemAssignment> DuplicateProperties = e.Result as List<PropertyItemAssignment>;
                if (e.Result != null && DuplicateProperties.Count > 0)
                {
                    IFCLinks iFCLinks = new IFCLinks(DuplicateProperties);
                    iFCLinks.ShowDialog();

                }
                // PostLoadUpdate runs only when no model is waiting. The next queued model is then
                // made current and opened.
                if (IFCLoadQueue.Count == 0)
                {
                    PostLoadUpdate();
                }
                pl_bim.UpdateGrid();
                if (IFCLoadQueue.Count > 0)
                {
                    Proyect.IFCModel = IFCLoadQueue.Dequeue();
                    pl_bim.OpenFile(Proyect.IFCModel);
                }

                // The model list selection is cleared and the processing flag is reset before the
                // list is rebound, sorted by name, with the current model selected.
                pl_BIMObjects.cb_models.SelectedIndex = -1;
                Variables.IsProcessing_IFC = false;

                pn_lob.UpdatePanel(false);
                pl_bim.Update_Context_Selection(null);
                if (iFCModel.IsNew)
                {
                    Variables.IsNeededToSaveProject = true;
                }
                pl_BIMObjects.cb_models.ItemsSource = Proyect.IFCModels.OrderBy(x => x.Name);
                pl_BIMObjects.cb_models.SelectedValue = Proyect.IFCModel;
                // IsIndexing_IFC works as a one-shot request. It is cleared and then opens the
                // Select By dialog once.
                if (Variables.IsIndexing_IFC) { Variables.IsIndexing_IFC = false; pl_BIMObjects.Open_Dialog_SelectBy(); }
            });

            // The worker starts here and this method carries on at once. The tree is expanded and
            // collapsed while the links are still being updated.
            bw.RunWorkerAsync();
            if (pl_BIMObjects.treeGrid.InternalGrid != null)
            {
                pl_BIMObjects.treeGrid.InternalGrid.ExpandAllNodes();
                pl_BIMObjects.treeGrid.InternalGrid.CollapseAllNodes();
            }


        }

        /// <summary>
        /// Removes activities without quantities, then refreshes the Gantt, topological order,
        /// graph and line-of-balance panels. The cursor is reset both inside and after the
        /// dispatcher call.
        /// </summary>
        private void RemoveBlanckActivities()
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            Application.Current.Dispatcher.Invoke(() =>
            {
                List<ActivityNode> NoFinalActivitites = new List<ActivityNode>();

                // WithoutQuantities is switched on only for the ComputeEmptyActvities call. The
                // search starts from the first top-level activity and gathers its results into the
                // list that is then removed.
                Variables.WithoutQuantities = true;
                Proyect.ComputeEmptyActvities(Proyect.Activities.ElementAt(0), NoFinalActivitites);
                Variables.WithoutQuantities = false;
                Tr_activities2.RemoveActivityList(NoFinalActivitites);

                pn_gantt.Actualizar_panel(true);
                Proyect.SortedActivites = pn_gantt.TopologicalSort();
                pn_graph.SetProject(Proyect);
                pn_lob.RemoveEmptyLines();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            }, DispatcherPriority.Render);
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Detaches a model from the project. If it is the current model, the viewers are cleared
        /// and its links are updated in removal mode before the file is dropped.
        /// </summary>
        public void RemoveIFC(IFCModel model)
        {
            if (Proyect.IFCModel == model)
            {
                Proyect.IFCModel = null;
                pl_bim.ClearModel();
                pl_BIMObjects.ClearObjects();
                UpdateIFCLinks(model, true);
            }
            Proyect.RemoveIFCFile(model);
            // When the user agrees, each final activity's quantities whose FromModel matches the
            // model name are unassigned and removed. Iterating backwards keeps indexes valid while
            // removing.
            if (MessageBox.Show(Lanravio.Properties.Resources.Do_you_want_to_remove_the_lost_BIM_links_, Lanravio.Properties.Resources.Remove_Lost_BIM_Links, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                for (int i = 0; i < Proyect.AllActivites.Count; i++)
                {
                    if (Proyect.AllActivites[i].IsFinal)
                        for (int j = Proyect.AllActivites[i].Quantities.Count - 1; j >= 0; j--)
                        {
                            PropertyItemAssignment qtty = Proyect.AllActivites[i].Quantities[j];
                            if (qtty != null && qtty.FromModel == model.Name)
                            {
                                pl_bim.RemoveAssignedProperty(qtty.PropertyItem, null);
                                Proyect.AllActivites[i].Quantities.Remove(qtty);
                            }
                        }
                }
                // The selected activity's view is refreshed after its quantities may have changed.
                pl_bim.UpdateSelectedActivity();
            }
            // The federation is rebuilt only if the removed model took part in it.
            if (model.InFederattion) Proyect.UpdateFederation(true);
            foreach (Activity item in Proyect.AllActivites)
            {
                // Every activity's wpfmesh is cleared.
                item.wpfmesh = null;
            }
            // If the remaining current model is federated, it is reopened, the object list is
            // cleared, and the links are updated again for the removed model.
            if (Proyect.IFCModel != null && Proyect.IFCModel.IsFederated)
            {
                pl_bim.OpenFile(Proyect.IFCModel);
                pl_BIMObjects.ClearObjects();

                UpdateIFCLinks(model, true);
            }


        }


        #endregion
    }
}
