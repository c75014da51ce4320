/*
 * Holds the program's shared state as static fields of one class: flags for long-running work,
 * display options for the Gantt, LOB, WBS, graph, histogram and 3D views, IFC and wizard choices,
 * video export settings and the project's lookup indexes. The static constructor creates the
 * collections and start values before any member is used. LoadSettings then overwrites a subset of
 * them from the XML file at SettingsFile, and SaveSettings writes that same subset back. The
 * Generate*Id methods and NextGlobalId hand out unique identifiers against the index sets and the
 * GlobalId counter, which Reset empties. LoadLanguage fills the Languages table from an XML file
 * chosen by language, and VideoCodec describes one export format.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Xbim.Presentation;
using Smart.Dialogos;

namespace Smart.Objetos
{
    /// <summary>
    /// Clase de variables globales estáticas que contiene varios datos compartidos por el programa:
    ///     - actividades, recursos y calendarios activos (seleccionados), para poder calcular sobre estos solo.
    ///     - etc
    /// </summary>
    public static class Variables
    {
        public const string GUID = "00000000-0000-0000-0000-000000000000";
        public const string TrialKey = "TRIAL-KEY-PLACEHOLDER";
        //Processing
        public static bool Processing = false;
        public static bool IsProcessing_IFC = false;
        public static bool IsIndexing_IFC = false;
        public static bool UpdateStyles_IFC = true;
        public static bool Can_Load_IFC = false;
        public static bool ShowWaterFall = false;
        public static bool IsSaving = false;
        public static string Projectname;
        public static string ImportFileType;
        public static string[] WbsColors = new string[] { "LightSteelBlue", "LightGreen", "LightYellow" };
        public static string[] forbiden = new[] { ".", "%", "Ã", "Ï", "/", ";", "\t", ":", "|", "[", "]", "&", "{", "}", "+", "@", "#", "*", "Ñ" };
        /// <summary>
        /// Documents folder base of the aplication
        /// </summary>
        public static string AppDataFolder;
        public static string recordDir;
        public static string CompanyLogoPath;
        public static bool Version_Portfolio;
        public static string BridgePassword;

        //Licenses informaciton
        public static bool IsNeededToSaveProject = false;
        /// <summary>
        /// Trial period
        /// </summary>
        public enum ValidationStatus { OKProductActivated = 0, ErrorProductKey = 1, ErrorGUID = 2, LicenseError = 3, OKTrialPeriod = 4, ExpiredTrial = 5, NoTrial, ErrorTrial }
        /// <summary>
        /// Read through Permiteguardar; nothing in this class assigns it, so it starts at
        /// OKProductActivated, the enum's zero value.
        /// </summary>
        public static ValidationStatus Status;
        /// <summary>
        /// True only for OKProductActivated or OKTrialPeriod; every other status, NoTrial and
        /// ErrorTrial included, gives false.
        /// </summary>
        public static bool Permiteguardar
        {
            get => Status == ValidationStatus.OKProductActivated || Status == ValidationStatus.OKTrialPeriod;
        }

        //Values used to load the datagrids is the selecion replace mode is active.
        public static bool IsEditing_DG_act_qtties = false;

        public static bool Show_SubAc_Color = false;

        /// <summary>
        /// Readonly, so the static constructor is the only place it can be assigned.
        /// </summary>
        public static readonly string CriptKey;

        public static List<Activity> SelectedactivitiesNodes;
        public static List<Activity> ChildSelectedActivities;

        //Matriz de colores RGB para representar datos en Mapas (25/03/16)
        public static int FilasRGB;
        /// <summary>
        /// Filled in the static constructor with six rows of red, green and blue components;
        /// FilasRGB is set to 6 there, the same row count, so the two go together.
        /// </summary>
        public static int[,] MatrizRGB;
        public static List<double> rangosRGB;
        public static ResourceOverwrite.ResponseType ResourcesAction;
        public static List<string> List_Res_Updated;

        // Currencies
        public static List<string> Currencies { get; set; }
        public static Dictionary<string, Tuple<string, DateTime>> CurrenciesCache;
        //Días
        public static int Days;
        public static bool[] DiasLaborables;
        // LOB
        public const string DefaultProjectCalendarName = "Project Calendar";
        public const string DefaultNaturalCalendarName = "Resources calendar";
        public const double MaxZoom = 0.1486436280241437; // 2%
        public static double ActualScale;
        public static int PrintLOBHeigth;
        public static int PrintHistogramHeigth;
        public static int PrintEVMHeigth;
        public static string LOBPathBackgrond;
        public static bool ShowLOBBackground;
        public static bool ShowLOBLabels;
        public static bool ShowLOBLevels;
        public static int LOBtransparency;
        public static double LOBScaleBackground;
        public static double LOBTopBackground;

        public static double AnchoLOB;
        public static double MargenSupLOB;
        public static SolidColorBrush FirstLevelColor;
        public static SolidColorBrush SecondLevelColor;
        public static SolidColorBrush ThirdLevelColor;
        public static double MargenInfLOB;
        public static int DiametroRotulaLOB;
        public static bool ShowLeyends;
        public static bool IsComputeTimesLocked;
        //
        // End LOB
        //
        // EDIT-Proyect-from-IFC
        public static bool TpcFromIFC;
        //
        // WBS Graph
        public static double WBS_BoxWidth;
        public static double WBS_BoxHeigth;
        public static double WBS_BoxMarging;
        public static double WBS_BoxMinMarging;
        public const int WBS_MarginLeft = 50;
        public const int WBS_MarginTop = 50;

        public static bool WBS_ShowAsProjecGrid;
        public static bool WBS_ShowOnlyNodes;
        public static bool WBS_OrientationHorizontal;
        //
        // End WBS
        //
        // Compute Options
        public static bool ComputeCriticalActivities = true;
        public static bool ComputeOverConsumption = false;
        public static bool ComputeTotalFloat = true;
        public static bool ComputePercentByTotal = false;
        public static bool LoopByContinuity = false;
        // Costs in levels
        public enum EntityVisualizationOptions { AlwaysShow, IfNotAssigned };
        //
        // Gantt
        //
        // Configuración de ancho y alto de filas y columnas en Gantt (ver también en Variables2: AltodaFila, AnchodeCal)
        public static int AltodeFila = 20;
        public const int AnchodeCal = 22;
        public const double AnchoDeRelación = 1;
        /// <summary>
        /// Derived from AnchoDeRelación: 1 + 2.5 gives 3.5, so changing the relation width moves
        /// this value with it.
        /// </summary>
        public const double SelectordeRelaciones = AnchoDeRelación + 2.5;
        //
        public static bool AutoShowRelationshipsPanel = false;
        public const int MargenRectanguloGantt = 8;
        public static int ContResopurcesInSelection { get; set; }
        /// <summary>
        /// Bool que indica si estamos en el modo selección de relaciones
        /// </summary>
        public static bool IsRelationshipSelection;
        /// <summary>
        /// Bool que indica si se mostrarán o no las sobreconsumidones en el gantt
        /// </summary>
        public static bool Gantt_Show_Overconsumption = true;
        /// <summary>
        /// Booleano que indica si mostrar o no los días no laborales en el gantt
        /// </summary>
        public static bool Gantt_Show_NonWorkingdays = false;
        public static bool Gantt_Show_Highlight_Critical_Path = true;
        public static bool Gantt_Show_ShowRelationShips = true;
        public static bool Gantt_Show_ShowGuidLines = true;
        public static bool Gantt_Show_DeadLine = false;
        public static bool Gantt_Show_LookAhead = true;
        public static bool Gantt_Show_BaseLine = false;
        public static bool Gantt_Show_ActivityProgres = true;
        public static bool Gantt_Show_ActivityName = true;
        //
        // End Gantt
        //

        //
        // Graph
        //
        public enum GraphModes { Linear, Expanded, Takt };
        /// <summary>
        /// Starts in Linear mode; Expanded and Takt are the other values GraphModes allows.
        /// </summary>
        public static GraphModes GraphMode = GraphModes.Linear;
        public static double GraphCanvasMargingLeft;
        public static double GraphCanvasMargingTop;
        public static int GraphMarginLeft = 30;
        public static int GraphMarginTop = 30;
        public static int GraphWidth;
        public static int GraphHeight;
        public static int GraphArchRadius;
        public static int SelectedFrameSize = 4;
        public static double SelectedFrameThikness;
        public static bool Graph_ShowAsProjectGrid;
        public const bool GraphAutoDockoOverRelationships = true;
        public const double GraphInitialZoom = 0.683013455;
        public static bool Graph_ShowCriticalActivities = true;
        //
        // End Graph

        // Histogram
        public static bool MostrarCríticas = true;
        public static bool MostrarHolguras;
        public static bool MostrarRelaciones;
        public static double HistogramSize;
        public static bool MostrarNumActividad = true;
        public static bool MostrarNumSubactividad = true;
        public static bool Histogram_ShowHistogram = true;
        public static bool Histogram_ShowDaily = true;
        // End Histogram

        // turn planning
        public static int JornadaRecursos = 8;
        public static string[] CapitulosJornadaTipo = { "Almacenistas", "Carpinteros", "Encofradores", "Ferrallistas", "Operarios", "Peones" };
        public static string[] CapitulosEnteros = { "Encofradores", "Ferrallistas", "Operarios", "Peones", "Delineantes", "Carpinteros", "Electricistas" };
        public static string[] CapitulosLieneales = { };

        // Costs
        public static string ProjectCurrency;
        public static string DDBB_Currency;
        public static double ExchangeRate;
        //end costs

        // IFC
        public static int RoundingIFC;
        public static string BCF_userName;

        public static bool IFC_AutoACodesByClassAndType = true;
        // Model
        public static double ModelOpacity;
        public static bool isRecording;
        /// <summary>
        /// Start value comes from the static constructor; LoadSettings and SaveSettings persist it
        /// under the key BIM_server_center_path.
        /// </summary>
        public static string BIMservercenterpath;

        // Indexing
        public static bool IsBudgetReport;

        public static Dictionary<string, List<string>> ListaPropInPSets;
        public static string Indexing_PSet;
        public static string Indexing_Property;
        // end Indexing

        //IFC Wizard
        public static string IFC_ACodeSeparator;
        public static string IFC_ACodeSchema;
        public static bool IFC_AutoACodes_Positional = false;
        public static string IFC_ACodeMarcaBloque = "";
        public static bool IFC_Add_ACodeMarcaBloque = false;
        public static bool IFC_ACodeMarcaBloqueAsActivity = false;
        public static Dictionary<string, int> IFC_Count_References;
        public static bool IFC_MatchingObjectsCompleted = false;
        // end Wizard
        // 4D
        public static bool IFC_ShowMaps = false;
        public static bool IFC_ShowSingle = false;
        public static bool IFC_HighlightSelectedActivity = false;
        public static bool IFC_HiddeNoRealtedObjects = false;
        public static bool IFC_ShowUnassignedObjects = false;
        public static bool IFC_ShowPhasedObjects = false;
        public static string IFC_PhaseSelected = "";
        public static bool IFC_ShowBaseLine = false;
        public static bool IFC_ShowControl = false;
        public static bool IFC_ShowActual = false;
        public static bool IFC_ExportPricedBillOfQuantities = false;
        public static bool IFC_Source4D_Current;

        public static int QualitiWarnings_Current = 0;

        //4D play
        public static int IFC_4D_Step = 50; // 20 Fast.  (in minutes)
        public static bool IFC_Play4D = false;
        public static bool Stop4D_Active = false;
        public static bool Pause4D_Active = false;
        public static bool IFCNext_4D = false;
        public static bool IFCPrevious_4D = false; // on event mouse up in sliderd

        public static bool SelectByCriteria = false;

        //Draw Engine
        public static bool FastRender = false;
        public static int MaxPositionCount = 0;
        public static int TriangleIndexCount = 0;
        // end 4D

        public static double Slow = 60;
        public static double Medium = 1.3;
        public static double Fast = 0.00005;
        public static bool IsRotating;

        //Via BIM
        public static bool Create_Proyect_From_Wizard = false;
        /// <summary>
        /// Separate from BIMservercenterpath; the settings file does not store this one, so it
        /// keeps this initializer unless other code assigns it.
        /// </summary>
        public static string BIMServerPath = @"c:\SmartExe";
        public static bool Assign_BIM_Elements_By_Id = true; // Defalut if not check
        public static bool OrganizeByLevels;
        public static bool OrganizeByActivityLevels;
        public static bool OrganizeBySubActivities = true; // Defalut if not check
        public static bool AddMarkToACode = true; // Defalut if not check
        public static bool IsWizard = false;
        public static bool NewWizard;
        // Origin chosen in WizardImport, and the classification files it lists
        public static bool WizardFromIFC;
        public static bool CreateProyectFromACodes;
        public static List<Classification> ListaDeClasificacionesDisponibles;
        public class Classification
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public string System { get; set; }
            public string Version { get; set; }
            public string Language { get; set; }
        }
        public static bool WizardFromLocal;
        public static bool WithoutQuantities;
        public static bool DurationIsOne;
        public static bool WithoutResources;
        public static bool WithoutRelations;
        public static bool WithoutActivities;
        public static bool Budget_Sumarized;

        public static Dictionary<string, CPropertyItem> QuantitiesCache;
        /// <summary>
        /// Project lookup tables: the dictionaries map codes to objects, and the hash sets hold the
        /// ids the matching Generate*Id method checks and adds to. Reset empties every one of them.
        /// </summary>
        public static Dictionary<string, Activity> ActivityIndex;
        public static Dictionary<string, Resource> ResourceIndex;
        public static Dictionary<string, Calendario> CalendarIndex;
        public static HashSet<string> DepartmentIndex;
        public static HashSet<string> ResponsibleIndex;
        public static HashSet<string> PhaseIndex;
        public static HashSet<string> ZoneIndex;
        public static HashSet<string> LevelIndex;
        public static HashSet<string> AreaIndex;

        /// <summary>
        /// Counter advanced by NextGlobalId and set back to 0 by Reset.
        /// </summary>
        public static int GlobalId = 0;

        /// <summary>
        /// Joins the three parts with hyphens: label 42, property "Volume" and model "M1" give
        /// "42-Volume-M1".
        /// </summary>
        public static string GenerateQuantitieId(int entityLabel, string propertyName, string modelId)
        {
            return entityLabel.ToString() + "-" + propertyName + "-" + modelId;
        }

        /// <summary>
        /// Given an Id not yet in DepartmentIndex, records it and returns it unchanged. Otherwise
        /// the base is Id, or "Dp" when Id is null, and the first free numeric suffix counting up
        /// from 0 is appended. With "Dp0" and "Dp1" taken, a null call records and returns "Dp2". A
        /// taken "Sales" yields "Sales0", or the first later number still free.
        /// </summary>
        public static string GenerateDeparmentId(string Id = null)
        {
            if (Id != null && !DepartmentIndex.Contains(Id))
            {
                DepartmentIndex.Add(Id);
                return Id;
            }
            Id ??= "Dp";
            int i = 0;
            // Linear probe: each taken suffix costs one set lookup, so a base with many ids
            // already used takes longer to resolve.
            while (DepartmentIndex.Contains(Id + i.ToString()))
            {
                i++;
            }
            // The chosen id is recorded before it is returned, so the next call with the same base
            // moves past it.
            DepartmentIndex.Add(Id + i.ToString());
            return Id + i.ToString();
        }
        /// <summary>
        /// Same scheme as GenerateDeparmentId, run against ResponsibleIndex, with "Rs" as the base
        /// when Id is null.
        /// </summary>
        public static string GenerateResponsibleId(string Id = null)
        {
            if (Id != null && !ResponsibleIndex.Contains(Id))
            {
                ResponsibleIndex.Add(Id);
                return Id;
            }
            Id ??= "Rs";
            int i = 0;
            while (ResponsibleIndex.Contains(Id + i.ToString()))
            {
                i++;
            }
            ResponsibleIndex.Add(Id + i.ToString());
            return Id + i.ToString();
        }
        /// <summary>
        /// Same scheme against PhaseIndex with "Ph" as the null base. An empty string is also sent
        /// to the suffix search, but ??= replaces only null, so "" keeps an empty base and gives
        /// "0", then "1", and so on.
        /// </summary>
        public static string GeneratePhaseId(string Id = null)
        {
            if (Id != null && Id != "" && !PhaseIndex.Contains(Id))
            {
                PhaseIndex.Add(Id);
                return Id;
            }
            Id ??= "Ph";
            int i = 0;
            while (PhaseIndex.Contains(Id + i.ToString()))
            {
                i++;
            }
            PhaseIndex.Add(Id + i.ToString());
            return Id + i.ToString();
        }
        /// <summary>
        /// Same scheme against ZoneIndex, with "Zn" as the base when Id is null.
        /// </summary>
        public static string GenerateZoneId(string Id = null)
        {
            if (Id != null && !ZoneIndex.Contains(Id))
            {
                ZoneIndex.Add(Id);
                return Id;
            }
            Id ??= "Zn";
            int i = 0;
            while (ZoneIndex.Contains(Id + i.ToString()))
            {
                i++;
            }
            ZoneIndex.Add(Id + i.ToString());
            return Id + i.ToString();
        }
        /// <summary>
        /// Same scheme against LevelIndex, with "Lv" as the base when Id is null.
        /// </summary>
        public static string GenerateLevelId(string Id = null)
        {
            if (Id != null && !LevelIndex.Contains(Id))
            {
                LevelIndex.Add(Id);
                return Id;
            }
            Id ??= "Lv";
            int i = 0;
            while (LevelIndex.Contains(Id + i.ToString()))
            {
                i++;
            }
            LevelIndex.Add(Id + i.ToString());
            return Id + i.ToString();
        }
        /// <summary>
        /// Same scheme against AreaIndex, with "Ar" as the base when Id is null.
        /// </summary>
        public static string GenerateAreaId(string Id = null)
        {
            if (Id != null && !AreaIndex.Contains(Id))
            {
                AreaIndex.Add(Id);
                return Id;
            }
            Id ??= "Ar";
            int i = 0;
            while (AreaIndex.Contains(Id + i.ToString()))
            {
                i++;
            }
            AreaIndex.Add(Id + i.ToString());
            return Id + i.ToString();
        }
        public static Dictionary<string, int> dIfcClass { get; set; }
        /// <summary>
        /// Path that LoadSettings reads from and SaveSettings writes to; it has to be set before
        /// either is called.
        /// </summary>
        public static string SettingsFile;
        public static bool SaveDockState;

        /// <summary>
        /// Servidor de edificar para reportes
        /// </summary>
        public static string EdificarServer = "localhost";
        /// <summary>
        /// Base de datos de edificar para reportes
        /// </summary>
        public static string EdificarDatabase = "COSTBASE";
        /// <summary>
        /// Usuario de edificar para reportes
        /// </summary>
        public static string EdificarUser = "costbase";
        /// <summary>
        /// Stores and returns whichever is larger, the value after actual or the value after
        /// GlobalId, so ids only move forward. With GlobalId 5, a call with no argument gives 6. A
        /// call with actual 9 gives 10, and the counter jumps to 10.
        /// </summary>
        public static int NextGlobalId(int actual = -1)
        {
            return GlobalId = Math.Max(actual + 1, GlobalId + 1);
        }
        public static bool IsCostsDataBase = false;
        public static bool IsImportingDataBase = false;

        public static UIElement VideoSource;
        public static int Video_quality_level;

        public static string Video_Standar;
        public static int Video_Hor;
        public static int Video_Ver;
        public static string Video_YUV;
        public static int Video_Framerate;
        public static double Video_Perbysecond;
        public static double Video_aspect;
        public static List<VideoCodec> VideoCodecs;
        public static VideoCodec VideoCodecSelected;

        public static bool RecordAllWindows = false;

        /// <summary>
        /// Pairs of strings that SaveSettings persists as one flat comma-separated list and
        /// LoadSettings reads back as key/value pairs.
        /// </summary>
        public static Dictionary<string, string> MultiFoxEquivalences;

        /// <summary>
        /// Start values of the statics that the program reads before anything assigns them.
        /// LoadSettings and the project settings overwrite some of them later.
        /// </summary>
        static Variables()
        {
            CriptKey = "Lanravio/LocalSettings/Key-01";

            // Collections
            SelectedactivitiesNodes = new List<Activity>();
            ChildSelectedActivities = new List<Activity>();
            List_Res_Updated = new List<string>();
            CurrenciesCache = new Dictionary<string, Tuple<string, DateTime>>();
            ListaPropInPSets = new Dictionary<string, List<string>>();
            MultiFoxEquivalences = new Dictionary<string, string>();
            QuantitiesCache = new Dictionary<string, CPropertyItem>();
            ActivityIndex = new Dictionary<string, Activity>();
            ResourceIndex = new Dictionary<string, Resource>();
            CalendarIndex = new Dictionary<string, Calendario>();
            DepartmentIndex = new HashSet<string>();
            ResponsibleIndex = new HashSet<string>();
            PhaseIndex = new HashSet<string>();
            ZoneIndex = new HashSet<string>();
            LevelIndex = new HashSet<string>();
            AreaIndex = new HashSet<string>();

            // Colores de los mapas: una fila RGB por color y un factor de brillo por rango
            FilasRGB = 6;
            MatrizRGB = new int[,] { { 255, 0, 0 }, { 0, 160, 0 }, { 0, 0, 255 }, { 255, 160, 0 }, { 160, 0, 160 }, { 0, 160, 160 } };
            rangosRGB = new List<double> { 1, 0.75, 0.5 };

            // Días laborables por DayOfWeek (0 = domingo): de lunes a viernes
            DiasLaborables = new bool[] { false, true, true, true, true, true, false };
            Currencies = new List<string> { "BRL", "CLP", "COP", "DOP", "EUR", "PEN", "USD" };
            ProjectCurrency = "USD";
            // LoadLanguage builds the thread cultures from this value, so it must hold a culture
            // name before that call.
            CurrentLanguage = "en";
            // Name of the current Windows account. LoadSettings uses the same fallback when the
            // file has no BCF_userName.
            BCF_userName = WindowsIdentity.GetCurrent().Name;
            BIMservercenterpath = @"C:\bim_projects";
            IFC_ACodeSeparator = ".";
            IFC_ACodeSchema = "";
            RoundingIFC = 2;
            ModelOpacity = 1;

            // Layout
            HistogramSize = 200;
            AnchoLOB = 2;
            DiametroRotulaLOB = 8;
            WBS_BoxWidth = 150;
            WBS_BoxHeigth = 60;
            WBS_BoxMarging = 40;
            FirstLevelColor = Brushes.LightSteelBlue;
            SecondLevelColor = Brushes.LightBlue;
            ThirdLevelColor = Brushes.AliceBlue;
            PrintLOBHeigth = 750;
            PrintHistogramHeigth = 300;
            PrintEVMHeigth = 300;

            // Video (ffmpeg)
            VideoCodecs = new List<VideoCodec>
            {
                new VideoCodec { DisplayName = "MP4 (H.264)", Parameter = "-c:v libx264", Extension = ".mp4", Filter = "MP4 video (*.mp4)|*.mp4" },
                new VideoCodec { DisplayName = "AVI (MPEG-4)", Parameter = "-c:v mpeg4 -q:v 2", Extension = ".avi", Filter = "AVI video (*.avi)|*.avi" },
                new VideoCodec { DisplayName = "WMV (Windows Media 8)", Parameter = "-c:v wmv2 -q:v 2", Extension = ".wmv", Filter = "WMV video (*.wmv)|*.wmv" },
                new VideoCodec { DisplayName = "WebM (VP9)", Parameter = "-c:v libvpx-vp9 -crf 31 -b:v 0", Extension = ".webm", Filter = "WebM video (*.webm)|*.webm" }
            };
            // Defaults to the first entry, MP4 (H.264).
            VideoCodecSelected = VideoCodecs[0];
            Video_Standar = "Full HD";
            Video_YUV = "yuv420p";
            Video_Framerate = 25;
            Video_Perbysecond = 0.5;
        }

        public static void LoadSettings()
        {
            // File.Exists returns false for a null or empty path as well, so without a settings
            // file every field keeps its current value.
            if (!System.IO.File.Exists(SettingsFile))
                return;
            // Any exception, such as malformed XML or a number that fails to parse, ends reading
            // at that point. Keys read before it keep their new values, and later keys keep the
            // old ones.
            try
            {
                XmlDocument doc = new();
                doc.Load(SettingsFile);
                // The root has to be named Settings, as SaveSettings writes it. Any other root
                // leaves all fields unchanged.
                var n = doc["Settings"];
                if (n == null)
                    return;
                //Current Language
                CurrentLanguage = n["CurrentLanguage"] != null ? n["CurrentLanguage"].FirstChild?.Value : "en";
                CurrentLanguage ??= "en";
                if (n["ActualCurrency"] != null && n["ActualCurrency"].FirstChild != null)
                {
                    ProjectCurrency = n["ActualCurrency"].FirstChild.Value;
                }
                if (n["EdificarServer"] != null && n["EdificarServer"].FirstChild != null)
                {
                    EdificarServer = n["EdificarServer"].FirstChild.Value;
                }
                if (n["EdificarDatabase"] != null && n["EdificarDatabase"].FirstChild != null)
                {
                    EdificarDatabase = n["EdificarDatabase"].FirstChild.Value;
                }
                if (n["EdificarUser"] != null && n["EdificarUser"].FirstChild != null)
                {
                    EdificarUser = n["EdificarUser"].FirstChild.Value;
                }
                // Unlike most keys, BCF_userName and BIM_server_center_path go back to their
                // defaults when absent, so a file without them replaces any value set earlier in
                // the session.
                if (n["BCF_userName"] != null && n["BCF_userName"].FirstChild != null)
                {
                    BCF_userName = n["BCF_userName"].FirstChild.Value;
                }
                else
                {
                    BCF_userName = WindowsIdentity.GetCurrent().Name;
                }
                if (n["BIM_server_center_path"] != null && n["BIM_server_center_path"].FirstChild != null)
                {
                    BIMservercenterpath = n["BIM_server_center_path"].FirstChild.Value;
                }
                else
                {
                    BIMservercenterpath = @"C:\bim_projects";
                }
                if (n["FastRender"] != null && n["FastRender"].FirstChild != null)
                {
                    // Convert.ToBoolean accepts "True" and "False" in any letter case, which
                    // covers the form bool.ToString writes in SaveSettings.
                    FastRender = Convert.ToBoolean(n["FastRender"].FirstChild.Value);
                }
                if (n["HistogramSize"] != null && n["HistogramSize"].FirstChild != null)
                {
                    // The invariant culture matches the format SaveSettings writes, so "250.5"
                    // reads back as 250.5 whatever the user's regional settings are.
                    HistogramSize = double.Parse(n["HistogramSize"].FirstChild.Value, CultureInfo.InvariantCulture);
                }

                if (n["MultiFoxEquivalences"] != null && n["MultiFoxEquivalences"].FirstChild != null)
                {
                    // The text is a flat key,value,key,value list as written by SaveSettings.
                    // Pairs are added to whatever the dictionary already holds. Add throws on a
                    // key already present, and the catch below swallows that.
                    var v = n["MultiFoxEquivalences"].FirstChild.Value.Split(',');
                    for (int i = 0; i < v.Length; i += 2)
                    {
                        MultiFoxEquivalences.Add(v[i], v[i + 1]);
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds a new document with a Settings root and one text element per setting, then
        /// overwrites SettingsFile. It writes the keys LoadSettings reads, so the two methods
        /// change together. Any failure, such as a path that cannot be written, is swallowed, and
        /// the caller gets no signal.
        /// </summary>
        public static void SaveSettings()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                var main = doc.CreateElement("Settings");
                doc.AppendChild(main);
                //Present Language
                AddTextNode(doc, main, "CurrentLanguage", CurrentLanguage);
                //Present Currency

                AddTextNode(doc, main, "ActualCurrency", ProjectCurrency);
                // Written with the invariant culture so LoadSettings can parse it back the same
                // way on any machine.
                AddTextNode(doc, main, "HistogramSize", HistogramSize.ToString(CultureInfo.InvariantCulture));
                AddTextNode(doc, main, "EdificarServer", EdificarServer);
                AddTextNode(doc, main, "EdificarDatabase", EdificarDatabase);
                AddTextNode(doc, main, "EdificarUser", EdificarUser);
                AddTextNode(doc, main, "BCF_userName", BCF_userName);
                AddTextNode(doc, main, "FastRender", FastRender.ToString());
                AddTextNode(doc, main, "BIM_server_center_path", BIMservercenterpath);
                // Each pair is appended as key, comma, value, comma: {"A":"B","C":"D"} gives
                // "A,B,C,D,". Keys and values must not contain commas, or LoadSettings will pair
                // the parts differently.
                var eqs = "";
                foreach (var pair in MultiFoxEquivalences)
                {
                    eqs += pair.Key + "," + pair.Value + ",";
                }
                AddTextNode(doc, main, "MultiFoxEquivalences", eqs);
                doc.Save(SettingsFile);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Appends &lt;name&gt;value&lt;/name&gt; under main. The text node is created with the
        /// name as its content and then given value, so the name itself never reaches the file.
        /// </summary>
        private static void AddTextNode(XmlDocument doc, XmlNode main, string name, string value)
        {
            var n = doc.CreateElement(name);
            main.AppendChild(n);
            var txt = doc.CreateTextNode(name);
            txt.Value = value;
            n.AppendChild(txt);
        }

        /// <summary>
        /// Empties the project indexes and the quantities cache and sets GlobalId to 0, so the next
        /// NextGlobalId() returns 1. It also restores the listed compute and Gantt flags. DeadLine
        /// and NonWorkingdays become true here, although their field initializers are false.
        /// ComputePercentByTotal, LoopByContinuity and the Gantt flags not listed keep their
        /// current values.
        /// </summary>
        public static void Reset()
        {
            ActivityIndex.Clear();
            ResourceIndex.Clear();
            CalendarIndex.Clear();
            DepartmentIndex.Clear();
            ResponsibleIndex.Clear();
            PhaseIndex.Clear();
            ZoneIndex.Clear();
            AreaIndex.Clear();
            LevelIndex.Clear();
            QuantitiesCache.Clear();
            GlobalId = 0;
            ActivityIndex.Clear();
            ResourceIndex.Clear();
            CalendarIndex.Clear();
            // Compute Options
            ComputeCriticalActivities = true;
            ComputeOverConsumption = false;
            ComputeTotalFloat = true;
            // Gantt
            Gantt_Show_ShowGuidLines = true;
            Gantt_Show_ShowRelationShips = true;
            Gantt_Show_DeadLine = true;
            Gantt_Show_NonWorkingdays = true;
            Gantt_Show_Overconsumption = true;
            Gantt_Show_BaseLine = false;
        }

        /// <summary>
        /// LoadLanguage maps each value to a file in the lang folder, and en also covers any
        /// unmatched value.
        /// </summary>
        public enum Language { en, es, pt, zh, de }
        public static string CurrentLanguage;

        /// <summary>
        /// Interface strings by key name, filled by LoadLanguage and created on its first call.
        /// </summary>
        public static Dictionary<string, string> Languages;//keyName, Language
        /// <summary>
        /// Lee los tags language y actualiza las cadenas de caracteres
        /// </summary>
        /// <param name="language"></param>
        public static void LoadLanguage(Language language)
        {
            // Both thread cultures come from CurrentLanguage, not from the language argument, so a
            // null CurrentLanguage makes CultureInfo throw before any file is read.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(CurrentLanguage);
            Thread.CurrentThread.CurrentCulture = new CultureInfo(CurrentLanguage);

            Languages ??= new Dictionary<string, string>();
            // GetEntryAssembly can return null, for instance when called from unmanaged code. The
            // lang folder is then taken relative to the working directory.
            var path = Assembly.GetEntryAssembly()?.Location;
            if (path != null)
            {
                path = System.IO.Path.GetDirectoryName(path) + @"\lang\";
            }
            else
            {
                path = @".\lang\";
            }

            // es maps to esp.xml, zh to chi.xml, pt to pt.xml, de to ger.xml, and en, like any
            // other value, to eng.xml.
            if (language == Language.es)
            {
                path += "\\esp.xml";
            }
            else if (language == Language.zh)
            {
                path += "\\chi.xml";
            }
            else if (language == Language.pt)
            {
                path += "\\pt.xml";
            }
            else if (language == Language.de)    
            {
                path += "\\ger.xml";
            }
            else
            {
                path += "\\eng.xml";
            }

            XmlDocument doc = new();
            // Load throws if the file is missing or malformed, and nothing here catches it, so the
            // caller receives the exception.
            doc.Load(path);

            // The root must be named lang, or root is null and the loop throws. Each child counts
            // as one entry: its name attribute is the key and its inner text the string, so a
            // child without a name attribute throws.
            var root = doc["lang"];
            for (var i = 0; i < root.ChildNodes.Count; i++)
            {
                var node = root.ChildNodes[i];
                var keyName = node.Attributes["name"].Value;
                var content = node.InnerText;
                // Keys already in Languages keep their text. A later call with another language
                // only adds the keys that are still missing.
                if (!Languages.ContainsKey(keyName))
                {
                    Languages.Add(keyName, content);
                }
            }
        }
    }

    /// <summary>
    /// One export format: Parameter holds the ffmpeg codec arguments, Extension the file suffix,
    /// and Filter a description|pattern pair in the form file dialogs use.
    /// </summary>
    public class VideoCodec
    {
        public string DisplayName { get; set; }
        public string Parameter { get; set; }
        public string Extension { get; set; }
        public string Filter { get; set; }

        /// <summary>
        /// Returning DisplayName makes controls that show items through ToString list the format's
        /// readable name.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }

}
