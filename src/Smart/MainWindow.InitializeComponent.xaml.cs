/*
 * Builds the main window's interface in code: InitializeComponent makes a two-row root grid,
 * BuildRibbon fills its top row with a four-tab ribbon and an application menu, and
 * BuildDockingPanels fills the lower row with a docking manager holding eight panels. Small Add
 * helpers each create one control, append it to a parent and return it, and most of them also hook
 * its event, so the builders keep fields only for controls other code reads. Many controls share a
 * handler and carry a CommandParameter value for it to tell them apart. Starting states come from
 * Objetos.Variables and from the histogram panel, which must exist before the controls that read
 * it are built.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;
using Syncfusion.Linq;
using ICSharpCode.SharpZipLib.Zip;
using RibbonControls = Microsoft.Windows.Controls.Ribbon;
using Properties = Lanravio.Properties;
using DockingManager = Syncfusion.Windows.Tools.Controls.DockingManager;

namespace Smart
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Points at this same window; InitializeComponent assigns it first and hooks Closing and
        /// ContentRendered through it, so both handlers belong to this instance.
        /// </summary>
        internal MainWindow Window;
        /// <summary>
        /// Two rows: an auto-height row 0 that takes the ribbon's own height, and a star row 1 that
        /// gives the docking manager all remaining space.
        /// </summary>
        internal Grid LayoutRoot;
        /// <summary>
        /// AddTab appends tabs to this field, so it has to be assigned before the first tab is
        /// added.
        /// </summary>
        internal RibbonControls.Ribbon Ribbon;

        /// <summary>
        /// Home tab and its groups; apart from SbAColor, the buttons inside these groups are not
        /// kept in fields.
        /// </summary>
        internal RibbonControls.RibbonTab tab_main;
        internal RibbonControls.RibbonGroup g_project;
        internal RibbonControls.RibbonGroup g_files;
        internal RibbonControls.RibbonGroup g_import;
        internal RibbonControls.RibbonGroup g_Add;
        internal RibbonControls.RibbonGroup g_Control;
        internal RibbonControls.RibbonGroup g_go;
        internal RibbonControls.RibbonGroup g_Color;
        /// <summary>
        /// The label starts as By_Takt when Show_SubAc_Color is true and as By_Activity otherwise.
        /// </summary>
        internal RibbonControls.RibbonButton SbAColor;
        internal RibbonControls.RibbonGroup g_print;
        internal RibbonControls.RibbonGroup g_quality;
        internal RibbonControls.RibbonGroup g_portfolio;
        internal RibbonControls.RibbonGroup g_info;
        /// <summary>
        /// Holds a RibbonGroup, the Update group, whose single button calls NewVersion.
        /// </summary>
        internal RibbonControls.RibbonGroup bt_new_version;

        internal RibbonControls.RibbonTab tab_BIM;
        internal RibbonControls.RibbonGroup g_Merge;
        /// <summary>
        /// Starts with no text and sits after the two BIMserver buttons inside g_Merge.
        /// </summary>
        internal TextBlock tb_bimserver_status;
        internal RibbonControls.RibbonGroup g_4Dpanel;
        internal RibbonControls.RibbonRadioButton rb_highlight_selected_activity;
        internal RibbonControls.RibbonRadioButton rb_hidde_no_realated_objects;
        internal RibbonControls.RibbonRadioButton rb_show_unassigned_objects;
        /// <summary>
        /// Starts with no items; a selection change calls Cb_PhaseChanged. It sits between the
        /// Unassigned and Phase radio buttons in g_4Dpanel.
        /// </summary>
        internal ComboBox cb_phase;
        internal RibbonControls.RibbonRadioButton rb_show_phase;
        internal RibbonControls.RibbonGroup g_4DCapture;
        /// <summary>
        /// These are plain RibbonButtons kept in fields; rb_rotate is also a plain RibbonButton,
        /// not a radio button.
        /// </summary>
        internal RibbonControls.RibbonButton cb_ViewOrthographic;
        internal RibbonControls.RibbonButton cb_View_3DGrid;
        internal RibbonControls.RibbonButton cb_ZoomSelected;
        internal RibbonControls.RibbonButton cb_RenderSpeed;
        internal RibbonControls.RibbonButton rb_rotate;
        /// <summary>
        /// Placed directly after the Lighting button; its text is not set during construction.
        /// </summary>
        internal RibbonControls.RibbonTextBox tb_enhancedLight;
        /// <summary>
        /// Neither view-mode radio button is checked during construction.
        /// </summary>
        internal RibbonControls.RibbonRadioButton rb_show_single_mode;
        internal RibbonControls.RibbonRadioButton rb_show_plus_mode;

        /// <summary>
        /// The 4D tab holds a single group, kept only in a local, and every item of that group is
        /// created in the simulation block of BuildRibbon.
        /// </summary>
        internal RibbonControls.RibbonTab tab_BIM_4D;
        internal RibbonControls.RibbonRadioButton tg_show_BaseLine;
        internal RibbonControls.RibbonRadioButton tg_show_Control;
        internal RibbonControls.RibbonRadioButton tg_show_Actual;
        /// <summary>
        /// Exactly one of these two starts checked: Current when IFC_Source4D_Current is true,
        /// Baseline when it is false.
        /// </summary>
        internal RibbonControls.RibbonRadioButton IFC_Baseline;
        internal RibbonControls.RibbonRadioButton IFC_Current;
        /// <summary>
        /// Its only item is a RibbonGallery holding Days, Weeks and Months, with Days selected from
        /// the start.
        /// </summary>
        internal RibbonControls.RibbonComboBox cb_step4D;
        /// <summary>
        /// From and To dates of the simulation; both start with no date selected.
        /// </summary>
        internal DatePicker From4D;
        internal DatePicker To4D;
        internal RibbonControls.RibbonButton bt_IFCPrevious_4D;
        internal RibbonControls.RibbonRadioButton bt_IFCPlay_4D;
        internal RibbonControls.RibbonButton bt_IFCNext_4D;
        internal RibbonControls.RibbonRadioButton bt_IFCPause_4D;
        internal RibbonControls.RibbonRadioButton bt_IFCStop_4D;
        /// <summary>
        /// Medium starts checked; Slow and Fast start unchecked.
        /// </summary>
        internal RibbonControls.RibbonRadioButton IFC_4DSpeed_Slow;
        internal RibbonControls.RibbonRadioButton IFC_4DSpeed_Mediun;
        internal RibbonControls.RibbonRadioButton IFC_4DSpeed_Fast;
        internal RibbonControls.RibbonButton HighLightWIP;
        /// <summary>
        /// Alone in the IFC_4DRecord group; clicking a radio button that is already checked leaves
        /// it checked, so only code can clear it.
        /// </summary>
        internal RibbonControls.RibbonRadioButton bt_IFCRecord_4D;
        internal RibbonControls.RibbonButton VideoPreferences;

        internal RibbonControls.RibbonTab tab_show;
        internal TextBlock g_compute;
        /// <summary>
        /// Each check box starts at its setting in Objetos.Variables. Most call
        /// UpdateProjectVisuals on click; the compute and Gantt overconsumption boxes, the activity
        /// name box, both Progress boxes and the graph critical path box have their own handlers.
        /// </summary>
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
        /// <summary>
        /// Enabled at start only when Gantt_Show_LookAhead is true; its date starts empty, and
        /// changes go to LookAheadDateChanged.
        /// </summary>
        internal DatePicker dp_lookAhead;
        internal RibbonControls.RibbonCheckBox cb_Show_ActivityName;
        internal TextBlock g_Progress;
        internal RibbonControls.RibbonCheckBox cb_Show_BaseLine;
        internal RibbonControls.RibbonCheckBox cb_Show_Voidexecuted;
        internal TextBlock g_histograms;
        /// <summary>
        /// Neither histogram mode radio button is checked during construction. Both call
        /// SelectedHistogram, the same handler the six aggregation buttons in the legend use.
        /// </summary>
        internal RibbonControls.RibbonRadioButton cb_EVM_HISTOGRAM_Mode;
        internal RibbonControls.RibbonRadioButton cb_Show_EVM_HISTOGRAM;
        internal TextBlock g_viewGraph;
        internal RibbonControls.RibbonCheckBox cb_graph_critical_path;
        /// <summary>
        /// The two GraphLayout radio buttons carry no command value and neither starts checked.
        /// </summary>
        internal RibbonControls.RibbonRadioButton cb_graph_as_porject_grid;
        internal RibbonControls.RibbonRadioButton cb_graph_as_complete_project;
        internal TextBlock g_viewWBS;
        /// <summary>
        /// Plain RibbonButtons, rb_only_nodes included, whose starting labels come from the WBS_
        /// settings.
        /// </summary>
        internal RibbonControls.RibbonButton cb_wbs_as_grid;
        internal RibbonControls.RibbonButton rb_only_nodes;
        internal RibbonControls.RibbonButton rb_orientacion_wbs;
        /// <summary>
        /// Ranges are 50 to 500 for width, 44 to 300 for height and WBS_BoxMinMarging to 200 for
        /// margin. Each slider starts at its minimum, because Value keeps its default 0 and is
        /// raised to the minimum.
        /// </summary>
        internal Slider sl_WBSBoxWidth;
        internal Slider sl_WBSBoxHeight;
        internal Slider sl_WBSBoxMargin;

        /// <summary>
        /// Placed in row 1 of LayoutRoot, under the ribbon; each of its children becomes a docked
        /// panel titled by the Header set on it.
        /// </summary>
        internal DockingManager dockingManager;
        /// <summary>
        /// Three columns (star, auto, star) and three rows (star, auto, star). The activity grid,
        /// splitter and tab control share row 0, the histogram splitter spans row 1, and the legend
        /// and histogram share row 2, so the left and right columns line up top to bottom.
        /// </summary>
        internal Grid GanttPanel;
        /// <summary>
        /// No row or column is set, so it sits in row 0, column 0.
        /// </summary>
        internal Paneles.ActivityGridV2 Tr_activities2;
        /// <summary>
        /// Five pixels wide in the auto column 1, so dragging it resizes the two star columns on
        /// either side.
        /// </summary>
        internal GridSplitter GS_Main;
        /// <summary>
        /// Central tabs are added in this order: Gantt, Line of Balance, Graph, WBS, Calendar,
        /// Budget, Earned Value Management, so their indexes in this control run 0 to 6.
        /// </summary>
        internal TabControl tc_central;
        internal TabItem ti_panel_gantt;
        /// <summary>
        /// The Gantt, LOB and histogram scroll viewers share ZoomMouseWheel and Cood_ScrollChanged;
        /// the graph scroll viewer gets neither handler.
        /// </summary>
        internal ScrollViewer sc_gantt;
        internal Paneles.Gantt pn_gantt;
        internal TabItem ti_panel_lob;
        internal ScrollViewer sc_lob;
        internal Paneles.LOB pn_lob;
        internal TabItem ti_panel_graph;
        /// <summary>
        /// Each mode button carries its own GraphModes enum value as CommandParameter for
        /// Graph_Mode_Click.
        /// </summary>
        internal Button bt_LinearMode;
        internal Button bt_ExpandedMode;
        internal Button bt_TaktMode;
        internal ScrollViewer sc_graph;
        internal Paneles.Graph pn_graph;
        internal TabItem ti_ws2;
        /// <summary>
        /// Set directly as tab content with no scroll viewer, as are the calendar, budget and
        /// control panels.
        /// </summary>
        internal Paneles.WBS2 pn_WBS2;
        internal TabItem ti_calendars;
        internal Paneles.CalendarPanel pn_calendar;
        internal TabItem ti_budget;
        internal Paneles.BudgetPanel pn_budget;
        internal TabItem ti_EMV;
        internal Paneles.ControlPanel pn_control;
        /// <summary>
        /// Five pixels high in the auto row 1 and spanning all three columns.
        /// </summary>
        internal GridSplitter gs_histogram;
        /// <summary>
        /// Row 2, column 2, under the tab control in the same column as the charts.
        /// </summary>
        internal ScrollViewer sc_histrogram;
        /// <summary>
        /// Created before the aggregation buttons and toggles, which read its AgregationForm and
        /// Show properties for their starting states.
        /// </summary>
        internal Paneles.HistogramsPanel pn_Histograms;
        /// <summary>
        /// Row 2, column 0, under the activity grid; its rows are an auto title, a star resource
        /// grid and an auto options row.
        /// </summary>
        internal Grid g_histogram_legend;
        internal TextBlock tb_Histogram;
        internal DataGrid dg_resources;
        internal MenuItem mi_remove_resource_histogram;
        /// <summary>
        /// Holds one WrapPanel, so the aggregation buttons, Daily box, baseline list and five
        /// toggles flow onto new lines when the legend column is narrow.
        /// </summary>
        internal Grid sp_schedule;
        internal CheckBox showdaily;
        /// <summary>
        /// Each item is shown by its BaseLineRep Name; the list gets no items during construction.
        /// </summary>
        internal ComboBox cb_base_line;
        /// <summary>
        /// Each toggle starts checked when the histogram panel currently shows the matching curve.
        /// </summary>
        internal ToggleButton tbt_actual_cost;
        internal ToggleButton tbt_remainig_budget;
        internal ToggleButton tbt_actual_cost_remainig_budget;
        internal ToggleButton tbt_planned_value;
        internal ToggleButton tbt_earn_value;

        /// <summary>
        /// Accepts drops through the same three handlers as GanttPanel. Row 0 is auto for the
        /// new-resource box and row 1 is star for the resource list.
        /// </summary>
        internal Grid lg_resources;
        /// <summary>
        /// Hidden rather than Collapsed, so the auto row 0 keeps the box's height even while it is
        /// out of sight.
        /// </summary>
        internal GroupBox gb_New_Resource;
        /// <summary>
        /// Top to bottom in the box: id, name, chapter list, then the Close and Add buttons; the
        /// chapter list gets no items here.
        /// </summary>
        internal TextBox tb_nr_id;
        internal TextBox tb_nr_name;
        internal ComboBox cb_nr_chapter;
        /// <summary>
        /// Row 1 of lg_resources, under the new-resource box.
        /// </summary>
        internal Paneles.ProjectResourcesPanel pn_project_resources;
        internal Paneles.BIM_Objects_Panel pl_BIMObjects;
        /// <summary>
        /// A ScrollViewer around a vertical StackPanel of six grids, in this order: departments,
        /// responsibles, phases, zones, areas, levels.
        /// </summary>
        internal ScrollViewer pn_locations;
        internal DataGrid dg_departments;
        /// <summary>
        /// Each combo-box column binds the row's Responsible or Department through
        /// SelectedItemBinding and shows the chosen object by its Name.
        /// </summary>
        internal DataGridComboBoxColumn cb_responsibles_department;
        internal DataGrid dg_responsibles;
        internal DataGridComboBoxColumn cb_departmens_responsible;
        /// <summary>
        /// The only location grid with an edit handler; Dg_phases_CellEditEnding runs as each cell
        /// edit ends.
        /// </summary>
        internal DataGrid dg_phases;
        internal DataGrid dg_zones;
        internal DataGridComboBoxColumn cb_responsibles_zones;
        internal DataGrid dg_areas;
        internal DataGridComboBoxColumn cb_responsibles_areas;
        /// <summary>
        /// Its context menu holds a single Sort_by_Position item.
        /// </summary>
        internal DataGrid dg_leves;
        /// <summary>
        /// Wraps the scroll viewer around pn_properties; this grid, not the panel itself, is the
        /// docked child titled Selected_Activity.
        /// </summary>
        internal Grid ActivityProperties;
        internal ScrollViewer sv_panel_properties;
        internal Paneles.PropertiesPanel pn_properties;
        /// <summary>
        /// Docked under the Unit_Costs title.
        /// </summary>
        internal Paneles.ResourcesPanel pl_resources;
        internal Paneles.RelationshipsPanel pl_relationships;
        /// <summary>
        /// Docked last, under the View_3D title.
        /// </summary>
        internal Paneles.PruebaBim pl_bim;

        /// <summary>
        /// Hooks Closing and ContentRendered through the Window field, then creates LayoutRoot and
        /// makes it the window content before calling BuildRibbon and BuildDockingPanels, which
        /// both add to it, so it must exist first. The ribbon becomes its first child in row 0, and
        /// the docking manager its second, in row 1.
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
        /// Each ribbon control gets its text from the resources and, where its handler tells items
        /// apart by it, the command value that handler compares.
        /// </summary>
        private void BuildRibbon()
        {
            // Assigned before any AddTab call, since AddTab appends tabs to this field.
            Ribbon = new RibbonControls.Ribbon();
            // Ribbon_SelectionChanged runs when the selected ribbon tab changes.
            Ribbon.SelectionChanged += Ribbon_SelectionChanged;
            // No row is set, so the ribbon sits in row 0, the auto-height row.
            LayoutRoot.Children.Add(Ribbon);

            // Items are appended in call order, so the menu lists them top to bottom exactly as
            // they are written here.
            var applicationMenu = new RibbonControls.RibbonApplicationMenu();
            // The application menu gets 46 items. Several consecutive items share one handler,
            // such as the five ChangeLanguage entries; such a handler tells them apart by the
            // command value each item carries. ChangeLanguage takes any value it does not list
            // as English.
            AddMenuItem(applicationMenu, ChangeLanguage, Properties.Resources.Language_English, "EN");
            AddMenuItem(applicationMenu, ChangeLanguage, Properties.Resources.Language_Spanish, "SP");
            AddMenuItem(applicationMenu, ChangeLanguage, Properties.Resources.Language_Portuguese, "PT");
            AddMenuItem(applicationMenu, ChangeLanguage, Properties.Resources.Language_Chinese, "CH");
            AddMenuItem(applicationMenu, ChangeLanguage, Properties.Resources.Language_German, "DE");
            // The only ShowUserVariables item; it passes CURRENCY as its command value.
            AddMenuItem(applicationMenu, ShowUserVariables, Properties.Resources.Currency, "CURRENCY");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Import_MS_Project, "PROJECT");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Import_Primavera, "PRIMAVERA");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Import_Lanravio_Project, "LANRAVIO_TODO");
            AddMenuItem(applicationMenu, ImportClassification, Properties.Resources.Import_ArchiCad_Classification, "ArchiCad");
            AddMenuItem(applicationMenu, ImportClassification, Properties.Resources.Import_Revit_Assembly_Codes, "Revit");
            // This is a second run of ImportExternalFile items, separated from the first by the
            // two ImportClassification items: the cost databases, then the two schedule exports
            // next to the classification exports. ImportExternalFile knows 15 values and has 14
            // places (these 12 and two ribbon buttons), so PUNIFIER has none.
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Import_MultiFox, "MultiFox_Excel");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Import_S10, "S10");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Import_S10_APU, "S10apu");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Import_Sinapi, "Sinapi");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Import_Edificar, "EDIFICAR");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Import_Edificar_Web, "EDIFICAR WEB");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Import_Bridge, "BRIDGE");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Export_MS_Project, "EXPORTPROJECT");
            AddMenuItem(applicationMenu, ImportExternalFile, Properties.Resources.Export_Primavera, "EXPORTPRIMAVERA");
            // ExportClassification gets the same ArchiCad and Revit values as
            // ImportClassification; because the two handlers are separate, the repeated values are
            // not mixed up.
            AddMenuItem(applicationMenu, ExportClassification, Properties.Resources.Dialog_Assembly_Codes_ArchiCad_Cap, "ArchiCad");
            AddMenuItem(applicationMenu, ExportClassification, Properties.Resources.Dialog_Assembly_Codes_Revit_Cap, "Revit");
            // Each pair is (command value, label). The deconstruction below reads the value first,
            // so swapping the two would send labels as command values.
            var whitePapers = new[]
            {
                ("BIM_Basics", Properties.Resources.WhitePaper_BIM_Basics),
                ("Information_Structure", Properties.Resources.WhitePaper_Information_Structure),
                ("Visual_Modes", Properties.Resources.WhitePaper_Visual_Modes),
                ("Quantity_Take-Off", Properties.Resources.WhitePaper_Quantity_Takeoff),
                ("PDM Graphs", Properties.Resources.WhitePaper_PDM_Graphs),
                ("Criticallity", Properties.Resources.WhitePaper_Criticality),
                ("QualityControl", Properties.Resources.WhitePaper_Quality_Control),
                ("PoweBITemplates", Properties.Resources.WhitePaper_PowerBI_Templates),
                ("PrintCharts", Properties.Resources.WhitePaper_Print_Charts),
            };
            // Nine white-paper items follow the export items, and each calls WhitePaper_Click.
            foreach (var (value, text) in whitePapers)
                AddMenuItem(applicationMenu, WhitePaper_Click, text, value);
            // Thirteen items. For 2.3 the label is Video_Tutorial, a space and 2.3, and the
            // command value is Video 2.3.
            foreach (var video in new[] { "1.1", "1.2", "2.1", "2.2", "2.3", "2.4", "3.1", "3.2", "3.3", "4.1", "4.2", "5.1", "5.2" })
                AddMenuItem(applicationMenu, YouTubePlayer_Click, Properties.Resources.Video_Tutorial + " " + video, "Video " + video);
            // No command value is passed, so this item's CommandParameter stays null, as does
            // Exit's.
            AddMenuItem(applicationMenu, OpenLicenseManager, Properties.Resources.License_Manager);
            AddMenuItem(applicationMenu, CloseAplication, Properties.Resources.Exit);
            Ribbon.ApplicationMenu = applicationMenu;

            // Main tab
            tab_main = AddTab(Properties.Resources.Home);
            // Groups and buttons appear left to right in call order.
            g_project = AddGroup(tab_main, Properties.Resources.Project);
            AddButton(g_project, New, Properties.Resources.New);
            AddButton(g_project, Wizard, Properties.Resources.Wizard_0);
            // ImportExternalFile also serves many application menu items; this ribbon button
            // passes Other.
            AddButton(g_project, ImportExternalFile, Properties.Resources.Import_Other_Excel, "Other");
            AddButton(g_project, RemoveEmptyActivities, Properties.Resources.Remove_Empty_Activities);
            g_files = AddGroup(tab_main, Properties.Resources.Files);
            AddButton(g_files, Open, Properties.Resources.Open);
            AddButton(g_files, Save, Properties.Resources.Save);
            AddButton(g_files, SaveAs, Properties.Resources.Save_As);
            g_import = AddGroup(tab_main, Properties.Resources.Import);
            // The other ribbon button for ImportExternalFile, passing LANRAVIO_SELECTION.
            AddButton(g_import, ImportExternalFile, Properties.Resources.Import_Lanravio_Selection, "LANRAVIO_SELECTION");
            // The two RibbonButton_Click buttons share one handler, which tells them apart by
            // comparing their labels with these same two resources.
            AddButton(g_import, RibbonButton_Click, Properties.Resources.BC3_File);
            AddButton(g_import, RibbonButton_Click, Properties.Resources.Price_Generator);
            g_Add = AddGroup(tab_main, Properties.Resources.Add);
            // The three Add buttons each have their own handler and no command value.
            AddButton(g_Add, MenuItem_Add_Click, Properties.Resources.Dialog_Add_New_Activity_Cap);
            AddButton(g_Add, MenuItem_Insert_Click, Properties.Resources.Dialog_Insert_Activity_Cap);
            AddButton(g_Add, MenuItem_Insert_Level_Click, Properties.Resources.Dialog_Add_New_Level_Cap);
            g_Control = AddGroup(tab_main, Properties.Resources.Control);
            AddButton(g_Control, AddBaseLine, Properties.Resources.Add_Baseline);
            AddButton(g_Control, AddControl, Properties.Resources.Add_Control);
            g_go = AddGroup(tab_main, Properties.Resources.Go_To);
            AddButton(g_go, GoToProjectStart, Properties.Resources.Start_Project);
            AddButton(g_go, GoToProjectFinish, Properties.Resources.Project_Finish);
            AddButton(g_go, GoToSelectedActivity, Properties.Resources.Selected_Activity);
            g_Color = AddGroup(tab_main, Properties.Resources.Color);
            // The label starts as Change_SbA_Color sets it for the current colouring.
            SbAColor = AddButton(g_Color, Change_SbA_Color, Objetos.Variables.Show_SubAc_Color ? Properties.Resources.By_Takt : Properties.Resources.By_Activity);
            g_print = AddGroup(tab_main, Properties.Resources.Print);
            AddButton(g_print, Print_Click, Properties.Resources.Print);
            g_quality = AddGroup(tab_main, Properties.Resources.Quality);
            AddButton(g_quality, Quality_Test, Properties.Resources.Quality_Test);
            g_portfolio = AddGroup(tab_main, Properties.Resources.Portfolio);
            AddButton(g_portfolio, ExportoToPortfolio, Properties.Resources.Export_to_Portfolio);
            g_info = AddGroup(tab_main, Properties.Resources.Information);
            AddButton(g_info, ShowLanravioInfo, Properties.Resources.About_Lanravio);
            // The Update group is stored in the bt_new_version field.
            bt_new_version = AddGroup(tab_main, Properties.Resources.Update);
            AddButton(bt_new_version, NewVersion, Properties.Resources.New_Lanravio_project_version);

            // BIM tab
            tab_BIM = AddTab(Properties.Resources.BIM);
            g_Merge = AddGroup(tab_BIM, Properties.Resources.Merge_Models);
            AddButton(g_Merge, OpenBCF, Properties.Resources.Open_BCF);
            AddButton(g_Merge, LoadIFC_Local, Properties.Resources.Local_IFC_File);
            // LoadIFC_BIMServer is attached to two adjacent buttons: one connects, the other links
            // a model of a server project. The status TextBlock is added directly after them, so
            // it is the group's last item.
            AddButton(g_Merge, LoadIFC_BIMServer, Properties.Resources.BIMserver_Connection, "Connection");
            AddButton(g_Merge, LoadIFC_BIMServer, Properties.Resources.BIMserver_Link_Model, "LinkModel");
            tb_bimserver_status = new TextBlock();
            g_Merge.Items.Add(tb_bimserver_status);
            g_4Dpanel = AddGroup(tab_BIM, Properties.Resources.View_Mode);
            // These radio buttons and the ones in the 4D simulation group react through Click
            // rather than Checked. Click is raised by user interaction, so setting IsChecked from
            // code does not run IFCManagerOptions_Changed. The seven display modes here and in the
            // 4D group are one choice: IFCManagerOptions_Changed keeps only the one named by its
            // command value, so they share one group name.
            rb_highlight_selected_activity = AddRadioButton(g_4Dpanel, IFCManagerOptions_Changed, Properties.Resources.Highlight_Selected_Activity, "IFC_DisplayMode", "Highlight");
            rb_hidde_no_realated_objects = AddRadioButton(g_4Dpanel, IFCManagerOptions_Changed, Properties.Resources.Hide_Unrelated_Elements, "IFC_DisplayMode", "NoRelated");
            rb_show_unassigned_objects = AddRadioButton(g_4Dpanel, IFCManagerOptions_Changed, Properties.Resources.Show_Unassigned_Elements, "IFC_DisplayMode", "Unnasigned");
            // Placed between the Unassigned and Phase radio buttons.
            cb_phase = new ComboBox();
            // The list is still empty when this handler is hooked, so construction raises no
            // Cb_PhaseChanged.
            cb_phase.SelectionChanged += Cb_PhaseChanged;
            g_4Dpanel.Items.Add(cb_phase);
            // None of the display-mode radio buttons starts checked here.
            rb_show_phase = AddRadioButton(g_4Dpanel, IFCManagerOptions_Changed, Properties.Resources.Phase, "IFC_DisplayMode", "Phase");
            g_4DCapture = AddGroup(tab_BIM, Properties.Resources.View_3D);
            AddButton(g_4DCapture, IFCCapture_Image, Properties.Resources.Capture_Image);
            // The view and grid labels start as their handlers set them for a perspective view
            // with hidden grid lines; the render label as Render_Speed sets it.
            cb_ViewOrthographic = AddButton(g_4DCapture, View_Orthographic, Properties.Resources.Perspective);
            cb_View_3DGrid = AddButton(g_4DCapture, View_3DGrid, Properties.Resources.Grid_Hidden);
            cb_ZoomSelected = AddButton(g_4DCapture, ZoomSelected, Properties.Resources.Zoom_Selected);
            cb_RenderSpeed = AddButton(g_4DCapture, Render_Speed, Objetos.Variables.FastRender ? Properties.Resources.Fast_Render : Properties.Resources.Detailed_Render);
            // Rotate is a plain button kept in a field, like the other view buttons.
            rb_rotate = AddButton(g_4DCapture, IFC_Rotate, Properties.Resources.Rotate);
            AddButton(g_4DCapture, IFC_Enhanced_lighting, Properties.Resources.Lighting);
            // Follows the Lighting button and starts empty.
            tb_enhancedLight = new RibbonControls.RibbonTextBox();
            g_4DCapture.Items.Add(tb_enhancedLight);
            AddButton(g_4DCapture, IFC_Show_Background, Properties.Resources.Background);
            AddButton(g_4DCapture, IFC_CuttingPlane, Properties.Resources.Cutting_Plane);
            // Both view-mode radio buttons share Show3DPlusMode, so the handler must read which
            // of the two is checked.
            rb_show_single_mode = AddRadioButton(g_4DCapture, Show3DPlusMode, Properties.Resources.Single_View, "IFC_ViewMode");
            rb_show_plus_mode = AddRadioButton(g_4DCapture, Show3DPlusMode, Properties.Resources.Multiple_Views, "IFC_ViewMode");

            // 4D simulation tab
            tab_BIM_4D = AddTab(Properties.Resources.Simulation_4D);
            // This group is kept only as a local because no field refers to it. Its items are
            // reached through their own fields. Its radio buttons form separate choices (display
            // mode, source, playback, speed, recording), each under its own group name.
            var g_simulation = AddGroup(tab_BIM_4D, Properties.Resources.Simulation_4D);
            tg_show_BaseLine = AddRadioButton(g_simulation, IFCManagerOptions_Changed, Properties.Resources.Show_Baseline, "IFC_DisplayMode", "BaseLine");
            tg_show_Control = AddRadioButton(g_simulation, IFCManagerOptions_Changed, Properties.Resources.Show_Control, "IFC_DisplayMode", "Control");
            tg_show_Actual = AddRadioButton(g_simulation, IFCManagerOptions_Changed, Properties.Resources.Show_Actual_Progress, "IFC_DisplayMode", "Actual");
            // Source_4D serves both source buttons, and neither carries a command value.
            IFC_Baseline = AddRadioButton(g_simulation, Source_4D, Properties.Resources.Source_Baseline, "IFC_4DSource");
            IFC_Current = AddRadioButton(g_simulation, Source_4D, Properties.Resources.Source_Current, "IFC_4DSource");
            // Set after both buttons are in their group; true checks Current and false checks
            // Baseline.
            IFC_Baseline.IsChecked = !Objetos.Variables.IFC_Source4D_Current;
            IFC_Current.IsChecked = Objetos.Variables.IFC_Source4D_Current;
            // The combo box shows the Step label, and the gallery added below supplies the list.
            cb_step4D = new RibbonControls.RibbonComboBox { Label = Properties.Resources.Step };
            // The step list lives in a RibbonGallery inside the combo box. The gallery's selection
            // change is handled on the combo box, after the combo box's own handling has updated
            // the shown step, which Step_4D compares with these resource texts. Days is chosen
            // before the handler is attached, so the step it stands for is set here as Step_4D
            // would set it.
            var stepGallery = new RibbonControls.RibbonGallery();
            stepGallery.Items.Add(new RibbonControls.RibbonGalleryCategory { ItemsSource = new[] { Properties.Resources.Days, Properties.Resources.Weeks, Properties.Resources.Months } });
            stepGallery.SelectedItem = Properties.Resources.Days;
            Objetos.Variables.IFC_4D_Step = 1;
            // The final true registers Step_4D for handled events too, so it still runs after the
            // combo box has marked the gallery's SelectionChanged as handled.
            cb_step4D.AddHandler(RibbonControls.RibbonGallery.SelectionChangedEvent, new RoutedPropertyChangedEventHandler<object>(Step_4D), true);
            cb_step4D.Items.Add(stepGallery);
            g_simulation.Items.Add(cb_step4D);
            // Both date pickers start with no date selected.
            From4D = new DatePicker();
            g_simulation.Items.Add(From4D);
            To4D = new DatePicker();
            g_simulation.Items.Add(To4D);
            // Previous is a plain button kept in a field.
            bt_IFCPrevious_4D = AddButton(g_simulation, IFCPrevious_4D, Properties.Resources.Previous);
            // Play, Pause and Stop are radio buttons of one group so that one of them appears
            // selected at a time. Previous and Next are plain buttons because they are one-shot
            // actions.
            bt_IFCPlay_4D = AddRadioButton(g_simulation, IFCPlay_4D, Properties.Resources.Play, "IFC_4DPlayback");
            bt_IFCNext_4D = AddButton(g_simulation, IFCNext_4D, Properties.Resources.Next);
            bt_IFCPause_4D = AddRadioButton(g_simulation, IFCPause_4D, Properties.Resources.Pause, "IFC_4DPlayback");
            bt_IFCStop_4D = AddRadioButton(g_simulation, IFCStop_4D, Properties.Resources.Stop, "IFC_4DPlayback");
            // The medium speed is checked as a new project's speed, so IFCSpeed_Changed finds one
            // checked when LoadProject calls it.
            IFC_4DSpeed_Slow = AddRadioButton(g_simulation, IFCSpeed_Changed, Properties.Resources.Slow, "IFC_4DSpeed");
            IFC_4DSpeed_Mediun = AddRadioButton(g_simulation, IFCSpeed_Changed, Properties.Resources.Medium, "IFC_4DSpeed");
            IFC_4DSpeed_Fast = AddRadioButton(g_simulation, IFCSpeed_Changed, Properties.Resources.Fast, "IFC_4DSpeed");
            // Set after all three speed buttons share their group, so checking Medium leaves Slow
            // and Fast unchecked.
            IFC_4DSpeed_Mediun.IsChecked = true;
            // Plain button kept in a field; IFCShowYellows_4D runs on each click.
            HighLightWIP = AddButton(g_simulation, IFCShowYellows_4D, Properties.Resources.Highlight_Work_in_Progress);
            // Alone in IFC_4DRecord; clicking a checked radio button leaves it checked, so only
            // code can clear this one.
            bt_IFCRecord_4D = AddRadioButton(g_simulation, IFCRecord_4D, Properties.Resources.Record, "IFC_4DRecord");
            VideoPreferences = AddButton(g_simulation, VideoSetting, Properties.Resources.Video_Settings);

            // View tab
            tab_show = AddTab(Properties.Resources.View);
            // For the View tab, each group's header is a TextBlock kept in a field, so its text
            // can be set after construction. The group objects themselves are kept only in locals.
            // Each check box starts at the setting it stands for: LoadSettings calls
            // UpdateProjectVisuals, which reads the boxes back into the settings.
            g_compute = new TextBlock { Text = Properties.Resources.Compute };
            var computeGroup = AddGroup(tab_show, g_compute);
            cb_Compute_Critical_activities = AddCheckBox(computeGroup, UpdateProjectVisuals, Properties.Resources.Critical_Activities, Objetos.Variables.ComputeCriticalActivities);
            // Overconsumption computing has its own handler, while critical activities and total
            // float both go through UpdateProjectVisuals.
            cb_Compute_Overconsuption = AddCheckBox(computeGroup, Compute_ResourceOverconsuption, Properties.Resources.Overconsumption, Objetos.Variables.ComputeOverConsumption);
            cb_Compute_Total_float = AddCheckBox(computeGroup, UpdateProjectVisuals, Properties.Resources.Total_Float, Objetos.Variables.ComputeTotalFloat);

            g_viewgantt = new TextBlock { Text = Properties.Resources.Gantt };
            var ganttGroup = AddGroup(tab_show, g_viewgantt);
            cb_Show_Relationships = AddCheckBox(ganttGroup, UpdateProjectVisuals, Properties.Resources.Relationships, Objetos.Variables.Gantt_Show_ShowRelationShips);
            cb_Show_Noneworkingdays = AddCheckBox(ganttGroup, UpdateProjectVisuals, Properties.Resources.Non_Working_Days, Objetos.Variables.Gantt_Show_NonWorkingdays);
            cb_Highlight_CriticalActivities = AddCheckBox(ganttGroup, UpdateProjectVisuals, Properties.Resources.Critical_Path, Objetos.Variables.Gantt_Show_Highlight_Critical_Path);
            cb_Show_Guidelines = AddCheckBox(ganttGroup, UpdateProjectVisuals, Properties.Resources.Guidelines, Objetos.Variables.Gantt_Show_ShowGuidLines);
            cb_Show_Deadline = AddCheckBox(ganttGroup, UpdateProjectVisuals, Properties.Resources.Deadline, Objetos.Variables.Gantt_Show_DeadLine);
            // The Gantt overconsumption box has its own handler, separate from the compute box of
            // the same name.
            cb_Show_Overconsuption = AddCheckBox(ganttGroup, cb_Show_Overconsuption_Click, Properties.Resources.Overconsumption, Objetos.Variables.Gantt_Show_Overconsumption);
            cb_LookAhead = AddCheckBox(ganttGroup, UpdateProjectVisuals, Properties.Resources.Look_Ahead, Objetos.Variables.Gantt_Show_LookAhead);
            // Enabled only while the look-ahead setting is on when the window is built; no date is
            // selected yet.
            dp_lookAhead = new DatePicker { IsEnabled = Objetos.Variables.Gantt_Show_LookAhead };
            // No date is set on the picker, so hooking the handler here raises no
            // LookAheadDateChanged during construction.
            dp_lookAhead.SelectedDateChanged += LookAheadDateChanged;
            ganttGroup.Items.Add(dp_lookAhead);
            cb_Show_ActivityName = AddCheckBox(ganttGroup, cb_Show_ActivityName_Click, Properties.Resources.Activity_Name, Objetos.Variables.Gantt_Show_ActivityName);

            g_Progress = new TextBlock { Text = Properties.Resources.Progress };
            var progressGroup = AddGroup(tab_show, g_Progress);
            // Both Progress boxes have their own handlers instead of UpdateProjectVisuals.
            cb_Show_BaseLine = AddCheckBox(progressGroup, ShowBaseLine_Checked, Properties.Resources.Baseline, Objetos.Variables.Gantt_Show_BaseLine);
            cb_Show_Voidexecuted = AddCheckBox(progressGroup, ShowExecutedActivities, Properties.Resources.Activity_Progress, Objetos.Variables.Gantt_Show_ActivityProgres);

            g_histograms = new TextBlock { Text = Properties.Resources.Histograms };
            var histogramsGroup = AddGroup(tab_show, g_histograms);
            // Both histogram modes call SelectedHistogram on click, and neither starts checked.
            cb_EVM_HISTOGRAM_Mode = AddRadioButton(histogramsGroup, SelectedHistogram, Properties.Resources.Resources_Histogram, "HistogramMode");
            cb_Show_EVM_HISTOGRAM = AddRadioButton(histogramsGroup, SelectedHistogram, Properties.Resources.EVM_S_Curves, "HistogramMode");

            g_viewGraph = new TextBlock { Text = Properties.Resources.Graph };
            var graphGroup = AddGroup(tab_show, g_viewGraph);
            // ShowGraphCriticalPath handles this box, which starts at
            // Graph_ShowCriticalActivities.
            cb_graph_critical_path = AddCheckBox(graphGroup, ShowGraphCriticalPath, Properties.Resources.Critical_Path, Objetos.Variables.Graph_ShowCriticalActivities);
            // The two layout radio buttons share CambioGraphAsPorject and carry no command value.
            cb_graph_as_porject_grid = AddRadioButton(graphGroup, CambioGraphAsPorject, Properties.Resources.As_Grid, "GraphLayout");
            cb_graph_as_complete_project = AddRadioButton(graphGroup, CambioGraphAsPorject, Properties.Resources.Complete_Project, "GraphLayout");

            g_viewWBS = new TextBlock { Text = Properties.Resources.WBS };
            var wbsGroup = AddGroup(tab_show, g_viewWBS);
            // These two plain buttons share CambioVisualizacionNodosWBS and are told apart by
            // their command values. All three labels start as the handlers set them.
            cb_wbs_as_grid = AddButton(wbsGroup, CambioVisualizacionNodosWBS, Objetos.Variables.WBS_ShowAsProjecGrid ? Properties.Resources.As_Grid : Properties.Resources.Complete_Project, "GRID");
            // With WBS_ShowOnlyNodes false the label is Nodes___Activities, otherwise Only_Nodes.
            rb_only_nodes = AddButton(wbsGroup, CambioVisualizacionNodosWBS, Objetos.Variables.WBS_ShowOnlyNodes ? Properties.Resources.Only_Nodes : Properties.Resources.Nodes___Activities, "NODES");
            // The label is Horizontal when WBS_OrientationHorizontal is true and Vertical
            // otherwise; this button has no command value.
            rb_orientacion_wbs = AddButton(wbsGroup, CambioOrientacion, Objetos.Variables.WBS_OrientationHorizontal ? Properties.Resources.Horizontal : Properties.Resources.Vertical);
            // The three sliders are created in order: width, height, margin. All of them report
            // through WBSBoxSizeChanged. Their ranges hold the box sizes a project stores; the
            // height starts at the fixed 44 of the box's inner border.
            sl_WBSBoxWidth = AddSlider(wbsGroup, 50, 500);
            // Value is never set, so its default 0 is raised to the minimum and the height slider
            // starts at 44. AddSlider hooks the handler after the range is set, so this raises no
            // WBSBoxSizeChanged.
            sl_WBSBoxHeight = AddSlider(wbsGroup, 44, 300);
            // If WBS_BoxMinMarging exceeded 200, the slider would raise its maximum to that
            // minimum and have no range left.
            sl_WBSBoxMargin = AddSlider(wbsGroup, Objetos.Variables.WBS_BoxMinMarging, 200);
        }

        /// <summary>
        /// The docking manager gets its children in this order: schedule, resources, BIM objects,
        /// locations, properties, resource assignments, relationships, BIM view. Each panel is a
        /// direct child whose only docking attribute set here is its Header, the tab title.
        /// </summary>
        private void BuildDockingPanels()
        {
            // Placed in LayoutRoot's star row, so it fills all the height the ribbon leaves.
            dockingManager = new DockingManager();
            Grid.SetRow(dockingManager, 1);
            LayoutRoot.Children.Add(dockingManager);

            // Schedule panel
            // Tc_Drop takes a dropped link to a BC3 file, so both panels that share it accept drops.
            GanttPanel = new Grid { AllowDrop = true };
            // DragEnter and DragLeave use the same handlers as lg_resources, so both panels give
            // the same drag feedback.
            GanttPanel.DragEnter += Tc_DragEnter;
            GanttPanel.DragLeave += Tc_DragLeave;
            GanttPanel.Drop += Tc_Drop;
            // Columns: 0 star for the activity grid, 1 auto for the splitter, 2 star for the tab
            // control and histogram.
            GanttPanel.ColumnDefinitions.Add(new ColumnDefinition());
            GanttPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            GanttPanel.ColumnDefinitions.Add(new ColumnDefinition());
            // Rows: 0 star for the grid and charts, 1 auto for the histogram splitter, 2 star for
            // the legend and histogram.
            GanttPanel.RowDefinitions.Add(new RowDefinition());
            GanttPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            GanttPanel.RowDefinitions.Add(new RowDefinition());
            dockingManager.Children.Add(GanttPanel);
            DockingManager.SetHeader(GanttPanel, Properties.Resources.Project);

            // No row or column is set, so it occupies row 0, column 0.
            Tr_activities2 = new Paneles.ActivityGridV2();
            GanttPanel.Children.Add(Tr_activities2);

            // Stretches across its five-pixel column, so that column's whole width can be dragged.
            GS_Main = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
            Grid.SetColumn(GS_Main, 1);
            GanttPanel.Children.Add(GS_Main);

            // SelectionChanged is a bubbling routed event, so selection changes from selectors
            // inside the tabs also reach this handler.
            tc_central = new TabControl();
            tc_central.SelectionChanged += TabControl_SelectionChanged;
            Grid.SetColumn(tc_central, 2);
            GanttPanel.Children.Add(tc_central);

            // The panel becomes the content of its scroll viewer, and the viewer becomes the
            // content of the tab item.
            pn_gantt = new Paneles.Gantt();
            sc_gantt = new ScrollViewer { Content = pn_gantt, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
            // Only the Gantt and LOB viewers have a size handler.
            sc_gantt.SizeChanged += Sc_gantt_SizeChanged;
            // PreviewMouseWheel tunnels, so ZoomMouseWheel sees the wheel before the viewer
            // scrolls with it.
            sc_gantt.PreviewMouseWheel += ZoomMouseWheel;
            sc_gantt.ScrollChanged += Cood_ScrollChanged;
            ti_panel_gantt = new TabItem { Header = Properties.Resources.Gantt, Content = sc_gantt };
            tc_central.Items.Add(ti_panel_gantt);

            // The menu belongs to the LOB scroll viewer, so a right click anywhere in it opens
            // these six items.
            var lobMenu = new ContextMenu();
            AddContextMenuItem(lobMenu, AbrirImagen, Properties.Resources.Open_Image);
            AddContextMenuItem(lobMenu, ShowLOBBackground, Properties.Resources.Background);
            AddContextMenuItem(lobMenu, ShowLOBLeyends, Properties.Resources.Legends);
            // ContextMenuZoom is attached to two adjacent menu items, which are distinguished by
            // their command values: "IN" zooms in, any other value zooms out.
            AddContextMenuItem(lobMenu, ContextMenuZoom, Properties.Resources.Zoom_In, "IN");
            AddContextMenuItem(lobMenu, ContextMenuZoom, Properties.Resources.Zoom_Out, "OUT");
            AddContextMenuItem(lobMenu, ImprimirLOB, Properties.Resources.Print);
            pn_lob = new Paneles.LOB();
            // Only the horizontal bar is set to Auto; the vertical bar keeps the ScrollViewer
            // default, Visible.
            sc_lob = new ScrollViewer { Content = pn_lob, ContextMenu = lobMenu, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
            sc_lob.SizeChanged += Sc_lob_SizeChanged;
            sc_lob.PreviewMouseWheel += ZoomMouseWheel;
            sc_lob.ScrollChanged += Cood_ScrollChanged;
            ti_panel_lob = new TabItem { Header = Properties.Resources.Line_of_Balance, Content = sc_lob };
            tc_central.Items.Add(ti_panel_lob);

            // Graph_Mode_Click parses each button's command value as a graph mode.
            var graphModes = new StackPanel { Orientation = Orientation.Horizontal };
            // Each mode button carries its GraphModes enum value itself rather than its label.
            bt_LinearMode = new Button { Content = Properties.Resources.Linear, CommandParameter = Objetos.Variables.GraphModes.Linear };
            bt_LinearMode.Click += Graph_Mode_Click;
            graphModes.Children.Add(bt_LinearMode);
            bt_ExpandedMode = new Button { Content = Properties.Resources.Expanded, CommandParameter = Objetos.Variables.GraphModes.Expanded };
            bt_ExpandedMode.Click += Graph_Mode_Click;
            graphModes.Children.Add(bt_ExpandedMode);
            bt_TaktMode = new Button { Content = Properties.Resources.Takt, CommandParameter = Objetos.Variables.GraphModes.Takt };
            bt_TaktMode.Click += Graph_Mode_Click;
            graphModes.Children.Add(bt_TaktMode);
            pn_graph = new Paneles.Graph();
            sc_graph = new ScrollViewer { Content = pn_graph, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
            // The mode buttons are docked at the top, and sc_graph, as the last child, fills the
            // rest.
            var graphPanel = new DockPanel();
            DockPanel.SetDock(graphModes, Dock.Top);
            graphPanel.Children.Add(graphModes);
            graphPanel.Children.Add(sc_graph);
            ti_panel_graph = new TabItem { Header = Properties.Resources.Graph, Content = graphPanel };
            tc_central.Items.Add(ti_panel_graph);

            // The WBS, calendar, budget and control panels sit directly in their tabs with no
            // scroll viewer.
            pn_WBS2 = new Paneles.WBS2();
            ti_ws2 = new TabItem { Header = Properties.Resources.WBS, Content = pn_WBS2 };
            tc_central.Items.Add(ti_ws2);

            pn_calendar = new Paneles.CalendarPanel();
            ti_calendars = new TabItem { Header = Properties.Resources.Calendar, Content = pn_calendar };
            tc_central.Items.Add(ti_calendars);

            pn_budget = new Paneles.BudgetPanel();
            ti_budget = new TabItem { Header = Properties.Resources.Budget, Content = pn_budget };
            tc_central.Items.Add(ti_budget);

            pn_control = new Paneles.ControlPanel();
            // The earned value tab is the seventh and last, index 6.
            ti_EMV = new TabItem { Header = Properties.Resources.Earned_Value_Management, Content = pn_control };
            tc_central.Items.Add(ti_EMV);

            // DragCompleted is raised once, when the splitter is released, not while it is
            // dragged.
            gs_histogram = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch };
            gs_histogram.DragCompleted += Histogram_DragCompleted;
            Grid.SetRow(gs_histogram, 1);
            Grid.SetColumnSpan(gs_histogram, 3);
            GanttPanel.Children.Add(gs_histogram);

            // Constructed here, before the aggregation buttons and toggles below read its state.
            pn_Histograms = new Paneles.HistogramsPanel();
            sc_histrogram = new ScrollViewer { Content = pn_Histograms, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
            // No SizeChanged handler, unlike the Gantt and LOB viewers.
            sc_histrogram.PreviewMouseWheel += ZoomMouseWheel;
            sc_histrogram.ScrollChanged += Cood_ScrollChanged;
            // Row 2, column 2, under the tab control.
            Grid.SetRow(sc_histrogram, 2);
            Grid.SetColumn(sc_histrogram, 2);
            GanttPanel.Children.Add(sc_histrogram);

            // Rows: 0 auto for the title, 1 star for the resource grid, 2 auto for the options.
            g_histogram_legend = new Grid();
            g_histogram_legend.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g_histogram_legend.RowDefinitions.Add(new RowDefinition());
            g_histogram_legend.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Row 2, column 0, below the activity grid.
            Grid.SetRow(g_histogram_legend, 2);
            GanttPanel.Children.Add(g_histogram_legend);

            // The title starts with no text.
            tb_Histogram = new TextBlock();
            g_histogram_legend.Children.Add(tb_Histogram);

            mi_remove_resource_histogram = new MenuItem { Header = Properties.Resources.Remove };
            var resourcesMenu = new ContextMenu();
            resourcesMenu.Items.Add(mi_remove_resource_histogram);
            // Dg_resources_SelectionChanged runs as the selected resource changes; the Remove item
            // sits in this grid's context menu.
            dg_resources = new DataGrid { ContextMenu = resourcesMenu };
            dg_resources.SelectionChanged += Dg_resources_SelectionChanged;
            Grid.SetRow(dg_resources, 1);
            g_histogram_legend.Children.Add(dg_resources);

            sp_schedule = new Grid();
            Grid.SetRow(sp_schedule, 2);
            g_histogram_legend.Children.Add(sp_schedule);
            // A WrapPanel, so the options flow onto new lines when the column is narrow.
            var scheduleOptions = new WrapPanel();
            sp_schedule.Children.Add(scheduleOptions);
            // These six histogram-type radio buttons use Checked, unlike the ribbon's histogram
            // radio buttons, which use Click. Checked is also raised when IsChecked is set from
            // code. Being in the same parent, the six form one implicit group. They are the
            // aggregation forms in enum order, each carrying its form for SelectedHistogram; the
            // panel's current form starts checked.
            var aggregationTexts = new[] { Properties.Resources.Day, Properties.Resources.Week, Properties.Resources.Month, Properties.Resources.Quarter, Properties.Resources.Semester, Properties.Resources.Annual };
            // Six buttons, one per entry in aggregationTexts.
            for (int i = 0; i < 6; i++)
            {
                // The loop index is cast to the enum, so text i pairs with the form whose value is
                // i: for example i = 2 gives Month with the form whose value is 2.
                var form = (Paneles.HistogramsPanel.AgregationForms)i;
                // IsChecked is set in the initializer, before Checked is hooked on the next line,
                // so the starting check does not call SelectedHistogram.
                var histogramType = new RadioButton { Content = aggregationTexts[i], CommandParameter = form, IsChecked = form == pn_Histograms.AgregationForm };
                histogramType.Checked += SelectedHistogram;
                scheduleOptions.Children.Add(histogramType);
            }
            // Both Checked and Unchecked go to one handler, which flips the daily setting, so the
            // box starts at that setting to keep the two in step.
            showdaily = new CheckBox { Content = Properties.Resources.Daily, IsChecked = Objetos.Variables.Histogram_ShowDaily };
            // IsChecked is set in the initializer before these handlers are hooked, so building
            // the box does not flip the daily setting.
            showdaily.Checked += Showdaily_Checked;
            showdaily.Unchecked += Showdaily_Checked;
            scheduleOptions.Children.Add(showdaily);
            // The baseline combo box has no selection handler attached here. It lists the
            // baselines by name.
            cb_base_line = new ComboBox { DisplayMemberPath = nameof(Objetos.BaseLineRep.Name) };
            scheduleOptions.Children.Add(cb_base_line);
            // The five earned-value toggles are created in this order: actual cost, remaining
            // budget, both, planned value, earned value. Each reports through UpdateEVMVisuals on
            // click only, and starts showing whether the histogram panel draws its curve.
            tbt_actual_cost = AddToggleButton(scheduleOptions, Properties.Resources.Actual_Cost, pn_Histograms.ShowActualCost);
            tbt_remainig_budget = AddToggleButton(scheduleOptions, Properties.Resources.Remaining_Budget, pn_Histograms.ShowRemainigBudget);
            tbt_actual_cost_remainig_budget = AddToggleButton(scheduleOptions, Properties.Resources.Actual_Cost_plus_Remaining_Budget, pn_Histograms.ShowActualCostRemainigBudget);
            tbt_planned_value = AddToggleButton(scheduleOptions, Properties.Resources.Planned_Value_at__t_, pn_Histograms.ShowPlannedValue);
            tbt_earn_value = AddToggleButton(scheduleOptions, Properties.Resources.Earned_Value_at__t_, pn_Histograms.ShowEarnedValue);

            // Resources panel
            lg_resources = new Grid { AllowDrop = true };
            lg_resources.DragEnter += Tc_DragEnter;
            lg_resources.DragLeave += Tc_DragLeave;
            lg_resources.Drop += Tc_Drop;
            lg_resources.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            lg_resources.RowDefinitions.Add(new RowDefinition());
            dockingManager.Children.Add(lg_resources);
            DockingManager.SetHeader(lg_resources, Properties.Resources.Project_Resources);

            // Children top to bottom: id box, name box, chapter list, Close button, Add button.
            var newResourceFields = new StackPanel();
            tb_nr_id = new TextBox();
            newResourceFields.Children.Add(tb_nr_id);
            tb_nr_name = new TextBox();
            newResourceFields.Children.Add(tb_nr_name);
            cb_nr_chapter = new ComboBox();
            newResourceFields.Children.Add(cb_nr_chapter);
            var closeNewResource = new Button { Content = Properties.Resources.Close };
            // Close runs Close_NewResource_Click and Add runs NewResource_Click; neither button
            // carries a command value.
            closeNewResource.Click += Close_NewResource_Click;
            newResourceFields.Children.Add(closeNewResource);
            var addNewResource = new Button { Content = Properties.Resources.Add };
            addNewResource.Click += NewResource_Click;
            newResourceFields.Children.Add(addNewResource);
            // The box starts hidden; Open_NewResource shows it and Close_NewResource_Click hides
            // it again.
            gb_New_Resource = new GroupBox { Header = Properties.Resources.New_Resource, Content = newResourceFields, Visibility = Visibility.Hidden };
            lg_resources.Children.Add(gb_New_Resource);

            // Row 1, the star row, so the resource list fills the space under the new-resource
            // box.
            pn_project_resources = new Paneles.ProjectResourcesPanel();
            Grid.SetRow(pn_project_resources, 1);
            lg_resources.Children.Add(pn_project_resources);

            // Added directly as a docked child with no wrapper.
            pl_BIMObjects = new Paneles.BIM_Objects_Panel();
            dockingManager.Children.Add(pl_BIMObjects);
            DockingManager.SetHeader(pl_BIMObjects, Properties.Resources.BIM);

            // Locations panel
            var locations = new StackPanel();
            // Each combo-box column is added before its grid is placed in the stack, so the grid
            // already has that column when it is shown. The columns' item sources are not set in
            // this method. Each column edits the row's responsible or department, shown by name.
            cb_responsibles_department = new DataGridComboBoxColumn { Header = Properties.Resources.Responsible, SelectedItemBinding = new Binding(nameof(Objetos.Department.Responsible)), DisplayMemberPath = nameof(Objetos.Responsible.Name) };
            // The departments grid's combo column edits each department's Responsible and lists
            // responsibles by Name; the responsibles grid below does the reverse with Department.
            dg_departments = new DataGrid();
            dg_departments.Columns.Add(cb_responsibles_department);
            locations.Children.Add(dg_departments);
            cb_departmens_responsible = new DataGridComboBoxColumn { Header = Properties.Resources.Department, SelectedItemBinding = new Binding(nameof(Objetos.Responsible.Department)), DisplayMemberPath = nameof(Objetos.Department.Name) };
            dg_responsibles = new DataGrid();
            dg_responsibles.Columns.Add(cb_departmens_responsible);
            locations.Children.Add(dg_responsibles);
            // Phases have no combo column; each cell edit that ends goes to
            // Dg_phases_CellEditEnding.
            dg_phases = new DataGrid();
            dg_phases.CellEditEnding += Dg_phases_CellEditEnding;
            locations.Children.Add(dg_phases);
            cb_responsibles_zones = new DataGridComboBoxColumn { Header = Properties.Resources.Responsible, SelectedItemBinding = new Binding(nameof(Objetos.Zone.Responsible)), DisplayMemberPath = nameof(Objetos.Responsible.Name) };
            dg_zones = new DataGrid();
            dg_zones.Columns.Add(cb_responsibles_zones);
            locations.Children.Add(dg_zones);
            cb_responsibles_areas = new DataGridComboBoxColumn { Header = Properties.Resources.Responsible, SelectedItemBinding = new Binding(nameof(Objetos.Area.Responsible)), DisplayMemberPath = nameof(Objetos.Responsible.Name) };
            dg_areas = new DataGrid();
            dg_areas.Columns.Add(cb_responsibles_areas);
            locations.Children.Add(dg_areas);
            var levelsMenu = new ContextMenu();
            AddContextMenuItem(levelsMenu, SortLevelsbyPosition, Properties.Resources.Sort_by_Position);
            // Levels have no combo column; their context menu's only item calls
            // SortLevelsbyPosition.
            dg_leves = new DataGrid { ContextMenu = levelsMenu };
            locations.Children.Add(dg_leves);
            // In a vertical stack each grid is measured with unbounded height, so scrolling
            // happens in this outer viewer rather than inside the grids.
            pn_locations = new ScrollViewer { Content = locations };
            dockingManager.Children.Add(pn_locations);
            DockingManager.SetHeader(pn_locations, Properties.Resources.Locations);

            // Activity panels
            pn_properties = new Paneles.PropertiesPanel();
            // pn_properties is wrapped in a scroll viewer, and that viewer in ActivityProperties,
            // which is what gets docked.
            sv_panel_properties = new ScrollViewer { Content = pn_properties };
            ActivityProperties = new Grid();
            ActivityProperties.Children.Add(sv_panel_properties);
            dockingManager.Children.Add(ActivityProperties);
            DockingManager.SetHeader(ActivityProperties, Properties.Resources.Selected_Activity);

            // The ResourcesPanel is docked under the Unit_Costs title.
            pl_resources = new Paneles.ResourcesPanel();
            dockingManager.Children.Add(pl_resources);
            DockingManager.SetHeader(pl_resources, Properties.Resources.Unit_Costs);
            pl_relationships = new Paneles.RelationshipsPanel();
            dockingManager.Children.Add(pl_relationships);
            DockingManager.SetHeader(pl_relationships, Properties.Resources.Relationships);
            // Last docked child, the 3D view panel, titled View_3D.
            pl_bim = new Paneles.PruebaBim();
            dockingManager.Children.Add(pl_bim);
            DockingManager.SetHeader(pl_bim, Properties.Resources.View_3D);
        }

        /// <summary>
        /// Appends to the Ribbon field, so tabs appear in call order: Home, BIM, 4D simulation,
        /// View.
        /// </summary>
        private RibbonControls.RibbonTab AddTab(string header)
        {
            var tab = new RibbonControls.RibbonTab { Header = header };
            Ribbon.Items.Add(tab);
            return tab;
        }

        /// <summary>
        /// The header is the group's text. The View tab passes a TextBlock so its header can be
        /// changed later.
        /// </summary>
        private static RibbonControls.RibbonGroup AddGroup(RibbonControls.RibbonTab tab, object header = null)
        {
            // With no header given, the group has a null header.
            var group = new RibbonControls.RibbonGroup { Header = header };
            tab.Items.Add(group);
            return group;
        }

        /// <summary>
        /// The value, when given, is the command value the handler reads to tell the item apart.
        /// </summary>
        private static RibbonControls.RibbonApplicationMenuItem AddMenuItem(ItemsControl menu, RoutedEventHandler click, string header, object value = null)
        {
            // Only CommandParameter is set, not a Command, so a click runs just the Click handler.
            var item = new RibbonControls.RibbonApplicationMenuItem { Header = header, CommandParameter = value };
            item.Click += click;
            menu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Returns the button so callers can keep it in a field; many calls ignore the result.
        /// </summary>
        private static RibbonControls.RibbonButton AddButton(ItemsControl group, RoutedEventHandler click, string label, object value = null)
        {
            var button = new RibbonControls.RibbonButton { Label = label, CommandParameter = value };
            button.Click += click;
            group.Items.Add(button);
            return button;
        }

        /// <summary>
        /// Hooks Click, not Checked, so the handler runs on user clicks but not when IsChecked is
        /// set from code. Radio buttons with one group name are one choice.
        /// </summary>
        private static RibbonControls.RibbonRadioButton AddRadioButton(ItemsControl group, RoutedEventHandler click, string label, string groupName, object value = null)
        {
            // Nothing here checks the button; callers set IsChecked themselves where a starting
            // choice is needed.
            var button = new RibbonControls.RibbonRadioButton { Label = label, GroupName = groupName, CommandParameter = value };
            button.Click += click;
            group.Items.Add(button);
            return button;
        }

        /// <summary>
        /// IsChecked is set in the initializer before Click is hooked, and Click is raised only by
        /// user interaction, so the starting state runs no handler.
        /// </summary>
        private static RibbonControls.RibbonCheckBox AddCheckBox(ItemsControl group, RoutedEventHandler click, string label, bool isChecked)
        {
            var checkBox = new RibbonControls.RibbonCheckBox { Label = label, IsChecked = isChecked };
            checkBox.Click += click;
            group.Items.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// An instance method because it hooks WBSBoxSizeChanged. Minimum is set before Maximum,
        /// and WPF raises Maximum to Minimum whenever it would be lower.
        /// </summary>
        private Slider AddSlider(ItemsControl group, double minimum, double maximum)
        {
            var slider = new Slider { Minimum = minimum, Maximum = maximum };
            slider.ValueChanged += WBSBoxSizeChanged;
            group.Items.Add(slider);
            return slider;
        }

        /// <summary>
        /// Always hooks UpdateEVMVisuals on Click, and the content is the label text.
        /// </summary>
        private ToggleButton AddToggleButton(Panel panel, string content, bool isChecked)
        {
            var toggle = new ToggleButton { Content = content, IsChecked = isChecked };
            toggle.Click += UpdateEVMVisuals;
            panel.Children.Add(toggle);
            return toggle;
        }

        /// <summary>
        /// Returns nothing; no caller uses the item after it is added.
        /// </summary>
        private static void AddContextMenuItem(ContextMenu menu, RoutedEventHandler click, string header, object value = null)
        {
            var item = new MenuItem { Header = header, CommandParameter = value };
            item.Click += click;
            menu.Items.Add(item);
        }
    }
}
