using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using Lanravio.UI;
using Microsoft.Win32;
using Smart.Dialogos;
using Smart.Objetos;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc.ViewModels;
using Xbim.ModelGeometry.Scene;
using Xbim.Presentation;
using Xbim.Presentation.ModelGeomInfo;
using Xbim.Presentation.XplorerPluginSystem;

namespace Smart.Paneles
{
    /// <summary>
    /// Core of the BIM 3D/4D panel: its construction, the events the main window listens to, the
    /// state the other parts share, and the entry points the main window and the other panels call.
    /// </summary>
    public partial class PruebaBim : UserControl, IXbimXplorerPluginMasterWindow
    {
        #region Events

        public static event SelectedEntityHandler SelectedEntity;
        public static event RemoveEntityHandler RemoveEntity;
        public event ModelLoadCompleteHandler ModelLoadComplete;
        public event IFCStop_4DHandler IFCStop_4D;
        public event IFCPause_4DHandler IFCPause_4D;
        public event QuantityAssignedHandler QuantityAssigned;
        public event IFCChangeDateHandler IFCChangeDate;
        public event DrawingControl_Main_DropHandler OpenIFC;
        public event ModelOpacity_Handler UpdateModelOpacity;

        #endregion

        #region State

        /// <summary>The panel's main grid, which the budget and control reports capture as the model picture.</summary>
        public static UIElement PruebaBIMUI;

        private Proyect project;
        private Activity selectedActivity;
        private BaseLine baseline;
        private Smart.Objetos.Control control;

        /// <summary>Date shown by the 4D playback and the date it ends at; fields, because the main window parses dates into them with out.</summary>
        public DateTime CurrentDate;
        public DateTime Final4D;
        /// <summary>Highlights the elements of the activities in execution during the 4D playback.</summary>
        public bool Show_yellows_4D;

        /// <summary>Storeys of the model last loaded, and whether any of them is new to the project.</summary>
        public List<IFCLevel> IFCLevels = new List<IFCLevel>();
        public bool IsNewLevel;

        private IfcStore xBimModel;
        public List<BimObject> BimObjects = new List<BimObject>();
        /// <summary>The loaded elements by "GlobalId-ModelId".</summary>
        public Dictionary<string, BimObject> GlobalIdBimObject;
        /// <summary>"entityLabel-modelUserDefinedId" of every element assigned to an activity.</summary>
        public HashSet<string> AssignedObjects = new HashSet<string>();

        /// <summary>Entities picked in the quantities grid or the main view; null until the first pick.</summary>
        public List<IPersistEntity> EntitySelection;
        private readonly IFCStyler iFCStyler = new IFCStyler();
        private static bool Updating3D;

        /// <summary>Red and orange copies of the picked entities, drawn over each view.</summary>
        internal readonly Model3DGroup m3gMain = new Model3DGroup();
        internal readonly Model3DGroup m3gSecondaryUp = new Model3DGroup();
        internal readonly Model3DGroup m3gSecondaryDown = new Model3DGroup();

        /// <summary>4D: the highlighted elements in execution, and the per-status selections.</summary>
        private readonly EntitySelection es = new EntitySelection();
        private readonly EntitySelection ej = new EntitySelection();
        private readonly EntitySelection NoIniciada = new EntitySelection();
        private readonly EntitySelection EnEjecución = new EntitySelection();
        private readonly EntitySelection Ejecutada = new EntitySelection();
        private IPersistEntity entity;
        private List<Activity> Lista4D;
        private Dictionary<Activity, DateTime> Lista4D_Ini;
        private Dictionary<Activity, DateTime> Lista4D_Fin;
        /// <summary>Elements by key, with the activities that build them.</summary>
        private Dictionary<string, List<Activity>> Element_Acts;
        private bool renderall;
        /// <summary>Steps the 4D playback; started by Timer_Start.</summary>
        private readonly DispatcherTimer timer = new DispatcherTimer();

        /// <summary>Measurement: the picked points, their dialog and the line and point visuals.</summary>
        private readonly List<PointGeomInfo> List3DPoints = new List<PointGeomInfo>();
        private Lanravio.Dialogos.Measurements Me;
        private Visual3D lines;
        private Visual3D points;

        /// <summary>Cut plane kept while a model is reloaded.</summary>
        private Plane3D CutAnterior;
        private DialogoProgreso dp;
        private string lastLoadStauts;

        /// <summary>Quantities rows: the visible ones shown, the spinner's sub-activity and the re-entry guards.</summary>
        private List<PropertyItemAssignment> quantitiesCollectionView;
        private int SelectedSub;
        private bool LockUpDown;
        private bool isprocessinqtties;
        private bool IsUpdatingRow;

        /// <summary>Pictures: the failure flag of the last capture, the width of the quantities side, and how long ffmpeg may take.</summary>
        private static bool SavingProcessfError;
        private static double AnchoDGQtties;
        private const int CaptureTimeoutMs = 10000;

        /// <summary>Activity whose quantities the panel shows; setting it refreshes the panel.</summary>
        public Activity SelectedActivity
        {
            get => selectedActivity;
            set
            {
                selectedActivity = value;
                if (Me != null) Me.SelectedActivity = value;
                UpdateSelectedActivity();
            }
        }

        /// <summary>The entity picked in the main view, whose SelectedEntity is bound to it.</summary>
        public IPersistEntity SelectedItem
        {
            get => (IPersistEntity)GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>Gives the three views their model: MainFrame's data context.</summary>
        private ObjectDataProvider ModelProvider => (ObjectDataProvider)MainFrame.DataContext;

        #endregion

        public PruebaBim()
        {
            InitializeComponent();
            PruebaBIMUI = MainFrame;
            // BeginningEdit takes both grid handlers: the view wires the column checks, this one the
            // editing flag that keeps rows out of the title style while they are edited.
            dg_activity_quantities.BeginningEdit += Dg_activity_quantities_CellBeginEdit;
            DrawingControl_Main.Viewport.Children.Add(new ModelVisual3D { Content = m3gMain });
            DrawingControl_SecondaryUp.Viewport.Children.Add(new ModelVisual3D { Content = m3gSecondaryUp });
            DrawingControl_SecondaryDown.Viewport.Children.Add(new ModelVisual3D { Content = m3gSecondaryDown });
            timer.Tick += Timer_Tick;
        }

        public void SetProject(Proyect Project)
        {
            project = Project;
            ClearModel();
            // The project's phases; OpenIFCFile_DoWork adds those of the model that the project lacks.
            combo_phase.Items.Clear();
            foreach (var phase in project.Phases)
                combo_phase.Items.Add(phase);
        }

        /// <summary>
        /// Shows SelectedActivity: its quantities from the first sub-activity entry, their totals,
        /// and the model as the current display mode draws it.
        /// </summary>
        public void UpdateSelectedActivity()
        {
            if (SelectedActivity == null)
                return;

            // Set by the report panels for the selection that restores the user's activity.
            if (InicialyzeDrawings)
                Inicializa_DrawingControls();

            // The first view is built here; UpdateGrid rebuilds it once the view exists.
            quantitiesCollectionView = SelectedActivity.Quantities.Where(x => x.Visible).ToList();
            dg_activity_quantities.ItemsSource = quantitiesCollectionView;
            Update_SubActivity_Selected();
            Actualiza_Lista_dg_Items();
            ActualizarTextosCantidades();
            Update_Context_Selection(SelectedActivity);
        }

        /// <summary>Gives every view the panel's layer styler and releases their highlight lock.</summary>
        public void Inicializa_DrawingControls()
        {
            foreach (var view in new[] { DrawingControl_Main, DrawingControl_SecondaryUp, DrawingControl_SecondaryDown })
            {
                view.DefaultLayerStyler = iFCStyler;
                view.LockedDC3d = false;
            }
        }

        /// <summary>Applies Variables.ModelOpacity to the model in the views shown.</summary>
        public void UpdateOpacity()
        {
            DrawingControl_Main.ModelOpacity = Variables.ModelOpacity;
            if (!Variables.IFC_ShowSingle)
            {
                DrawingControl_SecondaryUp.ModelOpacity = Variables.ModelOpacity;
                DrawingControl_SecondaryDown.ModelOpacity = Variables.ModelOpacity;
            }
        }

        private void sl_ModelOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The main window moves the slider to the stored value after applying it; that move
            // changes nothing.
            if (Variables.ModelOpacity == e.NewValue)
                return;
            Variables.ModelOpacity = e.NewValue;
            UpdateOpacity();
        }

        /// <summary>
        /// For an activity being deleted: its elements stop counting as assigned, unless another
        /// activity also holds them.
        /// </summary>
        public void RemoveActivity(Activity Activity)
        {
            foreach (var qtty in Activity.Quantities)
                RemoveAssignedProperty(qtty.PropertyItem, Activity);
        }

        /// <summary>Highlights in the views shown the entities picked in the BIM objects panel; null clears the highlight.</summary>
        public void SelectedObjectHandler(List<IPersistEntity> Entity)
        {
            var selection = new EntitySelection(false);
            if (Entity != null)
                selection.AddRange(Entity);

            var views = Variables.IFC_ShowSingle
                ? new[] { DrawingControl_Main }
                : new[] { DrawingControl_Main, DrawingControl_SecondaryUp, DrawingControl_SecondaryDown };
            foreach (var view in views)
            {
                view.LockedDC3d = false;
                view.Selection = selection;
            }
        }

        /// <summary>
        /// Turns the main view about the vertical axis through the point it looks at, a degree at a
        /// time, for as long as Variables.IsRotating stays on.
        /// </summary>
        public async Task RotateAsync()
        {
            while (Variables.IsRotating)
            {
                var camera = DrawingControl_Main.Viewport.Camera;
                var turn = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 1), camera.Position + camera.LookDirection);
                camera.Position = turn.Transform(camera.Position);
                camera.LookDirection = turn.Transform(camera.LookDirection);
                camera.UpDirection = turn.Transform(camera.UpDirection);
                await Task.Delay(40);
            }
        }

        /// <summary>Opens the cutting plane dialog over the model shown; only one is open at a time.</summary>
        public void ShowCuttingPlane()
        {
            if (CuttingPlane.IsOpen || ModelProvider.ObjectInstance == null)
                return;
            new CuttingPlane(this, DrawingControl_Main.ViewBounds).Show();
        }

        /// <summary>
        /// Steps the 4D playback as Next does, once per tick at the project's simulation speed,
        /// while it plays and is not paused. At the end date the playback stops, which also ends a
        /// recording.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (!Variables.IFC_Play4D)
            {
                timer.Stop();
                return;
            }
            timer.Interval = TimeSpan.FromSeconds(project.SimulationSpeep);
            if (Variables.Pause4D_Active)
                return;
            if (CurrentDate >= Final4D)
            {
                timer.Stop();
                IFCStop_4D();
                return;
            }

            switch (Variables.IFC_4D_Step)
            {
                case 1: CurrentDate = CurrentDate.AddDays(1); break;
                case 2: CurrentDate = CurrentDate.AddDays(7); break;
                case 3: CurrentDate = CurrentDate.AddMonths(1); break;
            }
            IFCPlay_4D();
        }

        /// <summary>
        /// True when the Visual C++ runtime that the IFC geometry engine needs is installed (its
        /// registry entry in either registry view); otherwise the user is told and false is returned.
        /// </summary>
        public static bool IsInstaled_cplusplus()
        {
            var platform = Environment.Is64BitProcess ? "x64" : "x86";
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (var runtime = machine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + platform))
                {
                    if (runtime != null && Equals(runtime.GetValue("Installed"), 1))
                        return true;
                }
            }
            MessageBox.Show("The Microsoft Visual C++ Redistributable (" + platform + ") is not installed.\n" +
                            "IFC models cannot be loaded until it is installed.",
                            "Visual C++ Redistributable", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>Meshes a model whose geometry store is still empty.</summary>
        private void DrawMeshModels(IfcStore model)
        {
            new Xbim3DModelContext(model).CreateContextGeometrySaveWC();
        }

        /// <summary>
        /// Gives the element its area: the first area quantity of its element quantity sets. Ifc2x3
        /// elements are read through the Ifc4 interfaces their classes implement, as Ifc4 ones.
        /// </summary>
        public void Add_Properties_2_BimObject(IXbimViewModel item, BimObject child, Xbim.Ifc4.Kernel.IfcObjectDefinition definitionIFC4, string sistemaIFC)
        {
            var area = (item.Entity as Xbim.Ifc4.Interfaces.IIfcObject)?.IsDefinedBy
                .Select(r => r.RelatingPropertyDefinition)
                .OfType<Xbim.Ifc4.Interfaces.IIfcElementQuantity>()
                .SelectMany(q => q.Quantities.OfType<Xbim.Ifc4.Interfaces.IIfcQuantityArea>())
                .FirstOrDefault();
            if (area != null)
                child.Area = area.AreaValue;
        }
    }
}
