/*
 * Draws a project schedule as a Gantt chart on the canvas cv_shed, with 22 units per calendar day
 * across and 22 units per top-level row down. Activity rectangles are kept both in recs and on the
 * canvas, and relation arrows both in Arrows and in each rectangle's InConnectors/OutConnectors.
 * Mouse handlers drive three drags: from an end connector to another to create a relation, of a
 * selected bar to move it, and of the selection border's expander to change its duration. Each
 * structural change reruns TopologicalSort, and a null result means a cycle, so the new arrow is
 * deleted again. LockUpdate is the shared flag that mutes refreshes during batches, and the 200 ms
 * scroll timer both auto-scrolls near the edges and resets that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Smart.Objetos;
using Smart.UI;
using Smart.Dialogos;
using Lanravio.Properties;
using Xbim.Common;

namespace Smart.Paneles
{
    public partial class Gantt : UserControl
    {
        /// <summary>
        /// Raised by UpdateCalendarSize with the number of days added, so a handler must be
        /// attached before the calendar can grow.
        /// </summary>
        public delegate void CalendarSpanChangedHandler(int AppendedDays);
        public event CalendarSpanChangedHandler CalendarSpanChanged;
        /// <summary>
        /// Receives the vertical scroll as a positive amount (the negated matrix OffsetY);
        /// MoveViewPort does nothing at all while no handler is attached.
        /// </summary>
        public delegate void ViewPortChangedHandler(double Value);
        public event ViewPortChangedHandler ViewPortChanged;
        /// <summary>
        /// Raised with the selected activity, or with null to clear it; Seleccionar_actvidad
        /// returns at once when nobody is subscribed, and other callers invoke it directly.
        /// </summary>
        public delegate void SelectedActivityHandler(Activity Activity, bool? ShowContext = null);
        public event SelectedActivityHandler SelectedActivity;
        /// <summary>
        /// Raised with the relation the properties window ends up showing, which may be the group
        /// leader rather than the clicked arrow's relation.
        /// </summary>
        public delegate void SelectedRelationHandler(Relation Relation);
        public event SelectedRelationHandler SelectedRelationChanged;
        /// <summary>
        /// Height needed to show every top-level row plus the calendar header above it.
        /// </summary>
        public double ArrangeHeight => VisibleHeight + gantt_calendar.ActualHeight;
        /// <summary>
        /// Visible width in unscaled units: the control width minus the calendar days past the
        /// project finish, minus the horizontal scroll, plus one day, divided by the zoom. Example:
        /// width 1000, 10 days past finish, offset 200, scale 1 gives 1000 - 220 - 200 + 22 = 602.
        /// </summary>
        public double ArrangeWidth => (ActualWidth -  (gantt_calendar.CaledarFinishDate - Project.ProjectFinish).TotalDays * 22 - DeltaCalendar * 22 + DeltaCalendar * 22 - horizontalOffset + 22) / scaleTransform.ScaleX;
        /// <summary>
        /// Both dates count, so the width is (days + 1) × 22 scaled; from day 1 to day 3 at scale 1
        /// gives 3 × 22 = 66, and a single day gives 22.
        /// </summary>
        public double GetWidthBetweenDates( DateTime from, DateTime to ) => ( (to - from).TotalDays + 1 ) * 22 / scaleTransform.ScaleX;
        public double GetHiddenWidth() => horizontalOffset * scaleTransform.ScaleX;
        public double GetScale() => scaleTransform.ScaleX;

        /// <summary>
        /// Red line that follows the pointer while a relation is being drawn; it is hidden at all
        /// other times.
        /// </summary>
        private readonly Line connector;
        /// <summary>
        /// End connector where the current relation drag began; null means no drag, and several
        /// handlers test it to tell a drag apart from a plain click.
        /// </summary>
        private GanttConectorV2 starter;
        /// <summary>
        /// Yellow row highlights for the other activities in Variables.ChildSelectedActivities;
        /// Show_Selection_Background rebuilds them.
        /// </summary>
        private readonly List<GanttBackground> Selected_Background_Rectangles = new List<GanttBackground>();

        /// <summary>
        /// The handlers are created once so that the same delegate instances are attached to every
        /// rectangle in Agregar_rectangulo.
        /// </summary>
        private readonly MouseEventHandler mostrarSEHandler;
        private readonly MouseEventHandler ocultarSEHandler;
        private readonly MouseButtonEventHandler iniciarRelacionHandler;
        private readonly MouseButtonEventHandler crearRelacionHandler;
        private readonly MouseButtonEventHandler recMouseHandler;
        private readonly GanttRectangleV2.SelectedArrowHandler sah;

        /// <summary>
        /// Cleared when an arrow is selected, so the next right click on a row only re-arms it
        /// instead of opening the activity context.
        /// </summary>
        public bool ShowContextMenu = true;

        /// <summary>
        /// Every rectangle on the canvas, both top-level and subactivity rows; lookups scan this
        /// list in order.
        /// </summary>
        private readonly List<GanttRectangleV2> recs;
        /// <summary>
        /// Project start seen by the last Actualizar_panel, so DeltaCalendar is recomputed only
        /// when the start has moved.
        /// </summary>
        private DateTime min_start;
        /// <summary>
        /// Latest finish returned by Project.ComputeTimes; it drives calendar growth and
        /// GoToProjectFinish.
        /// </summary>
        private DateTime max_finish;
        /// <summary>
        /// Row of the selected activity, or of its first subactivity for a process; the selection
        /// border, the drag deltas and GoToSelectedActivity all read its position.
        /// </summary>
        private GanttRectangleV2 Current_Selected_Rect;
        /// <summary>
        /// While true, Actualizar_panel, Acomadar_actvidades_atras and MoveViewPort(double) return
        /// at once; callers save it, set it and restore it around batches, and DesplazarScroll
        /// overwrites it on every tick.
        /// </summary>
        public bool LockUpdate = false;
        /// <summary>
        /// When set, final non-process bars whose activity uses none of these resources are
        /// coloured differently by Actualizar_rectangulo.
        /// </summary>
        public HashSet<Resource> SelectedResources;
        public readonly RelationProperties pu_propiedades_conector;
        public ReasignarActividad dg_reasignar_actividad;
        private Proyect Project;
        /// <summary>
        /// Sum of 22 per top-level row; subactivity rows add nothing, and the vertical marker lines
        /// and the canvas height follow it.
        /// </summary>
        public double VisibleHeight;
        /// <summary>
        /// Whole days from the calendar start to the project start; times 22 gives the x of the
        /// project start, e.g. 30 days gives 660.
        /// </summary>
        public int DeltaCalendar;
        private Direcction ActualDirecction = Direcction.None;
        private readonly ScaleTransform scaleTransform = new ScaleTransform();
        /// <summary>
        /// Bottom edge of the lowest rectangle, refreshed by Actualizar_panel; MoveViewPort uses it
        /// to limit vertical scrolling.
        /// </summary>
        private double MaxY;
        private readonly DispatcherTimer ScrollTimer;
        /// <summary>
        /// Frame around the selected bar; Top -500 parks it off screen, which counts as hidden, and
        /// its Expander starts a resize drag.
        /// </summary>
        private readonly GanttBorder selection_border;
        /// <summary>
        /// Band behind the selected row, spanning the whole calendar width; it is parked at Top
        /// -500 when nothing is selected.
        /// </summary>
        private readonly GanttBackground selection_background;
        /// <summary>
        /// Edge auto-scroll direction chosen in Cv_shed_MouseMove; None stops the timer from
        /// scrolling.
        /// </summary>
        public enum Direcction
        {
            Up,
            Right,
            Down,
            Left,
            None
        }
        public Line TodayLine = new Line();
        public Line ProjectStartLine = new Line();
        /// <summary>
        /// Dashed vertical line at the latest control date; SetLastControlLine hides it when the
        /// project has no controls.
        /// </summary>
        public Line LastControlLine = new Line()
        {
            Stroke = Brushes.Blue,
            StrokeThickness = 3,
            ToolTip = Lanravio.Properties.Resources.Last_Control,
            StrokeDashArray = new DoubleCollection() { 3 }
        };
        /// <summary>
        /// Line and one-day highlight marking the date given to GoToDate; both stay collapsed
        /// unless showArrow is set.
        /// </summary>
        public Line Date4DLine = new Line()
        {
            Stroke = Brushes.Green,
            StrokeThickness = 2,
            Y1 = 0,
            Visibility = Visibility.Collapsed
        };
        public Rectangle Date4DRec = new Rectangle()
        {
            Height = 20,
            Width = 22,
            Fill = Brushes.Yellow,
            Visibility = Visibility.Collapsed,
            Opacity = 0.5
        };

        /// <summary>
        /// Last activity announced through SelectedActivity; for a subactivity this is its parent
        /// process.
        /// </summary>
        public Activity CurrentActivity;
        /// <summary>
        /// Filled by Solve_Loop with the parent processes found on the closing path, which
        /// Crear_relacion may switch off.
        /// </summary>
        public List<Activity> ActivitiesInLoop;
        public List<Activity> PathLoop;
        /// <summary>
        /// Set once the recursive search reaches the target process; every pending recursion level
        /// then returns at once.
        /// </summary>
        private bool SalirBucle;
        private GanttArrow SelectedArrow;
        /// <summary>
        /// Countdown used by Visit, starting at int.MaxValue, so the activity finished first gets
        /// the largest number.
        /// </summary>
        private int TopologicalIndex;
        /// <summary>
        /// Drag in progress (move or resize), set on mouse down and consumed and cleared on mouse
        /// up by Rec_Mouse.
        /// </summary>
        private Mode ActualMode;
        /// <summary>
        /// Every arrow on the canvas; the SelectedRelation setter and DeleteRelation search it.
        /// </summary>
        public List<GanttArrow> Arrows;
        /// <summary>
        /// Days appended in the last calendar growth; SetProject resets it to 0.
        /// </summary>
        public int LastAppend;
        /// <summary>
        /// Baseline bars keyed by activity GlobalId; it stays null until the first ShowBaseLine.
        /// </summary>
        private Dictionary<int, BaseLineRectangle> BaseLineRectangles;
        /// <summary>
        /// Translucent red band from the day after the deadline to the right edge of the canvas.
        /// </summary>
        private readonly Rectangle DeadLine;
        /// <summary>
        /// Translucent band one month long starting at the project look-ahead date.
        /// </summary>
        private readonly Rectangle LookAhead;

        #region Inicializadores

        public Gantt()
        {
            InitializeComponent();

            // Inicializadores 
            recs = new List<GanttRectangleV2>();
            // The connector gets the highest ZIndex so it stays above bars and arrows during a
            // drag.
            connector = new Line
            {
                Stroke = Application.Current.Resources["br_rojo"] as SolidColorBrush,
                StrokeThickness = 2,
                Visibility = Visibility.Hidden
            };

            cv_shed.Children.Add(connector);
            Panel.SetZIndex(connector, int.MaxValue);

            // Eventos del manipulador de relaciones 
            cv_shed.MouseMove += Cv_shed_MouseMove;
            // A release anywhere on the canvas ends a relation drag; over an end connector, that
            // connector's MouseUp handler runs first as the event bubbles, so Crear_relacion still
            // sees starter.
            cv_shed.MouseUp += Detener_relacion;
            cv_shed.MouseLeave += Cv_shed_MouseLeave;
            starter = null;
            mostrarSEHandler = Mostrar_SE;
            ocultarSEHandler = Ocultar_SE;
            iniciarRelacionHandler = Iniciar_relacion;
            crearRelacionHandler = Crear_relacion;
            recMouseHandler = Rec_Mouse;
            sah = Seleccionar_relacion;

            // Inicializadores de seleccion
            selection_background = new GanttBackground
            {
                Top = -500,
                Left = 0 
            };

            cv_shed.Children.Add(selection_background);
            Panel.SetZIndex(selection_background, -10);

            // Starts parked off screen; its expander and duration tooltip are separate canvas
            // children, so each is added on its own.
            selection_border = new GanttBorder
            {
                Top = -500,
                Left = -500
            };

            // Eventos de la seleccion
            selection_border.Expander.MouseDown += Expander_Mouse;
            cv_shed.Children.Add(selection_border);
            cv_shed.Children.Add(selection_border.Expander);
            cv_shed.Children.Add(selection_border.ToolTipDuration);

            // Eventos del seleccionador de actividades
            cv_shed.MouseMove += Cv_shed_MouseMove;
            // Rec_Mouse also listens to canvas mouse up, so releasing a move or resize anywhere on
            // the canvas commits it.
            cv_shed.MouseUp += recMouseHandler;
            Arrows = new List<GanttArrow>();

            // Ticks every 200 ms to step edge auto-scroll and to set LockUpdate from the scroll
            // state.
            ScrollTimer = new DispatcherTimer();
            ScrollTimer.Tick += DesplazarScroll;
            ScrollTimer.Interval = TimeSpan.FromMilliseconds(200);
            ScrollTimer.Start();
            
            // Relation properties window; its type and link combo boxes act on the relation being
            // shown, and its delete button removes SelectedArrow's relation.
            pu_propiedades_conector = new RelationProperties();
            pu_propiedades_conector.cb_relation_type.SelectionChanged += Cb_relation_type_SelectionChanged;
            pu_propiedades_conector.cb_link.SelectionChanged += Cb_link_SelectionChanged;
            pu_propiedades_conector.bt_borrar.Click += DeleteRelation;

            dg_reasignar_actividad = new ReasignarActividad();
            
            cv_shed.Children.Add(TodayLine);
            cv_shed.Children.Add(ProjectStartLine);
            cv_shed.Children.Add(LastControlLine);
            cv_shed.Children.Add(Date4DLine);
            cv_shed.Children.Add(Date4DRec);

            // The deadline and look-ahead bands sit at ZIndex -1: above the selection band at -10,
            // behind the bars at the default 0.
            DeadLine = new Rectangle()
            {
                Fill = Brushes.Red,
                Opacity = 0.1
            };
            cv_shed.Children.Add(DeadLine);
            Panel.SetZIndex(DeadLine, -1);

            LookAhead = new Rectangle()
            {
                Fill = Variables.FirstLevelColor,
                Opacity = 0.1
            };
            cv_shed.Children.Add(LookAhead);
            Panel.SetZIndex(LookAhead, -1);
        }

        public void SetRelationshipPropertiesOwner()
        {
            pu_propiedades_conector.Owner = Application.Current.MainWindow;
        }

        public void SetCalendars(List<Calendario> li)
        {
            pu_propiedades_conector.SetCalendars(li);
        }

        /// <summary>
        /// Binds a project and lays the calendar out around its start. DrawCalendar returns the day
        /// count drawn, which sizes the background band; DeltaCalendar is read only after drawing,
        /// since drawing sets CaledarStartDate. The view then scrolls so the project start sits at
        /// the left edge, and the today, start and last-control lines are placed.
        /// </summary>
        public void SetProject(Proyect Project)
        {
            this.Project = Project;
            LastAppend = 0;

            var append = gantt_calendar.DrawCalendar(Project.ProjectStart);

            // Actualizar calendario de actividades 
            selection_background.Width = append * 22;
            DeltaCalendar = (int)(Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays;
            horizontalOffset = DeltaCalendar * 22;
            ParentScrollViewer?.ScrollToHorizontalOffset(horizontalOffset);

            SetTodayLine(DateTime.Today);
            SetProjectStartLine();
            SetLastControlLine();

            // Resets the vertical translation to the top while keeping the current zoom.
            MoveViewPort(0);
            GridSize_Changed(null, null);
        }

        #endregion

        #region Diagrama de Gantt

        /// <summary>
        /// Matches by reference and returns null when the activity has no row.
        /// </summary>
        private GanttRectangleV2 Buscar_actividad(Activity ac)
        {
            return recs.FirstOrDefault(x => x.Activity == ac);
        }
        
        /// <summary>
        /// Rows whose activity has ac as ParentProcess, in recs order, which is the order the rows
        /// were added.
        /// </summary>
        private List<GanttRectangleV2> Buscar_actividades_padre(Activity ac)
        {
            var ls = new List<GanttRectangleV2>();
            for (int i = 0; i < recs.Count; i++)
            {
                if (recs[i].Activity.ParentProcess == ac)
                {
                    ls.Add(recs[i]);
                }
            }
            return ls;
        }
        
        /// <summary>
        /// Reuses an existing row; Agregar_rectangulo ignores rows already on the canvas, so a
        /// second call adds nothing. For a process the subactivity rows are brought in line, and
        /// actualizar runs a full recompute focused on ac.
        /// </summary>
        public GanttRectangleV2 Dibujar_actividad(Activity ac, bool actualizar = true, bool topoSort = true)
        {
            var rec = Buscar_actividad(ac);
            if (rec == null) rec = new GanttRectangleV2(ac);
            Agregar_rectangulo(rec);
            if (ac.IsProcess) Actualizar_proceso_v2(ac, topoSort);
            if (actualizar) Actualizar_panel(true, ac);
            return rec;
        }

        /// <summary>
        /// Brings the subactivity rows of process ac in line with the length of ac.SubActivities.
        /// Missing rows are appended from the list node after the last existing row's activity;
        /// surplus rows whose activity left the list are removed with their relations. When the
        /// first child rows appear, arrows on the process's own row move to the first child row,
        /// and with Repeats 1 they move back when rows shrink. Example: 2 rows and 4 subactivities
        /// give cdelta 2 and new rows with Index 3 and 4.
        /// </summary>
        public void Actualizar_proceso_v2(Activity ac, bool topoSort = true, bool UpdateOrder = false)
        {
            var rec_childs = Buscar_actividades_padre(ac);
            var cdelta = ac.SubActivities.Count - rec_childs.Count;
            GanttRectangleV2 currentc;
            GanttRectangleV2 firstrec = null;
            if (rec_childs.Count > 0) firstrec = rec_childs[0];
            if (cdelta > 0)
            {
                // With no rows yet the walk starts at the list head; otherwise it continues after
                // the node of the last existing row's activity.
                var current_child = rec_childs.Count == 0 ? ac.SubActivities.First : ac.SubActivities.Find(rec_childs[rec_childs.Count - 1].Activity).Next;
                for (var i = 0; i < cdelta; i++)
                {
                    currentc = new GanttRectangleV2(current_child.Value)
                    {
                        Index = rec_childs.Count+i + 1
                    };
                    currentc.Activity.ProcessActivityIndex = currentc.Index;
                    Agregar_rectangulo(currentc);
                    // Configurar escala del rectangulo de la tarjeta gantt.
                    currentc.ScaleTransform = scaleTransform;
                    current_child = current_child.Next;
                    if (firstrec == null)
                    {
                        firstrec = currentc;
                    }
                }
                var rect = Buscar_actividad(ac);
                // Transferir las conexinoes al primer subproceso.
                if (rect != null && (rect.OutConnectors.Count > 0 || rect.InConnectors.Count > 0))
                {
                    for (var i = 0; i < rect.OutConnectors.Count; i++)
                    {
                        firstrec.AddOutConnector(rect.OutConnectors[i], false);
                    }
                    for (var i = 0; i < rect.InConnectors.Count; i++)
                    {
                        firstrec.InConnectors.Add(rect.InConnectors[i]);
                    }
                    rect.ClearConnectors();
                }
            }
            else if (cdelta < 0)
            {
                // Only when Repeats is 1 do the first child's arrows go back to the process row
                // before the children are removed.
                if (ac.Repeats ==1 && firstrec!=null)
                {
                    if (firstrec.OutConnectors.Count > 0 || firstrec.InConnectors.Count > 0)
                    {
                        var rect = Buscar_actividad(ac);
                        // Transferir las conexiones del primer subproceso al proceso.
                        for (var i = 0; i < firstrec.OutConnectors.Count; i++)
                        {
                            rect.AddOutConnector(firstrec.OutConnectors[i], false);
                        }
                        for (var i = 0; i < firstrec.InConnectors.Count; i++)
                        {
                            rect.InConnectors.Add(firstrec.InConnectors[i]);
                        }
                        firstrec.ClearConnectors();
                    }
                }
                for (var i = rec_childs.Count-1;i>=0;i--)
                {
                    // A row is removed only when its activity is missing from SubActivities;
                    // Remover_rectangulo also deletes that activity's relations.
                    if (ac.SubActivities.Find(rec_childs[i].Activity) == null)
                    {
                        Remover_rectangulo(rec_childs[i]);
                    }
                }
            }

            // The project order is re-sorted only when rows were actually added or removed.
            if (cdelta != 0 & topoSort)
                Project.SortedActivites = TopologicalSort();
                
        }
        /// <summary>
        /// Reconciles the child rows of process ac with ac.SubActivities and renumbers them. Stale
        /// rows are dropped, missing ones created, and every row's Index, ProcessActivityIndex and
        /// ZIndex become its 1-based position in the list. With eliminaRelaciones, each child loses
        /// any relation whose two ends have different parent processes.
        /// </summary>
        public void Actualizar_indices_proceso(Activity ac, bool topoSort, bool eliminaRelaciones)
        {
            var rec_childs = Buscar_actividades_padre(ac);

            // Remover actividades que ya n estna dentro del subproceso.
            for (var i = 0; i < rec_childs.Count; i++)
            {
                if ( ac.SubActivities.Find(rec_childs[i].Activity) == null)
                {
                    Remover_rectangulo(rec_childs[i]);
                    // The row is dropped from the local list too, and i steps back so the row that
                    // shifted into this slot is checked.
                    rec_childs.RemoveAt(i);
                    i--;
                }    
            }

            GanttRectangleV2 current_rect;
            var index = 0;
            // Recorrer subactividades
            foreach (var child in ac.SubActivities)
            {
                current_rect = null;
                for (int j = 0; j < rec_childs.Count && current_rect == null; j++)
                {
                    if (rec_childs[j].Activity == child)
                    {
                        current_rect = rec_childs[j];
                    }
                }
                // Incremented before use, so the first subactivity gets 1.
                index++;
                if (current_rect == null)
                {
                    current_rect = new GanttRectangleV2(child) { Index = index };
                    current_rect.Activity.ProcessActivityIndex = current_rect.Index;
                    Agregar_rectangulo(current_rect);
                    current_rect.ScaleTransform = scaleTransform;
                }
                    
                if (current_rect != null)
                {
                    Panel.SetZIndex(current_rect, index); 
                    current_rect.Index = index;
                    current_rect.Activity.ProcessActivityIndex = index;
                    if (eliminaRelaciones)
                    {
                        for (var i = 0; i < child.Successors.Count; i++)
                        {
                            if (child.Successors[i].ToActivity.ParentProcess !=
                                child.Successors[i].FromActivity.ParentProcess)
                            {
                                // i steps back afterwards because the deletion takes the relation
                                // out of the Successors list being walked.
                                DeleteRelation(child.Successors[i], null, true);
                                i--;
                            }
                        }

                        for (var i = 0; i < child.Predeccessors.Count; i++)
                        {
                            if (child.Predeccessors[i].ToActivity.ParentProcess !=
                                child.Predeccessors[i].FromActivity.ParentProcess)
                            {
                                DeleteRelation(child.Predeccessors[i], null, true);
                                i--;
                            }
                        }
                    }
                }
            }

            if (topoSort)
            Project.SortedActivites = TopologicalSort();
        }
        /// <summary>
        /// Removes an activity's row, with the rows of its subactivities first when it is a
        /// process; each removal also deletes that activity's relations. With updatePanel false,
        /// selection and recompute are left to the caller, which suits batches of removals.
        /// </summary>
        public void Remover_actividad(Activity ac, bool updatePanel = true)
        {
            var rec = Buscar_actividad(ac);

            if (rec == null) return;

            // Eliminar las filas de las hijas de la actividad
            if (ac.IsProcess)
                foreach (var childq in ac.SubActivities)
                {
                    var rec2 = Buscar_actividad(childq);
                    if (rec2 != null) Remover_rectangulo(rec2);
                }

            Remover_rectangulo(rec);
            if (updatePanel)
            {
                Seleccionar_actvidad(null, false);
                Actualizar_panel();
            }
        }
        /// <summary>
        /// Main refresh, skipped entirely while LockUpdate is set. A moved project start updates
        /// DeltaCalendar; with completo, times are recomputed around Activity and the calendar may
        /// grow. Every rectangle is then repositioned while MaxY tracks the lowest bottom edge, and
        /// the selection is reapplied so the border follows its bar.
        /// </summary>
        public void Actualizar_panel(bool completo = true, Activity Activity = null)
        {
            if (LockUpdate) return;

            // Recibir nueva fecha de inicio. 
            if (Project != null)
                if (min_start != Project.ProjectStart)
                {
                    min_start = Project.ProjectStart;
                    DeltaCalendar = (int)(Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays;
                }

            if (completo)
               Acomadar_actvidades_atras(Activity);

            MaxY = 0;
            for (var i = 0; i < recs.Count; i++)
            {
                Actualizar_rectangulo(recs[i]);
                // Rows are 22 tall, so a row at Top 440 pushes MaxY to at least 462.
                MaxY = Math.Max(MaxY, recs[i].Top + 22);
            }

            SetProjectStartLine();

            CancelSelection();
            Actualizar_seleccion();
        }
        /// <summary>
        /// Repositions only the rows whose Activity.Index lies in the inclusive range, without
        /// recomputing times; (3, 5) touches rows with Index 3, 4 and 5.
        /// </summary>
        public void Actualizar_panel(int desde, int hasta)
        {
            for (var i = 0; i < recs.Count; i++)
            {
                if (recs[i].Activity.Index >= desde && recs[i].Activity.Index <= hasta)
                {
                    Actualizar_rectangulo(recs[i]);
                }
            }

            CancelSelection();
            Actualizar_seleccion();
        }
        /// <summary>
        /// Places one rectangle relative to the calendar start, redraws its arrows, and stretches
        /// its level line over the whole calendar width. With a resource filter, final non-process
        /// bars are coloured by whether they use a selected resource; without one they use the
        /// normal colour. A baseline bar for the same GlobalId is moved to the row's Top and
        /// redrawn.
        /// </summary>
        private void Actualizar_rectangulo(GanttRectangleV2 rec)
        {
            if (rec == null) return;

            var Activity = rec.Activity;

            // Actualizar el rectngulo 
            rec.UpdateRectangle(gantt_calendar.CaledarStartDate);
            
            // Actulizar las flechas del rectángulo
            rec.UpdateArrows();
            
            // Actualizar las lineas de nivel
            rec.UpdateLeveLine(selection_background.Width);

            // Pintar rectangulo de recursos seleccionados
            if (SelectedResources != null && Activity.IsFinal && !Activity.IsProcess)
            {
                // ColorRectangle(false) is the normal colour, so bars using a selected resource
                // look normal and the others get the alternate colour.
                if (Activity.HasResource(SelectedResources))
                {
                    rec.ColorRectangle(false);
                }
                else
                {
                    rec.ColorRectangle(true);
                }
            }
            else if (Activity.IsFinal && !Activity.IsProcess)
            {
                rec.ColorRectangle(false);
            }

            // Actualizar rectangulo de la línea base
            if ((BaseLineRectangles != null) && (BaseLineRectangles.ContainsKey(Activity.GlobalId)))
            {
                BaseLineRectangles[Activity.GlobalId].Top = rec.Top;
                BaseLineRectangles[Activity.GlobalId].UpdateRectangle( gantt_calendar.CaledarStartDate );
            }
        }
        /// <summary>
        /// For a process, each subactivity's row is refreshed rather than the process's own.
        /// </summary>
        public void Actualizar_actividad(Activity Activity)
        {
            if (Activity.IsProcess)
            {
                foreach (var child in Activity.SubActivities)
                {
                    Actualizar_rectangulo(Buscar_actividad(child));
                }
            }
            else
            {
                Actualizar_rectangulo(Buscar_actividad(Activity));
            }
        }

        /// <summary>
        /// Adds a row once, using canvas membership as the guard. A top-level row grows
        /// VisibleHeight by 22 and stretches the vertical lines to the new height. A final
        /// non-process activity is appended to the sorted list, so it is scheduled before the next
        /// full sort. The shared handlers are attached and the row takes the current inverse zoom.
        /// </summary>
        private void Agregar_rectangulo(GanttRectangleV2 rec)
        {
            if (cv_shed.Children.IndexOf(rec) < 0) // No está agregado
            {
                recs.Add(rec);

                if (!rec.Activity.IsSubActivity)
                {
                    VisibleHeight += 22;
                    TodayLine.Y2 = LastControlLine.Y2 = VisibleHeight;
                    ProjectStartLine.Y2 = TodayLine.Y2;
                    GridSize_Changed(null, null);
                }

                if (rec.Activity.IsFinal && !rec.Activity.IsProcess && Project.SortedActivites != null)
                    Project.SortedActivites.Add(rec.Activity);

                cv_shed.Children.Add(rec);
                
                rec.GanttMenu.SelectedOption += GanttMenu_SelectedOption;
                rec.MouseEnter += mostrarSEHandler;
                rec.MouseLeave += ocultarSEHandler;
                rec.RecF.MouseDown += iniciarRelacionHandler;
                rec.RecF.MouseUp += crearRelacionHandler;
                rec.RecS.MouseDown += iniciarRelacionHandler;
                rec.RecS.MouseUp += crearRelacionHandler;
                rec.MouseDown += recMouseHandler;
                rec.SelectedArrow += sah;
                // Configurar escala del rectangulo de la tarjeta gantt. 
                rec.ScaleTransform = scaleTransform;
            }
        }
        /// <summary>
        /// Reverses Agregar_rectangulo: a top-level row shrinks the height by 22, the row leaves
        /// the canvas, and every successor and predecessor relation is deleted without a prompt.
        /// Each loop keeps taking item 0, so it relies on DeleteRelation removing that relation
        /// from the list.
        /// </summary>
        private void Remover_rectangulo(GanttRectangleV2 rec)
        {
            if (!rec.Activity.IsSubActivity)
            {
                VisibleHeight -= 22;
                GridSize_Changed(null, null);
                TodayLine.Y2 = LastControlLine.Y2 = VisibleHeight;
                ProjectStartLine.Y2 = TodayLine.Y2;
            }

            cv_shed.Children.Remove(rec);

            // Eliminar sus relaciones 
            while (rec.Activity.Successors.Count > 0)
            {
                var rel = rec.Activity.Successors[0];
                DeleteRelation(rel, rec, true);
            }

            while (rec.Activity.Predeccessors.Count > 0)
            {
                var rel = rec.Activity.Predeccessors[0];
                DeleteRelation(rel, rec, true);
            }

            recs.Remove(rec);
        }

        /// <summary>
        /// Reruns selection with framing, so the border follows the selected bar after a layout
        /// change.
        /// </summary>
        public void Actualizar_seleccion()
        {
            if (Current_Selected_Rect != null)
                Seleccionar_actvidad(Current_Selected_Rect, true);
        }
        /// <summary>
        /// Selects the row's activity, using the parent process for a subactivity, and announces
        /// it; it does nothing without a SelectedActivity subscriber. The border is sized from
        /// real_duration, e.g. 5 days gives 110, and inset 3 across and 2 down from
        /// Current_Selected_Rect; it is parked at -500 unless frame is set and the activity is
        /// final. A null row clears Current_Selected_Rect and the band.
        /// </summary>
        public void Seleccionar_actvidad(GanttRectangleV2 New_Selected_Rect, bool frame = false, bool show_context = false)
        {
            
            if (SelectedActivity == null) return;

            if (New_Selected_Rect == null)
            {
                Current_Selected_Rect = null;
                Show_Selection_Background(null, false);
                return;
            }

            var ac = New_Selected_Rect.Activity;
            if (ac.IsSubActivity)
                ac = ac.ParentProcess;

            if (Current_Selected_Rect != null)
            {
                selection_border.Width = ac.real_duration * 22;
                
                selection_border.Left = Current_Selected_Rect.Left + 3;

                if (frame && ac.IsFinal)
                {
                    selection_border.Top = Current_Selected_Rect.Top + 2;
                }
                else
                {
                    selection_border.Top = -500;
                }
            }
            SelectedActivity(ac, show_context);
            CurrentActivity = ac;

            dg_reasignar_actividad?.SeleccionarActividad(ac);
        }

        /// <summary>
        /// Places the selection band and border on act's row. A null act or a false show only parks
        /// the band at -500 and leaves the yellow rows alone. Otherwise the yellow rows are rebuilt
        /// for every other activity in Variables.ChildSelectedActivities, with rowless ones parked
        /// at -500. act then resolves to its parent process, and Current_Selected_Rect becomes the
        /// row of its first subactivity.
        /// </summary>
        public void Show_Selection_Background( Activity act, bool show = true )
        {
            // Clear selection backgrounds
            if ( act == null || !show )
            {
                selection_background.Top = -500;

                return;
            }

            foreach (var back in Selected_Background_Rectangles)
            {
                cv_shed.Children.Remove( back );
            }

            Selected_Background_Rectangles.Clear();

            foreach (var sa in Variables.ChildSelectedActivities.FindAll( x => x != act ) )
            {
                var rc = new GanttBackground
                {
                    Fill = Brushes.Yellow,
                    Opacity = 0.3,
                    Top = ( Buscar_actividad(sa) == null ) ? -500 : ( Buscar_actividad( sa ).Top )
                };

                Selected_Background_Rectangles.Add( rc );
                cv_shed.Children.Add( rc );
                // int.MinValue keeps the yellow rows behind everything, including the selection
                // band.
                Panel.SetZIndex( rc, int.MinValue );
            }

            if ( act.IsSubActivity ) act = act.ParentProcess;

            Current_Selected_Rect = Buscar_actividad(act.FirstSubActivity);

            // Impedir que quede pegado arriba 
            if (Current_Selected_Rect !=null && double.IsNaN(Current_Selected_Rect.Top))
            {
                // A row with no Top yet is placed from its 1-based Index, e.g. Index 4 gives 66.
                Current_Selected_Rect.Top = (act.Index-1) * 22;
            }
            if ( Current_Selected_Rect != null )
            {
                selection_background.Top = Current_Selected_Rect.Top;
                selection_border.Width = act.real_duration * 22;
                selection_border.Left = Current_Selected_Rect.Left + 3;

                if ( act.IsFinal )
                {
                    selection_border.Top = Current_Selected_Rect.Top + 3;
                }
                else
                {
                    selection_border.Top = -500;
                }                
            }
        }
        
        public void Seleccionar_actvidad(Activity ac)
        {
            var rec = Buscar_actividad(ac);
            Seleccionar_actvidad(rec, true);
            dg_reasignar_actividad?.SeleccionarActividad(ac);
        }

        public void AdjustCanvasSize()
        {
            Width = gantt_calendar.Length;
        }

        #endregion

        #region Manipulador de conectores
        /// <summary>
        /// Shows the hovered row's ends, passing the activity where a drag began (null when none)
        /// and whether a drag is active.
        /// </summary>
        public void Mostrar_SE(object sender, MouseEventArgs e)
        {
            ((GanttRectangleV2)sender).ShowEnds(starter?.ParentR.Activity, starter != null);
        }
        public void Ocultar_SE(object sender, MouseEventArgs e)
        {
            // The row where the current drag began keeps its ends visible while the pointer leaves
            // it.
            if (starter == null || !starter.ParentR.Equals(sender))
                ((GanttRectangleV2)sender).HideEnds();
        }
        /// <summary>
        /// Starts a relation drag from an end connector: any move or resize mode is cancelled, both
        /// ends of the connector line are pinned at the row's start point (shifted 2 right) or end
        /// point, and the connector is remembered in starter.
        /// </summary>
        public void Iniciar_relacion(object sender, MouseButtonEventArgs e)
        {
            ActualMode = Mode.None;

            var st = (GanttConectorV2)sender;

            if (st.IsStart)
            {
                connector.X2 = connector.X1 = st.ParentR.StartPoint.X+2;
                connector.Y2 = connector.Y1 = st.ParentR.StartPoint.Y;
            }
            else
            {
                connector.X2 = connector.X1 = st.ParentR.EndPoint.X;
                connector.Y2 = connector.Y1 = st.ParentR.EndPoint.Y;
            }

            connector.Visibility = Visibility.Visible;
            starter = st;
            if (starter == null || !starter.ParentR.Equals(sender))
                starter.ParentR.HideEnds();
            selection_border.ToolTipDuration.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Ends a relation drag by hiding the line and the row ends and restoring the cursor; with
        /// no drag active it does nothing.
        /// </summary>
        public void Detener_relacion(object sender, MouseEventArgs e)
        {
            if (starter != null)
            {
                connector.Visibility = Visibility.Hidden;
                starter.ParentR.HideEnds();
                Mouse.OverrideCursor = null;
                starter = null;
            }
        }
        /// <summary>
        /// Completes a drag on a second connector. The pair of ends picks the type and the
        /// activities: finish to start is FS, start to finish SF, start to start SS, finish to
        /// finish FF. A start end uses the first subactivity and a finish end the last. Between
        /// subactivities, a leader relation gets one child relation per child pair. The relation is
        /// refused on a cycle, confirmed by the user when a continuous process closes a loop, and
        /// otherwise drawn and scheduled.
        /// </summary>
        public void Crear_relacion(object sender, MouseEventArgs e)
        {
            if (starter != null)
            {
                var cn2 = (GanttConectorV2)sender;

                Relation rel;
                var result = false;
                // Allowed only between activities of different parent processes or between two
                // top-level activities; two rows of the same process produce nothing.
                if ((starter.ParentR.Activity.ParentProcess != cn2.ParentR.Activity.ParentProcess) || ((starter.ParentR.Activity.ParentProcess == null) && (cn2.ParentR.Activity.ParentProcess == null)))
                {
                    result = true;
                }

                if (result)
                {
                    Activity act1=null, act2 = null;
                    Relation.RType type = Relation.RType.FS;

                    if (!starter.IsStart && cn2.IsStart)
                    {
                        act1 = starter.ParentR.Activity.LastSubActivity;
                        act2 = cn2.ParentR.Activity.FirstSubActivity;
                        type = Relation.RType.FS;
                    }
                    else if (starter.IsStart && !cn2.IsStart)
                    {
                        act1 = starter.ParentR.Activity.FirstSubActivity;
                        act2 = cn2.ParentR.Activity.LastSubActivity;
                        type = Relation.RType.SF;
                    }
                    else if (starter.IsStart && cn2.IsStart)
                    {
                        act1 = starter.ParentR.Activity.FirstSubActivity;
                        act2 = cn2.ParentR.Activity.FirstSubActivity;
                        type = Relation.RType.SS;
                    }
                    else if (!starter.IsStart && !cn2.IsStart)
                    {
                        act1 = starter.ParentR.Activity.LastSubActivity;
                        act2 = cn2.ParentR.Activity.LastSubActivity;
                        type = Relation.RType.FF;
                    }

                    // An end joined to the same activity creates nothing.
                    if (act1 == act2)
                    {
                        return;
                    }

                    // New relations start with both lag values at 0.
                    rel = new Relation(act1, act2, type, 0, 0);

                    var lup = LockUpdate;
                    LockUpdate = true;

                    rel.FromSubActivity = starter.ParentR.Index; 
                    rel.ToSubActivity = cn2.ParentR.Index;

                    var first = rel;
                    // Replicar relaciones en los subprocesos
                    if (rel.FromActivity.IsSubActivity && rel.ToActivity.IsSubActivity)
                    {
                        var index1 = starter.ParentR.Index;
                        var index2 = cn2.ParentR.Index;
                        var child1 = rel.FromActivity.ParentProcess.SubActivities.Find(rel.FromActivity);
                        var child2 = rel.ToActivity.ParentProcess.SubActivities.Find(rel.ToActivity);
                        rel.SetAsLeader();
                        first = null;
                        while (child1 != null &&
                               child2 != null)
                        {
                            var crel = new Relation(child1.Value, child2.Value, rel.Type, 0, 0);
                            if (first == null) first = crel;
                            crel.SetName(index1, index2, rel);
                            rel.AddToGroup(crel);
                            child1 = child1.Next;
                            child2 = child2.Next;
                            index1++; index2++;
                        }
                    }
                    // The arrow always runs from the source row's end point to the target row's
                    // start point, whatever the type; its relation is the first child relation
                    // when there is a group.
                    var arrow = new GanttArrow(starter.ParentR.EndPoint, cn2.ParentR.StartPoint, first);

                    // Actualizar el orden topológico
                    var ts = TopologicalSort();
                    var addArrow = true;
                    if (ts == null)
                    {
                        MessageBox.Show(pu_propiedades_conector, Lanravio.Properties.Resources.Dialog_Error_Creating_Relationship_Text_1, Lanravio.Properties.Resources.Dialog_Error_Creating_Relationship_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                        SelectedArrow = arrow;
                        DeleteRelation(arrow, null);
                        addArrow = false;
                    }
                    else if (Project.CoarseTopologicalSort() == null && Solve_Loop(act1, act2) &&
                             ActivitiesInLoop.Find(x => x != null && x.IsProcess && x.Continuous) != null)
                    {
                        connector.Visibility = Visibility.Hidden;
                        var q = Lanravio.Properties.Resources.Dialog_Loop_Text_1;
                        q += "\n\n" + Lanravio.Properties.Resources.Dialog_Loop_Text_2;
                        q += "\n\n" + Lanravio.Properties.Resources.Dialog_Loop_Text_3;
                        q += "\n\n" + Lanravio.Properties.Resources.Do_you_want_to_proceed;
                        if (MessageBox.Show(pu_propiedades_conector, q, Lanravio.Properties.Resources.Dialog_Loop_Cap,
                                MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                            MessageBoxResult.No)
                        {
                            SelectedArrow = arrow;
                            DeleteRelation(arrow, null);
                            addArrow = false;
                        }
                        else
                        {
                            // The modal dialog pumps messages, so the drag may have ended
                            // meanwhile; in that case the relation is dropped.
                            if (starter == null)
                            {
                                DeleteRelation(arrow, null);
                                Detener_relacion(null, null);
                                return;
                            }
                            Variables.Processing = true;
                            for (var i = 0; i < ActivitiesInLoop.Count; i++)
                            {
                                if (ActivitiesInLoop[i] != null && ActivitiesInLoop[i].IsProcess)
                                {
                                    // Accepting the loop turns Continuous off on every process in
                                    // it.
                                    ActivitiesInLoop[i].Continuous = false;
                                }
                            }
                            Variables.Processing = false;
                        }
                    }

                    if (addArrow)
                    {
                        Arrows.Add(arrow);
                        Project.SortedActivites = ts;

                        starter.ParentR.AddOutConnector(arrow);
                        cn2.ParentR.InConnectors.Add(arrow);

                        // LockUpdate is forced off so the recompute actually runs, then the
                        // caller's value is put back.
                        LockUpdate = false;
                        Actualizar_panel(true, rel.ToActivity);
                        LockUpdate = lup;

                        SelectedActivity(null, false);

                        rel.ToActivity.RaiseUpdate();
                        cv_shed.Children.Add(arrow);
                    }
                }

                Detener_relacion(null, null);
                starter = null;
            }
        }
        /// <summary>
        /// Collects the parent processes that a new relation from FromActiviy to ToActivity would
        /// close into a loop. PathLoop is seeded with ToActivity's process, and the search runs
        /// only when FromActiviy has predecessors. Every process left on PathLoop is merged into
        /// ActivitiesInLoop without duplicates.
        /// </summary>
        public bool Solve_Loop(Activity FromActiviy, Activity ToActivity)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            ActivitiesInLoop = new List<Activity>();
            PathLoop = new List<Activity>();
            PathLoop.Add(ToActivity.ParentProcess);
            SalirBucle = false;
            if (FromActiviy.Predeccessors.Count > 0)
            {
                ComputeActivitiesInLoop(ToActivity, FromActiviy);
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Arrow;

            for (var i = 0; i < PathLoop.Count; i++)
            {
                if (!ActivitiesInLoop.Contains(PathLoop[i]))
                {
                    ActivitiesInLoop.Add(PathLoop[i]);
                }
            }

            if (ActivitiesInLoop.Count > 0) return true;
            else return false;
        }
        /// <summary>
        /// Depth-first walk over successors from toact. Successors in toact's own process and
        /// processes that aren't Continuous are skipped. Reaching fromact's parent process records
        /// it and sets SalirBucle, which unwinds the whole search. Otherwise the successor's
        /// process is pushed, searched, and popped again unless the search stopped, so PathLoop
        /// keeps the path that was found.
        /// </summary>
        public void ComputeActivitiesInLoop(Activity toact, Activity fromact)
        {
            foreach (var pres in toact.Successors)
            {
                if (SalirBucle)
                {
                    return;
                }
                var bps=pres.ToActivity.ParentProcess;
                if (bps != null && toact.ParentProcess != null && bps== toact.ParentProcess)
                    continue;
                if (bps != null) if (!bps.Continuous) continue;
                {
                    if (bps == fromact.ParentProcess)
                    {
                        if (!PathLoop.Contains(bps))
                            PathLoop.Add(bps);
                        SalirBucle = true;
                        return;
                    }
                }
                if (!PathLoop.Contains(pres.ToActivity.ParentProcess))
                    PathLoop.Add(pres.ToActivity.ParentProcess);
                ComputeActivitiesInLoop(pres.ToActivity, fromact);
                if (PathLoop.Count > 0 && !SalirBucle)
                    PathLoop.RemoveAt(PathLoop.Count - 1);
            }
        }
        /// <summary>
        /// Draws an existing relation, e.g. while loading, between the first-subactivity rows of
        /// both ends; the type picks which row ends the arrow joins. For subactivities, child
        /// relations are reused from Project.SubRelations when one has the same from and to pair,
        /// otherwise made with the leader's progress values. With checkLoop false the stored sort
        /// is reused unchecked, and a null sort discards the arrow with a sound. It returns whether
        /// the arrow was kept.
        /// </summary>
        public bool Crear_relacion(Relation rel, bool checkLoop = false)
        {
            GanttConectorV2 fr = null, to = null;

            var fr_rec = Buscar_actividad(rel.FromActivity.FirstSubActivity);
            var to_rec = Buscar_actividad(rel.ToActivity.FirstSubActivity);

            if (fr_rec == null || to_rec == null) return false;

            if (rel.Type == Relation.RType.FF)
            {
                fr = fr_rec.RecF;
                to = to_rec.RecF;
            }
            else if (rel.Type == Relation.RType.FS)
            {
                fr = fr_rec.RecF;
                to = to_rec.RecS;
            }
            else if (rel.Type == Relation.RType.SF)
            {
                fr = fr_rec.RecS;
                to = to_rec.RecF;
            }
            else if (rel.Type == Relation.RType.SS)
            {
                fr = fr_rec.RecS;
                to = to_rec.RecS;
            }

            var lup = LockUpdate;
            LockUpdate = true;

            var first = rel;

            // Paso 1. 
            // Si son actividades secundarias, crear relaciones en los subprocesos. 
            if (rel.FromActivity.IsSubActivity && rel.ToActivity.IsSubActivity)
            {
                var index1 = fr.ParentR.Index;
                var index2 = to.ParentR.Index;
                var child1 = rel.FromActivity.ParentProcess.SubActivities.Find(rel.FromActivity);
                var child2 = rel.ToActivity.ParentProcess.SubActivities.Find(rel.ToActivity);
                rel.SetAsLeader();
                first = null;
                while (child1 != null && child2 != null)
                {
                    Relation crel = null;

                    // Buscar en las relaciones de subactividades. 
                    if (Project.SubRelations != null)
                    {
                        if (Project.SubRelations.ContainsKey(rel))
                        {
                            var li = Project.SubRelations[rel];
                            for (var i = 0; i < li.Count && crel == null; i++)
                            {
                                if (li[i].FromActivity == child1.Value && li[i].ToActivity == child2.Value)
                                {
                                    crel = li[i];
                                }
                            }
                        }
                    }

                    if (crel == null)
                    {
                        crel = new Relation(child1.Value, child2.Value, rel.Type, rel.progressFromActivity, rel.progressToActivity);
                    }

                    if (first == null) first = crel;

                    crel.SetName(index1, index2, rel);
                    rel.AddToGroup( crel );
                    child1 = child1.Next;
                    child2 = child2.Next;
                    index1++; index2++;
                }
            }

            // Paso 2. 
            // Crear la flecha y los rectangulos. 
            var arrow = new GanttArrow(fr.ParentR.EndPoint, to.ParentR.StartPoint, first);

            // Paso 3. 
            // Ordenar actividades. Verificar solo si es necesario. 
            var st = checkLoop ? TopologicalSort() : Project.SortedActivites;

            if (st == null)
            {
                SystemSounds.Exclamation.Play();
                SelectedArrow = arrow;
                DeleteRelation(arrow, null);
            }
            else
            {
                fr.ParentR.AddOutConnector(arrow, false);
                to.ParentR.InConnectors.Add(arrow);
                cv_shed.Children.Add(arrow);
                Arrows.Add(arrow);
                Project.SortedActivites = st;
            }

            LockUpdate = lup;

            return st != null;
        }
        /// <summary>
        /// Loads a relation into the properties window. The type index map SS 0, SF 1, FS 2, FF 3
        /// must match Cb_relation_type_SelectionChanged and both GetSelected methods. The link list
        /// shows the leader's whole group; with Leader true, the leader itself is selected and
        /// bound. It returns the relation shown.
        /// </summary>
        public Relation Seleccionar_relacion(Relation Relation, bool Leader = false)
        {
            if (Relation == null) return null;

            Relation Selected;

            var indexrtype = 0;
            switch (Relation.Type)
            {
                case Relation.RType.SS:
                    indexrtype = 0;
                    break;
                case Relation.RType.SF:
                    indexrtype = 1;
                    break;
                case Relation.RType.FS:
                    indexrtype = 2;
                    break;
                case Relation.RType.FF:
                    indexrtype = 3;
                    break;
            }

            pu_propiedades_conector.cb_link.ItemsSource = Relation.GroupLeader.RelationGroup;
            if(Leader)
            {
                Selected = Relation.GroupLeader;
                pu_propiedades_conector.cb_link.SelectedItem = Relation.GroupLeader;
                pu_propiedades_conector.DataContext = Relation.GroupLeader;
            }
            else
            {
                Selected = Relation;
                pu_propiedades_conector.cb_link.SelectedItem = Relation;
                pu_propiedades_conector.DataContext = Relation;
            }

            pu_propiedades_conector.cb_relation_type.SelectedIndex = indexrtype;
            pu_propiedades_conector.Mostrar();

            return Selected;
        }
        /// <summary>
        /// Selecting the arrow already selected re-shows the window and resyncs the type combo
        /// while LockUpdate is held, so the change handler only refreshes the dialog. A new arrow
        /// becomes SelectedArrow, shows its group leader and is announced. ShowContextMenu is
        /// cleared even when Arrow is null.
        /// </summary>
        public void Seleccionar_relacion(GanttArrow Arrow, GanttRectangleV2 Rectangle) 
        {
            if (SelectedArrow != null && Arrow != null)
            {
                SelectedArrow.Unselect();
            }

            ShowContextMenu = false;
            if (Arrow == null) return;

            Arrow.Select();
            // Mostrar propiedades
            var lcurrent = LockUpdate;

            if (SelectedArrow == Arrow)
            {
                LockUpdate = true;
                if (GetSelectedRelationType() != Arrow.Relation.Type)
                {
                    pu_propiedades_conector.cb_relation_type.SelectedIndex = GetSelectedRelationIndex();
                }
                pu_propiedades_conector.Mostrar();
                LockUpdate = lcurrent;
            }
            else
            {
                SelectedArrow = Arrow;
                lcurrent = LockUpdate;
                LockUpdate = true;
                var erel = Seleccionar_relacion(Arrow.Relation, true);
                LockUpdate = lcurrent;
                SelectedRelationChanged(erel);
            }
        }
        /// <summary>
        /// The getter reads SelectedArrow's relation. The setter finds the first arrow sharing the
        /// value's group leader, selects it (which shows the leader), then shows value itself; a
        /// null value or no matching arrow changes nothing.
        /// </summary>
        public Relation SelectedRelation
        {
            get
            {
                return SelectedArrow?.Relation;
            }
            set
            {
                if (value == null) return;

                GanttArrow sa = null;

                for (var i = 0; i < Arrows.Count && sa == null; i++)
                {
                    if (Arrows[i].Relation.GroupLeader == value.GroupLeader)
                    {
                        sa = Arrows[i];
                    }
                }

                if (sa != null)
                {
                    
                    Seleccionar_relacion(sa, null);
                    Seleccionar_relacion(value, false);
                }
            }
        }
        
        /// <summary>
        /// Applies the chosen type to the relation selected in the link list, or to SelectedArrow's
        /// relation when the list has no source. The change happens only when LockUpdate was off on
        /// entry, so code that sets the index under the lock only refreshes the dialog. The refresh
        /// repositions rows without recomputing times, and the DataContext is reset to null first
        /// so the bindings re-read.
        /// </summary>
        private void Cb_relation_type_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var rtype = Relation.RType.FS;
            switch ((sender as ComboBox).SelectedIndex)
            {
                case 0:
                    rtype = Relation.RType.SS;
                    break;
                case 1:
                    rtype = Relation.RType.SF;
                    break;
                case 2:
                    rtype = Relation.RType.FS;
                    break;
                case 3:
                    rtype = Relation.RType.FF;
                    break;
            }
            var lupdate = LockUpdate;
            LockUpdate = true;
            Relation current;

            if (pu_propiedades_conector.cb_link.ItemsSource == null)
            {
                current = SelectedArrow.Relation;
            }
            else
            {
                current = (Relation)pu_propiedades_conector.cb_link.SelectedItem;
            }
            if (current.Type != rtype && lupdate == false)
            {
                LockUpdate = lupdate;
                current.Type = rtype;
                Actualizar_panel(false);
                SelectedActivity(null, false);
            }
            else
            {
                LockUpdate = lupdate;
            }
            // Refresh dialog.

            pu_propiedades_conector.DataContext = null;
            pu_propiedades_conector.DataContext = current;
        }
        private void Cb_link_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Choosing a group member shows that member itself rather than the leader, and
            // announces it.
            var current = (Relation)pu_propiedades_conector.cb_link.SelectedValue;
            var erel = Seleccionar_relacion(current, false);
            SelectedRelationChanged(erel);
        }

        private Relation.RType GetSelectedRelationType()
        {
            // An index of -1 or anything unmapped falls back to FS.
            var rtype = Relation.RType.FS;
            switch (pu_propiedades_conector.cb_relation_type.SelectedIndex)
            {
                case 0:
                    rtype = Relation.RType.SS;
                    break;
                case 1:
                    rtype = Relation.RType.SF;
                    break;
                case 2:
                    rtype = Relation.RType.FS;
                    break;
                case 3:
                    rtype = Relation.RType.FF;
                    break;
            }
            return rtype;
        }
        private int GetSelectedRelationIndex()
        {
            var S = 0;
            switch ( SelectedArrow.Relation.Type  )
            {
                case Relation.RType.SS:
                    S = 0;
                    break;
                case Relation.RType.SF:
                    S = 1;
                    break;
                case Relation.RType.FS:
                    S = 2;
                    break;
                case Relation.RType.FF:
                    S = 3;
                    break;
            }
            return S;
        }

        #endregion

        #region Modificar relaciones con el menu de contexto
        /// <summary>
        /// Handles a row's context menu. The target is the given activity, else the selected row's,
        /// else CurrentActivity, and non-final activities are ignored. UserStarDate clears the
        /// forced start: on the parent process for a subactivity, or on the activity and its first
        /// subactivity otherwise. Overconsumption, or the enum's default value, opens the reassign
        /// dialog.
        /// </summary>
        public void GanttMenu_SelectedOption(Activity Activity, GanttMenu.GanttMenuOptions GanttMenuOption)
        {
            if (Activity == null && Current_Selected_Rect != null)
            {
                Activity = Current_Selected_Rect.Activity;
            }

            if (Activity == null)
            {
                Activity = CurrentActivity;
            }

            if (Activity == null || !Activity.IsFinal) 
                return;

            if (GanttMenuOption == GanttMenu.GanttMenuOptions.UserStarDate)
            {
                if (Activity.IsSubActivity)
                {
                    Activity.ParentProcess.ForcedStart = null;
                }
                else
                {
                    Activity.ForcedStart = null;
                    Activity.FirstSubActivity.forcedStart = null;
                }
            }
            else if (GanttMenuOption == GanttMenu.GanttMenuOptions.ActivityOverconsuption || GanttMenuOption == default(GanttMenu.GanttMenuOptions))
            {
                Seleccionar_actvidad(Activity);
                dg_reasignar_actividad.Mostrar(Activity);
            }
        }

        #endregion

        #region Selecionar relaciones

        /// <summary>
        /// Recomputes the schedule through Project.ComputeTimes and grows or redraws the calendar
        /// when the result no longer fits. LockUpdate is held for the duration, so refreshes
        /// re-entered meanwhile return early; it is left false afterwards rather than restored.
        /// With no rows, or while locked, nothing happens.
        /// </summary>
        public void Acomadar_actvidades_atras(Activity ChangedActivity = null)
        {
            if (recs.Count == 0 || LockUpdate) return;

            // Bloquear control de actualizaciones
            LockUpdate = true;

            // Calcular tiempos en función de la red y dibujar
            max_finish = Project.ComputeTimes(ChangedActivity);

            if (ChangedActivity is ActivityNode actn)
            {
                actn.UpdateFinishDate();
            }

            // Actualizar intervalo del calendario. 
            if (max_finish > gantt_calendar.CaledarFinishDate || Project.ProjectStart < gantt_calendar.CaledarStartDate)
            {
                UpdateCalendarSize();
            }

            LockUpdate = false;
        }


        #region Topological sorting

        /// <summary>
        /// Depth-first topological sort with marks 0 for unvisited, 1 for on the current path and 2
        /// for done. Each row's marks and floats are reset first, and only final non-process
        /// activities seed the search, but Visit follows successors into any activity. The result
        /// lists predecessors before successors, and null means a cycle. Example: for A → B, B
        /// finishes first and gets int.MaxValue, then A is inserted in front with int.MaxValue - 1,
        /// giving [A, B]. No rows gives an empty list.
        /// </summary>
        public List<Activity> TopologicalSort()
        {
            var Sorted = new List<Activity>();
            var Pending = new List<Activity>();

            TopologicalIndex = int.MaxValue;
            
            // Pasar todos los marcadores a 0 
            for (var i = recs.Count - 1; i >= 0; i--)
            {
                var child = recs[i].Activity;
                child.Mark = 0;
                child.TopologicalIndex = 0;
                child.StartingFloat = child.FinishingFloat = null;
                child.InternalFloat = null;

                if (child.IsFinal && !child.IsProcess) Pending.Add(child);
            }

            if (Pending.Count > 0)
            {
                var i = 0;

                // After each visit the first pending activity still unmarked is searched for; -1
                // means all are done.
                while (i >= 0)
                {

                    if (!Visit(Pending[i], Sorted))
                        return null;

                    i = -1;
                    for (var j = 0; j < Pending.Count && i < 0; j++)
                    {
                        if (Pending[j].Mark == 0)
                        {
                            i = j;
                        }
                    }
                }

            }

            return Sorted;
        }
        /// <summary>
        /// A mark of 1 means the activity is already on the current path, so reaching it again is a
        /// cycle. Once a successor reports a cycle, &amp;&amp; skips the rest, but the activity is
        /// still marked 2 and inserted before the false result reaches TopologicalSort.
        /// </summary>
        private bool Visit(Activity Activity, List<Activity> Sorted)
        {
            var cycle = true;

            if (Activity.Mark == 1)
            {
                return false;
            }

            if (Activity.Mark == 0)
            {

                Activity.Mark = 1;

                for (var i = 0; i < Activity.Successors.Count; i++)
                {
                    cycle = cycle && Visit(Activity.Successors[i].ToActivity, Sorted);
                }

                Activity.Mark = 2;
                Sorted.Insert(0, Activity);
                Activity.TopologicalIndex = TopologicalIndex;
                TopologicalIndex--;
            }

            return cycle;
        }

        #endregion

        #endregion

        #region ScrollManager 

        /// <summary>
        /// Snapshot of the host scroll viewer's size and the calendar header height, taken by
        /// SetDimnesions.
        /// </summary>
        private double PanelHeight;
        private double PanelWidth;
        private double PanelTop;
        /// <summary>
        /// Width in units of the edge band that starts auto-scroll, and the default scroll step.
        /// </summary>
        private const double delta_move = 20;
        private ScrollViewer ParentScrollViewer;

        #endregion

        /// <summary>
        /// This control's copy of the host's horizontal scroll offset; AddHorizontalDeltaScroll
        /// resyncs it after the user scrolls.
        /// </summary>
        private double horizontalOffset;

        /// <summary>
        /// While an edge direction is set, each tick scrolls one step and holds LockUpdate true;
        /// otherwise it sets LockUpdate false, clearing any lock left in place. Ticks do nothing
        /// while Variables.IFC_Play4D is set.
        /// </summary>
        private void DesplazarScroll(object sender, EventArgs e)
        {
            if (Variables.IFC_Play4D) return;

            if (ActualDirecction != Direcction.None)
            {
                MoveViewPort(ActualDirecction);
                LockUpdate = true;
            }
            else
            {
                LockUpdate = false;
            }
        }
        /// <summary>
        /// During a relation drag the line follows the pointer and the pointer's distance from the
        /// viewer edges sets the auto-scroll direction. In move mode the border snaps to the day
        /// column under the pointer and shows that date; in resize mode its width snaps to whole
        /// days and shows the duration.
        /// </summary>
        private void Cv_shed_MouseMove(object sender, MouseEventArgs e)
        {
            if (starter != null)
            {
                var p = e.GetPosition(cv_shed);

                if (starter != null)
                {
                    // Calcular el vector de la línea
                    var vx = connector.X1 - p.X;
                    var vy = connector.Y1 - p.Y;

                    // Módulo 
                    var vm = Math.Sqrt(vx * vx + vy * vy);

                    if (vm == 0 || double.IsNaN(vm)) return;

                    // The tip stays 5 units short of the pointer along the line: start (100,50)
                    // and pointer (200,50) give vx -100, vm 100, so X2 = 195.
                    connector.Y2 = p.Y + 5 * vy / vm;
                    connector.X2 = p.X + 5 * vx / vm; 

                    if (Mouse.OverrideCursor != Cursors.Pen)
                        Mouse.OverrideCursor = Cursors.Pen;
                }

                p = e.GetPosition(ParentScrollViewer);

                ActualDirecction = Direcction.None;

                // Right and left bands are 20 units wide, the bottom band 40 inside the viewer,
                // and the top band 20 below the header; they are checked in that order.
                if ((PanelWidth - p.X < delta_move))
                {
                    ActualDirecction = Direcction.Right;
                }
                else if (p.X < delta_move)
                {
                    ActualDirecction = Direcction.Left;
                }
                else if (PanelHeight - p.Y < 40 && p.Y < PanelHeight)
                {
                    ActualDirecction = Direcction.Down;
                }
                else if (p.Y - PanelTop < delta_move && p.Y > PanelTop)
                {
                    ActualDirecction = Direcction.Up;
                }
            }

            if (ActualMode == Mode.Traslate)
            {
                var p = e.GetPosition(cv_shed);
                // Whole columns under the pointer: x 250 gives t 11, so the border's Left is 245
                // and the tooltip shows calendar start plus 11 days.
                var t = (int)p.X / 22;
                Current_Selected_Rect.RecS.Visibility = Visibility.Hidden;
                Current_Selected_Rect.RecF.Visibility = Visibility.Hidden;

                selection_border.Left = (t * 22) +3;

                selection_border.Show();

                selection_border.ToolTipDuration.Text = gantt_calendar.CaledarStartDate.AddDays(t).ToString("yyyy-MM-dd");
            }
            else if (ActualMode == Mode.Resize)
            {
                var p = e.GetPosition(cv_shed);
                var np = ((int)(p.X - selection_border.Left ) / 22) * 22;
                // The snapped width minus the extra days (real_duration - Duration): pointer 127
                // right of the border gives np 110, and with real 7 and Duration 5, t = 5 - 2 = 3.
                var t = (int)(np / 22d) - (CurrentActivity.real_duration - CurrentActivity.Duration);
                selection_border.Width = np;
                selection_border.Show();
                if (t < 1) return;

                Panel.SetZIndex(selection_border.ToolTipDuration, int.MaxValue);
                if (!CurrentActivity.IsProcess)
                {
                    selection_border.ToolTipDuration.Text = t.ToString() + " " + Lanravio.Properties.Resources.Work_days;
                }
                else
                {
                    // A process shows repeats times days, e.g. 2 x 3 = 6.
                    selection_border.ToolTipDuration.Text = CurrentActivity.Repeats + " x " + t + " = " + (t * CurrentActivity.Repeats) + " " + Lanravio.Properties.Resources.Work_days;
                }
            }

        }
        /// <summary>
        /// Leaving the canvas cancels edge scrolling and any move or resize in progress.
        /// </summary>
        private void Cv_shed_MouseLeave(object sender, MouseEventArgs e)
        {
            ActualDirecction = Direcction.None;
            ActualMode = Mode.None;
        }

        /// <summary>
        /// Listens to each row's mouse down and to the canvas mouse up, and does nothing during a
        /// relation drag. A double click selects the row when the border is parked and hides it
        /// otherwise. Pressing a final row starts a move. A release commits the pending move or
        /// resize to the selected activity, or its process, unless LockUpdate is held, and then
        /// hides the border.
        /// </summary>
        private void Rec_Mouse(object sender, MouseButtonEventArgs e)
        {
            if (starter != null) return;

            if (e.ClickCount == 2)
            {
                if (selection_border.Top < 0)
                {
                    Seleccionar_actvidad((GanttRectangleV2)sender, true);
                }
                else
                {
                    CancelSelection();
                }
                ActualMode = Mode.None;
                return;
            }

            if (e.ButtonState == MouseButtonState.Pressed)
            {
                if (((GanttRectangleV2)sender).Activity.IsFinal == false) return;
                Mouse.OverrideCursor = Cursors.ScrollAll;
                ActualMode = Mode.Traslate;
                Ocultar_SE(sender, null);
                Seleccionar_actvidad((GanttRectangleV2)sender, true);

                return;
            }

            if (e.ButtonState == MouseButtonState.Released)
            {
                Mouse.OverrideCursor = null;

                if (Current_Selected_Rect == null || ActualMode == Mode.None) return;
                if (LockUpdate) return;

                var ac = Current_Selected_Rect.Activity;
                if (ac.IsSubActivity) 
                    ac = ac.ParentProcess; // el proceso
                
                // Resize 
                if (ActualMode == Mode.Resize)
                {
                    var np = (int)(selection_border.Width / 22);
                    var d = CurrentActivity.real_duration - CurrentActivity.Duration;
                    // Border width in whole days plus one, minus the extra days: width 110 with no
                    // extra gives 5 + 1 - 0 = 6, and the result is never below 1.
                    var t = np + 1 - d;
                    
                    ac.Duration = Math.Max(t, 1);
                }
                else if (ActualMode == Mode.Traslate)
                {
                    // Whole days the border moved, rounded up: row Left 220 and border Left 289
                    // give (289 - 223) / 22 = 3, so the activity moves 3 days.
                    var delta = (int)Math.Ceiling((selection_border.Left - Current_Selected_Rect.Left - 3) / 22);
                    ac.MoveActivity( delta );
                }

                ActualMode = Mode.None;
                selection_border.ToolTipDuration.Text = "";
                CancelSelection();
            }
        }
        /// <summary>
        /// Maps a click to a row by its 1-based Index: y 50 gives 50 / 22 + 1 = 3. A left click
        /// selects that row; a right click opens the context for the current selection, unless an
        /// arrow selection cleared ShowContextMenu, in which case it only re-arms it. A right click
        /// off every row announces null with the context flag.
        /// </summary>
        private void Cv_shed_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ignored during a move or resize, and when the click came from an end connector.
            if (ActualMode != Mode.None || (e.Source is GanttConectorV2)) return;

            if (e.ChangedButton == MouseButton.Left && Variables.IsRelationshipSelection)
            {
                Variables.IsRelationshipSelection = false;
                return;
            }
            
            var p = e.GetPosition(cv_shed);
            var index = (int)p.Y / 22 + 1;
            var processed = false; 
            for (var i = 0; i < recs.Count; i++)
            {
                if (recs[i].Activity.Index == index)
                {
                    if (e.ChangedButton == MouseButton.Right)
                    {
                        if (ShowContextMenu)
                            Seleccionar_actvidad(Current_Selected_Rect, true, true);
                        else
                        {
                            ShowContextMenu = true;
                        }
                    }
                    else if (e.ChangedButton == MouseButton.Left)
                    {
                        Seleccionar_actvidad(recs[i], true);
                    }
                    processed = true;
                    break;
                }
            }

            if (!processed && e.ChangedButton == MouseButton.Right)
            {
                SelectedActivity(null, true);
            }
        }
        /// <summary>
        /// Pressing the border's expander switches the drag to resizing.
        /// </summary>
        private void Expander_Mouse(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                Mouse.OverrideCursor = Cursors.ScrollWE;
                ActualMode = Mode.Resize;
            }
        }

        private enum Mode
        {
            None,
            Traslate,
            Resize
        }

        /// <summary>
        /// Closes the relation dialog and stops the scroll timer when the control is discarded.
        /// </summary>
        public void Cerrar()
        {
            pu_propiedades_conector.Close();
            ScrollTimer.Stop();
        }

        /// <summary>
        /// Takes the activity's arrows off the canvas and detaches their relations through the from
        /// side, then for a process removes its child rows along with their relations. The activity
        /// must have a row.
        /// </summary>
        public void DeleteAllRelations(Activity Activity)
        {
            var rec = Buscar_actividad(Activity);
            Relation asoc;

            for (var i = 0; i < rec.OutConnectors.Count; i++)
            {
                asoc = rec.OutConnectors[i].Relation;
                asoc.FromActivity.RemoveSuccesor(asoc);

                cv_shed.Children.Remove(rec.OutConnectors[i]);
            }

            for (var i = 0; i < rec.InConnectors.Count; i++)
            {
                asoc = rec.InConnectors[i].Relation;
                asoc.FromActivity.RemoveSuccesor(asoc);

                cv_shed.Children.Remove(rec.InConnectors[i]);
            }

            if (Activity.IsProcess)
                foreach (var childq in Activity.SubActivities)
                {
                    rec = Buscar_actividad(childq);
                    if (rec != null) Remover_rectangulo(rec);
                }
        }
        /// <summary>
        /// Vertical line at whole days from the calendar start times 22, e.g. 40 days gives x 880;
        /// its bottom follows VisibleHeight.
        /// </summary>
        public void SetTodayLine(DateTime Date)
        {
            var p = (int)(Date - gantt_calendar.CaledarStartDate).TotalDays;
            TodayLine.X1 = p * 22;
            TodayLine.Y1 = 0;
            TodayLine.X2 = p * 22;
            TodayLine.Stroke = Brushes.Red;
            TodayLine.StrokeThickness = 3;
            TodayLine.ToolTip = Lanravio.Properties.Resources.Today;
        }
        /// <summary>
        /// Same layout as the today line, at the project start; it does nothing without a project.
        /// </summary>
        public void SetProjectStartLine()
        {
            if (Project == null) return;

            var p = (int)(Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays;
            ProjectStartLine.X1 = p * 22;
            ProjectStartLine.Y1 = 0;
            ProjectStartLine.X2 = p * 22;
            ProjectStartLine.Stroke = Brushes.Orange;
            ProjectStartLine.StrokeThickness = 3;
            ProjectStartLine.ToolTip = Lanravio.Properties.Resources.Start_Project;
        }
        /// <summary>
        /// Places the dashed line at the end of the latest control day, 1 unit in: 10 days after
        /// the calendar start gives (10 + 1) × 22 + 1 = 243. On equal dates the first control keeps
        /// the label, and a project must be bound.
        /// </summary>
        public void SetLastControlLine()
        {
            // Encontrar la máxima fecha de control
            var fecha = DateTime.MinValue;
            var nombre = "";
            for (var i = 0; i < Project.Controls.Count; i++)
            {
                if (Project.Controls[i].Date > fecha)
                {
                    fecha = Project.Controls[i].Date;
                    nombre = Project.Controls[i].Name;
                }
            }

            if (fecha != DateTime.MinValue)
            {
                var p = (int)(fecha - gantt_calendar.CaledarStartDate).TotalDays + 1;
                LastControlLine.X1 = p * 22 + 1;
                LastControlLine.Y1 = 0;
                LastControlLine.X2 = p * 22 + 1;
                LastControlLine.Visibility = Visibility.Visible;
                LastControlLine.ToolTip = Lanravio.Properties.Resources.Last_Control + " (" + nombre + ") - " + fecha.ToShortDateString();
            }
            else
            {
                LastControlLine.Visibility = Visibility.Hidden;
            }

            LastControlLine.UpdateLayout();

        }

        /// <summary>
        /// Removes every row, with its relations, when a project is bound, then sweeps any
        /// GanttArrow still on the canvas, hides both dialogs and the baseline.
        /// </summary>
        public void Desvincular()
        {
            if (Project != null)
                while (recs.Count > 0)
                    Remover_rectangulo(recs[0]);

            for (var i = 0; i < cv_shed.Children.Count; i++)
            {
                if (cv_shed.Children[i] is GanttArrow)
                {
                    cv_shed.Children.RemoveAt(i);
                    i--;
                }
            }

            pu_propiedades_conector.Ocultar();
            dg_reasignar_actividad.Ocultar();
            HiddeBaseLine();
        }

        public double GoToProjectStart()
        {
            // Leaves 88 units, four day columns, left of the project start: DeltaCalendar 30 at
            // scale 1 gives 572.
            horizontalOffset = ((DeltaCalendar * 22) - 88) / scaleTransform.ScaleX;
            ParentScrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
            return horizontalOffset;
        }

        public double GoToProjectFinish()
        {
            // Puts max_finish 88 units inside the right edge; this reads the scroll viewer's width
            // directly, so SetDimnesions must have run.
            horizontalOffset = ((((int)(max_finish - gantt_calendar.CaledarStartDate).TotalDays) * 22) - ParentScrollViewer.ActualWidth + 88) * 1 / scaleTransform.ScaleX;
            ParentScrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
            return horizontalOffset;
        }

        public double GoToSelectedActivity()
        {
            // Returns 0 without scrolling when nothing is selected; otherwise the activity start
            // lands 88 units from the left.
            if (Current_Selected_Rect == null) return 0;

            horizontalOffset = (((int)(Current_Selected_Rect.Activity.StartDate - gantt_calendar.CaledarStartDate).TotalDays) * 22 - 88) / scaleTransform.ScaleX;
            ParentScrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
            return horizontalOffset;
        }

        /// <summary>
        /// Scrolls so the view opens three days before the date: day 10 after the calendar start
        /// scrolls to 7 × 22 = 154. With showArrow, p is 9 × 22 = 198, so the highlight covers the
        /// day-10 column at 220 and the line sits at its right edge, 242.
        /// </summary>
        public double GoToDate( DateTime dateToGo, bool showArrow )
        {
            var d = dateToGo.AddDays(-2);
            horizontalOffset = (((int)(d - gantt_calendar.CaledarStartDate.AddDays(1)).TotalDays) * 22) / scaleTransform.ScaleX;
            ParentScrollViewer?.ScrollToHorizontalOffset(horizontalOffset);

            Date4DLine.Visibility = showArrow ? Visibility.Visible : Visibility.Collapsed;
            Date4DRec.Visibility = showArrow ? Visibility.Visible : Visibility.Collapsed;
            
            if (showArrow)
            {
                var p = (int)(dateToGo - gantt_calendar.CaledarStartDate.AddDays(1)).TotalDays * 22;
                Date4DLine.X1 = Date4DLine.X2 = p + 44;
                Canvas.SetLeft(Date4DRec, p + 22);
            }
            return horizontalOffset;
        }

        private void UpdateCalendarSize()
        {
            // Days the finish overruns the calendar end plus 100: a finish 20 days past the end
            // gives 120.
            var Append = (int)(max_finish - gantt_calendar.CaledarFinishDate).TotalDays + 100;
            int newapp;

            // While the project start still lies within the first 100 calendar days, days are only
            // appended; otherwise the calendar is redrawn and DeltaCalendar, the lines and the
            // scroll position are reset.
            if (Project.ProjectStart >= gantt_calendar.CaledarStartDate && (Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays < 100)
            {
                newapp = gantt_calendar.AppendDays(Append);
            }
            else
            {
                newapp = gantt_calendar.DrawCalendar(Project.ProjectStart.AddDays(30),
                    (int)(max_finish - Project.ProjectStart).TotalDays);
                DeltaCalendar = (int)(Project.ProjectStart - gantt_calendar.CaledarStartDate).TotalDays;

                SetTodayLine(DateTime.Today);
                SetProjectStartLine();
                SetLastControlLine();

                horizontalOffset = DeltaCalendar * 22;
                ParentScrollViewer?.ScrollToHorizontalOffset(horizontalOffset);
            }
       

            // The returned day count sizes the band, the canvas and the control, and handlers are
            // told Append even after a redraw.
            selection_background.Width = newapp * 22;
            cv_shed.Width = selection_background.Width;
            Width = selection_background.Width;
            LastAppend = Append;

            CalendarSpanChanged(Append);
        }

        /// <summary>
        /// With Ctrl held or Forced set, zooms horizontally by a factor of 1.1 per wheel step, up
        /// for a positive Delta; otherwise Shift scrolls sideways and a plain wheel scrolls
        /// vertically, both by the wheel amount.
        /// </summary>
        public void ZoomMouseWheel(double Delta, bool Forced = false)
        {
            if (((Keyboard.IsKeyDown(Key.LeftCtrl)) || (Keyboard.IsKeyDown(Key.RightCtrl))) || Forced)
            {
                var M = cTransform.Matrix;
                var S = Delta >= 0 ? 1.1 : 0.90909090909090909090909090909091;

                // Zooming in is allowed only while the scale is below 1, zooming out only down to
                // the fixed floor; one step in then one out multiplies by 1.1 × 0.90909… ≈ 1.
                if ((S < 1 || M.M11 < 1) && M.M11 * S >= 0.1486436280241437)
                {
                    Variables.ActualScale = M.M11 * S;
                    gantt_calendar.Resize(M.M11 * S);
                    cv_shed.Width = gantt_calendar.Length;
                    Width = gantt_calendar.Length;
                    M.ScaleAtPrepend(S, 1, 0, 0);
                    cTransform.Matrix = M;
                    // Rows and the tooltip get the inverse scale, keeping their text at its normal
                    // width while the canvas stretches.
                    scaleTransform.ScaleX /= S;

                    for (var i = 0; i < recs.Count; i++)
                    {
                        recs[i].ScaleTransform = scaleTransform;
                    }
                    selection_border.ToolTipDuration.RenderTransform = scaleTransform;
                    // Multiplies the offset by S so the same day stays at the left edge: 1000 × (1
                    // - 1.1) = -100 moved left means +100, giving 1100.
                    MoveViewPort(Direcction.Left, horizontalOffset * (1 - S));
                    gd_days.Pen.Brush = scaleTransform.ScaleX > 2.3 ? Brushes.White : Brushes.LightGray;
                }
            }
            else
            {
                if (((Keyboard.IsKeyDown(Key.LeftShift)) || (Keyboard.IsKeyDown(Key.RightShift))))
                {
                    MoveViewPort(Delta < 0 ? Direcction.Right : Direcction.Left, Math.Abs(Delta));
                }
                else
                {
                    MoveViewPort(Delta < 0 ? Direcction.Down : Direcction.Up, Math.Abs(Delta));
                }
            }
        }

        /// <summary>
        /// Horizontal moves go to the host scroll viewer, clamped at 0. Vertical moves translate
        /// cTransform and are kept only while the offset stays strictly between minVdelta and 0.
        /// Otherwise the view is pinned at the bottom limit for a downward move, or at the top, and
        /// auto-scroll stops. It needs the scroll viewer and a ViewPortChanged handler.
        /// </summary>
        public void MoveViewPort(Direcction Direcction, double value = delta_move)
        {
            if (ParentScrollViewer == null || ViewPortChanged == null) return;

            double dx=0, dy=0;

            switch (Direcction)
            {
                case Direcction.Up:
                    dx = 0;
                    dy = value;
                    break;
                case Direcction.Down:
                    dx = 0;
                    dy = -value;
                    break;
                case Direcction.Left:
                    dx = -value;
                    dy = 0;
                    break;
                case Direcction.Right:
                    dx = value;
                    dy = 0;
                    break;
            }

            if (Direcction == Direcction.Left  || Direcction == Direcction.Right)
            {
                horizontalOffset += dx;
                if (horizontalOffset < 0)
                {
                    horizontalOffset = 0;
                }
                ParentScrollViewer.ScrollToHorizontalOffset(horizontalOffset);
                return;
            }

            if (cTransform?.Matrix == null) return;

            var M = cTransform.Matrix;

            // Desplazarse en Y 
            M.Translate(dx, dy);

            // Lowest allowed offset: viewer height 600, header 40 and MaxY 1000 give -450, so a
            // translation to -460 is pinned at -450.
            var minVdelta = (PanelHeight - MaxY - PanelTop - 10);
            
            if (M.OffsetY < 0 && M.OffsetY > minVdelta)
            {
                cTransform.Matrix = M;
                ViewPortChanged(-M.OffsetY);
            }
            else
            {
                ActualDirecction = Direcction.None;
                M = Matrix.Identity;
                M.ScaleAtPrepend(1/scaleTransform.ScaleX, 1, 0, 0);
                if (dy < 0 && minVdelta < 0)
                {
                    M.Translate(0, minVdelta);
                }
                else
                {
                    M.Translate(0, 0);
                }

                cTransform.Matrix = M;
                ViewPortChanged(-M.OffsetY);
            }

        }

        /// <summary>
        /// Sets an absolute vertical translation while keeping the current zoom; ignored while
        /// LockUpdate is held.
        /// </summary>
        public void MoveViewPort(double Valor)
        {
            if (LockUpdate) return;
            var M = Matrix.Identity;
            M.Translate(0, Valor);
            M.ScaleAtPrepend(1 / scaleTransform.ScaleX, 1, 0, 0);
            cTransform.Matrix = M;
        }

        public void GridSize_Changed(object sender, SizeChangedEventArgs e)
        {
            // The canvas is as tall as the rows, or fills the control below the header if that is
            // taller; the full-height overlays follow.
            cv_shed.Height = Math.Max(ActualHeight - gantt_calendar.ActualHeight, VisibleHeight);
            // Only a real size change, with a sender, resets the vertical scroll to the top.
            if (sender != null)
            {
                MoveViewPort(0);
            }
            DeadLine.Height = cv_shed.Height;
            LookAhead.Height = cv_shed.Height;
            Date4DLine.Y2 = cv_shed.Height;
            Date4DRec.Height = cv_shed.Height;
        }

        /// <summary>
        /// Must be called with the host scroll viewer before scrolling works, and again after it
        /// resizes, since the sizes are copied, not tracked.
        /// </summary>
        public void SetDimnesions(ScrollViewer ScrollViewer )
        {
            PanelWidth = ScrollViewer.ActualWidth;
            PanelHeight = ScrollViewer.ActualHeight;
            PanelTop = gantt_calendar.ActualHeight;
            ParentScrollViewer = ScrollViewer;
        }

        public void AddHorizontalDeltaScroll()
        {
            horizontalOffset = ParentScrollViewer.HorizontalOffset;
        }

        private void CancelSelection()
        {
            selection_border.Hidde();
        }

        /// <summary>
        /// Replaces any shown baseline with one bar per final non-process row whose GlobalId is in
        /// the baseline, placed on that row; Add requires the GlobalIds to differ between rows.
        /// </summary>
        public void ShowBaseLine( BaseLine baseLine )
        {
            HiddeBaseLine();

            if (BaseLineRectangles == null) BaseLineRectangles = new Dictionary<int, BaseLineRectangle>();

            for (var i = 0; i < recs.Count; i++)
            {
                if (recs[i].Activity.IsProcess || !recs[i].Activity.IsFinal) continue;
                if (baseLine.Activities.ContainsKey(recs[i].Activity.GlobalId))
                {
                    var brlrec = new BaseLineRectangle(baseLine.Activities[recs[i].Activity.GlobalId], gantt_calendar.CaledarStartDate);
                    cv_shed.Children.Add(brlrec);
                    BaseLineRectangles.Add(recs[i].Activity.GlobalId, brlrec);
                    brlrec.Top = recs[i].Top;
                }
            }

        }

        public void HiddeBaseLine()
        {
            if (BaseLineRectangles == null) return;

            foreach (var brl in BaseLineRectangles.Values)
            {
                cv_shed.Children.Remove( brl );
            }
            BaseLineRectangles.Clear();
        }

        /// <summary>
        /// Shades from the day after the deadline to the canvas's right edge: a deadline 15 days
        /// after the calendar start gives x1 = 16 × 22 = 352. It is hidden when there is no
        /// deadline, the option is off, or nothing lies to the right; it reads ActualWidth, so
        /// layout must have run.
        /// </summary>
        public void UpdateDeadLine()
        {
            if (Project == null) return;

            var DeadLine1 = Project.ProjectDeadLine;

            if (DeadLine1 == null || !Variables.Gantt_Show_DeadLine)
            {
                DeadLine.Visibility = Visibility.Hidden;
                return;
            }


            DeadLine.Visibility = Visibility.Visible;
            var DeadLineD = (DateTime)Project.ProjectDeadLine;


            var x1 = ((DeadLineD.AddDays(1) - gantt_calendar.CaledarStartDate).TotalDays) * 22;
            var width = cv_shed.ActualWidth - x1;

            DeadLine.Height = cv_shed.ActualHeight;
            Canvas.SetLeft(DeadLine, x1);

            if (width > 0)
            {
                DeadLine.Width = width;
            }
            else
            {
                DeadLine.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Shades one calendar month from the look-ahead date, cut at the canvas's right edge: a
        /// month of 31 days gives 682 units. It is hidden when unset, switched off, or starting
        /// beyond the edge.
        /// </summary>
        public void UpdateLookAhead()
        {
            if (Project == null) return;

            var LookaheadD = Project.ProjectLookAhead;

            if ( LookaheadD == null || !Variables.Gantt_Show_LookAhead)
            {
                LookAhead.Visibility = Visibility.Hidden;
                return;
            }

            LookAhead.Visibility = Visibility.Visible;
            var LookaheadStart = (DateTime)Project.ProjectLookAhead;
            var LookaheadEnd = LookaheadStart.AddMonths(1);
            var x1 = ((LookaheadStart - gantt_calendar.CaledarStartDate).TotalDays) * 22;


            var width1 = cv_shed.ActualWidth - x1;
            var width2 = (LookaheadEnd - LookaheadStart).TotalDays * 22;

            var width = Math.Min(width1, width2);

            LookAhead.Height = cv_shed.ActualHeight;
            Canvas.SetLeft(LookAhead, x1);

            if (width > 0)
            {
                LookAhead.Width = width;
            }
            else
            {
                LookAhead.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Handler for the dialog's delete button, also called in code with a null e, which skips
        /// the confirmation. The relation comes from SelectedArrow, not from sender, so code
        /// callers set SelectedArrow first. Afterwards the order is re-sorted, the selection
        /// cleared and the dialog hidden.
        /// </summary>
        private void DeleteRelation(object sender, RoutedEventArgs e)
        {
            if (SelectedArrow == null || Project == null) return;

            DeleteRelation(SelectedArrow.Relation, null, e == null);
            Project.SortedActivites = TopologicalSort();

            SelectedArrow = null;
            SelectedActivity?.Invoke(null, false);
            pu_propiedades_conector?.Ocultar();
        }
        /// <summary>
        /// Without RemoveAll the user confirms first. A single link picked in the dialog, other
        /// than the "From ALL to ALL" entry, detaches only that group member by its list index and
        /// keeps the arrow. Otherwise a group of at most two, or rel being the second entry,
        /// detaches every member and the leader and empties the group. Then rel is detached and its
        /// arrow is removed from the canvas, from Arrows and from the given row's connector lists,
        /// or else from the target row's.
        /// </summary>
        private void DeleteRelation(Relation rel, GanttRectangleV2 Rectagle = null, bool RemoveAll = false)
        {
            var deleteOption = false;

            var selected = pu_propiedades_conector.cb_link.SelectedItem;

            if (!RemoveAll)
            {
                var s = Lanravio.Properties.Resources.Dialog_Remove_Relationship_Text_1;
                s += selected != null ? "\n    [" + selected + "]\n" : "";
                s += "\n    • " + Lanravio.Properties.Resources.From + ":\t" + rel.FromId;
                s += "\n    • " + Lanravio.Properties.Resources.To + ":\t\t" + rel.ToId + "?";

                if (MessageBox.Show(pu_propiedades_conector.IsVisible ? pu_propiedades_conector : Application.Current.MainWindow,s, Lanravio.Properties.Resources.Dialog_Remove_Relationship_Cap,
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) ==
                    MessageBoxResult.No) return;
            }

            if (!RemoveAll && selected != null && selected.ToString() != "From ALL to ALL")
            {
                var i = pu_propiedades_conector.cb_link.SelectedIndex;

                if (rel.GroupLeader.RelationGroup != null)
                {
                    rel.GroupLeader.RelationGroup[i].FromActivity.RemoveSuccesor(rel.GroupLeader.RelationGroup[i]);
                    rel.GroupLeader.RelationGroup[i].ToActivity.RemovePredeccessor(rel.GroupLeader.RelationGroup[i]);
                    rel.GroupLeader.RelationGroup.RemoveAt(i);
                }
            }
            else if (rel.GroupLeader != null)
            {
                if (rel.GroupLeader.RelationGroup != null)
                {
                    if (rel.GroupLeader.RelationGroup.Count <= 2 || rel.GroupLeader.RelationGroup[1] == rel)
                    {
                        for (var i = 0; i < rel.GroupLeader.RelationGroup.Count; i++)
                        {
                            rel.GroupLeader.RelationGroup[i].FromActivity.RemoveSuccesor(rel.GroupLeader.RelationGroup[i]);
                            rel.GroupLeader.RelationGroup[i].ToActivity.RemovePredeccessor(rel.GroupLeader.RelationGroup[i]);
                        }

                        // Eliminar relaciones generales 
                        // New for processes
                        rel.FromActivity.ParentProcess?.FirstSubActivity?.RemoveSuccesor(rel.GroupLeader);
                        rel.ToActivity.ParentProcess?.FirstSubActivity?.RemovePredeccessor(rel.GroupLeader);

                        rel.GroupLeader.RelationGroup.Clear();
                        deleteOption = true;
                    }
                }

                rel.FromActivity.RemoveSuccesor(rel);
                rel.ToActivity.RemovePredeccessor(rel);

                // Remover la flecha de las relaciones
                GanttArrow tr = null;
                for (var i = 0; i < Arrows.Count && tr == null; i++)
                {
                    // Once the whole group is gone, any arrow of that group matches, not only the
                    // one for rel.
                    if (Arrows[i].Relation == rel || (deleteOption && Arrows[i].Relation.GroupLeader == rel.GroupLeader))
                    {
                        tr = Arrows[i];
                    }
                }

                if (tr != null)
                {
                    var rc = Rectagle ?? Buscar_actividad(rel.ToActivity);

                    if (rc != null)
                    {
                        rc.InConnectors.Remove(tr);
                        rc.OutConnectors.Remove(tr);
                    }
                   
                    cv_shed.Children.Remove(tr);

                    Arrows.Remove(tr);
                }
            }
        }
    }
}
