/*
 * Shows the project's resources in a tree grid grouped into chapters, and fills a detail area for
 * the selected resource with its activities, pending consumption and cost. A project comes in
 * through SetProject, and each selection then runs through UpdateDetails, which also raises
 * SeleccionarRecurso. Edits such as assigning, moving, deleting, creating and sorting resources
 * are partly done here and partly handed to the host through events. The delete path brackets its
 * work with Start and Finish notifications. Excel export and the two-pass import or update both
 * check the licence first, and text search keeps a list of matching node indexes for Next and
 * Prev.
 */
using ClosedXML.Excel;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using Lanravio.Dialogos;
using Lanravio.Properties;
using Smart.Objetos;
using Smart.Reports;
using Syncfusion.Windows.Controls.Cells;
using Syncfusion.Windows.Controls.Grid;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using Grid = System.Windows.Controls.Grid;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Properties = Lanravio.Properties;
using RadioButton = System.Windows.Controls.RadioButton;
using SystemSounds = System.Media.SystemSounds;
using TextBox = System.Windows.Controls.TextBox;
using Xceed = Xceed.Wpf.Toolkit;

namespace Smart.Paneles
{
    public partial class ProjectResourcesPanel : UserControl
    {
        /// <summary>
        /// Set by SetProject and read by every handler that touches chapters, activities or
        /// calendars.
        /// </summary>
        Proyect project;
        /// <summary>
        /// Becomes true on the first SizeChanged, so the internal grid handlers are attached only
        /// once.
        /// </summary>
        bool IsLoadComplete;
        /// <summary>
        /// Re-entry guard while a cell click is being handled; TextChanged also ignores edits while
        /// it is set.
        /// </summary>
        bool NewSelection;
        /// <summary>
        /// Position inside SearchList for Next and Prev; -1 means no step has been taken yet.
        /// </summary>
        private int searchindex = -1;
        /// <summary>
        /// Indexes into treeGrid.InternalGrid.Nodes of the rows that match the current search text,
        /// in tree order.
        /// </summary>
        List<int> SearchList;
        /// <summary>
        /// Reused struct whose RowIndex is set to a node index plus one before each ScrollInView
        /// call.
        /// </summary>
        RowColumnIndex rowindex;

        /// <summary>
        /// Raised with no arguments when the user asks for a new resource; the search box is reset
        /// and hidden first.
        /// </summary>
        public event NewResourceHandler ResourceNew;
        public delegate void NewResourceHandler();

        /// <summary>
        ///   Aladir recurso
        /// </summary>
        /// <param name="Resources"></param>
        /// <param name="ResourceDestination"></param>
        public event AddResourceHandler AssingResource;
        /// <summary>
        /// Also raised by MoveResource and DeleteResource with a null list and Activity as
        /// destination, so handlers must accept a null list.
        /// </summary>
        public delegate void AddResourceHandler(List<Resource> Resources, ResourceDestination ResourceDestination);

        /// <summary>
        /// Raised once with Start and a null list before deletion begins, then once with Finish and
        /// the processed resources.
        /// </summary>
        public event ResourceDeleteHandler ResourceDelete;
        public delegate void ResourceDeleteHandler(List<Resource> Resources, ResourceDeleteStatus ResourceDeleteStatus);
        public enum ResourceDeleteStatus
        {
            Start = 0, Finish = 1
        }
        public enum ResourceDestination
        {
            Activity = 0,
            Histogram = 1
        }

        /// <summary>
        /// Attached to PreviewMouseMove on the tree grid: marking the event handled when the left
        /// button is up stops hover effects from reaching cells such as combo boxes.
        /// </summary>
        private void ComboBox_MouseEnter(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                e.Handled = true; // this blocks the event
            }
        }


        /// <summary>
        /// Comboboxs no cargados no aparecen
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ComboBox_Initialized(object sender, EventArgs e)
        {
            // The combo box's DataContext is assumed to be a GridCellBoundWrapper; cells with no
            // bound value keep their combo hidden.
            if (((GridCellBoundWrapper)((ComboBox)sender).DataContext).CellBoundValue == null)
            {
                ((ComboBox)sender).Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Raised at the end of each UpdateDetails call that has a node, with the node's resource.
        /// </summary>
        public event SeleccionarResourceHandler SeleccionarRecurso;
        public delegate void SeleccionarResourceHandler(Resource res);


        /// <summary>
        /// Raised with no arguments from the sort menu; the sorting itself is done by the handler.
        /// </summary>
        public event ResourcesSortHandler ResourcesSort;
        public delegate void ResourcesSortHandler();

        public ProjectResourcesPanel()
        {
            InitializeComponent();



            // A single click on a cell makes it the current cell, which the CellMouseUp handler
            // relies on to read the clicked column.
            treeGrid.Model.Options.ActivateCurrentCellBehavior = GridCellActivateAction.ClickOnCell;

            // A mouse move over the grid with the left button up is marked handled before it
            // reaches the cells.
            this.treeGrid.PreviewMouseMove += new MouseEventHandler(ComboBox_MouseEnter);
            // The internal grid's mouse-up and key-up handlers are wired on the first size change,
            // not in the constructor, and IsLoadComplete keeps them from being added again.
            this.treeGrid.SizeChanged += (sender, e) =>
            {
                if (IsLoadComplete == false)
                {
                    IsLoadComplete = true;
                    treeGrid.InternalGrid.CellMouseUp += InternalGrid_CellMouseDown;
                    treeGrid.InternalGrid.PreviewKeyUp += InternalGrid_PreviewKeyUp;
                }
            };
        }

        /// <summary>
        /// Moving through the tree with the keyboard refreshes the details for the newly selected
        /// node, just as a click does.
        /// </summary>
        private void InternalGrid_PreviewKeyUp(object sender, KeyEventArgs e)
        {

            GridTreeNode gtn = (GridTreeNode)treeGrid.SelectedNode;
            UpdateDetails(gtn);
        }

        /// <summary>
        /// Swaps in a new project: the items behaviour is detached before DataContext changes and
        /// re-attached after it, then the tree is rebuilt fully expanded.
        /// </summary>
        public void SetProject(Proyect Project)
        {
            project = Project;
            // itemsBehavior is detached while the DataContext changes and attached to treeGrid
            // again right after.
            itemsBehavior.Detach();
            treeGrid.DataContext = project;
            itemsBehavior.Attach(treeGrid);
            treeGrid.CollapseAllNodes();
            treeGrid.ExpandAllNodes();
            treeGrid.Populate();
            treeGrid.ExpandAllNodes();

            // Clears the activity list, the search state and RES, so no detail from the previous
            // project stays on screen.
            dg_act.ItemsSource = null;
            dg_act.UpdateLayout();
            SearchList = new List<int>(); Search_tb.Text = "";
            Num_Items_tb.Text = "0/0";
            RES = null;
            UpdateDetails(null);
        }

        /// <summary>
        /// The resource shown in the detail area; UpdateDetails and dg_act_CurrentCellChanged set
        /// it, and the key handlers and colour alerts read it.
        /// </summary>
        public Resource RES { get; set; }

        /// <summary>
        /// Runs on CellMouseUp even though the name says mouse down, and ignores clicks made while
        /// another is being handled.
        /// </summary>
        private void InternalGrid_CellMouseDown(object sender, GridCellMouseControllerEventArgs args)
        {


            if (NewSelection) return;
            if (treeGrid.SelectedNode == null) return;
            NewSelection = true;

            GridTreeNode gtn = (GridTreeNode)treeGrid.SelectedNode;

            // A click in column 1 toggles the node's expansion; any click then refreshes the
            // details.
            if (treeGrid.InternalGrid.CurrentCell.ColumnIndex == 1)
            {
                if (gtn.Expanded)
                    treeGrid.CollapseNode(gtn);
                else
                    treeGrid.ExpandNode(gtn);


                treeGrid.InternalGrid.InvalidateCells();
            }
            UpdateDetails(gtn);
            NewSelection = false;
        }
        /// <summary>
        /// Rebuilds the details for the selected node but puts back the activity row that was
        /// selected, because UpdateDetails clears dg_act.
        /// </summary>
        public void updateGrid()
        {
            object o = dg_act.SelectedItem;
            GridTreeNode gtn = (GridTreeNode)treeGrid.SelectedNode;
            UpdateDetails(gtn);
            dg_act.SelectedItem = o;
        }

        /// <summary>
        /// Resets all detail fields, then for a non-null node recomputes the resource's pending
        /// consumption across all final activities and shows its cost. A null node leaves
        /// everything cleared and white.
        /// </summary>
        public void UpdateDetails(GridTreeNode gtn)
        {
            dg_resources.DataContext = null;
            dg_act.ItemsSource = null;

            tb_Total_Cost.Text = "0.00";
            tb_Total_Cost.Text = "0.00";
            tb_Total_Consuption.Text = "0.00";

            // With no node, UpdateColorAlert(true) paints all four fields white.
            if (gtn == null)
            {
                UpdateColorAlert(true);
                return;
            }

            // The node's Item must be a Resource; chapter rows are Resources too, and IsChapter
            // tells them apart.
            RES = (Resource)gtn.Item;
            dg_resources.DataContext = this;
            // Only resources in a chapter listed in Variables.CapitulosJornadaTipo can edit tb_HD;
            // the same list decides WorkByDay in MoveResource and in the import.
            tb_HD.IsEnabled = Array.IndexOf(Variables.CapitulosJornadaTipo, RES.Chapter) >= 0;
            double conquant = 0;
            // Each final activity first has RecQttyPte cleared, so after the loop only activities
            // that use this resource show a pending quantity.
            foreach (Activity act in project.AllActivites.FindAll(x => x.IsFinal))
            {
                act.RecQttyPte = null;
                foreach (ActivityResource actres in act.Resources)
                {
                    // IDs containing "%" are never summed, so such resources always show zero
                    // consumption and cost.
                    if (actres.Resource.ID == RES.ID && !RES.ID.Contains("%"))
                    {
                        // Example: consumptions 2 and 3 on activities with 10 and 4 pending give
                        // 2×10 + 3×4 = 32. If one activity lists the resource twice, both add to
                        // the total, but RecQttyPte keeps only the last product.
                        conquant += (actres.Consuption * (double)act.QttyPending);
                        act.RecQttyPte = (actres.Consuption * (double)act.QttyPending);
                    }
                }
            }
            dg_act.ItemsSource = ((Resource)gtn.Item).Activities;
            dg_act.SelectedIndex = -1;
            SeleccionarRecurso.Invoke((Resource)gtn.Item);

            CultureInfo cul = System.Globalization.CultureInfo.CurrentCulture;
            // Cost is the summed consumption times the unit cost, in the current culture: 32 × 5
            // shows as 160.00. For chapters the consumption box stays at 0.00.
            tb_Total_Cost.Text = string.Format(cul, "{0:N2}", (double)conquant * RES.CostByConsuption);
            if (!RES.IsChapter)
                tb_Total_Consuption.Text = string.Format(cul, "{0:N2}", conquant);
            UpdateColorAlert();
        }

        /// <summary>
        /// Collects every selected node's resource and forwards it to AssingResource, with the
        /// target chosen by which menu item was clicked.
        /// </summary>
        private void AssingResource_Click(object sender, RoutedEventArgs e)
        {
            List<Resource> resources = new List<Resource>();
            foreach (GridTreeNode gtn in treeGrid.SelectedNodes)
            {
                resources.Add((Resource)gtn.Item);
            }
            if (sender == mi_to_activity)
                AssingResource(resources, ResourceDestination.Activity);
            else
                AssingResource(resources, ResourceDestination.Histogram);
        }


        /// <summary>
        /// The selected resources are copied into a list first because MoveResource clears
        /// treeGrid.SelectedNodes and repopulates the tree on every call.
        /// </summary>
        private void MoveResource_Click(object sender, RoutedEventArgs e)
        {
            if (treeGrid.SelectedNode == null)
                return;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // The menu item's CommandParameter is the target chapter index as text, and
            // MoveResource parses it as an int.
            string destino = ((MenuItem)e.Source).CommandParameter.ToString();

            List<Resource> resources = new List<Resource>();
            foreach (GridTreeNode gtn in treeGrid.SelectedNodes)
            {
                resources.Add((Resource)gtn.Item);
            }

            // Resources whose Chapter is null are skipped.
            foreach (Resource res in resources)
            {
                if (res.Chapter != null)
                {
                    MoveResource(res, destino);
                }
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Moves a resource between chapters by index: both indexes are parsed before res.Chapter
        /// is overwritten, so the old chapter can still be found.
        /// </summary>
        private void MoveResource(Resource res, string chapter_destino)
        {
            // Despite their names, ch_ini is the destination index and ch_fn is the source index.
            int ch_ini = int.Parse(chapter_destino);
            int ch_fn = int.Parse(res.Chapter);
            res.Chapter = chapter_destino;
            // A destination in CapitulosJornadaTipo keeps an existing WorkByDay or gets the
            // default JornadaRecursos; any other destination clears it.
            if (Array.IndexOf(Variables.CapitulosJornadaTipo, chapter_destino.ToString()) >= 0)
            {
                if (res.WorkByDay == null)
                {
                    res.WorkByDay = Variables.JornadaRecursos;
                }
            }
            else
            {
                res.WorkByDay = null;
            }
            // The resource is added to the destination chapter before it is removed from the
            // source chapter.
            project.Chapters[ch_ini].AddResource(res);
            project.Chapters[ch_fn].RemoveResource(res);

            // The selection is cleared before Populate, so no selected node points at the tree's
            // previous state.
            treeGrid.SelectedNodes.Clear();

            treeGrid.Populate();
            treeGrid.ExpandAllNodes();
            // Listeners get a null list to show that the set of resources changed.
            AssingResource(null, ResourceDestination.Activity);
        }

        public event SelectResourceHandler SelectResource;
        public delegate void SelectResourceHandler(string ResourceId, bool Selected);
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The checkbox cell's bound value is cast to string and sent as the resource ID
            // together with the new checked state.
            string str = (string)((GridCellBoundWrapper)((CheckBox)sender).DataContext).CellBoundValue;
            SelectResource(str, ((CheckBox)sender).IsChecked.GetValueOrDefault());
        }

        /// <summary>
        /// Top-level nodes (no parent) block the whole delete with an error. Otherwise the user
        /// confirms a summary, and each selected resource is deleted, with the tree rebuilt only
        /// once at the end.
        /// </summary>
        private void DeleteResource_Click(object sender, RoutedEventArgs e)
        {
            List<GridTreeNode> list = new List<GridTreeNode>();
            list.AddRange(treeGrid.SelectedNodes);
            // A selected node with no parent is a root of the tree, and selecting one stops the
            // whole operation.
            GridTreeNode gtn = list.Find(x => x.ParentNode == null);
            if (gtn != null)
            {
                MessageBox.Show(Properties.Resources.Dialog_Delete_resource_Error_Text_1, Properties.Resources.Dialog_Delete_resource_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            int num = 0;
            // The confirmation lists at most 30 resources with their activity counts. With 35
            // selected, 30 lines are shown and then "and 5 more".
            string text4 = Properties.Resources.Dialog_Delete_Resource_Text_1 + "\n\n";
            foreach (GridTreeNode gtn2 in list)
            {
                if (num++ < 30)
                {
                    text4 = text4 + " • " + ((Resource)gtn2.Item).ID + "\t" + ((Resource)gtn2.Item).ActivityCount.ToString() + " " + Properties.Resources.Dialog_Delete_Resource_Text_2 + "\n";
                }
                else
                {
                    text4 = text4 + "\n" + Properties.Resources.and + (list.Count - 30).ToString() + " " + Properties.Resources.more;
                    break;
                }
            }
            text4 = text4 + "\n" + Properties.Resources.Do_you_want_to_proceed;
            if (MessageBox.Show(text4, Properties.Resources.Dialog_Delete_resource_Cap, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
            {
                return;
            }
            // The selected nodes are already copied into list, so the selection can be cleared and
            // the tree repopulated before deleting.
            treeGrid.SelectedNodes.Clear();
            treeGrid.SelectedNode = null;
            treeGrid.Populate();
            // Start is sent before any resource is removed.
            ResourceDelete(null, ResourceDeleteStatus.Start);
            List<Resource> resources = new List<Resource>();
            for (int i = 0; i < list.Count; i++)
            {
                // Nested chapter nodes are not deleted and only trigger a sound, but they are
                // still added to the list passed with Finish. The tree is rebuilt only on the last
                // item to avoid repopulating once per resource. If the last item is a chapter,
                // the tree is rebuilt there instead.
                if (list[i].ParentNode != null && ((Resource)list[i].Item).IsChapter)
                {
                    SystemSounds.Asterisk.Play();
                    if (i == list.Count - 1)
                    {
                        treeGrid.Populate();
                        treeGrid.ExpandAllNodes();
                    }
                }
                else if (i == list.Count - 1)
                {
                    DeleteResource((Resource)list[i].Item, true);
                }
                else
                {
                    DeleteResource((Resource)list[i].Item, false);
                }
                resources.Add((Resource)list[i].Item);
            }

            // Finish carries every processed item, including skipped nested chapters, and the
            // search state is reset afterwards.
            ResourceDelete(resources, ResourceDeleteStatus.Finish);
            SearchList = new List<int>(); Search_tb.Text = "";
            Num_Items_tb.Text = "0/0";
        }
        /// <summary>
        /// Detaches the resource from each activity, empties its activity list and removes it from
        /// the project. Update decides whether the tree is rebuilt now.
        /// </summary>
        private void DeleteResource(Resource res, bool Update = true)
        {
            if (res == null) return;
            // RemoveResource on the activity is called with false and true, and the activity list
            // is cleared only after the loop.
            for (int i = 0; i < res.Activities.Count; i++)
            {
                res.Activities[i].RemoveResource(res, false, true);
            }
            res.Activities.Clear();

            project.RemoveResource(res);
            if (Update == true)
            {
                treeGrid.Populate();
                treeGrid.ExpandAllNodes();
            }
            // Listeners get a null list and the search is reset even when Update is false, so
            // these steps run once per deleted resource.
            AssingResource(null, ResourceDestination.Activity);
            SearchList = new List<int>(); Search_tb.Text = "";
            Num_Items_tb.Text = "0/0";
        }

        /// <summary>
        /// Without Variables.Permiteguardar it shows a trial or licence message, revalidates and
        /// stops. Otherwise it writes the report to the chosen file and opens it.
        /// </summary>
        private void ExportoExcel(object sender, RoutedEventArgs e)
        {
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Properties.Resources.Trial_Expired_Text_1, Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.License_Error_Text_1 + "\n" + Properties.Resources.License_Error_Text_2, Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                MainWindow.ValidateLicense(false);
                return;
            }
            // The suggested name is "Resources - " plus the project name, and only .xlsx is
            // offered.
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                FileName = "Resources - " + project.Name,
                DefaultExt = ".xlsx",
                Filter = "Excel Files (.xlsx)|*.xlsx"
            };
            bool? flag = saveFileDialog.ShowDialog();
            if (!(flag == true))
            {
                return;
            }
            try
            {
                // Any failure while building or opening the report is shown as a message and does
                // not escape the handler.
                BudgetReport.CreateResourcesReport(project, saveFileDialog.FileName);
                Proyect.ShowExcelFile(saveFileDialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public event UpdateTextsBudgetHandler UpdateTextsBudget;
        public delegate void UpdateTextsBudgetHandler();

        /// <summary>
        /// Reads sheet 1 in two passes: the first collects IDs and repeats for a confirmation, and
        /// the second renames chapters and creates or updates resources. Activities of updated
        /// resources then get their unit cost recalculated.
        /// </summary>
        private void ImportFromExcel(object sender, RoutedEventArgs e)
        {
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Properties.Resources.Trial_Expired_Text_1, Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(Properties.Resources.License_Error_Text_1 + "\n" + Properties.Resources.License_Error_Text_2, Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                MainWindow.ValidateLicense(false);
                return;
            }

            OpenFileDialog op = new OpenFileDialog
            {
                Title = Properties.Resources.Dialog_Excel_Import_Update_Resources_Cap,
                DefaultExt = ".xlsx",
                Filter = "Excel Files (.xlsx)|*.xlsx"
            };
            bool? flag = op.ShowDialog();
            if (flag == true)
            {
                // Processing and IsNeededToSaveProject are set before reading, and Processing is
                // cleared again only after the whole import, error or not.
                Variables.Processing = true;
                Variables.IsNeededToSaveProject = true;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                // Each activity that uses an updated resource is added once and recalculated after
                // the sheet is read.
                List<Activity> actstoupdatecost = new List<Activity>();
                List<string> resids = new List<string>();
                List<string> residsrep = new List<string>();
                Dictionary<string, string> resdestino = new Dictionary<string, string>();

                // The menu's CommandParameter picks the mode: "Import" creates missing resources,
                // and any other value only updates existing ones.
                string comm = ((MenuItem)sender).CommandParameter.ToString(); //Import || Update
                int j = -1;
                try
                {
                    // j stays -1 if opening the workbook fails, and the error message shows it as
                    // the row.
                    XLWorkbook MyWorkBook = new XLWorkbook(op.FileName);

                    IXLWorksheet activeWorksheet = MyWorkBook.Worksheet(1);
                    int row = -1;
                    string src = "";

                    // The first used cell fixes the starting row and the ID column. Unit, name and
                    // cost are read from the next three columns.
                    int.TryParse(activeWorksheet.FirstCellUsed().Address.RowNumber.ToString(), out int InitRow);
                    int.TryParse(activeWorksheet.FirstCellUsed().Address.ColumnNumber.ToString(), out int InitColumn);
                    int.TryParse(activeWorksheet.LastCellUsed().Address.RowNumber.ToString(), out int LastRow);

                    // Because j is increased after the test, the first row read is InitRow + 2 and
                    // the last is LastRow + 1. That last row lies past the last used cell, so its
                    // ID is empty and it is ignored.
                    j = InitRow + 1;
                    while (j++ <= LastRow)
                    {
                        string id = activeWorksheet.Cell(j, InitColumn).GetString();
                        string un = activeWorksheet.Cell(j, InitColumn + 1).GetString();
                        // A chapter header row has an ID ending in " #n", where n is the next
                        // chapter index, and an empty unit. With row at -1 the suffix is " #0".
                        string ss = src = " #" + (row + 1);
                        if (id != "" && id.EndsWith(ss) && un == "")
                        {
                            // Headers after index 10 end the scan, so at most chapters 0 to 10 are
                            // read.
                            if (row >= 10)
                                break;
                            row++;
                        }
                        else if (id != "")
                        {
                            // An ID seen before goes into residsrep once for each extra
                            // occurrence; resids keeps each ID once.
                            if (resids.Contains(id))
                            {
                                residsrep.Add(id);
                            }
                            if (!resids.Contains(id))
                            {
                                resids.Add(id);
                            }
                        }
                    }

                    MessageBoxResult show = MessageBoxResult.Yes;
                    // Repeated IDs need confirmation; at most 10 are listed, followed by "and
                    // others".
                    if (residsrep.Count > 0)
                    {
                        string message = "";
                        message = residsrep.Count.ToString() + " " + Properties.Resources.Dialog_Excel_Import_Update_Resources_Text_1;
                        int i = 0;
                        foreach (string x in residsrep)
                        {
                            i++;
                            message += "\n\t • " + x;
                            if (i >= 10)
                            {
                                message += "\n" + Properties.Resources.Dialog_And_Others + "...";
                                break;
                            }
                        }
                        message += "\n" + Properties.Resources.Dialog_Excel_Import_Update_Resources_Text_2;
                        message += "\n\n" + Properties.Resources.Do_you_want_to_proceed;
                        show = MessageBox.Show(message, Properties.Resources.Dialog_Excel_Import_Update_Resources_Cap, MessageBoxButton.YesNo);
                    }

                    if (show == MessageBoxResult.Yes)
                    {

                        // The second pass restarts at the same row and chapter counter, and it
                        // trims the cells before comparing.
                        j = InitRow + 1;
                        row = -1;
                        // cpup starts at minus the number of repeated rows, so each repeat lowers
                        // the update count shown at the end by one.
                        int cpcr = 0, cpup = -residsrep.Count;
                        while (j++ <= LastRow)
                        {
                            string id = activeWorksheet.Cell(j, InitColumn).GetString().Trim();
                            string un = activeWorksheet.Cell(j, InitColumn + 1).GetString().Trim();
                            string na = activeWorksheet.Cell(j, InitColumn + 2).GetString().Trim();
                            src = " #" + (row + 1);
                            if (id != "" && id.EndsWith(src) && un == "")
                            {
                                if (row >= 10)
                                    break;
                                row++;
                                // The header's third column becomes the name of chapter row.
                                project.Chapters[row].Name = na;
                            }
                            else if (id != "")
                            {
                                // A cost that cannot be read as a double leaves cc at 0.
                                activeWorksheet.Cell(j, InitColumn + 3).TryGetValue(out double cc);

                                Resource rtmp = new Resource { ID = id, Unit = un, Name = na, CostByConsuption = cc };
                                Resource rfnd = null;
                                bool fnd = false;
                                // Each chapter is searched with IndexOf against the temporary
                                // resource, and the first match gets the sheet's name and cost in
                                // place.
                                foreach (Chapter ch in project.Chapters)
                                {
                                    int in1 = ch.Resources.IndexOf(rtmp);
                                    if (in1 != -1)
                                    {
                                        ch.Resources[in1].Name = na;
                                        ch.Resources[in1].CostByConsuption = cc;
                                        fnd = true;
                                        rfnd = ch.Resources[in1];
                                        break;
                                    }
                                }

                                // In Update mode a resource that is not found is skipped rather
                                // than created. Only Import adds new resources, and those always
                                // get availability 1 and project.Calendars[1], or Calendars[0]
                                // when the project has only one.
                                if (fnd == false && comm == "Import")
                                {
                                    cpcr++;
                                    rtmp.MaximunAvalability = 1;
                                    rtmp.Chapter = row.ToString();
                                    rtmp.Calendar = project.NaturalCalendar ?? project.Calendars[0];
                                    if (Array.IndexOf(Variables.CapitulosJornadaTipo, rtmp.Chapter) >= 0)
                                    {
                                        rtmp.WorkByDay = Variables.JornadaRecursos;
                                    }
                                    else
                                    {
                                        rtmp.WorkByDay = null;
                                    }
                                    project.Chapters[row].AddResource(rtmp);
                                }
                                else if (fnd == true)
                                {
                                    cpup++;
                                    // A found resource that sits under a different header than its
                                    // current chapter is moved there with MoveResource, and its
                                    // unit is then overwritten.
                                    if (row.ToString() != rfnd.Chapter)
                                    {
                                        MoveResource(rfnd, row.ToString());
                                    }
                                    rfnd.Unit = rtmp.Unit;
                                    foreach (Activity a in rfnd.Activities)
                                    {
                                        if (!actstoupdatecost.Contains(a))
                                            actstoupdatecost.Add(a);
                                    }
                                }
                            }

                        }
                        // Lines with a zero count are left out of the summary message.
                        string mess1 = (cpcr > 0) ? "\n\t• " + cpcr.ToString() + " " + Properties.Resources.Resources_imported : "", mess2 = (cpup > 0) ? "\n\t• " + cpup.ToString() + " " + Properties.Resources.Resources_updated : "";
                        MessageBox.Show(Properties.Resources.Dialog_Excel_Import_Update_Resources_Text_3 + ": " + mess1 + mess2,
                           Properties.Resources.Dialog_Excel_Import_Update_Resources_Cap, MessageBoxButton.OK);
                    }
                }
                catch (Exception ex)
                {
                    string mess = Properties.Resources.Dialog_Import_Update_Resources_Error;
                    mess += "\nFile:\t" + Path.GetFileName(op.FileName);
                    // j has already been increased past the row that was read, so the row shown is
                    // the one being processed when the error occurred.
                    mess += "\n" + Properties.Resources.Row + ":\t" + j.ToString();
                    mess += "\n\n" + Properties.Resources.Error + ":\n" + ex.Message;
                    MessageBox.Show(mess, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                // The remaining steps run whether or not the import succeeded or was cancelled at
                // the confirmation.
                treeGrid.SelectedNodes.Clear();

                for (int i = 0; i < actstoupdatecost.Count; i++)
                {
                    // Only the last activity gets true from UnitCostUpdated; the earlier ones get
                    // false.
                    actstoupdatecost[i].UnitCostUpdated(i == actstoupdatecost.Count - 1);
                    foreach (ActivityResource ar in actstoupdatecost[i].Resources)
                    {
                        if (resdestino.ContainsKey(ar.Resource.ID))
                        {
                            ar.Resource.Chapter = resdestino[ar.Resource.ID];
                        }
                    }
                }
                // Processing is cleared before UpdateTextsBudget is raised.
                Variables.Processing = false;
                UpdateTextsBudget();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        }

        public event SelectActivityHandler SelectActivity;
        public delegate void SelectActivityHandler(Activity Activity, Resource Res);

        /// <summary>
        /// Edits to the detail text boxes refresh the yellow highlights unless a cell click is
        /// being handled.
        /// </summary>
        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            if (NewSelection) return;
            treeGrid.DataContext = this;
            UpdateColorAlert();
        }

        private void NewResourceOpen_Click(object sender, RoutedEventArgs e)
        {
            NewdResourceOpen();
        }

        /// <summary>
        /// The search is reset and its panel collapsed before ResourceNew is raised.
        /// </summary>
        private void NewdResourceOpen()
        {
            SearchList = new List<int>(); Search_tb.Text = "";
            Num_Items_tb.Text = "0/0";
            gr_Find_Add.Visibility = Visibility.Collapsed;
            ResourceNew();
        }

        private void dg_act_CurrentCellChanged(object sender, EventArgs e)
        {
            // Holding Ctrl clears Variables.SelectedactivitiesNodes before the new activity is
            // reported.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                Variables.SelectedactivitiesNodes.Clear();

            Activity act = (Activity)dg_act.CurrentItem;
            if (act == null) return;
            GridTreeNode gtn = (GridTreeNode)treeGrid.SelectedNode;
            // The current tree node's resource is stored in RES and passed along with the
            // activity.
            SelectActivity(act, RES = (Resource)gtn.Item);
        }

        /// <summary>
        /// Rescans every tree node, records each match's index in SearchList and selects only the
        /// first match. Rows whose DisplayID contains "#" are never searched.
        /// </summary>
        private void Search_tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (treeGrid == null) return;
            string text = Search_tb.Text;
            treeGrid.SelectedNodes.Clear();
            SearchList = new List<int>();
            int num = -1;
            int src = -1;
            foreach (GridTreeNode gtn in treeGrid.InternalGrid.Nodes)
            {
                num++;
                // The radio button picks whether Name or ID is compared.
                if (!((Resource)gtn.Item).DisplayID.Contains("#"))
                {
                    string text2;
                    if (NameSearch_rb.IsChecked.Value)
                        text2 = ((Resource)gtn.Item).Name;

                    else text2 = ((Resource)gtn.Item).ID;

                    // With case matching off, both sides are lowered. The lowered text then also
                    // feeds the emptiness check below.
                    if (cb_cases.IsChecked == false)
                    {
                        text2 = text2.ToLower();
                        text = text.ToLower();
                    }
                    // Empty search text matches every searchable row, so the first one is
                    // selected, although the counter shows 0/0.
                    if (text2.Contains(text))
                    {
                        SearchList.Add(num);
                        src++;
                        if (src == 0)
                            treeGrid.SelectedNodes.Add(gtn);
                    }
                }
            }
            // With text present the counter reads "1/N", or "0/0" when nothing matches.
            if (text.Trim() != "")
            {
                Num_Items_tb.Text = (SearchList.Count > 0 ? 1 : 0).ToString() + "/" + (src + 1).ToString();
            }
            else
            {
                Num_Items_tb.Text = "0/0";
            }
            // The grid row is the node index plus one. With no match the view scrolls to row 1.
            if (src >= 0)
            {
                rowindex.RowIndex = SearchList[0] + 1;
            }
            else
            {
                rowindex.RowIndex = 1;
            }
            treeGrid.InternalGrid.ScrollInView(rowindex);
        }

        /// <summary>
        /// Moves to the next match and wraps from the last to the first. With 3 matches and
        /// searchindex at 2, it goes to 0 and shows "1/3".
        /// </summary>
        private void Search_Button_Next_Click(object sender, RoutedEventArgs e)
        {
            if (SearchList == null || SearchList.Count == 0)
            {
                return;
            }
            // searchindex is not reset by a new search, so it continues from the last position it
            // held.
            searchindex++;
            treeGrid.SelectedNodes.Clear();
            if (searchindex >= SearchList.Count)
                searchindex = 0;
            treeGrid.SelectedNodes.Add(treeGrid.InternalGrid.Nodes[SearchList[searchindex]]);
            rowindex.RowIndex = SearchList[searchindex] + 1;
            treeGrid.InternalGrid.ScrollInView(rowindex);

            Num_Items_tb.Text = (searchindex + 1).ToString() + "/" + SearchList.Count.ToString();
            updateGrid();
        }

        /// <summary>
        /// Moves to the previous match and wraps from the first to the last. With 3 matches and
        /// searchindex at 0, it goes to 2 and shows "3/3".
        /// </summary>
        private void Search_Button_Prev_Click(object sender, RoutedEventArgs e)
        {
            if (SearchList == null || SearchList.Count == 0)
            {
                return;
            }
            searchindex--;
            treeGrid.SelectedNodes.Clear();
            if (searchindex < 0)
                searchindex = SearchList.Count - 1;
            treeGrid.SelectedNodes.Add(treeGrid.InternalGrid.Nodes[SearchList[searchindex]]);
            rowindex.RowIndex = SearchList[searchindex] + 1;
            treeGrid.InternalGrid.ScrollInView(rowindex);

            Num_Items_tb.Text = (searchindex + 1).ToString() + "/" + SearchList.Count.ToString();
            updateGrid();
        }

        /// <summary>
        /// Switching between name and ID search reruns the search with the current text.
        /// </summary>
        private void Change_Crieria(object sender, RoutedEventArgs e)
        {
            Search_tb_TextChanged(null, null);
        }

        private void cb_cases_check_Changed(object sender, RoutedEventArgs e)
        {
            Search_tb_TextChanged(null, null);
        }

        private void SortResources_Click(object sender, RoutedEventArgs e)
        {
            ResourcesSort();
        }




        /// <summary>
        /// Opens a help window that offers only the Spanish document.
        /// </summary>
        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            List<Tuple<string, string>> languages = new List<Tuple<string, string>>
            {
                Tuple.Create("Spanish", "Information_Structure_SP.xps")
            };

            ShowHelp showHelp = new ShowHelp("Bases de Datos de Precios y Sistema de Clasificación", languages);
            showHelp.Show();
        }

        /// <summary>
        /// The unit is written to RES only on Enter or Tab; other typing just changes the box and
        /// its highlight.
        /// </summary>
        private void tb_Ud_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                RES.Unit = tb_Ud.Text;
            }
        }

        /// <summary>
        /// The name is written to RES only on Enter or Tab.
        /// </summary>
        private void tb_Name_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                RES.Name = tb_Name.Text;
            }
        }

        private void UpdateColorAlert(object sender, RoutedEventArgs e)
        {
            UpdateColorAlert();
        }

        /// <summary>
        /// IsChapter true forces all four fields white. Otherwise a field turns yellow when a
        /// non-chapter resource is missing its value.
        /// </summary>
        private void UpdateColorAlert(bool IsChapter = false)
        {
            if (IsChapter)
            {

                tb_Ud.Background = Brushes.White;
                tb_Precio.Background = Brushes.White;
                tb_Name.Background = Brushes.White;
                tb_Ava.Background = Brushes.White;

            }
            else
            {

                // Unit and name are checked from the text boxes, so an empty box turns yellow
                // before anything is committed.
                tb_Ud.Background = (RES != null && !RES.IsChapter && tb_Ud.Text.Trim() == "") ? Brushes.Yellow : Brushes.White;
                // Cost and availability are checked on RES itself, and IDs containing "%" never
                // turn yellow, which matches their exclusion from the consumption total.
                tb_Precio.Background = (RES != null && !RES.IsChapter && !RES.ID.Contains("%") && (RES.CostByConsuption == null || RES.CostByConsuption == 0)) ? Brushes.Yellow : Brushes.White;
                tb_Name.Background = (RES != null && !RES.IsChapter && tb_Name.Text.Trim() == "") ? Brushes.Yellow : Brushes.White;
                tb_Ava.Background = (RES != null && !RES.IsChapter && !RES.ID.Contains("%") && (RES.MaximunAvalability == null || RES.MaximunAvalability == 0)) ? Brushes.Yellow : Brushes.White;

            }
        }
    }
}
