/*
 * Draws a project's activities as line-of-balance lines on a canvas laid over a day calendar,
 * where each day is 22 pixels wide. It also keeps the overlays in step: the today, project start,
 * last control and deadline marks, the level bands and a resize handle. UpdatePanel does nothing
 * until SetProject has bound a project, and SetDimnesions then ties the panel to its hosting
 * ScrollViewer; UpdateLine and UpdateSelectionBackground place lines from the calendar start date.
 * Dragging the handle of the selected activity previews the change on a dummy copy on each mouse
 * move and writes the new duration back on mouse up. Zooming scales the calendar horizontally and
 * divides the overlay transforms by the same factor so they keep their on-screen width. Printing
 * runs PrintEventPrepare, PrintEventPrint and then PrintEventComplete, which restores the layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Xps.Packaging;
using Microsoft.Win32;
using Smart.Objetos;
using Smart.UI;
using ToolTip = System.Windows.Controls.ToolTip;
namespace Smart.Paneles
{
    /// <summary>Interaction logic for LOB.xaml</summary>
    public partial class LOB
    {
        /// <summary>
        /// ImprimirLOB raises PrintEvent with the command "LOB" once the save permission check
        /// passes. Invoke is called there without a null check, so a handler has to be attached
        /// before printing is requested.
        /// </summary>
        public delegate void PrintEventHandler(string Command);
        /// <summary>
        /// LOBLine_MouseDown raises SelectedActivityEvent with only the clicked line's activity, so
        /// the resource argument keeps its null default.
        /// </summary>
        public delegate void SelectedActivityHandler(Activity Activity, Resource res = null);
        public event SelectedActivityHandler SelectedActivityEvent;
        public event PrintEventHandler PrintEvent;
        /// <summary>
        /// Becomes true at the end of SetDimnesions, once the panel has been sized against its
        /// ScrollViewer and the marker lines placed.
        /// </summary>
        public bool isloaded = false;
        /// <summary>
        /// LOBExpander_MouseDown switches ActualMode to Resize, and the finally block of
        /// LOBExpander_MouseUp sets it back to None; Canvas_MouseMove only does work while the mode
        /// is Resize.
        /// </summary>
        private enum Mode
        {
            None,
            Traslate,
            Resize
        }




        #region Variables
        /// <summary>
        /// Stays null until SetProject runs, and UpdatePanel returns at once while it is null.
        /// </summary>
        private Proyect Project;
        /// <summary>
        /// Maps each drawn activity to its line. After SetProject it also holds DummyAct mapped to
        /// ProjectionLine, so loops over Lines (selection styling, zoom, legend) include the
        /// preview line too.
        /// </summary>
        private readonly Dictionary<Activity, LOBLine> Lines;

        // Canvas
        private double PanelHeight;
        /// <summary>
        /// PanelWidth, PanelHeight and PanelTop are taken from the ScrollViewer and calendar in
        /// SetDimnesions. ZoomMouseWheel ignores input while PanelHeight is still 0, that is before
        /// SetDimnesions has run with a selection.
        /// </summary>
        private double PanelWidth;
        private double PanelTop;
        /// <summary>
        /// Set by the first SetDimnesions call. Its scroll and key events are subscribed only while
        /// this is still null, so handlers are not added twice.
        /// </summary>
        private ScrollViewer ParentScrollViewer;
        private LOBLevels LOBLevels;
        /// <summary>
        /// The horizontal scroll position the panel restores after redraws and zooms. SetProject
        /// sets it to DeltaCalendar * 22, which scrolls the view to the project start.
        /// </summary>
        private double horizontalOffset = 0;
        /// <summary>
        /// Inverse of the calendar zoom: each zoom step divides ScaleX by the factor, and LOBLevels
        /// uses it so the level bands keep their on-screen width. Scale only acts while ScaleX is
        /// exactly 1.
        /// </summary>
        private readonly ScaleTransform scaleTransform = new ScaleTransform();

        // Selected Activity
        private int DeltaCalendar;
        /// <summary>
        /// Handle drawn near the end of the selected line; pressing it starts a resize drag.
        /// </summary>
        private readonly Image LOBExpander;
        private readonly ToolTipDuration ToolTipDuration;
        private Activity selectedActivity;
        /// <summary>
        /// Activity that holds the drag preview. Its settings and predecessors are copied from the
        /// selected activity on each drag start, and it is drawn through ProjectionLine.
        /// </summary>
        private Activity DummyAct;
        private bool IsStarting;
        /// <summary>
        /// Colour of the selected activity, captured on selection and written back to it on mouse
        /// up.
        /// </summary>
        private Color SelColor;
        /// <summary>
        /// Expander visibility saved by PrintEventPrepare and restored by PrintEventComplete, since
        /// PrintEventPrint hides the expander.
        /// </summary>
        private Visibility prevExpanderVisibility;

        // Resize Activity 
        Mode ActualMode = Mode.None;
        /// <summary>
        /// The fields below are captured in LOBExpander_MouseDown and read by Canvas_MouseMove and
        /// CalculateNewWidth during one drag.
        /// </summary>
        private int DurationSum;
        /// <summary>
        /// DurationSum adds the durations of sub-activities before StartingIndex. FirstDuration is
        /// the first non-zero duration at or after it. StartingIndex is the label position on the
        /// line.
        /// </summary>
        private int FirstDuration;
        private int StartingIndex;
        /// <summary>
        /// Canvas x of the selected line's end, less twice AnchoLOB; process drags measure from
        /// here.
        /// </summary>
        private double LastPoint;
        /// <summary>
        /// Mouse x, snapped down to a whole day. It only updates while the pointer is right of
        /// InicioActividasPosition.
        /// </summary>
        private double MousePosition;
        /// <summary>
        /// Canvas x of the centre of the line's label; non-process drags measure the new length
        /// from here.
        /// </summary>
        private double InicioActividasPosition;

        // 4DTime
        public Line Date4DLine = new Line()
        {
            Stroke = Brushes.Green,
            StrokeThickness = 2,
            Y1 = 0,
            Visibility = Visibility.Hidden
        };
        /// <summary>
        /// 22 pixels wide, the width of one day. GoTo places it from 66 to 88 pixels past the
        /// scroll offset, so Date4DLine at +88 marks its right edge.
        /// </summary>
        public Rectangle Date4DRec = new Rectangle()
        {
            Height = 20,
            Width = 22,
            Fill = Brushes.Yellow,
            Visibility = Visibility.Hidden,
            Opacity = 0.5
        };
        // Marcas Útiles
        public Line TodayLine = new Line();
        public Line ProjectStartLine = new Line();
        /// <summary>
        /// Dashed mark whose position, visibility and tooltip are set by SetLastControlLine from
        /// the latest project control date.
        /// </summary>
        public Line LastControlLine = new Line()
        {
            Stroke = Brushes.Blue,
            StrokeThickness = 3,
            ToolTip = Lanravio.Properties.Resources.Last_Control,
            StrokeDashArray = new DoubleCollection {3}
        };

        /// <summary>
        /// Dashed preview line of DummyAct shown while dragging. UpdatePanel, SelectActivity and
        /// the end of a drag hide it.
        /// </summary>
        public LOBLine ProjectionLine = new LOBLine(null);

        /// <summary>
        /// Translucent red band from the day after the project deadline to the canvas end, sized by
        /// UpdateDeadLine and kept behind the lines with a Z-index of -1.
        /// </summary>
        private readonly Rectangle DeadLine;
        #endregion

        #region Properties

        public Activity SelectedActivity
        {
            // Returns the stored field; the setter below also updates labels and highlighting.
            get => selectedActivity;
            set
            {
                // Null and re-assigning the current activity are ignored, so selection cannot be
                // cleared through this property.
                if (value == null || SelectedActivity == value) return;
                // The previous line's start and end labels are hidden before the new selection's
                // are shown, so only one line shows its labels.
                if (SelectedActivity != null && Lines.ContainsKey(SelectedActivity))
                {
                    Lines[SelectedActivity].Rotula.Visibility = Visibility.Hidden;
                    Lines[SelectedActivity].RotulaE.Visibility = Visibility.Hidden;
                }

                selectedActivity = value;
                if (Lines.ContainsKey(selectedActivity))
                {
                    Lines[selectedActivity].Rotula.Visibility = Visibility.Visible;
                    Lines[selectedActivity].RotulaE.Visibility = Visibility.Visible;
                }

                // Runs even when the new activity has no line, so the expander and highlighting
                // still follow the selection.
                SelectActivity(selectedActivity);
            }
        }

        #endregion
        /// <summary>
        /// Sets up the fixed overlays once. The marker lines and the expander get the maximum
        /// Z-index so they stay above activity lines, and the deadline band sits below them.
        /// MouseMove and MouseUp are hooked on the whole canvas, not on the expander, so a drag
        /// keeps tracking after the pointer leaves the small handle.
        /// </summary>
        public LOB()
        {

            InitializeComponent();

            Lines = new Dictionary<Activity, LOBLine>();
            // Marcas Utiles
            cv_lob.Children.Add(ProjectStartLine);
            Panel.SetZIndex(ProjectStartLine, int.MaxValue);

            cv_lob.Children.Add(TodayLine);
            Panel.SetZIndex(TodayLine, int.MaxValue);

            cv_lob.Children.Add(LastControlLine);
            Panel.SetZIndex(LastControlLine, int.MaxValue);

            cv_lob.Children.Add(Date4DLine);
            cv_lob.Children.Add(Date4DRec);
            // Boton Expander para resize
            LOBExpander = new Image();
            // The handle is a 15.4-pixel square image with its own ScaleTransform, which zoom
            // divides so the handle keeps its on-screen width.
            LOBExpander.Source = new BitmapImage(new Uri("pack://application:,,,/Lanravio;component/img/turn-signals.png"));
            LOBExpander.Width = LOBExpander.Height = 15.4;
            LOBExpander.RenderTransform = new ScaleTransform();
            Panel.SetZIndex(LOBExpander, int.MaxValue);
            cv_lob.Children.Add(LOBExpander);
            LOBExpander.MouseDown += LOBExpander_MouseDown;
            cv_lob.MouseMove += Canvas_MouseMove;
            cv_lob.MouseUp += LOBExpander_MouseUp;


            // Yellow box that shows the projected duration during a drag, hidden until
            // LOBExpander_MouseDown.
            ToolTipDuration = new ToolTipDuration();
            Panel.SetZIndex(ToolTipDuration, int.MaxValue);
            cv_lob.Children.Add(ToolTipDuration);
            ToolTipDuration.Background = Brushes.Yellow;
            ToolTipDuration.Opacity = 0.7;
            ToolTipDuration.BorderBrush = Brushes.Black;
            ToolTipDuration.BorderThickness = new Thickness(0.5);
            ToolTipDuration.Visibility = Visibility.Hidden;
            DeadLine = new Rectangle()
            {
                Fill = Brushes.Red,
                Opacity = 0.1
            };
            cv_lob.Children.Add(DeadLine);
            Panel.SetZIndex(DeadLine, -1);

        }



        /// <summary>
        /// Attached to the ScrollViewer's KeyUp in SetDimnesions. Up and Down move the selected
        /// line's label by one position; other keys, or no line for the selection, return without
        /// redrawing.
        /// </summary>
        private void Cv_lob_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up && Lines.ContainsKey(SelectedActivity))
            {
                Lines[SelectedActivity].MoveRotulaDelta(1);

            }
            else if (e.Key == Key.Down && Lines.ContainsKey(SelectedActivity))
            {
                Lines[SelectedActivity].MoveRotulaDelta(-1);
            }
            else return;
            // The line is rebuilt with the new label position, then given the selected look again:
            // thickness 5 while under 100% executed, 2 once complete, plus a bold legend.
            UpdateLine(Lines[SelectedActivity]);
            Lines[SelectedActivity].StrokeThickness = Lines[SelectedActivity].Activity.Tpcexecuted < 100 ? 5 : 2;
            Lines[SelectedActivity].Leyenda.FontWeight = FontWeights.Bold;
        }

        #region Methods
        /// <summary>
        /// Binds a project and draws its calendar and level bands. The order matters: LOBLevels
        /// must exist before UpdatePanel and the marker setters, which read it and the calendar
        /// start. ProjectionLine is added with Lines.Add, which throws on a duplicate key, so
        /// rebinding needs Desvincular first to clear Lines.
        /// </summary>
        public void SetProject(Proyect Project)
        {
            this.Project = Project;
            gantt_calendar.DrawCalendar(Project.ProjectStart);
            LOBLevels = new LOBLevels(Project.Levels);
            LOBLevels.Top = LOBLevels.Left = 0;
            cv_lob.Children.Add(LOBLevels);
            for (int i = 0; i < Project.Levels.Count; i++)
            {
                // Every existing level reports property changes here; Levels_CollectionChanged
                // keeps levels added or removed later in step.
                Project.Levels[i].LevelPropertyChanged += new DLevel.LevelPropertyChangedHandler(LevelPropertyChanged);
            }
            Project.Levels.CollectionChanged += Levels_CollectionChanged;

            DeltaCalendar = (int)(Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays;
            // The calendar is 22 pixels per day, so the panel scrolls to the project start day.
            horizontalOffset = DeltaCalendar * 22;
            if (ParentScrollViewer != null)
            {
                ParentScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                // The level bands are shifted by the scroll offset times the inverse zoom, so they
                // stay pinned to the left of the visible area.
                LOBLevels.Left = ParentScrollViewer.HorizontalOffset * scaleTransform.ScaleX;
            }
            LOBLevels.ResetLevels();
            LOBLevels.RenderTransform = scaleTransform;
            // Projection Line
            DummyAct = new Activity
            {
                Id = "LOB_dummy",
                Visible = true
            };
            ProjectionLine.Activity = DummyAct;
            Lines.Add(DummyAct, ProjectionLine);
            cv_lob.Children.Add(ProjectionLine);

            Panel.SetZIndex(ProjectionLine, int.MaxValue);
            ProjectionLine.StrokeThickness = 2;
            ProjectionLine.StrokeDashArray = new DoubleCollection { 1 };

            // Repositions every line, then draws the marker lines for today, the project start and
            // the last control.
            UpdatePanel();
            SetTodayLine(DateTime.Today);
            SetProjectStartLine();
            SetLastControlLine();

        }
        /// <summary>
        /// Adds and removes the level property handler for levels entering or leaving the
        /// collection, so removed levels stop reaching LevelPropertyChanged. For every action,
        /// including replace or reset, levels are re-sorted and the bands and lines redrawn.
        /// </summary>
        private void Levels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (object item in e.NewItems)
                    ((DLevel)item).LevelPropertyChanged += new DLevel.LevelPropertyChangedHandler(LevelPropertyChanged);
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (object item in e.OldItems)
                    ((DLevel)item).LevelPropertyChanged -= new DLevel.LevelPropertyChangedHandler(LevelPropertyChanged);
            }
            Project.SortLevels();
            LOBLevels.ResetLevels();
            UpdatePanel();
        }
        /// <summary>
        /// Redraws every line against the current canvas height and level scale. With ComputeLevels
        /// true, each activity's process levels are recomputed first. It does nothing before a
        /// project is bound or while Variables.IsProcessing_IFC is set.
        /// </summary>
        public void UpdatePanel(bool ComputeLevels = false)
        {
            if (Project == null) return;
            if (Variables.IsProcessing_IFC) return;

            // Band sizes come from the canvas height and the calendar width, so this runs before
            // lines are laid out on them.
            LOBLevels.UpdateSize(cv_lob.ActualHeight, gantt_calendar.ActualWidth);
            // Lines to drop are collected first, because removing from the dictionary inside the
            // foreach would break the enumeration.
            List<LOBLine> ToRemove = new List<LOBLine>();
            foreach (KeyValuePair<Activity, LOBLine> item in Lines)
            {
                // Si no es una subActivity 
                if (ComputeLevels)
                    item.Key.UpdateProcessLevels(true);
                // Lines whose activity is no longer final are taken off the panel instead of being
                // redrawn.
                if (!item.Key.IsFinal)
                {
                    ToRemove.Add(item.Value);
                    continue;
                }
                UpdateLine(item.Value);
            }

            for (int i = 0; i < ToRemove.Count; i++)
                RemoveActivity(ToRemove[i]);

            // Re-applies highlighting and the expander position for the selection, since the line
            // geometry may have moved.
            if (SelectedActivity != null && Lines.ContainsKey(SelectedActivity))
                UpdateSelectionBackground(Lines[SelectedActivity]);

            UpdateDeadLine();

            // Any open drag preview is hidden after a full redraw.
            ProjectionLine.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Places a line by its start date and rebuilds its shape from the canvas height and the
        /// level bands' LevelConstant and LevelMin. For example, an activity starting 12 days after
        /// the calendar start gets Left = 264. The legend shows the activity id only while
        /// Variables.ShowLeyends is on.
        /// </summary>
        public void UpdateLine(LOBLine Line)
        {
            int startIndex = (int)(Line.Activity.StartDate - gantt_calendar.CaledarStartDate).TotalDays;
            Line.Left = startIndex * 22;
            Line.UpdateLine(cv_lob.ActualHeight, LOBLevels.LevelConstant, LOBLevels.LevelMin);
            Line.InvalidateVisual();
            Line.Rotula.InvalidateVisual();
            Line.Leyenda.Text = Variables.ShowLeyends ? Line.Activity.Id : "";
        }
        /// <summary>
        /// Sizes the panel from the hosting ScrollViewer, sets 5% top and bottom margins, redraws
        /// and scrolls back to horizontalOffset. It does nothing while no activity is selected,
        /// which also leaves isloaded false. For example, a viewer 600 pixels high gives margins of
        /// 30.
        /// </summary>
        public void SetDimnesions(ScrollViewer ScrollViewer)
        {
            if (SelectedActivity == null) return;
            PanelWidth = ScrollViewer.ActualWidth;
            PanelHeight = ScrollViewer.ActualHeight;
            Variables.MargenSupLOB = 0.05 * PanelHeight;
            Variables.MargenInfLOB = 0.05 * PanelHeight;
            PanelTop = gantt_calendar.ActualHeight;
            UpdatePanel();

            if (Lines.ContainsKey(SelectedActivity))
                Canvas.SetTop(LOBExpander, Lines[SelectedActivity].EndPoint.Y - 1.2 * LOBExpander.Height);
            if (ParentScrollViewer == null)
            {
                ScrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
                ScrollViewer.KeyUp += Cv_lob_KeyDown;
            }
            ParentScrollViewer = ScrollViewer;
            // A newly attached viewer is scrolled to the stored offset, because it knows nothing
            // about the panel's earlier position.
            ParentScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
            SetTodayLine(DateTime.Today);
            SetProjectStartLine();
            SetLastControlLine();
            // The 4D date marker spans the full canvas height.
            Date4DLine.Y2 = cv_lob.ActualHeight;
            Date4DRec.Height = cv_lob.ActualHeight;
            isloaded = true;
        }

        /// <summary>
        /// Only horizontal scrolling moves the level bands; vertical changes are ignored.
        /// </summary>
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.HorizontalChange != 0)
            {
                LOBLevels.Left = ParentScrollViewer.HorizontalOffset * scaleTransform.ScaleX;
            }
        }

        /// <summary>
        /// Styles the panel for a new selection: the expander shows only for final activities, and
        /// the line is highlighted when it is in Lines. When it has no line, highlighting is
        /// refreshed with no line, so the expander keeps its old position. It does nothing while
        /// Lines is empty.
        /// </summary>
        public void SelectActivity(Activity NewSelection)
        {
            if (Lines.Count == 0) return;
            SelColor = NewSelection.Color;
            LOBExpander.Visibility = NewSelection == null || !NewSelection.IsFinal ? Visibility.Hidden : Visibility.Visible;
            if (NewSelection.IsFinal && Lines.ContainsKey(NewSelection))
            {
                LOBLine item = Lines[NewSelection];
                UpdateSelectionBackground(item, true);
            }
            else UpdateSelectionBackground(null, true);
            ProjectionLine.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Recomputes process levels for an activity that has a line, then redraws and
        /// re-highlights it; activities without a line are ignored.
        /// </summary>
        public void UpdateActivity(Activity Activity)
        {
            if (Lines.ContainsKey(Activity))
            {
                Activity.UpdateProcessLevels();
                UpdateLine(Lines[Activity]);
                UpdateSelectionBackground(Lines[Activity]);
                // Reads the color of the selected activity, not the updated one, when one is
                // selected.
                if (SelectedActivity != null) SelColor = SelectedActivity.Color;
            }
        }
        /// <summary>
        /// Line thickness depends on whether the activity is in Variables.ChildSelectedActivities
        /// and whether it is finished. Selected children get 6 (2 when 100% executed) and a bold
        /// legend; others get 3 (or 1) and normal weight. When a line is given, the expander moves
        /// to its end and follows its activity's visibility, as do its labels.
        /// </summary>
        public void UpdateSelectionBackground(LOBLine Line, bool Selection = false)
        {
            // Se colocan las lienas en su posición y tamaño, además de pintarles el color
            foreach (KeyValuePair<Activity, LOBLine> item in Lines)
            {
                if (Variables.ChildSelectedActivities.Contains(item.Key))
                {
                    item.Value.StrokeThickness = item.Value.Activity.Tpcexecuted < 100 ? 6 : 2;
                    item.Value.Leyenda.FontWeight = FontWeights.Bold;
                }
                else
                {
                    item.Value.StrokeThickness = item.Value.Activity.Tpcexecuted < 100 ? 3 : 1;
                    item.Value.Leyenda.FontWeight = FontWeights.Normal;
                }
            }
            // Se coloca el Expander en su lugar y tamaño
            if (Line != null)
            {
                // The handle sits 1.2 times its own height above the line's end point.
                double ExpanderTop = Line.EndPoint.Y - 1.2 * LOBExpander.Height;
                // Horizontally it is inside the right edge of the line box, inset by its own width
                // plus twice AnchoLOB.
                double ExpanderLeft = Line.Left + Line.Width - LOBExpander.Width - 2 * Variables.AnchoLOB;
                Canvas.SetTop(LOBExpander, ExpanderTop);
                Canvas.SetLeft(LOBExpander, ExpanderLeft);
                LOBExpander.Visibility = Line.Activity.Visible ? Visibility.Visible : Visibility.Hidden;
                Line.Rotula.Visibility = Line.Activity.Visible ? Visibility.Visible : Visibility.Hidden;
                Line.RotulaE.Visibility = Line.Activity.Visible ? Visibility.Visible : Visibility.Hidden;
            }
        }
        /// <summary>
        /// A level name change only relabels the bands. A position change re-sorts the levels and
        /// redraws every line. Other properties are ignored.
        /// </summary>
        private void LevelPropertyChanged(DLevel Level, string Property)
        {
            if (Property == "Name")
            {
                LOBLevels.LevelPropertyChanged(Level, Property);
                return;
            }
            if (Property == "Position")
            {
                Project.SortLevels();
                UpdatePanel();
            }
        }
        /// <summary>
        /// Printing is refused without save permission: an expired trial and other licence states
        /// show different messages, and the licence is checked again before returning. Otherwise
        /// PrintEvent is raised with "LOB".
        /// </summary>
        public void ImprimirLOB()
        {
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                    MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                else
                    MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                MainWindow.ValidateLicense(false);
                return;
            }
            PrintEvent.Invoke("LOB");
        }
        /// <summary>
        /// First step of printing. The selection highlight is turned off, the expander visibility
        /// is saved, the grid is given the fixed print height and the marks and lines are laid out
        /// again for it. PrintEventComplete undoes these changes.
        /// </summary>
        public void PrintEventPrepare()
        {
            if (SelectedActivity != null && Lines.ContainsKey(SelectedActivity))
                Lines[SelectedActivity].SelectLine(false);

            prevExpanderVisibility = LOBExpander.Visibility;

            g_lob.Height = Variables.PrintLOBHeigth;
            g_lob.UpdateLayout();
            SetTodayLine(DateTime.Today);
            SetProjectStartLine();
            SetLastControlLine();
            UpdatePanel();

        }
        /// <summary>
        /// Current left offset of the level bands, that is, the scaled scroll position set by the
        /// scroll handlers.
        /// </summary>
        public double GetDeltaLevels() => LOBLevels.Left;
        /// <summary>
        /// Despues de ejecutar este método hay que llamar obligatoriamente a PrintEventComplete.
        /// </summary>
        /// <param name="GridWidth"></param>
        /// <param name="PrintWidth"></param>
        /// <param name="lobFile"></param>
        /// <param name="lobHeigth"></param>
        /// <param name="legendFile"></param>
        /// <param name="legendHeigth"></param>
        /// <param name="labelFile"></param>
        /// <param name="labelHeigth"></param>
        /// <param name="levelsFile"></param>
        public void PrintEventPrint(double GridWidth, double PrintWidth, out string lobFile, out double lobHeigth, out string legendFile, out double legendHeigth, out string labelFile, out double labelHeigth, out string levelsFile)
        {
            // The four XPS files are written to fixed names in the application data folder, so
            // each print overwrites the previous set.
            lobFile = Variables.AppDataFolder + "LobImage.xps";
            legendFile = Variables.AppDataFolder + "LobLegend.xps";
            labelFile = Variables.AppDataFolder + "LobLabel.xps";
            levelsFile = Variables.AppDataFolder + "LobBack.xps";

            try
            {
                // The handle is hidden so it does not appear in the printed images.
                LOBExpander.Visibility = Visibility.Hidden;

                // The level bands are written to their own file first. They are then hidden, and
                // stay hidden until PrintEventComplete shows them again.
                XpsDocument doc = new XpsDocument(levelsFile, FileAccess.Write);
                XpsDocument.CreateXpsDocumentWriter(doc).Write(LOBLevels);
                doc.Close();
                LOBLevels.Visibility = Visibility.Hidden;

                // The project finish date is recomputed before the chart image is written.
                Project.UpdateFinishDate();
                doc = new XpsDocument(lobFile, FileAccess.Write);
                XpsDocument.CreateXpsDocumentWriter(doc).Write(g_lob);
                doc.Close();


                Grid gridLegend = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };

                Canvas legendCanvas = new Canvas();
                // Legend entries get 159 pixels each, with at least one column. For example, a
                // print width of 500 gives 3 columns.
                int columns = Math.Max((int)PrintWidth / 159, 1);
                // Rows are the entry count divided by columns, rounded up. For example, 7 entries
                // in 3 columns need 3 rows.
                int rows = Lines.Count / columns + (Lines.Count % columns > 0 ? 1 : 0);

                for (int i = 0; i < columns; i++) gridLegend.ColumnDefinitions.Add(new ColumnDefinition());
                for (int i = 0; i < rows; i++) gridLegend.RowDefinitions.Add(new RowDefinition());

                int index = 0;
                Thickness thin = new Thickness(1);
                Thickness margin = new Thickness(22, 11, 0, 0);
                Thickness marginText = new Thickness(10, 0, 0, 0);
                foreach (Activity key in Lines.Keys)
                {
                    TextBlock legend = new TextBlock
                    {
                        Text = key.Id,
                        VerticalAlignment = VerticalAlignment.Center,
                        Width = 100,
                        Margin = marginText,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };

                    // Each entry is a 22-pixel swatch in the activity's brush beside its id,
                    // trimmed to 100 pixels with an ellipsis.
                    Rectangle clr = new Rectangle
                    {
                        Height = 22,
                        Width = 22,
                        Fill = key.Brush
                    };


                    StackPanel sp = new StackPanel
                    {
                        Orientation = Orientation.Horizontal
                    };
                    sp.Children.Add(clr);
                    sp.Children.Add(legend);

                    Border brd = new Border
                    {
                        BorderThickness = thin,
                        BorderBrush = Brushes.Black,
                        Child = sp,
                        Margin = margin,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };

                    // Entries fill the grid row by row. With 3 columns, entry 4 lands in row 1,
                    // column 1.
                    Grid.SetRow(brd, index / columns);
                    Grid.SetColumn(brd, index % columns);
                    gridLegend.Children.Add(brd);
                    index++;
                }

                // The grid is arranged by hand because it is never shown on screen, giving it a
                // real size to print. Each row gets 1.5 times 22 pixels.
                gridLegend.Arrange(new Rect(new Size(PrintWidth + GridWidth, rows * 22 * 1.5)));
                legendCanvas.Children.Add(gridLegend);

                doc = new XpsDocument(legendFile, FileAccess.Write);
                XpsDocument.CreateXpsDocumentWriter(doc).Write(legendCanvas);
                doc.Close();


                // Label 
                Canvas fakeCanvasLabel = new Canvas();
                // The label image is a white rectangle as wide as the grid column.
                Rectangle WhiteBackGround = new Rectangle
                {
                    Height = ActualHeight + 34,
                    Width = GridWidth,
                    Fill = Brushes.White
                };

                fakeCanvasLabel.Children.Add(WhiteBackGround);

                // The returned heights tell the caller how tall each printed part is: 68 for the
                // label, the control's actual height for the chart, and the legend grid plus 34
                // and 33 pixels.
                labelHeigth = 68;
                lobHeigth = ActualHeight;

                legendHeigth = gridLegend.ActualHeight + 34 + 33;
                fakeCanvasLabel.Arrange(new Rect(new Size(GridWidth, labelHeigth)));
                using (doc = new XpsDocument(labelFile, FileAccess.Write))
                {
                    XpsDocument.CreateXpsDocumentWriter(doc).Write(fakeCanvasLabel);
                    doc.Close();
                }
            }
            catch (Exception e)
            {
                // On failure the error text is shown and all three heights are set to 0. The file
                // paths are still returned.
                MessageBox.Show(e.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                lobHeigth = legendHeigth = labelHeigth = 0;
            }

        }
        /// <summary>
        /// Last step of printing. The grid height goes back to automatic sizing, the marks and
        /// lines are laid out for the screen again, and the expander, the selection highlight and
        /// the level bands are restored.
        /// </summary>
        public void PrintEventComplete()
        {
            g_lob.Height = double.NaN;
            g_lob.UpdateLayout();


            SetTodayLine(DateTime.Today);
            SetProjectStartLine();
            SetLastControlLine();
            UpdatePanel();
            LOBExpander.Visibility = prevExpanderVisibility;
            if (SelectedActivity != null && Lines.ContainsKey(SelectedActivity))
                Lines[SelectedActivity].SelectLine(true);
            LOBLevels.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Lets the user pick a JPEG or PNG, stores it on the project and shows it through the path
        /// the project keeps.
        /// </summary>
        public void AbrirImagen()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                Filter = "All supported graphics|*.jpg;*.jpeg;*.png" +
                         "|JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg" +
                         "|Portable Network Graphic (*.png)|*.png",
                RestoreDirectory = true
            };
            // Do not move the Dialog action to a new Thread, it is handled by the UI thread alone.
            if (openFileDialog.ShowDialog() == true)
            {
                // The background is applied from Project.BackGroundImagePath after the project has
                // stored the chosen file.
                Project.SetBackgroundImage(openFileDialog.FileName);
                SetBackground(Project.BackGroundImagePath);
            }
        }

        /// <summary>
        /// Shows an image at half opacity behind the level bands. Null, empty or missing paths are
        /// ignored, so an old background stays.
        /// </summary>
        public void SetBackground(string Path)
        {
            if (Path == null || Path == "" || !File.Exists(Path)) return;

            ImageBrush backGround = new ImageBrush()
            {
                Opacity = 0.5
            };
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not left open.
            // IgnoreImageCache re-reads a file replaced at the same path.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmapImage.UriSource = new Uri(Path);
            bitmapImage.EndInit();

            backGround.ImageSource = bitmapImage;

            // The bands receive the brush together with the bitmap's height and width.
            LOBLevels.SetSectionImage(backGround, bitmapImage.Height, bitmapImage.Width);
        }
        #endregion

        #region Methods - Handlers
        /// <summary>
        /// Clicking a line only raises SelectedActivityEvent; the selection itself changes when a
        /// listener sets SelectedActivity.
        /// </summary>
        private void LOBLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LOBLine Line = (LOBLine)sender;
            SelectedActivityEvent.Invoke(Line.Activity);
        }

        /// <summary>
        /// With Ctrl held, or when Forced is true, one wheel step zooms the calendar in (Delta of 0
        /// or more) or out by a fixed factor. With Shift held, Delta scrolls sideways instead.
        /// Nothing happens before SetDimnesions has set PanelHeight.
        /// </summary>
        public void ZoomMouseWheel(double Delta, bool Forced = false)
        {
            if (PanelHeight == 0) return;
            if ((Keyboard.IsKeyDown(Key.LeftCtrl) | Keyboard.IsKeyDown(Key.RightCtrl)) | Forced)
            {
                Matrix matrix = cTransform.Matrix;
                double Scale = Delta >= 0 ? 1.1 : 0.9090909090909091;
                // Zooming in is allowed only while the current horizontal scale M11 is below 1,
                // and zooming out only while the result stays at or above the lower bound. For
                // example, from M11 = 0.95 one step in gives 1.045, and further steps in are
                // refused.
                if ((Scale < 1 || matrix.M11 < 1) && matrix.M11 * Scale >= 0.1486436280241437)
                {
                    gantt_calendar.Resize(matrix.M11 * Scale);
                    cv_lob.Width = gantt_calendar.Length;
                    Width = gantt_calendar.Length;
                    // The canvas transform gets the factor on X only, while the level bands, the
                    // selected labels, the tooltip and the handle are divided by it. This keeps
                    // their on-screen width constant.
                    matrix.ScaleAtPrepend(Scale, 1, 0, 0);
                    cTransform.Matrix = matrix;
                    double DesiredScale = scaleTransform.ScaleX /= Scale;
                    LOBLevels.RenderTransform = scaleTransform;
                    if (SelectedActivity != null && Lines.ContainsKey(SelectedActivity))
                    {
                        // Se escala Leyenda o rotulocirculo
                        ((ScaleTransform)Lines[SelectedActivity].Rotula.RenderTransform).ScaleX /= Scale;
                        ((ScaleTransform)Lines[SelectedActivity].RotulaE.RenderTransform).ScaleX /= Scale;
                    }

                    // Each line receives the inverse scale so its own drawing compensates for the
                    // stretched canvas.
                    foreach (LOBLine line in Lines.Values)
                    {
                        line.Scale = DesiredScale;
                        line.InvalidateVisual();
                    }
                    // Se escala la duración
                    ((ScaleTransform)ToolTipDuration.RenderTransform).ScaleX /= Scale;
                    // Se escala Expander
                    ((ScaleTransform)LOBExpander.RenderTransform).ScaleX /= Scale;

                    // The offset is multiplied by the factor so the same day stays in view. For
                    // example, 1000 becomes 1100 when zooming in by 1.1. Negative values clamp to
                    // 0.
                    horizontalOffset += horizontalOffset * (Scale - 1);
                    if (horizontalOffset < 0)
                        horizontalOffset = 0;
                    ParentScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                }
            }
            else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                // Horizontal scroll by the wheel delta, clamped at the left edge.
                horizontalOffset -= Delta;
                if (horizontalOffset < 0)
                    horizontalOffset = 0;
                ParentScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
            }
        }
        /// <summary>
        /// Applies a single scale factor the same way as a wheel zoom, but only while the overlays
        /// are still unscaled (ScaleX exactly 1). It then appends zero days to the calendar after
        /// resizing it.
        /// </summary>
        public void Scale(double Scale)
        {
            Matrix matrix = cTransform.Matrix;
            if (matrix.M11 * Scale >= 0.1486436280241437 && scaleTransform.ScaleX == 1)
            {
                gantt_calendar.Resize(Scale);
                gantt_calendar.AppendDays(0);
                cv_lob.Width = gantt_calendar.Length;
                Width = gantt_calendar.Length;
                matrix.ScaleAtPrepend(Scale, 1, 0, 0);
                cTransform.Matrix = matrix;
                double DesiredScale = scaleTransform.ScaleX /= Scale;
                LOBLevels.RenderTransform = scaleTransform;
                if (SelectedActivity != null && Lines.ContainsKey(SelectedActivity))
                {
                    // Se escala Leyenda o rotulocirculo
                    ((ScaleTransform)Lines[SelectedActivity].Rotula.RenderTransform).ScaleX /= Scale;
                    ((ScaleTransform)Lines[SelectedActivity].RotulaE.RenderTransform).ScaleX /= Scale;
                }

                foreach (LOBLine line in Lines.Values)
                {
                    line.Scale = DesiredScale;
                    line.InvalidateVisual();
                }
                // Se escala la duración
                ((ScaleTransform)ToolTipDuration.RenderTransform).ScaleX /= Scale;
                // Se escala Expander
                ((ScaleTransform)LOBExpander.RenderTransform).ScaleX /= Scale;

                horizontalOffset += horizontalOffset * (Scale - 1);
                if (horizontalOffset < 0)
                    horizontalOffset = 0;
                ParentScrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
            }
        }

        /// <summary>
        /// Grows the calendar by Appended days when the project start lies on or after the calendar
        /// start and less than 100 days into it. Otherwise it redraws the calendar from the project
        /// start plus 30 days for the project's length, then re-derives the offset and marker
        /// lines. The panel and canvas width become the returned day count times 22.
        /// </summary>
        public void UpdateCalendarSize(int Appended)
        {
            int width;
            // Keeping the current calendar avoids moving the view; redrawing resets
            // horizontalOffset to the project start.
            if (Project.ProjectStart >= gantt_calendar.CaledarStartDate && (Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays < 100)
            {
                width = gantt_calendar.AppendDays(Appended);
            }
            else
            {
                width = gantt_calendar.DrawCalendar(Project.ProjectStart.AddDays(30), (int)(Project.ProjectFinish - Project.ProjectStart).TotalDays);
                DeltaCalendar = (int)(Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays;
                SetTodayLine(DateTime.Today);
                SetProjectStartLine();
                SetLastControlLine();
                horizontalOffset = DeltaCalendar * 22;
                if (ParentScrollViewer != null)
                {
                    ParentScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                    LOBLevels.Left = ParentScrollViewer.HorizontalOffset * scaleTransform.ScaleX;

                }
            }

            // For example, a width of 400 days gives a panel and canvas 8800 pixels wide.
            Width = width * 22;
            cv_lob.Width = width * 22;
        }
        public void AdjustCanvasSize()
        {
            Width = gantt_calendar.Length;
        }
        /// <summary>
        /// Stores the viewer's current offset so later redraws and zooms keep it; ignored while no
        /// viewer is attached.
        /// </summary>
        public void AddHorizontalDeltaScroll()
        {
            if (ParentScrollViewer == null) return;
            horizontalOffset = ParentScrollViewer.HorizontalOffset;
        }
        /// <summary>
        /// Takes every line off the canvas and clears Lines. Lines are removed with FromCollection
        /// false because the foreach is still enumerating the dictionary. It does nothing while no
        /// project is bound.
        /// </summary>
        public void Desvincular()
        {
            if (Project != null)
            {                // Se eliminan todas las líneas del panel LOB
                foreach (LOBLine line in Lines.Values)
                {
                    RemoveActivity(line, false);
                }
                Lines.Clear();
                cv_lob.Children.Remove(LOBLevels);
            }
        }
        /// <summary>
        /// Scrolls to an absolute offset. With showArrow, the green line is drawn at offset + 88
        /// and the yellow day box at offset + 66; otherwise both are hidden.
        /// </summary>
        public void GoTo(double Offset, bool showArrow = false)
        {
            horizontalOffset = Offset;
            if (ParentScrollViewer != null) ParentScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
            Date4DLine.Visibility = showArrow ? Visibility.Visible : Visibility.Hidden;
            Date4DRec.Visibility = showArrow ? Visibility.Visible : Visibility.Hidden;
            if (showArrow)
            {
                Date4DLine.X1 = Date4DLine.X2 = horizontalOffset + 88;
                Canvas.SetLeft(Date4DRec, horizontalOffset + 66);
            }
        }

        /// <summary>
        /// Puts a red vertical line at the given date's day boundary. For example, a date 45 days
        /// after the calendar start gives x = 990.
        /// </summary>
        public void SetTodayLine(DateTime Date)
        {
            int Today = (int)(Date - gantt_calendar.CaledarStartDate).TotalDays;
            TodayLine.X1 = Today * 22;
            TodayLine.Y1 = 0;
            TodayLine.X2 = Today * 22;
            TodayLine.Y2 = cv_lob.ActualHeight;
            TodayLine.Stroke = Brushes.Red;
            TodayLine.StrokeThickness = 3;
            TodayLine.ToolTip = Lanravio.Properties.Resources.Today;
        }
        /// <summary>
        /// Orange line at the project start day, computed the same way as the today line.
        /// </summary>
        public void SetProjectStartLine()
        {
            int ProjectStart = (int)(Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays;
            ProjectStartLine.X1 = ProjectStart * 22;
            ProjectStartLine.Y1 = 0;
            ProjectStartLine.X2 = ProjectStart * 22;
            ProjectStartLine.Y2 = cv_lob.ActualHeight;
            ProjectStartLine.Stroke = Brushes.Orange;
            ProjectStartLine.StrokeThickness = 3;
            ProjectStartLine.ToolTip = Lanravio.Properties.Resources.Start_Project;
        }
        /// <summary>
        /// Finds the latest control date, keeping the first one found when dates tie. The line is
        /// hidden when the project has no controls.
        /// </summary>
        public void SetLastControlLine()
        {
            DateTime GreatestDate = DateTime.MinValue;
            string Name = "";
            for (int i = 0; i < Project.Controls.Count; i++)
            {
                if (Project.Controls[i].Date <= GreatestDate) continue;
                GreatestDate = Project.Controls[i].Date;
                Name = Project.Controls[i].Name;
            }
            if (GreatestDate != DateTime.MinValue)
            {
                // One day is added so the line marks the end of the control day, plus one pixel.
                // For example, a control 20 days after the calendar start gives x = 463.
                int LastControl = (int)(GreatestDate - gantt_calendar.CaledarStartDate).TotalDays + 1;
                LastControlLine.X1 = LastControl * 22 + 1;
                LastControlLine.Y1 = 0;
                LastControlLine.X2 = LastControl * 22 + 1;
                LastControlLine.Y2 = cv_lob.ActualHeight;
                LastControlLine.Visibility = Visibility.Visible;
                LastControlLine.ToolTip = Lanravio.Properties.Resources.Last_Control + " (" + Name + ") - " + GreatestDate.ToShortDateString();
            }
            else LastControlLine.Visibility = Visibility.Hidden;
        }
        #endregion

        #region Methods - Lines
        /// <summary>
        /// Adds a line for a final activity that is not a sub-activity and is not already shown.
        /// Its labels and legend are added to the canvas next to it, and its labels are raised
        /// above other content.
        /// </summary>
        public void AddActivity(Activity Activity)
        {
            if (Lines.ContainsKey(Activity) || !Activity.IsFinal || Activity.IsSubActivity) return;
            LOBLine temp = new LOBLine(Activity);
            temp.MouseDown += LOBLine_MouseDown;
            Lines.Add(Activity, temp);
            cv_lob.Children.Add(temp);
            cv_lob.Children.Add(temp.Rotula);
            cv_lob.Children.Add(temp.RotulaE);
            cv_lob.Children.Add(temp.Leyenda);
            // Se enfoca el Rotulo sobre
            Panel.SetZIndex(temp.Rotula, int.MaxValue);
            Panel.SetZIndex(temp.RotulaE, int.MaxValue);
            UpdateLine(temp);
        }

        /// <summary>
        /// Elimina un activity de las lineas en la pantalla
        /// </summary>
        /// <param name="Activity"></param>
        public void RemoveActivity(Activity Activity)
        {
            // Activities without a line are ignored.
            if (!Lines.ContainsKey(Activity)) return;

            LOBLine temp = Lines[Activity];
            RemoveActivity(temp);
        }
        /// <summary>
        /// Drops lines whose activity is no longer in the project's full activity list. They are
        /// collected first so the dictionary is not modified while it is enumerated.
        /// </summary>
        public void RemoveEmptyLines()
        {
            List<LOBLine> ToRemove = new List<LOBLine>();
            foreach (KeyValuePair<Activity, LOBLine> pair in Lines)
            {
                Activity activity = pair.Key;
                if (!Project.AllActivites.Contains(activity))
                {
                    var Line = Lines[activity];
                    ToRemove.Add(Line);
                }
            }
            for (int i = 0; i < ToRemove.Count; i++)
                RemoveActivity(ToRemove[i]);
        }
        /// <summary>
        /// Detaches the click handler and removes the line with its labels and legend from the
        /// canvas. FromCollection false leaves the Lines entry for callers that are enumerating
        /// Lines.
        /// </summary>
        public void RemoveActivity(LOBLine Line, bool FromCollection = true)
        {
            Line.MouseDown -= LOBLine_MouseDown;
            if (FromCollection) Lines.Remove(Line.Activity);
            cv_lob.Children.Remove(Line);
            cv_lob.Children.Remove(Line.Rotula);
            cv_lob.Children.Remove(Line.RotulaE);
            cv_lob.Children.Remove(Line.Leyenda);
        }
        #endregion

        #region Methods - Resize

        /// <summary>
        /// Permite mover la activity seleccionada desde la LOB
        /// </summary>
        private void LOBExpander_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Starts a resize drag on the selected activity. DummyAct gets the selected activity's
            // scheduling settings and a red colour, and ProjectionLine is re-added if Lines lost
            // it. The predecessors coming from outside are copied onto the dummy so the preview is
            // scheduled like the real activity. Drag reference points are then recorded, and the
            // move handler runs once to draw the first preview.
            ActualMode = Mode.Resize;

            DummyAct.Learning = SelectedActivity.Learning;
            DummyAct.LevelIncreaseType = SelectedActivity.LevelIncreaseType;
            DummyAct.Calendar = SelectedActivity.Calendar;
            DummyAct.Fromlevel = SelectedActivity.Fromlevel;
            DummyAct.forcedStart = SelectedActivity.forcedStart;
            DummyAct.Continuous = SelectedActivity.Continuous;
            DummyAct.IsProcess = SelectedActivity.IsProcess;
            DummyAct.Repeats = SelectedActivity.Repeats;
            // The dummy is drawn in red.
            DummyAct.Color = Color.FromRgb(254, 0, 0);

            // Covers the case where the projection line was dropped from Lines, for example by
            // UpdatePanel or Desvincular.
            if (!Lines.ContainsKey(DummyAct))
            {
                Lines.Add(DummyAct, ProjectionLine);
                cv_lob.Children.Add(ProjectionLine);

                Panel.SetZIndex(ProjectionLine, int.MaxValue);
                ProjectionLine.StrokeThickness = 2;
                ProjectionLine.StrokeDashArray = new DoubleCollection { 1 };
            }
            ProjectionLine.Activity = DummyAct;
            ProjectionLine.Visibility = Visibility.Visible;

            if (SelectedActivity.IsProcess)
            {
                // Durations and dates are copied for all sub-activities except the last, then the
                // dummy's process data and indexes are rebuilt.
                for (int i = 0; i < SelectedActivity.SubActivities.Count - 1; i++)
                {
                    DummyAct.GetSubActivity(i).Duration = SelectedActivity.GetSubActivity(i).Duration;
                    DummyAct.GetSubActivity(i).StartDate = SelectedActivity.GetSubActivity(i).StartDate;
                    DummyAct.GetSubActivity(i).FinishDate = SelectedActivity.GetSubActivity(i).FinishDate;
                }

                DummyAct.UpdateProcess();
                DummyAct.UpdateProcessIndex();

                //Create the predecessors for the subactivities
                for (int i = 0; i < DummyAct.SubActivities.Count; i++)
                {
                    // Each dummy sub-activity takes its level from the matching real one, and its
                    // predecessors are mirrored below.
                    Activity subact = DummyAct.GetSubActivity(i);
                    subact.Fromlevel = SelectedActivity.GetSubActivity(i).Fromlevel;
                    foreach (Relation relation in SelectedActivity.GetSubActivity(i).Predeccessors)
                    {
                        Activity temp = relation.FromActivity;
                        Activity fromSubActivity = relation.ToActivity;
                        // The relation's ToActivity is the real sub-activity that owns it; its
                        // index picks the matching dummy sub-activity.
                        Activity toSubActivity = DummyAct.GetSubActivity(SelectedActivity.GetSubActIndex(fromSubActivity));
                        // Only relations whose source is in a different process are copied; links
                        // between sub-activities of the same process are not copied onto the
                        // dummy.
                        if (temp.ParentProcess != relation.ToActivity.ParentProcess)
                        {
                            // The copy keeps the type, progress, work, sub-activity links and
                            // delay of the original, with IsMax set to true.
                            Relation newRelation = new Relation(temp, toSubActivity, relation.Type
                            , relation.progressFromActivity, relation.progressToActivity)
                            {
                                IsMax = true,
                                ProgressFromActivity = relation.ProgressFromActivity,
                                ProgressToActivity = relation.ProgressToActivity,
                                WorkFromActivity = relation.WorkFromActivity,
                                WorkToActivity = relation.WorkToActivity,
                                FromSubActivity = relation.FromSubActivity,
                                ToSubActivity = relation.ToSubActivity,
                                Delay = relation.Delay
                            };
                            subact.AddPredeccessor(newRelation);
                        }
                    }
                }
            }
            else
            {
                // For a non-process activity, every predecessor relation is copied onto the dummy
                // with IsMax set to true.
                foreach (Relation relation in SelectedActivity.Predeccessors)
                {
                    Activity temp = relation.FromActivity;
                    Activity temp2 = DummyAct;
                    Relation newRelation = new Relation(temp, temp2, relation.Type
                        , relation.progressFromActivity, relation.progressToActivity)
                    {
                        IsMax = true,
                        ProgressFromActivity = relation.ProgressFromActivity,
                        ProgressToActivity = relation.ProgressToActivity,
                        WorkFromActivity = relation.WorkFromActivity,
                        WorkToActivity = relation.WorkToActivity,
                        FromSubActivity = relation.FromSubActivity,
                        ToSubActivity = relation.ToSubActivity,
                        Delay = relation.Delay
                    };

                    DummyAct.AddPredeccessor(newRelation);
                }
            }
            LOBLine Line = Lines[SelectedActivity];
            // Non-process drags measure from the centre of the line's start label.
            InicioActividasPosition = Canvas.GetLeft(Line.Rotula) + Line.Rotula.Width / 2;
            // Process drags measure from the line's end, less twice AnchoLOB.
            LastPoint = Line.EndPoint.X + Line.Left - 2 * Variables.AnchoLOB;
            ToolTipDuration.Visibility = Visibility.Visible;

            // The label position on the line selects the first sub-activity the drag resizes. For
            // example, durations 3, 4, 5, 5 with StartingIndex 2 give DurationSum 7 and
            // FirstDuration 5.
            StartingIndex = Line.PosicionRotula;
            DurationSum = 0;
            FirstDuration = 0;
            int temporalIndex = 0;
            foreach (Activity sub in SelectedActivity.SubActivities)
            {
                if (temporalIndex >= StartingIndex)
                {
                    if (FirstDuration == 0)
                        FirstDuration = sub.Duration;
                }
                else DurationSum += sub.Duration;
                temporalIndex++;
            }
            // Draws the first preview at the pointer's current position.
            Canvas_MouseMove(sender, e);
        }

        /// <summary>
        /// Traslada la activity a la posición seleccionada con el mouse
        /// </summary>
        private void LOBExpander_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Bound to MouseUp on the whole canvas, so any release outside a drag only hides the
            // preview.
            if (ActualMode != Mode.Resize){
                ProjectionLine.Visibility = Visibility.Hidden;
                return;
            }

            try
            {
                // Shows the wait cursor while the duration change recalculates.
                Mouse.OverrideCursor = Cursors.Wait;
                // The predecessors copied onto the preview dummy are removed again, also from the
                // project activities they start from, so no later drag or save keeps them.
                foreach (Activity act in DummyAct.SubActivities.Append(DummyAct))
                    foreach (Relation copy in act.Predeccessors.Where(x => x.FromActivity.ParentProcess != DummyAct).ToList())
                    {
                        copy.FromActivity.RemoveSuccesor(copy);
                        act.RemovePredeccessor(copy);
                    }
                // The colour captured on selection is written back to the selected activity.
                SelectedActivity.Color = SelColor;

                // The selected line is looked up before the duration change, so the expander can
                // be placed on it afterwards.
                LOBLine selectedLine = Lines.TryGetValue(SelectedActivity, out var line) ? line : null;

                // The new duration comes from the last mouse position recorded during the drag,
                // not from this event.
                int newWidth = CalculateNewWidth();
                ApplyNewDuration(newWidth);

                ToolTipDuration.Visibility = Visibility.Hidden;
                PositionExpander(selectedLine);
            }
            finally
            {
                // Mode, cursor and preview are reset even if applying the duration throws.
                ActualMode = Mode.None;
                Mouse.OverrideCursor = null;
                ProjectionLine.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Converts the drag distance into whole days, with a minimum of 1. Process example:
        /// FirstDuration 5, MousePosition 660 and LastPoint 572 give 5 + 4 = 9. Non-process
        /// example: 440 pixels past the label is 20 days; with real_duration 14 and Duration 10 the
        /// result is 20 - 4 = 16.
        /// </summary>
        private int CalculateNewWidth()
        {
            return SelectedActivity.IsProcess
                ? Math.Max(FirstDuration + (int)((MousePosition - LastPoint) / 22), 1)
                : Math.Max((int)((MousePosition - InicioActividasPosition) / 22) - (SelectedActivity.real_duration - SelectedActivity.Duration), 1);
        }

        /// <summary>
        /// Non-process activities, or drags from the first label position, set Duration on the
        /// activity itself. Otherwise every sub-activity from StartingIndex on gets the new
        /// duration. An index past the end, or a null sub-activity list, does nothing.
        /// </summary>
        private void ApplyNewDuration(int newWidth)
        {
            if (!SelectedActivity.IsProcess || StartingIndex == 0)
            {
                SelectedActivity.Duration = newWidth;
                return;
            }

            var subListActivities = SelectedActivity.SubActivities;
            if (subListActivities == null || StartingIndex >= subListActivities.Count)
                return;

            // The compute lock is held while the sub-activities are changed and lifted just before
            // the last one is set. With 5 subs and StartingIndex 2, subs 2 and 3 change while
            // locked and sub 4 with the lock off. The finally block clears it if an assignment
            // throws.
            Variables.IsComputeTimesLocked = true;
            try
            {
                for (int itr = StartingIndex; itr < subListActivities.Count; itr++)
                {
                    if (itr == subListActivities.Count - 1)
                        Variables.IsComputeTimesLocked = false;

                    var sub = SelectedActivity.GetSubActivity(itr);
                    if (sub != null)
                        sub.Duration = newWidth;
                }
            }
            finally
            {
                Variables.IsComputeTimesLocked = false;
            }
        }
        /// <summary>
        /// Puts the handle back at the end of the resized line, using the same offsets as
        /// UpdateSelectionBackground; skipped when the selection has no line.
        /// </summary>
        private void PositionExpander(LOBLine selectedLine)
        {
            if (selectedLine == null) return;
            double Top = selectedLine.EndPoint.Y - 1.2 * LOBExpander.Height;
            double Left = selectedLine.Left + selectedLine.Width - LOBExpander.Width - 2 * Variables.AnchoLOB;
            Canvas.SetTop(LOBExpander, Top);
            Canvas.SetLeft(LOBExpander, Left);
        }
        /// <summary>
        /// During a drag, moves the tooltip and handle with the pointer, derives the new duration
        /// from the day-snapped pointer, reschedules the dummy and redraws the preview. Positions
        /// that give a duration under 1 leave the preview as it was.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (ActualMode == Mode.Resize)
            {
                Point point = e.GetPosition(cv_lob);
                Canvas.SetLeft(ToolTipDuration, (point.X + LOBExpander.Width));
                Canvas.SetTop(ToolTipDuration, ProjectionLine.EndPoint.Y);
                Canvas.SetLeft(LOBExpander, (point.X - LOBExpander.Width / 2 - 1));
                // Snaps down to a day boundary. For example, x = 455 becomes 440.
                if (point.X > InicioActividasPosition)
                    MousePosition = (int)point.X / 22 * 22;
                // Se calcula la nueva duración
                int NewWidth;
                // Same arithmetic as CalculateNewWidth, but without its minimum of 1, so the check
                // below can skip the update.
                if (!SelectedActivity.IsProcess)
                    NewWidth = ((int)(MousePosition - InicioActividasPosition) / 22) - (SelectedActivity.real_duration - SelectedActivity.Duration);
                else
                    NewWidth = FirstDuration + (int)(MousePosition - LastPoint) / 22;


                if (NewWidth < 1) return;

                // The dummy starts at its forced start when that is later than the project start,
                // otherwise at the project start, before it is scheduled.
                DummyAct.StartDate = DummyAct.ForcedStart > Project.ProjectStart ? DummyAct.ForcedStart.Value : Project.ProjectStart;
                ToolTipDuration.Text = "New duration =";

                if (!SelectedActivity.IsProcess)
                {
                    ToolTipDuration.Text += "\t" + NewWidth + " " + Lanravio.Properties.Resources.Work_days;
                    ToolTipDuration.Text += "\n\t\t" + DummyAct.real_duration + " Total days";
                }
                else
                {
                    // A process shows earlier durations plus the new duration for each remaining
                    // repeat. For example, DurationSum 7, Repeats 4, StartingIndex 2 and NewWidth
                    // 6 give 7 + 2 * 6 = 19 working days.
                    ToolTipDuration.Text += "\t" + (DurationSum + (SelectedActivity.Repeats - StartingIndex) * NewWidth);
                    ToolTipDuration.Text += " " + Lanravio.Properties.Resources.Work_days;
                    // The calendar-day total runs from the dummy's start to its last
                    // sub-activity's finish.
                    TimeSpan totalDuration = DummyAct.LastSubActivity.FinishDate - DummyAct.StartDate;
                    ToolTipDuration.Text += "\n\t\t" + totalDuration.TotalDays + " Total days";
                }

                // Each dummy sub-activity is reset to its earliest allowed start. It keeps its
                // copied duration before StartingIndex and takes the new one from there on, then
                // Project.TiemposActividad schedules it.
                if (SelectedActivity.IsProcess)
                {
                    for (int i = 0; i < DummyAct.SubActivities.Count; i++)
                    {
                        Activity Sub = DummyAct.GetSubActivity(i);
                        Sub.forcedStart = SelectedActivity.GetSubActivity(i).forcedStart;
                        Sub.StartDate = Sub.ForcedStart > Project.ProjectStart ? Sub.ForcedStart.Value : Project.ProjectStart;
                        Sub.Duration = i < StartingIndex ? Sub.Duration : NewWidth;
                        Project.TiemposActividad(Sub);
                    }
                    // For a continuous process, when the date from the last sub-activity's
                    // PreviewStartDate is later than the first sub-activity's start, the earlier
                    // sub-activities are re-chained backwards.
                    if (DummyAct.Continuous)
                    {
                        DateTime ContinuityEndDate = DummyAct.LastSubActivity.PreviewStartDate(DummyAct.LastSubActivity.FinishDate, true);
                        if (ContinuityEndDate > DummyAct.FirstSubActivity.StartDate)
                        {
                            DateTime EndDate = DummyAct.LastSubActivity.StartDate;
                            // Walking from the second-to-last down, each sub-activity ends at the
                            // next one's start. Its start moves to its PreviewStartDate result
                            // when that is later.
                            for (int i = DummyAct.SubActivities.Count - 2; i >= 0; i--)
                            {
                                Activity Sub = DummyAct.GetSubActivity(i);
                                Sub.FinishDate = EndDate;
                                ContinuityEndDate = Sub.PreviewStartDate(Sub.FinishDate, false);
                                if (ContinuityEndDate > Sub.StartDate) Sub.StartDate = ContinuityEndDate;
                                EndDate = Sub.StartDate;
                            }
                        }
                    }
                }
                else
                {
                    // A single activity just takes the new duration, is rescheduled, and has its
                    // gaps updated.
                    DummyAct.Duration = NewWidth;
                    Project.TiemposActividad(DummyAct);
                    DummyAct.UpdateGaps();
                }
                Show_Dummy_Activity();
            }
        }

        /// <summary>
        /// Places the projection line like UpdateLine does, from its activity's start date at 22
        /// pixels per day. It is skipped while the selection is missing or not final.
        /// </summary>
        public void Show_Dummy_Activity()
        {
            if (SelectedActivity == null || !SelectedActivity.IsFinal) return;
            int startIndex = (int)(ProjectionLine.Activity.StartDate - gantt_calendar.CaledarStartDate).TotalDays;
            ProjectionLine.Left = startIndex * 22;
            ProjectionLine.UpdateLine(cv_lob.ActualHeight, LOBLevels.LevelConstant, LOBLevels.LevelMin);
        }

        /// <summary>
        /// Hands the call to the level bands, which hold the background image set by SetBackground.
        /// </summary>
        public void ShowBackgroundImage()
        {
            LOBLevels.ShowBackgroundImage();
        }

        /// <summary>
        /// Shades from the start of the day after the deadline to the canvas end. It is hidden
        /// without a project deadline, with the option off, or when the deadline lies at or past
        /// the canvas end.
        /// </summary>
        public void UpdateDeadLine()
        {

            if (Project == null) return;
            if (Project.ProjectDeadLine == null || !Variables.Gantt_Show_DeadLine)
            {
                DeadLine.Visibility = Visibility.Hidden;
                return;
            }
            DeadLine.Visibility = Visibility.Visible;
            DateTime deadline = Project.ProjectDeadLine.Value;
            // For example, a deadline 30 days after the calendar start gives Left = 31 * 22 = 682.
            double Left = (deadline.AddDays(1) - gantt_calendar.CaledarStartDate).TotalDays * 22;
            double Width = cv_lob.ActualWidth - Left;
            DeadLine.Height = cv_lob.ActualHeight;
            Canvas.SetLeft(DeadLine, Left);
            // A zero or negative width means the deadline is beyond the drawn calendar, so the
            // band is hidden instead of sized.
            if (Width > 0)
            {
                DeadLine.Width = Width;
            }
            else DeadLine.Visibility = Visibility.Hidden;
        }
        #endregion

    }
}
