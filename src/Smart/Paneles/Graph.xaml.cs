/*
 * Lays out the project's activities as boxes on a grid canvas, draws relation arrows between them,
 * and handles panning, zooming, dragging boxes to new cells and drawing new relations with the
 * mouse. UpdatePanel computes every cell position on a background task and fills Positions_XY, an
 * occupancy grid shared by the placement helpers. It then uses the dispatcher to rebuild the
 * canvas through ClearAll, AddRelations and Finish_GraphRender. Mouse handlers move through the
 * states of the Mode enum, and a timer scrolls the parent ScrollViewer while a drag or a relation
 * line nears its edge. LockUpdate stops a layout from starting while another one is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.IO;
using System.Printing;
using Lanravio.Properties;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Microsoft.Win32;
using Smart.UI;
using Smart.Objetos;
using System.Windows.Threading;

namespace Smart.Paneles
{
    /// <summary>
    /// Interaction logic for Graph.xaml
    /// </summary>
    public partial class Graph : UserControl
    {
        /// <summary>
        /// The optional Resource argument is never passed by the calls shown here, so listeners
        /// receive null for it.
        /// </summary>
        public delegate void SelectedActivityHandler(Activity Activity, Resource res = null);
        public delegate void NewRelationHandler(Relation Relation);
        public delegate void SelectedRelationHandler(Relation Relation);

        /// <summary>
        /// Raised when a box is pressed, with the parent process when the box shows a subactivity,
        /// and when a row is clicked in Takt mode.
        /// </summary>
        public event SelectedActivityHandler SelectedActivityEvent;
        public event SelectedRelationHandler SelectedRelation;
        public event NewRelationHandler NewRelation;

        Activity selectedActivity;
        /// <summary>
        /// Setting a different activity refreshes the highlights at once. Assigning the current
        /// value does nothing, so listeners can set it back without extra redraws.
        /// </summary>
        public Activity SelectedActivity
        {
            get
            {
                return selectedActivity;
            }
            set
            {
                if (value == selectedActivity)
                    return;

                selectedActivity = value;
                UpdateSelectedActivity();
            }
        }

        public Relation ActiveRelation
        {
            get
            {
                return activeRelation;
            }
            set
            {
                // Null and the current relation are ignored, so this setter cannot clear the
                // selection. Use SelectRelation with Force to replace the active relation
                // directly.
                if (activeRelation == value || value == null)
                    return;

                SelectRelation(value);
            }
        }

        /// <summary>
        /// Traslate is a box drag, Pan is a background drag that scrolls the view, and NewRelation
        /// is a line being drawn from a box connector. SelectRelation is declared but is not set by
        /// the handlers in this class.
        /// </summary>
        enum Mode
        {
            None, Traslate, Pan, SelectRelation, NewRelation
        }

        /// <summary>
        /// One entry in a predecessor list. ConAct is the predecessor as it is shown on the grid
        /// (its parent process outside Takt mode), and rel is the group leader of the relation that
        /// links it.
        /// </summary>
        class SimplifiedRelationTo
        {
            public Activity ConAct { get; set; }
            public Relation rel { get; set; }
        }

        /// <summary>
        /// Keys are the activities that have a box. Outside Takt mode a subactivity is collapsed
        /// into its parent process, so only the process is a key.
        /// </summary>
        Dictionary<Activity, GraphBox> GraphBoxes;
        GraphBox SelectedBox;

        /// <summary>
        /// Keyed only by group-leader relations, because AddRelation draws nothing for other
        /// relations.
        /// </summary>
        Dictionary<Relation, GraphArrow> GraphArrows;
        /// <summary>
        /// A single green or red outline reused for every drag. It marks the grid cell the dragged
        /// box would land in. ClearAll adds it back to the canvas after each clear.
        /// </summary>
        Rectangle DestinationRectangle;
        /// <summary>
        /// Rubber-band line shown while a new relation is drawn. Its start is fixed at the source
        /// connector and its end follows the pointer.
        /// </summary>
        Line RelationLine;
        Proyect Project;
        /// <summary>
        /// The scale factor of cTransform, kept in a field so pixel positions from the scroll
        /// viewer can be turned into unscaled canvas units.
        /// </summary>
        double CurrentZoom = 1;
        /// <summary>
        /// Occupancy grid indexed [column][row]. True means a box already holds that cell. Columns
        /// are grown on demand, so they can differ in length unless UpdateMatrixSize_Cuadrada has
        /// squared them.
        /// </summary>
        List<List<bool>> Positions_XY;
        Relation activeRelation;
        public ScrollViewer ParentScroll;
        /// <summary>
        /// Takt mode only: a highlight rectangle behind each row and the id and name labels at its
        /// left edge, all keyed by the activity of the row.
        /// </summary>
        Dictionary<Activity, Rectangle> SelectedTaktBackground;
        Dictionary<Activity, TextBlock> TagTaktId;
        Dictionary<Activity, TextBlock> TagTaktName;

        /// <summary>
        /// The canvas size in unscaled units. The outer ParentGrid is this size multiplied by
        /// CurrentZoom so the ScrollViewer sees the zoomed extent.
        /// </summary>
        double GRAPHWidth, GRAPHHeight;

        /// <summary>
        /// Set while a layout is queued or running. UpdatePanel returns at once while it is true,
        /// and Finish_GraphRender, the task's final step and UpdateSelectedActivity with no
        /// selection clear it.
        /// </summary>
        public bool LockUpdate;
        public bool TaktBackWard;

        /// <summary>
        /// Ticks every 200 ms from construction until Close and calls Canvas_AutoMove, which acts
        /// only during a box drag or while a relation is being drawn.
        /// </summary>
        DispatcherTimer ScrollTimer;
        GraphBox StartingRelationBox;
        /// <summary>
        /// StartPoint is the last pointer position used for panning, or for the Takt row click.
        /// DesfaseBoxIni is the offset of the pointer inside the dragged box, so the box does not
        /// jump under the cursor.
        /// </summary>
        Point StartPoint, DesfaseBoxIni;
        Mode ActualMode;
        Variables.GraphModes GraphModeAnt = Variables.GraphMode;
        /// <summary>
        /// Scroll offsets at mouse down and mouse up. In Takt mode they tell a click apart from a
        /// pan.
        /// </summary>
        Tuple<double, double> StartOfSset, FinishOfSset;
        Point? ScrollMousePosition;
        /// <summary>
        /// Width in pixels of the edge band that triggers auto-scroll, and the size of each scroll
        /// step.
        /// </summary>
        const double delta_move = 30;

        int BoxesMaxX, BoxesMaxY;

        /// <summary>
        /// Maps every activity laid out in this pass to the distinct predecessors it must be placed
        /// after. It is built by UpdatePanel and read by ClearAll and the UI part of the layout.
        /// </summary>
        Dictionary<Activity, List<SimplifiedRelationTo>> Predecesoras;

        Task task;
        bool IsProcessingGraph, IsSelectingRelationship;

        /// <summary>
        /// All mouse input is handled at the control level. Boxes mark their own left-button
        /// presses as handled, so only presses on the background reach Canvas_MouseDown and start a
        /// pan.
        /// </summary>
        public Graph()
        {
            InitializeComponent();

            GraphBoxes = new Dictionary<Activity, GraphBox>();
            GraphArrows = new Dictionary<Relation, GraphArrow>();

            // Sized to one grid cell. It starts hidden and is shown only while a box is dragged
            // outside Takt mode.
            DestinationRectangle = new Rectangle()
            { Height = Variables.GraphHeight, Width = Variables.GraphWidth, StrokeThickness = 2, Stroke = Brushes.Green, Visibility = Visibility.Hidden };

            this.MouseMove += Canvas_MouseMove;
            this.MouseUp += Canvas_MouseUp;
            this.MouseDown += Canvas_MouseDown;
            this.MouseWheel += ZoomMouseWheel;
            this.MouseLeave += Canvas_MouseLeave;

            // The Z index of Int32.MaxValue keeps the line above every box and arrow while it is
            // drawn.
            RelationLine = new Line()
            {
                Stroke = Brushes.Red,
                StrokeThickness = 1,
                Visibility = Visibility.Hidden
            };
            Canvas.SetZIndex(RelationLine, Int32.MaxValue);

            // Started here rather than only during drags, so Close must be called to stop it when
            // the control is discarded.
            ScrollTimer = new DispatcherTimer();
            ScrollTimer.Tick += Canvas_AutoMove;
            ScrollTimer.Interval = TimeSpan.FromMilliseconds(200);
            ScrollTimer.Start();
        }

        /// <summary>
        /// Must be called before any layout: UpdatePanel and Graph_Mode_Click return without work
        /// while Project is null. The canvas is sized and zoomed before the lock flags are copied
        /// and a full layout is queued.
        /// </summary>
        public void SetProject(Proyect Project)
        {
            this.Project = Project;

            Graph_Mode_Click();
            SetSize();

            SetZoom(0.683013455);

            foreach (var item in Project.AllActivites)
            {
                item.ModePositionLocked = item.GraphPositionLocked;
                item.ModePositionLocked = item.GraphPositionLockedLinear;
            }

            UpdatePanel();
        }

        /// <summary>
        /// Called on the UI thread from the dispatched part of UpdatePanel. Every child of the
        /// canvas is dropped, so the reusable rectangle and relation line are put back first, and a
        /// fresh box is created for each activity.
        /// </summary>
        private void ClearAll()
        {
            DestinationRectangle.Height = Variables.GraphHeight;
            DestinationRectangle.Width = Variables.GraphWidth;
            DestinationRectangle.StrokeThickness = 2;
            DestinationRectangle.Stroke = Brushes.Green;
            DestinationRectangle.Visibility = Visibility.Hidden;

            GraphBoxes.Clear();
            GraphArrows.Clear();
            cv_graph.Children.Clear();

            cv_graph.Children.Add(DestinationRectangle);
            cv_graph.Children.Add(RelationLine);

            // Outside Takt mode the boxes follow the keys of Predecesoras, which already hold
            // parent processes instead of subactivities. In Takt mode each subactivity gets its
            // own box, and an activity without subactivities gets one for itself.
            if (Variables.GraphMode != Variables.GraphModes.Takt)
            {
                foreach (var item in Predecesoras.Keys)
                {
                    AddActivity(item, false);
                }
            }
            else
            {
                foreach (var act in Project.AllActivites)
                    if (act.SubActivities.Count == 0)
                        AddActivity(act, false);
                    else
                        foreach (var subact in act.SubActivities)
                            AddActivity(subact, false);
            }
        }

        /// <summary>
        /// Replaces the whole transform, so any earlier zoom is discarded and the scale origin is
        /// the top-left corner. For example, zoom 0.5 with an unscaled width of 2000 makes
        /// ParentGrid 1000 wide.
        /// </summary>
        public void SetZoom(double zoom)
        {
            System.Windows.Media.Matrix matriz = Matrix.Identity;
            matriz.Scale(zoom, zoom);

            CurrentZoom = matriz.M11;

            cTransform.Matrix = matriz;

            ParentGrid.Width = GRAPHWidth * CurrentZoom;
            ParentGrid.Height = GRAPHHeight * CurrentZoom;
        }

        /// <summary>
        /// Start and Finish come from a box connector. Start records the source box and anchors the
        /// red line at its connector point. Finish on a different box turns the two connector modes
        /// into a relation and raises NewRelation. A Finish with no recorded start only cancels
        /// that box.
        /// </summary>
        private void GraphBox_RelationEvent(GraphBox GraphBox, GraphBox.RelationEventTypes RelationEventType)
        {
            if (RelationEventType == GraphBox.RelationEventTypes.Start)
            {
                StartingRelationBox = GraphBox;

                ActualMode = Mode.NewRelation;

                RelationLine.Visibility = Visibility.Visible;

                // The connector point is relative to the box, so the box's canvas position is
                // added to get canvas coordinates. Both ends start at the same point until the
                // pointer moves.
                RelationLine.X1 = RelationLine.X2 = Canvas.GetLeft(GraphBox) + GraphBox.RelationPoint.X;
                RelationLine.Y1 = RelationLine.Y2 = Canvas.GetTop(GraphBox) + GraphBox.RelationPoint.Y;

                System.Windows.Input.Mouse.OverrideCursor = Cursors.Pen;
            }
            else if (RelationEventType == GraphBox.RelationEventTypes.Finish && StartingRelationBox != null)
            {
                ActualMode = Mode.None;
                RelationLine.Visibility = Visibility.Hidden;

                System.Windows.Input.Mouse.OverrideCursor = null;

                // Dropping onto the source box creates nothing, but both boxes are still reset
                // below.
                if (StartingRelationBox != GraphBox)
                {
                    Relation.RType RelationType = Relation.RType.FS;

                    int Ini = 0, End = 0;

                    Relation rel;
                    // A finish-to-start link joins the last subactivity of the source to the first
                    // subactivity of the target, so a process is linked across its whole span.
                    if (StartingRelationBox.ConnectorMode == GraphBox.ConnectorModes.Finish && GraphBox.ConnectorMode == GraphBox.ConnectorModes.Start)
                    {
                        RelationType = Relation.RType.FS;
                        rel = new Relation(StartingRelationBox.Activity.LastSubActivity, GraphBox.Activity.FirstSubActivity,  RelationType, 0, 0);
                    }
                    else
                    {
                        // For FF and SS between two processes, End or Ini is set to 100, otherwise
                        // 0. A start-to-finish drop becomes SF, and every case other than FS links
                        // the first subactivities of both boxes.
                        if (StartingRelationBox.ConnectorMode == GraphBox.ConnectorModes.Finish && GraphBox.ConnectorMode == GraphBox.ConnectorModes.Finish)
                        {
                            End = (StartingRelationBox.Activity.IsProcess && GraphBox.Activity.IsProcess) ? 100 : 0;
                            RelationType = Relation.RType.FF;
                        }
                        else if (StartingRelationBox.ConnectorMode == GraphBox.ConnectorModes.Start && GraphBox.ConnectorMode == GraphBox.ConnectorModes.Start)
                        {
                            Ini = (StartingRelationBox.Activity.IsProcess && GraphBox.Activity.IsProcess) ? 100 : 0;
                            RelationType = Relation.RType.SS;
                        }
                        else if (StartingRelationBox.ConnectorMode == GraphBox.ConnectorModes.Start && GraphBox.ConnectorMode == GraphBox.ConnectorModes.Finish)
                        {
                            RelationType = Relation.RType.SF;
                        }

                        // The relation is only handed to NewRelation. Adding it to the project and
                        // drawing its arrow are left to that event's handler.
                        rel = new Relation(StartingRelationBox.Activity.FirstSubActivity, GraphBox.Activity.FirstSubActivity, RelationType, Ini, End);
                    }

                    NewRelation(rel);
                }

                StartingRelationBox.CancelRelation();
                GraphBox.CancelRelation();
            }
            else
                GraphBox.CancelRelation();
        }

        /// <summary>
        /// A left press on the background starts a pan. The pointer is read relative to the scroll
        /// viewer, because the canvas itself moves as the view scrolls. A right press cancels any
        /// mode so the context menu can open.
        /// </summary>
        private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                e.Handled = true;

                ActualMode = Mode.Pan;

                this.Cursor = Cursors.ScrollAll;

                StartPoint = e.GetPosition(ParentScroll);

                // Saved so that mouse up in Takt mode can check whether the view actually
                // scrolled.
                StartOfSset = new Tuple<double, double>(ParentScroll.HorizontalOffset, ParentScroll.VerticalOffset);
            }
            else if (e.RightButton == MouseButtonState.Pressed)
            {
                ActualMode = Mode.None;
                this.Cursor = null;
            }
        }

        /// <summary>
        /// Ends the current gesture. In Takt mode a press that scrolled the view by at most 5
        /// pixels on each axis counts as a click on a row. Outside Takt it commits a box drag, ends
        /// a pan, or cancels a relation that was released over the background.
        /// </summary>
        private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (Variables.GraphMode == Variables.GraphModes.Takt)
            {
                if (ActualMode == Mode.None)
                    return;

                FinishOfSset = new Tuple<double, double>(ParentScroll.HorizontalOffset, ParentScroll.VerticalOffset);
                double xAbs = Math.Abs(FinishOfSset.Item1 - StartOfSset.Item1);
                double yAbs = Math.Abs(FinishOfSset.Item2 - StartOfSset.Item2);
                // More than 5 pixels of scroll means the press was a pan, so no row is selected.
                if (xAbs > 5 || yAbs > 5)
                {
                    ActualMode = Mode.None;
                    this.Cursor = null;
                    return;
                }

                int Margin = (int)Variables.GraphCanvasMargingTop;
                // The press point is made absolute by adding the vertical scroll offset, then the
                // zoomed top margin is removed and the result is divided by the zoomed row pitch.
                // For example, with zoom 1, margin 30 and a row pitch of 100, a press at Y 200
                // with offset 100 gives (300 - 30) / 100 = 2, the third row.
                int POSY = (int)((StartPoint.Y + ParentScroll.VerticalOffset - Margin * CurrentZoom) / (CurrentZoom * (Variables.GraphMarginTop + Variables.GraphHeight)));

                // The rows are final activities, filtered to visible ones in project-grid mode,
                // which matches the order used to build the Takt rows in UpdatePanel.
                var list = Project.AllActivites.Where(x => x.IsFinal);
                if (Variables.Graph_ShowAsProjectGrid)
                    list = list.Where(x => x.Visible);

                if (list != null && POSY < list.Count())
                {
                    SelectedActivity = list.ElementAt(POSY);
                }

                SelectedActivityEvent(SelectedActivity);

                ActualMode = Mode.None;
                this.Cursor = null;

                e.Handled = true;
            }
            else if (ActualMode == Mode.Traslate)
            {
                System.Windows.Input.Mouse.OverrideCursor = null;

                ActualMode = Mode.None;
                DestinationRectangle.Visibility = Visibility.Hidden;

                // The cell is taken from the destination rectangle, which Canvas_MouseMove snapped
                // to a cell. Integer division truncates to the column and row index.
                int PosX = (int)(Canvas.GetLeft(DestinationRectangle) / (Variables.GraphMarginLeft + Variables.GraphWidth));
                int PosY = (int)(Canvas.GetTop(DestinationRectangle) / (Variables.GraphMarginTop + Variables.GraphHeight));

                UpdateMatrixSize(PosX, PosY);

                // An occupied cell, or a drop back on the box's own cell, restores the box's look
                // and snaps it back to its current cell without a new layout.
                if (Positions_XY[PosX][PosY] || (SelectedActivity.ModePositionX == PosX && SelectedActivity.ModePositionY == PosY))
                {
                    SelectedBox.Opacity = 1;
                    SelectedBox.Background = SelectedActivity.Brush;
                    SelectedBox.UpdateBox(PosX, PosY);
                    UpdateActivity(SelectedActivity);
                }
                else
                {
                    // The new cell is locked for the current mode and also stored in the Linear or
                    // Expanded fields. That way UpdateLockedPositions restores it after a mode
                    // switch, and the full layout then places other boxes around it.
                    SelectedActivity.ModePositionLocked = true;
                    SelectedActivity.ModePositionXLocked = PosX;
                    SelectedActivity.ModePositionYLocked = PosY;

                    if (Variables.GraphMode == Variables.GraphModes.Linear)
                    {
                        SelectedActivity.GraphPositionLockedLinear = true;
                        SelectedActivity.GraphPositionXLockedLinear = PosX;
                        SelectedActivity.GraphPositionYLockedLinear = PosY;
                    }
                    else if (Variables.GraphMode == Variables.GraphModes.Expanded)
                    {
                        SelectedActivity.GraphPositionLocked = true;
                        SelectedActivity.GraphPositionXLocked = PosX;
                        SelectedActivity.GraphPositionYLocked = PosY;
                    }

                    UpdatePanel();
                }
            }
            else if (ActualMode == Mode.Pan)
            {
                ActualMode = Mode.None;
                this.Cursor = null;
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
        /// While dragging, the box follows the pointer freely and the destination rectangle snaps
        /// to the cell under the pointer. While panning, the view scrolls by the pointer's movement
        /// since the last event. While drawing a relation, the line end tracks the pointer.
        /// </summary>
        private void Canvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
			if (ParentScroll == null || e == null)
				return;
			
            if (ActualMode == Mode.Traslate)
            {
                if (Variables.GraphMode == Variables.GraphModes.Takt)
                    return;

                Point CurrentMousePosition = e.GetPosition(cv_graph);
                if (SelectedBox == null)
                    return;

                // The cell pitch is margin plus box size, so with a left margin of 10 and a width
                // of 100 a pointer at X 250 falls in column 2.
                int PosX = (int)(CurrentMousePosition.X / (Variables.GraphMarginLeft + Variables.GraphWidth));
                int PosY = (int)(CurrentMousePosition.Y / (Variables.GraphMarginTop + Variables.GraphHeight));

                // The box is placed so the grab point stays under the cursor: the offset recorded
                // at mouse down is removed and the canvas margin is added back.
                Canvas.SetLeft(SelectedBox, CurrentMousePosition.X - DesfaseBoxIni.X + Variables.GraphCanvasMargingLeft);
                Canvas.SetTop(SelectedBox, CurrentMousePosition.Y - DesfaseBoxIni.Y + Variables.GraphCanvasMargingTop);

                // Continuing the example, the rectangle is placed at column 2's left edge: 2 × 110
                // + 10 plus the canvas margin.
                CurrentMousePosition.X = PosX * (Variables.GraphMarginLeft + Variables.GraphWidth) + Variables.GraphMarginLeft + Variables.GraphCanvasMargingLeft;
                CurrentMousePosition.Y = PosY * (Variables.GraphMarginTop + Variables.GraphHeight) + Variables.GraphMarginTop + Variables.GraphCanvasMargingTop;

                Canvas.SetLeft(DestinationRectangle, CurrentMousePosition.X);
                Canvas.SetTop(DestinationRectangle, CurrentMousePosition.Y);

                bool Available =
                    (SelectedActivity.ModePositionX == PosX && SelectedActivity.ModePositionY == PosY) ||
                    Positions_XY != null && PosX >= Positions_XY.Count || Positions_XY[PosX] != null && PosY >= Positions_XY[PosX].Count || !Positions_XY[PosX][PosY];

                SolidColorBrush NewBrush = new SolidColorBrush() { Opacity = 0.1 };
                if (Available)
                {
                    DestinationRectangle.Stroke = Brushes.Green;
                    NewBrush.Color = Colors.Green;
                    DestinationRectangle.Fill = NewBrush;
                    SelectedBox.Opacity = 1;
                    SelectedBox.Background = SelectedActivity.Brush;
                }
                else
                {
                    DestinationRectangle.Stroke = Brushes.Red;
                    NewBrush.Color = Colors.Red;
                    DestinationRectangle.Fill = NewBrush;
                    SelectedBox.Opacity = 0.5;
                    SelectedBox.Background = Brushes.Red;
                }

                ScrollMousePosition = e.GetPosition(ParentScroll);
            }
            else if (ActualMode == Mode.Pan)
            {
                Point CurrentMousePosition = e.GetPosition(ParentScroll);
                ParentScroll.ScrollToHorizontalOffset(ParentScroll.HorizontalOffset - (CurrentMousePosition.X - StartPoint.X));
                ParentScroll.ScrollToVerticalOffset(ParentScroll.VerticalOffset - (CurrentMousePosition.Y - StartPoint.Y));

                StartPoint = CurrentMousePosition;
            }
            else if (ActualMode == Mode.NewRelation)
            {
                Point CurrentMousePosition = e.GetPosition(cv_graph);
                double xt = RelationLine.X1 - CurrentMousePosition.X;
                double yt = RelationLine.Y1 - CurrentMousePosition.Y;
                double dt = Math.Sqrt(xt * xt + yt * yt);
                // The line end is pulled 5 units back along the line toward its start, so the tip
                // stops just short of the pointer.
                RelationLine.Y2 = CurrentMousePosition.Y + 5 * yt / dt;
                RelationLine.X2 = CurrentMousePosition.X + 5 * xt / dt;
                ScrollMousePosition = e.GetPosition(ParentScroll);
            }
        }

        private void Canvas_MouseLeave(object sender, MouseEventArgs e)
        {
            if (ActualMode == Mode.Pan)
            {
                ActualMode = Mode.None;
                this.Cursor = null;
            }
        }

        /// <summary>
        /// Runs on every timer tick. It scrolls by delta_move when the last recorded pointer
        /// position lies within the left, right or top 30-pixel band, or the bottom 60-pixel band,
        /// of the scroll viewer. It does nothing unless a box drag or a relation line is in
        /// progress, or while Variables.IFC_Play4D is set.
        /// </summary>
        private void Canvas_AutoMove(object sender, EventArgs e)
        {
            if ((ActualMode != Mode.NewRelation && ActualMode != Mode.Traslate) || ScrollMousePosition == null || Variables.IFC_Play4D)
                return;

            double PosX = ScrollMousePosition.Value.X;
            double PosY = ScrollMousePosition.Value.Y;
            // ScrollMousePosition is updated only by mouse moves, so holding the pointer still
            // near an edge keeps scrolling on every tick.
            if (0 <= PosX && PosX <= delta_move)
            {
                ParentScroll.ScrollToHorizontalOffset(ParentScroll.HorizontalOffset - delta_move);
            }
            else if (ParentScroll.ActualWidth - delta_move <= PosX && PosX <= ParentScroll.ActualWidth)
            {
                ParentScroll.ScrollToHorizontalOffset(ParentScroll.HorizontalOffset + delta_move);
            }

            if (0 <= PosY && PosY <= delta_move)
            {
                ParentScroll.ScrollToVerticalOffset(ParentScroll.VerticalOffset - delta_move);
            }
            else if (ParentScroll.ActualHeight - 60 <= PosY && PosY <= ParentScroll.ActualHeight)
            {
                ParentScroll.ScrollToVerticalOffset(ParentScroll.VerticalOffset + delta_move);
            }
        }

        /// <summary>
        /// Ctrl+wheel zooms by a factor of 1.1 per notch, kept between 0.1486436280241437 and 1.
        /// Shift+wheel scrolls horizontally by the wheel delta. Other wheel input is left
        /// unhandled, so the ScrollViewer scrolls vertically.
        /// </summary>
        private void ZoomMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                Matrix Matriz = cTransform.Matrix;

                double delta = e.Delta >= 0 ? 1.1 : (1.0 / 1.1);
                var p = e.GetPosition(ParentScroll);

                // Zooming in is allowed only while the result stays at or below 1, and any step
                // must stay at or above the same minimum used by the MIN menu item.
                if (delta < 1 || Matriz.M11 * delta <= 1)
                    if (Matriz.M11 * delta >= 0.1486436280241437)
                    {
                        Matriz.ScaleAtPrepend(delta, delta, 0, 0);
                        CurrentZoom = Matriz.M11;

                        // The new offset is (offset + pointer) × delta − pointer, which keeps the
                        // content under the cursor still. For example, offset 100, pointer 200 and
                        // delta 1.1 give 300 × 1.1 − 200 = 130.
                        ParentScroll.ScrollToHorizontalOffset(ParentScroll.HorizontalOffset * delta - p.X * (1 - delta));
                        ParentScroll.ScrollToVerticalOffset(ParentScroll.VerticalOffset * delta - p.Y * (1 - delta));

                        cTransform.Matrix = Matriz;

                        ParentGrid.Width = GRAPHWidth * CurrentZoom;
                        ParentGrid.Height = GRAPHHeight * CurrentZoom;
                    }

                e.Handled = true;
            }
            else if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                var Offset = ParentScroll.HorizontalOffset;
                e.Handled = true;
                Offset -= e.Delta;
                ParentScroll.ScrollToHorizontalOffset(Offset);
            }
        }

        /// <summary>
        /// Re-runs the layout only when Variables.GraphMode differs from the mode used for the last
        /// layout. In that case it then scrolls to the selected activity and records the new mode.
        /// With no project or no change, it just releases LockUpdate.
        /// </summary>
        public void Graph_Mode_Click()
        {
            if (Project == null || GraphModeAnt == Variables.GraphMode)
            {
                LockUpdate = false;
                return;
            }
			
			
			UpdatePanel();
			
			
            if(GraphModeAnt != Variables.GraphMode){
                    GoToSelectedActivity();
            }

            GraphModeAnt = Variables.GraphMode;
        }

        /// <summary>
        /// Copies the stored per-mode positions and locks of every activity into the shared
        /// ModePosition fields that the layout reads. Linear and Expanded keep separate stored
        /// values, while Takt starts every activity unlocked at 0,0.
        /// </summary>
        private void UpdateLockedPositions()
        {
            foreach (var item in Project.AllActivites)
            {
                if (Variables.GraphMode == Variables.GraphModes.Expanded)
                {
                    item.ModePositionLocked = item.GraphPositionLocked;
                    item.ModePositionXLocked = item.GraphPositionXLocked;
                    item.ModePositionYLocked = item.GraphPositionYLocked;
                    item.ModePositionX = item.GraphPositionX;
                    item.ModePositionY = item.GraphPositionY;
                }
                else if (Variables.GraphMode == Variables.GraphModes.Linear)
                {
                    item.ModePositionLocked = item.GraphPositionLockedLinear;
                    item.ModePositionXLocked = item.GraphPositionXLockedLinear;
                    item.ModePositionYLocked = item.GraphPositionYLockedLinear;
                    item.ModePositionX = item.GraphPositionXLinear;
                    item.ModePositionY = item.GraphPositionYLinear;
                }
                else
                {
                    item.ModePositionLocked = false;
                    item.ModePositionXLocked = 0;
                    item.ModePositionYLocked = 0;
                    item.ModePositionX = 0;
                    item.ModePositionY = 0;
                }
            }
        }

        /// <summary>
        /// Runs the layout on a new Task so the UI thread is not blocked while cells are computed.
        /// The task ends with a synchronous Dispatcher.Invoke, so the rendering finishes before the
        /// task clears LockUpdate. The steps are: collect predecessors, place root activities,
        /// place the rest by mode, then redraw on the UI thread.
        /// </summary>
        public void UpdatePanel()
        {
            if (Project == null || Project.SortedActivites == null || LockUpdate)
                return;

            LockUpdate = true;

            // A fresh grid each pass. The task locks on this instance, so a later call that
            // replaces the field does not share the lock with a pass that is still running.
            Positions_XY = new List<List<bool>>();

            task = new Task(() =>
            {
                lock (Positions_XY)
                {
                    // Outside Takt mode every subactivity is mapped to its parent process, so each
                    // process becomes a single key and a single box.
                    Predecesoras = new Dictionary<Activity, List<SimplifiedRelationTo>>();

                    try
                    {
                        LockUpdate = true;
                        BoxesMaxX = 0;
                        BoxesMaxY = 0;

                        UpdateLockedPositions();

                        BoxesMaxX = 0;
                        BoxesMaxY = 0;

                        var Activities = Project?.SortedActivites;

                        if (Variables.GraphMode != Variables.GraphModes.Takt)
                        {
                            foreach (var act in Activities)
                            {
                                Activity activity = act.IsSubActivity ? act.ParentProcess : act;

                                if (!Predecesoras.ContainsKey(activity))
                                    Predecesoras.Add(activity, new List<SimplifiedRelationTo>());
                            }
                        }
                        else
                        {
                            foreach (var act in Activities)
                                if (!Predecesoras.ContainsKey(act))
                                    Predecesoras.Add(act, new List<SimplifiedRelationTo>());
                        }

                        // An unlocked activity restarts at 0,0 on each pass. A locked one starts
                        // from its locked cell, and placement may only push it to a later column
                        // or row.
                        foreach (var Acti in Predecesoras.Keys)
                        {
                            Acti.ModePositionX = Acti.ModePositionLocked ? Acti.ModePositionXLocked : 0;
                            Acti.ModePositionY = Acti.ModePositionLocked ? Acti.ModePositionYLocked : 0;

                            // Only one entry is kept per predecessor and relation type. For
                            // example, two FS links from the same process add one entry, while an
                            // FS link and an SS link add two.
                            foreach (var rel in Acti.Predeccessors)
                            {
                                Activity fromParent = rel.FromActivity.IsSubActivity && Variables.GraphMode != Variables.GraphModes.Takt ? rel.FromActivity.ParentProcess : rel.FromActivity;
                                if (!Predecesoras[Acti].Any(x => x.ConAct == fromParent && x.rel.Type == rel.GroupLeader.Type))
                                {
                                    SimplifiedRelationTo a = new SimplifiedRelationTo()
                                    {
                                        ConAct = fromParent,
                                        rel = rel.GroupLeader,
                                    };
                                    Predecesoras[Acti].Add(a);
                                }
                            }
                            // Relations entering a process's subactivities are lifted to the
                            // process. Links from its own subactivities are skipped, so a process
                            // never precedes itself. In Linear mode only one entry per predecessor
                            // is kept, whatever the relation type.
                            foreach (var SubActi in Acti.SubActivities)
                            {
                                foreach (var Rel in SubActi.Predeccessors)
                                {
                                    Activity fromParent = Rel.FromActivity.IsSubActivity && Variables.GraphMode != Variables.GraphModes.Takt ? Rel.FromActivity.ParentProcess : Rel.FromActivity;
                                    if (fromParent != Acti)
                                    {
                                        if (Variables.GraphMode == Variables.GraphModes.Linear)
                                        {
                                            if (!Predecesoras[Acti].Any(x => x.ConAct == fromParent))
                                            {
                                                SimplifiedRelationTo a = new SimplifiedRelationTo()
                                                {
                                                    ConAct = fromParent,
                                                    rel = Rel.GroupLeader,
                                                };
                                                Predecesoras[Acti].Add(a);
                                            }
                                        }
                                        else if (!Predecesoras[Acti].Any(x => x.ConAct == fromParent && x.rel.Type == Rel.GroupLeader.Type))
                                        {
                                            SimplifiedRelationTo a = new SimplifiedRelationTo()
                                            {
                                                ConAct = fromParent,
                                                rel = Rel.GroupLeader,
                                            };
                                            Predecesoras[Acti].Add(a);
                                        }
                                    }
                                }
                            }
                        }

                        // First collects the roots: activities whose predecessor list is empty, or
                        // in project-grid mode, empty after ignoring hidden predecessors.
                        // Subactivities are mapped to their parent process.
                        var First = new List<Activity>();

                        if (Variables.Graph_ShowAsProjectGrid)
                        {
                            for (int i = 0; i < Activities.Count; i++)
                            {
                                var item = Activities[i];
                                Activity Act = item.IsSubActivity ? item.ParentProcess : item;

                                if (Act.Visible)
                                {
                                    List<Activity> Temp = new List<Activity>();
                                    foreach (var Relation in Activities[i].Predeccessors)
                                    {
                                        Activity Pred = Relation.FromActivity.IsSubActivity ? Relation.FromActivity.ParentProcess : Relation.FromActivity;
                                        if (Pred.Visible && !Temp.Contains(Pred))
                                            Temp.Add(Pred);
                                    }

                                    if (Temp.Count == 0 && !First.Contains(Act))
                                        First.Add(Act);
                                }
                            }
                        }
                        else
                        {
                            // Outside project-grid mode a subactivity with no predecessors also
                            // makes its parent process a root, even if the process has other
                            // incoming links. The same process can then appear more than once
                            // here.
                            First = new List<Activity>(Activities.Where(x => x.Predeccessors.Count == 0));
                            for (int i = 0; i < First.Count; i++)
                            {
                                First[i] = First[i].IsSubActivity ? First[i].ParentProcess : First[i];
                            }
                        }

                        var Plegables = new List<Activity>();

                        // Each root takes the first free cell going down from its start cell, so
                        // unlocked roots stack in column 0 as rows 0, 1, 2 and so on. Plegables
                        // tracks every activity already placed in this pass.
                        foreach (var item in First)
                        {
                            UpdateMatrixSize(item.ModePositionX, item.ModePositionY);

                            while (Positions_XY[item.ModePositionX][item.ModePositionY])
                            {
                                item.ModePositionY++;
                                UpdateMatrixSize(item.ModePositionX, item.ModePositionY);
                            }

                            Positions_XY[item.ModePositionX][item.ModePositionY] = true;

                            if (!Plegables.Contains(item))
                                Plegables.Add(item);
                        }

                        int PosX = 0, PosY = 0;
                        // Linear layout: an activity goes one column right of its furthest placed
                        // predecessor and no higher than the lowest of them, unless it is locked.
                        // It then moves down until its cell is free and no placed box sits in that
                        // row to the right of the predecessor's column, which keeps the row open
                        // for the link.
                        if (Variables.GraphMode == Variables.GraphModes.Linear)
                        {
                            foreach (var Acti in Predecesoras.Keys)
                            {
                                if (!Acti.Visible && Variables.Graph_ShowAsProjectGrid)
                                    continue;

                                int O_PosX = Acti.ModePositionX, O_PosY = Acti.ModePositionY;

                                PosX = Acti.ModePositionX;
                                PosY = Acti.ModePositionY;

                                // A root placed in the previous step releases its cell first, so
                                // it does not block its own re-placement.
                                if (Plegables.Contains(Acti))
                                {
                                    UpdateMatrixSize_Cuadrada(PosX, PosY);
                                    if (Positions_XY.Count() > O_PosX && Positions_XY[O_PosX].Count() > O_PosY)
                                        Positions_XY[O_PosX][O_PosY] = false;
                                }

                                foreach (var Conector in Predecesoras[Acti])
                                {
                                    Activity Conectado_A = Conector.ConAct;

                                    if (!Conectado_A.Visible && Variables.Graph_ShowAsProjectGrid)
                                        continue;

                                    if (Plegables.Contains(Conectado_A))
                                    {
                                        PosX = Math.Max(Conectado_A.ModePositionX + 1, PosX);
                                        if (!Acti.ModePositionLocked)
                                            PosY = Math.Max(Conectado_A.ModePositionY, PosY);

                                        bool Continuar = false;
                                        // The loop exits when the row is free in the predecessor
                                        // column range: add looks for a placed box beyond both
                                        // columns, and and looks for one between them. A box
                                        // exactly at PosX is left to the free-cell check inside
                                        // AdjustPosition_Y_Lineal.
                                        while (!Continuar)
                                        {
                                            PosY = AdjustPosition_Y_Lineal(Acti, PosX, PosY);
                                            bool add = Plegables.Any(x => x.ModePositionY == PosY && Conectado_A.ModePositionX < x.ModePositionX && PosX < x.ModePositionX);
                                            bool and = Plegables.Any(x => x.ModePositionY == PosY && Conectado_A.ModePositionX < x.ModePositionX && x.ModePositionX < PosX);
                                            bool or = false;
                                            Continuar = !add && !and && !or;

                                            if (!Continuar)
                                                PosY++;
                                        }
                                    }
                                }

                                if (!Plegables.Contains(Acti))
                                    Plegables.Add(Acti);

                                Acti.ModePositionX = PosX;
                                Acti.ModePositionY = PosY;
                                UpdateMatrixSize_Cuadrada(PosX, PosY);
                                Positions_XY[PosX][PosY] = true;
                                BoxesMaxX = Math.Max(BoxesMaxX, Acti.ModePositionX);
                                BoxesMaxY = Math.Max(BoxesMaxY, Acti.ModePositionY);
                            }
                        }
                        else if (Variables.GraphMode == Variables.GraphModes.Expanded)
                        {
                            // Expanded layout: each placed predecessor pushes the activity by a
                            // column offset et1 and a row offset et2 chosen from the relation
                            // type. The result is the largest push over all predecessors, then the
                            // first free cell is searched from there.
                            string tipo = "";
                            int et1 = 0, et2 = 0;
                            foreach (var Acti in Predecesoras.Keys)
                            {
                                if (!Acti.Visible && Variables.Graph_ShowAsProjectGrid)
                                    continue;

                                int O_PosX = Acti.ModePositionX, O_PosY = Acti.ModePositionY;

                                PosX = Acti.ModePositionX;
                                PosY = Acti.ModePositionY;

                                // A box placed earlier in this pass frees its old cell, because it
                                // is about to be placed again.
                                if (Plegables.Contains(Acti))
                                    Positions_XY[O_PosX][O_PosY] = false;

                                foreach (var Conector in Predecesoras[Acti])
                                {
                                    Activity Conectado_A = Conector.ConAct;

                                    if (!Conectado_A.Visible && Variables.Graph_ShowAsProjectGrid)
                                        continue;

                                    if (Plegables.Contains(Conectado_A))
                                    {
                                        tipo = Conector.rel.Type.ToString();
                                        // Between two processes, the link counts as FS only if it
                                        // runs from the predecessor's last subactivity to this
                                        // activity's first subactivity. Any other link between
                                        // them is laid out like FF, one column right and one row
                                        // down.
                                        if (Conectado_A.IsProcess && Acti.IsProcess)
                                        {
                                            Activity Conectado_A_fl = Conector.rel.FromActivity;
                                            Activity Conectado_B_fl = Conector.rel.ToActivity;

                                            tipo = Conectado_A_fl == Conectado_A.LastSubActivity && Conectado_B_fl == Acti.FirstSubActivity ? "FS" : "FF";

                                            et1 = 1;
                                            et2 = tipo == "FS" ? 0 : 1;
                                        }
                                        else if (Conectado_A.IsProcess && !Acti.IsProcess)
                                        {
                                            Activity Conectado_A_fl = Conector.rel.FromActivity;

                                            et1 = tipo == "FS" || tipo == "FF" || tipo == "SS" ? 1 : 0;
                                            et2 = Conectado_A_fl == Conectado_A.LastSubActivity && tipo == "FS" ? 0 : 1;
                                        }
                                        else if (!Conectado_A.IsProcess && Acti.IsProcess)
                                        {
                                            Activity Conectado_B_fl = Conector.rel.ToActivity;

                                            et1 = tipo == "FS" || tipo == "FF" || tipo == "SS" ? 1 : 0;
                                            et2 = Conectado_B_fl == Acti.FirstSubActivity && tipo == "FS" ? 0 : 1;
                                        }
                                        else
                                        {
                                            if (tipo == "FS")
                                            {
                                                et1 = 1;
                                                et2 = 0;
                                            }
                                            else if (tipo == "SS" || tipo == "FF")
                                            {
                                                et1 = 1;
                                                et2 = 1;
                                            }
                                            else if (tipo == "SF")
                                            {
                                                et1 = 0;
                                                et2 = 1;
                                            }
                                        }

                                        // For example, a predecessor at column 2, row 3 gives
                                        // column 3, row 3 for FS, column 3, row 4 for SS or FF,
                                        // and column 2, row 4 for SF.
                                        PosX = Math.Max(Conectado_A.ModePositionX + et1, PosX);
                                        PosY = Math.Max(Conectado_A.ModePositionY + et2, PosY);
                                    }
                                }
                                // An activity is re-placed only if it moved or has not been placed
                                // yet. An unmoved placed box keeps its cell, which is marked
                                // again below.
                                if (O_PosX != PosX || O_PosY != PosY || !Plegables.Contains(Acti))
                                {
                                    UpdateMatrixSize_Cuadrada(PosX, PosY);
                                    if (tipo == "FS" || tipo == "SF")
                                    {
                                        AdjustPosition_Y_Expanded(Acti, PosX, PosY);
                                    }
                                    else
                                    {
                                        AdjustPosition_XY(Acti, PosX, PosY);
                                    }
                                }
                                else
                                    Positions_XY[PosX][PosY] = true;

                                if (!Plegables.Contains(Acti))
                                    Plegables.Add(Acti);

                                BoxesMaxX = Math.Max(BoxesMaxX, Acti.ModePositionX);
                                BoxesMaxY = Math.Max(BoxesMaxY, Acti.ModePositionY);
                            }
                        }
                        else if (Variables.GraphMode == Variables.GraphModes.Takt)
                        {
                            BoxesMaxX = 0;
                            BoxesMaxY = 0;

                            // Takt layout: one row per final activity, with subactivities
                            // collapsed to their parent process and hidden ones skipped in
                            // project-grid mode. The row index is the position in ListActAux, and
                            // subactivities share their process's row.
                            var ListActAux = new List<Activity>();
                            foreach (var ActIni in Project.AllActivites.Where(x => x.IsFinal))
                            {
                                if (!ActIni.Visible && Variables.Graph_ShowAsProjectGrid)
                                    continue;

                                var PARActIni = ActIni.IsSubActivity ? ActIni.ParentProcess : ActIni;
                                if (!ListActAux.Contains(PARActIni))
                                    ListActAux.Add(PARActIni);
                            }

                            foreach (var item in ListActAux)
                            {
                                PosX = 0;
                                PosY = ListActAux.IndexOf(item.IsSubActivity ? item.ParentProcess : item);

                                item.ModePositionX = PosX;
                                item.ModePositionY = PosY;

                                foreach (var sub in item.SubActivities)
                                {
                                    sub.ModePositionX = PosX;
                                    sub.ModePositionY = PosY;
                                }
                            }

                            // Columns are pushed right along the links: an FS predecessor moves
                            // the activity one column past it, and any other type aligns it to the
                            // same column.
                            foreach (var ActIni in Predecesoras.Keys)
                            {
                                if (!ActIni.Visible && Variables.Graph_ShowAsProjectGrid)
                                    continue;

                                foreach (var Conector in Predecesoras[ActIni])
                                {
                                    Activity Conectado_A = Conector.ConAct;

                                    if (!Conectado_A.Visible && Variables.Graph_ShowAsProjectGrid)
                                        continue;

                                    var Add = Conector.rel.Type == Relation.RType.FS ? 1 : 0;
                                    ActIni.ModePositionX = Math.Max(Conectado_A.ModePositionX + Add, ActIni.ModePositionX);
                                }
                            }

                            foreach (var item in Activities)
                            {
                                BoxesMaxX = Math.Max(BoxesMaxX, item.ModePositionX);
                                BoxesMaxY = Math.Max(BoxesMaxY, item.ModePositionY);
                            }

                            // One extra column is kept so the row lines and highlights reach past
                            // the last box.
                            BoxesMaxX++;
                        }

                        // Canvas work must run on the UI thread. Invoke blocks this task until the
                        // redraw is done, so the layout results are not read by a second pass part
                        // way through.
                        System. Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            ClearAll();

                            cv_graph.UpdateLayout();

                            // Takt mode needs a wide left margin for the row labels. The other
                            // modes use a small fixed border.
                            if (Variables.GraphMode == Variables.GraphModes.Takt)
                            {
                                Variables.GraphCanvasMargingLeft = 150;
                                Variables.GraphCanvasMargingTop = 30;
                            }
                            else
                            {
                                Variables.GraphCanvasMargingLeft = 10;
                                Variables.GraphCanvasMargingTop = 10;
                            }

                            if (Variables.GraphMode == Variables.GraphModes.Takt)
                            {
                                int DespX = 30;
                                int DespY = (int)(Variables.GraphCanvasMargingTop + Variables.GraphMarginTop / 4);

                                foreach (var item in Project.AllActivites.Where(x => x.IsFinal))
                                {
                                    var text = new TextBlock()
                                    {
                                        Text = item.Id,
                                    };

                                    text.Measure(new Size(20, double.PositiveInfinity));
                                    text.Arrange(new Rect(text.DesiredSize));

                                    // The left margin grows to fit the widest activity id. For
                                    // example, an id 40 wide at zoom 0.5 gives (68 + 30) / 0.5 =
                                    // 196, and the multiplication by the zoom on the next step
                                    // gives a margin of 98.
                                    Variables.GraphCanvasMargingLeft = Math.Max((1.7 * text.ActualWidth + DespX) / CurrentZoom, Variables.GraphCanvasMargingLeft);
                                }

                                Variables.GraphCanvasMargingLeft = Variables.GraphCanvasMargingLeft * CurrentZoom;

                                SelectedTaktBackground = new Dictionary<Activity, Rectangle>();
                                TagTaktId = new Dictionary<Activity, TextBlock>();
                                TagTaktName = new Dictionary<Activity, TextBlock>();

                                // Local function that draws a gray line across the full graph
                                // width at the top edge of row PosY. It reads PosY when it is
                                // called, so it draws at whatever row the loop below has just set.
                                void DrawRowLine()
                                {
                                    Line Line = new Line()
                                    {
                                        StrokeThickness = 1,
                                        Stroke = Brushes.Gray,
                                    };

                                    Line.Y1 = Line.Y2 = 0;
                                    Line.X1 = 0;
                                    Line.X2 = Variables.GraphCanvasMargingLeft + (BoxesMaxX + 1) * (Variables.GraphWidth + Variables.GraphMarginLeft);

					                cv_graph.Children.Add(Line);
					                Canvas.SetLeft(Line, DespX);
					                Canvas.SetTop(Line, PosY * (Variables.GraphHeight + Variables.GraphMarginTop) + DespY);
                                }

                                // For each row: the id and name labels, a hidden yellow highlight
                                // behind the row, and a separator line at the row's top. Only the
                                // highlight and the labels are kept in the dictionaries so the
                                // selection can find them later.
                                foreach (var item in Project.AllActivites.Where(x => x.IsFinal))
                                {
                                    if (!item.Visible && Variables.Graph_ShowAsProjectGrid)
                                        continue;

                                    PosY = item.IsProcess ? item.FirstSubActivity.ModePositionY : item.ModePositionY;

                                    var text = new TextBlock()
                                    {
                                        Text = item.Id,
                                        FontSize = 20
                                    };

                                    cv_graph.Children.Add(text);
                                    Canvas.SetLeft(text, DespX);
                                    Canvas.SetTop(text, DespY + PosY * (Variables.GraphHeight + Variables.GraphMarginTop) + Variables.GraphMarginTop);
                                    TagTaktId.Add(item, text);

                                    var text2 = new TextBlock()
                                    {
                                        Text = item.Name,
                                        FontSize = 15
                                    };

                                    cv_graph.Children.Add(text2);
                                    Canvas.SetLeft(text2, DespX);
                                    Canvas.SetTop(text2, DespY + PosY * (Variables.GraphHeight + Variables.GraphMarginTop) + 0);
                                    TagTaktName.Add(item, text2);


                                    // The highlight spans the label margin and every column, and
                                    // its Z index of Int32.MinValue keeps it behind the boxes.
                                    var Rectangle = new Rectangle()
                                    {
                                        Width = Variables.GraphCanvasMargingLeft + (BoxesMaxX + 1) * (Variables.GraphWidth + Variables.GraphMarginLeft) + 2,
                                        Height = Variables.GraphHeight + Variables.GraphMarginTop,
                                        StrokeThickness = 2,
                                        Stroke = Brushes.Red,
                                        Fill = Brushes.Yellow,
                                        Opacity = 0.2,
                                        Visibility = Visibility.Hidden
                                    };

                                    cv_graph.Children.Add(Rectangle);
                                    Canvas.SetLeft(Rectangle, DespX - 2);
                                    Canvas.SetTop(Rectangle, DespY + PosY * (Variables.GraphHeight + Variables.GraphMarginTop));

                                    Canvas.SetZIndex(Rectangle, Int32.MinValue);
                                    SelectedTaktBackground.Add(item, Rectangle);

                                    DrawRowLine();
                                }

                                // The closing line is drawn below the last row. PosY still holds
                                // that row's index after the loop, so one step down gives its
                                // bottom edge.
                                PosY++;

                                DrawRowLine();
                            }

                            // Boxes are moved to their computed cells. Arrows are added only
                            // outside Takt mode, so a Takt layout draws no arrows of its own.
                            foreach (var Acti in Predecesoras.Keys)
                            {
                                if (GraphBoxes.ContainsKey(Acti))
                                {
                                    GraphBoxes[Acti].UpdateBox(Acti.ModePositionX, Acti.ModePositionY);
                                    if(Variables.GraphMode != Variables.GraphModes.Takt)
                                        AddRelations(Acti);
                                }
                            }

                            Finish_GraphRender();
                        }), System.Windows.Threading.DispatcherPriority.Render);
                    }
                    catch
                    {
                    }
                }

                LockUpdate = false;
            });

            task.Start();
        }

        /// <summary>
        /// Final UI step of a layout: resizes the canvas from BoxesMaxX and BoxesMaxY, reapplies
        /// the current zoom so ParentGrid matches the new size, restores selection and relation
        /// highlights, and releases LockUpdate.
        /// </summary>
        private void Finish_GraphRender()
        {
            if (Positions_XY == null)
                return;

            SetSize();

            SetZoom(CurrentZoom);

            UpdateSelectedActivity();

            if (activeRelation != null)
                SelectRelation(activeRelation);

            LockUpdate = false;

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }), System.Windows.Threading.DispatcherPriority.Send);
        }

        /// <summary>
        /// Grows the grid just enough that [X][Y] is a valid index, filling new cells with false.
        /// For example, on an empty grid X 3 and Y 2 add four columns and give column 3 three
        /// cells.
        /// </summary>
        private void UpdateMatrixSize(int X, int Y)
        {
            while (X >= Positions_XY.Count)
                Positions_XY.Add(new List<bool>());

            while (Y >= Positions_XY[X].Count)
                Positions_XY[X].Add(false);
        }

        /// <summary>
        /// Like UpdateMatrixSize, but every column is extended to Y + 1 cells, so any existing
        /// column can be indexed at row Y.
        /// </summary>
        private void UpdateMatrixSize_Cuadrada(int X, int Y)
        {
            while (X >= Positions_XY.Count)
                Positions_XY.Add(new List<bool>());

            for (int i = 0; i < Positions_XY.Count; i++)
                while (Y >= Positions_XY[i].Count)
                    Positions_XY[i].Add(false);
        }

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
        /// Returns the first free row at or below Y in column X. It does not mark the cell, so the
        /// caller must set it after choosing the final row.
        /// </summary>
        private int AdjustPosition_Y_Lineal(Activity item, int X, int Y)
        {
            UpdateMatrixSize_Cuadrada(X, Y);

            while (Positions_XY[X][Y])
            {
                Y++;
                UpdateMatrixSize_Cuadrada(X, Y);
            }

            return Y;
        }

        /// <summary>
        /// Moves down column X to the first free row, marks that cell and writes the position to
        /// the activity.
        /// </summary>
        private void AdjustPosition_Y_Expanded(Activity item, int X, int Y)
        {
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
        /// Moves diagonally, one column and one row at a time, to the first free cell, then marks
        /// it and writes the position. For example, if (3,4) is taken and (4,5) is free, the
        /// activity lands at (4,5).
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
        /// Two spare cells are added past the largest index on each axis. For example, BoxesMaxX 4
        /// gives a width for 6 columns plus the left margin.
        /// </summary>
        private void SetSize()
        {
            int Multiplier = 2;
            GRAPHWidth = Variables.GraphCanvasMargingLeft + (BoxesMaxX + Multiplier) * (Variables.GraphWidth + Variables.GraphMarginLeft);
            GRAPHHeight = Variables.GraphCanvasMargingTop + (BoxesMaxY + Multiplier) * (Variables.GraphHeight + Variables.GraphMarginTop);
            cv_graph.Width = GRAPHWidth;
            cv_graph.Height = GRAPHHeight;
        }

        /// <summary>
        /// Only final activities get a box, and outside Takt mode a subactivity is replaced by its
        /// parent process. Update queues a new layout. ClearAll passes false because it already
        /// runs inside one.
        /// </summary>
        public void AddActivity(Activity act, bool Update = true)
        {
            if (act.IsSubActivity && Variables.GraphMode != Variables.GraphModes.Takt)
                act = act.ParentProcess;

            if (!GraphBoxes.ContainsKey(act) && act.IsFinal)
            {
                var gb = new GraphBox(act);
                GraphBoxes.Add(act, gb);
                cv_graph.Children.Add(gb);
                Canvas.SetZIndex(gb, Int32.MaxValue);

                if (Update)
                    UpdatePanel();

                gb.RemovePin += GraphBox_RemovePin;
                gb.MouseDown += GraphBox_MouseDown;
                gb.RelationEvent += GraphBox_RelationEvent;

                // If the activity's parent node already has a box, that box is removed, so a node
                // and its parent are not shown together outside Takt mode.
                if (Variables.GraphMode != Variables.GraphModes.Takt)
                    if (((ActivityNode)(object)act).Parent != null && GraphBoxes.ContainsKey((Activity)((ActivityNode)(object)act).Parent))
                        RemoveActivity(((ActivityNode)(object)act).Parent, true);
            }
        }

        /// <summary>
        /// Removes the box and every arrow attached to it. Update queues a new layout so the
        /// remaining boxes can close the gap.
        /// </summary>
        public void RemoveActivity(Activity Activity, bool Update = true)
        {
            if (GraphBoxes.ContainsKey(Activity))
            {
                var gb = GraphBoxes[Activity];

                // RemoveRelation with TwoWay removes the relation from this list, so the loop
                // always takes the first item until the list is empty.
                while (gb.Connectors.Count > 0)
                    RemoveRelation(gb.Connectors[0], true);

                GraphBoxes.Remove(Activity);
                cv_graph.Children.Remove(gb);

                if (Update)
                    UpdatePanel();
            }
        }

        /// <summary>
        /// With no selection, every highlight is hidden and LockUpdate is released. Otherwise the
        /// Takt labels and the box id text are refreshed. Then every box and Takt row is
        /// highlighted according to the project's current selection rather than SelectedActivity
        /// alone.
        /// </summary>
        public void UpdateSelectedActivity()
        {
            if (SelectedActivity == null)
            {
                if (Variables.GraphMode == Variables.GraphModes.Takt && SelectedTaktBackground != null)
                {
                    foreach (var item in SelectedTaktBackground)
                    {
                        item.Value.Visibility = Visibility.Hidden;
                    }
                }
                else
                {
                    foreach (var item in GraphBoxes)
                    {
                        item.Value.SelectionBackground.Visibility = Visibility.Hidden;
                    }
                }

                LockUpdate = false;
                return;
            }

            if (TagTaktId != null && TagTaktId.ContainsKey(SelectedActivity))
            {
                TagTaktId[SelectedActivity].Text = SelectedActivity.Id;
            }

            if (TagTaktName != null && TagTaktName.ContainsKey(SelectedActivity))
            {
                TagTaktName[SelectedActivity].Text = SelectedActivity.Name;
            }

            // The project selection can hold several activities, so more than one box or row can
            // be highlighted at once.
            List<Activity> SelectedActivites = Proyect.GetSelection();

            if(GraphBoxes.ContainsKey(SelectedActivity)) 
                (GraphBoxes[SelectedActivity].Children[5] as TextBlock).Text = SelectedActivity.Id;
                

            foreach (var item in GraphBoxes)
            {
                if (SelectedActivites.Contains(item.Key) && Variables.GraphMode != Variables.GraphModes.Takt)
                    item.Value.SelectionBackground.Visibility = Visibility.Visible;
                else
                    item.Value.SelectionBackground.Visibility = Visibility.Hidden;
            }

            // A row is highlighted when a selected activity is its activity or belongs to it as a
            // subactivity.
            if (Variables.GraphMode == Variables.GraphModes.Takt && SelectedTaktBackground != null)
            {
                foreach (var tag in SelectedTaktBackground)
                {
                    bool Visible = SelectedActivites.Any(x => x.ParentProcess == tag.Key || x == tag.Key);
                    SelectedTaktBackground[tag.Key].Visibility = Visible ? Visibility.Visible : Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// For a boxed activity it moves the box to the activity's current cell. The box is removed
        /// if the activity is no longer final; otherwise its arrows are redrawn. With null, arrows
        /// whose relation no longer appears among its source's successors are removed and a full
        /// layout is queued.
        /// </summary>
        public void UpdateActivity(Activity act)
        {
            if (act != null && GraphBoxes.ContainsKey(act))
            {
                var Act = GraphBoxes[act];
                Act.UpdateBox(act.ModePositionX, act.ModePositionY);

                if (!act.IsFinal)
                {
                    RemoveActivity(act, true);
                }
                else
                {
                    for (int i = 0; i < Act.Connectors.Count; i++)
                    {
                        UpdateRelation(Act.Connectors[i]);
                    }
                }
            }

            if (act == null)
            {
                var ToDelete = new List<Relation>();

                foreach (var Acti in GraphArrows.Keys)
                    if (Acti.FromActivity.Successors.IndexOf(Acti) < 0)
                        ToDelete.Add(Acti);

                for (int i = 0; i < ToDelete.Count; i++)
                {
                    RemoveRelation(ToDelete[i], true);
                }

                UpdatePanel();
            }
        }

        /// <summary>
        /// When the given activity lost stale arrows, the whole layout is recomputed. Otherwise
        /// boxes are only moved to their stored cells and arrows recoloured, without a new layout.
        /// </summary>
        public void UpdateAllActivities(Activity Activity = null)
        {
            if (Activity != null && CleanActivityRelations(Activity))
            {
                UpdatePanel();
                return;
            }

            foreach (GraphBox gb in GraphBoxes.Values)
            {
                gb.UpdateBox(gb.Activity.ModePositionX, gb.Activity.ModePositionY);
            }

            foreach (GraphArrow ga in GraphArrows.Values)
            {
                ga.UpdateColor();
            }
        }

        private void GraphBox_RemovePin(GraphBox GraphBox)
        {
            UpdatePanel();
        }

        /// <summary>
        /// A left press on a box selects it and starts a drag. The press is marked handled so the
        /// background does not also start a pan. In Takt mode the drag is cancelled at once, so a
        /// box there can be selected but not moved.
        /// </summary>
        private void GraphBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                e.Handled = true;

                System.Windows.Input.Mouse.OverrideCursor = Cursors.SizeAll;

                ActualMode = Mode.Traslate;

                SelectedBox = (GraphBox)sender;

                SelectedActivity = SelectedBox.Activity;
                
                if (SelectedBox.Activity.IsSubActivity)
                {
                    SelectedActivityEvent(SelectedBox.Activity.ParentProcess);
                }
                else
                {
                    SelectedActivityEvent(SelectedBox.Activity);
                }

                if (Variables.GraphMode != Variables.GraphModes.Takt)
                {
                    DestinationRectangle.Visibility = Visibility.Visible;

                    double PosX = SelectedBox.Activity.ModePositionX * (Variables.GraphMarginLeft + Variables.GraphWidth) + Variables.GraphMarginLeft;
                    double PosY = SelectedBox.Activity.ModePositionY * (Variables.GraphMarginTop + Variables.GraphHeight) + Variables.GraphMarginTop;

                    Canvas.SetTop(DestinationRectangle, PosY);
                    Canvas.SetLeft(DestinationRectangle, PosX);

                    Point CurrentPos = e.GetPosition(cv_graph);

                    if (SelectedBox == null)
                        return;

                    // The offset is the pointer position minus the box's cell origin, and
                    // Canvas_MouseMove subtracts it to keep the grab point under the cursor.
                    DesfaseBoxIni.X = CurrentPos.X - SelectedBox.Activity.ModePositionX * (Variables.GraphMarginLeft + Variables.GraphWidth) - Variables.GraphMarginLeft;
                    DesfaseBoxIni.Y = CurrentPos.Y - SelectedBox.Activity.ModePositionY * (Variables.GraphMarginTop + Variables.GraphHeight) - Variables.GraphMarginLeft;
                }
                else
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    ActualMode = Mode.None;
                }
            }
        }

        /// <summary>
        /// Draws the arrow for a relation between two boxes. Links between subactivities of the
        /// same process are skipped outside Takt mode. Only group leaders get arrows, and an arrow
        /// stored for a relation that is no longer its group's leader is removed.
        /// </summary>
        public void AddRelation(Relation Relation)
        {
            if ((Variables.GraphMode != Variables.GraphModes.Takt) && Relation.FromActivity.IsSubActivity && Relation.FromActivity.ParentProcess == Relation.ToActivity.ParentProcess)
                return;

            // Both boxes must exist before the arrow is created. The relation is added to each
            // box's Connectors so moving or removing either box can reach it.
            if (Relation.GroupLeader == Relation)
            {
                if (!GraphArrows.ContainsKey(Relation))
                {
                    GraphArrow ga = new GraphArrow(Relation);

                    Activity FromAct, ToAct;

                    if (Variables.GraphMode == Variables.GraphModes.Takt)
                    {
                        FromAct = Relation.FromActivity;
                        ToAct = Relation.ToActivity;
                    }
                    else
                    {
                        FromAct = Relation.FromActivity.IsSubActivity ? Relation.FromActivity.ParentProcess : Relation.FromActivity;
                        ToAct = Relation.ToActivity.IsSubActivity ? Relation.ToActivity.ParentProcess : Relation.ToActivity;
                    }

                    if (!GraphBoxes.ContainsKey(FromAct) || !GraphBoxes.ContainsKey(ToAct))
                        return;

                    GraphBoxes[FromAct].Connectors.Add(Relation);
                    GraphBoxes[ToAct].Connectors.Add(Relation);

                    GraphArrows.Add(Relation, ga);
                    cv_graph.Children.Add(ga);
                    Canvas.SetZIndex(ga, Int32.MaxValue);

                    ga.SelectedArrow += SelectedArrow;
                }

                UpdateRelation(Relation);
            }
            else if (Relation.GroupLeader != Relation && GraphArrows.ContainsKey(Relation))
            {
                RemoveRelation(Relation, true);
            }
        }

        /// <summary>
        /// Removes arrows from the activity's box whose relation no longer belongs to the activity
        /// or to any of its subactivities. Returns true if any arrow was removed.
        /// </summary>
        public bool CleanActivityRelations(Activity Activity)
        {
            if (!GraphBoxes.ContainsKey(Activity))
                return false;

            var gb = GraphBoxes[Activity];

            bool Pet1, Pet2;
            bool Changed = false;
            for (int i = 0; i < gb.Connectors.Count; i++)
            {
                Pet1 = Pet2 = true;

                if (Activity.Successors.Contains(gb.Connectors[i]) || Activity.Predeccessors.Contains(gb.Connectors[i]))
                    Pet1 = false;

                for (var SubSAct = Activity.SubActivities.First; SubSAct != null && Pet2; SubSAct = SubSAct.Next)
                    if (SubSAct.Value.Successors.Contains(gb.Connectors[i]) || SubSAct.Value.Predeccessors.Contains(gb.Connectors[i]))
                        Pet2 = false;

                if (Pet1 & Pet2 && GraphArrows.ContainsKey(gb.Connectors[i]))
                {
                    RemoveRelation(gb.Connectors[i], true);
                    // The removal also dropped this entry from gb.Connectors, so the index is
                    // stepped back to avoid skipping the next relation.
                    i--;
                    Changed = true;
                }
            }

            return Changed;
        }

        /// <summary>
        /// A click on an arrow sets IsSelectingRelationship first, so the context menu that the
        /// same click opens is closed at once. The flag is then reset so the next menu opens
        /// normally.
        /// </summary>
        private void cm_cv_graph_Opened(object sender, RoutedEventArgs e)
        {
            if (IsSelectingRelationship)
                cm_cv_graph.IsOpen = false;

            IsSelectingRelationship = false;
        }

        /// <summary>
        /// Moves the highlight from the previous active relation to this arrow's relation. Notify
        /// is false when selection comes from code, so SelectedRelation fires only for user clicks.
        /// </summary>
        private void SelectedArrow(GraphArrow GraphArrow, bool Notify = true)
        {
            IsSelectingRelationship = true;

            if (activeRelation != null && GraphArrows.ContainsKey(activeRelation))
                GraphArrows[activeRelation].HighLight = false;

            activeRelation = GraphArrow.Relation;

            GraphArrows[activeRelation].HighLight = true;

            if (Notify)
                SelectedRelation(GraphArrow.Relation);
        }

        /// <summary>
        /// Setea la relación que se mostrará como seleccionada
        /// </summary>
        /// <param name="Relation">Relación a seleccionar</param>
        /// <param name="Force">
        /// Define si se debe forzar el seleccionar la relación.
        /// ¡Va a desasignar la relación activa por la nueva!
        ///</param>
        public void SelectRelation(Relation Relation, bool Force = false)
        {
            // Arrows are stored under group leaders, so the relation is mapped to its leader
            // first. With Force, the previous highlight is dropped and the relation becomes active
            // even if it has no arrow yet, so a later layout can highlight it.
            Relation = Relation.GroupLeader;

            if (Force)
            {
                if (activeRelation != null && GraphArrows.ContainsKey(activeRelation))
                    GraphArrows[activeRelation].HighLight = false;

                activeRelation = Relation;
            }

            if (GraphArrows.ContainsKey(Relation))
            {
                SelectedArrow(GraphArrows[Relation], false);
            }
        }

        /// <summary>
        /// Adds arrows for all incoming relations of the activity and, recursively, of its
        /// subactivities. Outgoing relations are added when the target activity is processed.
        /// </summary>
        public void AddRelations(Activity Activity)
        {
            for (var SubAct = Activity.SubActivities.First; SubAct != null; SubAct = SubAct.Next)
                AddRelations(SubAct.Value);

            for (int i = 0; i < Activity.Predeccessors.Count; i++)
                AddRelation(Activity.Predeccessors[i]);
        }

        /// <summary>
        /// Always removes the arrow. TwoWay also removes the relation from both end boxes'
        /// Connectors, with subactivity ends mapped to their parent process.
        /// </summary>
        public void RemoveRelation(Relation Relation, bool TwoWay = false)
        {
            if (GraphArrows.ContainsKey(Relation))
                cv_graph.Children.Remove(GraphArrows[Relation]);

            GraphArrows.Remove(Relation);

            if (TwoWay)
            {
                Activity FromAct = Relation.FromActivity.IsSubActivity ? Relation.FromActivity.ParentProcess : Relation.FromActivity;
                if (GraphBoxes.ContainsKey(FromAct))
                    GraphBoxes[FromAct].Connectors.Remove(Relation);

                Activity ToAct = Relation.ToActivity.IsSubActivity ? Relation.ToActivity.ParentProcess : Relation.ToActivity;
                if (GraphBoxes.ContainsKey(ToAct))
                    GraphBoxes[ToAct].Connectors.Remove(Relation);
            }
        }

        /// <summary>
        /// Redraws the arrow stored for the relation so it follows the current box positions.
        /// </summary>
        public void UpdateRelation(Relation Relation)
        {
            GraphArrows[Relation].UpdateArrow();
        }

        private void SaveAsXPS(object sender, RoutedEventArgs e)
        {
            ImprimirGrafo();
        }

        /// <summary>
        /// Exports the whole canvas to an XPS file the user picks, then opens that file. Saving is
        /// refused, with a message and a license check, when Variables.Permiteguardar is false.
        /// </summary>
        public void ImprimirGrafo()
        {

            if (!Variables.Permiteguardar)
            {   if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                else
					System.Windows.MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
				MainWindow.ValidateLicense(false);
	            return; 
            }
            
            // Selection highlights are hidden during export so they do not show in the file, and
            // they are restored afterwards, even when the export fails.
            var aux = selectedActivity;
            selectedActivity = null;
            UpdateSelectedActivity();

            SaveFileDialog sfd = new SaveFileDialog();

            try
            {
                sfd.Filter = "XPS Document (.xps)|*.xps";

                sfd.FileName = Project.Name + " - Graph [" + Variables.GraphMode.ToString() + "]";
                sfd.RestoreDirectory = true;

                if (sfd.ShowDialog() == true)
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                    // The canvas is first written to a temporary XPS file in the app data folder.
                    // Its page content is then moved into a new canvas of the zoomed size, which
                    // is written to the chosen file.
                    XpsDocument Document = new XpsDocument(Variables.AppDataFolder + "GraphImage.xps", FileAccess.Write);
                    XpsDocument.CreateXpsDocumentWriter(Document).Write(cv_graph);

                    Document.Close();

                    Canvas CanvasResult = new Canvas();
                    CanvasResult.Arrange(new Rect(0, 0, cv_graph.ActualWidth * CurrentZoom, cv_graph.ActualHeight * CurrentZoom));

                    ReadFromXPS(Variables.AppDataFolder + "GraphImage.xps", CanvasResult);

                    using (Document = new XpsDocument(sfd.FileName, FileAccess.Write))
                    {
                        XpsDocument.CreateXpsDocumentWriter(Document).Write(CanvasResult);

                        Document.Close();

                        System.Diagnostics.Process.Start(sfd.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            selectedActivity = aux;
            UpdateSelectedActivity();
        }

        /// <summary>
        /// Moves every element of the first page of each document in the XPS file into Result,
        /// placing each at DeltaX, DeltaY.
        /// </summary>
        void ReadFromXPS(string Path, Canvas Result, double DeltaX = 0, double DeltaY = 0)
        {
            using (XpsDocument doc = new XpsDocument(Path, FileAccess.Read))
            {
                foreach (DocumentReference reference in doc.GetFixedDocumentSequence().References)
                {
                    FixedDocument fd = reference.GetDocument(true);
                    FixedPage fp = fd.Pages[0].GetPageRoot(true);

                    // An element can have only one parent in WPF, so each child is removed from
                    // the page before it is added to Result. The loop takes index 0 until the page
                    // is empty.
                    while (fp.Children.Count > 0)
                    {
                        FrameworkElement chart = fp.Children[0] as FrameworkElement;
                        Canvas.SetZIndex(chart, 0);
                        Canvas.SetLeft(chart, DeltaX);
                        Canvas.SetTop(chart, DeltaY);
                        fp.Children.Remove(chart);
                        Result.Children.Add(chart);
                    }
                }
            }
        }

        private void GoToSelectedActivity(object sender, RoutedEventArgs e)
        {
            GoToSelectedActivity();
        }

        /// <summary>
        /// Scrolls so the selected activity's box is centred in the view. Scaled canvas coordinates
        /// are used, so the result holds at any zoom.
        /// </summary>
        public void  GoToSelectedActivity()
        {
            if (SelectedActivity == null)
                return;

            // In Takt mode boxes exist only for subactivities, so a process is located by its
            // first subactivity.
            Activity ACT = Variables.GraphMode == Variables.GraphModes.Takt && SelectedActivity.SubActivities.Count > 0 ? SelectedActivity.SubActivities.First() : SelectedActivity;
            double sV = 0, sH = 0;
            double Height = ParentScroll.ActualHeight, Width = ParentScroll.ActualWidth;

            if (ACT != null && GraphBoxes.ContainsKey(ACT))
            {
                var Tag = GraphBoxes[ACT];
                // Half the viewport is subtracted and half a zoomed cell added. For example, a box
                // at X 1000, zoom 0.5, a viewport 800 wide and a cell 110 wide give 500 − 400 +
                // 27.5 = 127.5.
                sH = Canvas.GetLeft(Tag) * CurrentZoom - Width / 2 + (Variables.GraphWidth + Variables.GraphMarginLeft) / 2 * CurrentZoom;
                sV = Canvas.GetTop(Tag) * CurrentZoom - Height / 2 + (Variables.GraphHeight + Variables.GraphMarginTop) / 2 * CurrentZoom;
            }

            if (!Double.IsNaN(sH))
                ParentScroll.ScrollToHorizontalOffset(sH);

            if (!Double.IsNaN(sV))
                ParentScroll.ScrollToVerticalOffset(sV);
        }

        /// <summary>
        /// Context menu handler: MAX, MIN and DEFAULT in the item's CommandParameter set zoom 1,
        /// the minimum wheel zoom, or the same start zoom SetProject applies.
        /// </summary>
        private void DefaultZoom(object sender, RoutedEventArgs e)
        {
            string Action = (string)(((MenuItem)sender).CommandParameter);
            if (Action == "MAX")
            {
                SetZoom(1);
                return;
            }

            if (Action == "MIN")
            {
                SetZoom(0.1486436280241437);
                return;
            }

            if (Action == "DEFAULT")
            {
                SetZoom(0.683013455);
                return; 
            }
        }

        /// <summary>
        /// Stops the auto-scroll timer started in the constructor. Without this call it keeps
        /// ticking after the control is closed.
        /// </summary>
        public void Close()
        {
            ScrollTimer.Stop();
        }
    }
}
