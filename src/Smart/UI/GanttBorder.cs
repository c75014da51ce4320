/*
 * Builds the canvas shapes around a Gantt bar: a dashed selection outline, a 22 by 22 transparent
 * resize handle and a row background. GanttBorder creates its own GanttExpander and
 * ToolTipDuration and moves both whenever its Top, Left or Width is set, so those setters rely on
 * the constructor having created them. Show and Hidde switch the outline between a resource brush
 * and transparent, and the duration box between visible and hidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Smart.Objetos;

namespace Smart.UI
{
    public class GanttBorder : Shape
    {
        public GanttExpander Expander;

        public double Top { get => Canvas.GetTop(this);
            // The outline sits 1.5 below the given top and the handle is centered on it. For
            // example, if Variables.AltodeFila were 30, Height is 21, so Top = 40 puts the border
            // at 41.5, the handle at 41 and the duration box at 39.
            set { Canvas.SetTop(this, value + 1.5); Expander.Top = value + 1.5 + Height / 2 - Expander.Height / 2; Canvas.SetTop(ToolTipDuration, Expander.Top - 2); }
        }


        public double Left { get => Canvas.GetLeft(this);
            set { Canvas.SetLeft(this, value - 2); Expander.Left = value + Width; Canvas.SetLeft(ToolTipDuration, Expander.Left + 11); }
        }

        /// <summary>
        /// This hides Shape.Width, so only calls through a GanttBorder reference move the handle,
        /// and values of 3 or less are ignored. With the canvas left at 98, Width = 50 stores 47
        /// and puts the handle at 152 and the duration box at 177.
        /// </summary>
        public new double Width
        {
            get { return base.Width; }
            set
            {
                if (value > 3)
                {
                    base.Width = value - 3;
                    Expander.Left = this.Left + value + 4;
                    Canvas.SetLeft(ToolTipDuration, Expander.Left + 25);
                }
            }
        }
        public ToolTipDuration ToolTipDuration;

        protected override Geometry DefiningGeometry
        {
            get
            {
                return new RectangleGeometry(new Rect() { Height = this.Height, Width = Width });
            }
        }

        public GanttBorder()
        {
            Stroke = Brushes.Transparent;
            StrokeThickness = 2;
            StrokeDashArray = new DoubleCollection() { 1 };
            Expander = new GanttExpander();
            Height = (double)2 / 3 * Variables.AltodeFila+1;
            ToolTipDuration = new ToolTipDuration();

            Canvas.SetZIndex(this.ToolTipDuration, int.MaxValue);
            Canvas.SetZIndex(this, int.MaxValue);
        }
        public void Show()
        {
            // The as cast yields null if the resource is not a SolidColorBrush, which leaves the
            // outline without a stroke.
            Stroke = Application.Current.Resources["br_fondo_seleccion_gannt"] as SolidColorBrush;
            ToolTipDuration.Visibility = Visibility.Visible;
        }
        public void Hidde()
        {
            Stroke = Brushes.Transparent;
            ToolTipDuration.Visibility = Visibility.Hidden;
        }
    }

    public class GanttExpander : Shape
    {
        public double Top { get => Canvas.GetTop(this); set => Canvas.SetTop(this, value); }
        public double Left { get => Canvas.GetLeft(this); set => Canvas.SetLeft(this, value); }
        protected override Geometry DefiningGeometry
        {
            get
            {
                return new RectangleGeometry(new Rect() { Height = Height, Width = Width });
            }
        }
        public GanttExpander()
        {
            Fill = Brushes.Transparent;
            Height = 22;
            Width = 22;
            MouseEnter += GanttBackground_MouseEnter;
            MouseLeave += GanttBackground_MouseLeave;
            Canvas.SetZIndex(this, 1000);
            ToolTip toolTip = new ToolTip();
            toolTip.StaysOpen = true;
        }

        private void GanttBackground_MouseLeave(object sender, MouseEventArgs e)
        {
            // The resize cursor is kept while the left button is held, so it stays when the
            // pointer slips off the handle during a drag.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void GanttBackground_MouseEnter(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = Cursors.ScrollWE;
        }
    }

    public class GanttBackground : Shape
    {
        public double Top { get => Canvas.GetTop(this); set => Canvas.SetTop(this, value); }
        public double Left { get => Canvas.GetLeft(this); set => Canvas.SetLeft(this, value); }
        protected override Geometry DefiningGeometry
        {
            get
            {
                return new RectangleGeometry(new Rect() { Height = Height, Width = Width });
            }
        }
        public GanttBackground()
        {
            Fill = Application.Current.Resources["br_fondo_gannt"] as SolidColorBrush;
            Height = 22;
            Width = 2200;
        }

    }
}
