/*
 * Builds a small rectangular connector shape that starts hidden, is tied to a parent
 * GanttRectangleV2 and flagged as a start connector or not, and is positioned on a Canvas through
 * Top and Left.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Objetos = Smart.Objetos;

namespace Smart.UI
{
    public class GanttConectorV2 : Shape
    {
        /// <summary>
        /// The rendered outline is the RectangleGeometry built in the constructor from the Width
        /// and Height at that moment, so changing the size later does not reshape it.
        /// </summary>
        protected override Geometry DefiningGeometry => InternalRect;
        private readonly RectangleGeometry InternalRect;
        public const double Radius = 3.5;
        public double Top { get => Canvas.GetTop(this); set => Canvas.SetTop(this, value); }
        public double Left { get => Canvas.GetLeft(this); set => Canvas.SetLeft(this, value); }
        public GanttRectangleV2 ParentR;
        public bool IsStart;
        public GanttConectorV2(GanttRectangleV2 Parent, bool IsStart = false)
        {
            ParentR = Parent;
            Width = 7;
            // Two thirds of the row height: with AltodeFila at 30, the connector is 20 tall.
            Height = 2 / 3.0 * Objetos.Variables.AltodeFila;
            MinWidth = Width;
            this.Fill = Application.Current.Resources["br_azul"] as SolidColorBrush;
            this.Stroke = Application.Current.Resources["br_gris"] as SolidColorBrush;
            this.StrokeThickness = 1.8;
            this.Visibility = System.Windows.Visibility.Hidden;
            this.IsStart = IsStart;
            InternalRect = new RectangleGeometry(new Rect { Height = Height, Width = Width });
            Left = 0;
            this.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
        }
    }
}
