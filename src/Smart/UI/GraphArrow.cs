/*
 * Draws one dependency arrow between two activities on a network graph, as a WPF shape built from
 * a single path of eight reused segments: six lines and two quarter arcs. UpdateArrow turns the
 * grid positions of the relation's two activities into cell corners X0,Y0 and X1,Y1, then moves
 * the segment end points to match the current graph mode. Any segment a route does not need sits
 * on the previous point, so it draws nothing. A left or right click raises SelectedArrow.
 */
using Smart.Objetos;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Smart.UI
{
    public class GraphArrow : Shape
    {
        /// <summary>
        /// Source of both ends; every UpdateArrow, UpdateColor and tooltip refresh reads it again.
        /// </summary>
        public Relation Relation;

        readonly GeometryGroup GeometryGroup;
        readonly PathGeometry PathGeometry = new PathGeometry();
        readonly PathFigure PathFigure = new PathFigure();
        /// <summary>
        /// The segments are created once; UpdateArrow only moves their points and never rebuilds
        /// the figure.
        /// </summary>
        readonly LineSegment Line01 = new LineSegment();
        readonly LineSegment Line02 = new LineSegment();
        readonly LineSegment Line03 = new LineSegment();
        readonly LineSegment Line04 = new LineSegment();
        readonly LineSegment Line05 = new LineSegment();
        readonly LineSegment Line06 = new LineSegment();
        /// <summary>
        /// A circular arc of radius GraphArchRadius makes a quarter turn when its end point is one
        /// radius away on both axes; on a circle RotationAngle has no visible effect.
        /// </summary>
        readonly ArcSegment Arc01 = new ArcSegment() { RotationAngle = 90, Size = new Size(Variables.GraphArchRadius, Variables.GraphArchRadius) };
        readonly ArcSegment Arc02 = new ArcSegment() { RotationAngle = 90, Size = new Size(Variables.GraphArchRadius, Variables.GraphArchRadius) };
        /// <summary>
        /// X0,Y0 and X1,Y1 are the top-left corners of the predecessor's and successor's grid
        /// cells. UpdateArrow sets them before the local route builder reads them.
        /// </summary>
        double X0 = 0;
        double Y0 = 0;
        double X1 = 0;
        double Y1 = 0;
        readonly DoubleCollection Dahses;

        protected override Geometry DefiningGeometry => GeometryGroup;

        public delegate void SelectedArrowHandler(GraphArrow GraphArrow, bool Notify);
        public event SelectedArrowHandler SelectedArrow;

        /// <summary>
        /// Starts black with thickness 2, the same values UpdateColor and HighLight restore; the
        /// geometry stays degenerate until UpdateArrow runs.
        /// </summary>
        public GraphArrow(Relation Relation)
        {
            this.Relation = Relation;

            Stroke = Brushes.Black;
            StrokeThickness = 2;

            GeometryGroup = new GeometryGroup() { FillRule = FillRule.Nonzero };

            // UpdateArrow assigns points assuming this exact order, each segment starting where
            // the previous one ends.
            PathFigure.Segments.Add(Line01);
            PathFigure.Segments.Add(Arc01);
            PathFigure.Segments.Add(Line02);
            PathFigure.Segments.Add(Line03);
            PathFigure.Segments.Add(Line04);
            PathFigure.Segments.Add(Line05);
            PathFigure.Segments.Add(Arc02);
            PathFigure.Segments.Add(Line06);

            PathGeometry.Figures.Add(PathFigure);
            GeometryGroup.Children.Add(PathGeometry);

            Dahses = new DoubleCollection() { 5, 5 };

            this.Cursor = Cursors.Pen;
            this.MouseDown += GraphArrow_MouseDown;
        }

        private void GraphArrow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Either button selects the arrow; marking the event handled keeps it from bubbling to
            // the containing element.
            if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
            {
                SelectedArrow(this, true);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Recomputes visibility and route from the current activity positions and the global graph
        /// settings, then refreshes color and tooltip. Call it after either of these changes.
        /// </summary>
        public void UpdateArrow()
        {
            Activity Act = Relation.FromActivity;
            Activity Suc = Relation.ToActivity;

            // Finish-to-start route from the middle of the predecessor's right edge to the middle
            // of the successor's left edge. On the same row it is a straight line. Otherwise it
            // runs right, arcs toward the successor's row, runs vertically to one radius short of
            // that row's mid-line, then arcs back and runs to the successor.
            void FS_DrawRelationship()
            {
                PathFigure.StartPoint = new Point(Variables.GraphMarginLeft + Variables.GraphWidth + X0, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Y0);
                // p is where the first turn begins. With GraphMarginLeft 20, GraphWidth 100,
                // GraphArchRadius 5 and X0 250, the route starts at x 370 and p.X is 375. The arc
                // ends at 380, halfway across the gap before the next column.
                Point p = new Point(X0 + Variables.GraphMarginLeft + Variables.GraphWidth + Variables.GraphMarginLeft / 2 - Variables.GraphArchRadius, Y0 + Variables.GraphMarginTop + Variables.GraphHeight / 2);
                if (Act.ModePositionY == Suc.ModePositionY)
                {
                    Line01.Point = new Point(Variables.GraphMarginLeft + X1, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Y1);
                    Arc01.Point = Line01.Point;
                    Line02.Point = Line03.Point = Line04.Point = Line05.Point = Line06.Point = Line01.Point;
                    Arc02.Point = Line05.Point;
                }
                else if (Act.ModePositionY < Suc.ModePositionY)
                {
                    Line01.Point = new Point(p.X, p.Y);
                    Arc01.Point = new Point(Line01.Point.X + Variables.GraphArchRadius, Line01.Point.Y + Variables.GraphArchRadius);
                    Arc01.SweepDirection = SweepDirection.Clockwise;
                    Line02.Point = new Point(Arc01.Point.X, Variables.GraphMarginTop + Variables.GraphHeight / 2 - Variables.GraphArchRadius + Y1);
                    Line03.Point = Line04.Point = Line05.Point = Line02.Point;
                    Arc02.SweepDirection = SweepDirection.Counterclockwise;
                    Arc02.Point = new Point(Line03.Point.X + Variables.GraphArchRadius, Line03.Point.Y + Variables.GraphArchRadius);
                    Line06.Point = new Point(Variables.GraphMarginLeft + X1, Arc02.Point.Y);
                }
                else
                {
                    // Successor on a higher row: the mirror case, with the arcs turning upward and
                    // the vertical run stopping one radius below the successor's mid-line.
                    Line01.Point = new Point(p.X, p.Y);
                    Arc01.Point = new Point(Line01.Point.X + Variables.GraphArchRadius, Line01.Point.Y - Variables.GraphArchRadius);
                    Arc01.SweepDirection = SweepDirection.Counterclockwise;
                    Line02.Point = new Point(Arc01.Point.X, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Variables.GraphArchRadius + Y1);
                    Line03.Point = Line04.Point = Line05.Point = Line02.Point;
                    Arc02.Point = new Point(Line05.Point.X + Variables.GraphArchRadius, Line05.Point.Y - Variables.GraphArchRadius);
                    Arc02.SweepDirection = SweepDirection.Clockwise;
                    Line06.Point = new Point(Variables.GraphMarginLeft + X1, Arc02.Point.Y);
                }
            }

            // In project grid view, the arrow is hidden when either activity, or the parent
            // process of a sub-activity end, is not visible. In every view it is also hidden when
            // both ends are sub-activities and the predecessor's process's first sub-activity has
            // the higher TopologicalIndex. ParentProcess is read only when IsSubActivity is true.
            if ((Variables.Graph_ShowAsProjectGrid && (Act.Visible == false || Suc.Visible == false || (Act.IsSubActivity && Act.ParentProcess.Visible == false) || (Suc.IsSubActivity && Suc.ParentProcess.Visible == false)))
                || (Act.IsSubActivity && Suc.IsSubActivity && Act.ParentProcess.FirstSubActivity.TopologicalIndex > Suc.ParentProcess.FirstSubActivity.TopologicalIndex))
            {
                Visibility = Visibility.Hidden;
                return;
            }
            Visibility = Visibility.Visible;
            // Cell corner = canvas margin + position × (margin + box size). With
            // GraphCanvasMargingLeft 10, GraphMarginLeft 20, GraphWidth 100 and ModePositionX 2,
            // X0 = 10 + 2 × 120 = 250; the box itself starts at 270.
            X0 = Variables.GraphCanvasMargingLeft + Act.ModePositionX * (Variables.GraphMarginLeft + Variables.GraphWidth); Y0 = Variables.GraphCanvasMargingTop + Act.ModePositionY * (Variables.GraphMarginTop + Variables.GraphHeight);
            X1 = Variables.GraphCanvasMargingLeft + Suc.ModePositionX * (Variables.GraphMarginLeft + Variables.GraphWidth); Y1 = Variables.GraphCanvasMargingTop + Suc.ModePositionY * (Variables.GraphMarginTop + Variables.GraphHeight);
            // Routes are drawn only left to right or within one column; otherwise the arrow stays
            // visible with its previous geometry, color and tooltip.
            if (X0 > X1)
            {
                return;
            }
            // Linear mode gives every relation type the finish-to-start route; a mode other than
            // Linear or Expanded moves no points but still refreshes color and tooltip.
            if (Variables.GraphMode == Variables.GraphModes.Linear)
            {
                FS_DrawRelationship();
            }
            else if (Variables.GraphMode == Variables.GraphModes.Expanded)
            {
                // E collects two letters, S or F, one for each end, and is then parsed into the
                // type that picks the route.
                Relation.RType MyRT = Relation.Type;
                string E = "";
                // Predecessor letter: a sub-activity is F only when it is its process's last
                // sub-activity; an ordinary activity keeps the relation type's first letter.
                if (Act.IsSubActivity)
                {
                    if (Act != Act.ParentProcess.LastSubActivity) { E += "S"; } else { E += "F"; }
                }
                else
                {
                    if (MyRT == Relation.RType.SS || MyRT == Relation.RType.SF) { E += "S"; } else { E += "F"; }
                }
                // Successor letter: a sub-activity is S only when it is its process's first
                // sub-activity; an ordinary activity keeps the type's second letter. Example: FF
                // from a non-last sub-activity to an ordinary activity gives "SF".
                if (Relation.ToActivity.IsSubActivity)
                {
                    if (Relation.ToActivity == Relation.ToActivity.ParentProcess.FirstSubActivity) { E += "S"; } else { E += "F"; }
                }
                else
                {
                    if (MyRT == Relation.RType.SS || MyRT == Relation.RType.FS) { E += "S"; } else { E += "F"; }
                }
                MyRT = (Relation.RType)Enum.Parse(typeof(Relation.RType), E);
                if (Act.IsSubActivity && Suc.IsSubActivity)
                {
                    // The last sub-activity of one process leading to the first of another is
                    // drawn as a plain finish-to-start arrow.
                    if (Act == Act.ParentProcess.LastSubActivity && Suc == Suc.ParentProcess.FirstSubActivity)
                    {
                        FS_DrawRelationship();
                    }
                    else
                    {
                        // Other sub-activity pairs start at the bottom of the predecessor at one
                        // third of its width and run down to the successor's row. The path then
                        // arcs right, reaches the successor's left edge, climbs to its top and
                        // runs to two thirds of its width. From there it goes vertically to the
                        // predecessor's row, arcs left and ends at the predecessor's right edge.
                        PathFigure.StartPoint = new Point(Variables.GraphMarginLeft + Variables.GraphWidth / 3 + X0, Variables.GraphMarginTop + Variables.GraphHeight + Y0);
                        Line01.Point = new Point(Variables.GraphMarginLeft + Variables.GraphWidth / 3 + X0, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Y1 - Variables.GraphArchRadius);
                        Arc01.Point = new Point(Line01.Point.X + Variables.GraphArchRadius, Line01.Point.Y + Variables.GraphArchRadius);
                        Arc01.SweepDirection = SweepDirection.Counterclockwise;

                        Line02.Point = new Point(Variables.GraphMarginLeft + X1, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Y1);
                        Line03.Point = new Point(Variables.GraphMarginLeft + X1, Variables.GraphMarginTop + Y1);
                        Line04.Point = new Point(Variables.GraphMarginLeft + Variables.GraphWidth * 2 / 3 + X1, Variables.GraphMarginTop + Y1);
                        Line05.Point = new Point(Variables.GraphMarginLeft + Variables.GraphWidth * 2 / 3 + X1, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Y0 + Variables.GraphArchRadius);
                        Line06.Point = new Point(Variables.GraphMarginLeft + Variables.GraphWidth + X0, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Y0);

                        Arc02.Point = new Point(Line05.Point.X - Variables.GraphArchRadius, Line05.Point.Y - Variables.GraphArchRadius);
                        Arc02.SweepDirection = SweepDirection.Counterclockwise;
                    };
                    Set_ToolTip();
                }
                else
                {
                    // Start-type relations leave from the bottom of the predecessor at one third
                    // of its width; finish-type relations leave from the middle of its right edge.
                    if (MyRT == Relation.RType.SS || MyRT == Relation.RType.SF)
                    {
                        PathFigure.StartPoint = new Point(Variables.GraphMarginLeft + Variables.GraphWidth / 3 + X0, Variables.GraphMarginTop + Variables.GraphHeight + Y0);
                    }
                    else if (MyRT == Relation.RType.FF || MyRT == Relation.RType.FS)
                    {
                        PathFigure.StartPoint = new Point(Variables.GraphMarginLeft + Variables.GraphWidth + X0, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Y0);
                    }
                    // SS: straight down to one radius above the successor's mid-line, arc right,
                    // then across to its left edge; later segments sit on that end point.
                    if (MyRT == Relation.RType.SS)
                    {
                        Line01.Point = new Point(Variables.GraphMarginLeft + Variables.GraphWidth / 3 + X0, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Y1 - Variables.GraphArchRadius);
                        Arc01.Point = new Point(Line01.Point.X + Variables.GraphArchRadius, Line01.Point.Y + Variables.GraphArchRadius);
                        Arc01.SweepDirection = SweepDirection.Counterclockwise;
                        Line02.Point = Arc02.Point = Arc01.Point;
                        Line02.Point = new Point(Variables.GraphMarginLeft + X1, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Y1);
                        Line03.Point = Line04.Point = Line05.Point = Line06.Point = Line02.Point;
                        Arc02.Point = Line05.Point;
                    }
                    else if (MyRT == Relation.RType.FF)
                    {
                        // FF: along the predecessor's mid-line to one radius short of two thirds
                        // of the successor's width, a clockwise arc downward, then down to the
                        // successor's top edge.
                        Line01.Point = new Point(Variables.GraphMarginLeft + Variables.GraphWidth * 2 / 3 - Variables.GraphArchRadius + X1, Variables.GraphMarginTop + Variables.GraphHeight / 2 + Y0);
                        Arc01.Point = new Point(Line01.Point.X + Variables.GraphArchRadius, Line01.Point.Y + Variables.GraphArchRadius);
                        Arc01.SweepDirection = SweepDirection.Clockwise;
                        Line02.Point = new Point(Arc01.Point.X, Variables.GraphMarginTop + Y1);
                        Line03.Point = Line04.Point = Line05.Point = Line06.Point = Line02.Point;
                        Arc02.Point = Line05.Point;
                    }
                    else if (MyRT == Relation.RType.FS)
                    {
                        FS_DrawRelationship();
                    }
                    else if (MyRT == Relation.RType.SF)
                    {
                        // SF: down to the middle of the gap above the successor's box, arc, then
                        // across to two thirds of its width. A second arc turns down and the path
                        // ends on its top edge. The arcs turn right unless the predecessor's
                        // column is greater.
                        if (Relation.FromActivity.ModePositionX <= Relation.ToActivity.ModePositionX)
                        {
                            Line01.Point = new Point(PathFigure.StartPoint.X, ((Variables.GraphMarginTop) / 2) + Y1 - Variables.GraphArchRadius);
                            Arc01.Point = new Point(Line01.Point.X + Variables.GraphArchRadius, Line01.Point.Y + Variables.GraphArchRadius);
                            Arc01.SweepDirection = SweepDirection.Counterclockwise;
                            Line02.Point = new Point(Variables.GraphMarginLeft + Variables.GraphWidth * 2 / 3 + X1 - Variables.GraphArchRadius, Arc01.Point.Y);
                            Line03.Point = Line04.Point = Line05.Point = Line02.Point;
                            Arc02.Point = new Point(Line03.Point.X + Variables.GraphArchRadius, Line03.Point.Y + Variables.GraphArchRadius);
                            Arc02.SweepDirection = SweepDirection.Clockwise;
                            Line06.Point = new Point(Arc02.Point.X, Variables.GraphMarginTop + Y1);
                        }
                        else
                        {
                            Line01.Point = new Point(PathFigure.StartPoint.X, ((Variables.GraphMarginTop) / 2) + Y1 - Variables.GraphArchRadius);
                            Arc01.Point = new Point(Line01.Point.X - Variables.GraphArchRadius, Line01.Point.Y + Variables.GraphArchRadius);
                            Arc01.SweepDirection = SweepDirection.Clockwise;
                            Line02.Point = new Point(Variables.GraphMarginLeft + Variables.GraphWidth * 2 / 3 + X1 + Variables.GraphArchRadius, Arc01.Point.Y);
                            Line03.Point = Line04.Point = Line05.Point = Line02.Point;
                            Arc02.Point = new Point(Line03.Point.X - Variables.GraphArchRadius, Line03.Point.Y + Variables.GraphArchRadius);
                            Arc02.SweepDirection = SweepDirection.Counterclockwise;
                            Line06.Point = new Point(Arc02.Point.X, Variables.GraphMarginTop + Y1);
                        }
                    }
                    Line04.Point = Line02.Point;
                }
            }
            UpdateColor();
            Set_ToolTip();
        }
        /// <summary>
        /// Text is the type and both ids, such as "FS: [A] ➜ [B]"; leader relations get the
        /// relation's own ToString as a prefix.
        /// </summary>
        private void Set_ToolTip()
        {
            string TIPO = Relation.IsLeader ? Relation.ToString() + ": " : "";
            ToolTip = TIPO + Relation.Type.ToString() + ": [" + Relation.FromActivity.Id + "] ➜ [" + Relation.ToActivity.Id + "]";
        }
        /// <summary>
        /// Red only when the relation is critical and critical display is on; otherwise back to the
        /// default black.
        /// </summary>
        public void UpdateColor()
        {
            if (Relation.IsCritical && Variables.Graph_ShowCriticalActivities)
            {
                Stroke = Brushes.Red;
            }
            else
            {
                Stroke = Brushes.Black;
            }
        }
        /// <summary>
        /// Write-only: true doubles the stroke to 4, and false restores the default 2.
        /// </summary>
        public bool HighLight
        {
            set
            {
                if (value)
                {
                    StrokeThickness = 4;
                }
                else
                {
                    StrokeThickness = 2;
                }
            }
        }
    }
}
