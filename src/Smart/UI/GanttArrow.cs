/*
 * Draws a dependency connector between two Gantt activities as an open polyline ending in an
 * arrowhead. The geometry is rebuilt on each DefiningGeometry read from StartPoint, EndPoint and
 * the Relation's type, and setting either point invalidates the visual so it is redrawn. The same
 * read turns the stroke red for critical relations when critical computation is on. It yields an
 * empty shape when either activity is hidden or relationships are switched off. Hover toggles a
 * thicker stroke through SetHighLight, while Select and Unselect fix or clear it.
 */
using Smart.Objetos;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Smart.UI
{

    public class GanttArrow : Shape
    {
        //Start and End Points
        private Point start_point = new Point();
        public Point StartPoint
        {
            get { return start_point; }
            set { start_point = value; this.InvalidateVisual(); }
        }
        //Start and End Points
        private Point end_point = new Point();
        public Point EndPoint
        {
            get { return end_point; }
            set { end_point = value; this.InvalidateVisual(); }
        }
        protected override Geometry DefiningGeometry
        {

            get
            {
                // The stroke is set on every geometry read, so a change to IsCritical or
                // Variables.ComputeCriticalActivities shows on the next redraw.
                if (Relation.IsCritical && Variables.ComputeCriticalActivities)
                {
                    Stroke = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    Stroke = System.Windows.Media.Brushes.Black;
                }
                if (!Relation.ToActivity.Visible || !Relation.FromActivity.Visible)
                {
                    return new RectangleGeometry();
                }
                PathGeometry pathGeometry = new PathGeometry();
                // The path begins one unit left of the start point for FS and FF and one unit
                // right for SS and SF, a third of Variables.AltodeFila above it. The first segment
                // runs from there to the elbow row Y1.
                double Xi = Relation.Type == Relation.RType.FS || Relation.Type == Relation.RType.FF ? start_point.X - 1 : start_point.X + 1;
                double Yi = start_point.Y - Variables.AltodeFila/3;
                PathFigure pathfigure = new PathFigure() { StartPoint = new Point(Xi, Yi) };
                // When relationships are hidden this returns an empty PathGeometry, because the
                // figure has not been added yet.
                if (!Variables.Gantt_Show_ShowRelationShips)
                {
                    return pathGeometry;
                }
                if (Relation.Type == Relation.RType.FS)
                {
                    //1 
                    double X1 = start_point.X;
                    // FS: the path runs vertically half a row (22 / 2, which is 11 in integer
                    // arithmetic) toward the end's row, then horizontally to 3.5 left of the end
                    // point and vertically to its row, then draws a triangle through points 4, 5
                    // and 6 with its tip at the end point. For example, start (100, 50) and end
                    // (160, 94) give Y1 61 and X2 156.5, then (156.5, 97.5), (160, 94), (156.5,
                    // 90.5).
                    double Y1 = start_point.Y + (start_point.Y > end_point.Y ? -1 : 1) * 22 / 2;

                    //2
                    double X2 = end_point.X - 3.5;
                    double Y2 = Y1;

                    //3 
                    double X3 = X2;
                    double Y3 = end_point.Y;

                    //4 
                    double X4 = X2;
                    double Y4 = end_point.Y + 3.5 * (start_point.Y < end_point.Y ? 1 : -1);

                    //5
                    double X5 = end_point.X;
                    double Y5 = end_point.Y;

                    //6
                    double X6 = X2;
                    double Y6 = end_point.Y - 3.5 * (start_point.Y < end_point.Y ? 1 : -1);

                    pathfigure.Segments.Add(new LineSegment(new Point(X1, Y1), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X2, Y2), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X3, Y3), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X4, Y4), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X5, Y5), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X6, Y6), true));

                    pathGeometry.Figures.Add(pathfigure);
                }
                else if (Relation.Type == Relation.RType.SS || Relation.Type == Relation.RType.FF)
                {
                    // Function first picks the side of approach, +1 (right of the end point) for
                    // FF and -1 (left) for SS. It is then reused as the vertical direction sign,
                    // so X2 must be computed before the reassignment.
                    int Function = Relation.Type == Relation.RType.FF ? 1 : -1;
                    double X1 = start_point.X;
                    double X2 = end_point.X + Function * 3.5;
                    double Y1 = start_point.Y + (start_point.Y > end_point.Y ? -1 : 1) * 22 / 2;
                    Function = start_point.Y > end_point.Y ? -1 : 1;
                    double Y2 = Y1;

                    //3 
                    double X3 = X2;
                    double Y3 = end_point.Y;

                    //4 
                    double X4 = X2;
                    double Y4 = end_point.Y + 3.5 * Function;

                    //5
                    double X5 = end_point.X;
                    double Y5 = end_point.Y;

                    //6
                    double X6 = X2;
                    double Y6 = end_point.Y - 3.5 * Function;

                    pathfigure.Segments.Add(new LineSegment(new Point(X1, Y1), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X2, Y2), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X3, Y3), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X4, Y4), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X5, Y5), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X6, Y6), true));

                    pathGeometry.Figures.Add(pathfigure);
                }
                else if (Relation.Type == Relation.RType.SF)
                {
                    //1 
                    double X1 = start_point.X;
                    // SF: the horizontal run ends 3.5 right of the end point and the vertical leg
                    // stops 3.5 above it. The triangle offsets are a fixed ±3.5 on Y whatever the
                    // direction, and the segments visit the upper corner, the tip, the lower
                    // corner and then the upper corner again.
                    double Y1 = start_point.Y + (start_point.Y > end_point.Y ? -1 : 1) * 22 / 2;

                    //2
                    double X2 = end_point.X + 3.5;
                    double Y2 = Y1;

                    //3 
                    double X3 = X2;
                    double Y3 = end_point.Y - 3.5;

                    //5
                    double X5 = end_point.X;
                    double Y5 = end_point.Y;

                    //6
                    double X6 = X2;
                    double Y6 = end_point.Y + 3.5;

                    //4 
                    double X4 = X2;
                    double Y4 = end_point.Y - 3.5;

                    pathfigure.Segments.Add(new LineSegment(new Point(X1, Y1), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X2, Y2), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X3, Y3), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X5, Y5), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X6, Y6), true));
                    pathfigure.Segments.Add(new LineSegment(new Point(X4, Y4), true));

                    pathGeometry.Figures.Add(pathfigure);
                }
                // Relation types other than FS, SS, FF and SF add no figure, so the result is
                // empty.
                return pathGeometry;
            }
        }
        /// <summary>
        /// DefiningGeometry dereferences Relation and both of its activities, so this must be set
        /// before the arrow is rendered.
        /// </summary>
        public Relation Relation;

        /// <summary>
        /// The constructor assigns the backing fields directly rather than the properties, so no
        /// InvalidateVisual is issued during construction.
        /// </summary>
        public GanttArrow(Point StartPoint, Point EndPoint, Relation Relation)
        {
            this.start_point = StartPoint;
            this.end_point = EndPoint;
            this.Stroke = Brushes.Black;
            this.StrokeThickness = 1;
            this.Relation = Relation;
            selected = false;
            perma_selected = false;
            this.MouseEnter += GanttArrow_MouseEnter;
            this.MouseLeave += GanttArrow_MouseLeave;
        }

        private void GanttArrow_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        private void GanttArrow_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.Pen;
        }
        private bool selected = false;
        private bool perma_selected = false;

        /// <summary>
        /// Toggles the hover highlight between thickness 1 and 2.5; calls are ignored while the
        /// arrow is selected through Select.
        /// </summary>
        public void SetHighLight()
        {
            if (perma_selected == true)
            {
                return;
            }
            if (selected == true)
            {
                StrokeThickness = 1;
                selected = false;
                return;
            }
            StrokeThickness = 2.5;
            selected = true;
        }
        public void Select()
        {
            // Selection takes precedence over hover: SetHighLight does nothing until Unselect
            // resets both flags and the thickness to 1.
            this.perma_selected = true;
            this.selected=false;
            StrokeThickness = 2.5;
        }
        public void Unselect()
        {
            selected = false;
            perma_selected = false;
            StrokeThickness = 1;
        }
    }
}
