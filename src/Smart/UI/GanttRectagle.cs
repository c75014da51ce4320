/*
 * Draws one activity as a bar on a Gantt canvas and owns its companion shapes (two connectors, the
 * gap overlay, the gray band and a menu), which the Top and Left setters reposition together. It
 * keeps lists of outgoing and incoming GanttArrow relations. UpdateArrows moves their endpoints
 * onto the bar's left or right end according to the relation type, and right-clicking an outgoing
 * arrow raises SelectedArrow. Final activities draw a filled rectangle inset by half of StrokeW,
 * while other activities draw a thin header band. Several methods switch fill and stroke for
 * level, process, progress and highlight states.
 */
using Smart.Objetos;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Smart.UI
{
    public class GanttRectagle : Shape
    {
        // ###############################  ATTRIBUTES  #############################
        public const int L = 22 ;
        public const double Arrow_Width = 1 ;
        /// <summary>
        /// Raised by AddOutConnector when Update is true and when an outgoing arrow is
        /// right-clicked, so a handler must be attached before either happens.
        /// </summary>
        public delegate void SelectedArrowHandler(GanttArrow Arrow, GanttRectagle Rectangle);
        public event SelectedArrowHandler SelectedArrow;

        public GanttConector RecS; // inicio
        public GanttConector RecE;
        public System.Collections.Generic.List<GanttArrow> OutConnectors;
        public System.Collections.Generic.List<GanttArrow> InConnectors;
        
        /// <summary>
        /// Kept in fields so ClearConnectors detaches exactly the delegates that AddOutConnector
        /// attached.
        /// </summary>
        readonly MouseButtonEventHandler selectedArrowHandler;
        readonly MouseEventHandler connector_meh;
        
        public GanttBlank GanttBlank;
        public GanttGray GanttGray;
        public GanttMenu GanttMenu;

        public Activity Activity;

        /// <summary>
        /// Text geometry of Index, rebuilt by the Index setter and drawn inside non-process
        /// subactivities.
        /// </summary>
        Geometry activity_number = null;

        public double Top
        {
            get { return Canvas.GetTop(this); }
            // The connectors are centred vertically: with Height 22 and connector height 14 they
            // sit at Top + 4. The setter needs all companion shapes, which the constructor
            // creates.
            set { Canvas.SetTop(this, value);  RecE.Top = value + Height / 2 - RecE.Height/2 ; RecS.Top = value + Height / 2 - RecS.Height / 2 ; GanttGray.Top  = value; GanttMenu.Top = value; }
        }
        public double Left
        {
            get { return Canvas.GetLeft(this); }
            set
            {
                Canvas.SetLeft(this, value);
                // The end handle sits 3.5 px in from the right edge and the start handle 3.5 px in
                // from the left; with Left 100, Width 66 and handle width 5.25 the end handle
                // lands at 157.25. The menu is placed left of the bar by its ControlWidth.
                RecE.Left = value + Width - RecE.Width - 3.5;
                RecS.Left = value + 3.5 ;
                GanttGray.Left = value;
                GanttMenu.Left = value - GanttMenu.ControlWidth; 
            }
        }
        public ScaleTransform ScaleTransform
        {
            set
            {
                RecE.RenderTransform = value;
                RecS.RenderTransform = value;
            }
        }
        public Point StartPoint
        {
            // Y offset 11 is half of L, the bar's centre line; the X offset of 3.5 matches the
            // connector inset.
            get { return new Point(Left + 3.5, Top + 11); }
        }
        public Point EndPoint
        {
            get { return new Point(Left + Width - 3.5, Top + 11); }
        }

        public const double StrokeW = 9;

        protected override Geometry DefiningGeometry
        {
            get
            {
                // Final bar: rectangle inset StrokeW / 2 = 4.5 on each side, so a 22 high bar
                // fills only 13 px.
                if (Activity.IsFinal)
                {
                    var group = new GeometryGroup();
                    if (!Activity.Visible)
                        return group;

                    group.FillRule = FillRule.Nonzero;
                    
                    // activity_number already exists here because the constructor sets Index to 1,
                    // which builds it.
                    if (!Activity.IsProcess && Activity.IsSubActivity)
                        group.Children.Add(activity_number);
                    
                    group.Children.Add(new RectangleGeometry(new Rect {Height = Height - StrokeW, Width = Width - StrokeW, X = StrokeW/2, Y = StrokeW / 2}));
                    return group;
                }
                else
                {
                    // Summary band from y 9 to 13 across the full width; when Expanded the bottom
                    // segment is left out, so that edge is not stroked.
                    var path = new PathGeometry();
                    if (!Activity.Visible)
                        return path;

                    var figure = new PathFigure {StartPoint = new Point(0, 13)};
                    figure.Segments.Add(new LineSegment(new Point(0, 9), true));
                    figure.Segments.Add(new LineSegment(new Point(0 + Width, 9), true));
                    figure.Segments.Add(new LineSegment(new Point(0 + Width, 13), true));
                    if (!Activity.Expanded)
                        figure.Segments.Add(new LineSegment(new Point(0, 13), true));
                    path.Figures.Add(figure);
                    return path;
                }
            }
        }

        public GanttRectagle(Activity Activity)
        {
            OutConnectors = new System.Collections.Generic.List<GanttArrow>();
            InConnectors = new System.Collections.Generic.List<GanttArrow>();

            this.Activity = Activity;

            Fill = Activity.Brush;
            Stroke = Application.Current.Resources["br_actividad_gantt"] as SolidColorBrush;
            StrokeThickness = 1;
            // Index starts at 0, so assigning 1 passes the equality guard and builds the number
            // geometry.
            Index = 1;

            // Inicio/Final actividad
            RecS = new GanttConector(this, true);
            RecE = new GanttConector(this);

            selectedArrowHandler = RaiseSelectedArrow;
            connector_meh = ConnectorMouseEvent;
            GanttBlank = new GanttBlank(Activity);
            GanttGray = new GanttGray(Activity);
            ToolTip = new ToolTip { StaysOpen = true };
            GanttMenu = new GanttMenu(Activity) { Cursor = Cursors.Hand };
        }
        /// <summary>
        /// With Update false the arrow is only stored and wired, without raising SelectedArrow.
        /// </summary>
        public void AddOutConnector(GanttArrow Connector, bool Update=true)
        {
            OutConnectors.Add(Connector);
            if (Update)
                SelectedArrow(Connector, this);
            Connector.MouseRightButtonDown += selectedArrowHandler;
            Connector.MouseEnter += connector_meh ;
            Connector.MouseLeave += connector_meh ;
        }
        /// <summary>
        /// Only outgoing arrows had handlers attached here, so only they are detached; incoming
        /// arrows are just dropped from the list.
        /// </summary>
        public void ClearConnectors()
        {
            for (int i = 0; i < OutConnectors.Count; i++)
            {
                OutConnectors[i].MouseRightButtonDown -= selectedArrowHandler;
                OutConnectors[i].MouseEnter -= connector_meh;
                OutConnectors[i].MouseLeave -= connector_meh;
            }
            OutConnectors.Clear();
            InConnectors.Clear();
        }
        /// <summary>
        /// Enter and leave both call SetHighLight; any toggling between the two states happens
        /// inside GanttArrow.
        /// </summary>
        private void ConnectorMouseEvent(object sender, MouseEventArgs e)
        {
            (sender as GanttArrow).SetHighLight();
        }
        public void RaiseSelectedArrow(object sender, MouseEventArgs e)
        {
            SelectedArrow(sender as GanttArrow, this);
        }
        
        // #######################  CONNECTORS STUFF  #############################
        public void Show_ends(bool force_tooltip = false)
        {
            if (Activity.IsFinal && !Activity.IsProcess)
            {
                RecE.Visibility = Visibility.Visible;
                RecS.Visibility = Visibility.Visible;
                var tt = (ToolTip as ToolTip);
                tt.Content = Activity.Id ;
                if (force_tooltip) tt.IsOpen = true;
            }
        }
        public void Hide_ends()
        {
            RecE.Visibility = Visibility.Hidden;
            RecS.Visibility = Visibility.Hidden;
            RecE.Unmark();
            RecS.Unmark();
            (ToolTip as ToolTip).IsOpen = false;
        }
        /// <summary>
        /// Anchor points lie 4.5 px below (end, end2) or above (start, start2) the centre line.
        /// With Left 100, Top 50 and Width 66, an outgoing FF arrow starts at (162.5, 65.5), and an
        /// incoming FS arrow ends at (162.5, 56.5).
        /// </summary>
        public void UpdateArrows()
        {
            System.Console.WriteLine("HOLIS");
            var end = new Point(StartPoint.X, StartPoint.Y + 4.5);
            var end2 = new Point(EndPoint.X, EndPoint.Y + 4.5);
            var start = new Point(StartPoint.X, StartPoint.Y - 4.5);
            var start2 = new Point(EndPoint.X, EndPoint.Y - 4.5);
            for (int i = 0; i < OutConnectors.Count ;i++)
                OutConnectors[i].StartPoint = OutConnectors[i].Relation.Type == Relation.RType.FF || OutConnectors[i].Relation.Type == Relation.RType.SF ? end2 : end;
            for (int i = 0; i < InConnectors.Count;i++)
                InConnectors[i].EndPoint = InConnectors[i].Relation.Type == Relation.RType.SS || InConnectors[i].Relation.Type == Relation.RType.SF ? start : start2;
        }
        /// <summary>
        /// Makes the bar hollow, with a thick outline in the activity colour.
        /// </summary>
        public void UpgradeToLevel()
        {
            Fill = null;
            Stroke = Activity.Brush;
            StrokeThickness = 3;
        }
        public void DownGradeLevel()
        {
            // Acts only when the fill was cleared by UpgradeToLevel or UpgradeToProcess; a
            // transparent fill is not null and is left as is.
            if (Fill != null)
                return;
            Fill = Activity.Brush;
            Stroke = Application.Current.Resources["br_actividad_gantt"] as SolidColorBrush;
            StrokeThickness = 1;
        }
        public void UpgradeToProcess()
        {
            Fill = null;
        }
        public void ColorRectangle(bool special)
        {
            // The fill is transparent when special is true, or when progress display is on and the
            // activity is at least 99.99 executed or its parent process reaches 100; otherwise the
            // activity brush is used.
            if (special || ( Variables.Gantt_Show_ActivityProgres && (Activity.Tpcexecuted >= 99.99 || (Activity.IsSubActivity && Activity.ParentProcess.Tpcexecuted >= 100))))
                Fill = Brushes.Transparent;
            else
                Fill = Activity.Brush;
            Visibility = Activity.Visible ? Visibility.Visible : Visibility.Collapsed;
            // A red outline marks a bar whose finish date equals its late finish date.
            if (Activity.FinishDate == Activity.LateFinishDate)
                Stroke = Brushes.Red;
            else
                Stroke = Application.Current.Resources["br_actividad_gantt"] as SolidColorBrush;
        }
        public void HighLight(bool High)
        {
            if (High)
            {
                Fill = Application.Current.Resources["br_rojo"] as SolidColorBrush;
            }
            else
                Fill = Activity.Brush;
        }
        /// <summary>
        /// Starts at 0 so the first assignment of 1 in the constructor is not skipped.
        /// </summary>
        private int index = 0;
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                // An unchanged value skips rebuilding the text geometry.
                if (index == value)
                    return;
                index = value;
                var _ = new FormattedText(index.ToString(),
                    System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Consolas"),
                    10, // Font size
                    Brushes.Black,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip)
                { TextAlignment = TextAlignment.Left  };
                // The number is placed at (11, 5), half of L across, in 10-point Consolas scaled
                // to the element's DPI.
                activity_number = _.BuildGeometry(new Point(11, 5));
            }
        }
    }

}
