/*
 * Draws the vertical value axis of a histogram on a Canvas. UpdateScale clears the canvas, then
 * adds a label column behind a translucent panel, a black axis line and one horizontal line per
 * level. Labels are shortened with M suffixes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Smart.UI
{
    public class HistogramScale : Canvas
    {
        private readonly DoubleCollection dashes;
        public HistogramScale()
        {
            dashes = new DoubleCollection() { 2, 2 };

        }

        public void UpdateScale(double Height, double Width, double Maxtmp, double levels)
        {
            Children.Clear();
            if (Height > 0)
            {
                this.Height = Height;
                this.Width = Width;
                double m = 7;

                // Zero maximum still draws a labelled 0-to-1 scale with two steps.
                if (Maxtmp == 0)
                {
                    Maxtmp = 1;
                    levels = 2;
                }

                double Pitch = Height / levels;
                // Below a height of 20, or with zero levels (infinite pitch), the canvas is left
                // empty but resized.
                if (Height < 20) { return; }
                if (double.IsInfinity(Pitch)) { return; }

                Line Vline;
                TextBlock label;
                double Value = 0;

                Vline = new Line() { StrokeThickness = 1, Stroke = Brushes.Black };
                Vline.X1 = Vline.X2 = 83;
                Vline.Y1 = 0;
                Vline.Y2 = Height;
                Children.Add(Vline);


                // The panel extends bordden above and below the scale, at least 17: a height of
                // 180 gives 17, and 450 gives 25.
                double bordden = Math.Max(0.05 * Height / 0.9, 17);
                Rectangle rectangulo;
                rectangulo = new Rectangle() { Width = 82, Fill = Brushes.White, Opacity = 0.7, Height = Height + 2 * bordden + m };
                SetTop(rectangulo, -bordden);
                Children.Add(rectangulo);



                // Levels run from 0 up to levels. With Height 200, Maxtmp 1000 and 4 levels, lines
                // fall at y 200, 150, 100, 50, 0 with labels 0 to 1000; only the baseline is
                // solid.
                for (int i = 0; i <= levels; i++)
                {
                    label = new TextBlock() { Text = CurrencyFormat(Value), Width = 80, TextAlignment = TextAlignment.Right };
                    SetLeft(label, 0);
                    Vline = new Line() { StrokeThickness = 1, Stroke = Brushes.Gray };

                    Vline.X1 = label.Width;
                    Vline.X2 = Width - 7 - label.Width;
                    Vline.Y1 = Vline.Y2 = Height - i * Pitch;
                    if (i > 0)
                    {
                        Vline.StrokeDashArray = dashes;
                    }
                    else
                    {
                        Vline.Stroke = Brushes.Black;
                    }
                    SetTop(label, Vline.Y1 - 8);

                    Value += Maxtmp / levels;

                    Children.Add(label);
                    Children.Add(Vline);


                }
            }
        }
        /// <summary>
        /// Scales by 1e6 per step with suffixes M, MM and MMM: 2,500,000 gives 2.5 in the current
        /// culture's N format plus "M". Negative values stay unscaled, and NaN or values of at
        /// least 1e24 give an empty string.
        /// </summary>
        public string CurrencyFormat(double Value)
        {
            if (Value < 1e6)
            {
                return Value.ToString("N",CultureInfo.CurrentCulture);
            }
            else if (Value < 1e12)
            {
                return (Value / 1e6).ToString("N", CultureInfo.CurrentCulture) + "M";
            }
            else if (Value < 1e18)
            {
                return (Value / 1e12).ToString("N", CultureInfo.CurrentCulture) + "MM";
            }
            else if (Value < 1e24)
            {
                return (Value / 1e18).ToString("N", CultureInfo.CurrentCulture) + "MMM";
            }
            else
            {
                return "";
            }
        }
    }
}
