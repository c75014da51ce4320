/*
 * Draws a project's activity tree as a work breakdown chart on the cv_wbs canvas, and handles
 * selection highlighting, zooming, panning and XPS export. SetProject drives a full rebuild.
 * Inicialize_WBS fills Act_WBS_Position with grid cells: phase 1 gives each activity a depth and a
 * column, phase 2 centres parents over their children, and phase 3 optionally swaps the axes.
 * Boxes, borders and lines are then placed from those cells, the stored zoom is reapplied and the
 * view scrolls to the selection. Act_WBS_Position, WBSBoxes and CurrentZoom are shared by the
 * layout, highlight and zoom code. SetProject must have run with a non-empty project before
 * UpdateSelectedActivity, because SelectionBackground is created there.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Microsoft.Win32;
using Smart.Objetos;
using Smart.UI;
using WBSBox = Lanravio.UI.WBSBox;
using WBSBorde = Lanravio.UI.WBSBorde;

namespace Smart.Paneles
{
    /// <summary>
    /// Lógica de interacción para WBS2.xaml
    /// </summary>
    public partial class WBS2:UserControl
    {
        public WBS2()
        {
            InitializeComponent();       
                       
            // WBSBoxes must exist before any SetProject or UpdateSelectedActivity call, because
            // both read it.
            WBSBoxes = new Dictionary<Activity, WBSBox>();
            // Passes the XAML-named ParentScroll back in so that the zoom, pan and drag-start
            // handlers are attached to it.
            SetScrollViewer(ParentScroll);
        }

        /// <summary>
        /// Each call adds the wheel, move and down handlers to the given viewer, and this method
        /// removes none of them. PreviewMouseDown is a tunnelling event, so a drag start is
        /// recorded even when the press lands on a box.
        /// </summary>
        public void SetScrollViewer(System.Windows.Controls.ScrollViewer scrollViewer)
        {            
            ParentScroll = scrollViewer;
            ParentScroll.PreviewMouseWheel += ZoomMouseWheel;
            ParentScroll.MouseMove += WBS_MouseMove;
            ParentScroll.PreviewMouseDown += WBS_MouseDown;
        }
        #region Progos y Atributos de la Clase
        #region Varibles    
        #region Delegados
        /// <summary>
        /// Raised by Box_MouseDown with only the activity, so res keeps its default of null there.
        /// </summary>
        public delegate void SelectedActivityHandler(Activity Activity, Resource res = null);
        public event SelectedActivityHandler SelectedActivityEvent;
        #endregion
        /// <summary>
        /// Pixels by which the selection rectangle extends past a box on every side; used both for
        /// its size in SetProject and for its offset in UpdateSelectedActivity.
        /// </summary>
        readonly int SelectionMargin = 5;
        /// <summary>
        /// Indexed by depth level; holds the last column handed out at that level during phase 1,
        /// so later siblings and cousins are placed to its right.
        /// </summary>
        readonly List<double> AnchoProfundidad = new List<double>();
        /// <summary>
        /// Grid cell per activity Id: Item1 is the row and Item2 the column (after phase 3 they
        /// hold the swapped axes). Pixel position = cell * (box size + margin) + 50.
        /// </summary>
        readonly Dictionary<string, WBSTuple> Act_WBS_Position = new Dictionary<string, WBSTuple>();
        Proyect Project;
        public Rectangle Tapiz;
        WBSBox SelectedBox;
        readonly Dictionary<Activity, WBSBox> WBSBoxes;
        /// <summary>
        /// Kept across rebuilds so SetProject reapplies the user's zoom; Update(true) resets it to
        /// DefZoom.
        /// </summary>
        double CurrentZoom = 1;
        /// <summary>
        /// The wheel handler keeps the scale in [MinZoom, MaxZoom), with the upper bound excluded;
        /// SetZoom itself applies any value unclamped.
        /// </summary>
        readonly double MaxZoom = 1.5;
        readonly double DefZoom = 1.0;
        readonly double MinZoom = 0.5;
        Rectangle SelectionBackground;
        Point StartPoint;
        /// <summary>
        /// Unscaled canvas size from the last SetProject; the zoom code multiplies it by the
        /// current scale to size cv_wbs.
        /// </summary>
        double WBSHeight, WBSWidth;
        /// <summary>
        /// Current depth during phase 1 recursion, shared across the recursive calls rather than
        /// passed as a parameter.
        /// </summary>
        int Nodelevel;
        Activity selectedActivity = null;        
        WBSLine line;
        /// <summary>
        /// A mutable class rather than a Tuple, so that phase 3 can swap fields in place while
        /// enumerating the dictionary. Only the value objects change and the dictionary itself does
        /// not, so the enumeration stays valid.
        /// </summary>
        class WBSTuple
        {
            public WBSTuple(double item1, double item2)
            {
                Item1 = item1;
                Item2 = item2;
            }

            public double Item1;
            public double Item2;
        }

        #endregion
        #endregion

        #region SelectedActivity
        public Activity SelectedActivity
        {
            get => selectedActivity;
            set
            {
                selectedActivity = value;
                // The setter immediately repositions the highlight and recolours every box.
                UpdateSelectedActivity();
            }
        }
        #endregion
       
        #region Funciones de la clase

        #region Funciones de actualizacion
        #region Actualizacion de la actividad seleccionada
        public void UpdateSelectedActivity()
        {
            // L and T stay 0 when nothing is selected, so the hidden rectangle is parked at the
            // canvas origin.
            double L = 0, T = 0;
            if (SelectedActivity != null && Act_WBS_Position.ContainsKey(SelectedActivity.Id))
            {
                // Same placement formula as the boxes, pulled back by SelectionMargin so the
                // rectangle surrounds the box. For example, column 2 with width 100 and margin 20
                // gives 2*120+50-5 = 285.
                L = Act_WBS_Position[SelectedActivity.Id].Item2 * (Variables.WBS_BoxWidth + Variables.WBS_BoxMarging) + 50-SelectionMargin;
                T = Act_WBS_Position[SelectedActivity.Id].Item1 * (Variables.WBS_BoxHeigth + Variables.WBS_BoxMarging) + 50 - SelectionMargin;
                SelectionBackground.Visibility = Visibility.Visible;
            }
            else
            {
                SelectionBackground.Visibility = Visibility.Hidden;
            }
            Canvas.SetLeft(SelectionBackground, L);
            Canvas.SetTop(SelectionBackground, T);

            foreach (KeyValuePair<Activity, WBSBox> pair in WBSBoxes)
            {
                Activity actual = pair.Value.Activity;
                // Activities listed in Variables.ChildSelectedActivities take precedence over the
                // progress colouring and get FloralWhite.
                if (Variables.ChildSelectedActivities.Contains(pair.Key))
                {
                    pair.Value.Background = Brushes.FloralWhite;
                }
                else
                {
                    // When progress display is on, a final activity counts as complete from 99.99
                    // upwards and is shown white; every other box gets the activity's own brush.
                    SolidColorBrush br = (actual.IsFinal && actual.Tpcexecuted >= 99.99 && Variables.Gantt_Show_ActivityProgres) ? Brushes.White : actual.Brush;
                    pair.Value.Background = br;
                }
                UpdateToolTip(actual);
            }
           
        }
        #endregion

        #region Update tooltip
        /// <summary>
        /// Does nothing for activities without a box, such as those filtered out in SetProject.
        /// </summary>
        public void UpdateToolTip(Activity act)
        {
            if (WBSBoxes.ContainsKey(act))
            {
                string tp = act.Name;
                if (act.IsFinal)
                {
                    // Tpcexecuted holds a 0–100 value and is divided by 100 for the P2 format. For
                    // example, 45.5 becomes 0.455, shown as about 45.50 % depending on culture.
                    tp += $"\nExecuted: {act.Tpcexecuted / 100:P2}";
                }
                WBSBoxes[act].ToolTip = tp;
            }
        }
        #endregion

        #region Set Project
        public void SetProject(Proyect project)
        {
            // An empty project returns early, leaving Project, the boxes and the canvas from the
            // previous call untouched.
            if (project.Activities.Count == 0)
            {
                return;
            }
            Project = project;            
            WBSBoxes.Clear();
            // Removes all old boxes, borders, lines and the previous Tapiz, so each call redraws
            // from scratch.
            cv_wbs.Children.Clear();
            SelectionBackground = new Rectangle { Fill = Application.Current.Resources["br_fondo_gannt"] as SolidColorBrush, Stroke = Brushes.Black, StrokeThickness = 0.75 };
            SelectionBackground.Height = Variables.WBS_BoxHeigth + (SelectionMargin * 2);
            SelectionBackground.Width = Variables.WBS_BoxWidth + (SelectionMargin * 2);
            // Added first, so it sits beneath the boxes added later at equal z-index.
            cv_wbs.Children.Add(SelectionBackground);
            Inicialize_WBS();
           
            double X, Y,MaxX=0,MaxY=0;
            foreach (string Id in Act_WBS_Position.Keys)
            {
                // Ids missing from Variables.ActivityIndex get no box, although they keep a layout
                // cell.
                if (Variables.ActivityIndex.TryGetValue(Id, out Activity act))
                {                    
                    // These two filters match those in phases 1 and 2 and in DrawLines. The
                    // lookups in DrawLines only succeed for children that phase 1 positioned, so
                    // the filters must be changed together.
                    if (act.IsFinal && Variables.WBS_ShowOnlyNodes)
                    {
                        continue;
                    }
                    if (!act.Visible && Variables.WBS_ShowAsProjecGrid)
                    {
                        continue;
                    }
                    
                    // Example: row 3, box height 40 and margin 20 give Top = 3*60+50 = 230. Final
                    // activities are drawn at 0.7 opacity and parents at full opacity.
                    WBSBox Box = new WBSBox(act)
                    {
                        Left = X = (Act_WBS_Position[Id].Item2 * (Variables.WBS_BoxWidth + Variables.WBS_BoxMarging) + 50),
                        Top = Y = (Act_WBS_Position[Id].Item1 * (Variables.WBS_BoxHeigth + Variables.WBS_BoxMarging) + 50),
                        Opacity = ((!act.IsFinal) ? 1 : 0.7)
                    };
                    Box.MouseDown += Box_MouseDown;
                    cv_wbs.Children.Add(Box);
                    WBSBoxes.Add(act, Box);
                    UpdateToolTip(act);
                    WBSBorde borde = new WBSBorde(new Point(Box.Left, Box.Top))
                    {
                        StrokeThickness = ((!act.IsFinal) ? 1.75 : 1)
                    };
                    cv_wbs.Children.Add(borde);
                    // Borders are forced above every other element, so outlines stay visible over
                    // lines and the selection rectangle.
                    Panel.SetZIndex(borde, int.MaxValue);
                    // Tracks the furthest box origin, so the canvas size below covers the last box
                    // plus a 50-pixel margin.
                    MaxX = Math.Max(X, MaxX);
                    MaxY = Math.Max(Y, MaxY);
                }
            }
            WBSHeight = MaxY + Variables.WBS_BoxHeigth + 50;
            WBSWidth = MaxX + Variables.WBS_BoxWidth + 50;
            cv_wbs.Width = WBSWidth;
            cv_wbs.Height = WBSHeight;
            Tapiz = new Rectangle { Width = cv_wbs.Width, Height = cv_wbs.Height, Fill = Brushes.White, StrokeThickness = 1, Stroke = Brushes.Gray };
            cv_wbs.Children.Add(Tapiz);
            // The white background sits below everything and matches the unscaled canvas size.
            Panel.SetZIndex(Tapiz, int.MinValue);
            UpdateSelectedActivity();
            // The first activity is treated as the root, so lines start from it and it has no
            // incoming line itself.
            DrawLines(Project.Activities.First());
            // Runs after the canvas size is set, so SetZoom can rescale it; GoToSelectedActivity
            // then computes offsets under that scale.
            SetZoom(CurrentZoom);
            GoToSelectedActivity();
        }
        #endregion

        #region Draw Lines
        /// <summary>
        /// Depth-first: adds one WBSLine per shown parent–child pair and recurses into the child. A
        /// skipped child also skips its whole subtree. WBSLine receives grid cells (X = column, Y =
        /// row), not pixels.
        /// </summary>
        void DrawLines(ActivityNode Parent)
        {         
            foreach (ActivityNode item in Parent.Childrens)
            {
                if (item.IsFinal && Variables.WBS_ShowOnlyNodes)
                {                    
                    continue;
                }
                if (!item.Visible && Variables.WBS_ShowAsProjecGrid)
                {
                    continue;
                }
                Point P = new Point()
                {
                    X = Act_WBS_Position[Parent.Id].Item2,
                    Y = Act_WBS_Position[Parent.Id].Item1
                };
                Point C = new Point()
                {
                    X = Act_WBS_Position[item.Id].Item2,
                    Y = Act_WBS_Position[item.Id].Item1
                };
                line = new WBSLine(P, C);
                cv_wbs.Children.Add(line);               
                DrawLines(item);
            }

        }
        #endregion

        #region Update
        public void Update(bool New = false)
        {
            // New resets the zoom before the rebuild; before the first successful SetProject the
            // call has no effect.
            if (New)
            {
                CurrentZoom = DefZoom;
            }
            if (Project != null)
            {
                SetProject(Project);
            }            
        }
        #endregion

        #region Update_ID_Color
        public void Update_ID_Color(Activity act)
        {
            if (Project != null && act != null && WBSBoxes.ContainsKey(act)) {
                // The full rebuild replaces every box, so the next two lines act on the freshly
                // created box for act. Here only exactly 100 counts as complete.
                Update(false);
                WBSBoxes[act].Update();
                WBSBoxes[act].Background = (act.IsFinal && act.Tpcexecuted == 100 && Variables.Gantt_Show_ActivityProgres) ? Brushes.White : act.Brush;
            }
        }
        #endregion
        #endregion

        #region WBS_Stuff
        #region Inicializar el WBS

        /// <summary>
        /// Función de inicialización del WBS
        /// </summary>
        void Inicialize_WBS()
        {
            // Resets the layout state. The root is placed at cell (0,0), level 0 starts at column
            // 0, and MaxPosX restarts at 0.
            Act_WBS_Position.Clear();
            AnchoProfundidad.Clear();
            Nodelevel = 0;
            AnchoProfundidad.Add(Nodelevel);
            AnchoProfundidad[Nodelevel] = 0;
            WBSTuple pos = new WBSTuple(0, 0);
            Act_WBS_Position.Add(Project.Activities.First().Id, pos);
            MaxPosX = 0;
            Compute_WBS_Position_Phase_1(Project.Activities.First());
            Compute_WBS_Position_Phase_2(Project.Activities.First());
            // Phase 3 swaps the two coordinates, so depth runs along the horizontal axis.
            if (!Variables.WBS_OrientationHorizontal)
            {
                Compute_WBS_Position_Phase_3();
            }
        }
     
        private double MaxPosX;
        
        /// <summary>
        /// Primera Fase del calculo del WBS.
        /// Calcula las coordenadas X y Y de cada actividad yendo del padre a los hijos
        /// </summary>
        void Compute_WBS_Position_Phase_1(ActivityNode Parent)
        {
            // han stays true until this parent's first child is placed: the first child reuses the
            // running column, and each later sibling advances MaxPosX by one.
            bool han = true;
            // Each call leaves Nodelevel one higher than on entry. The decrement after each
            // child's recursion therefore restores the level of this parent's children.
            Nodelevel++;
            foreach (var item in Parent.Childrens)
            {
                if ((item.IsFinal) && Variables.WBS_ShowOnlyNodes)
                {
                    continue;
                }
                if (!item.Visible && Variables.WBS_ShowAsProjecGrid)
                {
                    continue;
                }


                // First time this depth is reached: the child starts in its parent's column.
                if (AnchoProfundidad.Count <= Nodelevel)
                {
                    AnchoProfundidad.Add(Act_WBS_Position[Parent.Id].Item2);
                    han = false;                   
                }
                else
                {
                    // Otherwise, start from the furthest column used so far at any level or at
                    // this level. Trace: the root has A (children A1, A2) and B. A→(1,0),
                    // A1→(2,0), A2→(2,1) via the increment, then B→(1,2).
                    MaxPosX = Math.Max(MaxPosX, AnchoProfundidad[Nodelevel]);
                    if (han)
                    {
                        han = false;
                    }
                    else
                    {
                        MaxPosX++;
                    }
                    
                    AnchoProfundidad[Nodelevel] = MaxPosX;
                }

                WBSTuple pos = new WBSTuple((Nodelevel), AnchoProfundidad[Nodelevel]);
                if (Act_WBS_Position.ContainsKey(item.Id))
                {
                    Act_WBS_Position[item.Id] = pos;
                }
                else
                {
                    Act_WBS_Position.Add(item.Id, pos);
                }
                Compute_WBS_Position_Phase_1(item);
                Nodelevel--;
            }
        }
        /// <summary>
        /// Segunda Fase del calculo del WBS.
        /// Ajusta el valor X de cada actividad sobre las actividades hijas de un mismo padre como una media aritmetica
        /// y organiza los nodos Horizontalmente
        /// </summary>
        void Compute_WBS_Position_Phase_2(ActivityNode Parent)
        {
            // Post-order: children are laid out first, then the parent's column becomes the
            // midpoint of its shown children's columns. With the phase 1 trace, A moves to 0.5 and
            // the root to (0.5+2)/2 = 1.25. Parents without shown children keep their phase 1
            // column, and rows are never changed.
            try
            {
                // 1000000 is the starting minimum, so columns are assumed to stay below it.
                double MinPos = 1000000, MaxPos = 0.0;
                foreach (var item in Parent.Childrens)
                {
                    if (item.IsFinal && Variables.WBS_ShowOnlyNodes)
                    {
                        continue;
                    }
                    if (!item.Visible && Variables.WBS_ShowAsProjecGrid)
                    {
                        continue;
                    }
                    Compute_WBS_Position_Phase_2(item);
                    MinPos = Math.Min(MinPos, Act_WBS_Position[item.Id].Item2);
                    MaxPos = Math.Max(MaxPos, Act_WBS_Position[item.Id].Item2);
                    WBSTuple pos = new WBSTuple(Act_WBS_Position[Parent.Id].Item1, MinPos + (MaxPos - MinPos) / 2);
                    Act_WBS_Position[Parent.Id] = pos;
                }
            }
            catch (Exception)
            {                
                throw;
            }
        }
        void Compute_WBS_Position_Phase_3()
        {
            foreach (KeyValuePair<string,WBSTuple> pair in Act_WBS_Position)
            {
                // Swaps row and column in place for every cell, including the root's.
                double temp = pair.Value.Item1;
                pair.Value.Item1 = pair.Value.Item2;                
                pair.Value.Item2 = temp;
            }
        }

        #endregion        
        #endregion

        #endregion

        #region Funciones de ejecución de eventos de la clase            
        #region Zoom
        #region Cambiar el zoom
        public void SetZoom(double zoom)
        {
            // A fresh pure-scale matrix replaces any previous transform, and CurrentZoom is read
            // back from its M11.
            Matrix m = Matrix.Identity;
            m.Scale(zoom,zoom);
            CurrentZoom = m.M11;
            cTransform.Matrix = m;
            cv_wbs.Height = WBSHeight * CurrentZoom;
            cv_wbs.Width = WBSWidth * CurrentZoom;
            
            // The grid is at least the viewport size less 10, so it fills the view when the canvas
            // is smaller; the scroll position then resets to the origin.
            ParentGrid.Height=Math.Max(cv_wbs.Height, ParentScroll.ViewportHeight-10);
            ParentGrid.Width = Math.Max(cv_wbs.Width, ParentScroll.ViewportWidth-10);
            ParentScroll.ScrollToHorizontalOffset(0);
            ParentScroll.ScrollToVerticalOffset(0);
        }
        #endregion

        #region Cambiar el zoom por opciones predeterminadas
        private void DefaultZoom(object sender, RoutedEventArgs e)
        {
            // The menu item's CommandParameter picks MAX, MIN or DEFAULT. Any other tag leaves the
            // zoom unchanged, but the view still recentres on the selection.
            string tag = ((MenuItem)sender).CommandParameter as string;
            switch (tag)
            {
                case "MAX":
                    SetZoom(MaxZoom);
                    break;
                case "MIN":
                    SetZoom(MinZoom);
                    break;
                case "DEFAULT":
                    SetZoom(DefZoom);
                    break;
                default:
                    break;
            }
            GoToSelectedActivity();
        }
        #endregion

        #region Cambiar el zoom por rueda del mouse
        private void ZoomMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Acts only while Ctrl is held; otherwise the wheel event passes through to normal
            // scrolling.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                Matrix m = cTransform.Matrix;
                // Each notch scales by 1.1 or 1/1.1. From 1.0, zooming in reaches 1.4641, and the
                // next step (about 1.61) is rejected. Zooming out stops at about 0.513, because
                // 0.467 is below MinZoom.
                double zoom = e.Delta >= 0 ? 1.10 : 1 / 1.1;
                Point mousepointer = e.GetPosition(ParentScroll);
                if (m.M11 * zoom < MaxZoom && m.M11 * zoom >= MinZoom)
                {
                    m.ScaleAtPrepend(zoom, zoom, 0, 0);
                    CurrentZoom = m.M11;
                    cv_wbs.Height = WBSHeight * CurrentZoom;
                    cv_wbs.Width = WBSWidth * CurrentZoom;
                    ParentGrid.Height = Math.Max(cv_wbs.Height + 5, ParentScroll.ViewportHeight);
                    ParentGrid.Width = Math.Max(cv_wbs.Width + 5, ParentScroll.ViewportWidth);
                    if (ParentGrid.Width <= ParentScroll.ViewportWidth)
                    {
                        ParentScroll.ScrollToHorizontalOffset(0);
                    }
                    else
                    {
                        // Keeps the point under the mouse fixed: new offset = old*zoom +
                        // mouse*(zoom-1). For example, offset 100, mouse 200 and zoom 1.1 give
                        // 110+20 = 130, i.e. content point 300 scaled to 330, minus 200.
                        ParentScroll.ScrollToHorizontalOffset((ParentScroll.HorizontalOffset * zoom) - (mousepointer.X * (1.0 - zoom)));
                    }
                    if (ParentGrid.Height <= ParentScroll.ViewportHeight)
                    {
                        ParentScroll.ScrollToVerticalOffset(0);
                    }
                    else
                    {
                        ParentScroll.ScrollToVerticalOffset((ParentScroll.VerticalOffset * zoom) - (mousepointer.Y * (1.0 - zoom)));
                    }
                    cTransform.Matrix = m;
                }
                // Marked handled whenever Ctrl is held, so even a rejected zoom step does not
                // scroll the view.
                e.Handled = true;
            }
        }
        #endregion
        #endregion

        #region GoToSelected Activity
        private void GoToSelectedActivity(object sender, RoutedEventArgs e)
        {
            GoToSelectedActivity();
        }

        public void GoToSelectedActivity()
        {            
            // Needs both a layout cell and a box; a selection that was filtered out of the drawing
            // is ignored.
            if (SelectedActivity == null || !Act_WBS_Position.ContainsKey(SelectedActivity.Id) || !WBSBoxes.ContainsKey(SelectedActivity))
            {
                return;
            }
            WBSBox Temp = WBSBoxes[SelectedActivity];
            double cs = this.cTransform.Matrix.M11;
            // The box position is scaled by the current zoom to give a scroll offset that roughly
            // centres the box in the viewport.
            double newVertOffset = cs * (Canvas.GetTop(Temp) - 0.5 * ParentScroll.ActualHeight + 0.5 * (50 + Variables.WBS_BoxHeigth) - 0.5 * Variables.WBS_BoxMarging);
            double newHOffset = cs * (Canvas.GetLeft(Temp) - 0.5 * ParentScroll.ActualWidth + 0.5 * (Variables.WBS_BoxWidth + Variables.WBS_BoxMarging) - 25);
            // Canvas.GetLeft and Canvas.GetTop return NaN when no position is attached, and
            // offsets derived from NaN are skipped.
            if (!double.IsNaN(newHOffset))
            {
                ParentScroll.ScrollToHorizontalOffset(newHOffset);
            }
            if (!double.IsNaN(newVertOffset))
            {
                ParentScroll.ScrollToVerticalOffset(newVertOffset);
            }
        }

        #endregion

        #region SelectedBox
        private void Box_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Only records the box and raises the event; the highlight changes when
                // SelectedActivity is set.
                SelectedBox = (WBSBox)sender;
                SelectedActivityEvent(SelectedBox.Activity);               
            }
        }
        #endregion

        #region Panning Format
        private void WBS_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // The drag origin is in ParentScroll coordinates, the same ones WBS_MouseMove
                // compares against.
                StartPoint = e.GetPosition(ParentScroll);
            }
        }
        private void WBS_MouseMove(object sender, MouseEventArgs e)
        {
            if (ParentScroll == null ||  e == null)
            {
                return;
            }
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point rel = e.GetPosition(ParentScroll);
                // Scrolls opposite to the drag, then moves the origin so each move applies only
                // its own delta. Dragging 10 pixels right lowers the horizontal offset by 10.
                ParentScroll.ScrollToHorizontalOffset(ParentScroll.HorizontalOffset - (rel.X - StartPoint.X));
                ParentScroll.ScrollToVerticalOffset(ParentScroll.VerticalOffset - (rel.Y - StartPoint.Y));
                StartPoint = rel;
            }
        }
        #endregion

        #region Save file
        #region Save as XPS
        private void SaveAsXPS(object sender, RoutedEventArgs e)
        {
            // Without save permission a licence message is shown and validation rerun, and the
            // method returns before the highlight is hidden.
            if (!Variables.Permiteguardar)
            {
                if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
                {
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n" + Lanravio.Properties.Resources.License_Error_Text_2, Lanravio.Properties.Resources.License_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                MainWindow.ValidateLicense(false);
                return;
            }
            // Hidden so the selection rectangle is not exported; the UpdateSelectedActivity call
            // at the end restores it after a save, a cancel or an error.
            SelectionBackground.Visibility = Visibility.Hidden;
            SaveFileDialog sfd = new SaveFileDialog();
            try
            {
                sfd.Filter = "XPS Document (.xps)|*.xps";
                sfd.FileName = Project.Name + " - WBS";
                sfd.RestoreDirectory = true;
                if (sfd.ShowDialog() == true)
                {
                    // The canvas is first written to a temporary file in AppDataFolder (the path
                    // is formed by plain concatenation), then its page elements are read back into
                    // a detached Canvas.
                    XpsDocument xpsDoc = new XpsDocument(Variables.AppDataFolder + "WBSImage.xps", FileAccess.Write);
                    XpsDocumentWriter docWriter = XpsDocument.CreateXpsDocumentWriter(xpsDoc);
                    docWriter.Write(cv_wbs);
                    xpsDoc.Close();
                    Canvas Result = new Canvas();
                    ReadFromXPS(Variables.AppDataFolder + "WBSImage.xps", Result);
                    Vector v = VisualTreeHelper.GetOffset(cv_wbs);
                    // The detached canvas is arranged at the negative of cv_wbs's offset within
                    // its parent and at the canvas size, before it is written to the chosen file.
                    Result.Arrange(new Rect(-v.X, -v.Y, cv_wbs.Width, cv_wbs.Height));
                    using (xpsDoc = new XpsDocument(sfd.FileName, FileAccess.Write))
                    {
                        XpsDocumentWriter xpsdw = XpsDocument.CreateXpsDocumentWriter(xpsDoc);
                        xpsdw.Write(Result);
                        xpsDoc.Close();
                        // Opens the saved file with the shell's default handler for .xps.
                        Process.Start(sfd.FileName);
                    };
                }
            }
            catch (Exception r)
            {
                // Any failure during writing or reading is reported in a message box rather than
                // propagated.
                System.Windows.MessageBox.Show(r.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            UpdateSelectedActivity();
        }
        #region Read from XPS
        /// <summary>
        /// Reads only the first page of each document reference. Each element is moved into Result
        /// with z-index 0 at (DeltaX, DeltaY), which default to 0.
        /// </summary>
        void ReadFromXPS(string Path, Canvas Result, double DeltaX=0, double DeltaY=0)
        {
            using (XpsDocument document = new XpsDocument(Path, FileAccess.Read))
            {
                FixedDocumentSequence fixedDocumentSequence = document.GetFixedDocumentSequence();
                foreach (DocumentReference docRef in fixedDocumentSequence.References)
                {
                    FixedPage page = docRef.GetDocument(true).Pages[0].GetPageRoot(true);
                    // Always takes index 0, because removing a child shifts the rest down. The
                    // removal must come before adding, since an element can have only one parent.
                    while (page.Children.Count > 0)
                    {
                        FrameworkElement FE = page.Children[0] as FrameworkElement;
                        Panel.SetZIndex(FE, 0);
                        Canvas.SetLeft(FE, DeltaX);
                        Canvas.SetTop(FE, DeltaY);
                        page.Children.Remove(FE);
                        Result.Children.Add(FE);
                    }
                }
            }
        }
        #endregion
        #endregion        
        #endregion
        #endregion
    }
}
