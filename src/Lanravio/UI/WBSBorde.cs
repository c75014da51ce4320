/*
 * Draws the outline of a WBS box as a black, one-unit-wide shape. The constructor builds one path
 * of four lines from the top-left point Ini around a box WBS_BoxWidth wide and WBS_BoxHeigth high,
 * and DefiningGeometry gives that group to WPF to render.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Smart.Objetos;

namespace Lanravio.UI
{
    public class WBSBorde : Shape
    {
        private readonly GeometryGroup GeometryGroup;
        private readonly PathGeometry PathGeometry;
        private readonly PathFigure PathFigure;
        private readonly LineSegment Line01;
        private readonly LineSegment Line02;
        private readonly LineSegment Line03;
        private readonly LineSegment Line04;

        protected override Geometry DefiningGeometry => this.GeometryGroup;


        public WBSBorde(Point Ini)
        {
            Stroke = Brushes.Black;
            StrokeThickness = 1;

            GeometryGroup = new GeometryGroup { FillRule = FillRule.Nonzero };
            PathGeometry = new PathGeometry();
            PathFigure = new PathFigure();
            Line01 = new LineSegment(); Line02 = new LineSegment(); Line03 = new LineSegment(); Line04 = new LineSegment();

            // The size is read only once, here. With Ini (10, 20), a width of 100 and a height of
            // 50, the corners are (110, 20), (110, 70) and (10, 70), and the fourth line returns
            // to (10, 20).
            PathFigure.StartPoint = new Point(Ini.X, Ini.Y);
            Line01.Point = new Point(Ini.X + Variables.WBS_BoxWidth, Ini.Y);
            Line02.Point = new Point(Ini.X + Variables.WBS_BoxWidth, Ini.Y + Variables.WBS_BoxHeigth);
            Line03.Point = new Point(Ini.X, Ini.Y + Variables.WBS_BoxHeigth);
            Line04.Point = new Point(Ini.X, Ini.Y);

            PathFigure.Segments.Add(Line01);
            PathFigure.Segments.Add(Line02);
            PathFigure.Segments.Add(Line03);
            PathFigure.Segments.Add(Line04);

            PathGeometry.Figures.Add(PathFigure);
            GeometryGroup.Children.Add(PathGeometry);
        }
    }
}
