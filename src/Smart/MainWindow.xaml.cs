/*
 * Builds the main window. The constructor first stops a second copy of the process, then loads
 * settings and language, builds the XAML tree and fixes the thread's number and date formats. Next
 * it wires the panels' events, so that activity, resource, relation, calendar and BIM model
 * changes from one panel reach handlers here or in sibling panels. Last it picks a render mode
 * from the graphics tier, runs the startup checks and starts a repeating save timer. The static
 * Proyect property holds the open project for all code that reads it through the class.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Windows.Controls.Ribbon;
using Newtonsoft.Json;
using Smart.Dialogos;
using Smart.Objetos;
using Smart.Paneles;
using Syncfusion.Windows.Controls.Scroll;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Media;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.ModelGeometry.Scene;
using Xbim.Presentation;

namespace Smart
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public const string YearVersion = "2027";
        public const string Version = "20261108";

        #region definiciones
        /// <summary>
        /// Static, so every MainWindow instance and any other class read and write the same project
        /// through the type, not through a window reference.
        /// </summary>
        public static Proyect Proyect { get; set; }
        public Dialogos.FindActivity FindActivity;
        public Dialogos.QuantitySelectBy dg_QttySelectBy;
        public bool IsStart = true;
        private Activity ActivitySelected;
        /// <summary>
        /// Built in the signalled state, so any wait on it returns at once until some code calls
        /// Reset.
        /// </summary>
        private readonly ManualResetEvent _manualResetEvent = new ManualResetEvent(true);
        /// <summary>
        /// DispatcherTimer raises Tick on the UI dispatcher thread, so its handler can touch
        /// controls without marshalling.
        /// </summary>
        readonly DispatcherTimer save_timer = new DispatcherTimer();
        readonly int seconds_lapse_save_ = 180; // 3 minutos 
        ScrollInfo ScrollInfo;
        readonly List<CheckBox> Checked = new List<CheckBox>();
        readonly HashSet<Resource> SelectedResources = new HashSet<Resource>();
        readonly Queue<IFCModel> IFCLoadQueue = new Queue<IFCModel>();
        string lastproperty;
        readonly Stack<bool> _lockUpdate = new Stack<bool>();
        bool lockUpdate;
        bool BIMServerResult;
        bool IsFromPanel;
        BaseLineRep BaseLineRep;
        BaseLine BaseLine;
        public int amblight = 20;
        private Dialogos.QualityNetwork quality;
        private readonly List<Task> ListtasksLink = new List<Task>();
        private string VideoFileName = "";
        #endregion

        #region Constructor
        public MainWindow()
        {
            // Counts running processes whose name matches this one; the current process is
            // included, so a count above 1 means another copy is already running.
            if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Lanravio_Is_Running_Text_1 + "\n" + Lanravio.Properties.Resources.Dialog_Lanravio_Is_Running_Text_2, Lanravio.Properties.Resources.Dialog_Lanravio_Is_Running_Cap, MessageBoxButton.OK, MessageBoxImage.Hand);
                // Exit ends the process from inside the constructor, so nothing below runs for the
                // second copy.
                Environment.Exit(0);
            }

            // Any exception from loading settings or language is only written to the console, and
            // construction goes on with whatever values Variables holds at that point.
            try
            {
                Variables.LoadSettings();
                // Only the four listed codes are matched; any other value, including null, falls
                // to the default branch and loads English.
                switch (Variables.CurrentLanguage)
                {
                    case "es":
                        Variables.LoadLanguage(Variables.Language.es);
                        break;
                    case "pt":
                        Variables.LoadLanguage(Variables.Language.pt);
                        break;
                    case "zh":
                        Variables.LoadLanguage(Variables.Language.zh);
                        break;
                    case "de":
                        Variables.LoadLanguage(Variables.Language.de);
                        break;
                    default:
                        Variables.LoadLanguage(Variables.Language.en);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            // This call is required by the designer.
            InitializeComponent();

            #region carpetas de usuario
            // revisamos que las carpetas por defecto existan
            if (!Directory.Exists(Variables.AppDataFolder)) { Directory.CreateDirectory(Variables.AppDataFolder); }
            #endregion

            // The clone gives a writable culture; assigning separators on the thread's own
            // CurrentCulture can throw if that culture is read-only.
            CultureInfo ci = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            // With these settings a value of 1234.5 formats with "N1" as "1,234.5" whatever the
            // system locale, and 8 March formats as 08/03 in day/month order. Only CurrentCulture
            // on this thread changes, not CurrentUICulture.
            ci.NumberFormat.NumberDecimalSeparator = ".";
            ci.NumberFormat.NumberGroupSeparator = ",";
            ci.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
            ci.DateTimeFormat.ShortTimePattern = "hh:mm:ss tt";
            ci.DateTimeFormat.AMDesignator = "a.m.";
            ci.DateTimeFormat.PMDesignator = "p.m.";
            Thread.CurrentThread.CurrentCulture = ci;

            dockingManager.DockTabAlignment = Dock.Top;
            // The third row of the Gantt grid takes the stored histogram height; a stored 0
            // collapses that row.
            GanttPanel.RowDefinitions[2].Height = new GridLength(Variables.HistogramSize);
            // When the histogram row is collapsed to zero, the splitter gets an orange background
            // so it stands out at the edge of the Gantt panel.
            if (Variables.HistogramSize == 0d) { gs_histogram.Background = Brushes.Orange; }

            #region Eventos

            // Several panels raise their own selection events, and each one routes to the same
            // SelectedActivity handler, so selection works the same from the grid, line of
            // balance, budget, resources, graph, WBS and control panels.
            Tr_activities2.SelectedActivity += new Paneles.ActivityGridV2.SelectedActivityHandler(SelectedActivity);
            Tr_activities2.RemoveActivity += new Paneles.ActivityGridV2.RemoveActivityHandler(RemoveActivity);
            Tr_activities2.RemoveActivityGroup += new Paneles.ActivityGridV2.RemoveActivityGroupHandler(RemoveActivityGroup);
            Tr_activities2.UpdateActivity += new Paneles.ActivityGridV2.UpdateActivityHandler(UpdateActivity);
            Tr_activities2.PorjectLoadComplete += new Paneles.ActivityGridV2.PorjectLoadCompleteHandler(GridActivies_ProjectLoadComplete);
            pn_lob.SelectedActivityEvent += new Paneles.LOB.SelectedActivityHandler(SelectedActivity);
            pn_lob.PrintEvent += new Paneles.LOB.PrintEventHandler(Tr_activities2_PrintEvent);
            pn_budget.SelectedActivityEvent += new Paneles.BudgetPanel.SelectedActivityHandler(SelectedActivity);
            pn_project_resources.SelectActivity += new ProjectResourcesPanel.SelectActivityHandler(SelectedActivity);
            // Two handlers on one event run in the order they were added, so the histogram handler
            // runs before the unit-price handler.
            pn_project_resources.SeleccionarRecurso += new ProjectResourcesPanel.SeleccionarResourceHandler(SeleccionaRecurso_Histograma_dG);
            pn_project_resources.SeleccionarRecurso += new ProjectResourcesPanel.SeleccionarResourceHandler(SeleccionaRecurso_PUnitario);
            pn_project_resources.SelectResource += new ProjectResourcesPanel.SelectResourceHandler(SelectResourceHandler);
            pn_project_resources.AssingResource += new ProjectResourcesPanel.AddResourceHandler(AssignResource);
            pn_project_resources.ResourceDelete += new ProjectResourcesPanel.ResourceDeleteHandler(ResourceDelete);
            pn_project_resources.ResourceNew += new ProjectResourcesPanel.NewResourceHandler(Open_NewResource);
            pn_project_resources.ResourcesSort += new ProjectResourcesPanel.ResourcesSortHandler(Sort_Resources);
            pn_project_resources.UpdateTextsBudget += new ProjectResourcesPanel.UpdateTextsBudgetHandler(pn_budget.Update_Main_Values);
            pl_resources.SeleccionarRecurso += new ResourcesPanel.SeleccionarResourceHandler(PUnitario_SelectionChanged);
            pl_resources.AssignationDelete += new ResourcesPanel.AssignationDeleteHandler(AssignationDelete);
            sv_panel_properties.SizeChanged += new SizeChangedEventHandler(pn_properties.UserControl_SizeChanged);
            pn_calendar.c_calendar.CalendarUpdated += new Paneles.Calendar.CalendarUpdatedHandler(CalendarUpdated);
            // A change to the Gantt calendar span is passed straight to the line-of-balance panel
            // and then to the histograms panel.
            pn_gantt.CalendarSpanChanged += new Paneles.Gantt.CalendarSpanChangedHandler(pn_lob.UpdateCalendarSize);
            pn_gantt.CalendarSpanChanged += new Paneles.Gantt.CalendarSpanChangedHandler(pn_Histograms.UpdateCalendarSize);
            pn_gantt.SelectedRelationChanged += new Paneles.Gantt.SelectedRelationHandler(SelectedRelationChanged);
            pn_gantt.SizeChanged += new SizeChangedEventHandler(Gantt_SizeChanged);
            pl_relationships.SelectedRelationChanged += new RelationshipsPanel.SelectedRelationHandler(SelectedRelationChanged);

            pn_graph.SelectedActivityEvent += new Paneles.Graph.SelectedActivityHandler(SelectedActivity);
            pn_graph.SelectedRelation += new Paneles.Graph.SelectedRelationHandler(SelectedRelationChanged);
            // The graph panel gets the scroll viewer that hosts it.
            pn_graph.ParentScroll = sc_graph;
            pn_graph.NewRelation += new Paneles.Graph.NewRelationHandler(NewRelation);
            pn_WBS2.SelectedActivityEvent += new Paneles.WBS2.SelectedActivityHandler(SelectedActivity);
            // The histograms panel receives the resource grid, its scroll viewer and the docking
            // manager before the scroll and menu handlers below are attached to that panel.
            pn_Histograms.SetGrid(dg_resources, sc_histrogram, dockingManager);
            sc_histrogram.ScrollChanged += new ScrollChangedEventHandler(pn_Histograms.Sv_histrogram_ScrollChanged);
            mi_remove_resource_histogram.Click += new RoutedEventHandler(pn_Histograms.RemoveResource_Click);

            //----- BIM 
            PruebaBim.SelectedEntity += new Paneles.PruebaBim.SelectedEntityHandler(pl_BIMObjects.DrawingControl_SelectedEntityChanged);
            PruebaBim.RemoveEntity += new Paneles.PruebaBim.RemoveEntityHandler(pl_BIMObjects.DrawingControl_RemoveEntity);
            pl_bim.ModelLoadComplete += new PruebaBim.ModelLoadCompleteHandler(BIM_ModelLoadComplete);
            pl_bim.IFCStop_4D += new PruebaBim.IFCStop_4DHandler(IFCStop_4D);
            pl_bim.IFCPause_4D += new PruebaBim.IFCPause_4DHandler(IFCPause_4D);
            pl_bim.QuantityAssigned += new PruebaBim.QuantityAssignedHandler(QuantityAssigned);
            pl_bim.IFCChangeDate += new PruebaBim.IFCChangeDateHandler(GoToDate);
            pl_bim.OpenIFC += new PruebaBim.DrawingControl_Main_DropHandler(LoadIFC_Local);
            pl_bim.UpdateModelOpacity += new PruebaBim.ModelOpacity_Handler(UpdateModelOpacity);

            // updats opacity
            pn_budget.Dialog_ExcelOptions.UpdateModelOpacity += UpdateModelOpacity;
            pn_control.Dialog_ExcelOptions.UpdateModelOpacity += UpdateModelOpacity;

            pl_BIMObjects.SelectedObject += new BIM_Objects_Panel.SelectedObjectHandler(pl_bim.SelectedObjectHandler);
            pl_BIMObjects.QuantityAssigned += new BIM_Objects_Panel.QuantityAssignedHandler(QuantityAssigned);
            pl_BIMObjects.EntityVisibilityChanged += new BIM_Objects_Panel.EntityVisibilityChangedHandler(pl_bim.EntityVisibilityChanged);
            pl_BIMObjects.LoadModel += new BIM_Objects_Panel.LoadModelHandler(pl_bim.OpenFile);
            pl_BIMObjects.RemoveModel += new BIM_Objects_Panel.RemoveModelHandler(RemoveIFC);
            pl_BIMObjects.FindObject += new BIM_Objects_Panel.FindObjectHandler(SetUpFind);
            pl_BIMObjects.PreviewFilter += new BIM_Objects_Panel.PreviewFilterHanlder(pl_bim.PreviewFilter);
            pl_BIMObjects.ZoomTo += new BIM_Objects_Panel.ZoomToObjectHandler(pl_bim.ZoomSelectedItemAsync);

            // The ribbon combo box and the control panel's combo box share one handler for base
            // line selection changes.
            cb_base_line.SelectionChanged += new SelectionChangedEventHandler(BaseLine_SelectionChanged);
            pn_control.cb_BaseLine.SelectionChanged += new SelectionChangedEventHandler(BaseLine_SelectionChanged);
            pn_control.BaseUpdated += new ControlPanel.BaseUpdatedHandler(BaseUpdated);
            pn_control.ControlUpdated += new ControlPanel.ControlUpdatedHandler(ControlUpdated);
            pn_control.DeleteBase += new ControlPanel.DeleteBaseHandler(DeleteBase);
            pn_control.SelectedActivityEvent += new Paneles.ControlPanel.SelectedActivityHandler(SelectedActivity);

            // The lambda reads the FindActivity field when the menu item is clicked, not when the
            // handler is attached, and opens the search in name-and-id mode.
            Tr_activities2.mi_find_activity.Click += new RoutedEventHandler((sender, e) => { FindActivity.Mostrar(Dialogos.FindActivity.SearchTypes.NameAndId, null, false); });
            Tr_activities2.mi_goto_selected.Click += new RoutedEventHandler(GoToSelectedActivity);
            Tr_activities2.ZoomEvent += new Paneles.ActivityGridV2.ZoomEventHandler(ZoomEvent);
            Tr_activities2.PrintEvent += new Paneles.ActivityGridV2.PrintEventHandler(Tr_activities2_PrintEvent);

            #endregion

            #region optimización render
            // Must run once per process: the call below overrides Timeline metadata, and WPF
            // throws if metadata for the same type is overridden a second time.
            OptimizeHardware();
            #endregion
            #region inicializar 

            CheckForTemporalFiles();
            Render_Speed(false);
            PruebaBim.IsInstaled_cplusplus();

            #endregion

            #region timer para intentos de guardado
            // The interval is 180 seconds, so DelayedSaveAsync is first called three minutes after
            // construction and every three minutes after that.
            save_timer.Interval = TimeSpan.FromSeconds(seconds_lapse_save_);
            save_timer.Tick += new EventHandler((sender, e) =>
            {
                // The returned task is not awaited, so the tick handler returns at once.
                DelayedSaveAsync();
            });
            save_timer.Start();
            #endregion
        }

        /// <summary>
        /// Refreshes the model's opacity first and then moves the slider to Variables.ModelOpacity.
        /// </summary>
        private void UpdateModelOpacity()
        {
            pl_bim.UpdateOpacity();
            pl_bim.sl_ModelOpacity.Value = Variables.ModelOpacity;
        }

        private void OptimizeHardware()
        {
            // The rendering tier sits in the high word of Tier, so shifting by 16 gives 0, 1 or 2.
            // Tiers 0 and 1 get software rendering and a default animation rate of 10 frames per
            // second. Tier 2 keeps default rendering at 30 frames per second.
            if (RenderCapability.Tier >> 16 < 2)
            {
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata { DefaultValue = 10 });
            }
            else
            {
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;
                Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata { DefaultValue = 30 });
            }
        }

        #region métodos análisis de retraso
        /// <summary>
        /// All three indexes start at -1, which is not a valid list position.
        /// </summary>
        private int First_Act_Index = -1;
        private int Prev_Act_Index_Match = -1;
        private int Current_Act_Index_Match = -1;

        #endregion

        #endregion

    }
}
