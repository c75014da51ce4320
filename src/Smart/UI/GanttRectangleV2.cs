/*
 * Draws one activity of a WPF Gantt chart as a Canvas: a day-scaled bar with optional gap, float,
 * progress, critical-path and name overlays, two connector stumps, a menu control and a tooltip.
 * UpdateRectangle is the main entry point. It computes the row position, the bar width and the
 * StartPoint/EndPoint anchors from the Activity and the calendar start, and it rebuilds the gap
 * markers through UpdateGaps. UpdateArrows, ColorRectangle and UpdateLeveLine read the values it
 * leaves behind, so they should run after it. Outgoing arrows are registered through
 * AddOutConnector, which wires their mouse handlers; ClearConnectors removes those handlers again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Smart.Objetos;


namespace Smart.UI
{
    /// <summary>
    /// Represents a Canvas that defines a rectangle with connectors. 
    /// </summary>
    public class GanttRectangleV2 : Canvas
    {
        /// <summary>
        /// Main bar for the activity. Its Width (real_duration * L - StrokeW) is the reference that
        /// the stumps, caps, float and name offsets all build on.
        /// </summary>
        readonly Rectangle ActivityRectangle = new Rectangle();
        /// <summary>
        /// Single block for a continuous gap, shown only when the activity has a ContinuousGap and
        /// at most one repeat.
        /// </summary>
        readonly Rectangle GapRectangle = new Rectangle();
        readonly TextBlock tb_Index = new TextBlock();
        /// <summary>
        /// Holds one marker per entry in Activity.Gaps. UpdateGaps grows or shrinks this list and
        /// keeps it matched to the Canvas children.
        /// </summary>
        readonly List<Rectangle> GapsRectangles = new List<Rectangle>();

        /// <summary>
        /// Builds every child once, with a fixed vertical layout inside a row of
        /// Variables.AltodeFila height. Children added later draw above earlier ones at equal
        /// z-index, so the progress strip and index text sit over the bar.
        /// </summary>
        public GanttRectangleV2(Smart.Objetos.Activity Activity)
        {
            this.Activity = Activity;
            // The backing field starts at 0, so this assignment passes the equality check in the
            // setter and writes "1" into tb_Index.
            Index = 1;
            Height = Variables.AltodeFila;

            tb_Index.FontSize = 11;

            FloatRectangle.Height = 7;
            FloatRectangle.Fill = Brushes.LightGray;
            FloatRectangle.Stroke = System.Windows.Media.Brushes.Black;
            FloatRectangle.StrokeThickness = 1;
            // Centres the 7-pixel float strip vertically in the row. The lowest possible z-index
            // keeps it behind every other child.
            Canvas.SetTop(FloatRectangle, Height / 2 - (FloatRectangle.Height / 2));
            Canvas.SetZIndex(FloatRectangle, int.MinValue);
            Children.Add(FloatRectangle);

            ActName.Visibility = Visibility.Collapsed;
            // Subtracting half the stroke width from Width gives the visual right edge. It is set
            // here only so that the strip has a defined size before UpdateRectangle runs.
            Canvas.SetTop(ActName, (Height / FloatRectangle.Height) / 2 + 1);
            Children.Add(ActName);

            ActivityRectangle.StrokeThickness = 1;
            Canvas.SetTop(ActivityRectangle, 4);
            Children.Add(ActivityRectangle);

            LeftCriticalRectangle.Height = 14;
            LeftCriticalRectangle.Fill = null;
            LeftCriticalRectangle.Stroke = System.Windows.Media.Brushes.Red;
            LeftCriticalRectangle.StrokeThickness = 2;
            Canvas.SetTop(LeftCriticalRectangle, 4);
            Children.Add(LeftCriticalRectangle);

            RightCriticalRectangle.Height = 14;
            RightCriticalRectangle.Fill = null;
            RightCriticalRectangle.Stroke = System.Windows.Media.Brushes.Red;
            RightCriticalRectangle.StrokeThickness = 2;
            Canvas.SetTop(RightCriticalRectangle, 4);
            Children.Add(RightCriticalRectangle);

            // A single ToolTip instance is created here. ShowEnds and HideEnds cast this.ToolTip
            // back to ToolTip, so replacing it with another type would break those casts.
            ToolTip = new ToolTip();

            // create the gant menu control
            GanttMenu = new GanttMenu(Activity)
            {
                Cursor = System.Windows.Input.Cursors.Hand
            };
            Children.Add(GanttMenu);

            GapRectangle.Fill = Application.Current.Resources["br_gap"] as SolidColorBrush;
            GapRectangle.Height = 14;
            GapRectangle.Stroke = Application.Current.Resources["br_blanco"] as SolidColorBrush;
            GapRectangle.Stroke = Brushes.Black;
            Canvas.SetTop(GapRectangle, 4);
            Children.Add(GapRectangle);

            ProgressRectangle.Fill = Brushes.White;
            ProgressRectangle.Height = 12;
            Canvas.SetTop(ProgressRectangle, 5);
            Canvas.SetLeft(ProgressRectangle, 1);
            Children.Add(ProgressRectangle);

            Canvas.SetTop(tb_Index, 3);
            Canvas.SetLeft(tb_Index, 2);
            Children.Add(tb_Index);

            // create the connectors
            RecS = new GanttConectorV2(this, true);
            // The boolean tells the connector which end it represents: true for the start stump,
            // false for the finish stump.
            RecF = new GanttConectorV2(this, false);

            RecS.Fill = RecF.Fill = Application.Current.Resources["br_azul"] as SolidColorBrush;
            RecS.Stroke = RecF.Stroke = Application.Current.Resources["br_gris"] as SolidColorBrush;

            // Centres each stump vertically on the row using the connector's own height.
            Canvas.SetTop(RecS, Height / 2 - (RecS.Height / 2));
            Canvas.SetTop(RecF, Height / 2 - (RecF.Height / 2));
            // Both stumps stay hidden until ShowEnds reveals them on hover or during relationship
            // drawing.
            RecS.Visibility = RecF.Visibility = System.Windows.Visibility.Hidden;
            Children.Add(RecS);
            Children.Add(RecF);

            // add mouse events
            RecS.MouseEnter += Connector_MouseEnter;
            // Only the two stumps get these hover handlers. Arrows get theirs in AddOutConnector.
            RecS.MouseLeave += Connector_MouseLeave;
            RecF.MouseEnter += Connector_MouseEnter;
            RecF.MouseLeave += Connector_MouseLeave;
        }

        /// <summary>
        /// Repositions and restyles every child from the current Activity state. L pixels equal one
        /// day, and rows are L pixels apart. The method also writes StartPoint and EndPoint, which
        /// UpdateArrows uses for attaching arrows.
        /// </summary>
        public void UpdateRectangle(DateTime CalendarStart)
        {
            // Durations below one day are forced to 1 in both fields, so the bar width is never
            // negative. For example, with 1 day the width is 22 - 8 = 14.
            if (Activity.Duration < 1)
            {
                Activity.Duration = 1;
                Activity.real_duration = 1;
            }

            // With real_duration 3, the width is 3 * 22 - 8 = 58. The 8-pixel gap leaves room
            // between bars on consecutive days.
            ActivityRectangle.Width = Activity.real_duration * L - StrokeW;

            // Activity.Index is 1-based. Row 3 sits at (3 - 1) * 22 = 44.
            Top = (Activity.Index - 1) * L;
            // The cast truncates only TotalDays before the multiplication. A start 5.5 days after
            // CalendarStart gives 5 * 22 + 4 = 114.
            var Left = (int)(Activity.StartDate - CalendarStart).TotalDays * L + StrokeW / 2;
            this.Left = Left;
            GanttMenu.UpdateIcons();
            // The menu sits to the left of the bar, shifted by its scaled width. The
            // ScaleTransform setter repeats this same formula.
            GanttMenu.Left = -GanttMenu.ControlWidth * GanttMenu.Scale;

            // The anchors are in the parent container's coordinates, at mid-row height. The start
            // anchor is 1 pixel left of the bar, and the end anchor is at Left plus the bar width.
            StartPoint.X = Left - 1;
            StartPoint.Y = Top + L / 2;
            EndPoint.X = Left + ActivityRectangle.Width;
            EndPoint.Y = Top + L / 2;
            tb_Index.Visibility = Visibility.Visible;

            ActivityRectangle.Height = 14;
            // Non-final activities draw as a hollow, thick-stroked 12-pixel bar. Final processes
            // draw no bar at all. Other final activities get a thin stroke, and only
            // sub-activities keep their index number visible.
            if (!Activity.IsFinal)
            {
                ActivityRectangle.Fill = Activity.TransparentBrush;
                ActivityRectangle.Stroke = Activity.Brush;
                ActivityRectangle.StrokeThickness = 3;
                ActivityRectangle.Height = 12;
                tb_Index.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (Activity.IsProcess)
                {
                    ActivityRectangle.Fill = null;
                    ActivityRectangle.Stroke = null;
                    tb_Index.Visibility = Visibility.Collapsed;
                }
                else
                {
                    ActivityRectangle.Stroke = Application.Current.Resources["br_actividad_gantt"] as SolidColorBrush;
                    ActivityRectangle.StrokeThickness = 1;
                    if (!Activity.IsSubActivity)
                    {
                        tb_Index.Visibility = Visibility.Collapsed;
                    }
                }
            }

            //Update Stumps 
            Canvas.SetLeft(RecS, -4);
            // Each 8-pixel-offset stump is centred on a bar edge by subtracting 4 from that edge's
            // x.
            Canvas.SetLeft(RecF, ActivityRectangle.Width - 4);

            // Must run before the later overlays so the gap markers reflect the current
            // real_duration.
            UpdateGaps();

            GapRectangle.Visibility = Visibility.Collapsed;
            if (Activity.ContinuousGap > 0 && Activity.Repeats <= 1)
            {
                GapRectangle.Visibility = Visibility.Visible;
                GapRectangle.Width = Activity.ContinuousGap * L;
                // With ContinuousGapStartingIndex 2 and ContinuousGap 3, the block is 66 wide and
                // starts at 2 * 22 - 4 = 40.
                Canvas.SetLeft(GapRectangle, Activity.ContinuousGapStartingIndex * L - 4);
            }


            LeftCriticalRectangle.Visibility = Visibility.Collapsed;
            RightCriticalRectangle.Visibility = Visibility.Collapsed;
            // Critical caps apply only to final non-process activities, and only when critical
            // computation is enabled. The outer test admits zero finish float or any explicit
            // critical start or end date.
            if (Variables.ComputeCriticalActivities && !Activity.IsProcess && Activity.IsFinal)
            {
                if (Activity.FinishDate == Activity.LateFinishDate || Activity.CriticStart != null || Activity.CriticEnd != null)
                {
                    // This local acts as a flag. It is cleared when both critical dates are set on
                    // a continuous activity, so the whole bar is marked and the partial right and
                    // left segments below are skipped.
                    bool CriticEnd = true;
                    // No explicit critical dates means the activity passed the outer test only
                    // through FinishDate == LateFinishDate, so the whole bar gets the red outline.
                    if (Activity.CriticStart == null && Activity.CriticEnd == null)
                    {
                        LeftCriticalRectangle.Visibility = Visibility.Visible;
                        LeftCriticalRectangle.Width = ActivityRectangle.Width;
                    }
                    if (Activity.CriticStart != null && Activity.CriticEnd != null && Activity.Continuous)
                    {
                        LeftCriticalRectangle.Visibility = Visibility.Visible;
                        LeftCriticalRectangle.Width = ActivityRectangle.Width;
                        CriticEnd = false;
                    }

                    // The right cap covers the critical stretch from CriticEnd to FinishDate. It
                    // spans the full bar when the two dates coincide on a continuous activity, and
                    // shrinks to a 4-pixel tick when they coincide otherwise.
                    if (Activity.CriticEnd != null && Activity.FinishDate >= Activity.CriticEnd && CriticEnd)
                    {
                        if (Activity.FinishDate == Activity.CriticEnd && Activity.Continuous)
                        {
                            RightCriticalRectangle.Width = Activity.real_duration * L - StrokeW;
                        }
                        else
                        {
                            if (Activity.FinishDate == Activity.CriticEnd)
                            {
                                RightCriticalRectangle.Width = 4;
                            }
                            else
                            {
                                // The cap spans the days between CriticEnd and FinishDate. Two
                                // days give 2 * 22 - 4 = 40, which the next line then caps at the
                                // bar width.
                                RightCriticalRectangle.Width = (Activity.FinishDate - (Activity.CriticEnd ?? DateTime.Today)).TotalDays * L - StrokeW / 2;
                            }
                        }

                        RightCriticalRectangle.Width = Math.Min(RightCriticalRectangle.Width, ActivityRectangle.Width);
                        RightCriticalRectangle.Visibility = Visibility.Visible;
                        // The cap is anchored by its right edge using the negated bar width, so a
                        // partial cap ends at the bar's finish instead of its start.
                        Canvas.SetRight(RightCriticalRectangle, -Activity.real_duration * L + StrokeW);

                        // A zero start float with no explicit CriticStart also marks the whole bar
                        // on the left side.
                        if (Activity.LateStartDate == Activity.StartDate && Activity.CriticStart == null)
                        {
                            LeftCriticalRectangle.Width = Activity.real_duration * L - StrokeW;
                            LeftCriticalRectangle.Visibility = Visibility.Visible;
                        }
                    }

                    // This mirrors the right-cap logic for the span from StartDate to CriticStart,
                    // anchored at the bar's left edge through the Top/Left already set in the
                    // constructor.
                    if (Activity.CriticStart != null && Activity.StartDate <= Activity.CriticStart && CriticEnd)
                    {
                        if (Activity.StartDate == Activity.CriticStart && Activity.Continuous)
                        {
                            LeftCriticalRectangle.Width = Activity.real_duration * L - StrokeW;
                        }
                        else
                        {
                            if (Activity.StartDate == Activity.CriticStart)
                            {
                                LeftCriticalRectangle.Width = 4;
                            }
                            else
                            {
                                LeftCriticalRectangle.Width = ((Activity.CriticStart ?? DateTime.Today) - Activity.StartDate).TotalDays * L - StrokeW / 2;
                            }

                        }
                        LeftCriticalRectangle.Visibility = Visibility.Visible;
                        LeftCriticalRectangle.Width = Math.Min(LeftCriticalRectangle.Width, ActivityRectangle.Width);

                        if (Activity.FinishDate == Activity.LateFinishDate && Activity.CriticEnd == null)
                        {
                            RightCriticalRectangle.Width = Activity.real_duration * L - StrokeW;
                            RightCriticalRectangle.Visibility = Visibility.Visible;
                            Canvas.SetRight(RightCriticalRectangle, -Activity.real_duration * L + StrokeW);
                        }
                    }
                }
            }

            FloatRectangle.Visibility = Visibility.Collapsed;
            // The float strip is hidden for activities at or above 99.999 % executed and whenever
            // the critical path highlight is on. It also needs both the total float and critical
            // computations enabled.
            if (Activity.Tpcexecuted < 99.999 && Variables.ComputeTotalFloat && Variables.ComputeCriticalActivities && !Variables.Gantt_Show_Highlight_Critical_Path)
            {
                if (Activity.FinishDate < Activity.LateFinishDate && !Activity.IsProcess)
                {
                    FloatRectangle.Visibility = Visibility.Visible;
                    // The strip spans the days from FinishDate to LateFinishDate and starts just
                    // past the bar's right end. Three float days give 66 - 4 = 62 pixels.
                    FloatRectangle.Width = (Activity.LateFinishDate - Activity.FinishDate).TotalDays * L - StrokeW / 2;
                    Canvas.SetLeft(FloatRectangle, ActivityRectangle.Width + StrokeW / 2);
                }
            }

            ActName.Visibility = Visibility.Collapsed;
            // The label is skipped for sub-activities. For other activities it is pushed right
            // past the float strip (when floats are shown) so the two do not overlap.
            if (Variables.Gantt_Show_ActivityName && !Activity.IsSubActivity)
            {
                double AcumTotalFloat = 0;
                if (Variables.ComputeTotalFloat && Variables.ComputeCriticalActivities && Activity.ChildCount == 0)
                {
                    if (!Variables.Gantt_Show_Highlight_Critical_Path)
                    {
                        if (Activity.IsProcess)
                        {
                            // A process takes its float from its last sub-activity. This uses the
                            // same day-to-pixel scale as the float strip, without the stroke
                            // correction.
                            AcumTotalFloat = (Activity.LastSubActivity.LateFinishDate - Activity.LastSubActivity.FinishDate).TotalDays * L;
                        }
                        else
                        {
                            AcumTotalFloat = (Activity.LateFinishDate - Activity.FinishDate).TotalDays * L;
                        }
                    }
                }

                ActName.Text = Activity.Id + " / " + Activity.Name;
                ActName.Visibility = Visibility.Visible;
                // With a 58-pixel bar and 2 float days, the label starts at 58 + 44 + 11 = 113.
                var ActNameLeft = ActivityRectangle.Width + AcumTotalFloat + 11;
                Canvas.SetLeft(ActName, ActNameLeft);
            }

            ProgressRectangle.Visibility = Visibility.Collapsed;
            if (Variables.Gantt_Show_ActivityProgres && Activity.IsFinal)
            {
                var ExecutedWidth = Activity.RealExecutedDays;
                if (ExecutedWidth > 0)
                {
                    // The width is the executed days minus the stroke and a 1-pixel inset, clamped
                    // to the range 0 through the bar width minus 2. For 2 executed days on a 3-day
                    // bar, this is min(44 - 5, 56) = 39.
                    ProgressRectangle.Width = Math.Min(Math.Max(ExecutedWidth * L - StrokeW / 2 - 1, 0), ActivityRectangle.Width - 2);
                    if (ProgressRectangle.Width > 0) ProgressRectangle.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Gets or sets the position in the canvas .
        /// </summary>
        public double Top
        {
            // These Top and Left properties wrap the attached Canvas properties of this control
            // within its parent canvas.
            get { return Canvas.GetTop(this); }
            set { Canvas.SetTop(this, value); }
        }

        /// <summary>
        ///     Gets or sets the position in the canvas
        /// </summary>
        public double Left
        {
            get { return Canvas.GetLeft(this); }
            set { Canvas.SetLeft(this, value); }
        }

        /// <summary>
        /// Sets all the control's transformations. We like this method that way we update everything at the same time
        /// </summary>
        public ScaleTransform ScaleTransform
        {
            // This property is write-only. It applies one transform to both stumps and the menu,
            // then recomputes the menu offset with the new scale so the menu stays flush against
            // the bar.
            set
            {
                this.RecF.RenderTransform = value;
                this.RecS.RenderTransform = value;
                this.GanttMenu.RenderTransform = value;

                this.GanttMenu.Scale = value.ScaleX;
                this.GanttMenu.Left = -this.GanttMenu.ControlWidth * this.GanttMenu.Scale;
            }
        }

        private int index;
        public int Index
        {
            get { return this.index; }
            set
            {
                // Skipping equal values avoids rewriting the index text on every refresh.
                if (this.index == value) return;

                this.index = value;
                tb_Index.Text = this.index.ToString();                
            }
        }


        public delegate void SelectedArrowHandler(GanttArrow Arrow, GanttRectangleV2 Rectangle);
        /// <summary>
        /// Raised from AddOutConnector and from clicks on an out arrow. Both paths call it
        /// directly, with no null check.
        /// </summary>
        public event SelectedArrowHandler SelectedArrow;

        #region Connectors

        /// <summary>
        /// OutConnectors are arrows that leave this activity and get mouse handlers here.
        /// InConnectors are arrows that arrive and are only repositioned and cleared.
        /// </summary>
        public List<GanttArrow> OutConnectors = new List<GanttArrow>();
        public List<GanttArrow> InConnectors = new List<GanttArrow>();


        public GanttConectorV2 RecF, RecS;
        public GanttMenu GanttMenu;
        public Point StartPoint, EndPoint;
        public Smart.Objetos.Activity Activity;

        readonly Rectangle LeftCriticalRectangle = new Rectangle();
        readonly Rectangle RightCriticalRectangle = new Rectangle();
        readonly Rectangle FloatRectangle = new Rectangle();
        readonly Rectangle ProgressRectangle = new Rectangle();
        readonly TextBlock ActName = new TextBlock();

        /// <summary>
        /// This is the number of pixels per day horizontally and per row vertically. Changing it
        /// rescales every width and offset in this class.
        /// </summary>
        public const int L = 22;
        /// <summary>
        /// Stroke allowance subtracted from bar widths. Half of it (4) is used as the inset for
        /// left positions and partial widths.
        /// </summary>
        public const double StrokeW = 8f;

        /// <summary>
        /// when the mouse enters or leaves an arrow
        /// </summary>
        void Connector_MouseEnterLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Shared by MouseEnter and MouseLeave. The arrow's SetHighLight decides the visual
            // change.
            var v = sender as GanttArrow;
            v.SetHighLight();
        }

        void Connector_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The global flag is set before the event fires, so handlers can see that a
            // relationship is being selected.
            Variables.IsRelationshipSelection = true;
            SelectedArrow(sender as GanttArrow, this);
        }

        /// <summary>
        /// Restores the stump colour and releases the application-wide cursor override set on
        /// entry.
        /// </summary>
        void Connector_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender == RecS)
            {
                RecS.Fill = Application.Current.Resources["br_azul"] as SolidColorBrush;
            }
            else
            {
                RecF.Fill = Application.Current.Resources["br_azul"] as SolidColorBrush;
            }
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        void Connector_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender == RecS)
            {
                RecS.Fill = Application.Current.Resources["br_nrojo"] as SolidColorBrush;
            }
            else
            {
                RecF.Fill = Application.Current.Resources["br_nrojo"] as SolidColorBrush;
            }

            // The override applies to the whole application until the matching MouseLeave clears
            // it.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Pen;
        }


        /// <summary>
        /// adds a out connector to this rectangle.
        /// </summary>
        public void AddOutConnector(GanttArrow Connector, bool Update = true)
        {
            // With Update true (the default), the new arrow is immediately reported through
            // SelectedArrow. Pass false when bulk-loading arrows.
            OutConnectors.Add(Connector);

            if (Update) SelectedArrow(Connector, this);
            Connector.MouseLeftButtonDown += Connector_MouseDown;
            Connector.MouseRightButtonDown += Connector_MouseDown;
            Connector.MouseEnter += Connector_MouseEnterLeave;
            Connector.MouseLeave += Connector_MouseEnterLeave;
        }

        /// <summary>
        /// Clear lists of connectores
        /// </summary>
        public void ClearConnectors()
        {
            // Only out arrows are unsubscribed, because AddOutConnector is the only place in this
            // class that subscribes handlers.
            for (int C = 0; C < OutConnectors.Count; C++)
            {
                OutConnectors[C].MouseLeftButtonDown -= Connector_MouseDown;
                OutConnectors[C].MouseRightButtonDown -= Connector_MouseDown;
                OutConnectors[C].MouseEnter -= Connector_MouseEnterLeave;
                OutConnectors[C].MouseLeave -= Connector_MouseEnterLeave;
            }
            OutConnectors.Clear();
            InConnectors.Clear();
        }

        #endregion

        #region Methods
        /// <summary>
        /// Updates all the out and in arrows belonging to this rectangle 
        /// </summary>
        public void UpdateArrows()
        {
            // Outgoing FF and SF arrows leave from the bar's finish point, and all other types
            // leave from its start. Incoming SS and SF arrows arrive at the start, and the rest
            // arrive at the finish. Both points come from the last UpdateRectangle call.
            for (int C = 0; C < OutConnectors.Count; C++)
            {
                OutConnectors[C].StartPoint = OutConnectors[C].Relation.Type == Smart.Objetos.Relation.RType.FF || OutConnectors[C].Relation.Type == Smart.Objetos.Relation.RType.SF ? EndPoint : StartPoint;
            }
            for (int C = 0; C < InConnectors.Count; C++)
            {
                InConnectors[C].EndPoint = InConnectors[C].Relation.Type == Smart.Objetos.Relation.RType.SS || InConnectors[C].Relation.Type == Smart.Objetos.Relation.RType.SF ? StartPoint : EndPoint;
            }
        }

        /// <summary>
        /// Shows or hides this control ends
        /// </summary>
        public void ShowEnds(Smart.Objetos.Activity IniRelation, bool IsInRelationship = false)
        {
            // A null IniRelation means plain hover. A non-null one is the source activity of a
            // relationship being drawn, and the method returns silently for the same activity,
            // sibling sub-activities of one process, or a process paired with its own
            // sub-activity.
            if (IniRelation != null)
            {
                //Para que no se intente aplicar relaciones con la misma actividad o entre un proceso y sus subactividades
                if (IniRelation == this.Activity || IniRelation.IsSubActivity && this.Activity.IsSubActivity && IniRelation.ParentProcess == this.Activity.ParentProcess || IniRelation.IsSubActivity && !this.Activity.IsSubActivity && IniRelation.ParentProcess == Activity || !IniRelation.IsSubActivity && this.Activity.IsSubActivity && IniRelation == this.Activity.ParentProcess)
                    return;
            }

            // Stumps and tooltip appear only for final, non-process activities. For all others
            // nothing changes.
            if (Activity.IsFinal && !Activity.IsProcess)
            {
                string ActInfo = "Id:\t" + Activity.Id;
                // Names are cut to at most 75 characters in the tooltip.
                ActInfo += "\nName:\t" + Activity.Name?.Substring(0, Math.Min(Activity.Name.Length, 75));
                ActInfo += "\nLevel:\t" + Activity.Fromlevel?.Name + " (" + Activity.Fromlevel?.Position.ToString("0.00") + ")";
                ActInfo += "\n----------------------------------------";

                ActInfo += "\nDuration:\t\t" + Activity.Duration.ToString();
                ActInfo += Activity.IsSubActivity ? "\nSubActivities:\t\t" + Activity.ParentProcess.SubActivities.Count.ToString() : "";
                // The parent's duration is refreshed before its ProcessDuration is read on the
                // next line.
                Activity.ParentProcess?.UpdateProcessDuration();
                ActInfo += Activity.IsSubActivity ? "\nTotal Duration:\t\t" + Activity.ParentProcess.ProcessDuration.ToString() : "";
                ActInfo += "\nReal Duration:\t\t" + (Activity.IsSubActivity ? Activity.ParentProcess.real_duration : Activity.real_duration).ToString();

                ActInfo += "\nContinuous:\t\t" + (Activity.IsSubActivity ? Activity.ParentProcess.Continuous.ToString() : Activity.Continuous.ToString());
                ActInfo += "\n----------------------------------------";
                ActInfo += "\n% Executed:\t\t" + Activity.Tpcexecuted.ToString("N2") + "%";
                ActInfo += Activity.IsSubActivity ? "\n% Executed Total:\t\t" + Activity.ParentProcess.Tpcexecuted.ToString("N2") + "%" : "";

                ActInfo += "\n----------------------------------------";
                ActInfo += "\nQuantity:\t\t" + Activity.Quantity.ToString("N2") + " " + (Activity.IsSubActivity ? Activity.ParentProcess.Unit : "");
                ActInfo += "\nQtty Pending:\t\t" + Activity.QttyPending.Value.ToString("N2") + " " + (Activity.IsSubActivity ? Activity.ParentProcess.Unit : "");

                ActInfo += Activity.IsSubActivity ? "\nQtty Total:\t\t" + Activity.ParentProcess.Quantity.ToString("N2") + " " + Activity.ParentProcess.Unit : "";
                ActInfo += Activity.IsSubActivity ? "\nQtty Total Pending:\t" + Activity.ParentProcess.QttyPending.Value.ToString("N2") + " " + Activity.ParentProcess.Unit : "";
                ActInfo += "\n----------------------------------------";

                ActInfo += "\nEarly Start\t\t" + Activity.StartDate.ToShortDateString();
                // The finish dates are shown one day earlier, so the tooltip shows the last
                // working day rather than the exclusive end date used for drawing.
                ActInfo += "\nEarly Finish\t\t" + Activity.FinishDate.AddDays(-1).ToShortDateString();

                if (Activity.IsSubActivity)
                {
                    ActInfo += "\nLatest Start\t\t" + Activity.LateStartDate.ToShortDateString();
                    ActInfo += "\nLatest Finish\t\t" + Activity.LateFinishDate.AddDays(-1).ToShortDateString();
                    ActInfo += "\nStarting Float\t\t" + Activity.StartingFloat.ToString();
                    ActInfo += "\nFinishing Float\t\t" + Activity.FinishingFloat.ToString();
                }
                else
                {
                    // A process with sub-activities takes its late start and starting float from
                    // the first sub-activity, and its late finish and finishing float from the
                    // last.
                    if (Activity.SubActivities.Count == 0)
                    {
                        ActInfo += "\nLatest Start\t\t" + Activity.LateStartDate.ToShortDateString();
                        ActInfo += "\nLatest Finish\t\t" + Activity.LateFinishDate.AddDays(-1).ToShortDateString();
                        ActInfo += "\nStarting Float\t\t" + Activity.StartingFloat.ToString();
                        ActInfo += "\nFinishing Float\t\t" + Activity.FinishingFloat.ToString();
                    }
                    else
                    {
                        ActInfo += "\nLatest Start\t\t" + Activity.FirstSubActivity.LateStartDate.ToShortDateString();
                        ActInfo += "\nLatest Finish\t\t" + Activity.LastSubActivity.LateFinishDate.AddDays(-1).ToShortDateString();
                        ActInfo += "\nStarting Float\t\t" + Activity.FirstSubActivity.StartingFloat.ToString();
                        ActInfo += "\nFinishing Float\t\t" + Activity.LastSubActivity.FinishingFloat.ToString();
                    }
                }

                // When a relationship is being dragged, the stumps are shown but the tooltip is
                // kept closed.
                RecS.Visibility = RecF.Visibility = Visibility.Visible;
                ((ToolTip)this.ToolTip).Content = ActInfo;
                ((ToolTip)this.ToolTip).IsOpen = !IsInRelationship;
            }
        }

        /// <summary>
        /// Hides this control ends
        /// </summary>
        public void HideEnds()
        {
            RecF.Visibility =
            RecS.Visibility = System.Windows.Visibility.Hidden;
            ((ToolTip)this.ToolTip).IsOpen = false;
        }

        #region Gaps

        /// <summary>
        /// Reconciles the gap markers with Activity.Gaps, then positions them. Non-final activities
        /// drop all markers. Extra markers are removed from the front, and missing ones are
        /// appended.
        /// </summary>
        public void UpdateGaps()
        {
            // This value is the existing marker count minus the needed count. A positive value
            // means surplus, and a negative value means new markers must be created in the loop
            // below.
            var ToAdd = GapsRectangles.Count - Activity.Gaps.Count;
            if (!Activity.IsFinal)
            {
                for (int i = 0; i < GapsRectangles.Count; i++)
                    this.Children.Remove(GapsRectangles[i]);
                GapsRectangles.Clear();
                return;
            }

            if (ToAdd > 0)
            {
                while (ToAdd != 0)
                {
                    this.Children.Remove(GapsRectangles[0]);
                    GapsRectangles.RemoveAt(0);
                    ToAdd--;
                }
            }

            // After any removals, this is 0 or negative. Each pass adds one marker and steps the
            // value up toward 0.
            while (ToAdd != 0)
            {
                // Each marker is one day wide minus half the stroke, 22 - 4 = 18 pixels.
                var GapRectangle = new Rectangle() { Width = (L - StrokeW / 2), Height = 10 };
                GapRectangle.Fill = System.Windows.Media.Brushes.White;
                GapRectangle.Stroke = Application.Current.Resources["br_actividad_gantt"] as SolidColorBrush;
                GapRectangle.StrokeThickness = 1;
                Canvas.SetTop(GapRectangle, 6);
                this.Children.Add(GapRectangle);

                GapsRectangles.Add(GapRectangle);
                ToAdd++;
            }

            if (Activity.Gaps.Count > 0)
            {
                var NumberDayActivity = Activity.real_duration;
                var CountG = 0;
                // The scan walks day offsets 0 to real_duration - 1 and matches them against Gaps
                // in list order. A gap entry is placed only if it appears in increasing order and
                // falls within the duration. With Gaps [1, 3], the markers land at 20 and 64.
                for (var c = 0; c < NumberDayActivity; c++)
                {
                    if (Activity.Gaps[CountG] == c)
                    {

                        Canvas.SetLeft(GapsRectangles[CountG], c * L - 2);
                        // Markers are always positioned but only shown when non-working days are
                        // enabled, so toggling that option only needs another call to this method.
                        if (Variables.Gantt_Show_NonWorkingdays)
                            GapsRectangles[CountG].Visibility = Visibility.Visible;
                        else
                            GapsRectangles[CountG].Visibility = Visibility.Collapsed;

                        CountG++;
                        if (CountG >= Activity.Gaps.Count)
                        {
                            break;
                        }
                    }
                }
            }
        }

        #endregion



        /// <summary>
        /// Colorea su rectangulo de accuerdo a la actividad andidada
        /// </summary>
        public void ColorRectangle(bool special)
        {
            // The special flag forces a transparent fill. Otherwise the fill comes from the
            // activity's computed colour. Visibility follows Activity.Visible in either case.
            if (special)
            {
                ActivityRectangle.Fill = Brushes.Transparent;
            }
            else
            {
                ActivityRectangle.Fill = Activity.Compute_SubAct_Color();
            }

            this.Visibility = Activity.Visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            if (Variables.Gantt_Show_Highlight_Critical_Path)
            {
                // In highlight mode, bars without a visible critical cap lose their fill. This
                // reads the cap visibility set by the last UpdateRectangle, so it should run after
                // that.
                if (LeftCriticalRectangle.Visibility == Visibility.Collapsed && RightCriticalRectangle.Visibility == Visibility.Collapsed)
                {
                    ActivityRectangle.Fill = null;
                }

                if (!Activity.IsFinal)
                {
                    ActivityRectangle.Stroke = null;
                }
            }
        }

        /// <summary>
        /// Updates the vertical guid lines
        /// </summary>
        public void UpdateLeveLine(double ContainerWidth)
        {
            // Keeps at most one guide line, and only for non-final activities while guide lines
            // are enabled. It is removed when the option is off or when the activity becomes
            // final.
            if (!Variables.Gantt_Show_ShowGuidLines)
            {
                if (LevelLine != null)
                    this.Children.Remove(LevelLine);
                LevelLine = null;
            }
            else if (Activity.IsFinal && LevelLine != null)
            {
                this.Children.Remove(LevelLine);
                LevelLine = null;
            }
            else if (!Activity.IsFinal && LevelLine == null)
            {
                // Y1 and Y2 are both 0, so the line is horizontal at this row's top edge.
                LevelLine = new Line() { StrokeThickness = 1, Y1 = 0, Y2 = 0 };
                Canvas.SetZIndex(LevelLine, 0);
                this.Children.Add(LevelLine);
            }

            if (LevelLine != null)
            {
                // Offsetting by -Left makes the line run from the container's x = 0 to
                // ContainerWidth, regardless of where this bar sits.
                LevelLine.X1 = -Left;
                LevelLine.X2 = ContainerWidth - Left;
                LevelLine.Stroke = Activity.Brush;
            }
        }

        /// <summary>
        /// Vertical level guid line
        /// </summary>
        private Line LevelLine;
        #endregion
    }
}
