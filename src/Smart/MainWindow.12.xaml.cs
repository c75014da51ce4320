using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Zip;
using RibbonControls = Microsoft.Windows.Controls.Ribbon;
using DockingManager = Syncfusion.Windows.Tools.Controls.DockingManager;

namespace Smart
{
    public partial class MainWindow : Window
    {
        internal MainWindow Window;
        internal Grid LayoutRoot;
        internal RibbonControls.Ribbon Ribbon;

        internal RibbonControls.RibbonTab tab_main;
        internal RibbonControls.RibbonGroup g_project;
        internal RibbonControls.RibbonGroup g_files;
        internal RibbonControls.RibbonGroup g_import;
        internal RibbonControls.RibbonGroup g_Add;
        internal RibbonControls.RibbonGroup g_Control;
        internal RibbonControls.RibbonGroup g_go;
        internal RibbonControls.RibbonGroup g_Color;
        internal RibbonControls.RibbonButton SbAColor;
        internal RibbonControls.RibbonGroup g_print;
        internal RibbonControls.RibbonGroup g_quality;
        internal RibbonControls.RibbonGroup g_portfolio;
        internal RibbonControls.RibbonGroup g_info;
        internal RibbonControls.RibbonGroup bt_new_version;

        internal RibbonControls.RibbonTab tab_BIM;
        internal RibbonControls.RibbonGroup g_Merge;
        internal TextBlock tb_bimserver_status;
        internal RibbonControls.RibbonGroup g_4Dpanel;
        internal RibbonControls.RibbonRadioButton rb_highlight_selected_activity;
        internal RibbonControls.RibbonRadioButton rb_hidde_no_realated_objects;
        internal RibbonControls.RibbonRadioButton rb_show_unassigned_objects;
        internal ComboBox cb_phase;
        internal RibbonControls.RibbonRadioButton rb_show_phase;
        internal RibbonControls.RibbonGroup g_4DCapture;
        internal RibbonControls.RibbonButton cb_ViewOrthographic;
        internal RibbonControls.RibbonButton cb_View_3DGrid;
        internal RibbonControls.RibbonButton cb_ZoomSelected;
        internal RibbonControls.RibbonButton cb_RenderSpeed;
        internal RibbonControls.RibbonButton rb_rotate;
        internal RibbonControls.RibbonTextBox tb_enhancedLight;
        internal RibbonControls.RibbonRadioButton rb_show_single_mode;
        internal RibbonControls.RibbonRadioButton rb_show_plus_mode;

        internal RibbonControls.RibbonTab tab_BIM_4D;
        internal RibbonControls.RibbonRadioButton tg_show_BaseLine;
        internal RibbonControls.RibbonRadioButton tg_show_Control;
        internal RibbonControls.RibbonRadioButton tg_show_Actual;
        internal RibbonControls.RibbonRadioButton IFC_Baseline;
        internal RibbonControls.RibbonRadioButton IFC_Current;
        internal RibbonControls.RibbonComboBox cb_step4D;
        internal DatePicker From4D;
        internal DatePicker To4D;
        internal RibbonControls.RibbonButton bt_IFCPrevious_4D;
        internal RibbonControls.RibbonRadioButton bt_IFCPlay_4D;
        internal RibbonControls.RibbonButton bt_IFCNext_4D;
        internal RibbonControls.RibbonRadioButton bt_IFCPause_4D;
        internal RibbonControls.RibbonRadioButton bt_IFCStop_4D;
        internal RibbonControls.RibbonRadioButton IFC_4DSpeed_Slow;
        internal RibbonControls.RibbonRadioButton IFC_4DSpeed_Mediun;
        internal RibbonControls.RibbonRadioButton IFC_4DSpeed_Fast;
        internal RibbonControls.RibbonButton HighLightWIP;
        internal RibbonControls.RibbonRadioButton bt_IFCRecord_4D;
        internal RibbonControls.RibbonButton VideoPreferences;

        internal RibbonControls.RibbonTab tab_show;
        internal TextBlock g_compute;
        internal RibbonControls.RibbonCheckBox cb_Compute_Critical_activities;
        internal RibbonControls.RibbonCheckBox cb_Compute_Overconsuption;
        internal RibbonControls.RibbonCheckBox cb_Compute_Total_float;
        internal TextBlock g_viewgantt;
        internal RibbonControls.RibbonCheckBox cb_Show_Relationships;
        internal RibbonControls.RibbonCheckBox cb_Show_Noneworkingdays;
        internal RibbonControls.RibbonCheckBox cb_Highlight_CriticalActivities;
        internal RibbonControls.RibbonCheckBox cb_Show_Guidelines;
        internal RibbonControls.RibbonCheckBox cb_Show_Deadline;
        internal RibbonControls.RibbonCheckBox cb_Show_Overconsuption;
        internal RibbonControls.RibbonCheckBox cb_LookAhead;
        internal DatePicker dp_lookAhead;
        internal RibbonControls.RibbonCheckBox cb_Show_ActivityName;
        internal TextBlock g_Progress;
        internal RibbonControls.RibbonCheckBox cb_Show_BaseLine;
        internal RibbonControls.RibbonCheckBox cb_Show_Voidexecuted;
        internal TextBlock g_histograms;
        internal RibbonControls.RibbonRadioButton cb_EVM_HISTOGRAM_Mode;
        internal RibbonControls.RibbonRadioButton cb_Show_EVM_HISTOGRAM;
        internal TextBlock g_viewGraph;
        internal RibbonControls.RibbonCheckBox cb_graph_critical_path;
        internal RibbonControls.RibbonRadioButton cb_graph_as_porject_grid;
        internal RibbonControls.RibbonRadioButton cb_graph_as_complete_project;
        internal TextBlock g_viewWBS;
        internal RibbonControls.RibbonButton cb_wbs_as_grid;
        internal RibbonControls.RibbonButton rb_only_nodes;
        internal RibbonControls.RibbonButton rb_orientacion_wbs;
        internal Slider sl_WBSBoxWidth;
        internal Slider sl_WBSBoxHeight;
        internal Slider sl_WBSBoxMargin;

        internal DockingManager dockingManager;
        internal Grid GanttPanel;
        internal Paneles.ActivityGridV2 Tr_activities2;
        internal GridSplitter GS_Main;
        internal TabControl tc_central;
        internal TabItem ti_panel_gantt;
        internal ScrollViewer sc_gantt;
        internal Paneles.Gantt pn_gantt;
        internal TabItem ti_panel_lob;
        internal ScrollViewer sc_lob;
        internal Paneles.LOB pn_lob;
        internal TabItem ti_panel_graph;
        internal Button bt_LinearMode;
        internal Button bt_ExpandedMode;
        internal Button bt_TaktMode;
        internal ScrollViewer sc_graph;
        internal Paneles.Graph pn_graph;
        internal TabItem ti_ws2;
        internal Paneles.WBS2 pn_WBS2;
        internal TabItem ti_calendars;
        internal Paneles.CalendarPanel pn_calendar;
        internal TabItem ti_budget;
        internal Paneles.BudgetPanel pn_budget;
        internal TabItem ti_EMV;
        internal Paneles.ControlPanel pn_control;
        internal GridSplitter gs_histogram;
        internal ScrollViewer sc_histrogram;
        internal Paneles.HistogramsPanel pn_Histograms;
        internal Grid g_histogram_legend;
        internal TextBlock tb_Histogram;
        internal DataGrid dg_resources;
        internal MenuItem mi_remove_resource_histogram;
        internal Grid sp_schedule;
        internal CheckBox showdaily;
        internal ComboBox cb_base_line;
        internal ToggleButton tbt_actual_cost;
        internal ToggleButton tbt_remainig_budget;
        internal ToggleButton tbt_actual_cost_remainig_budget;
        internal ToggleButton tbt_planned_value;
        internal ToggleButton tbt_earn_value;

        internal Grid lg_resources;
        internal GroupBox gb_New_Resource;
        internal TextBox tb_nr_id;
        internal TextBox tb_nr_name;
        internal ComboBox cb_nr_chapter;
        internal Paneles.ProjectResourcesPanel pn_project_resources;
        internal Paneles.BIM_Objects_Panel pl_BIMObjects;
        internal ScrollViewer pn_locations;
        internal DataGrid dg_departments;
        internal DataGridComboBoxColumn cb_responsibles_department;
        internal DataGrid dg_responsibles;
        internal DataGridComboBoxColumn cb_departmens_responsible;
        internal DataGrid dg_phases;
        internal DataGrid dg_zones;
        internal DataGridComboBoxColumn cb_responsibles_zones;
        internal DataGrid dg_areas;
        internal DataGridComboBoxColumn cb_responsibles_areas;
        internal DataGrid dg_leves;
        internal Grid ActivityProperties;
        internal ScrollViewer sv_panel_properties;
        internal Paneles.PropertiesPanel pn_properties;
        internal Paneles.ResourcesPanel pl_resources;
        internal Paneles.RelationshipsPanel pl_relationships;
        internal Paneles.PruebaBim pl_bim;

        /// <summary>
        /// Builds the whole window in code, in place of a XAML-generated initializer. Every named
        /// field below is assigned here. Handlers wired in this method can reach these fields only
        /// after the Build* calls have run, because that is where they are assigned.
        /// </summary>
        private void InitializeComponent()
        {
            Window = this;
            Window.Closing += OnClosing;
            Window.ContentRendered += Window_ContentRendered;

            LayoutRoot = new Grid();
            LayoutRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            LayoutRoot.RowDefinitions.Add(new RowDefinition());
            Content = LayoutRoot;

            BuildRibbon();
            BuildDockingPanels();
        }

        /// <summary>
        /// Ribbon controls are created with no header, label or name. Each one's position within
        /// its group, and the order of the groups within a tab, is its only identity. Inserting or
        /// reordering a line shifts every later item, so the handler stays attached to a different
        /// visual slot.
        /// </summary>
        private void BuildRibbon()
        {
            Ribbon = new RibbonControls.Ribbon();
            Ribbon.SelectionChanged += Ribbon_SelectionChanged;
            LayoutRoot.Children.Add(Ribbon);

            var applicationMenu = new RibbonControls.RibbonApplicationMenu();
            // The application menu gets 46 items with no text of their own. Several consecutive
            // items share one handler, such as the five ChangeLanguage entries. Such a handler can
            // tell the items apart only by the sender, so the count and order of each run must
            // stay as they are.
            for (int i = 0; i < 5; i++)
                AddMenuItem(applicationMenu, ChangeLanguage);
            AddMenuItem(applicationMenu, ShowUserVariables);
            for (int i = 0; i < 3; i++)
                AddMenuItem(applicationMenu, ImportExternalFile);
            for (int i = 0; i < 2; i++)
                AddMenuItem(applicationMenu, ImportClassification);
            // This is a second run of ImportExternalFile items, separated from the first by the
            // two ImportClassification items. Merging the two runs would change which slot each
            // import item occupies.
            for (int i = 0; i < 9; i++)
                AddMenuItem(applicationMenu, ImportExternalFile);
            for (int i = 0; i < 2; i++)
                AddMenuItem(applicationMenu, ExportClassification);
            for (int i = 0; i < 9; i++)
                AddMenuItem(applicationMenu, WhitePaper_Click);
            for (int i = 0; i < 13; i++)
                AddMenuItem(applicationMenu, YouTubePlayer_Click);
            AddMenuItem(applicationMenu, OpenLicenseManager);
            AddMenuItem(applicationMenu, CloseAplication);
            Ribbon.ApplicationMenu = applicationMenu;

            // Main tab
            tab_main = AddTab();
            g_project = AddGroup(tab_main);
            AddButton(g_project, New);
            AddButton(g_project, Wizard);
            AddButton(g_project, ImportExternalFile);
            AddButton(g_project, RemoveEmptyActivities);
            g_files = AddGroup(tab_main);
            AddButton(g_files, Open);
            AddButton(g_files, Save);
            AddButton(g_files, SaveAs);
            g_import = AddGroup(tab_main);
            AddButton(g_import, ImportExternalFile);
            // The two RibbonButton_Click buttons share one handler and are distinguished only by
            // sender.
            AddButton(g_import, RibbonButton_Click);
            AddButton(g_import, RibbonButton_Click);
            g_Add = AddGroup(tab_main);
            AddButton(g_Add, MenuItem_Add_Click);
            AddButton(g_Add, MenuItem_Insert_Click);
            AddButton(g_Add, MenuItem_Insert_Level_Click);
            g_Control = AddGroup(tab_main);
            AddButton(g_Control, AddBaseLine);
            AddButton(g_Control, AddControl);
            g_go = AddGroup(tab_main);
            AddButton(g_go, GoToProjectStart);
            AddButton(g_go, GoToProjectFinish);
            AddButton(g_go, GoToSelectedActivity);
            g_Color = AddGroup(tab_main);
            SbAColor = AddButton(g_Color, Change_SbA_Color);
            g_print = AddGroup(tab_main);
            AddButton(g_print, Print_Click);
            g_quality = AddGroup(tab_main);
            AddButton(g_quality, Quality_Test);
            g_portfolio = AddGroup(tab_main);
            AddButton(g_portfolio, ExportoToPortfolio);
            g_info = AddGroup(tab_main);
            AddButton(g_info, ShowLanravioInfo);
            bt_new_version = AddGroup(tab_main);
            AddButton(bt_new_version, NewVersion);

            // BIM tab
            tab_BIM = AddTab();
            g_Merge = AddGroup(tab_BIM);
            AddButton(g_Merge, OpenBCF);
            AddButton(g_Merge, LoadIFC_Local);
            // LoadIFC_BIMServer is attached to two adjacent buttons. The status TextBlock is added
            // directly after them, so it is the group's last item.
            AddButton(g_Merge, LoadIFC_BIMServer);
            AddButton(g_Merge, LoadIFC_BIMServer);
            tb_bimserver_status = new TextBlock();
            g_Merge.Items.Add(tb_bimserver_status);
            g_4Dpanel = AddGroup(tab_BIM);
            // These radio buttons and the ones in the 4D simulation group react through Click
            // rather than Checked. Click is raised by user interaction, so setting IsChecked from
            // code does not run IFCManagerOptions_Changed.
            rb_highlight_selected_activity = AddRadioButton(g_4Dpanel, IFCManagerOptions_Changed);
            rb_hidde_no_realated_objects = AddRadioButton(g_4Dpanel, IFCManagerOptions_Changed);
            rb_show_unassigned_objects = AddRadioButton(g_4Dpanel, IFCManagerOptions_Changed);
            cb_phase = new ComboBox();
            cb_phase.SelectionChanged += Cb_PhaseChanged;
            g_4Dpanel.Items.Add(cb_phase);
            rb_show_phase = AddRadioButton(g_4Dpanel, IFCManagerOptions_Changed);
            g_4DCapture = AddGroup(tab_BIM);
            AddButton(g_4DCapture, IFCCapture_Image);
            cb_ViewOrthographic = AddButton(g_4DCapture, View_Orthographic);
            cb_View_3DGrid = AddButton(g_4DCapture, View_3DGrid);
            cb_ZoomSelected = AddButton(g_4DCapture, ZoomSelected);
            cb_RenderSpeed = AddButton(g_4DCapture, Render_Speed);
            rb_rotate = AddButton(g_4DCapture, IFC_Rotate);
            AddButton(g_4DCapture, IFC_Enhanced_lighting);
            tb_enhancedLight = new RibbonControls.RibbonTextBox();
            g_4DCapture.Items.Add(tb_enhancedLight);
            AddButton(g_4DCapture, IFC_Show_Background);
            AddButton(g_4DCapture, IFC_CuttingPlane);
            // Both display-mode radio buttons share Show3DPlusMode, so the handler must read which
            // of the two is checked.
            rb_show_single_mode = AddRadioButton(g_4DCapture, Show3DPlusMode);
            rb_show_plus_mode = AddRadioButton(g_4DCapture, Show3DPlusMode);

            // 4D simulation tab
            tab_BIM_4D = AddTab();
            // This group is kept only as a local because no field refers to it. Its items are
            // reached through their own fields.
            var g_simulation = AddGroup(tab_BIM_4D);
            tg_show_BaseLine = AddRadioButton(g_simulation, IFCManagerOptions_Changed);
            tg_show_Control = AddRadioButton(g_simulation, IFCManagerOptions_Changed);
            tg_show_Actual = AddRadioButton(g_simulation, IFCManagerOptions_Changed);
            IFC_Baseline = AddRadioButton(g_simulation, Source_4D);
            IFC_Current = AddRadioButton(g_simulation, Source_4D);
            cb_step4D = new RibbonControls.RibbonComboBox();
            // The step list lives in a RibbonGallery inside the combo box. Selection changes are
            // observed on the gallery, so the combo box itself has no handler.
            var stepGallery = new RibbonControls.RibbonGallery();
            stepGallery.SelectionChanged += Step_4D;
            cb_step4D.Items.Add(stepGallery);
            g_simulation.Items.Add(cb_step4D);
            From4D = new DatePicker();
            g_simulation.Items.Add(From4D);
            To4D = new DatePicker();
            g_simulation.Items.Add(To4D);
            bt_IFCPrevious_4D = AddButton(g_simulation, IFCPrevious_4D);
            // Play, Pause and Stop are radio buttons so that one of them appears selected at a
            // time. Previous and Next are plain buttons because they are one-shot actions.
            bt_IFCPlay_4D = AddRadioButton(g_simulation, IFCPlay_4D);
            bt_IFCNext_4D = AddButton(g_simulation, IFCNext_4D);
            bt_IFCPause_4D = AddRadioButton(g_simulation, IFCPause_4D);
            bt_IFCStop_4D = AddRadioButton(g_simulation, IFCStop_4D);
            IFC_4DSpeed_Slow = AddRadioButton(g_simulation, IFCSpeed_Changed);
            IFC_4DSpeed_Mediun = AddRadioButton(g_simulation, IFCSpeed_Changed);
            IFC_4DSpeed_Fast = AddRadioButton(g_simulation, IFCSpeed_Changed);
            HighLightWIP = AddButton(g_simulation, IFCShowYellows_4D);
            bt_IFCRecord_4D = AddRadioButton(g_simulation, IFCRecord_4D);
            VideoPreferences = AddButton(g_simulation, VideoSetting);

            // View tab
            tab_show = AddTab();
            // For the View tab, each group's header is a TextBlock kept in a field, so its text
            // can be set after construction. The group objects themselves are kept only in locals.
            g_compute = new TextBlock();
            var computeGroup = AddGroup(tab_show, g_compute);
            // The critical-activity and total-float checkboxes feed the same UpdateProjectVisuals
            // handler as most of the Gantt view options. One redraw path serves all of them.
            cb_Compute_Critical_activities = AddCheckBox(computeGroup, UpdateProjectVisuals);
            cb_Compute_Overconsuption = AddCheckBox(computeGroup, Compute_ResourceOverconsuption);
            cb_Compute_Total_float = AddCheckBox(computeGroup, UpdateProjectVisuals);

            g_viewgantt = new TextBlock();
            var ganttGroup = AddGroup(tab_show, g_viewgantt);
            cb_Show_Relationships = AddCheckBox(ganttGroup, UpdateProjectVisuals);
            cb_Show_Noneworkingdays = AddCheckBox(ganttGroup, UpdateProjectVisuals);
            cb_Highlight_CriticalActivities = AddCheckBox(ganttGroup, UpdateProjectVisuals);
            cb_Show_Guidelines = AddCheckBox(ganttGroup, UpdateProjectVisuals);
            cb_Show_Deadline = AddCheckBox(ganttGroup, UpdateProjectVisuals);
            cb_Show_Overconsuption = AddCheckBox(ganttGroup, cb_Show_Overconsuption_Click);
            cb_LookAhead = AddCheckBox(ganttGroup, UpdateProjectVisuals);
            dp_lookAhead = new DatePicker();
            // The look-ahead date uses SelectedDateChanged, so it fires on every date change,
            // including one set from code. The look-ahead checkbox next to it fires only on click.
            dp_lookAhead.SelectedDateChanged += LookAheadDateChanged;
            ganttGroup.Items.Add(dp_lookAhead);
            cb_Show_ActivityName = AddCheckBox(ganttGroup, cb_Show_ActivityName_Click);

            g_Progress = new TextBlock();
            var progressGroup = AddGroup(tab_show, g_Progress);
            cb_Show_BaseLine = AddCheckBox(progressGroup, ShowBaseLine_Checked);
            cb_Show_Voidexecuted = AddCheckBox(progressGroup, ShowExecutedActivities);

            g_histograms = new TextBlock();
            var histogramsGroup = AddGroup(tab_show, g_histograms);
            cb_EVM_HISTOGRAM_Mode = AddRadioButton(histogramsGroup, SelectedHistogram);
            cb_Show_EVM_HISTOGRAM = AddRadioButton(histogramsGroup, SelectedHistogram);

            g_viewGraph = new TextBlock();
            var graphGroup = AddGroup(tab_show, g_viewGraph);
            cb_graph_critical_path = AddCheckBox(graphGroup, ShowGraphCriticalPath);
            // The two graph radio buttons share CambioGraphAsPorject, which must read which of
            // them is checked.
            cb_graph_as_porject_grid = AddRadioButton(graphGroup, CambioGraphAsPorject);
            cb_graph_as_complete_project = AddRadioButton(graphGroup, CambioGraphAsPorject);

            g_viewWBS = new TextBlock();
            var wbsGroup = AddGroup(tab_show, g_viewWBS);
            // These two plain buttons share CambioVisualizacionNodosWBS and are told apart by
            // sender.
            cb_wbs_as_grid = AddButton(wbsGroup, CambioVisualizacionNodosWBS);
            rb_only_nodes = AddButton(wbsGroup, CambioVisualizacionNodosWBS);
            rb_orientacion_wbs = AddButton(wbsGroup, CambioOrientacion);
            // The three sliders are created in order: width, height, margin. All of them report
            // through WBSBoxSizeChanged.
            sl_WBSBoxWidth = AddSlider(wbsGroup);
            sl_WBSBoxHeight = AddSlider(wbsGroup);
            sl_WBSBoxMargin = AddSlider(wbsGroup);
        }

        /// <summary>
        /// The docking manager gets its children in this order: schedule, resources, BIM objects,
        /// locations, properties, resource assignments, relationships, BIM view. Each panel is a
        /// direct child with no docking attributes set here.
        /// </summary>
        private void BuildDockingPanels()
        {
            dockingManager = new DockingManager();
            dockingManager.ActiveWindowChanged += DockingManager_ActiveWindowChanged;
            Grid.SetRow(dockingManager, 1);
            LayoutRoot.Children.Add(dockingManager);

            // Schedule panel
            GanttPanel = new Grid();
            GanttPanel.DragEnter += Tc_DragEnter;
            GanttPanel.DragLeave += Tc_DragLeave;
            GanttPanel.Drop += Tc_Drop;
            // The schedule panel is a 3x3 grid. Column 0 holds the activity grid, the Auto column
            // 1 holds the vertical splitter, and column 2 holds the views. Row 1 is Auto for the
            // horizontal splitter. Row 2 holds the histogram and its legend below the views.
            GanttPanel.ColumnDefinitions.Add(new ColumnDefinition());
            GanttPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            GanttPanel.ColumnDefinitions.Add(new ColumnDefinition());
            GanttPanel.RowDefinitions.Add(new RowDefinition());
            GanttPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            GanttPanel.RowDefinitions.Add(new RowDefinition());
            dockingManager.Children.Add(GanttPanel);

            // No row or column is set, so the activity grid sits in cell 0,0 and stays above the
            // histogram splitter.
            Tr_activities2 = new Paneles.ActivityGridV2();
            GanttPanel.Children.Add(Tr_activities2);

            // Placed in the Auto column with a fixed width of 5, the splitter resizes the star
            // columns on either side of it.
            GS_Main = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetColumn(GS_Main, 1);
            GanttPanel.Children.Add(GS_Main);

            tc_central = new TabControl();
            tc_central.SelectionChanged += TabControl_SelectionChanged;
            Grid.SetColumn(tc_central, 2);
            GanttPanel.Children.Add(tc_central);

            pn_gantt = new Paneles.Gantt();
            sc_gantt = new ScrollViewer { Content = pn_gantt };
            sc_gantt.SizeChanged += Sc_gantt_SizeChanged;
            // The Gantt, line-of-balance and histogram scroll viewers all report to
            // Cood_ScrollChanged. That shared handler receives all three viewers' scroll events,
            // so it must identify which viewer raised each one.
            sc_gantt.ScrollChanged += Cood_ScrollChanged;
            // Tabs are added in this order: Gantt, line of balance, graph, WBS, calendars, budget,
            // earned value. TabControl_SelectionChanged sees them only through that order or
            // through these fields.
            ti_panel_gantt = new TabItem { Content = sc_gantt };
            tc_central.Items.Add(ti_panel_gantt);

            var lobMenu = new ContextMenu();
            AddContextMenuItem(lobMenu, AbrirImagen);
            AddContextMenuItem(lobMenu, ShowLOBBackground);
            AddContextMenuItem(lobMenu, ShowLOBLeyends);
            // ContextMenuZoom is attached to two adjacent menu items, which are distinguished by
            // sender.
            AddContextMenuItem(lobMenu, ContextMenuZoom);
            AddContextMenuItem(lobMenu, ContextMenuZoom);
            AddContextMenuItem(lobMenu, ImprimirLOB);
            pn_lob = new Paneles.LOB();
            sc_lob = new ScrollViewer { Content = pn_lob, ContextMenu = lobMenu };
            sc_lob.SizeChanged += Sc_lob_SizeChanged;
            sc_lob.ScrollChanged += Cood_ScrollChanged;
            ti_panel_lob = new TabItem { Content = sc_lob };
            tc_central.Items.Add(ti_panel_lob);

            var graphModes = new StackPanel { Orientation = Orientation.Horizontal };
            bt_LinearMode = new Button();
            bt_LinearMode.Click += Graph_Mode_Click;
            graphModes.Children.Add(bt_LinearMode);
            bt_ExpandedMode = new Button();
            bt_ExpandedMode.Click += Graph_Mode_Click;
            graphModes.Children.Add(bt_ExpandedMode);
            bt_TaktMode = new Button();
            bt_TaktMode.Click += Graph_Mode_Click;
            graphModes.Children.Add(bt_TaktMode);
            pn_graph = new Paneles.Graph();
            sc_graph = new ScrollViewer { Content = pn_graph };
            var graphPanel = new DockPanel();
            // Setting the mode buttons to Dock.Top lets the graph scroll viewer, added last, take
            // the remaining space, because DockPanel fills with its last child by default.
            DockPanel.SetDock(graphModes, Dock.Top);
            graphPanel.Children.Add(graphModes);
            graphPanel.Children.Add(sc_graph);
            ti_panel_graph = new TabItem { Content = graphPanel };
            tc_central.Items.Add(ti_panel_graph);

            pn_WBS2 = new Paneles.WBS2();
            ti_ws2 = new TabItem { Content = pn_WBS2 };
            tc_central.Items.Add(ti_ws2);

            pn_calendar = new Paneles.CalendarPanel();
            ti_calendars = new TabItem { Content = pn_calendar };
            tc_central.Items.Add(ti_calendars);

            pn_budget = new Paneles.BudgetPanel();
            ti_budget = new TabItem { Content = pn_budget };
            tc_central.Items.Add(ti_budget);

            pn_control = new Paneles.ControlPanel();
            ti_EMV = new TabItem { Content = pn_control };
            tc_central.Items.Add(ti_EMV);

            // The splitter spans all three columns and lies in the Auto row, so dragging it trades
            // height between the top row and the histogram row. The DragCompleted handler runs
            // once, when the drag ends.
            gs_histogram = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
            gs_histogram.DragCompleted += Histogram_DragCompleted;
            Grid.SetRow(gs_histogram, 1);
            Grid.SetColumnSpan(gs_histogram, 3);
            GanttPanel.Children.Add(gs_histogram);

            // The histogram sits in column 2 under the views, so it lines up horizontally with the
            // Gantt and line-of-balance charts.
            pn_Histograms = new Paneles.HistogramsPanel();
            sc_histrogram = new ScrollViewer { Content = pn_Histograms };
            sc_histrogram.ScrollChanged += Cood_ScrollChanged;
            Grid.SetRow(sc_histrogram, 2);
            Grid.SetColumn(sc_histrogram, 2);
            GanttPanel.Children.Add(sc_histrogram);

            // The legend occupies column 0 of the histogram row, under the activity grid. Its own
            // rows are the title (Auto), the resource list (star) and the schedule options (Auto).
            g_histogram_legend = new Grid();
            g_histogram_legend.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g_histogram_legend.RowDefinitions.Add(new RowDefinition());
            g_histogram_legend.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(g_histogram_legend, 2);
            GanttPanel.Children.Add(g_histogram_legend);

            tb_Histogram = new TextBlock();
            g_histogram_legend.Children.Add(tb_Histogram);

            mi_remove_resource_histogram = new MenuItem();
            var resourcesMenu = new ContextMenu();
            resourcesMenu.Items.Add(mi_remove_resource_histogram);
            dg_resources = new DataGrid { ContextMenu = resourcesMenu };
            dg_resources.SelectionChanged += Dg_resources_SelectionChanged;
            Grid.SetRow(dg_resources, 1);
            g_histogram_legend.Children.Add(dg_resources);

            sp_schedule = new Grid();
            Grid.SetRow(sp_schedule, 2);
            g_histogram_legend.Children.Add(sp_schedule);
            var scheduleOptions = new WrapPanel();
            sp_schedule.Children.Add(scheduleOptions);
            // These six histogram-type radio buttons use Checked, unlike the ribbon's histogram
            // radio buttons, which use Click. Checked is also raised when IsChecked is set from
            // code. Being in the same parent, the six form one implicit group.
            for (int i = 0; i < 6; i++)
            {
                var histogramType = new RadioButton();
                histogramType.Checked += SelectedHistogram;
                scheduleOptions.Children.Add(histogramType);
            }
            showdaily = new CheckBox();
            // Both Checked and Unchecked go to one handler, which must read IsChecked to learn the
            // new state.
            showdaily.Checked += Showdaily_Checked;
            showdaily.Unchecked += Showdaily_Checked;
            scheduleOptions.Children.Add(showdaily);
            // The baseline combo box has no selection handler attached here.
            cb_base_line = new ComboBox();
            scheduleOptions.Children.Add(cb_base_line);
            // The five earned-value toggles are created in this order: actual cost, remaining
            // budget, both, planned value, earned value. Each reports through UpdateEVMVisuals on
            // click only.
            tbt_actual_cost = AddToggleButton(scheduleOptions);
            tbt_remainig_budget = AddToggleButton(scheduleOptions);
            tbt_actual_cost_remainig_budget = AddToggleButton(scheduleOptions);
            tbt_planned_value = AddToggleButton(scheduleOptions);
            tbt_earn_value = AddToggleButton(scheduleOptions);

            // Resources panel
            lg_resources = new Grid();
            // The resources panel shares the drag-and-drop handlers of the schedule panel, so
            // those handlers see drops from both places.
            lg_resources.DragEnter += Tc_DragEnter;
            lg_resources.DragLeave += Tc_DragLeave;
            lg_resources.Drop += Tc_Drop;
            lg_resources.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            lg_resources.RowDefinitions.Add(new RowDefinition());
            dockingManager.Children.Add(lg_resources);

            var newResourceFields = new StackPanel();
            tb_nr_id = new TextBox();
            newResourceFields.Children.Add(tb_nr_id);
            tb_nr_name = new TextBox();
            newResourceFields.Children.Add(tb_nr_name);
            cb_nr_chapter = new ComboBox();
            newResourceFields.Children.Add(cb_nr_chapter);
            // The close and add buttons have no content set here. They are told apart only by
            // their handlers.
            var closeNewResource = new Button();
            closeNewResource.Click += Close_NewResource_Click;
            newResourceFields.Children.Add(closeNewResource);
            var addNewResource = new Button();
            addNewResource.Click += NewResource_Click;
            newResourceFields.Children.Add(addNewResource);
            gb_New_Resource = new GroupBox { Content = newResourceFields };
            lg_resources.Children.Add(gb_New_Resource);

            pn_project_resources = new Paneles.ProjectResourcesPanel();
            Grid.SetRow(pn_project_resources, 1);
            lg_resources.Children.Add(pn_project_resources);

            pl_BIMObjects = new Paneles.BIM_Objects_Panel();
            dockingManager.Children.Add(pl_BIMObjects);

            // Locations panel
            var locations = new StackPanel();
            // Each combo-box column is added before its grid is placed in the stack, so the grid
            // already has that column when it is shown. The columns' item sources are not set in
            // this method.
            cb_responsibles_department = new DataGridComboBoxColumn();
            dg_departments = new DataGrid();
            dg_departments.Columns.Add(cb_responsibles_department);
            locations.Children.Add(dg_departments);
            cb_departmens_responsible = new DataGridComboBoxColumn();
            dg_responsibles = new DataGrid();
            dg_responsibles.Columns.Add(cb_departmens_responsible);
            locations.Children.Add(dg_responsibles);
            dg_phases = new DataGrid();
            // Only the phases grid reacts to cell edits. The other location grids have no edit
            // handler attached here.
            dg_phases.CellEditEnding += Dg_phases_CellEditEnding;
            locations.Children.Add(dg_phases);
            cb_responsibles_zones = new DataGridComboBoxColumn();
            dg_zones = new DataGrid();
            dg_zones.Columns.Add(cb_responsibles_zones);
            locations.Children.Add(dg_zones);
            cb_responsibles_areas = new DataGridComboBoxColumn();
            dg_areas = new DataGrid();
            dg_areas.Columns.Add(cb_responsibles_areas);
            locations.Children.Add(dg_areas);
            var levelsMenu = new ContextMenu();
            AddContextMenuItem(levelsMenu, SortLevelsbyPosition);
            dg_leves = new DataGrid { ContextMenu = levelsMenu };
            locations.Children.Add(dg_leves);
            // The location grids are stacked in this order: departments, responsibles, phases,
            // zones, areas, levels. The whole stack scrolls as one.
            pn_locations = new ScrollViewer { Content = locations };
            dockingManager.Children.Add(pn_locations);

            // Activity panels
            pn_properties = new Paneles.PropertiesPanel();
            sv_panel_properties = new ScrollViewer { Content = pn_properties };
            ActivityProperties = new Grid();
            ActivityProperties.Children.Add(sv_panel_properties);
            dockingManager.Children.Add(ActivityProperties);

            pl_resources = new Paneles.ResourcesPanel();
            dockingManager.Children.Add(pl_resources);
            pl_relationships = new Paneles.RelationshipsPanel();
            dockingManager.Children.Add(pl_relationships);
            pl_bim = new Paneles.PruebaBim();
            dockingManager.Children.Add(pl_bim);
        }

        /// <summary>
        /// The tab is appended, so tabs appear in the order the calls are made.
        /// </summary>
        private RibbonControls.RibbonTab AddTab()
        {
            var tab = new RibbonControls.RibbonTab();
            Ribbon.Items.Add(tab);
            return tab;
        }

        /// <summary>
        /// With the default null header, the group has no header. The View tab passes a TextBlock
        /// so its header can be changed later.
        /// </summary>
        private static RibbonControls.RibbonGroup AddGroup(RibbonControls.RibbonTab tab, object header = null)
        {
            var group = new RibbonControls.RibbonGroup { Header = header };
            tab.Items.Add(group);
            return group;
        }

        private static RibbonControls.RibbonApplicationMenuItem AddMenuItem(ItemsControl menu, RoutedEventHandler click)
        {
            var item = new RibbonControls.RibbonApplicationMenuItem();
            item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        private static RibbonControls.RibbonButton AddButton(ItemsControl group, RoutedEventHandler click)
        {
            var button = new RibbonControls.RibbonButton();
            button.Click += click;
            group.Items.Add(button);
            return button;
        }

        /// <summary>
        /// Hooks Click, not Checked, so the handler runs on user clicks but not when IsChecked is
        /// set from code.
        /// </summary>
        private static RibbonControls.RibbonRadioButton AddRadioButton(ItemsControl group, RoutedEventHandler click)
        {
            var button = new RibbonControls.RibbonRadioButton();
            button.Click += click;
            group.Items.Add(button);
            return button;
        }

        private static RibbonControls.RibbonCheckBox AddCheckBox(ItemsControl group, RoutedEventHandler click)
        {
            var checkBox = new RibbonControls.RibbonCheckBox();
            checkBox.Click += click;
            group.Items.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// Every slider made here shares WBSBoxSizeChanged. ValueChanged also fires when Value is
        /// set from code, including initial setup.
        /// </summary>
        private Slider AddSlider(ItemsControl group)
        {
            var slider = new Slider();
            slider.ValueChanged += WBSBoxSizeChanged;
            group.Items.Add(slider);
            return slider;
        }

        /// <summary>
        /// Each toggle hooks only Click, so setting IsChecked from code does not refresh the
        /// earned-value view.
        /// </summary>
        private ToggleButton AddToggleButton(Panel panel)
        {
            var toggle = new ToggleButton();
            toggle.Click += UpdateEVMVisuals;
            panel.Children.Add(toggle);
            return toggle;
        }

        private static void AddContextMenuItem(ContextMenu menu, RoutedEventHandler click)
        {
            var item = new MenuItem();
            item.Click += click;
            menu.Items.Add(item);
        }
    }
}
