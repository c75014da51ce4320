/*
 * Draws a project's activities as a grid of boxes joined by relation arrows, in one of three
 * layouts chosen by Variables.GraphMode: Linear, Expanded or Takt. UpdatePanel starts a
 * BackgroundWorker. Its DoWork builds the Sucesoras successor map, gives nodes grid cells in the
 * shared Positions_XY occupancy matrix, then rebuilds the canvas through the dispatcher.
 * ProgressChanged then moves each box and adds its arrows, and RunWorkerCompleted resizes, rezooms
 * and restores the selection. The mouse handlers run one interaction at a time through ActualMode:
 * panning, dragging a box to a new locked cell, or drawing a new relation, while a timer scrolls
 * the view near its edges. Zoom is a uniform scale matrix mirrored in CurrentZoom and in
 * ParentGrid's size, and the canvas can be exported to an XPS file.
 */
namespace Smart.Paneles
{
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Threading;
    using System.Windows.Xps;
    using System.Windows.Xps.Packaging;
    using Smart.Controles;
    using Smart.Objetos;
    using Smart.UI;
    using System.Linq;

    /// <summary>
    /// Interaction logic for Graph_V1.xaml
    /// </summary>
    public partial class Graph_V1 : UserControl
    {
        //  Projecto
        Proyect Project = null;

        //  Activity selected
        Activity selectedActivity;
        /// <summary>
        /// Setting a different activity re-runs UpdateSelectedActivity so the highlight follows.
        /// Assigning the current value does nothing, so a caller that needs a refresh for the same
        /// activity must call UpdateSelectedActivity itself.
        /// </summary>
        public Activity SelectedActivity { get { return selectedActivity; } set { if (value != selectedActivity) { selectedActivity = value; UpdateSelectedActivity(); } } }

        //  Relations
        readonly private Dictionary<Relation, GraphArrow> GraphArrows;
        /// <summary>
        /// Backing field of ActiveRelation. It holds the group-leader relation whose arrow is
        /// highlighted, and Bw_RunWorkerCompleted applies it again after each relayout.
        /// </summary>
        Relation activeRelation;
        /// <summary>
        /// Null and the already active relation are ignored. Any other value goes through
        /// SelectRelation, which highlights it only when an arrow for its group leader is on the
        /// canvas.
        /// </summary>
        public Relation ActiveRelation { get { return activeRelation; } set { if (activeRelation != value && value != null) SelectRelation(value); } }

        //  Graph view component
        readonly private Dictionary<Activity, GraphBox> GraphBoxes;

        //  Mouse control
        private GraphBox SelectedBox;
        /// <summary>
        /// Cell-sized outline that marks where a dragged box will land. It turns green over a free
        /// cell and red over an occupied one, and ClearAll puts it back on the canvas after each
        /// rebuild.
        /// </summary>
        private readonly Rectangle DestinationRectangle;

        //  Matriz of occupied/free boxes
        List<List<bool>> Positions_XY;

        //  Relation
        readonly private Line RelationLine;

        //  Graph Mode
        Variables.GraphModes GraphModeAnt = Variables.GraphMode;

        //  Panel with the graph
        public ScrollViewer ParentScroll;
        /// <summary>
        /// Current uniform scale factor, kept equal to M11 of cTransform's matrix. Distances read
        /// from the scroll viewer are in scaled units and are divided or multiplied by this factor
        /// to reach canvas units.
        /// </summary>
        private double CurrentZoom = 1;
        //  Delegate events
        public delegate void NewRelationHandler(Relation Relation);
        /// <summary>
        /// Handler signatures for the three notifications this control raises to its host.
        /// </summary>
        public delegate void SelectedActivityHandler(Activity Activity);
        public delegate void SelectedRelationHandler(Relation Relation);
        /// <summary>
        /// Raised on box presses and on Takt row clicks. The code invokes it directly, so a
        /// subscriber must be attached before the control receives clicks.
        /// </summary>
        public event SelectedActivityHandler SelectedActivityEvent;
        public event SelectedRelationHandler SelectedRelation;
        /// <summary>
        /// Raised when a connector drag ends on a different box. The control does not draw the new
        /// relation itself; its arrow appears on a later AddRelation call or relayout.
        /// </summary>
        public event NewRelationHandler NewRelation;

        //  Takt mode controls
        private Dictionary<Activity, Rectangle> SelectedTaktBackground;
        /// <summary>
        /// TagTaktId and TagTaktName hold the id and name labels drawn left of each Takt row, keyed
        /// by final activity. Like SelectedTaktBackground, they are recreated on each Takt relayout
        /// and are null before the first one.
        /// </summary>
        private Dictionary<Activity, TextBlock> TagTaktId;
        private Dictionary<Activity, TextBlock> TagTaktName;

        //  Total graph size
        private double GRAPHWidth;
        /// <summary>
        /// GRAPHWidth and GRAPHHeight are the canvas size in unscaled units, computed by SetSize.
        /// SetZoom and the wheel handler multiply them by CurrentZoom to size ParentGrid.
        /// </summary>
        private double GRAPHHeight;
        /// <summary>
        /// Ticks every 200 ms from construction until Close stops it. Each tick calls
        /// Canvas_AutoMove, which acts only while a box drag or a relation drag is in progress.
        /// </summary>
        readonly private DispatcherTimer ScrollTimer;
        /// <summary>
        /// Box on which a relation drag started. It is read when the drag ends on another box or on
        /// the canvas.
        /// </summary>
        GraphBox StartingRelationBox = null;
        /// <summary>
        /// In Pan mode, the last pointer position relative to ParentScroll. Each move scrolls by
        /// the difference and then replaces it. In Takt mode the value held at release also gives
        /// the clicked row.
        /// </summary>
        Point StartPoint;
        /// <summary>
        /// Offset between the pointer and the top-left of the grabbed box's cell. It is set on
        /// press so the box keeps the same grab point while it follows the pointer.
        /// </summary>
        Point DesfaseBoxIni;

        /// <summary>
        /// Current interaction. Only one of pan, box drag (Traslate) or relation drag runs at a
        /// time, and the release handlers set it back to None.
        /// </summary>
        Mode ActualMode = Mode.None;
        /// <summary>
        /// Scroll offsets taken at the left-button press and at release. In Takt mode, a change
        /// above 5 in either direction makes the release a pan rather than a row click.
        /// </summary>
        Tuple<double, double> StartOfSset;
        Tuple<double, double> FinishOfSset;

        /// <summary>
        /// Last pointer position relative to ParentScroll during a drag, read by the auto-scroll
        /// timer. It is null until the first drag movement.
        /// </summary>
        Point? ScrollMousePosition;

        /// <summary>
        /// Scroll step per timer tick, and the width of the left, right and top edge bands that
        /// start auto-scroll.
        /// </summary>
        const double delta_move = 30;

        /// <summary>
        /// Largest column and row indices used by the last layout pass. SetSize turns them into the
        /// canvas size, and Takt uses BoxesMaxX for the length of row lines and highlights.
        /// </summary>
        private int BoxesMaxX, BoxesMaxY;

        /// <summary>
        /// Traslate drags a box to another cell, Pan scrolls the view, and NewRelation draws a
        /// rubber-band line between connectors.
        /// </summary>
        enum Mode
        {
            None,
            Traslate,
            Pan,
            SelectRelation,
            NewRelation
        }
        /// <summary>
        /// True from UpdatePanel until Bw_RunWorkerCompleted. While it is set, further UpdatePanel
        /// calls are dropped, not queued, so a change made during a pass shows only on the next
        /// relayout.
        /// </summary>
        bool IsProcessingPanel = false;
        /// <summary>
        /// Set when an arrow is clicked so that the menu opened by the same click closes at once.
        /// It is cleared on every menu opening.
        /// </summary>
        bool IsSelectingRelationship = false;
        /// <summary>
        /// Layout graph built by each pass: one key per node shown, with a process standing for its
        /// sub-activities outside Takt, each holding its de-duplicated successors. ClearAll creates
        /// one box per key, and progress is reported once per key.
        /// </summary>
        private Dictionary<Activity, List<SimplifiedRelationTo>> Sucesoras;
        /// <summary>
        /// Successor entry: the target node, collapsed to its process outside Takt, plus the
        /// group-leader relation it came from, whose Type drives placement.
        /// </summary>
        private class SimplifiedRelationTo
        {
            public Activity to { get; set; }
            public Relation rel { get; set; }
        }
        /// <summary>
        /// The helper shapes are created once and reused across canvas rebuilds. The mouse handlers
        /// are attached to the whole control, and the auto-scroll timer starts immediately.
        /// </summary>
        public Graph_V1()
        {
            this.InitializeComponent();

            //  Model
            GraphBoxes = new Dictionary<Activity, GraphBox>();
            GraphArrows = new Dictionary<Relation, GraphArrow>();

            //  Mouse management
            DestinationRectangle = new Rectangle
            {
                Height = Variables.GraphHeight,
                Width = Variables.GraphWidth,
                StrokeThickness = 2,
                Stroke = System.Windows.Media.Brushes.Green,
                Visibility = Visibility.Hidden
            };

            MouseMove += Canvas_MouseMove;
            MouseUp += Canvas_MouseUp;
            MouseDown += Canvas_MouseDown;

            //  Zoom with mouse wheeel
            MouseWheel += ZoomMouseWheel;

            // Leaving the control ends a pan, but not a box drag or a relation drag, so those
            // continue while the timer scrolls the view.
            MouseLeave += Canvas_MouseLeave;
            //  Relation
            RelationLine = new Line
            {
                Stroke = System.Windows.Media.Brushes.Red,
                StrokeThickness = 1,
                Visibility = Visibility.Hidden
            };

            // Keeps the rubber-band relation line above boxes and arrows.
            Panel.SetZIndex(RelationLine, int.MaxValue);

            //  Scrolling automatic
            ScrollTimer = new DispatcherTimer();
            ScrollTimer.Tick += Canvas_AutoMove;
            ScrollTimer.Interval = TimeSpan.FromMilliseconds(200);
            ScrollTimer.Start();
        }

        /// <summary>
        /// Stores the project and starts an asynchronous relayout through Graph_Mode_Click. It then
        /// sizes the canvas from the current BoxesMax values and applies the default zoom.
        /// Bw_RunWorkerCompleted resizes again once the new layout is known.
        /// </summary>
        public void SetProject(Proyect Project)
        {
            this.Project = Project;
            Graph_Mode_Click();

            // After clean, should set zoom to prevent zoom in some versions
            SetSize();
            SetZoom(0.683013455);
            foreach (Activity act in Project.AllActivites)
            {
                act.ModePositionLocked = act.GraphPositionLocked;
                act.ModePositionLocked = act.GraphPositionLockedLinear;
            }
        }

        #region POSITION AND MODIFY ACTIVITIES
        /// <summary>
        /// Runs on the UI thread, through the dispatcher, from UpdatePanel_DoWork. Clearing the
        /// canvas children also removes DestinationRectangle and RelationLine, so both are added
        /// back before the boxes.
        /// </summary>
        private void ClearAll()
        {
            DestinationRectangle.Height = Variables.GraphHeight;
            DestinationRectangle.Width = Variables.GraphWidth;
            DestinationRectangle.StrokeThickness = 2;
            DestinationRectangle.Stroke = System.Windows.Media.Brushes.Green;
            DestinationRectangle.Visibility = Visibility.Hidden;
            GraphBoxes.Clear();
            GraphArrows.Clear();
            cv_graph.Children.Clear();
            cv_graph.Children.Add(DestinationRectangle);
            cv_graph.Children.Add(RelationLine);
            // Boxes come from the keys of the map built by the current pass and are added with
            // Update false, so AddActivity requests no relayout from inside one. Arrows are added
            // later, key by key, in UpdatePanel_ProgressChanged.
            foreach (Activity item in Sucesoras.Keys)
            {
                AddActivity(item, false);
            }
        }

        /// <summary>
        /// Cambia el zoom para todo el control y redimensiona el grafo
        /// </summary>
        /// <param name="zoom"></param>
        public void SetZoom(double zoom)
        {
            // A fresh identity matrix makes the zoom absolute rather than relative to the current
            // scale. ParentGrid is resized to the scaled graph so the scroll viewer's extent
            // matches; for example, GRAPHWidth 2000 at zoom 0.5 gives a grid 1000 wide.
            Matrix matrix = Matrix.Identity;
            matrix.Scale(zoom, zoom);
            CurrentZoom = matrix.M11;
            cTransform.Matrix = matrix;
            
            this.ParentGrid.Width = this.GRAPHWidth * CurrentZoom;
            this.ParentGrid.Height = this.GRAPHHeight * CurrentZoom;
        }
        #endregion

        #region MOUSE MANAGEMENT AND EVENTS ON CANVAS
        /// <summary>
        /// Gestiona los eventos que llegan de los distintos elementos del grafo
        /// </summary>
        /// <param name="GraphBox"></param>
        /// <param name="RelationEventType"></param>
        void GraphBox_RelationEvent(GraphBox GraphBox, GraphBox.RelationEventTypes RelationEventType)
        {
            //  Se inicia la creación de una nueva relación
            if (RelationEventType == GraphBox.RelationEventTypes.Start)
            {
                // Start: remember the source box, enter NewRelation mode and anchor both ends of
                // the red line at the box's RelationPoint in canvas coordinates. The free end then
                // follows the pointer in Canvas_MouseMove.
                StartingRelationBox = GraphBox;
                ActualMode = Mode.NewRelation;
                RelationLine.Visibility = Visibility.Visible;
                RelationLine.X1 = RelationLine.X2 = Canvas.GetLeft(GraphBox) + GraphBox.RelationPoint.X;
                RelationLine.Y1 = RelationLine.Y2 = Canvas.GetTop(GraphBox) + GraphBox.RelationPoint.Y;
                System.Windows.Input.Mouse.OverrideCursor = Cursors.Pen;
            }
            else if (RelationEventType == GraphBox.RelationEventTypes.Finish && StartingRelationBox != null)
            {
                // Finish after a recorded start: relation mode ends and the line is hidden,
                // whether or not a relation is created.
                ActualMode = Mode.None;
                RelationLine.Visibility = Visibility.Hidden;
                System.Windows.Input.Mouse.OverrideCursor = null;

                //  Se asigna la relación a las actividades correspondientes
                if (StartingRelationBox != GraphBox)
                {
                    // Defaults are type FS with no Lag or Lap. Only FF and SS between two
                    // processes get a value of 100: Lap for FF and Lag for SS.
                    Relation.RType RelationType = Relation.RType.FS;
                    int Lag = 0, Lap = 0;
                    Relation NewRelation;

                    // A Finish connector dropped on a Start connector is the FS case, linking the
                    // source's last sub-activity to the target's first. Every other pair links
                    // first sub-activity to first sub-activity, with the type set by the pair:
                    // Finish-Finish FF, Start-Start SS, Start-Finish SF.
                    if (StartingRelationBox.ConnectorMode == GraphBox.ConnectorModes.Finish && GraphBox.ConnectorMode == GraphBox.ConnectorModes.Start)
                    {
                        RelationType = Relation.RType.FS;
                        NewRelation = new Relation(StartingRelationBox.Activity.LastSubActivity, GraphBox.Activity.FirstSubActivity, RelationType, 0, 0);
                    }
                    else
                    {
                        if (StartingRelationBox.ConnectorMode == GraphBox.ConnectorModes.Finish && GraphBox.ConnectorMode == GraphBox.ConnectorModes.Finish)
                        {
                            Lap = StartingRelationBox.Activity.IsProcess && GraphBox.Activity.IsProcess ? 100 : 0;
                            RelationType = Relation.RType.FF;
                        }
                        else if (StartingRelationBox.ConnectorMode == GraphBox.ConnectorModes.Start && GraphBox.ConnectorMode == GraphBox.ConnectorModes.Start)
                        {
                            Lag = StartingRelationBox.Activity.IsProcess && GraphBox.Activity.IsProcess ? 100 : 0;
                            RelationType = Relation.RType.SS;
                        }
                        else if (StartingRelationBox.ConnectorMode == GraphBox.ConnectorModes.Start && GraphBox.ConnectorMode == GraphBox.ConnectorModes.Finish)
                        {
                            RelationType = Relation.RType.SF;
                        }
                        NewRelation = new Relation(StartingRelationBox.Activity.FirstSubActivity, GraphBox.Activity.FirstSubActivity, RelationType, Lag, Lap);
                    }

                    //  Llamada al delegado
                    this.NewRelation(NewRelation);
                }
                // Both boxes leave their relation state, including when the drag ended on the box
                // it started from.
                StartingRelationBox.CancelRelation();
                GraphBox.CancelRelation();
            }
            else
                GraphBox.CancelRelation();
        }

        /// <summary>
        /// Gestiona el inicio de los distintos tipos de movimientos de pestaña
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left press on empty canvas starts a pan. Presses on boxes do not reach here,
            // because GraphBox_MouseDown marks them handled before they bubble up to this control.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                e.Handled = true;
                ActualMode = Mode.Pan;
                Cursor = Cursors.ScrollAll;

                // Positions are taken relative to ParentScroll, which does not move when its
                // content scrolls, so differences between moves give a stable scroll delta.
                StartPoint = e.GetPosition(this.ParentScroll);
                StartOfSset = new Tuple<double, double>(this.ParentScroll.HorizontalOffset, this.ParentScroll.VerticalOffset);
            }
            else if (e.RightButton == MouseButtonState.Pressed)
            {
                // A right press drops any current mode and restores the default cursor.
                ActualMode = Mode.None;
                Cursor = null;
            }
        }
        /// <summary>
        /// Gestiona el fin de los movimientos de pestaña
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Takt boxes cannot be dragged, so a release here either ends a pan or, when the view
            // barely scrolled, selects the row under the pointer.
            if (Variables.GraphMode == Variables.GraphModes.Takt)
            {
                if (ActualMode == Mode.None) return;
                FinishOfSset = new Tuple<double, double>(this.ParentScroll.HorizontalOffset, this.ParentScroll.VerticalOffset);
                double DeltaX = Math.Abs(FinishOfSset.Item1 - StartOfSset.Item1);
                double DeltaY = Math.Abs(FinishOfSset.Item2 - StartOfSset.Item2);
                //  Si hay desplazamiento, no se cambia el modo, si no es un click se sale
                if (DeltaX > 5 || DeltaY > 5)
                {
                    ActualMode = Mode.None;
                    Cursor = null;
                    return;
                }
                var MargingTop = (int)Variables.GraphCanvasMargingTop;
                //  Se determina la actividad usando la posición (si no se asegurar que ya se actualizó el panel, mal)
                int PosY = (int)((StartPoint.Y + this.ParentScroll.VerticalOffset - MargingTop * CurrentZoom) / (CurrentZoom * (Variables.GraphMarginTop + Variables.GraphHeight)));
                var AllFinal = Project.AllActivites.Where(x => x.IsFinal);
                if (AllFinal != null && PosY < AllFinal.Count())
                    SelectedActivity = AllFinal.ElementAt(PosY);
                // The event is raised even when no row matched, passing the unchanged selection.
                SelectedActivityEvent(SelectedActivity);
                ActualMode = Mode.None;
                Cursor = null;
                e.Handled = true;
            }
            else if (ActualMode == Mode.Traslate)
            {
                // The target cell is read from the destination outline, which already snapped to a
                // cell while the box moved.
                System.Windows.Input.Mouse.OverrideCursor = null;
                ActualMode = Mode.None;

                DestinationRectangle.Visibility = Visibility.Hidden;

                // The outline's left edge is X × pitch + left margin. Dividing by the pitch and
                // truncating gives back X because the margin is smaller than the pitch. For
                // example, margin 20, width 100 and X 2 give left 260, and 260 / 120 = 2.17, which
                // is cell 2.
                int selected_position_x = (int)(Canvas.GetLeft(DestinationRectangle) / (Variables.GraphMarginLeft + Variables.GraphWidth));
                int selected_position_y = (int)(Canvas.GetTop(DestinationRectangle) / (Variables.GraphMarginTop + Variables.GraphHeight));

                // The matrix covers only the cells seen in the last layout pass, so it is grown
                // with free cells before it is indexed.
                while (selected_position_x >= Positions_XY.Count)
                {
                    Positions_XY.Add(new List<bool>());
                }
                while (selected_position_y >= Positions_XY[selected_position_x].Count)
                {
                    Positions_XY[selected_position_x].Add(false);
                }

                // Occupied target, which includes the activity's own cell: nothing is locked.
                // UpdateActivity then sets the box back to the activity's ModePosition cell and
                // redraws its arrows.
                if (Positions_XY[selected_position_x][selected_position_y])
                {
                    SelectedBox.Opacity = 1;
                    SelectedBox.Background = SelectedActivity.Brush;
                    SelectedBox.UpdateBox(selected_position_x, selected_position_y);

                    UpdateActivity(SelectedActivity);
                }
                else
                {
                    // Free target: the cell is locked for the current mode and also stored in the
                    // Linear or Expanded fields that UpdateLockedPositions reads, so the lock
                    // survives mode switches. The relayout then places the other nodes around it.
                    this.SelectedActivity.ModePositionLocked = true;
                    this.SelectedActivity.ModePositionXLocked = selected_position_x;
                    this.SelectedActivity.ModePositionYLocked = selected_position_y;
                    if (Variables.GraphMode == Variables.GraphModes.Linear)
                    {
                        this.SelectedActivity.GraphPositionLockedLinear = true;
                        this.SelectedActivity.GraphPositionXLockedLinear = selected_position_x;
                        this.SelectedActivity.GraphPositionYLockedLinear = selected_position_y;
                    }
                    else if (Variables.GraphMode == Variables.GraphModes.Expanded)
                    {
                        this.SelectedActivity.GraphPositionLocked = true;
                        this.SelectedActivity.GraphPositionXLocked = selected_position_x;
                        this.SelectedActivity.GraphPositionYLocked = selected_position_y;

                    }
                    if (Variables.GraphMode != Variables.GraphModes.Takt)
                        UpdatePanel();
                }
            }
            else if (ActualMode == Mode.Pan)
            {
                ActualMode = Mode.None;
                Cursor = null;
            }
            else if (ActualMode == Mode.NewRelation)
            {
                ActualMode = Mode.None;
                RelationLine.Visibility = Visibility.Hidden;
                System.Windows.Input.Mouse.OverrideCursor = null;
                StartingRelationBox.CancelRelation();
            }
        }

        /// <summary>
        /// Gestiona los eventos move del mouse 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            // The handler can run before the host assigns ParentScroll, and it does nothing until
            // then.
            if (ParentScroll == null || e == null)
                return;
            if (ActualMode == Mode.Traslate)
            {
                if (Variables.GraphMode == Variables.GraphModes.Takt)
                    return;

                Point point = e.GetPosition(this.cv_graph);

                if (SelectedBox == null) return;

                // Truncating division maps the pointer to the cell under it. The box follows the
                // pointer freely, and only the destination outline snaps to that cell.
                int PosX = (int)(point.X / (Variables.GraphMarginLeft + Variables.GraphWidth));
                int PosY = (int)(point.Y / (Variables.GraphMarginTop + Variables.GraphHeight));

                Canvas.SetLeft(SelectedBox, point.X - DesfaseBoxIni.X);
                Canvas.SetTop(SelectedBox, point.Y - DesfaseBoxIni.Y);

                point.X = PosX * (Variables.GraphMarginLeft + Variables.GraphWidth) + Variables.GraphMarginLeft;
                point.Y = PosY * (Variables.GraphMarginTop + Variables.GraphHeight) + Variables.GraphMarginTop;

                Canvas.SetLeft(this.DestinationRectangle, point.X);
                Canvas.SetTop(this.DestinationRectangle, point.Y);

                // A cell counts as free when it is the activity's own current cell, lies beyond
                // the matrix's column or row count, or is unoccupied.
                bool Free = (SelectedActivity.ModePositionX == PosX && SelectedActivity.ModePositionY == PosY) || (Positions_XY != null && PosX >= Positions_XY.Count) || (Positions_XY[PosX] != null && PosY >= Positions_XY[PosX].Count) || !Positions_XY[PosX][PosY];

                //  Si la zona a la que se ha movido está libre se muestra y se pinta de verde, de rojo si no
                SolidColorBrush scb = new SolidColorBrush
                {
                    Opacity = 0.1
                };
                if (Free)
                {
                    DestinationRectangle.Stroke = System.Windows.Media.Brushes.Green;
                    scb.Color = System.Windows.Media.Colors.Green;
                    DestinationRectangle.Fill = scb;

                    SelectedBox.Opacity = 1;
                    SelectedBox.Background = SelectedActivity.Brush;
                }
                else
                {
                    DestinationRectangle.Stroke = System.Windows.Media.Brushes.Red;
                    scb.Color = System.Windows.Media.Colors.Red;
                    DestinationRectangle.Fill = scb;

                    SelectedBox.Opacity = 0.5;
                    SelectedBox.Background = System.Windows.Media.Brushes.Red;
                }

                // Stored for Canvas_AutoMove, which scrolls when this point lies in an edge band.
                ScrollMousePosition = e.GetPosition(ParentScroll);
            }
            else if (ActualMode == Mode.Pan)
            {
                Point currentPoint = e.GetPosition(this.ParentScroll);
                ParentScroll.ScrollToHorizontalOffset(ParentScroll.HorizontalOffset - (currentPoint.X - StartPoint.X));
                ParentScroll.ScrollToVerticalOffset(ParentScroll.VerticalOffset - (currentPoint.Y - StartPoint.Y));
                StartPoint = currentPoint;
            }
            else if (ActualMode == Mode.NewRelation)
            {
                Point currentPoint = e.GetPosition(this.cv_graph);
                double Dif_X = RelationLine.X1 - currentPoint.X;
                double Dif_Y = RelationLine.Y1 - currentPoint.Y;
                double Dis = Math.Sqrt(Dif_X * Dif_X + Dif_Y * Dif_Y);

                // The line's free end stops 5 units short of the pointer, measured along the line.
                // For example, start (0,0) and pointer (100,0) give Dif_X −100 and distance 100,
                // so X2 = 100 + 5 × −1 = 95.
                RelationLine.Y2 = currentPoint.Y + 5 * Dif_Y / Dis;
                RelationLine.X2 = currentPoint.X + 5 * Dif_X / Dis;
                ScrollMousePosition = e.GetPosition(this.ParentScroll);
            }
        }

        /// <summary>
        /// Gestiona el abandono del puntero del canvas
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Canvas_MouseLeave(object sender, MouseEventArgs e)
        {
            if (ActualMode == Mode.Pan)
            {
                ActualMode = Mode.None;
                Cursor = null;
            }
        }

        /// <summary>
        /// Gestiona el desplazamiento de la pantalla cuando hay movimientos de pestañas
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Canvas_AutoMove(object sender, EventArgs e)
        {
            // Auto-scroll runs only during a box drag or a relation drag with a known pointer
            // position, and not while Variables.IFC_Play4D is set.
            if ((ActualMode != Mode.NewRelation && ActualMode != Mode.Traslate) || ScrollMousePosition == null || Variables.IFC_Play4D)
                return;

            double X = ((Point)ScrollMousePosition).X;
            double Y = ((Point)ScrollMousePosition).Y;

            // Horizontal and vertical checks are independent, so a pointer in a corner scrolls
            // diagonally. The left, right and top bands are 30 wide, the bottom band is 60 high,
            // and each tick moves 30. For example, with viewport width 800, pointer X 780 falls
            // within 770–800, so the view scrolls 30 to the right.
            if (0 <= X && X <= delta_move)
            {
                this.ParentScroll.ScrollToHorizontalOffset(this.ParentScroll.HorizontalOffset - delta_move);
            }
            else if (this.ParentScroll.ActualWidth - delta_move <= X && X <= this.ParentScroll.ActualWidth)
            {
                this.ParentScroll.ScrollToHorizontalOffset(this.ParentScroll.HorizontalOffset + delta_move);
            }

            if (0 <= Y && Y <= delta_move)
            {
                this.ParentScroll.ScrollToVerticalOffset(this.ParentScroll.VerticalOffset - delta_move);
            }
            else if (this.ParentScroll.ActualHeight - 60 <= Y && Y <= this.ParentScroll.ActualHeight)
            {
                this.ParentScroll.ScrollToVerticalOffset(this.ParentScroll.VerticalOffset + delta_move);
            }
        }

        /// <summary>
        /// Hace un zoom al scroll al rueda el mouse
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ZoomMouseWheel(object sender, MouseWheelEventArgs e)
        {
            //  Si se pulsa ctrl se hace zoom
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Each wheel notch multiplies the scale by 11/10 or 10/11. Zooming in is allowed
                // only while the result stays at or below 1, and any step is refused if the result
                // would fall below the lower bound that the MIN menu entry also uses.
                Matrix m = cTransform.Matrix;
                double zoom = e.Delta >= 0 ? 11.0 / 10.0 : 10.0 / 11.0;
                Point scrollMousePos = e.GetPosition(this.ParentScroll);

                if (zoom < 1 || m.M11 * zoom <= 1.0)
                {
                    if (m.M11 * zoom >= 0.1486436280241437)
                    {
                        m.ScaleAtPrepend(zoom, zoom, 0, 0);
                        CurrentZoom = m.M11;
                        // Offsets are rescaled so the canvas point under the pointer stays under
                        // it. For example, offset 100, pointer X 50 and zoom 1.1 give 110 + 5 =
                        // 115. The point that was at scaled position 150 is now at 165, and 115 +
                        // 50 = 165.
                        this.ParentScroll.ScrollToHorizontalOffset(this.ParentScroll.HorizontalOffset * zoom - scrollMousePos.X * (1 - zoom));
                        this.ParentScroll.ScrollToVerticalOffset(this.ParentScroll.VerticalOffset * zoom - scrollMousePos.Y * (1 - zoom));
                        cTransform.Matrix = m;

                        this.ParentGrid.Width = this.GRAPHWidth * CurrentZoom;
                        this.ParentGrid.Height = this.GRAPHHeight * CurrentZoom;
                    }
                }
                // The wheel event is marked handled only when Ctrl is held. Without Ctrl it keeps
                // bubbling, so normal wheel scrolling is left to the containers.
                e.Handled = true;
            }
        }
        #endregion
        #region UPDATE CONTROL
        /// <summary>
        /// Actualiza el control de acuerdo a la activida que se activa en el arbol
        /// </summary>
        public void Graph_Mode_Click()
        {
            // Requests a relayout. When the mode has changed since the last call, the view also
            // scrolls to the selected activity, and GraphModeAnt records the mode for the next
            // comparison.
            if (Project == null)
                return;
            UpdatePanel();
            if (GraphModeAnt != Variables.GraphMode)
                GoToSelectedActivity();
            GraphModeAnt = Variables.GraphMode;
        }

        /// <summary>
        /// Actualiza los datos con respecto a las posiciones bloqueadas para un determinado modo de grafo
        /// </summary>
        private void UpdateLockedPositions()
        {
            // Copies the stored position and lock for the current mode into the Mode* fields that
            // the layout works on. Takt keeps no stored positions, so in Takt every activity
            // starts unlocked at (0,0).
            foreach (Activity act in Project.AllActivites)
            {
                if (Variables.GraphMode == Variables.GraphModes.Expanded)
                {
                    act.ModePositionLocked = act.GraphPositionLocked;
                    act.ModePositionXLocked = act.GraphPositionXLocked;
                    act.ModePositionYLocked = act.GraphPositionYLocked;
                    act.ModePositionX = act.GraphPositionX;
                    act.ModePositionY = act.GraphPositionY;
                }
                else if (Variables.GraphMode == Variables.GraphModes.Linear)
                {
                    act.ModePositionLocked = act.GraphPositionLockedLinear;
                    act.ModePositionXLocked = act.GraphPositionXLockedLinear;
                    act.ModePositionYLocked = act.GraphPositionYLockedLinear;
                    act.ModePositionX = act.GraphPositionXLinear;
                    act.ModePositionY = act.GraphPositionYLinear;
                }
                else
                {
                    act.ModePositionLocked = false;
                    act.ModePositionXLocked = 0;
                    act.ModePositionYLocked = 0;
                    act.ModePositionX = 0;
                    act.ModePositionY = 0;
                }
            }
        }

        /// <summary>
        /// Actualiza los datos del grafo (y la posición)
        /// </summary>
        public void UpdatePanel()
        {
            // This skips the call while a pass is running; the flag is raised here on the UI
            // thread before the worker starts.
            if (Project == null || IsProcessingPanel)
                return;
            // Sucesoras is replaced here on the UI thread before the worker starts, so ClearAll
            // and ProgressChanged for this pass see the map this pass fills. Each call creates a
            // new worker with its own handlers.
            IsProcessingPanel = true;
            BackgroundWorker bw = new BackgroundWorker
            {
                WorkerReportsProgress = true
            };
            Sucesoras = new Dictionary<Activity, List<SimplifiedRelationTo>>();

            bw.DoWork += UpdatePanel_DoWork;
            bw.ProgressChanged += UpdatePanel_ProgressChanged;
            bw.RunWorkerCompleted += Bw_RunWorkerCompleted;
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Realiza el proceso de actualización del panel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdatePanel_DoWork(object sender, DoWorkEventArgs e)
        {
            // With no sorted list the pass ends early. Bw_RunWorkerCompleted still runs afterwards
            // and resizes from any matrix left by an earlier pass.
            if (Project?.SortedActivites == null)
            {
                IsProcessingPanel = false;
                return;
            }
            else
                IsProcessingPanel = true;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            BackgroundWorker bw = (BackgroundWorker)sender;
            BoxesMaxX = 0;
            BoxesMaxY = 0;

            // Each pass starts with an empty occupancy matrix indexed [column][row], in which true
            // marks a cell taken by a placed node.
            Positions_XY = new List<List<bool>>();

            //  Se obtine el orden dentro de cada proceso y esos procesos en el ordenado topologicamente
            Project.CoarseTopologicalSort();
            // The Mode* fields must be loaded from the stored per-mode positions before they are
            // read below.
            UpdateLockedPositions();
            //  Por cada actividad se obtienen sus sucesoras
            for (int i = 0; i < Project.SortedActivites.Count; i++)
            {
                Activity Act = Project.SortedActivites[i];
                //  Si es subactivida, se obvia si no está en modo takt
                if (Act.IsSubActivity)
                {
                    // Outside Takt a process is drawn as one box. Its first sub-activity is
                    // replaced by the process and the others are skipped, so each process is
                    // handled once, where its first sub-activity occurs in the sorted list.
                    if (Variables.GraphMode != Variables.GraphModes.Takt)
                    {
                        if (Act.ParentProcess.SubActivities.First.Value != Act) // Sólo se obvian las actividades que no son la primera
                        {
                            continue;
                        }
                        else
                        {
                            Act = Act.ParentProcess;
                        }
                    }
                }

                // Start position is the locked cell, or (0,0) for an unlocked node, which the
                // placement below then pushes right and down.
                Act.ModePositionX = Act.ModePositionLocked ? Act.ModePositionXLocked : 0;
                Act.ModePositionY = Act.ModePositionLocked ? Act.ModePositionYLocked : 0;
                BoxesMaxX = Math.Max(BoxesMaxX, Act.ModePositionX);
                BoxesMaxY = Math.Max(BoxesMaxY, Act.ModePositionY);
                // Keys are added in sorted order. AddSimpliedRelation indexes the current node's
                // key, so it has to exist before the successor loops run.
                if (!Sucesoras.ContainsKey(Act))
                {
                    Sucesoras.Add(Act, new List<SimplifiedRelationTo>());
                }

                // Successors of the node and of all its sub-activities are merged under the node's
                // key. The raw sorted entry is passed, and AddSimpliedRelation collapses it and
                // the target again.
                foreach (Relation Rela in Act.Successors)
                {
                    AddSimpliedRelation(Project.SortedActivites[i], new SimplifiedRelationTo { to = Rela.ToActivity, rel = Rela.GroupLeader });
                }
                foreach (Activity item in Act.SubActivities)
                {
                    foreach (Relation Rela in item.Successors)
                    {
                        // In Linear mode a target inside a process is compared through that
                        // process, so links back into the node itself are skipped. The entry added
                        // still carries the raw target.
                        Activity to = Rela.ToActivity.IsSubActivity && Variables.GraphMode == Variables.GraphModes.Linear ? Rela.ToActivity.ParentProcess : Rela.ToActivity;
                        //  Si tiene como hijo en el grafo al anterior, no se añade la sucesora
                        if (Act != to)
                            AddSimpliedRelation(Project.SortedActivites[i], new SimplifiedRelationTo { to = Rela.ToActivity, rel = Rela.GroupLeader });
                    }
                }
            }
            //  Se determinan los nodos que no tienen ningún antecesor
            List<Activity> Actividades = new List<Activity>();
            // When Graph_ShowAsProjectGrid is set, roots are visible nodes with no visible
            // predecessor, each collapsed to its process and listed once. For example, if B's only
            // predecessor A is hidden, B becomes a root.
            if (Variables.Graph_ShowAsProjectGrid)
            {
                for (int i = 0; i < Project.SortedActivites.Count; i++)
                {
                    Activity Act = Project.SortedActivites[i].IsSubActivity ? Project.SortedActivites[i].ParentProcess : Project.SortedActivites[i];
                    if (Act.Visible)
                    {
                        List<Activity> preds = new List<Activity>();
                        foreach (Relation Pred in Project.SortedActivites[i].Predeccessors)
                        {
                            Activity A = Pred.FromActivity.IsSubActivity ? Pred.FromActivity.ParentProcess : Pred.FromActivity;
                            if (A.Visible && !preds.Contains(A))
                            {
                                preds.Add(A);
                            }
                        }
                        if (preds.Count == 0 && !Actividades.Contains(Act))
                        {
                            Actividades.Add(Act);
                        }
                    }
                }
            }
            else
            {
                // Otherwise roots are the sorted activities with no predecessors at all, each
                // collapsed to its process.
                Actividades = new List<Activity>(Project.SortedActivites.Where(x => x.Predeccessors.Count == 0));
                for (int i = 0; i < Actividades.Count; i++)
                {
                    Actividades[i] = Actividades[i].IsSubActivity ? Actividades[i].ParentProcess : Actividades[i];
                }
            }
            List<Activity> Visitados = new List<Activity>();
            // Roots are stacked in their start column, each taking the first free row at or below
            // its start cell. For example, three unlocked roots all starting at (0,0) end at rows
            // 0, 1 and 2.
            foreach (Activity ACT in Actividades)
            {
                UpdateMatrixSize(ACT.ModePositionX, ACT.ModePositionY);
                while (Positions_XY[ACT.ModePositionX][ACT.ModePositionY] == true)
                {
                    ACT.ModePositionY++;
                    UpdateMatrixSize(ACT.ModePositionX, ACT.ModePositionY);
                }
                Positions_XY[ACT.ModePositionX][ACT.ModePositionY] = true;
                if (!Visitados.Contains(ACT)) Visitados.Add(ACT);
            }

            Point point = new Point();

            point.X = 0;
            point.Y = 0;
            //  Se determinan las posiciones de las sucesoras en la matrix Position
            if (Variables.GraphMode == Variables.GraphModes.Linear)
            {
                // Linear, first pass: each successor is moved to at least one column right of its
                // predecessor, so columns grow along chains, for example A at column 0, B at 1, C
                // at 2. When Graph_ShowAsProjectGrid is set, pairs with a hidden end are left
                // alone.
                for (int i = 0; i < Sucesoras.Keys.Count; i++)
                {
                    var sucpair = Sucesoras.ElementAt(i);
                    Activity item = sucpair.Key;
                    if (item.Visible || !Variables.Graph_ShowAsProjectGrid)
                    {
                        item.ModePositionX = item.ModePositionLocked ? item.ModePositionXLocked : item.ModePositionX;
                    }
                    for (int j = 0; j < Sucesoras[item].Count; j++)
                    {
                        var suc = Sucesoras[item][j].to;
                        if (suc.Visible || !Variables.Graph_ShowAsProjectGrid)
                        {
                            if (item.Visible || !Variables.Graph_ShowAsProjectGrid)
                            {
                                suc.ModePositionX = Math.Max(item.ModePositionX + 1, suc.ModePositionX);
                            }
                        }
                    }
                }
                // Linear, second pass: each successor gets a cell. Its column is at least one past
                // the predecessor's, and its row starts at the predecessor's row unless the
                // successor is locked. A node placed earlier gives up its old cell first so it can
                // move.
                for (int i = 0; i < Sucesoras.Keys.Count; i++)
                {
                    var Sucpair = Sucesoras.ElementAt(i);
                    var item2 = Sucpair.Key;
                    int j;
                    if (!Visitados.Contains(item2))
                    {
                        Visitados.Add(item2);
                    }
                    for (j = 0; j < Sucesoras[item2].Count; j++)
                    {
                        Activity suc = Sucesoras[item2][j].to;
                        if (suc.Visible || !Variables.Graph_ShowAsProjectGrid)
                        {
                            int OldPositionX = suc.ModePositionX;
                            int OldPositionY = suc.ModePositionY;
                            if (item2.Visible || !Variables.Graph_ShowAsProjectGrid)
                            {
                                point.X = Math.Max(item2.ModePositionX + 1, suc.ModePositionX);
                                point.Y = suc.ModePositionLocked ? suc.ModePositionY : Math.Max(item2.ModePositionY, suc.ModePositionY);
                            }
                            else
                            {
                                point.X = suc.ModePositionX;
                                point.Y = suc.ModePositionY;
                            }
                            
                            UpdateMatrixSize_VersionSINIteraciones((int)point.X, (int)point.Y);

                            if (Visitados.Contains(suc))
                            {
                                Positions_XY[OldPositionX][OldPositionY] = false;
                            }

                            // The row keeps moving down until the cell is free and no other
                            // visited node sits between the predecessor's and the successor's
                            // columns on that row. For example, with the predecessor at (0,0), the
                            // successor in column 3 and a node at (2,0), row 0 is refused and row
                            // 1 is tried.
                            bool siguiente = false;
                            while (!siguiente)
                            {
                                point.Y = AdjustPosition_Y_VersionSINIteraciones(suc, (int)point.X, (int)point.Y);
                                siguiente = !(Visitados.Any(x => x != item2 && x != suc && x.ModePositionX > item2.ModePositionX && x.ModePositionX< suc.ModePositionX && x.ModePositionY == point.Y));
                                if (!siguiente)
                                    point.Y++;
                            }
                            suc.ModePositionX = (int)point.X;
                            suc.ModePositionY = (int)point.Y;
                            UpdateMatrixSize_VersionSINIteraciones((int)point.X, (int)point.Y);
                            Positions_XY[suc.ModePositionX][suc.ModePositionY] = true;

                            if (!Visitados.Contains(suc))
                            {
                                Visitados.Add(suc);
                            }
                            BoxesMaxX = Math.Max(BoxesMaxX, suc.ModePositionX);
                            BoxesMaxY = Math.Max(BoxesMaxY, suc.ModePositionY);
                        }
                    }
                    BoxesMaxX = Math.Max(BoxesMaxX, item2.ModePositionX);
                    BoxesMaxY = Math.Max(BoxesMaxY, item2.ModePositionY);
                }
            }
            else if (Variables.GraphMode == Variables.GraphModes.Expanded)
            {
                // Expanded, first pass: the same column push as the Linear first pass, so each
                // successor starts at least one column right of its predecessor.
                for (int i = 0; i < Sucesoras.Keys.Count; i++)
                {
                    var Sucpair = Sucesoras.ElementAt(i);
                    Activity item2 = Sucpair.Key;
                    if (item2.Visible || !Variables.Graph_ShowAsProjectGrid)
                    {
                        item2.ModePositionX = item2.ModePositionLocked ? item2.ModePositionXLocked : item2.ModePositionX;
                    }
                    for (int j = 0; j < Sucesoras[item2].Count; j++)
                    {
                        Activity suc = Sucesoras[item2][j].to;
                        if (suc.Visible || !Variables.Graph_ShowAsProjectGrid)
                        {
                            if (item2.Visible || !Variables.Graph_ShowAsProjectGrid)
                            {
                                suc.ModePositionX = Math.Max(item2.ModePositionX + 1, suc.ModePositionX);
                            }
                        }
                    }
                }
                // Expanded, second pass: each successor's target cell depends on the relation type
                // and on whether the nodes are processes, and a free cell is then searched from
                // that target.
                for (int i = 0; i < Sucesoras.Keys.Count; i++)
                {
                    var Sucpair = Sucesoras.ElementAt(i);
                    var item2 = Sucpair.Key;
                    if (!Visitados.Contains(item2))
                    {
                        Visitados.Add(item2);
                    }
                    for (int j = 0; j < Sucesoras[item2].Count; j++)
                    {
                        Activity suc = Sucesoras[item2][j].to;
                        if (suc.Visible || !Variables.Graph_ShowAsProjectGrid)
                        {
                            int OldPositionX = suc.ModePositionX;
                            int OldPositionY = suc.ModePositionY;

                            UpdateMatrixSize((int)suc.ModePositionX, (int)suc.ModePositionX);

                            if (Visitados.Contains(suc))
                            {
                                Positions_XY[OldPositionX][OldPositionY] = false;
                            }

                            // T is the enum name as text. The comparisons below rely on the names
                            // FS, SS, FF and SF.
                            Relation.RType RelationType = Sucesoras[item2][j].rel.Type;
                            string T = RelationType.ToString();
                            // Process to process: only a link from the predecessor's last
                            // sub-activity to the successor's first counts as FS and stays on the
                            // same row. Any other link is treated as FF and moves one row down as
                            // well as one column right.
                            if (item2.IsProcess && suc.IsProcess)
                            {
                                Activity From = Sucesoras[item2][j].rel.FromActivity;
                                Activity To = Sucesoras[item2][j].rel.ToActivity;

                                //  Si proceden del mismo padre, el tipo de relación dependerá de las primera y última props
                                T = (From == item2.LastSubActivity && To == suc.FirstSubActivity) ? "FS" : "FF";
                                var HP = 1;
                                var VP = T == "FS" ? 0 : 1;
                                if (item2.Visible || !Variables.Graph_ShowAsProjectGrid)
                                {
                                    point.X = Math.Max(suc.ModePositionX, item2.ModePositionX + HP);
                                    point.Y = Math.Max(suc.ModePositionY, item2.ModePositionY + VP);
                                }
                                else
                                {
                                    point.X = suc.ModePositionX;
                                    point.Y = suc.ModePositionY;
                                }
                            }
                            else if (item2.IsProcess && !suc.IsProcess)
                            {
                                // Process to plain activity: SF keeps the column, while FS, FF and
                                // SS move one column right. The row stays the same only for FS
                                // leaving the process's last sub-activity.
                                Activity From = Sucesoras[item2][j].rel.FromActivity;
                                int HP = T == "FS" || T == "FF" || T =="SS" ? 1 : 0;
                                int VP = From == item2.LastSubActivity && T == "FS" ? 0 : 1;
                                if (item2.Visible || !Variables.Graph_ShowAsProjectGrid)
                                {
                                    point.X = Math.Max(suc.ModePositionX, item2.ModePositionX + HP);
                                    point.Y = Math.Max(suc.ModePositionY, item2.ModePositionY + VP);
                                }
                                else
                                {
                                    point.X = suc.ModePositionX;
                                    point.Y = suc.ModePositionY;
                                }

                            }
                            else if (item2.Visible || !Variables.Graph_ShowAsProjectGrid)
                            {
                                // Plain predecessor: FS goes right on the same row, SS and FF go
                                // diagonally right and down, and SF goes straight down. For
                                // example, a predecessor at (2,1) with an FF successor at (1,0)
                                // gives the target (3,2).
                                if (T == "FS")
                                {
                                    point.X = Math.Max(suc.ModePositionX, item2.ModePositionX + 1);
                                    point.Y = Math.Max(suc.ModePositionY, item2.ModePositionY);
                                }
                                else if (T == "SS" || T == "FF")
                                {
                                    point.X = Math.Max(suc.ModePositionX, item2.ModePositionX + 1);
                                    point.Y = Math.Max(suc.ModePositionY, item2.ModePositionY + 1);
                                }
                                else if (T == "SF")
                                {
                                    point.X = Math.Max(suc.ModePositionX, item2.ModePositionX);
                                    point.Y = Math.Max(suc.ModePositionY, item2.ModePositionY + 1);
                                }
                            }
                            else
                            {
                                point.X = suc.ModePositionX;
                                point.Y = suc.ModePositionY;
                            }
                            // A free cell is searched only when the target moved or the successor
                            // has not been placed yet. FS and SF search downward in the same
                            // column, while SS and FF step diagonally.
                            if (OldPositionX != point.X || OldPositionY != point.Y || !Visitados.Contains(suc))
                            {
                                if (T == "FS" || T == "SF")
                                {
                                    AdjustPosition_Y(suc, (int)point.X, (int)point.Y);
                                }
                                else
                                {
                                    AdjustPosition_XY(suc, (int)point.X, (int)point.Y);
                                }
                            }

                            if (!Visitados.Contains(suc))
                            {
                                Visitados.Add(suc);
                            }
                            BoxesMaxX = Math.Max(BoxesMaxX, suc.ModePositionX);
                            BoxesMaxY = Math.Max(BoxesMaxY, suc.ModePositionY);
                        }
                    }
                    BoxesMaxX = Math.Max(BoxesMaxX, item2.ModePositionX);
                    BoxesMaxY = Math.Max(BoxesMaxY, item2.ModePositionY);
                }
            }
            else if (Variables.GraphMode == Variables.GraphModes.Takt)
            {
                // Takt uses its own placement. Each process, or each final activity without one,
                // gets a row in order of first appearance among final activities, and its
                // sub-activities fill that row from column 0 rightward.
                BoxesMaxX = 0;
                BoxesMaxY = 0;

                //  Se insertan los procesos superiores, y cada proceso en el siguiente nivel horizontal
                List<Activity> ActProcess = new List<Activity>();
                foreach (Activity item2 in Project.AllActivites.Where(x => x.IsFinal))
                {
                    if (!ActProcess.Contains(item2.IsSubActivity ? item2.ParentProcess : item2))
                        ActProcess.Add(item2.IsSubActivity ? item2.ParentProcess : item2);
                }

                foreach (Activity PROCESO in ActProcess)
                {
                    point.X = 0;
                    point.Y = ActProcess.IndexOf(PROCESO.IsSubActivity? PROCESO.ParentProcess:PROCESO);

                    if (PROCESO.SubActivities.Count == 0)
                    {
                        PROCESO.ModePositionX = 0;
                        PROCESO.ModePositionY = (int)point.Y;
                    }
                                
                    UpdateMatrixSize(PROCESO.ModePositionX, PROCESO.ModePositionY);
                    BoxesMaxX = Math.Max(BoxesMaxX, PROCESO.ModePositionX);
                    BoxesMaxY = Math.Max(BoxesMaxY, PROCESO.ModePositionY);

                    //  Si el proceso tiene hijos se inicia la posición de los procesos en el siguiente nivel
                    foreach (var item in PROCESO.SubActivities)
                    {
                        item.ModePositionX = (int)point.X++;
                        item.ModePositionY = (int)point.Y;
                        UpdateMatrixSize(item.ModePositionX, item.ModePositionY);
                        BoxesMaxX = Math.Max(BoxesMaxX, item.ModePositionX);
                        BoxesMaxY = Math.Max(BoxesMaxY, item.ModePositionY);
                    }
                }

                // Relations then only push targets right and never change rows. An FS target ends
                // at least one column past its source, and other types at least in the source's
                // column; for example, a source in column 2 moves an FS target from column 1 to
                // column 3.
                foreach (var item in Sucesoras.Keys)
                {
                    foreach (var Suc in Sucesoras[item])
                    {
                        Activity To = Suc.to;

                        //  Si son FF o SS, se colocan en el mismo nivel, de lo contrario uno en el nivel siguiente
                        int P = Suc.rel.Type == Relation.RType.FS ? 1 : 0;

                        To.ModePositionX = Math.Max(item.ModePositionX + P, To.ModePositionX);
                        UpdateMatrixSize(To.ModePositionX, To.ModePositionY);
                        BoxesMaxX = Math.Max(BoxesMaxX, To.ModePositionX);
                        BoxesMaxY = Math.Max(BoxesMaxY, To.ModePositionY);
                    }
                }
                // One spare column is added to the Takt extent.
                BoxesMaxX++;
            }
            //  Añade la actividad al panel
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Invoke blocks the worker until the UI thread has rebuilt the canvas, so every
                // box exists before any progress is reported. Takt reserves wider left and top
                // canvas margins for the row labels.
                ClearAll();
                cv_graph.UpdateLayout();
                if(Variables.GraphMode == Variables.GraphModes.Takt)
                {
                    Variables.GraphCanvasMargingLeft = 150;
                    Variables.GraphCanvasMargingTop = 30;
                }
                else
                {
                    Variables.GraphCanvasMargingLeft = 10;
                    Variables.GraphCanvasMargingTop = 10;
                }
                    
            }, DispatcherPriority.Render);

            //  Modo takt: añade el numero de actvidad, nombre y cuadro de indicación de la activa
            if (Variables.GraphMode == Variables.GraphModes.Takt)
            {
                // DespX is the left inset of labels and lines, and DespY shifts rows below the top
                // canvas margin.
                int DespX = 30;
                int DespY = (int)(Variables.GraphCanvasMargingTop + Variables.GraphMarginTop / 4);
                int PosY = (int)point.Y;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Widens the left margin to the widest id measured plus the inset, divided by
                    // the zoom to get unscaled units. The margin never shrinks below the 150 set
                    // just before.
                    foreach (Activity item in Project.AllActivites.Where(x => x.IsFinal))
                    {
                        var Nombre = new TextBlock
                        {
                            Text = item.Id
                        };
                        Nombre.Measure(new Size(20.0, double.PositiveInfinity));
                        Nombre.Arrange(new Rect(Nombre.DesiredSize));
                        Variables.GraphCanvasMargingLeft = Math.Max((Nombre.ActualWidth + DespX) / CurrentZoom, Variables.GraphCanvasMargingLeft);
                    }

                    SelectedTaktBackground = new Dictionary<Activity, Rectangle>();
                    TagTaktId = new Dictionary<Activity, TextBlock>();
                    TagTaktName = new Dictionary<Activity, TextBlock>();

                    foreach (Activity item in Project.AllActivites.Where(x => x.IsFinal))
                    {
                        // A process's labels sit on the row of its first sub-activity, which is
                        // where its boxes are.
                        PosY = item.IsProcess ? item.FirstSubActivity.ModePositionY : item.ModePositionY;
                        var Nombre = new TextBlock
                        {
                            Text = item.Id,
                            FontSize = 20
                        };
                        this.cv_graph.Children.Add(Nombre);
                        Canvas.SetLeft(Nombre, DespX);
                        Canvas.SetTop(Nombre, DespY + PosY * (Variables.GraphHeight + Variables.GraphMarginTop) + Variables.GraphMarginTop);

                        TagTaktId.Add(item, Nombre);

                        var Name = new TextBlock
                        {
                            Text = item.Name,
                            FontSize = 15
                        };
                        this.cv_graph.Children.Add(Name);
                        Canvas.SetLeft(Name, DespX);
                        Canvas.SetTop(Name, DespY + PosY * (Variables.GraphHeight + Variables.GraphMarginTop) + 0);

                        TagTaktName.Add(item, Name);

                        // The row highlight spans the label area and every column. It stays hidden
                        // until UpdateSelectedActivity shows it, and it sits behind the boxes.
                        Rectangle ResaltadorRectangle = new Rectangle
                        {
                            Width = Variables.GraphCanvasMargingLeft + (BoxesMaxX + 1) * (Variables.GraphWidth + Variables.GraphMarginLeft) + 2,
                            Height = Variables.GraphHeight + Variables.GraphMarginTop,
                            StrokeThickness = 2,
                            Stroke = System.Windows.Media.Brushes.Red,
                            Fill = System.Windows.Media.Brushes.Yellow,
                            Opacity = 0.2,
                            Visibility = Visibility.Hidden
                        };
                        this.cv_graph.Children.Add(ResaltadorRectangle);
                        Canvas.SetLeft(ResaltadorRectangle, DespX - 2);
                        Canvas.SetTop(ResaltadorRectangle, DespY + PosY * (Variables.GraphHeight + Variables.GraphMarginTop));
                        Panel.SetZIndex(ResaltadorRectangle, int.MinValue);
                        SelectedTaktBackground.Add(item, ResaltadorRectangle);

                        // A gray line goes above each row, and one more after the loop closes the
                        // last row drawn.
                        AddHorizontalLine(PosY, DespX, DespY);
                    }

                    PosY++;
                    AddHorizontalLine(PosY, DespX, DespY);
                }, DispatcherPriority.Render);
            }

            // Va actualizando todas actividades
            foreach (Activity AC in Sucesoras.Keys)
            {
                // One progress report per key. Each is handled on the UI thread by
                // UpdatePanel_ProgressChanged.
                bw.ReportProgress(0, AC);
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        /// <summary>
        /// Draws a gray separator at the top edge of row PosY, long enough to span the label margin
        /// and BoxesMaxX + 1 columns.
        /// </summary>
        private void AddHorizontalLine(int PosY, int DespX, int DespY)
        {
            Line Horizontal = new Line(){StrokeThickness = 1, Stroke = System.Windows.Media.Brushes.Gray};
            Horizontal.Y1 = Horizontal.Y2 = 0;
            Horizontal.X1 = 0;
            Horizontal.X2 = Variables.GraphCanvasMargingLeft + (BoxesMaxX + 1) * (Variables.GraphWidth + Variables.GraphMarginLeft);
            this.cv_graph.Children.Add(Horizontal);
            Canvas.SetLeft(Horizontal, DespX);
            Canvas.SetTop(Horizontal, PosY * (Variables.GraphHeight + Variables.GraphMarginTop) + DespY);

        }

        /// <summary>
        /// Actualiza las cajas que representan a las actividades
        /// </summary>
        private void UpdatePanel_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread for each node the pass reported. It moves the node's box to
            // the computed cell and, outside Takt, creates or updates arrows for the node's
            // relations.
            Activity Act = (Activity)e.UserState;
            if (GraphBoxes.ContainsKey(Act))
            {
                GraphBoxes[Act].UpdateBox(Act.ModePositionX, Act.ModePositionY);
            }
            if (Variables.GraphMode != Variables.GraphModes.Takt)// Si está en modo Takt las relaciones no aportan nada
                AddRelations(Act);
        }

        /// <summary>
        /// Actualiza el mínimo del tamaño cuando termina la actualización
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Nothing can be sized until a pass has built the matrix.
            if (Positions_XY == null)
                return;

            // The order is: size the canvas from the new extents, reapply the same zoom so
            // ParentGrid matches, then reapply the selection and relation highlights to the
            // rebuilt boxes and arrows. Only after that is the next relayout allowed.
            SetSize();
            SetZoom(CurrentZoom);
            UpdateSelectedActivity();
            if (activeRelation != null)
                SelectRelation(activeRelation);
            IsProcessingPanel = false;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        // Processes _____________________________________________________________________________________________

        private void UpdateMatrixSize_VersionSINIteraciones(int X, int Y)
        {
            // Grows the matrix so column X exists and every column has at least Y + 1 rows,
            // keeping it rectangular. UpdateMatrixSize, by contrast, grows only column X.
            while (X >= Positions_XY.Count)
            {
                Positions_XY.Add(new List<bool>());
            }
            for (int i = 0; i < Positions_XY.Count; i++)
            {
                while (Y >= Positions_XY[i].Count)
                {
                    Positions_XY[i].Add(false);
                }
            }
        }
        
        /// <summary>
        /// Returns the first free row at or below Y in column X without marking it. The caller
        /// marks the cell after its own checks.
        /// </summary>
        private int AdjustPosition_Y_VersionSINIteraciones(Activity item, int X, int Y)
        {
            UpdateMatrixSize_VersionSINIteraciones(X, Y);
            while (Positions_XY[X][Y])
            {
                Y++;
                UpdateMatrixSize_VersionSINIteraciones(X, Y);
            }
            return Y;
        }

        /// <summary>
        /// Makes [X][Y] addressable by adding empty columns up to X and free rows in column X only,
        /// so columns can end up with different lengths.
        /// </summary>
        private void UpdateMatrixSize(int X, int Y)
        {
            while (X >= Positions_XY.Count)
            {
                Positions_XY.Add(new List<bool>());
            }
            while (Y >= Positions_XY[X].Count)
            {
                Positions_XY[X].Add(false);
            }
        }
        /// <summary>
        /// El ajuste 
        /// </summary>
        /// <param name="X"></param>
        /// <param name="Y"></param>
        private void AdjustPosition_Y(Activity item, int X, int Y)
        {
            // Moves down column X to the first free row, marks that cell occupied and stores it as
            // the item's position.
            UpdateMatrixSize(X, Y);
            while (Positions_XY[X][Y])
            {
                Y++;
                UpdateMatrixSize(X, Y);
            }
            Positions_XY[X][Y] = true;
            item.ModePositionX = X;
            item.ModePositionY = Y;
        }

        /// <summary>
        /// Same search as AdjustPosition_Y, but it moves right along row Y instead of down.
        /// </summary>
        private void AdjustPosition_X(Activity item, int X, int Y)
        {
            UpdateMatrixSize(X, Y);
            while (Positions_XY[X][Y])
            {
                X++;
                UpdateMatrixSize(X, Y);
            }
            Positions_XY[X][Y] = true;
            item.ModePositionX = X;
            item.ModePositionY = Y;
        }

        /// <summary>
        /// Steps diagonally, one column right and one row down each time, until it reaches a free
        /// cell. For example, if (3,2) is taken and (4,3) is free, the item is placed at (4,3).
        /// </summary>
        private void AdjustPosition_XY(Activity item, int X, int Y)
        {
            UpdateMatrixSize(X, Y);
            while (Positions_XY[X][Y])
            {
                X++;
                Y++;
                UpdateMatrixSize(X, Y);
            }
            Positions_XY[X][Y] = true;
            item.ModePositionX = X;
            item.ModePositionY = Y;
        }

        /// <summary>
        /// Moves Y down one row at a time while a scan over the successor pairs of L leaves aa
        /// true. A pair sets aa when its source lies left of column X on row Y and its successor
        /// lies right of X.
        /// </summary>
        private int CheckOverRelationship(List<Activity> L, int X, int Y)
        {
            bool aa = true;
            while (aa == true)
            {
                foreach (Activity item in L)
                {
                    foreach (var item2 in Sucesoras[item].Select(x => x.to))
                    {
                        aa = item.ModePositionX < X && item2.ModePositionX > X && item.ModePositionY == Y;
                        if (aa)
                            break;
                    }
                }
                if (aa)
                    Y++;
                else
                    break;
            }
            return Y;
        }

        /// <summary>
        /// Adds an edge to the layout map, with both ends collapsed to their process outside Takt.
        /// Edges to a node that is already a key are dropped, so, because keys are added in sorted
        /// order, only targets not yet reached are kept. The source key must already exist in
        /// Sucesoras.
        /// </summary>
        private void AddSimpliedRelation(Activity from, SimplifiedRelationTo rel)
        {
            Activity KeyRelationship = from.IsSubActivity && Variables.GraphMode != Variables.GraphModes.Takt ? from.ParentProcess : from;
            Activity GroupLeader = rel.to.IsSubActivity && Variables.GraphMode != Variables.GraphModes.Takt ? rel.to.ParentProcess : rel.to;
            
            if (Sucesoras.ContainsKey(GroupLeader)) return;
            // An edge whose source is the target's ParentProcess is dropped, and a repeat of the
            // same target and type is stored once.
            if (KeyRelationship == GroupLeader.ParentProcess) return;

            var Anyade = new SimplifiedRelationTo
            {
                to = GroupLeader,
                rel = rel.rel
            };

            bool Add_Successor = false;
            foreach (var item in Sucesoras[KeyRelationship])
            {
                if (item.to == Anyade.to && item.rel.Type == Anyade.rel.Type)
                    Add_Successor = true;
            }

            if (!Add_Successor)
            {
                Sucesoras[KeyRelationship].Add(Anyade);
            }
        }

        /// <summary>
        /// Ajusta el tamaño del grafo al número de componentes que hay en él
        /// </summary>
        private void SetSize()
        {
            // Two spare cells are added in each direction. For example, BoxesMaxX 3 gives the left
            // margin plus 5 column pitches.
            int Margen = 2;
            
            GRAPHWidth = Variables.GraphCanvasMargingLeft + (BoxesMaxX + Margen) * (Variables.GraphWidth + Variables.GraphMarginLeft);
            GRAPHHeight = Variables.GraphCanvasMargingTop + (BoxesMaxY + Margen) * (Variables.GraphHeight + Variables.GraphMarginTop);

            cv_graph.Width = GRAPHWidth;
            cv_graph.Height = GRAPHHeight;
        }
        #endregion

        #region NODES MANAGEMENT
        /// <summary>
        /// Outside Takt a sub-activity is shown through its process. Only final activities without
        /// a box get one, and the box goes to the back so arrows draw over it. With Update true, a
        /// relayout is requested.
        /// </summary>
        public void AddActivity(Activity act, bool Update = true)
        {
            // Si no está en modo takt y es una actividad hijo usa el padre
            if (act.IsSubActivity && Variables.GraphMode != Variables.GraphModes.Takt)
            {
                act = act.ParentProcess;
            }

            if (!GraphBoxes.ContainsKey(act) && act.IsFinal)
            {
                GraphBox NuevaCaja = new GraphBox(act);

                GraphBoxes.Add(act, NuevaCaja);
                cv_graph.Children.Add(NuevaCaja);
                Panel.SetZIndex(NuevaCaja, int.MinValue);

                if (Update)
                    UpdatePanel();

                //  Añade los delegados que se ejecuten cuando haya un exento en las cajas
                NuevaCaja.RemovePin += GraphBox_RemovePin;
                NuevaCaja.MouseDown += GraphBox_MouseDown;
                NuevaCaja.RelationEvent += GraphBox_RelationEvent;

                //  Si no está en modo Takt y el padre de la actividad está en el grafo, se elimina del mismo, sólo queda el padre
                if (Variables.GraphMode != Variables.GraphModes.Takt && act.Parent != null && this.GraphBoxes.ContainsKey((Activity)act.Parent))
                {
                    RemoveActivity(act.Parent);
                }
            }
        }

        /// <summary>
        /// Elimina una actividad del panel
        /// </summary>
        /// <param name="Activity"></param>
        public void RemoveActivity(Activity Activity, bool Update = true)
        {
            // Each RemoveRelation with TwoWay takes the relation off this box's Connectors, so the
            // while loop shrinks the list and ends. Arrows are removed before the box.
            if (GraphBoxes.ContainsKey(Activity))
            {
                GraphBox Caja = GraphBoxes[Activity];

                while (Caja.Connectors.Count > 0)
                    RemoveRelation(Caja.Connectors[0], true);

                GraphBoxes.Remove(Activity);
                cv_graph.Children.Remove(Caja);

                if (Update)
                    UpdatePanel();
            }
        }

        /// <summary>
        /// Resalta la actividad que se ha seleccionado en el panel
        /// </summary>
        public void UpdateSelectedActivity()
        {
            // With no selection, all highlights are hidden: the row rectangles in Takt, or the box
            // selection overlays otherwise.
            if (SelectedActivity == null)
            {
                //  Se despintan todas
                if(Variables.GraphMode == Variables.GraphModes.Takt && SelectedTaktBackground != null)
                {
                    foreach (KeyValuePair<Activity, Rectangle> act in this.SelectedTaktBackground)
                    {
                        act.Value.Visibility = Visibility.Hidden;
                    }
                }
                else
                {
                    foreach (KeyValuePair<Activity, GraphBox> item in GraphBoxes)
                    {
                        item.Value.SelectionBackground.Visibility = Visibility.Hidden;
                    }
                
                }
                return;
            }
            if (TagTaktId != null && TagTaktId.ContainsKey(SelectedActivity))
                TagTaktId[SelectedActivity].Text = SelectedActivity.Id;
            if (TagTaktName != null && TagTaktName.ContainsKey(SelectedActivity))
                TagTaktName[SelectedActivity].Text = SelectedActivity.Name;

            // The highlight set comes from Variables.ChildSelectedActivities. In Takt, boxes exist
            // per sub-activity, so a process is replaced by its sub-activities; in other modes
            // entries are used as they are.
            List<Activity> Act = new List<Activity>();
            foreach (var item in Variables.ChildSelectedActivities)
            {
                if (item != null)
                {
                    if (Variables.GraphMode != Variables.GraphModes.Takt)
                    {
                        Act.Add(item);
                        continue;
                    }
                    if (item.SubActivities.Count == 0)
                    {
                        Act.Add(item);
                    }
                    else
                    {
                        foreach (Activity item2 in item.SubActivities)
                        {
                            Act.Add(item2);
                        }
                    }
                }
            }
            // Relies on the box's sixth child being a TextBlock that shows the id.
            if (GraphBoxes.ContainsKey(SelectedActivity))
            {
                (GraphBoxes[SelectedActivity].Children[5] as TextBlock).Text = SelectedActivity.Id;
            }

            //  Si actividad está entre las seleccionadas se muestra su recuadro si no se oculta
            foreach (KeyValuePair<Activity, GraphBox> item in GraphBoxes)
            {
                // Every box's background is recomputed: Compute_SubAct_Color below 99.99 executed,
                // white at or above it. Only boxes in the highlight set show the selection
                // overlay.
                Activity Activity = item.Value.Activity;

                if (Act.Contains(item.Key))
                {
                    item.Value.Background = item.Value.Activity.Tpcexecuted < 99.99 ? Activity.Compute_SubAct_Color() : System.Windows.Media.Brushes.White;
                    item.Value.SelectionBackground.Visibility = Visibility.Visible;
                }
                else
                {
                    item.Value.Background = item.Value.Activity.Tpcexecuted < 99.99 ? Activity.Compute_SubAct_Color() : System.Windows.Media.Brushes.White;
                    item.Value.SelectionBackground.Visibility = Visibility.Hidden;
                }
            }
            //  Si está en modo takt, se resaltan los fondos de los proceso que contienen a la actividad
            if (Variables.GraphMode == Variables.GraphModes.Takt && SelectedTaktBackground != null)
            {
                // A Takt row lights up when a highlighted activity is the row's key or has the key
                // as its ParentProcess.
                foreach (KeyValuePair<Activity, Rectangle> tag in SelectedTaktBackground)
                {
                    bool Contains = Act.Any(x => x.ParentProcess == tag.Key || x == tag.Key);
                    SelectedTaktBackground[tag.Key].Visibility = Contains ? Visibility.Visible : Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Actualiza los datos de una actividad en concreto
        /// </summary>
        /// <param name="act"></param>
        public void UpdateActivity(Activity act)
        {
            // For an activity with a box: move the box to the activity's current cell, drop the
            // box if the activity is no longer final, and otherwise redraw each connected arrow. A
            // null argument instead removes arrows whose relation is no longer among its
            // FromActivity's successors, then requests a relayout.
            if (act != null && GraphBoxes.ContainsKey(act))
            {
                GraphBox Caja = GraphBoxes[act];
                Caja.UpdateBox(act.ModePositionX, act.ModePositionY);

                //  Si la actividad no es un proceso u hoja se elimina
                if (!act.IsFinal)
                {
                    RemoveActivity(act);
                    return;
                }

                for (int i = 0; i < Caja.Connectors.Count; i++)
                    UpdateRelation(Caja.Connectors[i]);
            }
            if (act == null)
            {
                List<Relation> L = new List<Relation>();

                // Se eliminan las relaciones que no están en ninguna actividad
                foreach (Relation Rela in GraphArrows.Keys)
                    if (Rela.FromActivity.Successors.IndexOf(Rela) < 0)
                        L.Add(Rela);

                for (int i = 0; i < L.Count; i++)
                    RemoveRelation(L[i], true);

                UpdatePanel();
            }
        }

        /// <summary>
        /// Actualiza las actividades que tienen en comuna las relaciones y posiciones
        /// </summary>
        public void UpdateAllActivities(Activity Activity = null)
        {
            // When stale arrows were removed for the given activity, a full relayout replaces the
            // light refresh. Otherwise boxes are moved to their current cells and arrow colours
            // refreshed, with no relayout.
            if (Activity != null)
            {
                if (CleanActivityRelations(Activity))
                {
                    UpdatePanel();
                    return;
                }
            }
            foreach (GraphBox Caja in GraphBoxes.Values)
                Caja.UpdateBox(Caja.Activity.ModePositionX, Caja.Activity.ModePositionY);

            foreach (GraphArrow Flecha in GraphArrows.Values)
                Flecha.UpdateColor();
        }
        #endregion

        #region GRAPHBOX EVENTS
        /// <summary>
        /// Any pin removal on a box triggers a full relayout.
        /// </summary>
        private void GraphBox_RemovePin(GraphBox GraphBox)
        {
            UpdatePanel();
        }

        /// <summary>
        /// Gestiona la pulsación del boton izquierdo sobre la caja (Activida)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GraphBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The press is marked handled so the canvas handler does not also start a pan.
            // Pressing a sub-activity's box reports its ParentProcess to listeners.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                e.Handled = true;
                System.Windows.Input.Mouse.OverrideCursor = Cursors.SizeAll;
                ActualMode = Mode.Traslate;

                SelectedBox = (GraphBox)sender;
                SelectedActivity = this.SelectedBox.Activity;

                //  Se llama a la actividad con su padre si es una propiedad
                if (SelectedBox.Activity.IsSubActivity)
                    SelectedActivityEvent(SelectedBox.Activity.ParentProcess);
                else
                    SelectedActivityEvent(SelectedBox.Activity);

                //  Si no está en modo takt, se mueve la caja
                if (Variables.GraphMode != Variables.GraphModes.Takt)
                {
                    // Drag setup: the outline appears over the box's current cell, and
                    // DesfaseBoxIni records where in the cell the box was grabbed, so
                    // Canvas_MouseMove keeps that point under the pointer.
                    DestinationRectangle.Visibility = Visibility.Visible;
                    double X = SelectedBox.Activity.ModePositionX * (Variables.GraphMarginLeft + Variables.GraphWidth) + Variables.GraphMarginLeft;
                    double Y = SelectedBox.Activity.ModePositionY * (Variables.GraphMarginTop + Variables.GraphHeight) + Variables.GraphMarginTop;

                    Canvas.SetTop(DestinationRectangle, Y);
                    Canvas.SetLeft(DestinationRectangle, X);

                    Point point = e.GetPosition(this.cv_graph);
                    if (SelectedBox == null) return;

                    DesfaseBoxIni.X = point.X - SelectedBox.Activity.ModePositionX * (Variables.GraphMarginLeft + Variables.GraphWidth) - Variables.GraphMarginLeft;
                    DesfaseBoxIni.Y = point.Y - SelectedBox.Activity.ModePositionY * (Variables.GraphMarginTop + Variables.GraphHeight) - Variables.GraphMarginLeft;
                }
                else
                {
                    // Takt boxes are selected but not dragged.
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    ActualMode = Mode.None;
                }
            }
        }
        #endregion

        #region RELATION MANAGEMENT
        /// <summary>
        /// Outside Takt, a relation whose source is a sub-activity of the target's own process is
        /// not drawn.
        /// </summary>
        public void AddRelation(Relation Relation)
        {
            if (Variables.GraphMode != Variables.GraphModes.Takt && (Relation.FromActivity.IsSubActivity && Relation.FromActivity.ParentProcess == Relation.ToActivity.ParentProcess))
                return;

            // Only group leaders get an arrow, and a non-leader that still has one loses it. Both
            // ends are collapsed to their process outside Takt, and nothing is drawn if either box
            // is absent. The relation is registered on both boxes' Connectors so moving or
            // removing either box reaches the arrow.
            if (Relation.GroupLeader == Relation)
            {
                if (!GraphArrows.ContainsKey(Relation))
                {
                    GraphArrow NuevaFlecha = new GraphArrow(Relation);
                    Activity From, To;
                    if (Variables.GraphMode == Variables.GraphModes.Takt)
                    {
                        From = Relation.FromActivity;
                        To = Relation.ToActivity;
                    }
                    else
                    {
                        From = Relation.FromActivity.IsSubActivity ? Relation.FromActivity.ParentProcess : Relation.FromActivity;
                        To = Relation.ToActivity.IsSubActivity ? Relation.ToActivity.ParentProcess : Relation.ToActivity;
                    }
                    if (!GraphBoxes.ContainsKey(From) || !GraphBoxes.ContainsKey(To))
                        return;

                    GraphBoxes[From].Connectors.Add(Relation);
                    GraphBoxes[To].Connectors.Add(Relation);

                    GraphArrows.Add(Relation, NuevaFlecha);
                    cv_graph.Children.Add(NuevaFlecha);

                    Panel.SetZIndex(NuevaFlecha, int.MaxValue);
                    NuevaFlecha.SelectedArrow += this.SelectedArrow;
                }

                // Also reached when the arrow already exists, in which case it is only redrawn.
                UpdateRelation(Relation);
            }
            else if (Relation.GroupLeader != Relation && GraphArrows.ContainsKey(Relation))
                RemoveRelation(Relation, true);
        }

        /// <summary>
        /// Removes arrows from the activity's box whose relation is no longer listed as a successor
        /// or predecessor by the activity or any of its sub-activities. Returns true when any arrow
        /// was removed.
        /// </summary>
        public bool CleanActivityRelations( Activity Activity)
        {
            if (!GraphBoxes.ContainsKey(Activity))
                return false;

            GraphBox Caja = GraphBoxes[Activity];
            bool AllOutput, AllInput;
            bool ChangeViwe = false;

            for (int i = 0; i < Caja.Connectors.Count; i++)
            {
                AllOutput = AllInput = true;

                if (Activity.Successors.Contains(Caja.Connectors[i]) || Activity.Predeccessors.Contains(Caja.Connectors[i]))
                    AllOutput = false;

                for (LinkedListNode<Activity> Node = Activity.SubActivities.First; Node != null && AllInput; Node = Node.Next)
                    if (Node.Value.Successors.Contains(Caja.Connectors[i]) || Node.Value.Predeccessors.Contains(Caja.Connectors[i]))
                        AllInput = false;

                if (AllOutput && AllInput && GraphArrows.ContainsKey(Caja.Connectors[i]))
                {
                    RemoveRelation(Caja.Connectors[i], true);
                    // RemoveRelation with TwoWay takes the relation out of Caja.Connectors, so the
                    // index steps back to visit the element that moved into this slot. Connectors
                    // without an arrow are kept.
                    i--;
                    ChangeViwe = true;
                }
            }

            return ChangeViwe;
        }

        /// <summary>
        /// Cuando se muestra la sub ventana, se oculta el menú contextual si aparece
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cm_cv_graph_Opened(object sender, RoutedEventArgs e)
        {
            // A click on an arrow also opens this menu, so the flag set by SelectedArrow closes
            // that opening at once. Later openings stay open.
            if (IsSelectingRelationship)
            {
                this.cm_cv_graph.IsOpen = false;
            }
            IsSelectingRelationship = false;
        }

        /// <summary>
        /// Activa la propiedad seleccionada
        /// </summary>
        /// <param name="GraphArrow"></param>
        private void SelectedArrow(GraphArrow GraphArrow, bool Notify = true)
        {
            // Moves the highlight from the previous arrow to this one and, when Notify is set,
            // raises SelectedRelation.
            IsSelectingRelationship = true;

            if (activeRelation != null && GraphArrows.ContainsKey(activeRelation))
                GraphArrows[activeRelation].HighLight = false;

            activeRelation = GraphArrow.Relation;

            GraphArrows[activeRelation].HighLight = true;

            if (Notify)
                this.SelectedRelation(GraphArrow.Relation);
        }

        /// <summary>
        /// Selecciona una relación y la resalta (si la relacion está dentro del grafo)
        /// </summary>
        /// <param name="Relation"></param>
        public void SelectRelation(Relation Relation, bool Force = false)
        {
            // Works on the group leader, because only leaders have arrows. Force records the
            // relation as active even when no arrow shows it, so Bw_RunWorkerCompleted highlights
            // it once a relayout draws it.
            Relation = Relation.GroupLeader;

            if (Force)
            {
                if (activeRelation != null && GraphArrows.ContainsKey(activeRelation))
                    GraphArrows[activeRelation].HighLight = false;

                activeRelation = Relation;
            }

            if (GraphArrows.ContainsKey(Relation))
                SelectedArrow(GraphArrows[Relation], false);
        }

        /// <summary>
        /// Asigna las relaciones de los padres y sus hijos
        /// </summary>
        public void AddRelations(Activity Activity)
        {
            // Walks sub-activities depth first, then adds each predecessor relation of the
            // activity. Arrows are therefore created from the target side, once per relation
            // thanks to the GraphArrows check in AddRelation.
            for (LinkedListNode<Activity> Node = Activity.SubActivities.First; Node != null; Node = Node.Next)
                AddRelations(Node.Value);

            for (int i = 0; i < Activity.Predeccessors.Count; i++)
                AddRelation(Activity.Predeccessors[i]);
        }

        /// <summary>
        /// Elimina el contenido
        /// </summary>
        /// <param name="Relation"></param>
        public void RemoveRelation(Relation Relation, bool TwoWay = false)
        {
            // Removing a missing key from a Dictionary or List returns false, so for a relation
            // without an arrow this step does nothing. TwoWay also clears the relation from both
            // endpoint boxes, each collapsed to its process.
            if (GraphArrows.ContainsKey(Relation))
                cv_graph.Children.Remove(GraphArrows[Relation]);

            GraphArrows.Remove(Relation);

            if (TwoWay)
            {
                Activity Activity = Relation.FromActivity.IsSubActivity ? Relation.FromActivity.ParentProcess : Relation.FromActivity;

                if(GraphBoxes.ContainsKey(Activity))
                    GraphBoxes[Activity].Connectors.Remove(Relation);

                Activity = Relation.ToActivity.IsSubActivity ? Relation.ToActivity.ParentProcess : Relation.ToActivity;

                if(GraphBoxes.ContainsKey(Activity))
                    GraphBoxes[Activity].Connectors.Remove(Relation);
            }
        }

        /// <summary>
        /// Indexes GraphArrows directly, so an arrow must exist for the relation; otherwise the
        /// dictionary throws KeyNotFoundException.
        /// </summary>
        public void UpdateRelation(Relation Relation)
        {
            GraphArrows[Relation].UpdateArrow();
        }
        #endregion

        //  Save to file
        private void SaveAsXPS(object sender, RoutedEventArgs e)
        {
            ImprimirGrafo();
        }


        public void ImprimirGrafo()
        {
            // Without save permission, a licence message is shown and validation starts instead of
            // the export.
            if (Variables.Permiteguardar == false)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                else
                {
                    MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }

                MainWindow.ValidateLicense();
                return;
            }

            // The selection is cleared so its highlights are not exported, then restored at the
            // end, also after a caught exception.
            Activity A = selectedActivity;
            selectedActivity = null;
            UpdateSelectedActivity();
            Microsoft.Win32.SaveFileDialog fileDialog = new Microsoft.Win32.SaveFileDialog();
            try
            {
                fileDialog.Filter = "XPS Document (.xps)|*.xps";
                fileDialog.FileName = Project.Name + " - Graph [" + Variables.GraphMode.ToString() + "]"; 
                fileDialog.RestoreDirectory = true;
                if (fileDialog.ShowDialog() == true)
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                    #region Graph_XPS
                    //  First, make an XPS file of this visual
                    XpsDocument xpsd = new XpsDocument(Variables.AppDataFolder + "GraphImage.xps", FileAccess.Write);
                    // The canvas is written to a temporary XPS file under Variables.AppDataFolder.
                    // Its page content is then moved into a new canvas sized to the zoomed graph,
                    // and that canvas is written to the chosen file and opened with its associated
                    // application.
                    XpsDocument.CreateXpsDocumentWriter(xpsd).Write(this.cv_graph);
                    xpsd.Close();

                    Canvas Ultimate = new Canvas();
                    Ultimate.Arrange(new Rect(0, 0, cv_graph.ActualWidth * CurrentZoom, cv_graph.ActualHeight * CurrentZoom));
                    ReadFromXPS(Variables.AppDataFolder + "GraphImage.xps", Ultimate);


                    #endregion Documento_XPS
                    using (xpsd = new XpsDocument(fileDialog.FileName, FileAccess.Write))
                    {
                        XpsDocument.CreateXpsDocumentWriter(xpsd).Write((Visual)Ultimate);
                        xpsd.Close();
                        Process.Start(fileDialog.FileName);
                    }

                }
            }
            catch (Exception q)
            {
                // Any failure, including file access errors, is shown in a message box; the cursor
                // and the selection are restored afterwards.
                MessageBox.Show(q.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            selectedActivity = A;
            UpdateSelectedActivity();
        }

        /// <summary>
        /// Takes the first page of each document in the file and moves its children one at a time
        /// into Result, at DeltaX, DeltaY with z-index 0. Each child is removed from the page
        /// before being added, since a WPF element can have only one logical parent.
        /// </summary>
        private void ReadFromXPS(string Path, Canvas Result, double DeltaX = 0, double DeltaY = 0)
        {
            using (XpsDocument xDoc = new XpsDocument(Path, FileAccess.Read))
            {
                foreach (DocumentReference docContent in xDoc.GetFixedDocumentSequence().References)
                {
                    FixedPage page = docContent.GetDocument(true).Pages[0].GetPageRoot(true) as FixedPage;
                    while (page.Children.Count > 0)
                    {
                        FrameworkElement uc = page.Children[0] as FrameworkElement;
                        Panel.SetZIndex(uc, 0);
                        Canvas.SetLeft(uc, DeltaX);
                        Canvas.SetTop(uc, DeltaY);
                        page.Children.Remove(uc);
                        Result.Children.Add(uc);
                    }
                }
            }
        }

        #region ZOOM
        private void GoToSelectedActivity(object sender, RoutedEventArgs e)
        {
            GoToSelectedActivity();
        }
        /// <summary>
        /// In Takt a process has no box of its own, so its first sub-activity's box is used.
        /// </summary>
        public void GoToSelectedActivity()
        {
            if (SelectedActivity == null)
                return;
            Activity Act = Variables.GraphMode == Variables.GraphModes.Takt && SelectedActivity.SubActivities.Count > 0 ? SelectedActivity.SubActivities.First.Value : SelectedActivity;
            double left = 0;
            double top = 0;

            double w = ParentScroll.ActualWidth;
            double h = ParentScroll.ActualHeight;

            if (Act != null && GraphBoxes.ContainsKey(Act))
            {
                GraphBox Caja = GraphBoxes[Act];

                // Scrolls so the centre of the box's cell sits in the middle of the viewport. For
                // example, box left 480, zoom 0.5, viewport width 800 and cell pitch 120 give 240
                // − 400 + 30 = −130.
                left = Canvas.GetLeft(Caja) * CurrentZoom - w / 2 + (Variables.GraphWidth + Variables.GraphMarginLeft) / 2 * CurrentZoom;
                top = Canvas.GetTop(Caja) * CurrentZoom - h / 2 + (Variables.GraphHeight + Variables.GraphMarginTop) / 2 * CurrentZoom;
            }

            // Canvas.GetLeft returns NaN for an element that was never positioned, and that axis
            // is then left as it is.
            if (!double.IsNaN(left))
                ParentScroll.ScrollToHorizontalOffset(left);
            if (!double.IsNaN(top))
                ParentScroll.ScrollToVerticalOffset(top);
        }

        private void DefaultZoom(object sender, RoutedEventArgs e)
        {

            // The menu item's CommandParameter picks MAX (scale 1, the wheel's upper limit), MIN
            // (the wheel's lower limit) or DEFAULT (the scale SetProject applies). Any other value
            // does nothing.
            String que = (String)((MenuItem)sender).CommandParameter;
            if (que == "MAX")
            {
                SetZoom(1);
                return;
            }
            else if (que == "MIN")
            {
                SetZoom(0.1486436280241437);
                return;
            }
            else if (que == "DEFAULT")
            {
                SetZoom(0.683013455);
                return;
            }
        }

        #endregion
        /// <summary>
        /// Cleans thread
        /// </summary>
        public void Close()
        {
            // Until this is called, the timer keeps ticking every 200 ms.
            this.ScrollTimer.Stop();
        }
    }
}
