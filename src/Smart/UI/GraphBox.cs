/*
 * Draws one activity as a WPF box in a network diagram. The box has a four-part border, date and
 * duration labels, an optional offset outline for processes, yellow connector strips on both
 * sides, a pin for locked positions and a hidden selection frame. The constructor builds and
 * places every child once from the Activity. UpdateBox then moves the box to a grid cell and
 * rewrites its text, background and border colours from the global mode and flags in Variables.
 * ConnectorMode is shared by the connector handlers, ShowConnectors and CancelRelation: a press
 * raises RelationEvent with Start and a release raises it with Finish.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Smart.Objetos;

namespace Smart.UI
{
    public class GraphBox : Canvas
    {
        /// <summary>
        /// The model being drawn. The constructor reads it once, and UpdateBox reads it again on
        /// every call.
        /// </summary>
        public Activity Activity;
        /// <summary>
        /// Created empty by the constructor and never filled inside this class.
        /// </summary>
        public List<Relation> Connectors;
        /// <summary>
        /// The border is split so UpdateBox can colour one side alone. LineLeft is the left edge
        /// plus the first third of the bottom, and LineTop is the first two thirds of the top.
        /// LineRigth is the last third of the top plus the right edge, and LineBottom is the last
        /// two thirds of the bottom. With GraphWidth 90: bottom stub 0–30, top 0–60, right 60–90,
        /// bottom 30–90.
        /// </summary>
        private readonly Path LineLeft, LineTop, LineRigth, LineBottom;
        /// <summary>
        /// A horizontal rule across the full width at y 15.4. It is stroked black only while the
        /// activity is continuous.
        /// </summary>
        private readonly Line ContinuosLine;
        /// <summary>
        /// An outline drawn 5 units up and to the right of the box. It is stroked only for
        /// processes and sub-activities.
        /// </summary>
        private readonly Path ProccessDecoration;
        public readonly TextBlock TextBlockId, TextBlockNumSba, TextBlockES, TextBlockEF, TextBlockLS, TextBlockLF, TextBlockDu, TextBlockSu;
        private GanttPin GanttPin;
        private readonly Rectangle RightConnector, LeftConnector;
        private readonly SolidColorBrush ConnectorBrush;
        /// <summary>
        /// Side of the connector last pressed or released on this box. It is None after
        /// construction and after CancelRelation. While it is set, the matching connector stays
        /// visible and keeps its hover colour.
        /// </summary>
        public ConnectorModes ConnectorMode;
        /// <summary>
        /// Box-local centre of the pressed connector. It is written only on mouse down.
        /// </summary>
        public Point RelationPoint;
        /// <summary>
        /// Late dates compared with the early dates in UpdateBox. For a process they come from its
        /// first and last sub-activities rather than from the process itself.
        /// </summary>
        private DateTime LateStartDate, LateFinishDate;
        /// <summary>
        /// Frame kept behind every other child. Its width and left offset depend on the box's
        /// position inside its parent process.
        /// </summary>
        public readonly Rectangle SelectionBackground;

        public enum ConnectorModes
        {
            None, Start, Finish
        }

        /// <summary>
        /// Handlers receive the box and whether the relation gesture is starting (press) or
        /// finishing (release).
        /// </summary>
        public delegate void RelationEventHandler(GraphBox GraphBox, RelationEventTypes RealationEventType);

        public enum RelationEventTypes
        {
            Start, Finish
        }

        public delegate void RemovePinHandler(GraphBox GraphBox);

        /// <summary>
        /// Raised after a pin click has cleared the activity's locked positions.
        /// </summary>
        public event RemovePinHandler RemovePin;

        public event RelationEventHandler RelationEvent;

        /// <summary>
        /// Wraps the Canvas.Top attached property of this box, which is its position inside the
        /// parent canvas.
        /// </summary>
        public double Top
        {
            get
            {
                return GetTop(this);
            }
            set
            {
                SetTop(this, value);
            }
        }

        /// <summary>
        /// Wraps the Canvas.Left attached property, so UpdateBox can place the box with a plain
        /// assignment.
        /// </summary>
        public double Left
        {
            get
            {
                return GetLeft(this);
            }
            set
            {
                SetLeft(this, value);
            }
        }

        /// <summary>
        /// Builds every child in one pass. Children added later draw over earlier ones when their
        /// ZIndex is equal, so connectors and pin placement rely on this order.
        /// </summary>
        public GraphBox(Activity Activity)
        {
            this.Activity = Activity;
            Height = Variables.GraphHeight;
            Width = Variables.GraphWidth;
            LineLeft = new Path();
            LineTop = new Path();
            LineRigth = new Path();
            LineBottom = new Path();
            SelectionBackground = new Rectangle
            {
                Fill = Application.Current.Resources["br_fondo_gannt"] as SolidColorBrush,
                Stroke = Brushes.Red,
                StrokeThickness = 3,
                Height = Variables.GraphHeight + Variables.SelectedFrameSize,
                Width = Variables.GraphWidth + Variables.SelectedFrameSize,
                Visibility = Visibility.Hidden,
            };
            // Frame offsets, traced with SelectedFrameSize 20. A stand-alone box gets width
            // GraphWidth+20 at left -10, i.e. 10 on each side. A first sub-activity gets
            // GraphWidth+15 at left -10, i.e. 10 left and 5 right. A last one gets GraphWidth+15
            // at left -5, i.e. 5 left and 10 right. A middle one gets GraphWidth+10 at left -5,
            // i.e. 5 on each side.
            if (Activity.IsSubActivity)
            {
                int Index = Activity.ParentProcess.GetSubActIndex(Activity);
                int Total = Activity.ParentProcess.SubActivities.Count; 
                if (Index == 0 || Index == (Total - 1))
                {
                    SelectionBackground.Width = Variables.GraphWidth + (3 * Variables.SelectedFrameSize) / 4;
                    if (Index == 0)
                    {
                        SelectionBackground.SetValue(LeftProperty, (double)(-Variables.SelectedFrameSize / 2));
                    }
                    else
                    {
                        SelectionBackground.SetValue(LeftProperty, (double)(-Variables.SelectedFrameSize / 4));
                    }
                }
                else
                {
                    SelectionBackground.Width = Variables.GraphWidth + (Variables.SelectedFrameSize) / 2; 
                    SelectionBackground.SetValue(LeftProperty, (double)(-Variables.SelectedFrameSize / 4));
                }
            }
            else
            {
                SelectionBackground.SetValue(LeftProperty, (double)(-Variables.SelectedFrameSize / 2));
            }
            Children.Add(SelectionBackground);
            SelectionBackground.SetValue(TopProperty, (double)(-Variables.SelectedFrameSize / 2));
            // int.MinValue keeps the frame beneath every child. The pin later takes MinValue+1, so
            // it sits above the frame but below everything else.
            SelectionBackground.SetValue(ZIndexProperty, int.MinValue);
            TextBlockId = new TextBlock()
            {
                Name = "ID",
                Text = Activity.Id,
                Width = Variables.GraphWidth,
                Height = 22,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 14,
            };
            // Centres the 22-high ID label vertically: top = GraphHeight/2 - 11.
            TextBlockId.SetValue(TopProperty, Variables.GraphHeight / 2 - (TextBlockId.Height / 2));
            // 1-based position label, so sub-activity index 2 shows "#3". It sits just under the
            // centre, at GraphHeight/2 + 22/5 = +4.4.
            TextBlockNumSba = new TextBlock()
            {
                Name = "SBA",
                Text = Activity.IsSubActivity ? "#" + (Activity.GetSubActIndex(Activity) +1) : "",
                Width = Variables.GraphWidth,
                Height = 22,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 12,
            };
            TextBlockNumSba.SetValue(TopProperty, Variables.GraphHeight / 2 + (TextBlockId.Height / 5));
            // Early start at the top-left corner (2,1). The early finish below is right-aligned
            // against the top-right corner.
            TextBlockES = new TextBlock()
            {
                Text = Activity.StartDate.ToString("yyyy-MM-dd"),
                Height = 22,
                TextAlignment = TextAlignment.Left,
                FontSize = 9,
            };
            TextBlockES.SetValue(TopProperty, 1.0);
            TextBlockES.SetValue(LeftProperty, 2.0);
            TextBlockEF = new TextBlock()
            {
                Text = Activity.DispFinishDate.ToString("yyyy-MM-dd"),
                Width = Variables.GraphWidth,
                Height = 22,
                TextAlignment = TextAlignment.Right,
                FontSize = 9,
            };
            TextBlockEF.SetValue(TopProperty, 1.0);
            TextBlockEF.SetValue(RightProperty, 2.0);
            TextBlockLS = new TextBlock()
            {
                Text = Activity.LateStartDate.ToString("yyyy-MM-dd"),
                Height = 22,
                TextAlignment = TextAlignment.Left,
                FontSize = 9,
            };
            // Bottom is -9 (the negative font size), so the late-date labels hang partly below the
            // box's lower edge. The late-finish label has no text until UpdateBox sets it.
            TextBlockLS.SetValue(BottomProperty, -TextBlockLS.FontSize);
            TextBlockLS.SetValue(LeftProperty, 2.0);
            TextBlockLF = new TextBlock()
            {
                Height = 22,
                TextAlignment = TextAlignment.Right,
                FontSize = 9,
            };
            TextBlockLF.SetValue(BottomProperty, -TextBlockLS.FontSize);
            TextBlockLF.SetValue(RightProperty, 2.0);
            ContinuosLine = new Line()
            {
                StrokeThickness = 0.7,
                Stroke = Activity.Continuous ? Brushes.Black : null,
                X1 = 0,
                X2 = Width
            };
            // The same 15.4 is the top of both connector strips.
            ContinuosLine.Y1 = ContinuosLine.Y2 = 15.4;
            // Duration sits at the bottom centre. The next label shows "x n" sub-activity counts
            // at the top for processes only.
            TextBlockDu = new TextBlock()
            {
                Text = Activity.Duration.ToString() ?? "",
                Width = Variables.GraphWidth,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 12,
            };
            TextBlockDu.SetValue(BottomProperty, 2.0);
            TextBlockSu = new TextBlock()
            {
                Text = Activity.IsProcess ? "x " + Activity.SubActivities.Count : "",
                Width = Variables.GraphWidth,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 11,
            };
            TextBlockSu.SetValue(TopProperty, 2.0);
            GeometryGroup LineArea;
            LineLeft.StrokeThickness = LineTop.StrokeThickness = LineRigth.StrokeThickness = LineBottom.StrokeThickness = 1;
            LineArea = new GeometryGroup { FillRule = FillRule.Nonzero };
            // The left path runs from the top-left corner down the left edge, then along the
            // bottom to one third of the width.
            LineArea.Children.Add(new LineGeometry(new Point(0, 0), new Point(0, Variables.GraphHeight)));
            LineArea.Children.Add(new LineGeometry(new Point(0, Variables.GraphHeight), new Point(Variables.GraphWidth / 3, Variables.GraphHeight)));
            LineLeft.Data = LineArea;
            LineArea = new GeometryGroup { FillRule = FillRule.Nonzero };
            LineArea.Children.Add(new LineGeometry(new Point(0, 0), new Point((Variables.GraphWidth * 2 / 3), 0)));
            LineTop.Data = LineArea;
            LineArea = new GeometryGroup { FillRule = FillRule.Nonzero };
            LineArea.Children.Add(new LineGeometry(new Point((Variables.GraphWidth * 2) / 3, 0), new Point(Variables.GraphWidth, 0)));
            LineArea.Children.Add(new LineGeometry(new Point(Variables.GraphWidth, 0), new Point(Variables.GraphWidth, Variables.GraphHeight)));
            LineRigth.Data = LineArea;
            LineArea = new GeometryGroup { FillRule = FillRule.Nonzero };
            LineArea.Children.Add(new LineGeometry(new Point(Variables.GraphWidth / 3, Variables.GraphHeight), new Point(Variables.GraphWidth, Variables.GraphHeight)));
            LineBottom.Data = LineArea;
            // D is the outline offset. The four segments go up-right from the top-left corner,
            // across the top, down the right side to Height-5, and back to the bottom-right
            // corner. Together they form the top and right edges of a second box shifted 5 up and
            // 5 right.
            double D = 5.0;
            LineArea = new GeometryGroup { FillRule = FillRule.Nonzero };
            LineArea.Children.Add(new LineGeometry(new Point(0, 0), new Point(0 + D, 0 - D)));
            LineArea.Children.Add(new LineGeometry(new Point(0 + D, 0 - D), new Point(Width + D, 0 - D)));
            LineArea.Children.Add(new LineGeometry(new Point(Width + D, 0 - D), new Point(Width + D, Height - D)));
            LineArea.Children.Add(new LineGeometry(new Point(Width + D, Height - D), new Point(Width, Height)));
            ProccessDecoration = new Path()
            {
                Data = LineArea,
                Stroke = (Activity.IsProcess || Activity.IsSubActivity) ? Brushes.Black : null,
                StrokeThickness = 0.7,
            };
            Children.Add(LineLeft);
            Children.Add(LineTop);
            Children.Add(LineRigth);
            Children.Add(LineBottom);
            Children.Add(TextBlockId);
            Children.Add(TextBlockNumSba);
            Children.Add(TextBlockES);
            Children.Add(TextBlockEF);
            Children.Add(TextBlockLS);
            Children.Add(TextBlockLF);
            Children.Add(ContinuosLine);
            Children.Add(TextBlockDu);
            Children.Add(TextBlockSu);
            Children.Add(ProccessDecoration);
            ConnectorBrush = Brushes.Yellow;
            // Each strip is 8.8 wide and Height-30.8 tall, leaving 15.4 above and below. The right
            // strip is placed at Width-8.8. Both start hidden and are filled yellow.
            RightConnector = new Rectangle()
            { 
                Width = 8.8, 
                Height = Height - 30.8,
                Fill = ConnectorBrush,
                Stroke = Brushes.Gray,
                StrokeThickness = 1,
                Cursor = Cursors.Pen,
                Visibility = Visibility.Hidden
            };
            RightConnector.SetValue(LeftProperty, Width - 8.8);
            RightConnector.SetValue(TopProperty, 15.4);
            LeftConnector = new Rectangle()
            {
                Width = 8.8,
                Height = Height - 30.8,
                Fill = ConnectorBrush,
                Stroke = Brushes.Gray,
                StrokeThickness = 1,
                Cursor = Cursors.Pen,
                Visibility = Visibility.Hidden
            };
            LeftConnector.SetValue(LeftProperty, 0.0);
            LeftConnector.SetValue(TopProperty, 15.4);

            Children.Add(RightConnector);
            Children.Add(LeftConnector);

            Connectors = new List<Relation>();

            // In Takt mode ShowConnectors returns at once, but the strips are already hidden by
            // their initialisers.
            ShowConnectors(false);
            ConnectorMode = ConnectorModes.None;
            // Box hover shows or hides the strips, strip hover changes their colour, and press and
            // release on a strip drive the relation events.
            MouseEnter += GraphBox_MouseEnter;
            MouseLeave += GraphBox_MouseLeave;
            RightConnector.MouseEnter += Connector_MouseEnter;
            RightConnector.MouseLeave += Connector_MouseLeave;
            LeftConnector.MouseEnter += Connector_MouseEnter;
            LeftConnector.MouseLeave += Connector_MouseLeave;
            RightConnector.MouseDown += Connector_MouseDown;
            LeftConnector.MouseDown += Connector_MouseDown;
            RightConnector.MouseUp += Connector_MouseUp;
            LeftConnector.MouseUp += Connector_MouseUp;
            GanttPin = new GanttPin();
            Children.Add(GanttPin);
            // Puts the pin's bottom at the box's vertical centre, with two thirds of its width
            // sticking out past the left edge.
            GanttPin.SetValue(TopProperty, Variables.GraphHeight / 2 - GanttPin.Height);
            GanttPin.SetValue(LeftProperty, -GanttPin.Width * 2.0 / 3.0);
            GanttPin.SetValue(ZIndexProperty, Int32.MinValue + 1);
            GanttPin.MouseDown += GanttPin_MouseDown;
            GanttPin.Cursor = Cursors.Hand;
            GanttPin.Visibility = Activity.ModePositionLocked ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Marking the press handled stops it bubbling to the box and its parents. RelationPoint is
        /// the strip centre. For the left strip x is 4.4 and y is 15.4+(Height-30.8)/2 = Height/2,
        /// so Height 80 gives (4.4, 40). The right strip uses Width-4.4, taking the left strip's
        /// size because both strips are the same size.
        /// </summary>
        private void Connector_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (sender == LeftConnector)
            {
                ConnectorMode = ConnectorModes.Start;
                RelationPoint = new Point(LeftConnector.Width / 2, 15.4 + LeftConnector.Height / 2);
            }
            else
            {
                ConnectorMode = ConnectorModes.Finish;
                RelationPoint = new Point(Width - LeftConnector.Width / 2, 15.4 + LeftConnector.Height / 2);
            }
            RelationEvent?.Invoke(this, RelationEventTypes.Start);
        }

        /// <summary>
        /// The release can happen on a different box from the press. This box records which of its
        /// own sides was hit, so a Finish listener can read ConnectorMode on both boxes.
        /// </summary>
        private void Connector_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (sender == LeftConnector)
            {
                ConnectorMode = ConnectorModes.Start;
            }
            else
            {
                ConnectorMode = ConnectorModes.Finish;
            }
            RelationEvent?.Invoke(this, RelationEventTypes.Finish);
        }

        /// <summary>
        /// In Takt mode the strips are left as they are. Otherwise ShowConnectors(false) still
        /// keeps the strip matching ConnectorMode visible.
        /// </summary>
        private void GraphBox_MouseLeave(object sender, MouseEventArgs e)
        {
            if (Variables.GraphMode == Variables.GraphModes.Takt)
            {
                return;
            }
            ShowConnectors(false);
        }

        /// <summary>
        /// Shows the strips and rebuilds the tooltip on each hover. Process durations are
        /// recalculated before they are read, and the parent process is recalculated too before its
        /// values are used.
        /// </summary>
        private void GraphBox_MouseEnter(object sender, MouseEventArgs e)
        {
            if (Activity.IsProcess)
            {
                Activity.UpdateProcessDuration();
            }
            ShowConnectors(true);
            ToolTip toolTip = new ToolTip { StaysOpen = true };
            string Text = "Id:\t" + Activity.Id;
            // The name is cut to at most 75 characters. A null name adds nothing, because
            // concatenating a null string gives an empty string.
            Text += "\nName:\t" + Activity.Name?.Substring(0, Math.Min(Activity.Name.Length, 75));
            // Level name and position are blank when Fromlevel is null. The position is formatted
            // with two decimals.
            Text += $"\nLevel:\t{Activity.Fromlevel?.Name} ({Activity.Fromlevel?.Position:0.00})";
            Text += "\n----------------------------------------";
            Text += !Activity.IsProcess ? "\nDuration:\t\t" + Activity.Duration : "";
            Text += Activity.IsProcess ? "\nSubActivities:\t\t" + Activity.SubActivities.Count : "";
            Activity.ParentProcess?.UpdateProcessDuration();
            Text += Activity.IsProcess ? "\nTotal Duration:\t\t" + Activity.ProcessDuration : "";
            Text += Activity.IsProcess ? "\nReal Duration:\t\t" + Activity.real_duration : "";
            // A sub-activity reports its parent process's continuity, not its own.
            Text += "\nContinuous:\t\t" + (Activity.IsSubActivity ? Activity.ParentProcess.Continuous : Activity.Continuous);
            Text += "\n----------------------------------------";
            Text += "\n% Executed:\t\t" + Activity.Tpcexecuted.ToString("N2") + "%";
            Text += Activity.IsSubActivity ? "\n% Executed Total:\t\t" + Activity.ParentProcess.Tpcexecuted.ToString("N2") + "%" : "";
            Text += "\n----------------------------------------";
            Text += $"\nQuantity:\t\t{ Activity.Quantity.ToString("N2") + " " + (Activity.IsSubActivity ? Activity.ParentProcess.Unit : "" )}";
            Text += $"\nQtty Pending:\t\t{ ((double)Activity.QttyPending).ToString("N2") + " " + (Activity.IsSubActivity ? Activity.ParentProcess.Unit : "")}";
            Text += Activity.IsSubActivity ? "\nQtty Total:\t\t" + ((double)Activity.ParentProcess.Quantity).ToString("N2") + " " + Activity.ParentProcess.Unit : "";
            Text += Activity.IsSubActivity ? "\nQtty Total Pending:\t" + ((double)Activity.ParentProcess.QttyPending).ToString("N2") + " " + Activity.ParentProcess.Unit : "";
            Text += "\n----------------------------------------";
            Text += "\nEarly Start\t\t" + Activity.StartDate.ToShortDateString();
            // Stored finish dates are shown one day earlier, so a stored FinishDate on the 11th is
            // listed as the 10th. The late finish lines below do the same.
            Text += "\nEarly Finish\t\t" + (Activity.FinishDate.AddDays(-1)).ToShortDateString();
            // Sub-activities and processes without sub-activities report their own late dates and
            // floats. A process with sub-activities takes its late start and starting float from
            // the first sub-activity, and its late finish and finishing float from the last one.
            if (Activity.IsSubActivity)
            {
                Text += "\nLatest Start\t\t" + Activity.LateStartDate.ToShortDateString();
                Text += "\nLatest Finish\t\t" + (Activity.LateFinishDate.AddDays(-1)).ToShortDateString();
                Text += "\nStarting Float\t\t" + Activity.StartingFloat;
                Text += "\nFinishing Float\t\t" + Activity.FinishingFloat;
            }
            else
            {
                if (Activity.SubActivities.Count == 0)
                {
                    Text += "\nLatest Start\t\t" + Activity.LateStartDate.ToShortDateString();
                    Text += "\nLatest Finish\t\t" + (Activity.LateFinishDate.AddDays(-1)).ToShortDateString();
                    Text += "\nStarting Float\t\t" + Activity.StartingFloat;
                    Text += "\nFinishing Float\t\t" + Activity.FinishingFloat;
                }
                else
                {
                    Text += "\nLatest Start\t\t" + Activity.FirstSubActivity.LateStartDate.ToShortDateString();
                    Text += "\nLatest Finish\t\t" + (Activity.LastSubActivity.LateFinishDate.AddDays(-1)).ToShortDateString();
                    Text += "\nStarting Float\t\t" + Activity.FirstSubActivity.StartingFloat;
                    Text += "\nFinishing Float\t\t" + Activity.LastSubActivity.FinishingFloat;
                }
            }
            toolTip.Content = Text;
            ToolTip = toolTip;
        }

        /// <summary>
        /// Clears the activity's mode lock and position. The graph lock is cleared only for the
        /// current mode: Expanded uses the plain fields, Linear uses the *Linear fields, and other
        /// modes leave both untouched. For a process, each sub-activity's locked coordinates are
        /// set to zero and its lock flag cleared. The event is raised last so listeners see the
        /// unlocked state.
        /// </summary>
        private void GanttPin_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            Activity.ModePositionLocked = false;
            Activity.ModePositionXLocked = Activity.ModePositionX = 0;
            Activity.ModePositionYLocked = Activity.ModePositionY = 0;
            if (Variables.GraphMode == Variables.GraphModes.Expanded)
            {
                Activity.GraphPositionLocked = false;
                Activity.GraphPositionXLocked = Activity.GraphPositionX = 0;
                Activity.GraphPositionYLocked = Activity.GraphPositionY = 0;
            }
            else if (Variables.GraphMode == Variables.GraphModes.Linear)
            {
                Activity.GraphPositionLockedLinear = false;
                Activity.GraphPositionXLockedLinear = Activity.GraphPositionX = 0;
                Activity.GraphPositionYLockedLinear = Activity.GraphPositionY = 0;
            }
            if (Activity.IsProcess)
            {
                foreach (Activity SubActivity in Activity.SubActivities)
                {
                    SubActivity.ModePositionXLocked = Activity.ModePositionX = 0;
                    SubActivity.ModePositionYLocked = Activity.ModePositionY = 0;
                    SubActivity.ModePositionLocked = false;
                }
            }
            RemovePin(this);

        }

        /// <summary>
        /// The strip matching the active ConnectorMode keeps its orange hover fill after the
        /// pointer leaves, which keeps the side being linked highlighted. Any other strip returns
        /// to yellow.
        /// </summary>
        private void Connector_MouseLeave(object sender, MouseEventArgs e)
        {
            Rectangle Connector = (Rectangle)sender;
            if ((ConnectorMode == ConnectorModes.Start && Connector == LeftConnector) ||
                ConnectorMode == ConnectorModes.Finish && Connector == RightConnector)
            {
                return;
            }
            Connector.Fill = ConnectorBrush;
        }

        private void Connector_MouseEnter(object sender, MouseEventArgs e)
        {
            ((Rectangle)sender).Fill = Brushes.Orange;
        }

        /// <summary>
        /// Show false hides only the strip that does not match ConnectorMode. With mode Start, the
        /// left strip stays visible. In Takt mode visibility is not changed.
        /// </summary>
        public void ShowConnectors(bool Show)
        {
            if (Variables.GraphMode == Variables.GraphModes.Takt)
            {
                return;
            }
            LeftConnector.Visibility = Show || ConnectorMode == ConnectorModes.Start ? Visibility.Visible : Visibility.Hidden;
            RightConnector.Visibility = Show || ConnectorMode == ConnectorModes.Finish ? Visibility.Visible : Visibility.Hidden;
        }

        /// <summary>
        /// Grid placement: Left = canvas margin + X*(GraphWidth+MarginLeft) + MarginLeft. With
        /// canvas margin 20, margin 10, width 90 and X=2 that gives 20+200+10 = 230, and Top
        /// follows the same pattern. The box is hidden only when the activity is not visible and
        /// the project-grid option is on.
        /// </summary>
        public void UpdateBox(int X, int Y)
        {
            Visibility = Activity.Visible || !Variables.Graph_ShowAsProjectGrid ? Visibility.Visible : Visibility.Hidden;
            Left = Variables.GraphCanvasMargingLeft + ((X * (Variables.GraphWidth + Variables.GraphMarginLeft)) + Variables.GraphMarginLeft);
            Top = Variables.GraphCanvasMargingTop + ((Y * (Variables.GraphHeight + Variables.GraphMarginTop)) + Variables.GraphMarginTop);
            // The border is reset to black width 1 before any critical colouring. Without this, a
            // box that stops being critical would stay red.
            LineLeft.Stroke = LineTop.Stroke = LineRigth.Stroke = LineBottom.Stroke = Brushes.Black;
            LineRigth.StrokeThickness = LineBottom.StrokeThickness = 1;
            LineTop.StrokeThickness = LineLeft.StrokeThickness = 1;
            // A sub-activity shows its parent's ID, but the Linear and Expanded branch replaces it
            // with the activity's own ID. So the parent ID only appears in the other modes.
            TextBlockId.Text = Activity.IsSubActivity ? Activity.ParentProcess.Id : Activity.Id;
            if (Variables.GraphMode == Variables.GraphModes.Linear || Variables.GraphMode == Variables.GraphModes.Expanded)
            {
                TextBlockId.Text = Activity.Id;
                TextBlockId.FontSize = 14;
                TextBlockES.Text = Activity.StartDate.ToString("yyyy-MM-dd");
                TextBlockEF.Text = Activity.DispFinishDate.ToString("yyyy-MM-dd");
                TextBlockLS.Text = Activity.LateStartDate.ToString("yyyy-MM-dd");
                // When DispLateFinishDate is null, the label shows the date of DateTime.MaxValue.
                TextBlockLF.Text = Activity.DispLateFinishDate?.ToString("yyyy-MM-dd") ?? DateTime.MaxValue.ToString("yyyy-MM-dd");
                ContinuosLine.Stroke = Activity.Continuous ? Brushes.Black : null;
                ProccessDecoration.Stroke = (Activity.IsProcess || Activity.IsSubActivity) ? Brushes.Black : null;
                // A process's displayed duration is the sum of its sub-activities' durations. For
                // example, sub-activities of 3, 4 and 5 show 12 instead of the process's own
                // Duration.
                int duration = Activity.Duration;
                if (Activity.IsProcess)
                {
                    duration = 0;
                    for (LinkedListNode<Activity> Node = Activity.SubActivities.First; Node != null; Node = Node.Next)
                    {
                        duration += Node.Value.Duration;
                    }
                }
                TextBlockDu.Text = duration + "";
                TextBlockSu.Text = Activity.IsProcess ? "x " + Activity.SubActivities.Count : "";
                // With progress display on, an activity at 99.99% or more executed is drawn on
                // white. Otherwise the background is the activity colour at 0.7 opacity, or the
                // computed sub-activity colour when Show_SubAc_Color is set.
                if (Variables.Gantt_Show_ActivityProgres)
                {
                    if (Activity.Tpcexecuted >= 99.99)
                    {
                        Background = Brushes.White;
                    }
                    else
                    {
                        SolidColorBrush SolidColorBrushSquare = new SolidColorBrush(Activity.Color)
                        {
                            Opacity = 0.7
                        };
                        Background = Variables.Show_SubAc_Color ? Activity.Compute_SubAct_Color() : SolidColorBrushSquare;
                    }
                }
                else
                {
                    SolidColorBrush SolidColorBrushSquare = new SolidColorBrush(Activity.Color)
                    {
                        Opacity = 0.7
                    };
                    Background = Variables.Show_SubAc_Color ? Activity.Compute_SubAct_Color() : SolidColorBrushSquare;
                }

                // The pin follows the mode lock on each update. This restores it after a lock set
                // elsewhere and hides it after a pin click.
                if (Activity.ModePositionLocked)
                {
                    GanttPin.Visibility = Visibility.Visible;
                }
                else
                {
                    GanttPin.Visibility = Visibility.Hidden;
                }

                // Copies the late dates into fields. For a process they are replaced by the first
                // sub-activity's late start and the last one's late finish.
                LateStartDate = Activity.LateStartDate;
                LateFinishDate = Activity.LateFinishDate;

                if (Activity.IsProcess)
                {
                    LateFinishDate = Activity.LastSubActivity.LateFinishDate;
                    LateStartDate = Activity.FirstSubActivity.LateStartDate;
                }
                // Critical marking runs only when the option is on and at least one early date
                // matches its late date. Both matching turns the whole border red at width 2. Only
                // the start matching turns LineLeft red (left edge and first third of the bottom).
                // Only the finish matching turns LineRigth red (right edge and last third of the
                // top).
                if (
                        (
                            Activity.FinishDate == LateFinishDate
                            || Activity.StartDate == LateStartDate
                        ) 
                        && Variables.Graph_ShowCriticalActivities 
                      )
                {
                    if (Activity.StartDate == LateStartDate && Activity.FinishDate == LateFinishDate)
                    {
                        LineLeft.Stroke = LineTop.Stroke = LineRigth.Stroke = LineBottom.Stroke = Brushes.Red;
                        LineRigth.StrokeThickness = LineBottom.StrokeThickness = 2;
                        LineTop.StrokeThickness = LineLeft.StrokeThickness = 2;
                    }
                    else if (Activity.StartDate == LateStartDate)
                    {
                        LineLeft.Stroke = Brushes.Red;
                        LineLeft.StrokeThickness = 2;
                    }
                    else if (Activity.FinishDate == LateFinishDate)
                    {
                        LineRigth.Stroke = Brushes.Red;
                        LineRigth.StrokeThickness = 2;
                    }
                }
            }
            else
            {
                // Any other mode draws a compact box. The ID is shrunk to size 9, all four dates
                // and the sub-activity count are cleared, the process outline is removed and the
                // activity's own Duration is shown.
                TextBlockId.FontSize = 9;
                TextBlockES.Text = TextBlockEF.Text = TextBlockLS.Text = TextBlockLF.Text = "";
                ContinuosLine.Stroke = Activity.Continuous ? Brushes.Black : null;
                ProccessDecoration.Stroke = null;
                TextBlockDu.Text = Activity.Duration + "";
                TextBlockSu.Text = "";
                if (Variables.Gantt_Show_ActivityProgres)
                {
                    if (Activity.Tpcexecuted >= 99.99)
                    {
                        Background = Brushes.White;
                    }
                    else
                    {
                        SolidColorBrush SolidColorBrushSquare = new SolidColorBrush(Activity.Color)
                        {
                            Opacity = 0.7
                        };
                        Background = Variables.Show_SubAc_Color ? Activity.Compute_SubAct_Color() : SolidColorBrushSquare;
                    }
                }
                else
                {
                    SolidColorBrush SolidColorBrushSquare = new SolidColorBrush(Activity.Color)
                    {
                        Opacity = 0.7
                    };
                    Background = Variables.Show_SubAc_Color ? Activity.Compute_SubAct_Color() : SolidColorBrushSquare;
                }
                // In the compact layout a box is marked critical only when its finishing float is
                // zero, and then the whole border turns red.
                if (Activity.FinishingFloat == 0 && Variables.Graph_ShowCriticalActivities)
                {
                    LineLeft.Stroke = LineTop.Stroke = LineRigth.Stroke = LineBottom.Stroke = Brushes.Red;
                    LineRigth.StrokeThickness = LineBottom.StrokeThickness = 2;
                    LineTop.StrokeThickness = LineLeft.StrokeThickness = 2;
                }
            }

        }
        

        public void SelectLine(bool Selected)
        {

        }

        /// <summary>
        /// Does nothing in Takt mode. Otherwise it clears the mode and restores yellow fills, then
        /// keeps both strips shown only if both are visible now. If only the strip held by
        /// ConnectorMode was visible, both end up hidden once the mode is None.
        /// </summary>
        public void CancelRelation()
        {
            if (Variables.GraphMode == Variables.GraphModes.Takt)
            {
                return;
            }
            ConnectorMode = ConnectorModes.None;
            LeftConnector.Fill = RightConnector.Fill = ConnectorBrush;
            ShowConnectors(LeftConnector.Visibility == Visibility.Visible && RightConnector.Visibility == Visibility.Visible);
        }
    }
}
