// HistogramsPanel.cs
// Esta clase representa el panel que contiene todos los histogramas del proyecto actual.

using Smart.Logica;
using Smart.Objetos;
using Smart.UI;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;


namespace Smart.Paneles
{
    /// <summary>
    /// Lógica de interacción para HistogramsPanel.xaml
    /// </summary>
    public partial class HistogramsPanel : UserControl
    {
        /// <summary> Variables globales </summary>
        private Proyect Project;
        /// <summary>
        /// Outer scroll viewer that SetGrid supplies. Scrolling, zooming and calendar redraws read
        /// or move its horizontal offset, and ZoomMouseWheel and AddHorizontalDeltaScroll use it
        /// without a null check, so SetGrid has to run before those.
        /// </summary>
        private ScrollViewer ParentScrollViewer;
        /// <summary>
        /// Remembered horizontal scroll position in pixels. SetProject and UpdateCalendarSize set
        /// it to DeltaCalendar * 22. A zoom step multiplies it by the zoom factor, and a
        /// shift-wheel pans it by the wheel delta. Both are clamped at 0 before the scroll viewer
        /// is moved.
        /// </summary>
        private double horizontalOffset;
        /// <summary>
        /// Whole days from the calendar's first date to the project start. For example, 30 days
        /// gives an initial scroll of 30 * 22 = 660 px, because each day column is 22 px wide.
        /// </summary>
        private int DeltaCalendar;
        /// <summary>
        /// Rows shown in the resources grid, which SetGrid binds as its ItemsSource. UpdatePanel
        /// rebuilds resources in this order, so rows earlier in the list stack lower in each day's
        /// bar.
        /// </summary>
        private readonly ObservableCollection<ResourceHist> ResourcesHist;
        /// <summary>
        /// Lookup from a Resource to its row, kept in step with ResourcesHist by AddResource and
        /// RemoveResource. It rejects duplicates and finds the rectangles of a given activity
        /// without scanning every row.
        /// </summary>
        private readonly Dictionary<Resource, ResourceHist> ResourcesDic;
        /// <summary>
        /// Running total per date of all resources' consumption placed so far during a rebuild. A
        /// new rectangle's DeltaDay is read from it, which makes the rectangles stack. UpdatePanel
        /// clears it before each rebuild.
        /// </summary>
        private readonly Dictionary<DateTime, double> DayConsuptions;
        /// <summary>
        /// In histogram mode this is the highest stacked daily total found by UpdateMaxConsuption.
        /// DrawSCurve overwrites it with the sum of the remaining budget values.
        /// </summary>
        private double MaxConsuption;
        /// <summary>
        /// Largest total among the S-curve series. It sets the vertical scale RatioAcu, and
        /// UpdateControlLines does nothing while it is 0.
        /// </summary>
        private double GlobalMaxConsuption;
        /// <summary>
        /// Scale control kept as a child of cv_hist. Each canvas clear re-adds it, and printing
        /// takes it out temporarily.
        /// </summary>
        public HistogramScale HistogramScale;
        private DataGrid dg_resources;
        private DockingManager dockingManager;
        /// <summary>
        /// Backing field of SelectedActivity. Assigning it directly changes no rectangle stroke.
        /// </summary>
        public Activity selectedActivity;
        /// <summary>
        /// Setting this moves the visible highlight. Rectangles of the previous activity go back to
        /// a 0.5 px border, and those of the new one get a 1.5 px border. Only the resources listed
        /// on each activity are searched. Assigning the current value again re-applies the stroke,
        /// which UpdatePanel relies on after it has replaced every rectangle.
        /// </summary>
        public Activity SelectedActivity
        {
            get { return selectedActivity; }
            set
            {
                // Only rectangles whose Activity is the old selection are reset. Resources of the
                // activity that are not in the histogram are skipped through the dictionary check.
                if (selectedActivity != null) // remove the selection
                {
                    for (int i = 0; i < selectedActivity.Resources.Count; i++)
                    {
                        if (ResourcesDic.ContainsKey(selectedActivity.Resources[i].Resource))
                        {
                            List<HistRectangle> temp = ResourcesDic[selectedActivity.Resources[i].Resource].Rectangles;
                            for (int j = 0; j < temp.Count; j++)
                            {
                                if (temp[j].Activity == selectedActivity)
                                {
                                    temp[j].Stroke = BorderBursh;
                                    temp[j].StrokeThickness = 0.5;
                                }
                            }
                        }
                    }
                }
                // A null value clears the highlight and marks nothing new.
                if (value != null) // make selection visible
                {
                    for (int i = 0; i < value.Resources.Count; i++)
                    {
                        if (ResourcesDic.ContainsKey(value.Resources[i].Resource))
                        {
                            List<HistRectangle> temp = ResourcesDic[value.Resources[i].Resource].Rectangles;
                            for (int j = 0; j < temp.Count; j++)
                            {
                                if (temp[j].Activity == value)
                                {
                                    temp[j].Stroke = SelectionBrush;
                                    temp[j].StrokeThickness = 1.5;
                                }
                            }
                        }
                    }
                }
                selectedActivity = value;
            }
        }
        /// <summary>
        /// Horizontal scale that counteracts the zoom. ZoomMouseWheel divides ScaleX by every zoom
        /// step it applies to cTransform and puts this transform on HistogramScale and LabelCanvas.
        /// Sv_histrogram_ScrollChanged also multiplies the scroll offset by it.
        /// </summary>
        private readonly ScaleTransform scaleTransform = new ScaleTransform();
        private readonly Brush SelectionBrush = Brushes.Black;
        private readonly Brush BorderBursh = Brushes.Black;
        /// <summary>
        /// Docking manager height minus 100 px, or 0 before SetGrid has provided a docking manager.
        /// The value cannot be changed through assignment.
        /// </summary>
        public double LimitHeight
        {
            get { return dockingManager != null ? dockingManager.ActualHeight - 100 : 0; }
            set { }
        }

        /// <summary> Histogram part </summary>
        public enum AgregationForms { Day, Week, Month, Quarter, Semester, Annual };
        /// <summary>
        /// With Day, DrawSCurve adds curve points in its forward daily loop. Any other value builds
        /// the remaining budget, AC+RB and PV curves in its backward loop, with steps at week,
        /// month, quarter, semester or year boundaries.
        /// </summary>
        public AgregationForms AgregationForm;
        /// <summary>
        /// These flags decide which S-curve series are visible (UpdateLienVisuals), which values
        /// count in the control lines, and which cursor labels CanvasMouseMove shows. The remaining
        /// budget starts hidden and the other series start visible.
        /// </summary>
        public bool ShowRemainigBudget;
        public bool ShowActualCost = true;
        public bool ShowActualCostRemainigBudget = true;
        public bool ShowPlannedValue = true;
        public bool ShowEarnedValue = true;
        /// <summary>
        /// Field copy of the plot margin, set by DrawSCurve to 5% of the canvas height with a 17 px
        /// minimum. The mouse handler and control lines read it later. DrawRectangles works with
        /// its own local of the same name and does not change this field.
        /// </summary>
        private double Hist_Margin;
        /// <summary>
        /// Index into the Brushes properties used by NextColor. It starts at -1 so that the first
        /// color taken is the one at index 0.
        /// </summary>
        private int random = -1;
        /// <summary>
        /// Remaining budget accumulated per date by DrawSCurve. In non-Day aggregation its entries
        /// are overwritten with the value of their period, and the cursor labels and control lines
        /// read it.
        /// </summary>
        private readonly Dictionary<DateTime, double> ComulativeBudget = new Dictionary<DateTime, double>();
        /// <summary>
        /// Copy of scaleTransform.ScaleX after the last zoom. It scales control line captions so
        /// that their text keeps its width.
        /// </summary>
        private double factor_escala = 1;
        /// <summary>
        /// Red polyline of the cumulative remaining budget (RB).
        /// </summary>
        private readonly Polyline SCurvePath = new Polyline()
        {
            Stroke = Brushes.Red,
            StrokeThickness = 2
        };
        /// <summary>
        /// Vertical cursor line that follows the mouse over the S-curve view.
        /// </summary>
        private readonly Line ActualLine = new Line()
        {
            Stroke = Brushes.Black,
            StrokeThickness = 1,
        };
        /// <summary>
        /// Pixels per money unit of the S-curve plot. For a 300 px canvas the margin is max(15, 17)
        /// = 17, so with GlobalMaxConsuption 1000 the ratio is (300 - 34 - 7) / 1000 = 0.259 px.
        /// </summary>
        private double RatioAcu;

        /// <summary>
        /// Value labels shown beside the cursor. CanvasMouseMove sets their text, stacks them 20 px
        /// apart and gives their borders one shared width so that the right-aligned text lines up.
        /// </summary>
        private readonly TextBlock EarnValueLabel = new TextBlock()
        {
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        private readonly TextBlock BaseLineLabel = new TextBlock()
        {
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        private readonly TextBlock ActualRemainigLabel = new TextBlock()
        {
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        private readonly TextBlock RemainigLabel = new TextBlock()
        {
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        private readonly TextBlock ActualCostLabel = new TextBlock()
        {
            Background = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        /// <summary>
        /// Caption for the nearest control date and its CPI and SPI values. CV and SV are placed at
        /// a negative Left, so they sit to the left of the cursor.
        /// </summary>
        private readonly TextBlock ControlLabel = new TextBlock()
        {
            Background = Brushes.White
        };
        private readonly TextBlock CVLabel = new TextBlock()
        {
            Background = Brushes.White
        };
        private readonly TextBlock SVLabel = new TextBlock()
        {
            Background = Brushes.White
        };
        /// <summary>
        /// Holds every label border and is moved to the cursor's X. Borders that should not show
        /// are parked at Top -100 rather than removed.
        /// </summary>
        private readonly Canvas LabelCanvas = new Canvas();
        /// <summary>
        /// Border colors match the polylines: green for EV, blue for PV, red for RB, dark red for
        /// AC+RB and orange for AC.
        /// </summary>
        private readonly Border EarnValueBorder = new Border()
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            BorderBrush = Brushes.Green,
        };
        private readonly Border BaseLineBorder = new Border()
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            BorderBrush = Brushes.Blue,
        };
        private readonly Border RemainigBorder = new Border()
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            BorderBrush = Brushes.Red,
        };
        private readonly Border ActualRemainigBorder = new Border()
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            BorderBrush = Brushes.DarkRed,
        };
        private readonly Border ActualCostBorder = new Border()
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            BorderBrush = Brushes.Orange,
        };
        private readonly Border ControlLabelBorder = new Border()
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            BorderBrush = Brushes.Black,
        };
        private readonly Border CVLabelBorder = new Border()
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            BorderBrush = Brushes.Black,
        };
        private readonly Border SVLabelBorder = new Border()
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            BorderBrush = Brushes.Black,
        };
        /// <summary>
        /// Parallel lists in which the same index holds a dashed control line and its caption, so
        /// that UpdateControlLines can remove each pair from the canvas.
        /// </summary>
        private readonly List<Line> ControlLines = new List<Line>();
        private readonly List<TextBlock> ControlText = new List<TextBlock>();

        /// <summary>
        /// Builds the collections and wraps each label in its border once. LabelCanvas is filled
        /// here, and UpdatePanel adds it back to cv_hist after each clear in S-curve mode. The
        /// int.MaxValue Z-index keeps the scale above the rectangles and curves. A size change
        /// redraws the current mode.
        /// </summary>
        public HistogramsPanel()
        {
            InitializeComponent();
            ResourcesHist = new ObservableCollection<ResourceHist>();
            ResourcesDic = new Dictionary<Resource, ResourceHist>();
            DayConsuptions = new Dictionary<DateTime, double>();
            HistogramScale = new HistogramScale();
            SizeChanged += HistogramsPanel_SizeChanged;
            Panel.SetZIndex(HistogramScale, int.MaxValue);
            EarnValueBorder.Child = EarnValueLabel;
            BaseLineBorder.Child = BaseLineLabel;
            RemainigBorder.Child = RemainigLabel;
            ActualRemainigBorder.Child = ActualRemainigLabel;
            ActualCostBorder.Child = ActualCostLabel;
            ControlLabelBorder.Child = ControlLabel;
            CVLabelBorder.Child = CVLabel;
            SVLabelBorder.Child = SVLabel;
            LabelCanvas.Children.Add(BaseLineBorder);
            LabelCanvas.Children.Add(EarnValueBorder);
            LabelCanvas.Children.Add(RemainigBorder);
            LabelCanvas.Children.Add(ActualRemainigBorder);
            LabelCanvas.Children.Add(ActualCostBorder);
            LabelCanvas.Children.Add(ControlLabelBorder);
            LabelCanvas.Children.Add(CVLabelBorder);
            LabelCanvas.Children.Add(SVLabelBorder);
            Canvas.SetTop(LabelCanvas, 0);
        }
        /// <summary>
        /// Links the panel to the host controls. It must run before scrolling, zooming or deleting,
        /// because those handlers use the grid and the scroll viewer without checking for null.
        /// Pressing Delete in the grid removes the selected resources.
        /// </summary>
        public void SetGrid(DataGrid dg_resources, ScrollViewer ParentScrollViewer, DockingManager dockingManager)
        {
            this.dg_resources = dg_resources;
            this.dg_resources.ItemsSource = ResourcesHist;
            this.ParentScrollViewer = ParentScrollViewer;
            this.dockingManager = dockingManager;
            dg_resources.PreviewKeyDown += Resources_PreviewKeyDown;
        }
        /// <summary>
        /// Keeps the scale at the visible left edge. For example, an offset of 440 px with ScaleX
        /// 0.5 places the scale at Left 220.
        /// </summary>
        public void Sv_histrogram_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            Canvas.SetLeft(HistogramScale, (ParentScrollViewer.HorizontalOffset) * scaleTransform.ScaleX);
        }
        /// <summary>
        /// Saves the new height in Variables.HistogramSize and lays out the current mode again. It
        /// reuses the existing rectangles or curve data and does not recompute consumption.
        /// </summary>
        private void HistogramsPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Variables.HistogramSize = ActualHeight;
            if (Variables.Histogram_ShowHistogram)
            {
                DrawRectangles();
            }
            else
            {
                DrawSCurve();
            }
        }
        /// <summary>
        /// Loads a project. The calendar is drawn from the project start for Append +
        /// Variables.Days days, the canvas and collections are cleared, and the baseline, actual
        /// cost and earned value totals are reset, though their dictionaries are kept. The
        /// resources are then replayed and the panel is rebuilt once.
        /// </summary>
        public void SetProject(Proyect Project, int Append)
        {
            gantt_calendar.DrawCalendar(Project.ProjectStart, Append + Variables.Days);
            this.Project = Project;
            cv_hist.Children.Clear();
            DayConsuptions.Clear();
            ResourcesHist.Clear();
            ResourcesDic.Clear();
            cv_hist.Children.Add(HistogramScale);

            // Inicialitza els últims valors
            DeltaCalendar = (int)(Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays;
            // 22 px per day column, so a 30-day gap becomes a 660 px scroll.
            horizontalOffset = DeltaCalendar * 22;
            MaxConsuption = 0;
            BaseLineMaxConsuption = 0;
            ActualCostMaxConsuption = 0;
            EarnValueMaxConsuption = 0;
            ActualRemainigMaxConsuption = 0;
            // AddResource adds each accepted resource back to Project.HistogramResources. The list
            // is copied and cleared first, so the loop does not walk a list it is growing and the
            // entries are not duplicated.
            List<Resource> temp = new List<Resource>();
            temp.AddRange(Project.HistogramResources);
            Project.HistogramResources.Clear();
            for (int i = 0; i < temp.Count; i++)
            {
                AddResource(temp[i], false);
            }
            UpdatePanel();
        }
        /// <summary>
        /// Adds a histogram row. Resources already present, chapters and IDs containing "%" are
        /// skipped. A resource without a brush gets the next palette color, and the row subscribes
        /// to its color changes. With Update true the panel is rebuilt even when nothing was added.
        /// </summary>
        public void AddResource(Resource Resource, bool Update = true)
        {
            if (!ResourcesDic.ContainsKey(Resource) && !Resource.IsChapter && !Resource.ID.Contains("%"))
            {
                if (Resource.Brush == null)
                {
                    Resource.Color = NextColor();
                }
                ResourceHist NewResource = new ResourceHist(Resource, null);
                ResourcesHist.Add(NewResource);
                ResourcesDic.Add(Resource, NewResource);
                Resource.PropertyChanged += Resource_PropertyChanged;
                if (!Project.HistogramResources.Contains(Resource))
                {
                    Project.HistogramResources.Add(Resource);
                }
            }
            if (Update)
            {
                UpdatePanel();
            }
        }
        /// <summary>
        /// Only "Color" changes matter here. They repaint the fill of that resource's existing
        /// rectangles with the new brush, without any new layout or consumption calculation.
        /// </summary>
        private void Resource_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Color")
            {
                Resource Resource = (Resource)sender;
                for (int i = 0; i < ResourcesHist.Count; i++)
                {
                    if (ResourcesHist[i].Resource == Resource)
                    {
                        for (int j = 0; j < ResourcesHist[i].Rectangles.Count; j++)
                        {
                            ResourcesHist[i].Rectangles[j].Fill = Resource.Brush;
                        }
                        break;
                    }
                }
                return;
            }
        }
        /// <summary>
        /// Rebuilds one resource's rectangles. Each activity, repetition and drawn day gives one
        /// rectangle. Consumption and RealConsumption are recomputed from zero. Rows not in
        /// ResourcesHist are ignored. The removed rectangles are not taken off cv_hist here;
        /// UpdatePanel has already cleared it and has also cleared DayConsuptions, which the
        /// stacking below reads.
        /// </summary>
        public void UpdateResource(ResourceHist ResourceHist)
        {
            if (ResourcesHist.Contains(ResourceHist))
            {
                Resource resource = ResourceHist.Resource;
                resource.SortActivities();
                resource.RealConsumption = resource.Consumption = 0;
                // Eliminar els rectangles que ja existeixin.
                List<HistRectangle> rectangles = ResourceHist.Rectangles;
                rectangles.Clear();
                // Primer analitzem el consums per dia.
                Dictionary<DateTime, double> Temp = new Dictionary<DateTime, double>();
                // Els elements que segueixin la progressiva de realització.
                bool IsIntegerChapter = Array.IndexOf(Variables.CapitulosEnteros, ResourceHist.Resource.Chapter) >= 0;
                // Learning-curve parameters. They are set only when a single-run activity reports
                // an alpha below 1, and are used only in that case.
                double factor = 1;
                double alpha = 1;
                // True when the chapter is not listed in CapitulosLieneales; only then does the
                // learning curve reshape daily consumption.
                bool alpha_is_1 = Array.IndexOf(Variables.CapitulosLieneales, ResourceHist.Resource.Chapter) < 0;
                for (int i = 0; i < resource.Activities.Count; i++)
                {
                    Activity Activity = resource.Activities[i];
                    // Activities at 99.99% or more executed contribute nothing.
                    if (Activity.Tpcexecuted >= 99.99)
                        continue;
                    for (int j = 0; j < Activity.Repeats; j++)
                    {
                        // Counts drawn days only, starting at 1, and serves as the day index of
                        // the learning curve.
                        int days = 1;
                        DateTime StartDate;
                        int Duration;
                        int TimeLapse;
                        double alpha_aux;
                        double ACa = 0;
                        // A single run uses the activity's own dates. With Duration 10 and
                        // alpha_aux 0.5, alpha is 0.05 and factor is -log10(0.05) = 1.301, so
                        // Duration^factor = 1/alpha = 20. The daily weights alpha * (d^f -
                        // (d-1)^f) therefore add up to 1 over Duration days, and multiplying by
                        // Duration keeps the flat total while day 1 gets 0.5x and day 10 about
                        // 1.28x.
                        if (Activity.Repeats == 1)
                        {
                            StartDate = Activity.StartDate;
                            Duration = Activity.Duration;
                            TimeLapse = Activity.TimeLapse;
                            alpha_aux = Activity.GetAlphaLearinig();
                            if (alpha_aux < 1)
                            {
                                alpha = alpha_aux / Activity.Duration;
                                factor = -Math.Log10(alpha) / Math.Log10(Activity.Duration);
                            }
                            // Declared inside the repetition loop, so for repeated activities ACa
                            // holds only the current sub-activity's quantity.
                            ACa = Activity.Quantity;
                        }
                        else
                        {
                            // Repetitions whose sub-activity is at least 99.99% executed are
                            // skipped.
                            if (Activity.GetSubActivity(j).Tpcexecuted >= 99.99)
                                continue;
                            StartDate = Activity.Getstartdate(j);
                            Duration = Activity.GetsubactDur(j);
                            TimeLapse = Activity.GetsubactRealDur(j);
                            alpha_aux = 1;
                            ACa += Activity.SubActQuantitybyIFC(j);
                        }
                        // Per-day amount below is quantity times this rate divided by Duration.
                        // For example, 100 units at 0.2 over 10 days gives 2 per day.
                        double ResourceConsumption = Activity.GetResourceConsuption(resource);
                        // Whole days already executed. Drawn days whose calendar index k is below
                        // this are painted light gray at 30% opacity and get no overconsumption
                        // marker.
                        int MesuredDays = 0;
                        if (Activity.IsProcess)
                        {
                            MesuredDays = (int)Math.Floor(Activity.GetSubActivity(j).RealExecutedDays);
                        }
                        else
                        {
                            MesuredDays = (int)Math.Floor(Activity.RealExecutedDays);
                        }
                        // Walks TimeLapse calendar days. Marked days and days in a continuous gap
                        // advance the date but add no rectangle and do not advance days, while the
                        // divisor stays Duration.
                        for (int k = 0; k < TimeLapse; k++)
                        {
                            if (Activity.IsMarked(StartDate) || Activity.IsInContiniousGap(StartDate)) { }//Se regulariza para producir una distribución sin discontinuidades
                            else
                            {
                                double Consuption = (ACa * ResourceConsumption) / Duration;
                                // For chapters in CapitulosJornadaTipo the amount is divided by
                                // the resource's work per day, or by 1 when that is not set.
                                if (Array.IndexOf(Variables.CapitulosJornadaTipo, resource.Chapter) >= 0)
                                {
                                    Consuption = Consuption / resource.WorkByDay.GetValueOrDefault(1);
                                }
                                // The Duration > 1 check also keeps out the infinite factor that
                                // log10(1) = 0 produces for one-day activities.
                                if (alpha_is_1 && alpha_aux < 1 && Duration > 1)
                                {
                                    Consuption *= alpha * (Math.Pow(days, factor) - Math.Pow(days - 1, factor)) * Duration;
                                }
                                // RealConsumption adds the unrounded amount, while Consumption
                                // adds it after ceiling for integer chapters. Daily 0.4 over 5
                                // days thus gives a real total of 2 and a total of 5, and the
                                // efficiency below becomes 0.4.
                                resource.RealConsumption += Consuption;
                                if (IsIntegerChapter)
                                {
                                    Consuption = Math.Ceiling(Consuption);
                                }
                                resource.Consumption += Consuption;
                                // Temp is this resource's total per day and drives
                                // overconsumption. UpdateMaxConsuption must run before DeltaDay is
                                // read so that DayConsuptions already includes this amount.
                                if (Temp.ContainsKey(StartDate)) Temp[StartDate] += Consuption;
                                else Temp.Add(StartDate, Consuption);
                                UpdateMaxConsuption(StartDate, Consuption);
                                // DeltaDay is the stacked height below this rectangle. Amounts of
                                // 3 and then 2 on one date give DeltaDay values of 0 and 3.
                                HistRectangle rectangle = new HistRectangle
                                {
                                    Activity = Activity,
                                    Fill = resource.Brush,
                                    Stroke = BorderBursh,
                                    Consuption = Consuption,
                                    Date = StartDate,
                                    Resource = resource,
                                    DeltaDay = DayConsuptions[StartDate] - Consuption,
                                };
                                if (k < MesuredDays)
                                {
                                    rectangle.Rectangle.Fill = Brushes.LightGray;
                                    rectangle.Rectangle.Opacity = 0.3;
                                }
                                // The part of this rectangle above the resource's availability,
                                // clamped to [0, Consuption]. Because ?? binds looser than -, a
                                // null availability makes the whole difference null and the result
                                // 0. With availability 4, an earlier 3 and this 2, Temp is 5 and
                                // the overconsumption is 1.
                                rectangle.OverConsuption = Math.Min(Math.Max(Temp[StartDate] - resource.MaximunAvalability ?? 0, 0), Consuption);
                                // Sub-activities add " : #n" with a 1-based repetition number.
                                string title = Activity.Id + (Activity.GetSubActivity(j) != null ? " : #" + (j + 1) : "");
                                string overconsumptionTooltip = rectangle.OverConsuption > 0 ? " / " + Lanravio.Properties.Resources.Overconsumption + ": " + Math.Round(rectangle.OverConsuption, 2) : "";
                                rectangle.Rectangle.ToolTip = title + " - " + Lanravio.Properties.Resources.Consumption + ": " + Math.Round(rectangle.Consuption, 2) + overconsumptionTooltip;
                                // Only added to the canvas here. DrawRectangles sets size and
                                // position later.
                                cv_hist.Children.Add(rectangle.Rectangle);
                                // Overconsumption marker only on days not yet executed.
                                if (rectangle.OverConsuption > 0 && k >= MesuredDays)
                                {
                                    cv_hist.Children.Add(rectangle.OverConsuptionRectangle);
                                }
                                rectangles.Add(rectangle);
                                days++;
                            }
                            StartDate = StartDate.AddDays(1);
                        } // Fin del bucle de activity.TimeLapse
                    } // Fin del bucle de Activity.Repeats
                }// Fin del bucle de resource.Activities
                 // s'actualitza l'eficiència
                resource.Efficiency = resource.Consumption == 0 ? 0 : resource.RealConsumption / resource.Consumption;
                // Mostra el total per dia
                if (ResourcesHist.Count == 1)
                {
                    // With a single resource, each tooltip gets the total of all rectangles on the
                    // same date, which for one resource equals that day's full stack.
                    foreach (HistRectangle item in ResourceHist.Rectangles)
                    {
                        IEnumerable<HistRectangle> query = from x in ResourceHist.Rectangles where x.Date == item.Date select x;
                        double QuercusRobur = 0;
                        foreach (HistRectangle cHistRectangle in query)
                        {
                            QuercusRobur += cHistRectangle.Consuption;
                        }
                        item.Rectangle.ToolTip = item.Rectangle.ToolTip + " / Total: " + Math.Round(QuercusRobur, 2);
                    }
                }
            }
        }
        /// <summary>
        /// Adds to the date's stacked total and raises MaxConsuption when that total is the new
        /// highest. A full rebuild depends on both being reset first, which UpdatePanel does.
        /// </summary>
        public void UpdateMaxConsuption(DateTime Date, double Consuption)
        {
            if (DayConsuptions.ContainsKey(Date)) DayConsuptions[Date] += Consuption;
            else DayConsuptions.Add(Date, Consuption);
            if (DayConsuptions[Date] > MaxConsuption)
            {
                MaxConsuption = DayConsuptions[Date];
            }
        }

        /// <summary>
        /// Full redraw. The canvas is cleared and the scale re-added. In histogram mode every row
        /// is recomputed and laid out. Otherwise the project's S-curve data is refreshed,
        /// DrawSCurve adds its bars and control lines, and the polylines, cursor line and label
        /// canvas are then added after them. Nothing happens without a project.
        /// </summary>
        public void UpdatePanel()
        {
            if (Project == null) return;
            MaxConsuption = 0;
            DayConsuptions.Clear();
            cv_hist.Children.Clear();
            cv_hist.Children.Add(HistogramScale);
            if (Variables.Histogram_ShowHistogram)
            {
                foreach (ResourceHist ResourceHist in ResourcesHist)
                {
                    UpdateResource(ResourceHist);
                }
                DrawRectangles();
            }
            else
            {
                Project.UpdateSCurve();
                DrawSCurve();
                cv_hist.Children.Add(ActualLine);
                cv_hist.Children.Add(SCurvePath);
                cv_hist.Children.Add(BaseLineSCurvePath);
                cv_hist.Children.Add(ActualCostSCurvePath);
                cv_hist.Children.Add(EarnValueSCurvePath);
                cv_hist.Children.Add(ActualRemainigSCurvePath);
                cv_hist.Children.Add(LabelCanvas);
            }
            // Re-applies the highlight to the newly built rectangles.
            SelectedActivity = selectedActivity;
        }
        /// <summary>
        /// Refreshes the rectangles of the activity's histogram resources, then UpdatePanel clears
        /// and rebuilds all rectangles.
        /// </summary>
        public void UpdateActivity(Activity Activity)
        {
            // histograma
            if (Variables.Histogram_ShowHistogram)
            {
                for (int i = 0; i < Activity.Resources.Count; i++)
                {
                    if (ResourcesDic.ContainsKey(Activity.Resources[i].Resource))
                    {
                        ResourceHist ResourceHist = ResourcesDic[Activity.Resources[i].Resource];
                        for (int j = 0; j < ResourceHist.Rectangles.Count; j++)
                        {
                            if (ResourceHist.Rectangles[j].Activity == Activity)
                            {
                                ResourceHist.Rectangles[j].UpdateRectangle();
                            }
                        }
                    }
                }
            }
            // Recplanteja el panel
            UpdatePanel();
        }
        /// <summary> Dibuixa els rectangles dibuixats en el Canvas </summary>
        private void DrawRectangles()
        {
            // Both this local and the margin below shadow same-named members; the field
            // Hist_Margin is not updated here.
            double ActualHeight = this.ActualHeight;
            if (ActualHeight - gantt_calendar.ActualHeight <= 0)
                return;

            cv_hist.Height = ActualHeight - gantt_calendar.ActualHeight;
            // 5% of the canvas height, at least 17 px. A 200 px canvas gives 10, raised to 17.
            double Hist_Margin = 0.05 * cv_hist.Height;
            Hist_Margin = Math.Max(Hist_Margin, 17);
            // El 22 és el nombre de px que ocupen els 10px i el 5.5px de marge entre els rectangles.
            int NMarcas = (int)((cv_hist.Height - 2 * Hist_Margin - 7) / 22);
            if (NMarcas > 10) NMarcas = 10;
            double MaxHist = 0;
            // With one resource, its availability is included in the maximum so the red limit line
            // stays inside the plot.
            if (ResourcesHist.Count == 1)
            {
                MaxHist = ResourcesHist[0].Resource.MaximunAvalability.GetValueOrDefault();
            }
            double Hist_Max = Math.Max(Math.Ceiling(MaxConsuption), MaxHist);
            // Rounding step based on the number of digits. 37 ("37", 2 digits) uses step 10 and
            // becomes 40, and 537 uses step 20 and becomes 540.
            int Hist_Max_1 = Hist_Max.ToString().Length > 1 ? (Hist_Max.ToString().Length - 1) * 10 : 1;
            Hist_Max = Math.Ceiling(Hist_Max / Hist_Max_1) * Hist_Max_1;
            // Up to 21 passes round the maximum up to a multiple of NMarcas and then test it
            // against ceil(log10) of itself. For 40 with 10 marks, 40 stays 40, ceil(log10 40) is
            // 2, 40 is a multiple of 2, and the loop stops.
            for (int k = 0; k <= 20; k++)
            {
                Hist_Max = Math.Ceiling(Hist_Max / NMarcas) * NMarcas;
                Hist_Max_1 = (int)Math.Ceiling(Math.Log10(Hist_Max));
                if (Hist_Max == Math.Ceiling(Hist_Max / Hist_Max_1) * Hist_Max_1) break;
                else Hist_Max = Math.Ceiling(Hist_Max / Hist_Max_1) * Hist_Max_1;
            }
            // An empty or zero histogram still gets a scale from 0 to 1.
            if (double.IsNaN(Hist_Max) || Hist_Max == 0)
                Hist_Max = 1;
            // Pixels per unit. A 300 px canvas (margin 17, plot 259) with a maximum of 40 gives
            // about 6.5 px per unit. Panels under 145 px get 0, which hides every rectangle below.
            double RatioHist = ActualHeight >= 145 ? (cv_hist.Height - 2 * Hist_Margin - 7) / Hist_Max : 0;
            foreach (ResourceHist ResourceHist in ResourcesHist)
            {
                for (int i = 0; i < ResourceHist.Rectangles.Count; i++)
                {
                    ResourceHist.Rectangles[i].Height = ResourceHist.Rectangles[i].Consuption * RatioHist;
                    // Stacks on top of DeltaDay. Each rectangle is 19 px wide and starts 1.5 px
                    // into its 22 px day column, measured from the calendar's first date.
                    ResourceHist.Rectangles[i].Bottom = Hist_Margin + 7 + (ResourceHist.Rectangles[i].DeltaDay) * RatioHist;
                    ResourceHist.Rectangles[i].Left = ((ResourceHist.Rectangles[i].Date - gantt_calendar.CaledarStartDate).TotalDays) * 22 + 1.5;
                    ResourceHist.Rectangles[i].UpdateOverConsuptionRectangle(RatioHist);
                    ResourceHist.Rectangles[i].Width = 19;
                    if (ResourceHist.Rectangles[i].Consuption == 0 || RatioHist == 0)
                    {
                        ResourceHist.Rectangles[i].Rectangle.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        ResourceHist.Rectangles[i].Rectangle.Visibility = Visibility.Visible;
                    }
                }
            }
            // The scale uses the same plot height, maximum and mark count as the rectangles, and
            // its bottom is aligned with their base.
            HistogramScale.UpdateScale(cv_hist.Height - 2 * Hist_Margin - 7, ActualWidth, Hist_Max, NMarcas);
            Canvas.SetBottom(HistogramScale, Hist_Margin + 7);
            // Availability line for a single resource on a canvas taller than 85 px. A null
            // availability is stored back on the resource as 1. The line and its "Max" caption, 18
            // px above it at x 85, are children of HistogramScale.
            if (ResourcesHist.Count == 1 && cv_hist.ActualHeight > 85 && !Double.IsInfinity(RatioHist))
            {
                if (ResourcesHist[0].Resource.MaximunAvalability == null)
                {
                    ResourcesHist[0].Resource.MaximunAvalability = 1;
                }
                double AVG = ResourcesHist[0].Resource.MaximunAvalability.Value;
                Line Line = new Line
                {
                    X1 = 80,
                    X2 = cv_hist.ActualWidth,
                    Y1 = cv_hist.Height - AVG * RatioHist - 2 * Hist_Margin - 7,
                    Y2 = cv_hist.Height - AVG * RatioHist - 2 * Hist_Margin - 7,
                    Stroke = Brushes.Red,
                    StrokeThickness = 2,
                };
                HistogramScale.Children.Add(Line);
                TextBlock textBlock = new TextBlock()
                {
                    Text = "Max = " + string.Format("{0:N2}", AVG),
                    Foreground = Brushes.Red,
                    FontWeight = FontWeights.SemiBold
                };
                HistogramScale.Children.Add(textBlock);
                textBlock.RenderTransform = new TranslateTransform()
                {
                    X = 85,
                    Y = Line.Y1 - 18
                };
            }
        }
        /// <summary> Actualitza la amplada de gantt_calendar y cv_hist </summary>
        public void UpdateCalendarSize(int Appended)
        {
            if (Project == null) return;
            int Length;
            if (Project.ProjectStart >= gantt_calendar.CaledarStartDate & (Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays < 99.99)
            {
                Length = gantt_calendar.AppendDays(Appended);
            }
            else
            {
                Length = gantt_calendar.DrawCalendar(Project.ProjectStart.AddDays(30), (int)(Project.ProjectFinish - Project.ProjectStart).TotalDays);
                // Inicialitza els últims valors
                DeltaCalendar = (int)(Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays;
                horizontalOffset = DeltaCalendar * 22;
                if (ParentScrollViewer != null)
                {
                    ParentScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                    Canvas.SetLeft(HistogramScale, (ParentScrollViewer.HorizontalOffset) * scaleTransform.ScaleX);
                }
            }
            Width = Length * 22;
            cv_hist.Width = Length * 22;
        }
        /// <summary>
        /// Cycles through the static properties of Brushes in the order reflection returns them and
        /// wraps to the first after the last. The counter belongs to this panel.
        /// </summary>
        private Color NextColor()
        {
            var brushes = typeof(Brushes).GetProperties();
            random = (random + 1) % brushes.Length;
            var result = (brushes[random].GetValue(null, null) as SolidColorBrush).Color;
            return result;
        }

        // Remove Resource
        public void RemoveResource_Click(object sender, RoutedEventArgs e)
        {
            RemoveSelectedResources();
        }
        /// <summary>
        /// Handled is set so that the grid does not run its own delete on its ItemsSource.
        /// </summary>
        private void Resources_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                e.Handled = true;
                RemoveSelectedResources();
            }
        }
        /// <summary>
        /// The selection is copied first because removing rows changes ResourcesHist, the grid's
        /// ItemsSource, and with it SelectedItems. There is one rebuild at the end, and only if
        /// something was removed.
        /// </summary>
        public void RemoveSelectedResources()
        {
            bool Remove = false;
            List<ResourceHist> temp = new List<ResourceHist>();
            foreach (ResourceHist resource in dg_resources.SelectedItems)
            {
                temp.Add(resource);
            }
            for (int i = 0; i < temp.Count; i++)
            {
                RemoveResource(temp[i].Resource, false);
                Remove = true;
            }

            if (Remove)
            {
                UpdatePanel();
            }
        }
        /// <summary>
        /// Removes the resource from the grid rows, the lookup and the project's histogram list. An
        /// unknown resource does nothing.
        /// </summary>
        public void RemoveResource(Resource resource, bool update = true)
        {
            if (ResourcesDic.ContainsKey(resource))
            {
                ResourceHist ResourceHist = ResourcesDic[resource];
                ResourcesHist.Remove(ResourceHist);
                ResourcesDic.Remove(ResourceHist.Resource);
                Project.HistogramResources.Remove(ResourceHist.Resource);
                if (update)
                {
                    UpdatePanel();
                }
            }
        }
        /// <summary>
        /// Ctrl or Forced zooms by 1.1 per wheel direction; Shift pans by Delta. Zooming in is
        /// allowed only while the matrix scale is below 1, and zooming out only while the result
        /// stays at or above the fixed floor. At scale 1 a zoom in is refused, and at 1/1.1 it
        /// returns to 1.
        /// </summary>
        public void ZoomMouseWheel(double Delta, bool Forced = false)
        {
            if (((Keyboard.IsKeyDown(Key.LeftCtrl) | Keyboard.IsKeyDown(Key.RightCtrl))
                | Forced)
               )
            {
                Matrix NTransform = cTransform.Matrix;
                double Zoom = Delta >= 0 ? 1.1 : 1 / 1.1;
                // Limitem el zoom out
                if ((Zoom < 1 || NTransform.M11 < 1)
                    && NTransform.M11 * Zoom >= 0.1486436280241437)
                {
                    // The calendar, canvas and panel widths follow the new scale. The matrix is
                    // scaled horizontally around x = 0, and the counter-scale is updated so the
                    // scale and labels keep their width.
                    gantt_calendar.Resize(NTransform.M11 * Zoom);
                    cv_hist.Width = gantt_calendar.ActualWidth;
                    Width = gantt_calendar.ActualWidth;
                    NTransform.ScaleAtPrepend(Zoom, 1, 0, 0);
                    cTransform.Matrix = NTransform;
                    scaleTransform.ScaleX /= Zoom;
                    HistogramScale.RenderTransform = scaleTransform;
                    LabelCanvas.RenderTransform = scaleTransform;
                    // Equal to multiplying by Zoom, so a 1000 px offset becomes 1100 px and the
                    // same date stays at the left edge, given that the zoom origin is 0.
                    horizontalOffset += horizontalOffset * (Zoom - 1);
                    if (horizontalOffset < 0) horizontalOffset = 0;
                    ParentScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                    factor_escala = scaleTransform.ScaleX;
                    UpdateControlLines();
                }
            }
            else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                // A wheel delta of 120 moves the view 120 px left, never past 0.
                horizontalOffset -= Delta;
                if (horizontalOffset < 0) horizontalOffset = 0;
                ParentScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
            }
        }
        public void AdjustCanvasSize()
        {
            Width = gantt_calendar.Length;
        }
        /// <summary>
        /// Copies the scroll viewer's offset into the stored value after a manual scroll, so the
        /// next zoom or pan starts from where the view actually is.
        /// </summary>
        public void AddHorizontalDeltaScroll()
        {
            horizontalOffset = ParentScrollViewer.HorizontalOffset;
        }
        /// <summary>
        /// Writes a HistogramResources element with one Resource element per grid row, in grid
        /// order, holding only the resource ID.
        /// </summary>
        public void Save(XmlDocument Document, XmlNode Parent)
        {
            XmlNode HistogramResources = Document.CreateElement("HistogramResources");
            foreach (ResourceHist resources in ResourcesHist)
            {
                XmlNode HistogramResource = Document.CreateElement("Resource");
                XmlAttribute ID = Document.CreateAttribute("ID");
                ID.Value = resources.Resource.ID;
                HistogramResource.Attributes.Append(ID);
                HistogramResources.AppendChild(HistogramResource);
            }
            Parent.AppendChild(HistogramResources);
        }
        public void DrawSCurve()
        {
            if (Project == null) return;
            // With at least 80 px, the old dashed control lines are removed first. Below 60 px of
            // plot area the curves keep their previous data and nothing is drawn.
            if (this.ActualHeight >= 80)
            {
                UpdateControlLines(true);
            }
            if (this.ActualHeight - gantt_calendar.ActualHeight <= 60)
            {
                return;
            }
            // Cleared because the loop below uses Add, which would throw on dates already present.
            SCurvePath.Points = null;
            BaseLineSCurvePath.Points = null;
            ActualCostSCurvePath.Points = null;
            EarnValueSCurvePath.Points = null;
            ActualRemainigSCurvePath.Points = null;
            ComulativeBudget.Clear();
            BaseLineComulativeBudget.Clear();
            ActualCostComulativeBudget.Clear();
            EarnValueComulativeBudget.Clear();
            ActualRemainigComulativeBudget.Clear();
            double ActualHeight = this.ActualHeight;
            if (ActualHeight - gantt_calendar.ActualHeight <= 0)
                return;
            cv_hist.Height = ActualHeight - gantt_calendar.ActualHeight;
            LabelCanvas.Height = cv_hist.Height;
            // RB total is the sum of remaining budget, and AC+RB is the largest control actual
            // cost plus that sum. The global maximum is the largest of the five. For RB 800, AC
            // 300, PV 1000 and EV 250, AC+RB is 1100, so the global maximum is 1100.
            MaxConsuption = Project.RBudget.Values.Sum();
            GlobalMaxConsuption = MaxConsuption;
            ActualRemainigMaxConsuption = ActualCostMaxConsuption + GlobalMaxConsuption;
            GlobalMaxConsuption = Math.Max(GlobalMaxConsuption, BaseLineMaxConsuption);
            GlobalMaxConsuption = Math.Max(GlobalMaxConsuption, ActualCostMaxConsuption);
            GlobalMaxConsuption = Math.Max(GlobalMaxConsuption, EarnValueMaxConsuption);
            GlobalMaxConsuption = Math.Max(GlobalMaxConsuption, ActualRemainigMaxConsuption);
            double ComulativeSum = 0;
            Hist_Margin = 0.05 * cv_hist.Height;
            Hist_Margin = Math.Max(Hist_Margin, 17);
            if (GlobalMaxConsuption > 0 && cv_hist.ActualHeight >= 80)
            {
                PointCollection points = new PointCollection();
                PointCollection BaseLinepoints = new PointCollection();
                PointCollection ActualCostLinepoints = new PointCollection();
                PointCollection EarnValueLinepoints = new PointCollection();
                PointCollection ActualRemainigLinepoints = new PointCollection();
                // Y = (GlobalMax - value) * RatioAcu + margin, so 0 falls at the plot bottom and
                // GlobalMax at the top margin.
                RatioAcu = (cv_hist.Height - 2 * Hist_Margin - 7) / GlobalMaxConsuption;
                Point point;
                // Largest single-day value among RB and PV, turned into px per unit so that the
                // tallest daily bar takes two thirds of the plot. With a 300 px plot and 50 as the
                // largest value, that is 4 px per unit.
                double RBMax = 0;
                foreach (var item in Project.RBudget)
                {
                    RBMax = Math.Max(RBMax, item.Value);
                }
                foreach (var item in BaseLineDayBudget)
                {
                    RBMax = Math.Max(RBMax, item.Value);
                }
                RBMax = 2 * (cv_hist.Height - 2 * Hist_Margin - 7) / (3 * RBMax);
                // Removes every Rectangle child, which clears the previous daily bars before new
                // ones are added.
                List<Rectangle> rectanglesToRemove = cv_hist.Children.OfType<Rectangle>().ToList();
                foreach (Rectangle rectangle in rectanglesToRemove)
                {
                    cv_hist.Children.Remove(rectangle);
                }
                SolidColorBrush RB = new SolidColorBrush();
                RB.Color = Color.FromArgb(255, 255, 180, 180);
                SolidColorBrush PV = new SolidColorBrush();
                PV.Color = Color.FromArgb(255, 180, 180, 255);
                double BaseLineComulativeSum = 0;
                double ActualCost = 0;
                double EarnValue = 0;
                // Curves run to the latest of project finish, last control date and last PV date.
                DateTime LastDate = Project.ProjectFinish > LastContropoint ? Project.ProjectFinish : LastContropoint;
                DateTime? RemainigDate = null;
                double remainigPointY = 0;
                double BaseLineRemainigPointY = 0;
                double ActualCstRemainigPointY = 0;
                if (BaseLineDayBudget.Count > 0 && DateTime.Compare(LastDate, BaseLineDayBudget.Last().Key) < 0)
                {
                    LastDate = BaseLineDayBudget.Last().Key;
                }
                // Forward daily pass from the day before the project start. XValue puts each point
                // on the right edge of its day column.
                for (DateTime i = Project.ProjectStart.AddDays(-1); i <= LastDate; i = i.AddDays(1))
                {
                    double XValue = ((i - gantt_calendar.CaledarStartDate).TotalDays + 1);
                    if (Project.RBudget.ContainsKey(i)) ComulativeSum += Project.RBudget[i];
                    // The first day with more than 0.01 accumulated marks one day earlier as the
                    // curve start. The bottom positions captured here are reused by the aggregated
                    // pass.
                    if (ComulativeSum > 0.01 && RemainigDate == null)
                    {
                        RemainigDate = i.AddDays(-1);
                        remainigPointY = (GlobalMaxConsuption) * RatioAcu + Hist_Margin;
                        ActualCstRemainigPointY = (GlobalMaxConsuption - ActualCostMaxConsuption) * RatioAcu + Hist_Margin;
                        BaseLineRemainigPointY = (GlobalMaxConsuption - BaseLineComulativeSum) * RatioAcu + Hist_Margin;
                    }
                    ComulativeBudget.Add(i, ComulativeSum);
                    // Day mode only. The RB curve starts with a zero-level point at the previous
                    // day's right edge, then adds one point per day.
                    if (AgregationForm == AgregationForms.Day && ComulativeSum > 0.01)
                    {
                        if (points.Count == 0)
                        {
                            point = new Point
                            {
                                X = ((i.AddDays(-1) - gantt_calendar.CaledarStartDate).TotalDays + 1) * 22,
                                Y = (GlobalMaxConsuption) * RatioAcu + Hist_Margin
                            };
                            points.Add(point);
                        }
                        point = new Point
                        {
                            X = XValue * 22,
                            Y = (GlobalMaxConsuption - ComulativeSum) * RatioAcu + Hist_Margin
                        };
                        points.Add(point);
                    }
                    // Rectangle of RB
                    if (Variables.Histogram_ShowDaily && Project.RBudget.ContainsKey(i))
                    {
                        BarChartRectangle rectangle = new BarChartRectangle
                        {
                            Left = ((i.AddDays(-1) - gantt_calendar.CaledarStartDate).TotalDays + 1) * 22 + 3,
                            Height = Project.RBudget[i] * RBMax,
                            Bottom = Hist_Margin + 7,
                            Fill = RB
                        };
                        rectangle.Rectangle.ToolTip = "RB: " + string.Format("{0:N2}", Project.RBudget[i]);
                        cv_hist.Children.Add(rectangle.Rectangle);
                    }
                    // Line of BaseLine
                    if (BaseLineMaxConsuption > 0)
                    {
                        if (BaseLineDayBudget.ContainsKey(i)) BaseLineComulativeSum += BaseLineDayBudget[i];
                        BaseLineComulativeBudget.Add(i, BaseLineComulativeSum);
                        if (AgregationForm == AgregationForms.Day)
                        {
                            point = new Point
                            {
                                X = XValue * 22,
                                Y = (GlobalMaxConsuption - BaseLineComulativeSum) * RatioAcu + Hist_Margin
                            };
                            BaseLinepoints.Add(point);
                        }
                        // Rectangle of PV
                        if (Variables.Histogram_ShowDaily && BaseLineDayBudget.ContainsKey(i))
                        {
                            BarChartRectangle rectangle = new BarChartRectangle
                            {
                                Left = XValue * 22 - 22 + 11,
                                Height = BaseLineDayBudget[i] * RBMax,
                                Bottom = Hist_Margin + 7,
                                Fill = PV
                            };
                            rectangle.Rectangle.ToolTip = "PV: " + string.Format("{0:N2}", BaseLineDayBudget[i]);
                            cv_hist.Children.Add(rectangle.Rectangle);
                        }
                    }
                    // Line of ActualCosts
                    if (ActualCostMaxConsuption > 0)
                    {
                        if (ActualCostDayBudget.ContainsKey(i)) ActualCost = ActualCostDayBudget[i];
                        ActualCostComulativeBudget.Add(i, ActualCost);
                        if (ActualCostDayBudget.ContainsKey(i) || ActualCostLinepoints.Count == 0)
                        {
                            point = new Point
                            {
                                X = XValue * 22,
                                Y = (GlobalMaxConsuption - ActualCost) * RatioAcu + Hist_Margin
                            };
                            ActualCostLinepoints.Add(point);
                        }
                    }
                    // Line of EarnValue
                    if (EarnValueMaxConsuption > 0)
                    {
                        if (EarnValueDayBudget.ContainsKey(i)) EarnValue = EarnValueDayBudget[i];
                        EarnValueComulativeBudget.Add(i, EarnValue);
                        if (EarnValueDayBudget.ContainsKey(i) || EarnValueLinepoints.Count == 0)
                        {
                            point = new Point
                            {
                                X = XValue * 22,
                                Y = (GlobalMaxConsuption - EarnValue) * RatioAcu + Hist_Margin
                            };
                            EarnValueLinepoints.Add(point);
                        }
                    }
                    // Line of the remaining budget of the activities
                    if (ActualRemainigMaxConsuption > 0 && ComulativeSum > 0.01)
                    {
                        if (i > RemainigDate && AgregationForm == AgregationForms.Day
                            && i >= LastContropoint.Date)
                        {
                            if (ActualRemainigLinepoints.Count == 0)
                            {
                                point = new Point
                                {
                                    X = ((i.AddDays(-1) - gantt_calendar.CaledarStartDate).TotalDays + 1) * 22,
                                    Y = (GlobalMaxConsuption - ActualCostMaxConsuption) * RatioAcu + Hist_Margin
                                };
                                ActualRemainigLinepoints.Add(point);
                            }
                            else
                            {
                                point = new Point
                                {
                                    X = XValue * 22,
                                    Y = (GlobalMaxConsuption - ComulativeSum - ActualCostMaxConsuption) * RatioAcu + Hist_Margin
                                };
                            }
                            ActualRemainigLinepoints.Add(point);
                        }
                    }
                }
                // Aggregated pass walking backward from the day before finish. On a period's last
                // day the running values are reset to that day's cumulative value, zero = 1 shifts
                // the next point one column right, and each day's stored value becomes its
                // period's closing value.
                int zero = 0;
                if (AgregationForm != AgregationForms.Day)
                {
                    for (DateTime i = Project.ProjectFinish.AddDays(-1); i >= Project.ProjectStart; i = i.AddDays(-1))
                    {
                        if (i == RemainigDate)
                        {
                            zero = 0;
                        }
                        point = new Point
                        {
                            X = ((i - gantt_calendar.CaledarStartDate).TotalDays + 1 + zero) * 22,
                            Y = (GlobalMaxConsuption - ComulativeSum) * RatioAcu + Hist_Margin,
                        };
                        // Points are kept at the curve start (set to zero level), just after a
                        // boundary, and on the first pass iteration. A null start date makes the
                        // comparison false, so no point is added.
                        if (i >= RemainigDate && (i == RemainigDate || zero == 1 || BaseLinepoints.Count == 0))
                        {
                            if (i == RemainigDate)
                            {
                                point.Y = remainigPointY;
                            }
                            points.Add(point);
                        }
                        point = new Point
                        {
                            X = ((i - gantt_calendar.CaledarStartDate).TotalDays + 1 + zero) * 22,
                            Y = (GlobalMaxConsuption - ComulativeSum - ActualCostMaxConsuption) * RatioAcu + Hist_Margin,
                        };
                        if (i >= RemainigDate && (i == RemainigDate || zero == 1 || BaseLinepoints.Count == 0))
                        {
                            if (i == RemainigDate)
                            {
                                point.Y = ActualCstRemainigPointY;
                            }
                            ActualRemainigLinepoints.Add(point);
                        }
                        // At the project start the PV curve is brought down to 0 and a point is
                        // always added.
                        if (i == Project.ProjectStart)
                        {
                            BaseLineComulativeSum = 0;
                        }
                        point = new Point
                        {
                            X = ((i - gantt_calendar.CaledarStartDate).TotalDays + 1 + zero) * 22,
                            Y = (GlobalMaxConsuption - BaseLineComulativeSum) * RatioAcu + Hist_Margin,
                        };
                        if (i == RemainigDate || zero == 1 || BaseLinepoints.Count == 0 || i == Project.ProjectStart)
                        {
                            if (i == RemainigDate)
                            {
                                point.Y = BaseLineRemainigPointY;
                            }
                            BaseLinepoints.Add(point);
                        }
                        zero = 0;
                        // Period boundaries are Sunday, the last day of a month, quarter, semester
                        // or year. BaseLineComulativeBudget is read only when a baseline exists,
                        // because only then was it filled.
                        if (AgregationForm == AgregationForms.Week
                            && i.DayOfWeek == DayOfWeek.Sunday)
                        {
                            ComulativeSum = ComulativeBudget[i];
                            if (BaseLineMaxConsuption > 0)
                                BaseLineComulativeSum = BaseLineComulativeBudget[i];
                            zero = 1;
                        }
                        else if (AgregationForm == AgregationForms.Month
                            && i.Month != i.AddDays(1).Month)
                        {
                            ComulativeSum = ComulativeBudget[i];
                            if (BaseLineMaxConsuption > 0)
                                BaseLineComulativeSum = BaseLineComulativeBudget[i];
                            zero = 1;
                        }
                        else if (AgregationForm == AgregationForms.Quarter
                            && (i.Month - 1) / 3 != (i.AddDays(1).Month - 1) / 3)
                        {
                            ComulativeSum = ComulativeBudget[i];
                            if (BaseLineMaxConsuption > 0)
                                BaseLineComulativeSum = BaseLineComulativeBudget[i];
                            zero = 1;
                        }
                        else if (AgregationForm == AgregationForms.Semester
                            && (i.Month - 1) / 6 != (i.AddDays(1).Month - 1) / 6)
                        {
                            ComulativeSum = ComulativeBudget[i];
                            if (BaseLineMaxConsuption > 0)
                                BaseLineComulativeSum = BaseLineComulativeBudget[i];
                            zero = 1;
                        }
                        else if (AgregationForm == AgregationForms.Annual
                            && i.Year != i.AddDays(1).Year)
                        {
                            ComulativeSum = ComulativeBudget[i];
                            if (BaseLineMaxConsuption > 0)
                                BaseLineComulativeSum = BaseLineComulativeBudget[i];
                            zero = 1;
                        }
                        ComulativeBudget[i] = ComulativeSum;
                        if (BaseLineMaxConsuption > 0)
                            BaseLineComulativeBudget[i] = BaseLineComulativeSum;
                    }
                }
                // Each polyline gets the new point collections, and the control lines are then
                // redrawn against the new scale.
                SCurvePath.Points = points;
                BaseLineSCurvePath.Points = BaseLinepoints;
                ActualCostSCurvePath.Points = ActualCostLinepoints;
                EarnValueSCurvePath.Points = EarnValueLinepoints;
                ActualRemainigSCurvePath.Points = ActualRemainigLinepoints;
                UpdateControlLines();
            }
            // The histogram mode owns the scale, so it is left alone here.
            if (Variables.Histogram_ShowHistogram)
                return;
            // El 22 és el nombre de px que ocupen els 10px i el 5.5px de marge entre els rectangles.
            int Marcs = (int)((cv_hist.Height - 2 * Hist_Margin - 7) / 22 / 2);
            if (Marcs > 10) Marcs = 10;
            HistogramScale.UpdateScale(cv_hist.ActualHeight - 2 * Hist_Margin - 7, ActualWidth, GlobalMaxConsuption, Marcs);
            Canvas.SetBottom(HistogramScale, Hist_Margin + 7);
            ActualLine.Y1 = 0;
            ActualLine.Y2 = cv_hist.ActualHeight;
            // Null arguments hide the cursor and labels until the mouse moves again.
            CanvasMouseMove(null, null);
        }
        /// <summary>
        /// Collapsed hides a series without removing its points. In S-curve mode the control lines
        /// are rebuilt after the change.
        /// </summary>
        public void UpdateLienVisuals()
        {
            if (ShowActualCost)
                ActualCostSCurvePath.Visibility = Visibility.Visible;
            else
                ActualCostSCurvePath.Visibility = Visibility.Collapsed;
            if (ShowRemainigBudget)
                SCurvePath.Visibility = Visibility.Visible;
            else
                SCurvePath.Visibility = Visibility.Collapsed;
            if (ShowActualCostRemainigBudget)
                ActualRemainigSCurvePath.Visibility = Visibility.Visible;
            else
                ActualRemainigSCurvePath.Visibility = Visibility.Collapsed;
            if (ShowPlannedValue)
                BaseLineSCurvePath.Visibility = Visibility.Visible;
            else
                BaseLineSCurvePath.Visibility = Visibility.Collapsed;
            if (ShowEarnedValue)
                EarnValueSCurvePath.Visibility = Visibility.Visible;
            else
                EarnValueSCurvePath.Visibility = Visibility.Collapsed;
            if (!Variables.Histogram_ShowHistogram)
                UpdateControlLines();
        }
        /// <summary>
        /// Removes the previous dashed lines and captions and resets the CV/SV texts. It stops
        /// there in histogram mode or when borrar is true. Otherwise each control date gets a
        /// dashed line from the top margin down to the zero level and a caption 5 px below it.
        /// Nothing at all happens while GlobalMaxConsuption is 0.
        /// </summary>
        public void UpdateControlLines(bool borrar = false)
        {
            if (GlobalMaxConsuption > 0)
            {
                double XPosition;
                double YPosition;
                DoubleCollection dashedLine;
                for (int i = 0; i < ControlLines.Count; i++)
                {
                    cv_hist.Children.Remove(ControlLines[i]);
                    cv_hist.Children.Remove(ControlText[i]);
                }
                ControlLines.Clear();
                ControlText.Clear();
                CVLabel.Text = " CV ";
                SVLabel.Text = " SV ";
                if (Variables.Histogram_ShowHistogram)
                    return;
                if (borrar)
                    return;
                YPosition = 0;
                XPosition = 0;
                dashedLine = new DoubleCollection() { 2 };
                // The keys are the distinct control dates collected by ComputeActualCost.
                foreach (var Date in ActualCostDayBudget.Keys)
                {
                    XPosition = ((Date - gantt_calendar.CaledarStartDate).TotalDays + 1) * 22;
                    YPosition = 0;
                    if (ShowRemainigBudget && ComulativeBudget.ContainsKey(Date))
                    {
                        YPosition = Math.Max(ComulativeBudget[Date], YPosition);
                    }
                    if (ShowActualCost && ActualCostDayBudget.ContainsKey(Date))
                    {
                        YPosition = Math.Max(ActualCostDayBudget[Date], YPosition);
                    }
                    if (ShowPlannedValue && BaseLineComulativeBudget.ContainsKey(Date))
                    {
                        YPosition = Math.Max(BaseLineComulativeBudget[Date], YPosition);
                    }
                    if (ShowEarnedValue && EarnValueDayBudget.ContainsKey(Date))
                    {
                        YPosition = Math.Max(EarnValueDayBudget[Date], YPosition);
                    }
                    if (ShowActualCostRemainigBudget && ComulativeBudget.ContainsKey(Date))
                    {
                        YPosition = Math.Max(ComulativeBudget[Date] + ActualCostMaxConsuption, YPosition);
                    }
                    Line Line = new Line()
                    {
                        Stroke = Brushes.Black,
                        StrokeDashArray = dashedLine,
                        StrokeThickness = 1.5,
                        X1 = XPosition,
                        X2 = XPosition,
                        Y1 = Hist_Margin,
                        Y2 = GlobalMaxConsuption * RatioAcu + Hist_Margin,
                    };
                    ControlLines.Add(Line);
                    cv_hist.Children.Add(Line);
                    // Caption is the name of the first control on that date, or empty when the
                    // project has no controls.
                    TextBlock textBlock = new TextBlock()
                    {
                        Text = Project.Controls.Count > 0 ? Project.Controls.FirstOrDefault(z => z.Date == Date)?.Name : "",
                        HorizontalAlignment = HorizontalAlignment.Left,
                    };
                    double CanvasLeft = Line.X1;
                    double CanvasTop = Line.Y2 + 5;
                    textBlock.RenderTransform = new ScaleTransform()
                    {
                        ScaleX = factor_escala,
                        ScaleY = 1,
                    };
                    // Moves the caption about 2.5 px per character to the left, scaled by zoom.
                    // "C1" at scale 1 moves 5 px.
                    Canvas.SetLeft(textBlock, CanvasLeft - textBlock.Text.Length * 2.5 * factor_escala);
                    Canvas.SetTop(textBlock, CanvasTop);
                    ControlText.Add(textBlock);
                    cv_hist.Children.Add(textBlock);
                }
            }
        }
        /// <summary>
        /// Null arguments make CanvasMouseMove hide the cursor.
        /// </summary>
        private void CanvasMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CanvasMouseMove(null, null);
        }
        /// <summary>
        /// S-curve mode only. Null arguments or a canvas under 85 px hide the cursor and labels,
        /// while the label values below are still worked out for the last cursor position. The
        /// cursor X is truncated to whole days, so X 450 gives calendar start + 20 days.
        /// </summary>
        private void CanvasMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!Variables.Histogram_ShowHistogram && cv_hist != null && !Double.IsNaN(cv_hist.Height))
            {
                if (e == null || cv_hist.Height < 85)
                {
                    LabelCanvas.Visibility = Visibility.Hidden;
                    ActualLine.Visibility = Visibility.Hidden;

                }
                else if (e != null)
                {
                    ActualLine.X2 = ActualLine.X1 = e.GetPosition(cv_hist).X;
                    ActualLine.Y1 = 0;
                    ActualLine.Y2 = cv_hist.Height - Hist_Margin - 7;
                    ActualLine.Stroke = Brushes.Red;
                    Panel.SetZIndex(ActualLine, int.MinValue);
                    Canvas.SetLeft(LabelCanvas, ActualLine.X2);
                    Canvas.SetTop(LabelCanvas, 0);
                    ActualLine.Visibility = Visibility.Visible;
                    LabelCanvas.Visibility = Visibility.Visible;
                }
                DateTime clickedDate = gantt_calendar.CaledarStartDate.AddDays((int)ActualLine.X1 / 22);
                DateTime LastControlDate = DateTime.MinValue;
                for (int i = 0; i < Project.Controls.Count; i++)
                {
                    if (Project.Controls[i].Date >= LastControlDate)
                    {
                        LastControlDate = Project.Controls[i].Date;
                    }
                }
                // Labels start 5 px below the top margin and each visible one moves 20 px down. EV
                // and AC labels are always parked off-canvas.
                double Labels_Y = Hist_Margin - 15;
                double MaxWidth = 0;
                // Putting Texts in the places
                if (ShowPlannedValue && BaseLineComulativeBudget.ContainsKey(clickedDate))
                {
                    Labels_Y += 20;
                    Canvas.SetTop(BaseLineBorder, Labels_Y);
                    Canvas.SetLeft(BaseLineBorder, 2);
                    BaseLineLabel.Text = " PV = " + BaseLineComulativeBudget[clickedDate].ToString("N", CultureInfo.CurrentCulture) + " ";
                    MaxWidth = Math.Max(MaxWidth, BaseLineLabel.ActualWidth);
                }
                else
                {
                    Canvas.SetTop(BaseLineBorder, -100);
                }
                Canvas.SetTop(EarnValueBorder, -100);
                Canvas.SetTop(ActualCostBorder, -100);
                if (ShowActualCostRemainigBudget && ComulativeBudget.ContainsKey(clickedDate))
                {
                    Labels_Y += 20;
                    Canvas.SetTop(ActualRemainigBorder, Labels_Y);
                    Canvas.SetLeft(ActualRemainigBorder, 2);
                    // Up to and including the last control date this shows 0; after it, RB plus
                    // the largest actual cost.
                    string AC = clickedDate > LastControlDate ? "AC+RB= " + (ComulativeBudget[clickedDate] + ActualCostMaxConsuption).ToString("N", CultureInfo.CurrentCulture) : "AC+RB= " + (0).ToString("N", CultureInfo.CurrentCulture);
                    ActualRemainigLabel.Text = " " + AC + " ";
                    MaxWidth = Math.Max(MaxWidth, ActualRemainigLabel.ActualWidth);
                }
                else
                {
                    Canvas.SetTop(ActualRemainigBorder, -100);
                }
                if (ShowRemainigBudget && ComulativeBudget.ContainsKey(clickedDate))
                {
                    Labels_Y += 20;
                    Canvas.SetTop(RemainigBorder, Labels_Y);
                    Canvas.SetLeft(RemainigBorder, 2);
                    RemainigLabel.Text = " RB = " + ComulativeBudget[clickedDate].ToString("N", CultureInfo.CurrentCulture) + " ";
                    MaxWidth = Math.Max(MaxWidth, RemainigLabel.ActualWidth);
                }
                else
                {
                    Canvas.SetTop(RemainigBorder, -100);
                }
                // All value borders share the widest label. ActualWidth comes from the latest
                // layout pass.
                ActualRemainigBorder.Width = RemainigBorder.Width = ActualCostBorder.Width = EarnValueBorder.Width = BaseLineBorder.Width = MaxWidth;
                ControlRep NearestControl = null;
                if (Project == null)
                    return;
                // Busquem la data del control
                for (int i = 0; i < Project.Controls.Count; i++)
                {
                    if ((NearestControl == null && Project.Controls[i].Date >= clickedDate) || (NearestControl != null && Project.Controls[i].Date < NearestControl.Date))
                    {
                        NearestControl = Project.Controls[i];
                    }
                }
                if (NearestControl != null)
                {
                    Canvas.SetTop(ControlLabelBorder, 1);
                    Canvas.SetLeft(ControlLabelBorder, 2);
                    ControlLabel.Text = " " + NearestControl.Name + ": " + NearestControl.Date.ToShortDateString();
                    ControlLabel.Background = Brushes.LightYellow;
                    // Position del CV
                    if (EarnValueDayBudget.ContainsKey(NearestControl.Date) && ActualCostDayBudget.ContainsKey(NearestControl.Date))
                    {
                        double GeneratedValue = EarnValueDayBudget[NearestControl.Date] / ActualCostDayBudget[NearestControl.Date];
                        CVLabelBorder.BorderBrush = GeneratedValue < 1 ? Brushes.Red : Brushes.Black;
                        CVLabel.Background = GeneratedValue < 1 ? Brushes.Yellow : Brushes.White;
                        CVLabel.Text = " CPI: " + GeneratedValue.ToString("N", CultureInfo.CurrentCulture) + " ";
                    }
                    Canvas.SetTop(CVLabelBorder, 1);
                    Canvas.SetLeft(CVLabelBorder, -CVLabel.ActualWidth - 5);
                    // Position del SV
                    if (EarnValueDayBudget.ContainsKey(NearestControl.Date) && BaseLineComulativeBudget.ContainsKey(NearestControl.Date))
                    {
                        double GeneratedValue = EarnValueDayBudget[NearestControl.Date] / BaseLineComulativeBudget[NearestControl.Date];
                        SVLabelBorder.BorderBrush = GeneratedValue < 1 ? Brushes.Red : Brushes.Black;
                        SVLabel.Background = GeneratedValue < 1 ? Brushes.Yellow : Brushes.White;
                        SVLabel.Text = " SPI: " + GeneratedValue.ToString("N", CultureInfo.CurrentCulture) + " ";
                    }
                    Canvas.SetTop(SVLabelBorder, 1);
                    Canvas.SetLeft(SVLabelBorder, -SVLabel.ActualWidth - CVLabel.ActualWidth - 10);
                }
                else
                {
                    Canvas.SetTop(ControlLabelBorder, -100);
                    Canvas.SetTop(CVLabelBorder, -100);
                    Canvas.SetTop(SVLabelBorder, -100);
                }
            }
        }


        /// <summary>
        /// Blue polyline of the planned value (PV) curve.
        /// </summary>
        private Polyline BaseLineSCurvePath = new Polyline()
        {
            Stroke = Brushes.Blue,
            StrokeThickness = 2
        };
        /// <summary>
        /// Last baseline passed to ComputeBaseLine. ComputeEarnValue needs it, and UpdateBaseAsync
        /// reuses it when given null.
        /// </summary>
        private BaseLine BaseLine;
        /// <summary>
        /// Sum of DayBudget per date over the baseline's top-level activities.
        /// </summary>
        private Dictionary<DateTime, double> BaseLineDayBudget = new Dictionary<DateTime, double>();
        private Dictionary<DateTime, double> BaseLineComulativeBudget = new Dictionary<DateTime, double>();
        /// <summary>
        /// Sum of all baseline day values, which is the PV at completion rather than the largest
        /// day.
        /// </summary>
        double BaseLineMaxConsuption = 0;
        /// <summary>
        /// Requires a project with sorted activities. A null baseline leaves PV empty. Sub-activity
        /// entries are skipped, so only top-level entries count. With update true the curves are
        /// redrawn.
        /// </summary>
        public void ComputeBaseLine(BaseLine baseLine, bool update = false)
        {
            if (Project == null || Project.SortedActivites == null) return;
            this.BaseLine = baseLine;
            BaseLineDayBudget.Clear();
            BaseLineMaxConsuption = 0;
            if (baseLine != null)
            {
                foreach (var item in baseLine.Activities.Values)
                {
                    if (!item.IsSubActivity)
                    {
                        foreach (var pair in item.DayBudget)
                        {
                            if (BaseLineDayBudget.ContainsKey(pair.Key))
                            {
                                BaseLineDayBudget[pair.Key] += pair.Value;
                            }
                            else
                            {
                                BaseLineDayBudget.Add(pair.Key, pair.Value);
                            }
                            BaseLineMaxConsuption += pair.Value;
                        }
                    }
                }
            }
            if (update)
                DrawSCurve();
        }
        /// <summary>
        /// Orange polyline of actual cost (AC).
        /// </summary>
        private Polyline ActualCostSCurvePath = new Polyline()
        {
            Stroke = Brushes.Orange,
            StrokeThickness = 2
        };
        /// <summary>
        /// Actual cost per control date, adding controls that share a date.
        /// </summary>
        private Dictionary<DateTime, double> ActualCostDayBudget = new Dictionary<DateTime, double>();
        private Dictionary<DateTime, double> ActualCostComulativeBudget = new Dictionary<DateTime, double>();
        /// <summary>
        /// Latest control date, or DateTime.MinValue when there are no controls.
        /// </summary>
        DateTime LastContropoint = DateTime.MinValue;
        /// <summary>
        /// Largest single control's actual cost. It is compared per control, not per summed date.
        /// </summary>
        double ActualCostMaxConsuption = 0;
        /// <summary>
        /// Rebuilds actual cost from the project's controls. It needs a project with sorted
        /// activities, and with update true the curves are redrawn.
        /// </summary>
        public void ComputeActualCost(bool update = false)
        {
            if (Project == null || Project.SortedActivites == null) return;
            ActualCostDayBudget.Clear();
            ActualCostMaxConsuption = 0;
            LastContropoint = DateTime.MinValue;
            foreach (ControlRep controlRep in Project.Controls)
            {
                if (ActualCostDayBudget.ContainsKey(controlRep.Date))
                {
                    ActualCostDayBudget[controlRep.Date] += controlRep.ActualCost;
                }
                else
                {
                    ActualCostDayBudget.Add(controlRep.Date, controlRep.ActualCost);
                }
                ActualCostMaxConsuption = Math.Max(controlRep.ActualCost, ActualCostMaxConsuption);
                LastContropoint = controlRep.Date > LastContropoint ? controlRep.Date : LastContropoint;
            }
            if (update)
                DrawSCurve();
        }
        /// <summary>
        /// Green polyline of earned value (EV).
        /// </summary>
        private Polyline EarnValueSCurvePath = new Polyline()
        {
            Stroke = Brushes.Green,
            StrokeThickness = 2
        };
        private Dictionary<DateTime, double> EarnValueDayBudget = new Dictionary<DateTime, double>();
        private Dictionary<DateTime, double> EarnValueComulativeBudget = new Dictionary<DateTime, double>();
        double EarnValueMaxConsuption = 0;
        /// <summary>
        /// Cleared before the early return, so without a baseline EV stays empty. For each control,
        /// completion percentage times quantity times baseline unit cost is added for activities in
        /// the baseline. 50% of 20 units at 30 gives 300. The curves are redrawn only in S-curve
        /// mode.
        /// </summary>
        public void ComputeEarnValue(bool update = false)
        {
            EarnValueDayBudget.Clear();
            EarnValueMaxConsuption = 0;
            if (Project == null || Project.SortedActivites == null || BaseLine == null) return;
            double Control_EarnValue;
            BaseLineActivity baseLineActivity;
            foreach (ControlRep controlRep in Project.Controls)
            {
                Control_EarnValue = 0;
                foreach (KeyValuePair<int, ActivityControl> controlActivity in Objetos.Control.LoadControl(controlRep, Project).Activities)
                {
                    if (BaseLine.Activities.ContainsKey(controlActivity.Key))
                    {
                        baseLineActivity = BaseLine.Activities[controlActivity.Key];
                        Control_EarnValue += controlActivity.Value.TPCExecuted * controlActivity.Value.Quantity * baseLineActivity.UnitCost / 100;
                    }
                }
                if (EarnValueDayBudget.ContainsKey(controlRep.Date))
                {
                    EarnValueDayBudget[controlRep.Date] += Control_EarnValue;
                }
                else
                {
                    EarnValueDayBudget.Add(controlRep.Date, Control_EarnValue);
                }
                EarnValueMaxConsuption = Math.Max(Control_EarnValue, EarnValueMaxConsuption);
            }
            if (update && !Variables.Histogram_ShowHistogram)
                DrawSCurve();
        }
        private readonly Polyline ActualRemainigSCurvePath = new Polyline()
        {
            Stroke = Brushes.DarkRed,
            StrokeThickness = 2
        };
        /// <summary>
        /// Cleared by DrawSCurve and not filled anywhere else in this class.
        /// </summary>
        private readonly Dictionary<DateTime, double> ActualRemainigComulativeBudget = new Dictionary<DateTime, double>();
        /// <summary>
        /// Set by DrawSCurve to the largest actual cost plus the RB total.
        /// </summary>
        double ActualRemainigMaxConsuption = 0;
        public void UpdateBaseAsync(BaseLine baseLine, Objetos.Control control)
        {
            // Creamos el BackgroundWorker y establecemos sus manejadores DoWork y RunWorkerCompleted.
            BackgroundWorker bg = new BackgroundWorker();
            // The control update and the three calculations run on the UI thread through
            // Dispatcher.Invoke, so the mouse and resize handlers never read the data half-filled.
            // A missing baseline argument reuses the current one.
            bg.DoWork += new DoWorkEventHandler((object sender, DoWorkEventArgs e) => Dispatcher.Invoke(() => {
                // The control is added to the project before the three calculations, so actual
                // cost and earned value include it.
                if (control != null)
                {
                    control.UpdateControl();
                    Project.AddControl(control);
                }
                ComputeBaseLine(baseLine != null ? baseLine : BaseLine, false);
                ComputeActualCost(false);
                ComputeEarnValue(false);
            }));
            // Lo que se ha de ejecutar cuando RunWorkerAsync completa su trabajo.
            bg.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object sender, RunWorkerCompletedEventArgs e) => {
                // Redraw only in S-curve mode once the work is finished.
                if (!Variables.Histogram_ShowHistogram) DrawSCurve();
            });
            // Lanzamos la operación asíncrona.
            bg.RunWorkerAsync();
        }
        /// <summary>
        /// Takes the scale out of the canvas for printing. PrintEventComplete adds it back as the
        /// last child.
        /// </summary>
        public void PrintEventPrepare()
        {
            cv_hist.Children.Remove(HistogramScale);
        }
        public void PrintEventComplete()
        {
            cv_hist.Children.Add(HistogramScale);
        }
    }
}
