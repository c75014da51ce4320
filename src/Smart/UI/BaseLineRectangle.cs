/*
 * Draws a light-gray baseline bar for one activity on a Gantt canvas, behind other shapes at
 * z-index -5. Its size is fixed when it is built from the baseline's start and finish, and only
 * its horizontal position is recomputed, by UpdateRectangle, when the calendar start changes.
 */
using Smart.Objetos;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Smart.UI
{
    class BaseLineRectangle : Shape
    {
        private readonly BaseLineActivity BaseLineActivity;

        public double Top { get => Canvas.GetTop(this); set => Canvas.SetTop(this, value); }
        public double Left { get => Canvas.GetLeft(this); set => Canvas.SetLeft(this, value); }

        private readonly RectangleGeometry geometry;

        protected override Geometry DefiningGeometry { get { return geometry; } }
        public BaseLineRectangle(BaseLineActivity baseLineActivity, DateTime calendarStart)
        {
            this.BaseLineActivity = baseLineActivity;
            this.Fill = Brushes.LightGray;
            this.Stroke = Brushes.Black;
            this.StrokeThickness = 0.5;
            // Width is days × 22 minus 8, inset 4 on the left, so a 3-day baseline is 58 wide; a
            // baseline shorter than 8/22 of a day gets zero width.
            this.geometry = new RectangleGeometry(new Rect() { Height = 7, Width = Math.Max(0, (baseLineActivity.FinishDate - baseLineActivity.StartDate).TotalDays * 22 - 8), X = 4, Y = 14 });
            UpdateRectangle(calendarStart);
            Canvas.SetZIndex(this, -5);
        }

        public void UpdateRectangle(DateTime calendarStart) 
        {
            // Left is 22 per day from calendarStart: a baseline starting 2 days after it gets 44,
            // and one starting before it gets a negative Left.
            this.Left = ((BaseLineActivity.StartDate - calendarStart).TotalDays * 22);
        }
    }
}
