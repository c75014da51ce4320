/*
 * Wraps one histogram bar, a WPF Rectangle placed on a Canvas, with the activity, date and
 * resource consumption it stands for. Position and size accessors pass through a negative margin,
 * so the drawn rectangle is slightly larger than the requested size while reads return the
 * requested values. A second rectangle marks over-consumption on top of the bar. The bar's fill
 * depends on activity progress.
 */
using Smart.Objetos;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Smart.UI
{
    public class HistRectangle
    {
        /// <summary>
        /// Being negative, the margin widens each rectangle by 0.5 and shifts it left and down by
        /// 0.25, so neighbouring bars overlap slightly.
        /// </summary>
        public const double margin = -0.5;
        public Activity Activity;
        public System.Windows.Media.Brush fill;
        public Rectangle Rectangle;
        public DateTime Date;
        public double Consuption;
        public Resource Resource;
        public double DeltaDay;
        public double OverConsuption;

        public double Left
        {
            get
            { return Canvas.GetLeft(Rectangle) - margin / 2; }
            // Setting Left to 10 places the rectangle at 9.75; reading it back gives 10.
            set
            { Canvas.SetLeft(Rectangle, value + margin / 2); }
        }
        public double Top
        {
            get
            { return Canvas.GetTop(Rectangle) - margin / 2; }
            set
            { Canvas.SetTop(Rectangle, (value + margin / 2)); }
        }
        public double Bottom
        {
            get
            { return Canvas.GetBottom(Rectangle) - margin / 2; }
            set
            { Canvas.SetBottom(Rectangle, value + margin / 2); }
        }
        /// <summary>
        /// The setter keeps the brush in fill and reapplies it, so the getter may return null even
        /// after a brush was set.
        /// </summary>
        public Brush Fill
        {
            get
            {
                return Rectangle.Fill;
            }
            set
            {
                fill = value;
                UpdateRectangle();
            }
        }
        public Brush Stroke
        {
            get
            { return Rectangle.Stroke; }
            set
            { Rectangle.Stroke = value; }
        }
        public double StrokeThickness
        {
            get
            { return Rectangle.StrokeThickness; }
            set
            { Rectangle.StrokeThickness = value; }
        }
        public double Width
        {
            get
            {
                return Rectangle.Width + margin;
            }
            set
            {
                // Setting 10 stores 10.5 and reads back 10. A request of -1 becomes -0.5 and is
                // clamped to 0, so it reads back as -0.5.
                value = value - margin;
                if (value < 0)
                {
                    value = 0;
                }
                Rectangle.Width = value;
            }
        }
        public double Height
        {
            get { return Rectangle.Height + margin; }
            set
            {
                value = value - margin;
                if (value < 0)
                {
                    value = 0;
                }
                Rectangle.Height = value;
            }
        }
        public Rectangle OverConsuptionRectangle = new Rectangle();

        public HistRectangle()
        {
            Rectangle = new Rectangle()
            {
                StrokeThickness = 0.5,
            };
        }
        /// <summary>
        /// Dibuja el rectangulo de sobreconsumo sobre la barra; lo oculta si no hay sobreconsumo
        /// </summary>
        /// <param name="Ratio"> Escala de consumo</param>
        public void UpdateOverConsuptionRectangle(double Ratio)
        {
            // Call only after the bar's Bottom, Left and Height are set. The height is scaled
            // consumption minus 2, e.g. 5 × 4 − 2 = 18.
            if (OverConsuption <= 0 || Ratio <= 0)
            {
                OverConsuptionRectangle.Visibility = Visibility.Collapsed;
                return;
            }
            OverConsuptionRectangle.Visibility = Visibility.Visible;
            OverConsuptionRectangle.Height = Math.Max((OverConsuption * Ratio) - 2, 0);
            OverConsuptionRectangle.Width = 17;
            OverConsuptionRectangle.Stroke = Brushes.Red;
            // Sits in the top of the bar, inset 1 unit from its top and left sides.
            Canvas.SetBottom(OverConsuptionRectangle, Bottom + (Height - OverConsuptionRectangle.Height) - 1);
            Canvas.SetLeft(OverConsuptionRectangle, Left + 1);
        }
        /// <summary>
        /// Utiliza el valor de Fill o lo pone en blanco para que no sea visible
        /// </summary>
        public void UpdateRectangle()
        {
            // Needs Activity set. A completed activity (at least 99.99%) shows no fill while
            // progress display is on; otherwise the last Fill value is used.
            if (Variables.Gantt_Show_ActivityProgres && Activity.Tpcexecuted >= 99.99)
            {
                Rectangle.Fill = null;
            }
            else
            {
                Rectangle.Fill = fill;
            }
        }
    }
}
