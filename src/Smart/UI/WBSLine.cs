/*
 * Draws the elbow connector between a parent box and a child box in the WBS diagram. The
 * constructor takes both boxes as grid positions and converts them to canvas pixels from the box
 * size, the margin and a fixed offset of 50. It then builds a three-segment path whose middle
 * segment runs halfway through the margin between the boxes.
 */
using Smart.Objetos;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Smart.UI
{
    public class WBSLine : Shape
    {
        private readonly GeometryGroup GeometryGroup;
        private readonly PathGeometry PathGeometry;
        private readonly PathFigure PathFigure;

        private readonly LineSegment Line01;
        private readonly LineSegment Line02;
        private readonly LineSegment Line03;

        protected override Geometry DefiningGeometry => GeometryGroup;
        /// <summary>
        /// Ini and Fin are Point structs, so rewriting them below changes only these local copies,
        /// not the caller's values.
        /// </summary>
        public WBSLine(Point Ini, Point Fin)
        {
            Stroke = Brushes.Black;
            StrokeThickness = 1;

            GeometryGroup = new GeometryGroup
            {
                FillRule = FillRule.Nonzero
            };

            PathGeometry = new PathGeometry();

            PathFigure = new PathFigure();
            Line01 = new LineSegment();
            Line02 = new LineSegment();
            Line03 = new LineSegment();

            Point Punto1 = new Point();
            Point Punto2 = new Point();

            // Horizontal layout: the line leaves the bottom centre of the parent, drops half a
            // margin, runs sideways to the child's column and drops to the child's top centre.
            // With a WBS_BoxWidth of 100 and a WBS_BoxMarging of 20, column 2 maps to X =
            // 2*120+50+50 = 340.
            if (Variables.WBS_OrientationHorizontal)
            {
                Ini.X = Math.Ceiling(Ini.X * (Variables.WBS_BoxWidth + Variables.WBS_BoxMarging) + 50 + (Variables.WBS_BoxWidth) / 2);
                Ini.Y = Math.Ceiling(Ini.Y * (Variables.WBS_BoxHeigth + Variables.WBS_BoxMarging) + 50 + (Variables.WBS_BoxHeigth));
                Punto1.X = Ini.X;
                Punto1.Y = Ini.Y + Variables.WBS_BoxMarging / 2;

                Fin.X = Math.Ceiling(Fin.X * (Variables.WBS_BoxWidth + Variables.WBS_BoxMarging) + 50 + (Variables.WBS_BoxWidth) / 2);
                Fin.Y = Math.Ceiling(Fin.Y * (Variables.WBS_BoxHeigth + Variables.WBS_BoxMarging) + 50);
                Punto2.X = Fin.X;
                Punto2.Y = Punto1.Y;

            }
            else
            {
                // The vertical layout mirrors this. The line leaves the middle of the parent's
                // right edge, goes half a margin to the right, runs along to the child's row, then
                // enters the middle of the child's left edge.
                Ini.X = Math.Ceiling(Ini.X * (Variables.WBS_BoxWidth + Variables.WBS_BoxMarging) + 50 + (Variables.WBS_BoxWidth));
                Ini.Y = Math.Ceiling(Ini.Y * (Variables.WBS_BoxHeigth + Variables.WBS_BoxMarging) + 50 + (Variables.WBS_BoxHeigth) / 2);
                Punto1.X = Ini.X + Variables.WBS_BoxMarging / 2;
                Punto1.Y = Ini.Y;

                Fin.X = Math.Ceiling(Fin.X * (Variables.WBS_BoxWidth + Variables.WBS_BoxMarging) + 50);
                Fin.Y = Math.Ceiling(Fin.Y * (Variables.WBS_BoxHeigth + Variables.WBS_BoxMarging) + 50 + (Variables.WBS_BoxHeigth) / 2);
                Punto2.X = Punto1.X;
                Punto2.Y = Fin.Y;
            }


            PathFigure.StartPoint = new Point(Ini.X, Ini.Y);
            Line01.Point = new Point(Punto1.X, Punto1.Y);
            Line02.Point = new Point(Punto2.X, Punto2.Y);
            Line03.Point = new Point(Fin.X, Fin.Y);

            PathFigure.Segments.Add(Line01);
            PathFigure.Segments.Add(Line02);
            PathFigure.Segments.Add(Line03);

            PathGeometry.Figures.Add(PathFigure);
            GeometryGroup.Children.Add(PathGeometry);
        }
    }
}
