/*
 * Wraps a 7-wide WPF Rectangle with a thin black stroke so bar-chart code can place it on a Canvas
 * by its left and bottom edges, and set its fill and height, through one object.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Smart.Logica
{
    public class BarChartRectangle
    {
        public const double margin = -(1 / 2.0);

        public Rectangle Rectangle;

        public double Left
        {
            // The Canvas position is the requested value plus margin/2, which is 0.25 less:
            // setting Left to 10 stores 9.75, and reading Left back gives 10 again. Bottom works
            // the same way.
            get => Canvas.GetLeft(Rectangle) - margin / 2;
            set => Canvas.SetLeft(Rectangle, value + margin / 2);
        }
        public double Bottom
        {
            get => Canvas.GetBottom(Rectangle) - margin / 2;
            set => Canvas.SetBottom(Rectangle, value + margin / 2);
        }
        public Brush Fill
        {
            get => Rectangle.Fill;
            set => Rectangle.Fill = value;
        }
        public double Height
        {
            get => Rectangle.Height;
            set => Rectangle.Height = value;
        }

        public BarChartRectangle()
        {
            Rectangle = new Rectangle
            {
                Width = 7,
                StrokeThickness = 1 / 2.0,
                Stroke = Brushes.Black,
            };
        }
    }
}
