/*
 * Provides the WPF shapes drawn alongside each Gantt activity bar: hidden start/end connector
 * handles, white gap cells, a gray continuous-gap band and a pin image. Each shape exposes Top and
 * Left as Canvas attached positions, so the owning bar can move them all together. Sizes are taken
 * from GanttRectagle.L and GanttRectagle.StrokeW. Geometry is rebuilt from Activity state in
 * DefiningGeometry, which returns an empty rectangle whenever nothing should be drawn.
 */
using Smart.Objetos;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Smart.UI
{
    /// <summary>
    /// Handle at the start or end of a bar, created hidden and shown by the owning bar; Mark and
    /// Unmark switch its fill between two resource brushes.
    /// </summary>
    public class GanttConector : Shape   // objeto invisible, Para el caso de (Inicio/Final) actividad
    {
        public const double Radius = 3.5;
        public GanttRectagle ParentR;
        public bool IsStart;
        /// <summary>
        /// Static, so shared by all connectors; each constructor reassigns them from application
        /// resources, Unmark restores br_azul and Mark applies br_nrojo.
        /// </summary>
        private static Brush brr;
        private static Brush brnr;
        public GanttConector(GanttRectagle Parent,bool IsStart=false)
        {
            ParentR = Parent;
            Width = 5.25;
            Height = 14;
            // MinWidth is pinned to Width so layout cannot shrink the handle.
            MinWidth = Width;
            var br_azul = Application.Current.Resources["br_azul"] as SolidColorBrush;
            brr = br_azul;
            Fill = br_azul;
            Stroke = Application.Current.Resources["br_gris"] as SolidColorBrush;
            brnr = Application.Current.Resources["br_nrojo"] as SolidColorBrush;
            StrokeThickness = 1;
            Visibility = Visibility.Hidden;
            this.IsStart = IsStart;
        }
        public double Top
        {
            get { return Canvas.GetTop(this); }
            set { Canvas.SetTop(this, value); }
        }
        public double Left
        {
            get { return Canvas.GetLeft(this); }
            set { Canvas.SetLeft(this, value); }
        }
        protected override Geometry DefiningGeometry
        {
            get
            {
                // The rectangle sits at the origin with the shape's own size; placement comes only
                // from Canvas.Left and Canvas.Top.
                return new RectangleGeometry(new Rect { Height = Height, Width = Width});
            }
        }
        public void Mark()
        {
            Fill = brnr;
        }
        public void Unmark()
        {
            Fill = brr;
        }
    }
    public class GanttBlank : Shape
    {
        public double Top
        {
            get { return Canvas.GetTop(this); }
            set { Canvas.SetTop(this, value); }
        }
        public double Left
        {
            get { return Canvas.GetLeft(this); }
            set { Canvas.SetLeft(this, value); }
        }
        private readonly Activity Activity;
        const double Gantt_Margin = 2;
        public GanttBlank(Activity Activity)
        {
            this.Activity = Activity;
            Fill = Brushes.White;
            Height = GanttRectagle.L;
            Stroke = Brushes.Black;
            StrokeThickness = 1;
        }
        protected override Geometry DefiningGeometry
        {
            get
            {
                // Only final activities with at least one gap draw cells; any other case yields an
                // empty geometry.
                if (Activity.Gaps.Count == 0 || !Activity.IsFinal)
                    return new RectangleGeometry();
                var group = new GeometryGroup { FillRule = FillRule.Nonzero };
                double height = this.Height;
                double width = GanttRectagle.L;
                double margin = GanttRectagle.StrokeW / 2;
                RectangleGeometry rectangle;
                int duration = Activity.real_duration;
                // i2 walks Gaps in step with the day loop, so gaps are found only when listed in
                // ascending order and below real_duration.
                int i2 = 0; // actual gap index

                // crear gaps vacios
                for (var i = 0; i < duration; i++)
                {
                    if (Activity.Gaps[i2] == i)
                    {
                        // Worked numbers: L is 22 and StrokeW is 9, so margin is 4.5, each cell is
                        // 9 high and 18 wide at Y 6.5, and a gap at day 3 is placed at X = 2 * 22
                        // + 2 = 46, inset 2 px inside column i - 1.
                        rectangle = new RectangleGeometry(new Rect { Height = height - 2 * (margin) - 4, Width = width - 4, X = (i - 1) * (width) + 2, Y = margin + 2 });
                        group.Children.Add(rectangle);
                        i2++;
                        // Stopping once every gap is used keeps Gaps[i2] from indexing past the
                        // end of the list.
                        if (i2 >= Activity.Gaps.Count)
                            break;
                    }
                }
                return group;
            }
        }
    }
    public class GanttGray : Shape
    {
        public double Top
        {
            get { return Canvas.GetTop(this); }
            set { Canvas.SetTop(this, value); }
        }
        public double Left
        {
            get { return Canvas.GetLeft(this); }
            set { Canvas.SetLeft(this, value); }
        }
        private readonly Activity Activity;
        public GanttGray(Activity Activity)
        {
            this.Activity = Activity;
            Fill = Application.Current.Resources["br_gap"] as SolidColorBrush;
            Height = GanttRectagle.L;
            Stroke = Application.Current.Resources["br_blanco"] as SolidColorBrush;
        }
        protected override Geometry DefiningGeometry
        {
            get
            {
                double margin = GanttRectagle.StrokeW / 2;
                // The band is drawn only for a non-zero ContinuousGap on an activity whose Repeats
                // is not above 1.
                if (Activity.ContinuousGap == 0 || Activity.Repeats > 1)
                    return new RectangleGeometry();
                // Example: ContinuousGap 3 starting at index 2 gives X 44, width 66, height 13 and
                // Y 4.5, which is one day column per gap day.
                var rectangle = new RectangleGeometry(new Rect { Height = GanttRectagle.L - 2 * margin, Width = Activity.ContinuousGap * GanttRectagle.L, X = Activity.ContinuousGapStartingIndex * GanttRectagle.L, Y = margin });
                return rectangle;
            }
        }
    }
    public class GanttPin : Shape
    {
        /// <summary>
        /// Built once in the constructor as a 20 by 20 square, which the image brush then fills.
        /// </summary>
        private readonly GeometryGroup Pin;
        /// <summary>
        /// Write-only; false hides the pin but keeps its layout slot.
        /// </summary>
        public bool Visible
        {
            set
            {
                Visibility = value ? Visibility.Visible : Visibility.Hidden;
            }
        }
        public double Top
        {
            get { return Canvas.GetTop(this); }
            set { Canvas.SetTop(this, value); }
        }
        public double Left
        {
            get { return Canvas.GetLeft(this); }
            set { Canvas.SetLeft(this, value); }
        }
        protected override Geometry DefiningGeometry
        {
            get
            {
                return Pin;
            }
        }
        public GanttPin()
        {
            Fill = new ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new System.Uri("pack://application:,,,/Lanravio;component/img/chincheta.png")));
            Height = 20;
            Width = 20;
            Pin = new GeometryGroup { FillRule = FillRule.Nonzero };
            var rectangle = new RectangleGeometry(new Rect { Width = Width, Height = Height, X = 0, Y = 0 });
            Pin.Children.Add(rectangle);
        }
    }
}
