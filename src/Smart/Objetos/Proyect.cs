/*
 * Holds one scheduling project in memory and moves it between the editor, the scheduler, reports
 * and disk. Activities form a forest of ActivityNode trees; SortedActivites gives the order the
 * scheduler walks and AllActivites, refreshed by DepthFirstOrder, gives a depth-first listing.
 * ComputeTimes runs a forward pass through TiemposActividad, then refreshes resource overload
 * flags and finishes with ComputeTimesBackward, which sets late dates, floats and critical marks.
 * Saving and loading go through a private working folder made by CreatePackage: Save writes the
 * XML and settings into it and zips it, and LoadFromXml unzips it and rebuilds resources,
 * activities, tree links and relations in that order, because each step looks up what the earlier
 * ones built. Much state is shared through the static Variables class, such as graph mode, global
 * id counter, feature flags and the saving lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Smart.Dialogos;
using Xbim.Ifc4.Interfaces;

namespace Smart.Objetos
{
    /// <summary> El proyecto es una tarea vinculada a un proyecto "Smart_IFC", que tiene como subtress de primer nivel, a los departamentos de ingeniería.
    /// Los proyectos pueden estar agrupados por clasificadores que no son más que tareas directamente relacionadas con el proyecto </summary>
    public class Proyect : INotifyPropertyChanged
    {
        #region Variables 
        /// <summary>
        /// Roots of the activity forest. Each ActivityNode keeps its own children in Childrens, and
        /// the AddChildren* and RemoveChildren methods below work on this root list only.
        /// Traversals such as Index, DepthFirstOrder and RemoveCalendar start from here.
        /// </summary>
        public LinkedList<ActivityNode> Activities;     // Nodos raiz activities.Node es un arbol binario con referenica al padre. Proyect mantiene la raiz de cada una de las tareas de primer nivel

        /// <summary> Es una lista para acceso rápido. Se basa en el ordenación del grafo de actividades
        /// Activity comparer por posición, esta lista contiene referencias a los nodos de Activities. </summary> 
        public List<Activity> SortedActivites;
        /// <summary>
        /// Filled by each DepthFirstOrder call with every node in pre-order. ComputeTimes,
        /// UpdateSCurve, ReadFromAcode, RemoveBaseLine and Save_PPM_XML read it as it was left by
        /// the last such call, so it lags behind any tree edit made since.
        /// </summary>
        public List<Activity> AllActivites;     // Lista ordenada dando prioridad a las subActividades
        /// <summary> Fecha de inicio del proyecto. Cuando cambia se recalculan todas las fechas de las tareas. </summary> 
        private DateTime projectStart;
        /// <summary>
        /// Baseline that Save_PPM_XML compares against; that export stops with a message when it is
        /// null.
        /// </summary>
        public BaseLine CurrentBaseLine;
        public Control CurrentControl;
        /// <summary>
        /// Backing fields for ProjectDeadLine and ProjectLookAhead; null means the date is not set.
        /// </summary>
        private DateTime? projectDeadLine;
        private DateTime? projectLookAhead;
        /// <summary>
        /// Relations that LoadFromXml recognises as process-to-process links (their ToString is
        /// "From ALL to ALL"); each one may key a list in SubRelations.
        /// </summary>
        public List<Relation> ProcessRelations;     // Floater relations superiores que relacionan many to many entre procesos
        /// <summary>
        /// Keys are entries of ProcessRelations. A key is added only when at least one of its child
        /// relation elements could be parsed.
        /// </summary>
        public Dictionary<Relation, List<Relation>> SubRelations;     // Dimensionado con la de Super
        #endregion

        #region Constructor
        /// <summary>
        /// Lower bound used by the ProjectStart setter; any earlier value is raised to this one.
        /// </summary>
        private readonly DateTime ProjectMinStart = new DateTime(1900, 1, 1); // Una vez evaluados los proyectos más largos, hay que ampliarlo a una fecha muy superior a 2030. el 21/09/2017
        /// <summary>
        /// Upper bound used by the ProjectStart setter; any later value is lowered to this one.
        /// </summary>
        private readonly DateTime ProjectMaxStart = new DateTime(5000, 1, 1); // El proyecto más largo es de datos de 2001 a 2016

        /// <summary> Constructor para un nuevo proyecto </summary> 
        public Proyect()
        {
            // Goes through the clamping setter. It touches only projectStart, so it is fine to run
            // before the collections exist.
            ProjectStart = DateTime.Today;
            Activities = new LinkedList<ActivityNode>();
            SortedActivites = new List<Activity>();
            Responsibles = new BindingList<Responsible>();
            Departments = new ObservableCollection<Department>();
            Phases = new ObservableCollection<Phase>();
            Areas = new ObservableCollection<Area>();
            Levels = new ObservableCollection<DLevel>();
            Zones = new ObservableCollection<Zone>();
            Chapters = new ObservableCollection<Chapter>();
            // Calendars starts empty, so DefaultCalendar and NaturalCalendar return null until
            // DemoData or LoadFromXml adds entries.
            Calendars = new List<Calendario>();
            IFCModels = new ObservableCollection<IFCModel>();
            Polynomial_Formula = new ObservableCollection<Polynomial_Monomial>();
            // One Chapter per name in Process_BC3.chapters, with ID equal to its position as text
            // ("0", "1", ...). LoadFromXml indexes Chapters with the parsed chapter ID, so list
            // position and ID must stay equal.
            foreach (string c in Process_BC3.chapters)
            {
                Chapters.Add(new Chapter((Chapters.Count()).ToString(), c));  // El primer capitulo es el 0
            }
            // An empty string means no background image; Save writes the image attribute only when
            // the path is neither null nor empty.
            BackGroundImagePath = "";
            ProcessRelations = new List<Relation>();
            SubRelations = new Dictionary<Relation, List<Relation>>();
            // Reset so that each load starts with no error text; LoadFromXml appends
            // newline-terminated messages to it.
            LoadErrors = "";
            // Must run before AddFederatedModel, because the federated model file is placed inside
            // PackagePath and MainFilePath is needed by Save and LoadFromXml.
            CreatePackage();

            // Every new project starts with one federated IFC model. LoadFromXml clears it when
            // the file lists models and adds a fresh one when none of the loaded models is
            // federated.
            AddFederatedModel();
        }
        #endregion

        #region Properties

        #region Collections
        public ObservableCollection<Chapter> Chapters { get; set; } // Tipos de recurso. Tienen una agrupación principal en capítulos que no se pueden cambiar
        public ObservableCollection<Department> Departments { get; set; }  // Los departamentos son clasificaciones de agrupación de Actividades.
        public BindingList<Responsible> Responsibles { get; set; }    // Los Responsibles son clasificaciones de agrupación de Actividades
        public ObservableCollection<Phase> Phases { get; set; }       // Las fases son las categorias primarias de agrupación de Actividades
        public ObservableCollection<Zone> Zones { get; set; }       // Las zonas son subcategorias de agrupación de Actividades
        public ObservableCollection<Area> Areas { get; set; }       // Las Áreas son las categorias secundarias de agrupación de Actividades
        public ObservableCollection<DLevel> Levels { get; set; }   // Las plantas son las categorias secundarias de agrupación de Actividades
        #endregion

        /// <summary>
        /// Start of the schedule. ComputeTimes places every activity no earlier than this date, and
        /// the deadline and look-ahead setters never go below it.
        /// </summary>
        public DateTime ProjectStart
        {
            get => projectStart;
            set
            {
                // Out-of-range values are clamped, not rejected: DateTime.MinValue becomes
                // ProjectMinStart and DateTime.MaxValue becomes ProjectMaxStart. Any value in
                // between is stored unchanged.
                if (value < ProjectMinStart)
                {
                    projectStart = ProjectMinStart;
                }
                else if (value > ProjectMaxStart)
                {
                    projectStart = ProjectMaxStart;
                }
                else
                {
                    projectStart = value;
                }
            }
        }         // Fecha de inicio del proyecto.

        /// <summary>
        /// Written by ComputeTimes and UpdateFinishDate as the latest FinishDate of the sorted
        /// activities. ComputeTimesBackward uses it as the late finish of every activity.
        /// </summary>
        public DateTime ProjectFinish { get; set; }  // Fecha de finalización exigible del proyecto
        /// <summary> Fecha de entrega del proyecto. Suele estar establecida contractualmente
        /// Si no se establece no exite 
        /// Todos los cálculos temporales de los entregables dependen de la semana, menos este </summary>  
        public DateTime? ProjectDeadLine
        {
            get => projectDeadLine;
            set
            {
                // With a nullable value the lifted comparison is false for null, so assigning null
                // clears the deadline. A date before ProjectStart is raised to ProjectStart, so
                // ProjectStart must be set first, as LoadFromXml does.
                if (value < ProjectStart)
                {
                    projectDeadLine = ProjectStart;
                }
                else
                {
                    projectDeadLine = value;
                }
            }
        }         // Fecha de fin de exigida para el total del proyecto

        /// <summary> Fecha de control de las alertas del proyecto. Son alertas de las tareas con un "delay" superior a la fecha de la alerta.
        /// su actividad propia debería haber comenzado. Si se define se calcula un review del control del proyecto </summary>  
        public DateTime? ProjectLookAhead
        {
            get => projectLookAhead;
            set
            {
                // Same rule as the deadline: null clears the value, and a date earlier than
                // ProjectStart is raised to ProjectStart.
                if (value < ProjectStart)
                {
                    projectLookAhead = ProjectStart;
                }
                else
                {
                    projectLookAhead = value;
                }
            }
        }         // Fecha de look aheade calculo de alertas.

        public List<Calendario> Calendars { get; set; }
        public ObservableCollection<IFCModel> IFCModels { get; set; }
        /// <summary>
        /// Retuns project calendar
        /// </summary>
        public Calendario DefaultCalendar
        {
            // The first calendar acts as the project default. RemoveCalendar moves activities onto
            // it, and ReadFromAcode and LoadFromClassification give it to the nodes they create.
            get => Calendars != null && Calendars.Count > 0 ? Calendars[0] : null;
        }
        /// <summary>
        /// Retuns project nartural rescources calendar
        /// </summary>
        public Calendario NaturalCalendar
        {
            // The second calendar, if any. LoadFromXml gives it to resources read without a
            // calendar; it is null while fewer than two calendars exist.
            get => Calendars != null && Calendars.Count > 1 ? Calendars[1] : null;
        }
        public ObservableCollection<Polynomial_Monomial> Polynomial_Formula { get; set; }
        public ObservableCollection<TestClass> Errors { get; set; }
        public double SimulationSpeep = Variables.Medium;

        /// <summary>
        /// Resources chosen for the histogram. Save stores only their IDs, and LoadFromXml resolves
        /// them through Variables.ResourceIndex, dropping IDs not found there.
        /// </summary>
        public List<Resource> HistogramResources = new List<Resource>();
        public List<PropertyItemAssignment> Output = new List<PropertyItemAssignment>();  // Output totals per model (pset "Info", property "EndUse"), summed from element areas
        /// <summary>
        /// Light references (name, file path, GlobalId) to baselines kept as separate files; the
        /// full BaseLine is read from its file with BaseLine.LoadBaseLine when needed.
        /// </summary>
        public ObservableCollection<BaseLineRep> BaseLines = new ObservableCollection<BaseLineRep>();
        /// <summary>
        /// Light references to progress controls (name, date, actual cost, file path, GlobalId);
        /// Control.LoadControl reads the full control from its file.
        /// </summary>
        public ObservableCollection<ControlRep> Controls = new ObservableCollection<ControlRep>();
        /// <summary>
        /// Rebuilt from scratch by UpdateSCurve. Each key is a calendar day holding the pending
        /// cost of all final activities on that day.
        /// </summary>
        public Dictionary<DateTime, double> RBudget = new Dictionary<DateTime, double>();     // Coste pendiente por día
        /// <summary>
        /// Filled by UpdateSCurve together with RBudget, and on exactly the same days, so
        /// Save_PPM_XML can index it with every RBudget key.
        /// </summary>
        public Dictionary<DateTime, double> RBilling = new Dictionary<DateTime, double>();    // Facturación pendiente por día
        public string ProjectImage = "pack://application:,,,/Lanravio;component/img/Logo lanravio positivo54.png";
        /// <summary>
        /// Set by LoadProjectSettings from the ActualCurrency setting. SaveProjectSettings writes
        /// Variables.ProjectCurrency rather than this field.
        /// </summary>
        public string tmpCurrency = "";

        #region Variable pública
        /// <summary>
        /// Project file on disk. LoadFromXml sets it to the loaded path, adding a trailing "p" for
        /// the older ".smart" files so later saves target the packaged form; Save replaces it when
        /// update_project_path is true.
        /// </summary>
        public string FilePath;
        /// <summary>
        /// Path of the background img for the planner
        /// </summary>
        public string BackGroundImagePath;

        /// <summary>
        /// Active IFC model. Save writes its Id as ActualIFC so LoadFromXml can pick it again;
        /// ReadFromAcode and Count_BIM_Elements read from it and need it set.
        /// </summary>
        public IFCModel IFCModel;
        /// <summary>
        /// Opened IFC store whose element instances Count_BIM_Elements scans.
        /// </summary>
        public Xbim.Ifc.IfcStore IFCStore;

        /// <summary>
        /// Limit on forward-pass steps for one activity index before ComputeTimes declares a
        /// continuity loop; it is reset to the activity count on each call.
        /// </summary>
        int Maxiterations;

        /// <summary>
        /// File name of the per-project display settings inside the package folder.
        /// </summary>
        private const string SettingsFile = "Settings.xml";
        public string PackagePath;      // Carpeta temporal de trabajo del paquete
        /// <summary>
        /// Set by CreatePackage to main.smart in PackagePath. Save writes the project XML here
        /// before zipping, and LoadFromXml reads it after unpacking.
        /// </summary>
        private string MainFilePath;    // Documento XML principal dentro del paquete

        private string name;
        /// <summary>
        /// Raises PropertyChanged on every assignment, even when the value does not change.
        /// </summary>
        public string Name
        {
            get => name;
            set
            {
                name = value;
                NotifyPropertyChanged("Name");
            }
        }
        #endregion
        /// <summary>
        /// Holds messages gathered while loading; each message ends with a newline and each kind is
        /// added at most once per load.
        /// </summary>
        public string LoadErrors;   // TaskTypes que lanza la carga o importación actual
        #endregion

        #region Eventos

        #region Notificar cambio ed alguna propiedad de la tarea
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscriber the event is null and nothing is raised.
        /// </summary>
        public void NotifyPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
        #endregion
        #endregion

        #region Métodos

        /// <summary>Añadir un nuevo hijo y todo su árbol al final de la lista</summary>
        public void AddChildrenAfter(ActivityNode after_child, ActivityNode new_child)
        {
            // A null anchor means "append at the end of the root list", with Parent left null.
            if (after_child == null)
            {
                AddRootChildren(new_child);
                return;
            }

            // Activities.Find looks only in the root list, so after_child must be a root node;
            // otherwise Find returns null and AddAfter throws ArgumentNullException.
            Activities.AddAfter(Activities.Find(after_child), new_child);
            // The new node takes the anchor's parent, which for a root anchor is null.
            new_child.Parent = after_child.Parent;
        }
        /// <summary>Añadir un nuevo hijo y todo su árbol antes de que la lista</summary>
        public void AddChildrenBefore(ActivityNode before_child, ActivityNode new_child)
        {
            // The anchor must be a root node for the same reason as in AddChildrenAfter; with a
            // null anchor Find returns null and AddBefore throws.
            Activities.AddBefore(Activities.Find(before_child), new_child);
            new_child.Parent = before_child.Parent;
        }
        /// <summary>Añadir un nuevo hijo al final de un arbol</summary>
        public void AddRootChildren(ActivityNode new_child)
        {
            // Appends to the root list and clears Parent, so the node is treated as a top-level
            // tree.
            Activities.AddLast(new_child);
            new_child.Parent = null;
        }
        /// <summary>Eliminar un nuevo hijo y todo su árbol de un arbol</summary>
        public void RemoveChildren(ActivityNode child)
        {
            // Removes a root node with its whole subtree, since the children hang from the node.
            // The node's Parent field is left as it was.
            Activities.Remove(child);
        }
        /// <summary> Datos de ejemplo para test </summary>
        public void DemoData()
        {
            // RestDays is cloned so that editing this calendar's rest days does not change the
            // shared Variables.DiasLaborables array.
            Calendario cal = new Calendario
            {
                Name = "Project Calendar",
                Description = "Main calendar, all calendars will inerith from it",
                RestDays = (bool[])Variables.DiasLaborables.Clone()
            };
            // Added first, so it becomes DefaultCalendar.
            Calendars.Add(cal);

            Calendario cal_needed_resource = new Calendario
            { Name = "Resources calendar", Description = "Resources calendar" };
            // Added second, so it becomes NaturalCalendar.
            Calendars.Add(cal_needed_resource);


            // Builds today's date at midnight, the same value as DateTime.Today; it passes through
            // the clamping setter.
            ProjectStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.Today.Day);      // El proyecto comienza el día de hoy
            LinkedList<ActivityNode> personal = Activities;
            // Top-level node that every other demo activity hangs under.
            ActivityNode proceso = new ActivityNode { Id = "New Project", Name = "No Name", Duration = 1 };     // Todos los proyectos son tareas con el tipo Construction
            personal.AddLast(proceso);

            // Single leaf under the root, using the project calendar.
            ActivityNode proceso_personal = new ActivityNode { Id = "Act - 1", Name = "No Name", Duration = 1, Calendar = cal };

            // Makes the leaf the root's last child.
            proceso.AddChildrenLast(proceso_personal);
            Name = "New Project";

            // Gives the two new nodes their Index and DisplayIndex before any view uses them.
            Index();

            // Polynomial Formula
            Polynomial_Formula = new ObservableCollection<Polynomial_Monomial>
            {
                new Polynomial_Monomial
                {
                    // Replaces the empty formula from the constructor with five monomials. Each
                    // starts at Initial 100 with Coef 0, and their ids and names come from
                    // localized resources.
                    Id = Lanravio.Properties.Resources.BoQ_Monomio_WF_Acronym,
                    Initial = 100,
                    Coef = 0,
                    Name = Lanravio.Properties.Resources.BoQ_Monomio_WF_Name,
                },
                new Polynomial_Monomial
                {
                    Id = Lanravio.Properties.Resources.BoQ_Monomio_MC_Acronym,
                    Initial = 100,
                    Coef = 0,
                    Name = Lanravio.Properties.Resources.BoQ_Monomio_MC_Name,
                },

                new Polynomial_Monomial
                {
                    Id = Lanravio.Properties.Resources.BoQ_Monomio_MT_Acronym,
                    Initial = 100,
                    Coef = 0,
                    Name = Lanravio.Properties.Resources.BoQ_Monomio_MT_Name,
                },
                new Polynomial_Monomial
                {
                    Id = Lanravio.Properties.Resources.BoQ_Monomio_ST_Acronym,
                    Initial = 100,
                    Coef = 0,
                    Name = Lanravio.Properties.Resources.BoQ_Monomio_ST_Name,
                },
                new Polynomial_Monomial
                {
                    Id = Lanravio.Properties.Resources.BoQ_Monomio_SI_Acronym,
                    Initial = 100,
                    Coef = 0,
                    Name = Lanravio.Properties.Resources.BoQ_Monomio_SI_Name,
                }
            };
        }

        /// <summary> Devuelve la selecciónd activa por el usuario </summary>
        public static List<Activity> GetSelection()
        {
            // Builds a fresh list from Variables.ChildSelectedActivities and never changes that
            // source; null entries are skipped.
            List<Activity> selected = new List<Activity>();
            foreach (Activity activity in Variables.ChildSelectedActivities)
            {
                if (activity != null)
                {
                    // Outside Takt mode every selected activity is returned as it is.
                    if (Variables.GraphMode != Variables.GraphModes.Takt)
                    {
                        selected.Add(activity);
                    }
                    else if (activity.SubActivities.Count == 0)
                    {
                        selected.Add(activity);
                    }
                    else
                    {
                        foreach (Activity sub in activity.SubActivities)
                        {
                            selected.Add(sub);
                        }
                    }
                }
            }
            return selected;
        }
        /// <summary>
        /// Adds the activity to the shared selection list and never clears that list, so repeated
        /// calls add up. In waterfall view it recurses so every descendant is added after its
        /// parent.
        /// </summary>
        public void GetChildSelectedActivities(Activity act)
        {
            if (act == null) return;
            Variables.ChildSelectedActivities.Add(act);

            if (Variables.ShowWaterFall)
            {
                // The cast requires the activity to be an ActivityNode, which holds the children.
                foreach (ActivityNode child in ((ActivityNode)act).Childrens)
                {
                    GetChildSelectedActivities(child);
                }
            }
        }

        /// <summary> Calcular índices utiliza un algoritmo de arbol en profundidad. Ordena los  indices. Activitiy¡índex</summary>
        public void Index()
        {
            // Two counters run through the depth-first walk: count numbers only visible nodes, and
            // countIndex numbers every node. Both start at 1 and carry on from one root tree to
            // the next.
            int count = 1;
            int countIndex = 1;
            for (LinkedListNode<ActivityNode> item = Activities.First; item != null; item = item.Next)
            {
                // count comes back through the return value, so numbering carries on across root
                // trees. For roots A (visible, with hidden child B) and C (visible): A gets Index
                // 1 and DisplayIndex 1, B gets Index -100 and DisplayIndex 2, C gets Index 2 and
                // DisplayIndex 3.
                count = Index(item.Value, count, ref countIndex);
            }
        }

        private int Index(ActivityNode parent, int count, ref int countIndex)
        {
            // Hidden nodes get the value -100 and do not use up a visible number.
            if (parent.Visible == false)
                parent.Index = -100;
            else
            {
                parent.Index = count;
                count++;
            }
            // DisplayIndex counts every node, hidden or not, in pre-order.
            parent.DisplayIndex = countIndex;
            countIndex++;
            // Children are numbered right after their parent, giving depth-first pre-order.
            foreach (ActivityNode item in parent.Childrens)
            {
                count = Index(item, count, ref countIndex);
            }
            return count;
        }

        /// <summary> Un método para iniciar todas las tareas a visibles ( Variables.Visible = false ) cuando la lista se agrupa/compacta </summary>
        public void InvalidateVisuals()
        {
            // Uses an explicit stack instead of recursion, so deep trees do not add call depth.
            // Visit order does not matter because every node gets the same value.
            Stack<ActivityNode> pila = new Stack<ActivityNode>();
            for (LinkedListNode<ActivityNode> item = Activities.First; item != null; item = item.Next)
            {
                pila.Push(item.Value);
            }
            while (pila.Count > 0)
            {
                ActivityNode aux = pila.Pop();
                // Sets Visible to false on every node of every tree.
                aux.Visible = false;
                for (LinkedListNode<ActivityNode> child = aux.Childrens.First; child != null; child = child.Next)
                {
                    pila.Push(child.Value);
                }
            }
        }

        /// <summary> Un método para leer un arbol en profunidad Activities </summary>
        public List<Activity> DepthFirstOrder()
        {
            // Roots are pushed from last to first and children from last to first, so pops come
            // out in left-to-right pre-order. For roots A (children A1, A2) and B the result is A,
            // A1, A2, B.
            List<Activity> result = new List<Activity>();
            Stack<ActivityNode> pila = new Stack<ActivityNode>();
            ActivityNode aux;
            for (LinkedListNode<ActivityNode> item = Activities.Last; item != null; item = item.Previous)
            {
                pila.Push(item.Value);
            }
            while (pila.Count > 0)
            {
                aux = pila.Pop();
                // Each node is added as an Activity; the result includes inner nodes as well as
                // leaves.
                result.Add((Activity)aux);
                for (LinkedListNode<ActivityNode> child = aux.Childrens.Last; child != null; child = child.Previous)
                {
                    pila.Push(child.Value);
                }
            }
            // Side effect: AllActivites is replaced by this list, which other methods depend on.
            AllActivites = result;
            return result;
        }

        /// <summary> Devuelve todos los nodos (no solo a las actividades finales) en un orden de profundiad</summary>
        public List<ActivityNode> DepthFirstOrderNodes()
        {
            // Children are pushed last to first, so each subtree comes out in child order. Roots
            // are pushed first to last, so root trees come out from the last root backwards: roots
            // A and B give B's subtree before A's.
            List<ActivityNode> result = new List<ActivityNode>();
            Stack<ActivityNode> pila = new Stack<ActivityNode>();
            ActivityNode aux;
            for (LinkedListNode<ActivityNode> item = Activities.First; item != null; item = item.Next)
            {
                pila.Push(item.Value);
            }
            while (pila.Count > 0)
            {
                aux = pila.Pop();
                result.Add(aux);
                for (LinkedListNode<ActivityNode> child = aux.Childrens.Last; child != null; child = child.Previous)
                {
                    pila.Push(child.Value);
                }
            }
            return result;
        }

        /// <summary> Ordena los niveles de posición creciente ascendente  </summary>
        public void SortLevels()
        {
            // A SortedList keyed by Position orders the levels by height; the comparer passed in
            // is DuplicateKeyComparer.
            SortedList<double, DLevel> ascSortedLevels = new SortedList<double, DLevel>(new DuplicateKeyComparer<double>());
            foreach (DLevel item in Levels)
            {
                ascSortedLevels.Add(item.Position, item);
            }
            // Values comes in ascending key order; the Levels collection itself is not reordered.
            IList<DLevel> levels = ascSortedLevels.Values;
            for (int i = 0; i < ascSortedLevels.Count; i++)
            {
                // Links are reset first so that links from an earlier sort do not survive. The
                // lowest level ends with no Previuos and the highest with no Next.
                levels[i].Previuos = null;
                levels[i].Next = null;
                if (i > 0)
                {
                    levels[i].Previuos = levels[i - 1];
                }
                if (i < ascSortedLevels.Count - 1)
                {
                    levels[i].Next = levels[i + 1];
                }
            }
        }

        /// <summary>Eliminar un Recurso de la lista (Lo manada el Dialog a borrar)</summary>
        public void RemoveResource(Resource Resource)
        {
            // Only the first chapter holding the resource removes it; the search stops there.
            foreach (Chapter ch in Chapters)
            {
                if (ch.Resources.Contains(Resource))
                {
                    ch.RemoveResource(Resource);
                    return;
                }
            }
        }
        /// <summary>Remove a resource calendar from a project element</summary>
        public void RemoveCalendar(Calendario Calendar)
        {
            // Walks every node of every tree, not just leaves, using a stack.
            Stack<ActivityNode> pila = new Stack<ActivityNode>();
            ActivityNode aux;
            for (LinkedListNode<ActivityNode> item = Activities.Last; item != null; item = item.Previous)
            {
                pila.Push(item.Value);
            }
            while (pila.Count > 0)
            {
                aux = pila.Pop();
                // Nodes using the removed calendar are moved to DefaultCalendar before the
                // calendar leaves the list. Only activity nodes are visited here.
                if (aux.Calendar == Calendar)        
                {
                    aux.Calendar = DefaultCalendar;
                }


                for (LinkedListNode<ActivityNode> child = aux.Childrens.Last; child != null; child = child.Previous)
                {
                    pila.Push(child.Value);
                }
            }
            // Removal runs after the walk, so DefaultCalendar is still the old first entry while
            // nodes are reassigned.
            Calendars.Remove(Calendar);
        }

        /// <summary> Método para calcular los tiempos "Forward " del proyecto
        /// Se calcula toda la red de actividades en un recorrido forward (las fechas al principio se calculan al revés).
        /// Normalmente cuando cambia una de las entradas de entrada. Calendario, fecha, Tipo de relación, etc
        /// Esta funcionalidad está en dos métodos para poder tomar decisiones en funció de Calculo "forward" o de "backware" </summary>
        /// <param name="ChangedActivity"> Una actividad prioritaria en el cálculo por ser la que ha cambiado </param>
        public DateTime ComputeTimes(Activity ChangedActivity = null)
        {
            // Without a sorted list, or while a caller holds Variables.IsComputeTimesLocked,
            // nothing is computed and the last ProjectFinish is returned.
            if (SortedActivites == null || Variables.IsComputeTimesLocked == true)
            {
                return ProjectFinish;
            }
            // Restart control of project loop (If a parent with a depending process has a child with a continuity depencency with its parent, a Loop must be raised)
            Variables.LoopByContinuity = false;
            // Max number of iterations starts as number of activities, but can raised as we find activities continuity dependent with its parent
            this.Maxiterations = SortedActivites.Count;

            // Reset times
            Activity activity;
            // Running maximum of finish dates; it stays DateTime.MinValue when SortedActivites is
            // empty.
            DateTime finish = DateTime.MinValue;
            // auxCounter records the highest index reached so far. auxIterator counts passes made
            // since that index was first reached, and it keeps growing whenever the loop jumps
            // back.
            int auxCounter = 0;
            int auxIterator = 0;            
            // Reset pass: every activity starts from ProjectStart, or from its ForcedStart when
            // that is later. With ProjectStart on a Monday, a forced Wednesday start gives
            // Wednesday, and a forced date in the previous week gives Monday.
            for (int i = 0; i < SortedActivites.Count; i++)
            {
                activity = SortedActivites[i];
                //First iteration
                activity.StartDate = activity.ForcedStart.HasValue && activity.ForcedStart > ProjectStart ? (DateTime)activity.ForcedStart : ProjectStart;
                // For all activities OUT OF the GRC_Mode, we must church activity conditions for its duration
                if (activity.Conditionedduration)
                {
                    // Conditioned activities get back their base duration here, because the
                    // forward pass below may have stretched it on an earlier run.
                    activity.Duration = activity.DurationConditioned;
                }
            }
            // Forward loop
            for (int i = 0; i < SortedActivites.Count; i++)
            {               
                /// Evitar ciclos acíclicos por continuidad. Cuenta en cada actividad padre la vez que se pasa en el loop forward con el tiempo o el número de iteración (Double check)
                if (i>auxCounter)
                {
                    // Reaching a new highest index restarts the per-index counter. Steps backwards
                    // (i-- or a jump to a first sub activity) leave i at or below auxCounter, so
                    // they keep adding to auxIterator.
                    auxCounter =   i;  // aux for number of forward loops per a parent activity
                    auxIterator = 0;   // aux for multiple forward loops per a parent activity
                }                
                auxIterator++;
                
                activity = SortedActivites[i];
                
                // Works out this activity's start and finish from its ungrouped predecessors and
                // the dates already set on them.
                TiemposActividad(activity);
                // For all activities IN the GRC_Mode, we must update duration regarding the captures, pauses and encroachments
                if (activity.Conditionedduration)
                {
                    if (activity.ContinuousGap > 0)
                    {
                        // For a conditioned activity with a pending gap, the duration becomes the
                        // day count from start to finish. If that differs from the stored
                        // duration, i-- makes the loop repeat this activity with the new value.
                        int NewDur = activity.CountDaysBetween(activity.StartDate, activity.FinishDate);
                        if ((activity.Duration) != NewDur)
                        {
                            i--;
                        }
                        // Gaps are cleared and rebuilt forward only, without recursing, so they
                        // match the new duration.
                        activity.ClearGaps();
                        activity.Duration = NewDur;                    
                        activity.UpdateGaps(recursive: false, forward: true); 
                    } 
                } 
                // Refreshes executed days against the new dates before the parent process reads
                // them.
                activity.ComputeExcutedDays(true);                
                // A sub activity shifts its parent process, so the process dates are rebuilt from
                // this sub.
                if (activity.IsSubActivity)
                {
                    // We have updated a sub activty of the process to calculate again the dates of the main process
                    activity.ParentProcess.UpdateProceesDates(activity);
                }
                //Project finish date
                if (activity.FinishDate > finish)
                {
                    finish = activity.FinishDate;
                }
                // Check cyclic loops
                if (activity.IsSubActivity && activity.ParentProcess.Continuous && (Activity)activity.ParentProcess.LastSubActivity == activity && auxIterator < this.Maxiterations) /// Tarea posterior a un proceso continuo
                {                    
                    // For a continuous process, when its last sub activity has been placed, the
                    // next allowed start after that sub's finish is computed. If it is later than
                    // the first sub's start, the first sub is moved there and i is set just before
                    // it, so the loop walks the process again.
                    DateTime a = activity.PreviewStartDate(activity.FinishDate, true);
                    if (a > activity.ParentProcess.FirstSubActivity.StartDate )
                    {
                        activity.ParentProcess.FirstSubActivity.StartDate = a;
                        // The loop's i++ then lands exactly on the first sub activity. This step
                        // is skipped once auxIterator reaches Maxiterations.
                        i = SortedActivites.IndexOf(activity.ParentProcess.FirstSubActivity) - 1;
                    }
                    activity.ParentProcess.UpdateProceesDates();                     
                }                
                // 1st & Second check validations by number of iteration count
                if (auxIterator > 1)
                {
                    
                    // When one index has been passed Maxiterations times (the activity count), the
                    // pass stops and flags a continuity loop. With 10 activities, a process that
                    // keeps sending the loop back stops it at the tenth pass.
                    if (auxIterator >= this.Maxiterations)
                    {                        
                        Variables.LoopByContinuity = true;
                        break;
                    } 
                }
            }
            // ProjectFinish becomes the latest finish seen in the forward pass.
            ProjectFinish = finish;     // La menor de todas las fechas de las actividaded que no dependen de nadie
                                        // Compute Historial finish
            for (int i = 0; i < AllActivites.Count; i++)
            {
                ((ActivityNode)AllActivites[i]).UpdateFinishDate();
            }
            // Clears overload flags and recomputes resource consumption only when
            // Variables.ComputeOverConsumption is on.
            UpdateResourceConsumption(false);

            // Do the backward process
            ComputeTimesBackward();
            return finish;
        }      

        /// <summary> Método para calcular los tiempos de una actividad en función de las relaciones con las tareas que dependen de é. "Método Forward" </summary>
        /// <param name="Activity"> La Actividad evaluada </param>
        public void TiemposActividad(Activity Activity)
        {
            // Gaps from the previous pass are dropped; the relation branches below may rebuild
            // them.
            Activity.ClearGaps();

            // TaskTypes usados en los cálculos                    
            Activity a;
            Relation r;
            DateTime a1, a2;
            // Starting inits
            a2 = a1 = Activity.StartDate;   // Una referencia al Menin e la actividad es su fecha de inicio actual.
            DateTime b1, b2;
            // b1 and b2 play the same role for the finish bound used by the FF and SF gap
            // branches.
            b2 = b1 = Activity.StartDate;
            for (int i = 0; i < Activity.Predeccessors.Count; i++)
            {
                r = Activity.Predeccessors[i];
                // Relations with a RelationGroup are left out of this calculation; only ungrouped
                // relations move the activity.
                if (r.RelationGroup == null)
                {

                    a = Activity.Predeccessors[i].FromActivity;  // a1 La tarea vinculada e imponente
                    if (r.Type == Relation.RType.FS)                                                            // La más fácil es FS que comienza al final con el feriado de descanso                    
                    {
                        // FS: start at the first working moment after the predecessor's finish,
                        // then add the relation delay using this activity's own calendar.
                        a1 = Activity.PreviewStartDate(a.FinishDate);        // Comienza en la primera hora que tiene permitido trabajar uba vez haya acabado a
                        a1 = Activity.AddDelay(a1, r.Delay);
                        //Add restrictions after the calc of a1                       
                        if (!(Activity.Continuous) && Activity.ContinuousGap > 0 && a1 > a2)
                        {
                            int delayOnZeroHorario = (int)(a1 - a2).TotalDays;                                                        
                            Activity.ContinuousGap = Activity.ContinuousGap - delayOnZeroHorario;
                            if (Activity.ContinuousGap <= 0)
                            {
                                Activity.ClearGaps();
                            }
                        }
                    }
                    else if (r.Type == Relation.RType.SS)                                                  /// Empezar al mismo tiempo                        
                    {
                        // SS: start once the predecessor has done WIPFrom working days of its own
                        // calendar, then add the delay in this activity's calendar.
                        int WIPFrom = r.WIPFrom();
                        a1 = a.PreviewStartDate(a.StartDate, WIPFrom, true);
                        a1 = Activity.AddDelay(a1, r.Delay);
                        //Add restrictions after the calc of a1                       
                        if (!(Activity.Continuous) && ((WIPFrom + r.Delay) > 0) && a1 > a2)
                        {                            
                            Activity.ContinuousGap = Activity.ContinuousGap - (int)(a1 - a2).TotalDays;   
                            if (Activity.ContinuousGap <= 0)
                            {
                                Activity.ClearGaps();
                            }
                        }
                    }
                    else if (r.Type == Relation.RType.FF)                                                      /// Acabar Juntos                        
                    {
                        // FF: the finish is tied to the predecessor's finish less WIPTo, the work
                        // still left to overlap.
                        int WIPTo = r.WIPTo();
                        if (!Activity.Continuous) 
                        {
                            // Beta path for non-continuous activities. The start is not moved; the
                            // required finish is taken from the predecessor's finish plus delay
                            // (calendar days) and offset back by WIPTo, and the gap absorbs the
                            // difference.
                            if (WIPTo>0 || Activity.Beta > 0) // IF both activities are non-continuous (hormigonVigas) and "Beta" is defined , we must use Beta concept
                            {
                                a1 = a2;
                                b2 = a.FinishDate.AddDays(r.Delay);
                                b2 = r.CalculateOffsetBack(b2, WIPTo);
                                b2 = b1 > b2 ? b1 : b2;
                                // Beta only grows here: it takes the larger of its current value
                                // and this relation's WIPTo.
                                Activity.Beta = WIPTo > Activity.Beta ? WIPTo : Activity.Beta; // IFC data is not Ok even input by user to update a continuous activity as non continuous. We will take into account only the max offset value
                                // The gap starts Beta days before the end. With Duration 10 and
                                // Beta 3 it starts at index 7, unless an earlier relation already
                                // set a smaller index.
                                Activity.ContinuousGapStartingIndex = Math.Min(Activity.Duration-Activity.Beta, Activity.ContinuousGapStartingIndex) ; 
                                // Gap length is the span from start to required finish, minus the
                                // duration. With start on day 0 and required finish on day 15, a
                                // 10-day activity gets a gap of 5; an existing larger gap is kept.
                                Activity.ContinuousGap = Math.Max((int)(b2 - a1).TotalDays - Activity.Duration, Activity.ContinuousGap) ;                             
                                // A usable gap (positive index and length) keeps the start where
                                // it is.
                                if (Activity.ContinuousGapStartingIndex > 0 && Activity.ContinuousGap > 0) //in case of Beta Gap, we activate loop control of a2
                                {                                    
                                    goto JUMP;
                                } else
                                {
                                    // We check no gap compliance for the continuous option and must be update the processs "a2" date as usual in no continuity case
                                    Activity.ClearGaps();
                                    // With no usable gap the gaps are dropped and the start is
                                    // worked out backwards from the required finish, as in the
                                    // plain FF case.
                                    a1 = Activity.PreviewStartDate(b2, false);
                                    goto JUMP;
                                }
                            }
                        }
                        // Plain FF (continuous activity, or no WIPTo or Beta): offset the
                        // predecessor's finish back by WIPTo, remove the delay backwards, and
                        // derive the start backwards from that finish.
                        b2 = r.CalculateOffsetBack(a.FinishDate, WIPTo);     
                        b2 = Activity.AddDelayBackward(b2, r.Delay);
                        a1 = Activity.PreviewStartDate(b2, false);
                    }
                    else if (r.Type == Relation.RType.SF)
                    {                                                                                                            
                        // SF: the predecessor must have done WIPFrom days before this activity may
                        // finish with WIPTo days of overlap.
                        int WIPFrom = r.WIPFrom();
                        int WIPTo = r.WIPTo();
                        if (!Activity.Continuous)
                        {
                            // Beta path for SF, as in FF. The required finish is the predecessor's
                            // start plus WIPFrom working days, plus the delay in calendar days,
                            // plus WIPTo working days of this activity.
                            if (WIPTo > 0 || Activity.Beta>0) // IF both activities are non-continuous (hormigonVigas) and "Beta" is defined , we must use Beta concept
                            {
                                a1 = a2; //Initial time
                                b2 = a.PreviewStartDate(a.StartDate, WIPFrom, true);                                
                                b2 = b2.AddDays(r.Delay);
                                b2 = Activity.PreviewStartDate(b2, WIPTo, true);
                                Activity.Beta = WIPTo > Activity.Beta ? WIPTo : Activity.Beta; /// IFC data is not Ok even input by user to update a continuous activity as non continuous. We will take into account only the max offset value
                                Activity.ContinuousGapStartingIndex = Math.Min(Activity.Duration - Activity.Beta, Activity.ContinuousGapStartingIndex);
                                Activity.ContinuousGap = Math.Max((int)(b2 - a1).TotalDays - Activity.Duration  , Activity.ContinuousGap); 
                                // Besides a positive index and length, the gap must start inside
                                // the activity (index below Duration) to be kept.
                                if (Activity.ContinuousGapStartingIndex > 0 && Activity.ContinuousGap > 0 && Activity.ContinuousGapStartingIndex < Activity.Duration) //in case of Beta Gap, we activate loop control of a2
                                { 
                                    goto JUMP;
                                }
                                else
                                {
                                    // We check no gap compliance for the continuous option and must be update the processs "a2" date as usual in no continuity case
                                    Activity.ClearGaps();
                                    // Without a usable gap the finish target is built the same way
                                    // with the delay in working days, and the start comes
                                    // backwards from it.
                                    b2 = a.PreviewStartDate(a.StartDate, WIPFrom, true);
                                    b2 = Activity.PreviewStartDate(b2, WIPTo + r.Delay);
                                    a1 = Activity.PreviewStartDate(b2, false);    // Avanza al primer hueco de trabajo
                                    goto JUMP;
                                }                                
                            }
                        }
                        // Plain SF: predecessor start plus WIPFrom days, then WIPTo plus delay
                        // working days on this activity's calendar, then the start backwards from
                        // that finish.
                        b2 = a.PreviewStartDate(a.StartDate, WIPFrom, true);
                        b2 = Activity.PreviewStartDate(b2, WIPTo + r.Delay);
                        a1 = Activity.PreviewStartDate(b2, false);    // Avanza al primer hueco de trabajo
                    }
                    // Every relation branch ends here. a2 keeps the latest start demanded so far
                    // and b1 the latest finish bound.
                    JUMP:   // To go through continuous validation
                            /// Me quedo con la primera fecha en la que pueda empezar
                    a2 = a1 > a2 ? a1 : a2;
                    b1 = b2 > b1 ? b2 : b1;
                }
            }
            // Backw updte of Sart date IF the activity is by continuous activity with no predecessor
            if (a2> Activity.StartDate) //i.e. me ha cambiado el inicio por tener un "Internal Continuos" no abierto, solo por iniciar al principio).
            {
                Activity.StartDate = a2;
            }           
            /// Tiempo de comienzo de la actividad nueva
            Activity.UpdateGaps(false, true); // Compute internals Gaps
            // The finish derived from the start (with gaps) only extends a stored finish that is
            // earlier; a later stored finish is kept.
            b2 = Activity.PreviewFinishDate(Activity.StartDate);
            if (Activity.FinishDate < b2)
            {
                Activity.FinishDate = b2;
            }
        }

        /// <summary> Método para calcular los tiempos "Backward" del proyecto. Se recorre la red hacia atrás forward, calculando tiempos flotantes. </summary> 
        public void ComputeTimesBackward()
        {
            // t1 and t2 are scratch dates. LF and LS track the latest allowed finish, and LF2 and
            // LS2 the latest allowed start.
            DateTime t1, t2;      // Times auxiliares, básicos para el cálculo de fechas backward
            DateTime LF, LS, LF2, LS2; // Late Start of LF: No puede haber nada anterior a esta fecha de la actividad por relaciones con sus predecesoras
            DateTime b1, b1b;
            // Holds Ids of continuous processes whose chain of sub activities has already been
            // spread, so the jump back to their last sub happens once per process.
            List<string> doneProcesses = new List<string>();   // Procesos continuos cuyas sub actividades ya se han propagado
            // A positive value makes the next iteration jump to that index instead of carrying on
            // downwards.
            int nextIndex = -1;
            // Resetear todas las fechas y que sean las más tardías posibles, por eso se dice seguir hacia atrás, no puede ser un único proceso... todos a la vez.
            foreach (Activity item in SortedActivites)
            {
                item.LateFinishDate = ProjectFinish;    // La DeadLine del proyecto es la fecha de finalización del proyecto. Todas las tareas están obligadas a acabar a tiempo
                item.LateStartDate = item.PreviewStartDate(item.LateFinishDate, false);    // Se calcula hacia atrás desde el final
                item.CriticEnd = null;
                item.CriticStart = null;
            }
            // Backward execution 
            for (int i = SortedActivites.Count - 1; i >= 0; i--)
            {
                // Carries out a jump requested by the continuous-process block below.
                if (nextIndex > 0)
                {
                    i = nextIndex;
                    nextIndex = -1;
                }
                Activity activity = SortedActivites[i];
                // With no successors the late finish stays at ProjectFinish. LF2 and LS2 start at
                // the late start derived from the current late finish.
                LF = LS = ProjectFinish; // Caso predecesoras evalúo el final del Delay volviendo atrás desde las predecesoras.Backward revisitado
                LS2 = LF2 = activity.PreviewStartDate(activity.LateFinishDate, false);
                // Each successor gives a latest finish (LS) and a latest start (LS2); the tightest
                // of them is kept in LF and LF2.
                foreach (Relation relation in activity.Successors)
                {
                    relation.IsCritical = false;
                    Activity brother = relation.ToActivity;
                    if (relation.Type == Relation.RType.FS)
                    {
                        // FS: latest finish is the successor's late start minus the delay, moved
                        // back to the previous working day.
                        LS = activity.AddDelayBackward(brother.LateStartDate, relation.Delay);
                        LS = activity.FindPreviousLaborDay(LS);
                    }
                    else if (relation.Type == Relation.RType.FF)
                    {
                        int WIPTo = relation.WIPTo();
                        // FF: latest finish is the successor's late finish moved back WIPTo days,
                        // minus the delay, on a working day.
                        LS = relation.CalculateOffsetForw(brother.LateFinishDate, -WIPTo, true);
                        LS = activity.AddDelayBackward(LS, relation.Delay);
                        LS = activity.FindPreviousLaborDay(LS);
                        // A latest finish at or before the actual finish means the two activities
                        // overlap. CriticEnd on the successor records the earliest such point, or
                        // the end of its pending gap when that comes later.
                        if (LS <= activity.FinishDate)
                        {
                            b1 = LS; // Overlap
                            if (!brother.Continuous && brother.ContinuousGap > 0)
                            {
                                t1 = brother.StartDate;
                                b1 = t1.AddDays(brother.ContinuousGapStartingIndex + brother.ContinuousGap);
                            }
                            if (LS > b1)
                            {
                                b1 = LS;
                            }
                            if (brother.CriticEnd == null || (DateTime)brother.CriticEnd > b1)
                            {
                                brother.CriticEnd = b1;
                            }
                        }
                    }
                    else if (relation.Type == Relation.RType.SS)
                    {
                        int WIPFrom = relation.WIPFrom();
                        // SS: latest start is the successor's late start minus the delay, then
                        // moved back WIPFrom days on this activity's calendar.
                        LS2 = activity.AddDelayBackward(brother.LateStartDate, relation.Delay);
                        LS2 = activity.PreviewStartDate(LS2, -WIPFrom, false, 0, true);
                        b1 = activity.PreviewStartDate(activity.StartDate, WIPFrom, true);
                        // When the latest start is no later than the actual start, this activity's
                        // start is critical from its first WIPFrom days on; the earliest such
                        // point is kept.
                        if (LS2 <= activity.StartDate)
                        {
                            if (activity.CriticStart == null || (DateTime)activity.CriticStart > b1)
                            {
                                activity.CriticStart = b1;
                            }
                        }
                        // A continuous activity cannot be split, so its latest finish follows its
                        // latest start but never falls before its actual finish.
                        if (activity.Continuous)//Si no respeto el plazo se debe a la continuidad
                        {
                            LS = activity.PreviewFinishDate(LS2);
                            if (LS < activity.FinishDate)
                            {
                                LS = activity.FinishDate;
                            }
                        }
                        // A non-continuous activity with a gap gets a latest finish derived from
                        // LS2 when the successor's start minus delay lies at or beyond the end of
                        // that gap.
                        if (!activity.Continuous && activity.ContinuousGap > 0)
                        {
                            t2 = activity.StartDate;
                            b1 = t2.AddDays(activity.ContinuousGapStartingIndex);
                            b1b = b1.AddDays(activity.ContinuousGap);
                            b1 = activity.AddDelayBackward(brother.StartDate, relation.Delay);
                            if (b1 >= b1b)
                            {
                                LS = activity.PreviewFinishDate(LS2);
                                if (LS < activity.FinishDate)
                                {
                                    LS = activity.FinishDate;
                                }
                            }
                        }
                        // The latest start is never earlier than the actual start, so this
                        // relation never produces negative start float.
                        if (activity.StartDate > LS2)
                        {
                            LS2 = activity.StartDate;
                        }
                    }
                    else if (relation.Type == Relation.RType.SF)
                    {
                        int WIPFrom = relation.WIPFrom();
                        int WIPTo = relation.WIPTo();
                        // SF: move back WIPTo working days from the successor's late finish, take
                        // off the delay, then move back WIPFrom working days to get this
                        // activity's latest start.
                        b1 = brother.AddWorkDays(brother.LateFinishDate, -WIPTo, true);
                        t2 = activity.AddDelayBackward(b1, relation.Delay);
                        /// Deja el periodo de trabajo pendiente tomando como referencia el final de la sucesora
                        LS2 = activity.AddWorkDays(t2, -WIPFrom, true);
                        // Continuous or gapless activities take their latest finish from LS2, but
                        // never earlier than the actual finish.
                        if (activity.Continuous || activity.ContinuousGap == 0)//Si no respeto el plazo se debe a la continuidad
                        {
                            LS = activity.PreviewFinishDate(LS2);
                            if (LS < activity.FinishDate)
                            {
                                LS = activity.FinishDate;
                            }
                        }
                        // With a gap, the finish bound applies only when the successor-driven date
                        // lies at or beyond the gap's end; LS2 is kept no earlier than the actual
                        // start.
                        if (!activity.Continuous && activity.ContinuousGap > 0)
                        {
                            t2 = brother.AddWorkDays(brother.LateFinishDate, -WIPTo, true);
                            t2 = activity.AddDelayBackward(t2, relation.Delay);
                            t1 = activity.StartDate.AddDays(activity.ContinuousGapStartingIndex);
                            b1b = t1.AddDays(activity.ContinuousGap);
                            if (t2 >= b1b)
                            {
                                LS = activity.PreviewFinishDate(LS2);
                                if (LS < activity.FinishDate)
                                {
                                    LS = activity.FinishDate;
                                }
                            }
                            if (activity.StartDate > LS2)
                            {
                                LS2 = activity.StartDate;
                            }
                        }
                        // A non-continuous successor that is already finishing at its late finish
                        // gets CriticEnd at the earliest point found.
                        if (!(brother.Continuous) && WIPTo >= 0 && (brother.LateFinishDate == brother.FinishDate))
                        {
                            if (brother.CriticEnd == null || (DateTime)brother.CriticEnd > b1)
                            {
                                brother.CriticEnd = b1;
                            }
                        }
                        // When the latest start equals the actual start, the point WIPFrom days
                        // into this activity is recorded as CriticStart (keeping the earliest).
                        if (LS2 == activity.StartDate)
                        {
                            b1 = activity.PreviewStartDate(activity.StartDate, WIPFrom, true);

                            if (activity.CriticStart == null || (DateTime)activity.CriticStart > b1)
                            {
                                // Comprueba qué parte de la tarea está para procesar una actividad. Si no depende de nadie, da completo
                                activity.CriticStart = b1;
                            }
                        }
                    }
                    // LF and LF2 keep the tightest bound over all successors, and LF never falls
                    // before the actual finish.
                    if (LS < LF)
                    {
                        LF = LS;
                    }                   
                    
                    if (LS2 < LF2)
                    {
                        LF2 = LS2;
                    }
                    if (LF < activity.FinishDate)
                    {
                        LF = activity.FinishDate;
                    }
                    // A relation is critical when both of its ends have no slack for its type. For
                    // SF that is this activity's start and the successor's finish; for SS both
                    // starts; for FS this finish and the successor's start; for FF both finishes.
                    if (relation.Type == Relation.RType.SF && LS2 == activity.StartDate && brother.FinishDate == brother.LateFinishDate)
                    {
                        relation.IsCritical = true;
                    }
                    else if (relation.Type == Relation.RType.SS && LS2 == activity.StartDate && brother.StartDate == brother.LateStartDate)
                    {
                        relation.IsCritical = true;
                    }
                    else if (relation.Type == Relation.RType.FS && LS == activity.FinishDate && brother.StartDate == brother.LateStartDate)
                    {
                        relation.IsCritical = true;
                    }
                    else if (relation.Type == Relation.RType.FF && LS == activity.FinishDate && brother.FinishDate == brother.LateFinishDate)
                    {
                        relation.IsCritical = true;
                    }
                }

                // The late finish only moves earlier than the ProjectFinish it started from.
                if (LF < activity.LateFinishDate)
                {
                    activity.LateFinishDate = LF;
                }
                // Late start is derived from the late finish, unless the successors demand an
                // earlier one; a continuous activity then has its late finish pulled along from
                // that start.
                activity.LateStartDate = activity.PreviewStartDate(activity.LateFinishDate, false);
                if (LF2 < activity.LateStartDate)
                {
                    activity.LateStartDate = LF2;
                    if (activity.Continuous)
                    {
                        activity.LateFinishDate = activity.PreviewFinishDate(LF2);
                    }
                }
                // When the first sub activity of a continuous process is reached, every following
                // sub gets a late start equal to the next working day after the previous sub's
                // late finish, and its late finish and floats are recomputed along the chain.
                if (activity.IsSubActivity && activity.ParentProcess.Continuous && (Activity)activity.ParentProcess.FirstSubActivity == activity)
                {
                    // Exception button because the last sub activity rules all the parent process caldenar
                    for (LinkedListNode<Activity> item = activity.ParentProcess.SubActivities.First; item != null && item.Next != null; item = item.Next)
                    {
                        item.Next.Value.LateStartDate = item.Value.FindNextLaborDay(item.Value.LateFinishDate);
                        item.Next.Value.LateFinishDate = item.Next.Value.PreviewFinishDate(item.Next.Value.LateStartDate);
                        item.Next.Value.StartingFloat = item.Next.Value.CountDaysBetween(item.Next.Value.StartDate, item.Next.Value.LateStartDate);
                        item.Next.Value.FinishingFloat = item.Next.Value.CountDaysBetween(item.Next.Value.FinishDate, item.Next.Value.LateFinishDate);
                    }
                    // The first time for each process, the walk jumps back to the process's last
                    // sub activity, so subs processed earlier are evaluated again against the
                    // chained late dates.
                    if (!doneProcesses.Contains(activity.ParentProcess.Id))
                    {
                        doneProcesses.Add(activity.ParentProcess.Id);
                        nextIndex = SortedActivites.IndexOf(activity.ParentProcess.LastSubActivity);
                    }
                }

                // Floats are day counts between actual and late dates on the activity's own
                // calendar.
                activity.StartingFloat = activity.CountDaysBetween(activity.StartDate, activity.LateStartDate);
                activity.FinishingFloat = activity.CountDaysBetween(activity.FinishDate, activity.LateFinishDate);
                // Internal float applies only to non-continuous activities with a gap. It is the
                // gap length when the gap begins after the critical start, or after the start when
                // there is none, and 0 otherwise.
                if (activity.Continuous || activity.ContinuousGap == 0)
                {
                    activity.InternalFloat = 0;
                }
                else
                {
                    t1 = activity.StartDate;
                    b1 = t1.AddDays(activity.ContinuousGapStartingIndex);
                    b1b = b1.AddDays(activity.ContinuousGap);
                    if (activity.CountDaysBetween(activity.CriticStart != null ? (DateTime)activity.CriticStart : activity.StartDate, b1) > 0)
                    {
                        activity.InternalFloat = activity.CountDaysBetween(b1, b1b);
                    }
                    else
                    {
                        activity.InternalFloat = 0;
                    }
                }
            }
        }

        /// <summary> Importa o actualiza las plantas leídas del modelo IFC </summary>
        public void ImportLevels(List<IFCLevel> iFCLevels)
        {
            // Only entries marked Import are applied. "New" adds a level and "Modify Name" renames
            // an existing one; any other Action is ignored.
            DLevel level;
            for (int i = 0; i < iFCLevels.Count; i++)
            {
                if (iFCLevels[i].Import)
                {
                    if (iFCLevels[i].Action == "New")
                    {
                        // New levels take the IFC entity label as ID and the elevation as
                        // Position.
                        Levels.Add(new DLevel
                        {
                            ID = iFCLevels[i].EntityLabel.ToString(),
                            Name = iFCLevels[i].Name,
                            Position = iFCLevels[i].Elevation,
                            Description = ""
                        });
                    }
                    else if (iFCLevels[i].Action == "Modify Name")
                    {
                        // Matching is by exact equality of elevations as doubles; if no level has
                        // that position, nothing changes.
                        level = FindLevelByPosition(iFCLevels[i].Elevation);
                        if (level != null)
                        {
                            level.Name = iFCLevels[i].Name;
                            level.Position = iFCLevels[i].Elevation;
                        }
                    }
                }
            }
        }

        public DLevel FindLevelById(string id)
        {
            // Linear search that stops at the first match; null when no level has that ID.
            DLevel result = null;
            for (int i = 0; i < Levels.Count && result == null; i++)
            {
                if (Levels[i].ID == id)
                {
                    result = Levels[i];
                }
            }
            return result;
        }

        public DLevel FindLevelByPosition(double pos)
        {
            // Exact double comparison, so positions must match to the last bit; null when none
            // does.
            DLevel result = null;
            for (int i = 0; i < Levels.Count && result == null; i++)
            {
                if (Levels[i].Position == pos)
                {
                    result = Levels[i];
                }
            }
            return result;
        }

        public Activity FindActivityByGlobalId_Lazy(int globalId)
        {
            // Linear scan of SortedActivites, so only activities in the sorted list can be found;
            // returns null otherwise.
            Activity result = null;
            for (int i = 0; i < SortedActivites.Count && result == null; i++)
            {
                if (SortedActivites[i].GlobalId == globalId)
                {
                    result = SortedActivites[i];
                }
            }
            return result;
        }

        /// <summary> Recalcula la fecha de fin del proyecto como la mayor de las actividades </summary>
        public void UpdateFinishDate()
        {
            // Stays DateTime.MinValue when SortedActivites is empty.
            ProjectFinish = DateTime.MinValue;
            for (int i = 0; i < SortedActivites.Count; i++)
            {
                if (SortedActivites[i].FinishDate > ProjectFinish)
                {
                    ProjectFinish = SortedActivites[i].FinishDate;
                }
            }
        }

        /// <summary> Resetea las sobrecargas y recalcula el consumo de los recursos </summary>
        public void UpdateResourceConsumption(bool ForceCompute = false)
        {
            // Overload flags are always cleared. A sub activity clears them on its parent process,
            // any other activity on itself.
            for (int i = 0; i < SortedActivites.Count; i++)
            {
                if (SortedActivites[i].IsSubActivity)
                {
                    SortedActivites[i].ParentProcess.OverConsumptionByActivity = SortedActivites[i].ParentProcess.OverConsumptionByProject = false;
                }
                else
                {
                    SortedActivites[i].OverConsumptionByActivity = SortedActivites[i].OverConsumptionByProject = false;
                }
            }
            // Consumption is only recomputed when the global option is on or the caller forces it;
            // otherwise the flags simply stay cleared.
            if (!Variables.ComputeOverConsumption && !ForceCompute)
            {
                return;
            }
            foreach (Chapter chapter in Chapters)
            {
                // Resources whose ID contains "%" are skipped. UpdateSCurve prices such resources
                // as a share of the resources whose IDs start with the same prefix.
                foreach (Resource resource in chapter.Resources.Where(x => !x.ID.Contains("%")))
                {
                    resource.UpdateConsumption();
                }
            }
        }

        /// <summary> True when an Excel window shows a workbook of that file name (its title may omit the extension) </summary>
        public static bool CheckExcelFileIsOpen(string fileName)
        {
            // Matching is by case-insensitive substring of an Excel main window title, without the
            // extension, so "Report" also matches a window titled "Report2.xlsx".
            string name = Path.GetFileNameWithoutExtension(fileName);
            return Process.GetProcessesByName("EXCEL").Any(p => p.MainWindowTitle.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary> Abre un fichero en Excel </summary>
        public static void ShowExcelFile(string filename)
        {
            // Releases the managed wrapper's reference to the Excel application; GC.Collect in
            // finally runs whether or not the release threw.
            void ReleaseObject(object obj)
            {
                try
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
                    obj = null;
                }
                catch (Exception)
                {
                    obj = null;
                }
                finally
                {
                    GC.Collect();
                }
            }

            // Excel is made visible before the workbook opens, so the user sees it load.
            Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application
            {
                Visible = true
            };
            if (excel != null)
            {
                try
                {
                    // After a successful open the window is maximized and this code lets go of the
                    // application object, leaving Excel open for the user.
                    excel.Workbooks.Open(filename);
                    excel.WindowState = Microsoft.Office.Interop.Excel.XlWindowState.xlMaximized;
                    ReleaseObject(excel);
                }
                catch (Exception ex)
                {
                    // If opening fails the error is shown and Excel is told to quit, so no hidden
                    // instance is left running.
                    MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Excel_Reports);
                    excel.Quit();
                }
            }
            else
            {
                MessageBox.Show(Lanravio.Properties.Resources.Excel_Report_Finished, Lanravio.Properties.Resources.Excel_Reports);
            }
        }

        /// <summary> Calcula la curva S de coste y facturación pendientes por día </summary>
        public void UpdateSCurve()
        {
            // Any exception stops the calculation silently and leaves RBudget and RBilling as far
            // as they had been filled.
            try
            {
                // Both lists must exist; this method reads AllActivites, so DepthFirstOrder must
                // have run.
                if (SortedActivites == null || AllActivites == null)
                {
                    return;
                }
                // Both curves are rebuilt from nothing on every call.
                RBudget.Clear();
                RBilling.Clear();
                DateTime day;
                int pendingDays, executedDays;
                double dayCost, dayQuantity, pendingQuantity, difference;
                List<int> percentResources;
                DateTime firstDay;
                // Only final activities still below 99.99 % executed add pending cost.
                foreach (Activity act in AllActivites.Where(x => x.Tpcexecuted < 99.99 && x.IsFinal))
                {
                    double activityCost = 0;
                    firstDay = DateTime.MinValue;
                    // Repeated activities are spread sub activity by sub activity, each from its
                    // own start date.
                    if (act.Repeats > 1)
                    {
                        foreach (Activity sub in act.SubActivities)
                        {
                            // Pending days are the duration times the pending share, rounded up:
                            // Duration 10 at 35 % executed gives ceil(6.5) = 7.
                            pendingDays = (int)Math.Ceiling(sub.Duration * ((100 - Math.Round(sub.Tpcexecuted, 2)) / 100));
                            if (pendingDays != 0)
                            {
                                // Pending quantity is spread evenly: quantity 200 at 35 % executed
                                // leaves 130, which is 130 / 7 ≈ 18.57 per day.
                                pendingQuantity = (100 - Math.Round(sub.Tpcexecuted, 2)) / 100 * sub.Quantity;
                                dayQuantity = 1.0 / pendingDays * pendingQuantity;
                                // The walk starts at the first day not yet executed and runs to
                                // the sub's real duration.
                                executedDays = (int)Math.Floor(sub.RealExecutedDays);
                                day = sub.StartDate.AddDays(executedDays);
                                for (int k = executedDays; k < sub.real_duration; k++)
                                {
                                    dayCost = 0;
                                    // Marked days and days inside the parent's continuous gap
                                    // carry no cost, but the date still advances.
                                    if (!act.IsMarked(day) && !act.IsInContiniousGap(day))
                                    {
                                        percentResources = null;
                                        for (int r = 0; r < act.Resources.Count; r++)
                                        {
                                            // Percentage resources are set aside and priced after
                                            // the direct ones of the same day.
                                            if (act.Resources[r].Resource.ID.Contains("%"))
                                            {
                                                if (percentResources == null)
                                                {
                                                    percentResources = new List<int>();
                                                }
                                                percentResources.Add(r);
                                            }
                                            else
                                            {
                                                dayCost += act.Resources[r].UnitCost * dayQuantity;
                                            }
                                        }
                                        if (percentResources != null)
                                        {
                                            for (int p = 0; p < percentResources.Count; p++)
                                            {
                                                // A percentage resource is priced on the text before
                                                // "%". For "MO%" with Consuption 0.03, and resources
                                                // "MO01" and "MO02" whose cost times consumption
                                                // times daily quantity are 50 and 30, it adds 0.03 ×
                                                // 80 = 2.4.
                                                string criteria = act.Resources[percentResources[p]].Resource.ID.Substring(0, act.Resources[percentResources[p]].Resource.ID.IndexOf("%"));
                                                double baseCost = 0;
                                                foreach (ActivityResource res in act.Resources.Where(x => x.Resource.ID.StartsWith(criteria) && !x.Resource.ID.Contains("%")))
                                                {
                                                    baseCost = baseCost + (double)res.Resource.CostByConsuption.Value * (double)res.Consuption * dayQuantity;
                                                }
                                                dayCost += act.Resources[percentResources[p]].Consuption * baseCost;
                                            }
                                        }
                                        // Costs from different activities on the same day add up.
                                        if (RBudget.ContainsKey(day))
                                        {
                                            RBudget[day] = RBudget[day] + dayCost;
                                        }
                                        else
                                        {
                                            RBudget.Add(day, dayCost);
                                        }
                                        if (RBilling.ContainsKey(day))
                                        {
                                            RBilling[day] = RBilling[day] + dayQuantity * act.Billingprice;
                                        }
                                        else
                                        {
                                            RBilling.Add(day, dayQuantity * act.Billingprice);
                                        }
                                        activityCost += dayCost;
                                    }
                                    // Marks the first day of this walk that already has a cost
                                    // entry, from this or an earlier activity, so it can take the
                                    // rounding remainder.
                                    if (firstDay == DateTime.MinValue && RBudget.ContainsKey(day))
                                    {
                                        firstDay = day;
                                    }
                                    day = day.AddDays(1);
                                }
                            }
                        }
                        // Any gap above 0.01 between the activity's TotalCost and the summed daily
                        // cost is added to that first day, so the curve totals match the budget.
                        // If no day was recorded the lookup throws and the outer catch ends the
                        // calculation.
                        difference = act.TotalCost - activityCost;
                        if (Math.Abs(difference) > 0.01)
                        {
                            RBudget[firstDay] = RBudget[firstDay] + difference;
                        }
                    }
                    else
                    {
                        double alpha, alphaQuantity, exponent, learningQuantity;
                        // Pending days are the remaining real duration rounded up, minus gap days
                        // in that span. With real duration 12, 4.5 days executed and 2 gap days
                        // left, that is ceil(7.5) − 2 = 6.
                        pendingDays = (int)Math.Ceiling(act.real_duration - act.RealExecutedDays);
                        pendingDays -= act.CountGapsBetween((int)Math.Floor(act.RealExecutedDays), act.real_duration);
                        pendingQuantity = (100 - act.Tpcexecuted) / 100 * act.Quantity;
                        dayQuantity = pendingQuantity / pendingDays;
                        executedDays = (int)Math.Floor(act.RealExecutedDays);
                        day = act.StartDate.AddDays(executedDays);
                        // With no quantity, alpha 1 turns the learning curve off and every day
                        // uses the even rate.
                        if (act.Quantity == 0)
                        {
                            alpha = 1;
                            alphaQuantity = 0;
                            exponent = 0;
                        }
                        else
                        {
                            // Curva de aprendizaje
                            alpha = act.GetAlphaLearinig();
                            alphaQuantity = alpha * act.Quantity / act.Duration;
                            exponent = (Math.Log10(act.Quantity) - Math.Log10(alphaQuantity)) / Math.Log10(act.Duration);
                        }
                        int workedDay = executedDays;
                        activityCost = 0;
                        for (int k = executedDays; k < act.real_duration; k++)
                        {
                            dayCost = 0;
                            if (!act.IsMarked(day) && !act.IsInContiniousGap(day))
                            {
                                percentResources = null;
                                // Only working days move the curve forward, so gaps and marked
                                // days do not advance it.
                                workedDay++;
                                for (int r = 0; r < act.Resources.Count; r++)
                                {
                                    if (act.Resources[r].Resource.ID.Contains("%"))
                                    {
                                        if (percentResources == null)
                                        {
                                            percentResources = new List<int>();
                                        }
                                        percentResources.Add(r);
                                    }
                                    else if (Array.IndexOf(Variables.CapitulosLieneales, act.Resources[r].Resource.Chapter) < 0 && !act.IsSubActivity && alpha != 1)
                                    {
                                        learningQuantity = alphaQuantity * (Math.Pow(workedDay, exponent) - Math.Pow(workedDay - 1, exponent));
                                        dayCost += act.Resources[r].UnitCost * learningQuantity;
                                        // The learned daily quantity then also drives billing and
                                        // any percentage resource priced later that day.
                                        dayQuantity = learningQuantity;
                                    }
                                    else
                                    {
                                        dayCost += act.Resources[r].UnitCost * dayQuantity;
                                    }
                                }
                                if (percentResources != null)
                                {
                                    for (int p = 0; p < percentResources.Count; p++)
                                    {
                                        string criteria = act.Resources[percentResources[p]].Resource.ID.Substring(0, act.Resources[percentResources[p]].Resource.ID.IndexOf("%"));
                                        double baseCost = 0;
                                        foreach (ActivityResource res in act.Resources.Where(x => x.Resource.ID.StartsWith(criteria) && !x.Resource.ID.Contains("%")))
                                        {
                                            baseCost = baseCost + (double)res.Resource.CostByConsuption.Value * (double)res.Consuption * dayQuantity;
                                        }
                                        dayCost += act.Resources[percentResources[p]].Consuption * baseCost;
                                    }
                                }
                                if (RBudget.ContainsKey(day))
                                {
                                    RBudget[day] = RBudget[day] + dayCost;
                                }
                                else
                                {
                                    RBudget.Add(day, dayCost);
                                }
                                if (RBilling.ContainsKey(day))
                                {
                                    RBilling[day] = RBilling[day] + dayQuantity * act.Billingprice;
                                }
                                else
                                {
                                    RBilling.Add(day, dayQuantity * act.Billingprice);
                                }
                            }
                            if (firstDay == DateTime.MinValue && RBudget.ContainsKey(day))
                            {
                                firstDay = day;
                            }
                            day = day.AddDays(1);
                            // Cost from every day, zero days included, adds to the activity total
                            // used for the remainder check.
                            activityCost += dayCost;
                        }
                        difference = act.TotalCost - activityCost;
                        if (Math.Abs(difference) > 0.01)
                        {
                            RBudget[firstDay] = RBudget[firstDay] + difference;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The key text is hashed with MD5 to 16 bytes, which TripleDES takes as its key.
        /// Encryption uses ECB with PKCS7 padding and returns Base64, so Desencriptar needs the
        /// same key string.
        /// </summary>
        public static string Encriptar(string key, string acodificar)
        {
            string toEncrypt = acodificar;
            byte[] keyArray;
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);
            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
            keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
            hashmd5.Clear();
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider
            {
                Key = keyArray,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        public static string Desencriptar(string key, string adescodificar)
        {
            byte[] keyArray;
            // Input must be valid Base64; otherwise Convert.FromBase64String throws
            // FormatException before any decryption.
            byte[] toEncryptArray = Convert.FromBase64String(adescodificar);

            MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
            keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
            hashmd5.Clear();
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider
            {
                Key = keyArray,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
            // Mirrors Encriptar with the same key derivation and mode, and decodes the plain bytes
            // as UTF-8.
            ICryptoTransform cTransform = tdes.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            tdes.Clear();
            return Encoding.UTF8.GetString(resultArray);
        }
        #endregion

        #region Load & Save
        /// <summary> Pregunta antes de sobrescribir un fichero de copia de seguridad </summary>
        public bool OverwritteBaclupFile(string fileWithPath)
        {
            // Backup files are named like "proj.00003.smartp". Without the extension the last dot
            // segment is the number, here 3, which triggers the question.
            string fileName = Path.GetFileNameWithoutExtension(fileWithPath);
            if (fileName.Contains("."))
            {
                string[] parts = fileName.Split('.');
                int number;
                int.TryParse(parts[parts.Length - 1], out number);
                // A name whose last segment is not a number, or is 0, is written without asking;
                // so is a name with no dot at all.
                if (number == 0)
                {
                    return true;
                }
                if (MessageBox.Show("You are overwriting a Lanravio backup file." + "\n" + Lanravio.Properties.Resources.Do_you_want_to_proceed, "Overwrite backup file", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null after writing the package to disk. When no path is given, or its folder
        /// does not exist, it writes nothing and returns the XML text instead.
        /// </summary>
        public string Save(string fileWithPath, bool update_project_path = true)
        {
            // Variables.IsSaving is check in main window to stop compute timer while saving
            Variables.IsSaving = true;
            // Path and root file name

            string tmpFilePathName = Path.GetDirectoryName(fileWithPath);

            // Bare file name, used both as the backup search pattern and as the stem of backup
            // names.
            string fileName = Path.GetFileNameWithoutExtension(fileWithPath);

            XmlDocument doc = new XmlDocument();
            // Models are saved relative to this Uri, and only when a path was given.
            Uri pathInfo2 = fileWithPath == null ? null : new Uri(fileWithPath);

            XmlNode root = doc.CreateElement("Project");
            doc.AppendChild(root);
            XmlNode node;
            XmlAttribute attr = doc.CreateAttribute("ProjectStart");
            XmlAttribute attStart = attr;
            DateTime projectStart = ProjectStart;
            // Dates are written with the current culture's format, and LoadFromXml parses them
            // with the current culture, so a file reads back correctly under the same culture
            // settings.
            string str = projectStart.ToString();
            attStart.Value = str;
            root.Attributes.Append(attr);
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            attr = doc.CreateAttribute("LanravioVersion");
            // Records the executing assembly's file version, with a fixed prefix, in the file
            // header.
            attr.Value = "2027-" + myFileVersionInfo.FileVersion;
            root.Attributes.Append(attr);

            // The deadline attribute is written only when a deadline is set; on load its absence
            // leaves the deadline null.
            if (ProjectDeadLine.HasValue)
            {
                attr = doc.CreateAttribute("ProjectDeadLine");
                XmlAttribute attprojectEndLimit = attr;
                DateTime? projectDeadLine = ProjectDeadLine;
                string str2 = projectDeadLine.ToString();
                attprojectEndLimit.Value = str2;
                root.Attributes.Append(attr);
            }

            // Graph Mode (Linear, Waterfall, etc)
            attr = doc.CreateAttribute("GraphMode");
            // Enum name; LoadFromXml recognises Linear, Expanded and Takt and falls back to
            // Expanded when the attribute is missing.
            attr.Value = Variables.GraphMode.ToString();
            root.Attributes.Append(attr);

            // Guardar los departamentos => Un proyecto tiene su estructura de departamentos sobre los que existen un subtress(Departments.SubDepartmentList)
            node = doc.CreateElement("Departments");
            root.AppendChild(node);
            foreach (Department item in Departments)
            {
                // Each classification writes itself under its section node; LoadFromXml looks
                // sections up by element name.
                item.Save(doc, node);
            }
            // Responsibles
            node = doc.CreateElement("Responsibles");
            root.AppendChild(node);
            foreach (Responsible item in Responsibles)
            {
                item.Save(doc, node);
            }
            // Phases
            node = doc.CreateElement("Phases");
            root.AppendChild(node);
            foreach (Phase item in Phases)
            {
                item.Save(doc, node);
            }
            // Zones
            node = doc.CreateElement("Zones");
            root.AppendChild(node);
            foreach (Zone item in Zones)
            {
                item.Save(doc, node);
            }
            // Areas
            node = doc.CreateElement("Areas");
            root.AppendChild(node);
            foreach (Area item in Areas)
            {
                item.Save(doc, node);
            }
            // Polynomial_Formula
            node = doc.CreateElement("Polynomial_Formula");
            root.AppendChild(node);
            foreach (Polynomial_Monomial item in Polynomial_Formula)
            {
                item.Save(doc, node);
            }

            // BIM model
            if (IFCModel != null)
            {
                // Records which model is active so that LoadFromXml can select it again by Id.
                attr = doc.CreateAttribute("ActualIFC");
                attr.Value = IFCModel.Id;
                root.Attributes.Append(attr);
            }
            // 3D Reference Project Plan Background
            if (BackGroundImagePath != null && BackGroundImagePath != "")
            {
                attr = doc.CreateAttribute("HasBackGroundImage");
                root.Attributes.Append(attr);
                // Only the file name is stored; LoadFromXml looks for it inside the unpacked
                // package folder.
                attr.Value = Path.GetFileName(BackGroundImagePath);
            }

            // Save IFC files from the buffer area
            node = doc.CreateElement("Models");
            root.AppendChild(node);
            if (pathInfo2 != null)
            {
                // Each model writes its entry relative to the project file location.
                foreach (IFCModel model in IFCModels)
                {
                    model.Save(doc, node, pathInfo2);
                }
            }
            // Levels
            node = doc.CreateElement("Levels");
            root.AppendChild(node);
            foreach (DLevel item in Levels)
            {
                item.Save(doc, node);
            }
            // Calendars
            node = doc.CreateElement("Calendars");
            root.AppendChild(node);
            foreach (Calendario item in Calendars)
            {
                item.Save(doc, node);
            }
            // Guardar los recursos
            node = doc.CreateElement("Chapters");
            root.AppendChild(node);
            // Guardar todos los cap'ituls
            foreach (Chapter rfc in Chapters)
            {
                rfc.Save(doc, node);
            }
            // Guardar las nuevas tareas
            node = doc.CreateElement("Activities");
            root.AppendChild(node);
            // Calling DepthFirstOrder here also refreshes AllActivites, and the same order is used
            // for activities and relations.
            List<Activity> orderedAct = DepthFirstOrder();
            foreach (Activity act in orderedAct)
            {
                act.Save(doc, node);
            }
            // Guardar los Nodos del arbol
            node = doc.CreateElement("Nodes");
            root.AppendChild(node);
            // Guardar todos los procesos que contienen a las tareas. El proceso determina que calendario tienen las tareas
            foreach (ActivityNode item in DepthFirstOrderNodes())
            {
                item.Save(doc, node);
            }
            // Relaciones de dependencia entre actividades
            node = doc.CreateElement("Relations");
            root.AppendChild(node);
            // Floater runtime relations Super-relations many to many with sub-activities, don't include sub-relations
            HashSet<Relation> storedRelations = new HashSet<Relation>();
            foreach (Activity act in orderedAct)
            {
                foreach (Relation rel in act.Successors)
                {
                    // Every direct successor relation of every activity is written.
                    rel.Save(doc, node);
                }
                if (act.IsProcess) // Proccess may have Sub-Relations
                {

                    foreach (Activity sub in act.SubActivities)
                    {
                        foreach (Relation rel in sub.Successors)
                        {
                            if (rel.ToActivity.ParentProcess != rel.FromActivity.ParentProcess
                                && !storedRelations.Contains(rel.GroupLeader)) // Background sub-relations don't save
                            {
                                rel.GroupLeader.Save(doc, node);
                                storedRelations.Add(rel.GroupLeader);
                            }
                        }
                    }
                }
            }
            // Histogram Resources : For example, Crane or labour specialities)
            node = doc.CreateElement("HistogramResources");
            root.AppendChild(node);
            foreach (Resource res in HistogramResources)
            {
                // Only resource IDs are stored; the resources themselves live in the Chapters
                // section.
                XmlNode xw = doc.CreateElement("Resource");
                attr = doc.CreateAttribute("ID");
                attr.Value = res.ID;
                xw.Attributes.Append(attr);
                node.AppendChild(xw);
            }
            /// BaseLines completeds
            node = doc.CreateElement("BaseLines");
            root.AppendChild(node);
            for (int i = 0; i < BaseLines.Count; i++)
            {
                // Baselines are stored as name and GlobalId; their data stays in separate files
                // found through BaseLine.GetFilePath.
                XmlNode bsl = doc.CreateElement("BaseLine");
                attr = doc.CreateAttribute("Name");
                attr.Value = BaseLines[i].Name;
                bsl.Attributes.Append(attr);
                attr = doc.CreateAttribute("GlobalId");
                attr.Value = BaseLines[i].GlobalId.ToString();
                bsl.Attributes.Append(attr);
                node.AppendChild(bsl);
            }
            /// Controles 
            node = doc.CreateElement("Controls");
            root.AppendChild(node);
            for (int i = 0; i < Controls.Count; i++)
            {
                // Controls also keep date and actual cost here, so summaries can be shown without
                // opening each control file.
                XmlNode bsl = doc.CreateElement("Control");
                attr = doc.CreateAttribute("Name");
                attr.Value = Controls[i].Name;
                bsl.Attributes.Append(attr);
                attr = doc.CreateAttribute("ActualCost");
                attr.Value = Controls[i].ActualCost.ToString();
                bsl.Attributes.Append(attr);
                attr = doc.CreateAttribute("Date");
                XmlAttribute attDate = attr;
                DateTime date = Controls[i].Date;
                str = date.ToString();
                attDate.Value = str;
                bsl.Attributes.Append(attr);
                attr = doc.CreateAttribute("GlobalId");
                attr.Value = Controls[i].GlobalId.ToString();
                bsl.Attributes.Append(attr);
                node.AppendChild(bsl);
            }
            /// Backup
            if (fileWithPath != null)
            {
                // Check if the directory exist
                if (Directory.Exists(Path.GetDirectoryName(fileWithPath)))
                {
                    /// For backUp.
                    string searchPattern = fileName + ("*");
                    // Existing project and backup files in the folder whose names start with the
                    // project name.
                    string[] files1 = Directory.GetFiles(tmpFilePathName, searchPattern); // List the full name of project files
                    // Backups are only made when Variables.IsNeededToSaveProject is true.
                    if (Variables.IsNeededToSaveProject) 
                    {
                        // Stablish NewNumber
                        int backU = 0;                                               
                        foreach (string path in files1)
                        {
                            // The backup number is the second-to-last dot segment:
                            // "proj.00012.smartp" gives 12. Names with fewer than three segments
                            // are ignored.
                            string[] allBakup = path.Split('.');
                            if (allBakup.Length > 2)
                            {
                                int num;
                                int.TryParse(allBakup[allBakup.Length - 2], out num);
                                backU = Math.Max(backU, num);
                            }
                        }
                        // Next number is the highest found plus one, written with five digits:
                        // after 12 comes "proj.00013.smartp".
                        backU = backU + 1;
                        // Save & organize
                        if (File.Exists(fileWithPath))
                        {
                            // The current file is copied before it is overwritten, and only if it
                            // exists. From number 9999 on no copy is made and the user is told to
                            // clear old backups.
                            if (backU < 9999)
                            {
                                string dest = fileName + "." + backU.ToString("D5") + ".smartp";
                                File.Copy(fileWithPath, tmpFilePathName + @"\" + dest);
                            }
                            else
                            {

                                MessageBox.Show("Maximum backup versions reached.!!!\n\n" +
                                                "Please delete or move old backup files from this directory to continue backing up your data."
                                                + "Note that Lanravio numbers versions starting from the highest number.", "Max number of versions", MessageBoxButton.OK, MessageBoxImage.Hand);
                            }
                        }
                    }
                    // Save main file
                    doc.Save(MainFilePath);
                    SaveProjectSettings();
                    try
                    {
                        SavePackage(fileWithPath);
                    }
                    catch
                    {
                        Variables.IsSaving = false;
                        // The saving flag is cleared before the error is passed on, so the compute
                        // timer is not left stopped.
                        throw;
                    }
                    // Actualiza la ruta todavia no hay.
                    if (update_project_path)
                    {
                        // Save-as style calls can pass false to write elsewhere without changing
                        // the project's own path.
                        FilePath = fileWithPath;
                    }
                    Variables.IsSaving = false;
                    return null;
                }
            }
            Variables.IsSaving = false;
            return doc.OuterXml;
        }

        /// <summary>
        /// The path argument is replaced by the user's choice. Returns null when the dialog is
        /// cancelled or no baseline is selected, and "ok" once the file is written.
        /// </summary>
        public string Save_PPM_XML(string Path, string name)
        {
            //Export file dialog for user to select folder            
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog()
            {
                FileName = name,
                Title = "Export XML file for Power BI",
                Filter = "XML files (*.xml)|*.xml",
                RestoreDirectory = true,
            };

            if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return null;

            //If "Save" button is clicked            
            Path = saveFileDialog.FileName;

            XmlDocument doc = new XmlDocument();
            Uri pathInfo2 = Path == null ? null : new Uri(Path);

            // Start XML document
            XmlNode root = doc.CreateElement("Project");
            doc.AppendChild(root);

            XmlNode node, subnode, child;
            XmlAttribute attr;

            //get S Curve            
            double totalCost = 0;
            double totalActualCost = 0;
            double maxActualCost = 0;
            double maxPlanValue = 0;
            // Refreshes RBudget and RBilling so the remaining-value section matches the current
            // schedule.
            UpdateSCurve();

            BaseLine currentBaseLine = CurrentBaseLine;
            if (currentBaseLine == null)
            {
                System.Windows.MessageBox.Show(Lanravio.Properties.Resources.No_base_line_selected__Please_select_one_in_the_selector_or_create_a_new_one_the_Main_tab, Lanravio.Properties.Resources.No_Baseline_selected_, MessageBoxButton.OK, MessageBoxImage.Hand);
                return null;
            }
            Dictionary<DateTime, double> planCost = new Dictionary<DateTime, double>();
            Dictionary<DateTime, double> planBilling = new Dictionary<DateTime, double>();

            //Get plan Cost and Billing Values
            foreach (KeyValuePair<int, BaseLineActivity> baseLineActivity in currentBaseLine.Activities)
            {
                if (baseLineActivity.Value.Repeats <= 1)
                {

                    foreach (KeyValuePair<DateTime, double> keyValuePair in baseLineActivity.Value.DayBudget)
                    {
                        double value = keyValuePair.Value;
                        if (planCost.ContainsKey(keyValuePair.Key))
                        {
                            planCost[keyValuePair.Key] = planCost[keyValuePair.Key] + value;
                        }
                        else
                            planCost.Add(keyValuePair.Key, value);
                        totalCost = totalCost + value;
                    }
                    foreach (KeyValuePair<DateTime, double> keyValuePair in baseLineActivity.Value.DayBilling)
                    {
                        double value = keyValuePair.Value;
                        if (planBilling.ContainsKey(keyValuePair.Key))
                        {
                            planBilling[keyValuePair.Key] = planBilling[keyValuePair.Key] + value;
                        }
                        else
                            planBilling.Add(keyValuePair.Key, value);
                    }
                }
            }
            // Sum of the pending cost per day from UpdateSCurve.
            foreach (KeyValuePair<DateTime, double> keyValuePair in RBudget)
                totalActualCost = totalActualCost + keyValuePair.Value;

            Dictionary<DateTime, double> actualCost = new Dictionary<DateTime, double>();
            Dictionary<DateTime, double> planValue = new Dictionary<DateTime, double>();
            Dictionary<DateTime, double> earnedValue = new Dictionary<DateTime, double>();


            using (IEnumerator<ControlRep> enumerator = Controls.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    ControlRep controlRep = enumerator.Current;
                    // Keyed by control date, so two controls on the same date make Add throw.
                    actualCost.Add(controlRep.Date, controlRep.ActualCost);
                    maxActualCost = Math.Max(maxActualCost, controlRep.ActualCost);
                    double num2 = 0.0;
                    // Planned value at a control date is the planned cost of every day up to and
                    // including that date.
                    foreach (KeyValuePair<DateTime, double> keyValuePair in planCost.Where(x => x.Key <= controlRep.Date))
                        num2 = num2 + keyValuePair.Value;
                    planValue.Add(controlRep.Date, num2);
                    Control control1 = Control.LoadControl(controlRep, this);
                    double num3 = 0.0;
                    foreach (KeyValuePair<int, ActivityControl> keyValuePair in control1.Activities)
                    {
                        if (!CurrentBaseLine.Activities.ContainsKey(keyValuePair.Key))
                        {
                            continue;
                        }
                        double unitCost = CurrentBaseLine.Activities[keyValuePair.Key].UnitCost;
                        // Earned value adds, for each control activity also in the baseline,
                        // executed percent × quantity × baseline unit cost / 100: 40 % of 250
                        // units at 12 gives 1200. Control activities missing from the baseline are
                        // skipped.
                        double num4 = keyValuePair.Value.TPCExecuted * keyValuePair.Value.Quantity * unitCost / 100.0;
                        num3 = num3 + num4;
                    }

                    earnedValue.Add(controlRep.Date, num3);
                    maxPlanValue = Math.Max(maxPlanValue, num3);
                }
            }

            // The planned span runs from the earliest baseline start to the latest baseline
            // finish.
            DateTime _minDate = DateTime.MaxValue;
            DateTime _maxDate = DateTime.MinValue;

            foreach (KeyValuePair<int, BaseLineActivity> item in currentBaseLine.Activities)
            {
                if (_minDate > item.Value.StartDate)
                {
                    _minDate = item.Value.StartDate;
                }
                if (_maxDate < item.Value.FinishDate)
                {
                    _maxDate = item.Value.FinishDate;
                }
            }
            // In a custom .NET format the "/" becomes the current culture's date separator.
            string startDate = _minDate.ToString("MM/dd/yyyy");
            string finishDate = _maxDate.ToString("MM/dd/yyyy");
            node = doc.CreateElement("ProjectDates");
            root.AppendChild(node);

            subnode = doc.CreateElement("ProjectCase");
            node.AppendChild(subnode);
            attr = doc.CreateAttribute("Name");
            attr.Value = "Planned";
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Start");
            attr.Value = startDate;
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Finish");
            attr.Value = finishDate;
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Duration");
            attr.Value = ((_maxDate - _minDate).Days).ToString();
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Progress");

            // Planned progress is the highest earned value as a rounded percent of the planned
            // total, or "0" when nothing was planned.
            attr.Value = totalCost > 0 ? Math.Round(maxPlanValue / totalCost * 100, 0).ToString() : "0";
            subnode.Attributes.Append(attr);

            //"ProjectCase"
            string sProjectStart = projectStart.ToString("MM/dd/yyyy");
            string sProjectFinish = ProjectFinish.ToString("MM/dd/yyyy");
            string sProjectDeadLine = ProjectDeadLine.HasValue ? ((DateTime)ProjectDeadLine).ToString("MM/dd/yyyy") : "";


            subnode = doc.CreateElement("ProjectCase");
            node.AppendChild(subnode);
            attr = doc.CreateAttribute("Name");
            attr.Value = "Current";
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Start");
            attr.Value = sProjectStart;
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Finish");
            attr.Value = sProjectFinish;
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Duration");
            // The current duration is that of the first root activity.
            attr.Value = Activities.ElementAt(0).Duration.ToString();
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Progress");
            // Current progress is the highest control actual cost over the sum of itself and the
            // pending cost, as a percent.
            attr.Value = maxActualCost + totalActualCost > 0 ? (maxActualCost / (maxActualCost + totalActualCost) * 100).ToString() : "0";
            
            subnode.Attributes.Append(attr);

            // The deadline case has the same date as start and finish, or empty text when no
            // deadline is set.
            subnode = doc.CreateElement("ProjectCase");
            node.AppendChild(subnode);
            attr = doc.CreateAttribute("Name");
            attr.Value = "DeadLine";
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Start");
            attr.Value = sProjectDeadLine;
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Finish");
            attr.Value = sProjectDeadLine;
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Duration");
            attr.Value = 0.ToString();
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("Progress");
            attr.Value = "";
            subnode.Attributes.Append(attr);

            //Planned Values
            node = doc.CreateElement("PlannedValues");
            root.AppendChild(node);
            foreach (KeyValuePair<DateTime, double> dic in planCost)
            {
                string date = dic.Key.ToString("MM/dd/yyyy");
                subnode = doc.CreateElement("PV");
                attr = doc.CreateAttribute("Date");
                attr.Value = date;
                subnode.Attributes.Append(attr);
                attr = doc.CreateAttribute("PlannedCost");
                attr.Value = dic.Value.ToString();
                subnode.Attributes.Append(attr);
                attr = doc.CreateAttribute("PlannedBilling");
                // Every planned-cost day needs a planned-billing entry for the same day, or this
                // lookup throws.
                attr.Value = planBilling[dic.Key].ToString();
                subnode.Attributes.Append(attr);
                node.AppendChild(subnode);

            }
            root.AppendChild(node);

            //Remaining Value

            node = doc.CreateElement("RemainingValue");
            root.AppendChild(node);

            foreach (KeyValuePair<DateTime, double> item in RBudget)
            {
                DateTime date = item.Key;
                string date_s = date.ToString("MM/dd/yyyy");

                subnode = doc.CreateElement("RV");
                attr = doc.CreateAttribute("Date");
                attr.Value = date_s;
                subnode.Attributes.Append(attr);
                attr = doc.CreateAttribute("RemainingBudget");
                attr.Value = item.Value.ToString();
                subnode.Attributes.Append(attr);
                attr = doc.CreateAttribute("RemainingBilling");
                // Safe to index because UpdateSCurve always adds RBudget and RBilling entries for
                // the same day together.
                attr.Value = RBilling[date].ToString();
                subnode.Attributes.Append(attr);
                node.AppendChild(subnode);


            }
            root.AppendChild(node);

            //Earned Value
            node = doc.CreateElement("EarnedValue");
            root.AppendChild(node);

            // A zero entry at the project start gives the earned-value curves a common origin.
            subnode = doc.CreateElement("ControlDate");
            attr = doc.CreateAttribute("Date");
            attr.Value = sProjectStart;
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("ActualCost");
            attr.Value = 0.ToString();
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("PlanedValue");
            attr.Value = 0.ToString();
            subnode.Attributes.Append(attr);
            attr = doc.CreateAttribute("EarnedValue");
            attr.Value = 0.ToString();
            subnode.Attributes.Append(attr);
            node.AppendChild(subnode);



            foreach (ControlRep item in Controls)
            {
                string date = item.Date.ToString("MM/dd/yyyy");
                subnode = doc.CreateElement("ControlDate");
                attr = doc.CreateAttribute("Date");
                attr.Value = date;
                subnode.Attributes.Append(attr);
                attr = doc.CreateAttribute("ActualCost");
                // The three lookups use the date keys filled for each control above.
                attr.Value = actualCost[item.Date].ToString();
                subnode.Attributes.Append(attr);
                attr = doc.CreateAttribute("PlanedValue");
                attr.Value = planValue[item.Date].ToString();
                subnode.Attributes.Append(attr);
                attr = doc.CreateAttribute("EarnedValue");
                attr.Value = earnedValue[item.Date].ToString();
                subnode.Attributes.Append(attr);
                node.AppendChild(subnode);

            }

            //Write Locations
            node = doc.CreateElement("Locations");
            root.AppendChild(node);

            subnode = doc.CreateElement("Departments");
            node.AppendChild(subnode);
            // Each classification lists its entries, or a single "None" entry when empty, matching
            // the "None" used in budget items without that classification.
            if (Departments.Count > 0)
            {


                foreach (Department item in Departments)
                {
                    child = doc.CreateElement("Department");
                    subnode.AppendChild(child);
                    attr = doc.CreateAttribute("Id");
                    attr.Value = item.ID;
                    child.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Name");
                    attr.Value = item.Name;
                    child.Attributes.Append(attr);

                    child.Attributes.Append(attr);

                }
            }
            else
            {
                child = doc.CreateElement("Department");
                subnode.AppendChild(child);
                attr = doc.CreateAttribute("Id");
                attr.Value = "None";
                child.Attributes.Append(attr);
                attr = doc.CreateAttribute("Name");
                attr.Value = "None";
                child.Attributes.Append(attr);

                child.Attributes.Append(attr);
            }

            subnode = doc.CreateElement("Responsibles");
            node.AppendChild(subnode);
            if (Responsibles.Count > 0)
            {
                foreach (Responsible item in Responsibles)
                {
                    child = doc.CreateElement("Responsible");
                    subnode.AppendChild(child);
                    attr = doc.CreateAttribute("Id");
                    attr.Value = item.ID;
                    child.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Name");
                    attr.Value = item.Name;
                    child.Attributes.Append(attr);

                    child.Attributes.Append(attr);

                }
            }
            else
            {
                child = doc.CreateElement("Responsible");
                subnode.AppendChild(child);
                attr = doc.CreateAttribute("Id");
                attr.Value = "None";
                child.Attributes.Append(attr);
                attr = doc.CreateAttribute("Name");
                attr.Value = "None";
                child.Attributes.Append(attr);

                child.Attributes.Append(attr);
            }
            
            subnode = doc.CreateElement("Phases");
            node.AppendChild(subnode);
            node.AppendChild(subnode);
            if (Phases.Count > 0)
            {
                foreach (Phase item in Phases)
                {
                    child = doc.CreateElement("Phase");
                    subnode.AppendChild(child);
                    attr = doc.CreateAttribute("Id");
                    attr.Value = item.ID;
                    child.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Name");
                    attr.Value = item.Name;
                    child.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Quantity");
                    attr.Value = item.Qtty.ToString();
                    child.Attributes.Append(attr);
                    child.Attributes.Append(attr);

                }
            }
            else
            {
                child = doc.CreateElement("Phase");
                subnode.AppendChild(child);
                attr = doc.CreateAttribute("Id");
                attr.Value = "None";
                child.Attributes.Append(attr);
                attr = doc.CreateAttribute("Name");
                attr.Value = "None";
                child.Attributes.Append(attr);
                attr = doc.CreateAttribute("Quantity");
                attr.Value = 0.ToString();
                child.Attributes.Append(attr);
                child.Attributes.Append(attr);
            }
            
            subnode = doc.CreateElement("Zones");
            node.AppendChild(subnode);
            if (Zones.Count > 0)
            {
                foreach (Zone item in Zones)
                {
                    child = doc.CreateElement("Zone");
                    subnode.AppendChild(child);
                    attr = doc.CreateAttribute("Id");
                    attr.Value = item.ID;
                    child.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Name");
                    attr.Value = item.Name;
                    child.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Quantity");
                    attr.Value = item.Qtty.ToString();
                    child.Attributes.Append(attr);
                    child.Attributes.Append(attr);

                }
            }
            else
            {
                child = doc.CreateElement("Zone");
                subnode.AppendChild(child);
                attr = doc.CreateAttribute("Id");
                attr.Value = "None";
                child.Attributes.Append(attr);
                attr = doc.CreateAttribute("Name");
                attr.Value = "None";
                child.Attributes.Append(attr);
                attr = doc.CreateAttribute("Quantity");
                attr.Value = 0.ToString();
                child.Attributes.Append(attr);
                child.Attributes.Append(attr);
            }
            
            subnode = doc.CreateElement("Areas");
            node.AppendChild(subnode);
            if (Areas.Count > 0)
            {
                foreach (Area item in Areas)
                {
                    child = doc.CreateElement("Area");
                    subnode.AppendChild(child);
                    attr = doc.CreateAttribute("Id");
                    attr.Value = item.ID;
                    child.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Name");
                    attr.Value = item.Name;
                    child.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Quantity");
                    attr.Value = item.Qtty.ToString();
                    child.Attributes.Append(attr);
                    child.Attributes.Append(attr);

                }
            }
            else
            {
                child = doc.CreateElement("Area");
                subnode.AppendChild(child);
                attr = doc.CreateAttribute("Id");
                attr.Value = "None";
                child.Attributes.Append(attr);
                attr = doc.CreateAttribute("Name");
                attr.Value = "None";
                child.Attributes.Append(attr);
                attr = doc.CreateAttribute("Quantity");
                attr.Value = 0.ToString();
                child.Attributes.Append(attr);
                child.Attributes.Append(attr);
            }


            //Write Effort
            node = doc.CreateElement("Budget");
            root.AppendChild(node);
            // One budget item per final activity; inner nodes are left out.
            foreach (Activity actMain in AllActivites.Where(x => x.IsFinal))
            {
                subnode = doc.CreateElement("Item");
                node.AppendChild(subnode);
                attr = doc.CreateAttribute("Id");
                attr.Value = actMain.Id;
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("Unit");
                attr.Value = actMain.Unit;
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("Exec");
                // Written as a fraction: 35 % executed becomes 0.35.
                attr.Value = (actMain.Tpcexecuted / 100).ToString();
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("UnitCost");
                attr.Value = actMain.UnitCost.ToString();
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("QttyPending");
                attr.Value = actMain.QttyPending.ToString();
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("TotalCost");
                attr.Value = actMain.TotalCost.ToString();
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("TotalBilling");
                attr.Value = actMain.TotalBilling.ToString();
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("Name");
                attr.Value = actMain.Name;
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("Departmnet");
                // Unassigned classifications are written as "None", matching the placeholder
                // entries above.
                attr.Value = actMain.Department != null ? actMain.Department.ID : "None";
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("Responsible");
                attr.Value = actMain.Responsible != null ? actMain.Responsible.ID : "None";
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("Phase");
                attr.Value = actMain.Phase != null ? actMain.Phase.ID : "None";
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("Zone");
                attr.Value = actMain.Zone != null ? actMain.Zone.ID : "None";
                subnode.Attributes.Append(attr);

                attr = doc.CreateAttribute("Area");
                attr.Value = actMain.Area != null ? actMain.Area.ID : "None";
                subnode.Attributes.Append(attr);

                subnode.Attributes.Append(attr);
            }

            //Project name
            node = doc.CreateElement("ProjectName");
            root.AppendChild(node);

            subnode = doc.CreateElement("ProjectName");
            node.AppendChild(subnode);
            attr = doc.CreateAttribute("ProjectName");
            attr.Value = Name;
            subnode.Attributes.Append(attr);

            if (Path != null)
            {
                doc.Save(Path);
                return "ok";
            }
            return doc.OuterXml;
        }

        /// <summary> Método recursivo para añadir nodos al árbol (En el momento de cargar un fichero) </summary>  
        private void Crear_Estructura_FromACode(ActivityNode Node, string PadreActId, string ActId, string ActName, Calendario projectcalendar)
        {
            // An empty parent Id puts the new node directly under the given node.
            if (PadreActId == "") //No se ha leido la raiz (Porque no tenía un designador de formato push inicial.
            {
                var act_noexistente = new ActivityNode()
                { Id = ActId, Name = ActName, Calendar = projectcalendar };
                Node.AddChildren(act_noexistente);
            }
            else // Estamos en el padre
            {
                // Otherwise the subtree is searched for a node whose Id equals the parent Id, and
                // the new node is added under it. If no such node exists nothing is added.
                foreach (ActivityNode Actividad in Node.Childrens)
                {
                    if (Actividad.Id == PadreActId) // Buscar primero si existe el padre
                    {
                        var act_noexistente = new ActivityNode()
                        { Id = ActId, Name = ActName, Calendar = projectcalendar };
                        Actividad.AddChildren(act_noexistente);
                        break;
                    }
                    else if (Actividad.Childrens.Count() > 0)
                    {
                        Crear_Estructura_FromACode(Actividad, PadreActId, ActId, ActName, projectcalendar);
                    }
                }
            }
        }

        /// <summary> Método para crear el árbol de tareas a partir de la información IFC </summary> 
        public void ReadFromAcode()
        {
            // Builds the WBS under the first root node from the active IFC model's ACode list;
            // Variables.NewWizard chooses between replacing and extending the tree.
            var Proy = this;

            List<string> tmpDone = new List<string>();  // Para controlar si ya se ha debido crear esta actividad antes

            // Crear el primer nodo del listado de tareas.
            var tmpNode = Proy.Activities.First.Value;
            // New-wizard mode empties the root's tree. Edit mode pre-registers the existing Ids so
            // they are not created a second time.
            if (Variables.NewWizard)  // Vaciar el arbol original
            {
                tmpNode.RemoveAllChildren();
            }
            else // EDITAR existente
            {
                foreach (Activity t in Proy.AllActivites)
                {
                    tmpDone.Add(t.Id);
                }
            }

            //Por cada lista de ACodes
            foreach (var tmpItem in this.IFCModel.Orderered_ACodes_Names)
            {
                string[] tmpParts;
                // Keys that start with "IFC_Class" and contain ".Type" are always split on dots,
                // whatever the ACode settings.
                bool isClassType = tmpItem.Key.StartsWith("IFC_Class") && tmpItem.Key.Contains(".Type");
                if (Variables.IFC_AutoACodes_Positional && !isClassType)
                {
                    // Positional mode cuts the code into fixed-width pieces given by the schema
                    // digits.
                    tmpParts = Acode_Schema_transform(tmpItem.Key);
                }
                else if (isClassType)
                {
                    tmpParts = tmpItem.Key.Split('.');
                }
                else
                {
                    // Otherwise each character of the configured separator text splits the code.
                    tmpParts = tmpItem.Key.Split(Variables.IFC_ACodeSeparator.ToCharArray());  // Utiliza el separador desde el archivo de configuración
                }
                // Añadir la marca del bloque a las partes
                if (Variables.IFC_Add_ACodeMarcaBloque && Variables.IFC_ACodeMarcaBloque != "")
                {
                    Array.Resize(ref tmpParts, tmpParts.Length + 1);
                    if (Variables.IFC_ACodeMarcaBloqueAsActivity)
                    {
                        tmpParts[tmpParts.Length - 1] = Variables.IFC_ACodeMarcaBloque;
                    }
                    else
                    {
                        for (int p = tmpParts.Length - 1; p > 0; p--)
                        {
                            tmpParts[p] = tmpParts[p - 1];
                        }
                        tmpParts[0] = Variables.IFC_ACodeMarcaBloque;
                    }
                }
                // Each prefix of the parts becomes a node Id. With parts "01", "02", "03" and
                // separator "-" the Ids are "01", "01-02" and "01-02-03".
                string tmpActId = "";
                string separator;
                if (Variables.IFC_AutoACodes_Positional)
                {
                    separator = isClassType ? "." : "";
                }
                else
                {
                    separator = isClassType ? "." : Variables.IFC_ACodeSeparator.ToString();
                }
                for (int i = 0; i < tmpParts.Count(); i++)
                {
                    if (isClassType)
                    {
                        tmpActId = tmpActId + (i > 0 ? separator : "") + tmpParts[i];
                    }
                    else if (Variables.IFC_AutoACodes_Positional)
                    {
                        // In positional mode the separator is put only after the front block mark,
                        // or before a trailing one. Parts "B", "01", "02" with "-" give "B",
                        // "B-01" and "B-0102".
                        if (Variables.IFC_Add_ACodeMarcaBloque)
                        {
                            if (i == 1 && !Variables.IFC_ACodeMarcaBloqueAsActivity)
                            {
                                tmpActId += Variables.IFC_ACodeSeparator;
                            }
                            if (i == tmpParts.Count() - 1 && Variables.IFC_ACodeMarcaBloqueAsActivity)
                            {
                                tmpActId += Variables.IFC_ACodeSeparator;
                            }
                        }
                        tmpActId += tmpParts[i];
                    }
                    else
                    {
                        tmpActId = tmpActId + (i > 0 ? Variables.IFC_ACodeSeparator.ToString() : "") + tmpParts[i];
                    }
                    // The last level takes the model's name for the code; intermediate levels get
                    // a chapter label built from their Id.
                    string tmpActName = i == tmpParts.Count() - 1 ? this.IFCModel.Orderered_ACodes_Names[tmpItem.Key] : Lanravio.Properties.Resources.Chapter + ": " + tmpActId;
                    if (!tmpDone.Contains(tmpActId))
                    {
                        // The parent Id is rebuilt with the same rules from the first i parts, so
                        // for "B-0102" it is "B-01", matching the Id made one level up.
                        string tmpPadreId = "";
                        for (int j = 0; j < i; j++)
                        {
                            if (Variables.IFC_AutoACodes_Positional)
                            {
                                if (Variables.IFC_Add_ACodeMarcaBloque)
                                {
                                    if (j == 1 && !Variables.IFC_ACodeMarcaBloqueAsActivity)
                                    {
                                        tmpPadreId += Variables.IFC_ACodeSeparator;
                                    }
                                    if (j == tmpParts.Count() - 1 && Variables.IFC_ACodeMarcaBloqueAsActivity)
                                    {
                                        tmpPadreId += Variables.IFC_ACodeSeparator;
                                    }
                                }
                                tmpPadreId += tmpParts[j];
                            }
                            else
                            {
                                tmpPadreId = tmpPadreId + tmpParts[j] + (j < i - 1 ? separator : "");
                            }
                        }
                        // Registered before creation, so later codes sharing this prefix skip it.
                        tmpDone.Add(tmpActId);
                        Crear_Estructura_FromACode(tmpNode, tmpPadreId, tmpActId, tmpActName, Proy.DefaultCalendar); // Crea y busca su hueco ordenado tambien por clave
                    }
                }
            }
            if (Variables.NewWizard)
            {
                // A new tree's root Id gets today's short date with "/" turned into "-".
                tmpNode.Id = tmpNode.Id + (" " + DateTime.Now.ToShortDateString());
                tmpNode.Id = tmpNode.Id.Replace("/", "-");
            }
            // The root always keeps at least one child, so the project never ends up with an empty
            // tree.
            if (tmpNode.Childrens.Count == 0)
            {
                tmpNode.AddChildren(new ActivityNode() { Id = "Act - 1", Name = "No Name", Calendar = Proy.DefaultCalendar }); // Actividad vacía
            }
        }

        // IFC Schema function (digits vector)
        public static string[] Acode_Schema_transform(string ACodeConMarca)
        {
            // Each schema character is a digit giving a piece width. The result has one slot per
            // digit plus a last slot for any text left over.
            var tmpResult = new string[Variables.IFC_ACodeSchema.Length + 1];
            if (ACodeConMarca != "" && ACodeConMarca != null)
            {
                List<int> tmpSchemaDigitsVector = new List<int>();
                for (int i = 0; i < Variables.IFC_ACodeSchema.Length; i++)
                {
                    // int.Parse throws if the schema contains anything other than digits.
                    tmpSchemaDigitsVector.Add(int.Parse(Variables.IFC_ACodeSchema.Substring(i, 1)));
                }
                int actualIndex = 0;
                for (int i = 0; i < tmpSchemaDigitsVector.Count; i++)
                {
                    // With schema "223", "0102030X" gives "01", "02", "030" and the leftover "X".
                    // A code that runs out early stops the loop.
                    var tmpLength = Math.Min(tmpSchemaDigitsVector[i], ACodeConMarca.Length - actualIndex);
                    if (tmpLength <= 0)
                    {
                        break;
                    }
                    tmpResult[i] = ACodeConMarca.Substring(actualIndex, tmpLength);
                    actualIndex += tmpSchemaDigitsVector[i];
                }
                if (actualIndex < ACodeConMarca.Length)
                {
                    tmpResult[Variables.IFC_ACodeSchema.Length] = ACodeConMarca.Substring(actualIndex, ACodeConMarca.Length - actualIndex);
                }
                else
                {
                    // With nothing left over, null and empty slots are dropped: "0102" with schema
                    // "223" gives just "01" and "02". An empty or null code returns an array of
                    // nulls.
                    tmpResult = tmpResult.Where(x => x != null && x != "").ToArray();
                }
            }
            return tmpResult;
        }

        /// <summary>
        /// Returns null when the active model has no selected classification references; IFCModel
        /// itself must be set.
        /// </summary>
        public Dictionary<string, int> Count_BIM_Elements()
        {
            //Check if file is not empty
            if (IFCModel.IFC_ReferencesForSelectedSystem == null)
            {
                // The count table lives in Variables and starts at zero for each distinct
                // Identification of the selected references.
                return null;
            }

            //Project has been used before 
            Variables.IFC_Count_References = IFCModel.IFC_ReferencesForSelectedSystem
                .GroupBy(g => g.Identification).ToDictionary(x => x.Key.ToString(), x => 0);

            // Every IFC element in the open store is scanned.
            var tmpElements = IFCStore.Instances.OfType<IIfcElement>();

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            var dp = new DialogoProgreso("Processing Ifc Classification References", "", false)
            {
                ReportaProgreso = false
            };
            dp.Show();
            int cont = 0;
            int total = tmpElements.Count();
            foreach (var tmpElement in tmpElements)
            {
                // The progress dialog is refreshed every 100 elements on the UI dispatcher; the
                // bar value uses integer arithmetic, so 150 of 1000 shows 15.
                if (++cont % 100 == 0)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        dp.ReportarProgreso(100 * cont / total);
                        dp.agragar_linea("Processed ...\t" + cont.ToString("N0") + " of " + total.ToString("N0") + " instances (" + ((double)cont / (double)total).ToString("P0") + ")");
                        dp.UpdateLayout();
                    }, System.Windows.Threading.DispatcherPriority.Input);
                }
                foreach (var tmpAssociation in tmpElement.HasAssociations.OfType<IIfcRelAssociatesClassification>())
                {
                    var tmpSchema = IFCStore.SchemaVersion;
                    // Only Ifc2X3 and Ifc4 stores are counted, each through its own relation type;
                    // associations from other schemas add nothing.
                    if (tmpSchema.ToString() == "Ifc2X3")
                    {
                        var tmpReference = (IIfcClassificationReference)((Xbim.Ifc2x3.Kernel.IfcRelAssociatesClassification)tmpAssociation).RelatingClassification;
                        // The reference must be one of the selected references, compared by object
                        // identity.
                        var tmpSelReference = this.IFCModel.IFC_ReferencesForSelectedSystem.FirstOrDefault(x => x == tmpReference);
                        if (tmpSelReference != null)
                        {
                            Variables.IFC_Count_References[tmpReference.Identification.ToString()] += 1;
                        }
                    }
                    else if (tmpSchema.ToString() == "Ifc4")
                    {
                        var tmpReference = (IIfcClassificationReference)((Xbim.Ifc4.Kernel.IfcRelAssociatesClassification)tmpAssociation).RelatingClassification;
                        var tmpSelReference = this.IFCModel.IFC_ReferencesForSelectedSystem.FirstOrDefault(x => x == tmpReference);
                        if (tmpSelReference != null)
                        {
                            Variables.IFC_Count_References[tmpReference.Identification.ToString()] += 1;
                        }
                    }
                }
            }
            dp.Close();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            // The returned dictionary is the same object stored in Variables.IFC_Count_References.
            return Variables.IFC_Count_References;
        }

        /// <summary> Carga simple de proyecto </summary>
        /// <param name="Path"> Ruta del fichero de proyecto </param>
        /// <param name="Import"> Importar dentro del proyecto actual sin resetear las variables </param>
        public static Proyect LoadFromXml(string Path, DialogoProgreso dp, bool Import = false, bool AsDataBase = false)
        {
            // Returns null when the file or package cannot be read. Later steps have no such
            // guard, so a missing required section throws to the caller.
            double readingCount = 0;
            Proyect proyect = new Proyect();
            XmlDocument doc = new XmlDocument();

            proyect.FilePath = Path;

            bool error = false;
            try
            {
                // Files ending in "smart" are plain XML read directly; FilePath gets a "p" so
                // later saves use the packaged form.
                if (proyect.FilePath.EndsWith("smart"))
                {
                    // old smart format
                    proyect.FilePath += "p";
                    doc.Load(Path);
                }
                else if (proyect.LoadPackage(Path))
                {
                    // Packages are unzipped into this project's working folder, and the main XML
                    // is read from there.
                    doc.Load(proyect.MainFilePath);
                }
                else
                {
                    error = true;
                }
            }
            catch
            {
                error = true;
            }
            if (error)
            {
                return null;
            }
            // Importing keeps the global state; a normal load resets it first.
            if (!Import) // Reset stuff only if not Import; Otherwise we import inside new project
            {
                Variables.Reset();
            }
            XmlNode root = doc["Project"];
            // Parsed with the current culture, matching how Save wrote it. The attribute is
            // required.
            proyect.ProjectStart = DateTime.Parse(root.Attributes["ProjectStart"].Value, Thread.CurrentThread.CurrentCulture);
            // Set after ProjectStart, so the deadline clamp compares against the loaded start.
            XmlAttribute node = root.Attributes["ProjectDeadLine"];
            if (node != null)
            {
                proyect.ProjectDeadLine = DateTime.Parse(node.Value, Thread.CurrentThread.CurrentCulture);
            }
            
            // An unrecognised value leaves Variables.GraphMode unchanged; a missing or empty one
            // selects Expanded.
            node = root.Attributes["GraphMode"];
            if (node != null && node.Value != "")
            {
                if (node.Value == "Linear")
                {
                    Variables.GraphMode = Variables.GraphModes.Linear;
                } else if (node.Value == "Expanded")
                {
                    Variables.GraphMode = Variables.GraphModes.Expanded;
                } else if (node.Value == "Takt")
                {
                    Variables.GraphMode = Variables.GraphModes.Takt;
                }
            } else
            {
                Variables.GraphMode = Variables.GraphModes.Expanded;
            }
            node = root.Attributes["Name"];
            if (node != null)
            {
                proyect.Name = node.Value;
            }

            // 3D Project Reference Plan Path set in Packet file
            node = root.Attributes["BackGroundImagePath"];
            if (node != null && node.Value != "")
            {
                proyect.BackGroundImagePath = System.IO.Path.Combine(Path, "../" + node.Value);
                if (File.Exists(proyect.BackGroundImagePath))
                {
                    string newFilePath = proyect.PackagePath + System.IO.Path.DirectorySeparatorChar + "BackGroundImage" + System.IO.Path.GetExtension(proyect.BackGroundImagePath).ToLower();
                    File.Copy(proyect.BackGroundImagePath, newFilePath, overwrite: true);
                    proyect.BackGroundImagePath = newFilePath;
                }
                else
                {
                    proyect.BackGroundImagePath = null;
                }
            }
            // Newer files store the image inside the package; the path is cleared when the file is
            // not there.
            node = root.Attributes["HasBackGroundImage"];
            if (node != null && node.Value != "")
            {
                proyect.BackGroundImagePath = proyect.PackagePath + System.IO.Path.DirectorySeparatorChar + System.IO.Path.GetFileName(node.Value);
                if (!File.Exists(proyect.BackGroundImagePath))
                {
                    proyect.BackGroundImagePath = null;
                }
            }
            // BIM Model Path

            node = root.Attributes["ActualIFC"];
            string actualIFC = "";
            if (node != null && node.Value != "")
            {
                actualIFC = node.Value;
            }
            // An IFC path attribute becomes a model that refers to the file in place, without
            // copying it into the package.
            node = root.Attributes["IFCPath"];

            if (node != null && node.Value != "")
            {
                proyect.IFCModel = new IFCModel()
                {
                    File = System.IO.Path.Combine(Path, "../" + node.Value),
                };
                proyect.AddIFCFile(proyect.IFCModel, false);
            }
            XmlNode models = root["Models"];
            IFCModel m;
            bool containsFederate = false;
            if (models != null)
            {
                // A non-empty Models list replaces the models from the constructor, including its
                // federated one.
                if (models.ChildNodes.Count > 0)
                {
                    proyect.IFCModels.Clear();
                }
                foreach (XmlNode xmlNode in models.ChildNodes)
                {
                    proyect.IFCModels.Add(m = IFCModel.FromXml(xmlNode, proyect.PackagePath, Path));
                    if (m.Id == actualIFC)
                    {
                        proyect.IFCModel = m;
                    }
                    if (m.IsFederated)
                    {
                        containsFederate = true;
                    }
                    // Model Ids must parse as integers; each is passed to Variables.NextGlobalId
                    // as activity GlobalIds are.
                    Variables.NextGlobalId(int.Parse(m.Id));
                }
            }

            if (!AsDataBase)
            {
                // Federation is refreshed unless the project is opened as a database; a fresh
                // federated model is added when none was loaded.
                proyect.UpdateFederation();
            }
            if (!containsFederate)
            {
                proyect.AddFederatedModel();
            }

            // Departments
            models = root["Departments"];
            // Departments come first so responsibles can link to them by ID.
            foreach (XmlNode xmlNode in models.ChildNodes)
            {
                proyect.Departments.Add(Department.FromXml(xmlNode));
            }

            // Responsibles
            models = root["Responsibles"];
            foreach (XmlNode xmlNode in models.ChildNodes)
            {
                proyect.Responsibles.Add(Responsible.FromXml(xmlNode));
                // A Department ID that matches none leaves the link null.
                proyect.Responsibles.Last().Department = proyect.Departments.FirstOrDefault(x => x.ID == xmlNode.Attributes["Department"]?.Value);
            }
            // A department keeps its responsible by ID, so it is resolved once the responsibles are loaded.
            for (int i = 0; i < proyect.Departments.Count; i++)
            {
                // Uses index i into the XML list, which works because Departments started empty
                // and was filled in XML order.
                proyect.Departments[i].Responsible = proyect.Responsibles.FirstOrDefault(x => x.ID == root["Departments"].ChildNodes[i].Attributes["Responsible"]?.Value);
            }
            // Phases
            models = root["Phases"];
            foreach (XmlNode xmlNode in models.ChildNodes)
            {
                proyect.Phases.Add(Phase.FromXml(xmlNode));
            }
            // Areas
            models = root["Areas"];
            foreach (XmlNode xmlNode in models.ChildNodes)
            {
                proyect.Areas.Add(Area.FromXml(xmlNode));
                proyect.Areas.Last().Responsible = proyect.Responsibles.FirstOrDefault(x => x.ID == xmlNode.Attributes["Responsible"]?.Value);
            }
            // Levels
            models = root["Levels"];
            foreach (XmlNode xmlNode in models.ChildNodes)
            {
                proyect.Levels.Add(DLevel.FromXml(xmlNode));
            }
            // Rebuilds the Previuos/Next links that saved levels do not carry.
            proyect.SortLevels();
            // Zones
            models = root["Zones"];
            foreach (XmlNode xmlNode in models.ChildNodes)
            {
                proyect.Zones.Add(Zone.FromXml(xmlNode));
                // Zones and areas link to responsibles by ID, so Responsibles must be loaded
                // first.
                proyect.Zones.Last().Responsible = proyect.Responsibles.FirstOrDefault(x => x.ID == xmlNode.Attributes["Responsible"]?.Value);
            }
            // Polynomial_Formula
            models = root["Polynomial_Formula"];
            if (models != null)
            {
                // The formula section is optional; its entries are added to the empty formula made
                // by the constructor.
                foreach (XmlNode xmlNode in models.ChildNodes)
                {
                    proyect.Polynomial_Formula.Add(Polynomial_Monomial.FromXml(xmlNode));
                }
            }
            // Calendars
            models = root["Calendars"];
            Calendario cal;
            foreach (XmlNode xmlNode in models.ChildNodes)
            {
                proyect.Calendars.Add(cal = Calendario.FromXML(xmlNode));
                // On import the stored calendar name is applied again, so names from the imported
                // file are kept.
                if (Import && xmlNode.Attributes["Name"] != null) // En este caso vamo a cambiar el nombre si nos han importado otra cosa (no asobrescribe)
                {
                    cal.name = xmlNode.Attributes["Name"].Value;
                }
            }
            // A file without calendars gets a default one built from Variables.DiasLaborables.
            // Otherwise the first calendar is used for activities that have none.
            if (proyect.Calendars.Count == 0) // Para proyectos sin calendarios
            {
                cal = new Calendario
                {
                    Name = "Project Calendar",
                    Description = "Main calendar, all calendars will inerith from it"
                };
                cal.RestDays = new bool[7];
                for (int i = 0; i < Variables.DiasLaborables.Length; i++)
                {
                    cal.RestDays[i] = Variables.DiasLaborables[i];
                }
                proyect.Calendars.Add(cal);
            }
            else
            {
                cal = proyect.Calendars[0]; // El calendary por defenecto suele ser el primero
            }
            // Chapters
            models = root["Chapters"];
            // reset resource
            Dictionary<string, Resource> dictionaryResources = new Dictionary<string, Resource>();
            int chapterNumber = 0;
            foreach (XmlNode item in models.ChildNodes)
            {
                // Chapter names are applied by position while resources go by the chapter ID
                // attribute; the file cannot hold more chapters than the constructor made.
                proyect.Chapters[chapterNumber].Name = item.Attributes["Name"].Value;
                chapterNumber++;
                int chapterNumber2 = int.Parse(item.Attributes["ID"].Value);
                if (item["Resources"] != null)
                {
                    readingCount = 0;
                    int total = item["Resources"].ChildNodes.Count;
                    foreach (XmlNode xmlNode3 in item["Resources"].ChildNodes)
                    {
                        // A resource whose ID was already read is dropped, so the first one with
                        // that ID wins.
                        Resource resource = Resource.FromXml(xmlNode3, proyect.Calendars, chapterNumber2.ToString());
                        // Check duplicated ID's
                        if (!dictionaryResources.ContainsKey(resource.ID))
                        {
                            if (resource.Unit == null)
                            {
                                resource.Unit = "";
                            }
                            if (resource.Calendar == null)
                            {
                                // Resources without a unit get an empty string, and those without
                                // a calendar get NaturalCalendar.
                                resource.Calendar = proyect.NaturalCalendar;
                            }
                            proyect.Chapters[chapterNumber2].AddResource(resource);
                            dictionaryResources.Add(resource.ID, resource);

                            readingCount = readingCount + 1;
                            // Progress is reported every 10 resources on the UI dispatcher.
                            if (dp != null && readingCount % 10 == 0) 
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    var message = "Reading Resources chapter: " + chapterNumber.ToString() + "/10";
                                    message += " - Resource: " + readingCount.ToString("N0") + " / " + total.ToString("N0") + " - (" + (readingCount / total).ToString("P2") + ")";
                                    dp.agragar_linea(message);
                                }, System.Windows.Threading.DispatcherPriority.Render);
                            }
                        }
                    }
                }
            }
            models = root["Activities"];
            Dictionary<string, ActivityNode> dictionaryNodes = new Dictionary<string, ActivityNode>();
            HashSet<int> globalIds = new HashSet<int>();
            Dictionary<string, Activity> dictionaryActivity = new Dictionary<string, Activity>();
            error = false;
            // Create ActivityNode without parent
            var auxStr = "";
            readingCount = 0;
            // First pass over Activities: every node is created without a parent. Tree links come
            // later from the Nodes section.
            foreach (XmlNode xmlNode in models.ChildNodes)
            {
                auxStr = "";
                if (Import && xmlNode.Attributes["identificador"] != null)
                {
                    auxStr = xmlNode.Attributes["identificador"].Value;
                }                
                ActivityNode activityNodeAux = Activity.FromXml(xmlNode, proyect.Responsibles, proyect.Phases, proyect.Areas, proyect.Levels, proyect.Zones, dictionaryResources, proyect.Calendars, proyect.Departments);
                // A GlobalId already used in this file, or any GlobalId when importing, is
                // replaced with a fresh one.
                if (globalIds.Contains(activityNodeAux.GlobalId) || Import)
                {
                    activityNodeAux.GlobalId = Variables.NextGlobalId();
                }
                globalIds.Add(activityNodeAux.GlobalId);

                readingCount = readingCount + 1;
                if (dp != null && readingCount % 25 == 0) 
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        double formattedPercentage = readingCount / models.ChildNodes.Count;
                        var message = "Reading Activity: " + readingCount.ToString("N0") + " / " + models.ChildNodes.Count.ToString("N0");
                        message += " - (" + formattedPercentage.ToString("P2") + ")";
                        dp.agragar_linea(message);
                    }, System.Windows.Threading.DispatcherPriority.Render);
                }

                // On import the identificador attribute is the key; a repeated key skips the node
                // completely, with no calendar, gaps or quantities.
                if (Import && auxStr != "" )                {
                    // Add clave from IFC GlobalID (auxStr)
                    auxStr = auxStr.Trim();
                    if (dictionaryNodes.ContainsKey(auxStr))
                    {
                        continue; // omitir los duplicados 
                    }
                    dictionaryNodes.Add(auxStr, activityNodeAux);
                    
                } else
                {
                    // Add clave from activityNodeAux.Id
                    dictionaryNodes.Add(activityNodeAux.Id, activityNodeAux);
                }

                Variables.NextGlobalId(activityNodeAux.GlobalId);
                // Sub activities are indexed by Id for relations and quantity links. A null or
                // repeated Id adds one message to LoadErrors per load.
                foreach (Activity item in activityNodeAux.SubActivities)
                {
                    if (item.Id != null && !dictionaryActivity.ContainsKey(item.Id))
                    {
                        dictionaryActivity.Add(item.Id, item);
                    }
                    else if (!error)
                    {
                        error = true;
                        proyect.LoadErrors += "Some sub activities without ID.\n Auto IDs has been generated" + "\n";
                    }
                    if (globalIds.Contains(item.GlobalId))
                    {
                        item.GlobalId = Variables.NextGlobalId();
                    }
                    globalIds.Add(item.GlobalId);
                    Variables.NextGlobalId(item.GlobalId);
                }
                // Nodes without a calendar get the default calendar chosen above.
                if (activityNodeAux.Calendar == null)
                {
                    activityNodeAux.Calendar = cal;
                }
                activityNodeAux.UpdateGaps(true, true, true);

                //Add information about quantities
                if (xmlNode.Attributes["useUserQuantity"] != null && xmlNode.Attributes["useUserQuantity"].Value == "True" && xmlNode.Attributes["quantity"].Value != "0")
                {
                    PropertyItemAssignment quantity;
                    quantity = new PropertyItemAssignment(new CPropertyItem
                    {
                        IsEnabled = true,
                        Value = xmlNode.Attributes["quantity"].Value,
                        Units = "",
                        Name = "From previous versions",
                        ItemRepeats = 1,
                        Length = double.Parse(xmlNode.Attributes["quantity"].Value) * activityNodeAux.Repeats,
                        Wide = 0.0,
                        Width = 0.0
                    });
                    quantity.DisplayActivity = activityNodeAux;
                    activityNodeAux.Quantities.Add(quantity);

                }
                else if (xmlNode["Quantities"] != null)
                {
                    foreach (XmlNode item2 in xmlNode["Quantities"])
                    {
                        PropertyItemAssignment quantity;
                        quantity = new PropertyItemAssignment();
                        quantity.PropertyItem.IsEnabled = bool.Parse(item2.Attributes["IsEnabled"].Value);
                        if (item2.Attributes["EntityLabel"] != null)
                        {
                            quantity.PropertyItem.EntityLabel = int.Parse(item2.Attributes["EntityLabel"].Value);
                        }
                        quantity.PropertyItem.Units = item2.Attributes["Units"].Value;
                        quantity.PropertyItem.Name = item2.Attributes["Name"].Value;
                        // Enabled quantities are manual measures with four dimensions; when any
                        // dimension attribute is missing, the stored Value becomes the length with
                        // one repeat.
                        if (quantity.PropertyItem.IsEnabled)
                        {
                            if (item2.Attributes["ItemRepeats"] != null && item2.Attributes["Length"] != null && item2.Attributes["Width"] != null && item2.Attributes["Wide"] != null)
                            {
                                quantity.PropertyItem.ItemRepeats = double.Parse(item2.Attributes["ItemRepeats"].Value);
                                quantity.PropertyItem.Length = double.Parse(item2.Attributes["Length"].Value);
                                quantity.PropertyItem.Width = double.Parse(item2.Attributes["Width"].Value);
                                quantity.PropertyItem.Wide = double.Parse(item2.Attributes["Wide"].Value);
                                quantity.IsBroken = false;
                            }
                            else
                            {
                                quantity.PropertyItem.ItemRepeats = 1.0;
                                quantity.PropertyItem.Length = double.Parse(item2.Attributes["Value"].Value);
                                quantity.PropertyItem.Width = 0.0;
                                quantity.PropertyItem.Wide = 0.0;
                            }
                        }
                        else
                        {
                            // Disabled quantities are links to model elements and start as broken
                            // until resolved.
                            quantity.IsUnity = false;
                            quantity.IsZero = false;
                            quantity.IsBroken = true;
                            if (item2.Attributes["IsUnity"] != null)
                            {
                                quantity.IsUnity = bool.Parse(item2.Attributes["IsUnity"].Value);
                            }
                            if (item2.Attributes["IsZero"] != null)
                            {
                                quantity.IsZero = bool.Parse(item2.Attributes["IsZero"].Value);
                            }
                            if (item2.Attributes["IsQuantity"] != null)
                            {
                                quantity.IsImportedQuantity = bool.Parse(item2.Attributes["IsQuantity"].Value);
                            }
                            quantity.PropertyItem.ModelId = (item2.Attributes["ModelId"] != null) ? item2.Attributes["ModelId"].Value : null;
                            quantity.PropertyItem.FromModel = (item2.Attributes["FromModel"] != null) ? item2.Attributes["FromModel"].Value : null;
                            quantity.PropertyItem.IfcLabel = int.Parse(item2.Attributes["IfcLabel"].Value);
                            // A link without a model Id is given the active model's Id, or skipped
                            // when there is no active model.
                            if (quantity.PropertyItem.ModelId == null)
                            {
                                if (proyect.IFCModel == null)
                                {
                                    continue;
                                }
                                quantity.PropertyItem.ModelId = proyect.IFCModel.Id;
                            }
                            // Links that came from the federated model are not loaded.
                            if (quantity.PropertyItem.FromModel != null && quantity.PropertyItem.FromModel.Contains("Federated"))
                            {
                                continue;
                            }
                            double DoubleValue;
                            double.TryParse(item2.Attributes["Value"].Value, out DoubleValue);
                            quantity.PropertyItem.DoubleValue = DoubleValue;
                            quantity.PropertyItem.EntityName = item2.Attributes["EntityName"]?.Value;
                            if (item2.Attributes["GlobalId"] != null)
                            {
                                quantity.GlobalId = item2.Attributes["GlobalId"].Value;
                            }
                        }
                        if (item2.Attributes["LinkedSubActivityId"] != null)
                        {
                            string key = item2.Attributes["LinkedSubActivityId"].Value;
                            // A linked sub activity is kept only if it belongs to this node's
                            // process.
                            if (dictionaryActivity.ContainsKey(key) && dictionaryActivity[key].ParentProcess == activityNodeAux)
                            {
                                quantity.LinkedSubActivity = dictionaryActivity[key];
                            }
                        }
                        if (item2.Attributes["TpcExecuted"] != null)
                        {
                            double TpcExecuted;
                            double.TryParse(item2.Attributes["TpcExecuted"].Value, out TpcExecuted);
                            quantity.TpcExecuted = TpcExecuted;
                        }
                        quantity.DisplayActivity = activityNodeAux;
                        activityNodeAux.Quantities.Add(quantity);
                    }
                }
            }
            // Identificar las relaciones ordenadas por relaciones forward
            models = root["Nodes"];
            // Second pass: nodes with no Parent attribute become roots in document order, and
            // listed children are attached in order. Entries whose Id is unknown are skipped.
            foreach (XmlNode item in models.ChildNodes)
            {
                if (dictionaryNodes.ContainsKey(item.Attributes["Id"].Value))
                {
                    ActivityNode activityNodeAux2 = dictionaryNodes[item.Attributes["Id"].Value]; // Activity node Aux
                    // Color is saved before children are attached and restored after, since the
                    // inherited colour may change while the tree is built.
                    Color tmpColor = activityNodeAux2.Color; //Como ahora se calcula como un color heredado lo saco y luego lo vuelvo a meter
                    if (item.Attributes["Parent"] == null)
                    {
                        proyect.Activities.AddLast(activityNodeAux2);
                    }

                    foreach (XmlNode item2 in item.ChildNodes)
                    {
                        if (dictionaryNodes.ContainsKey(item2.Attributes["Id"].Value))
                        {
                            ActivityNode childAux = new ActivityNode();
                            childAux = dictionaryNodes[item2.Attributes["Id"].Value];

                            Debug.WriteLine("Trying to add " + childAux.Id + " to parent " + activityNodeAux2.Id);

                            activityNodeAux2.AddChildrenLast(childAux);

                            Debug.WriteLine("Child " + childAux.Id + " added");
                        }
                    }
                    // A node that ended up with children drops its first quantity, and its Repeats
                    // goes back to 1.
                    if (!activityNodeAux2.IsFinal && activityNodeAux2.Quantities.Count > 0)
                    {
                        activityNodeAux2.Quantities.RemoveAt(0);
                    }
                    if (!activityNodeAux2.IsFinal && activityNodeAux2.Repeats > 1)
                    {
                        activityNodeAux2.Repeats = 1;
                    }
                    activityNodeAux2.Color = tmpColor;
                    // Finish dates are refreshed once each node has its children.
                    activityNodeAux2.UpdateFinishDate();
                }
            }
            // finish initial comuting
            models = root["Relations"];
            error = false; // Flag for errors found when loading Relations
            foreach (XmlNode item in models.ChildNodes)
            {
                // A relation that cannot be rebuilt returns null; one message is added to
                // LoadErrors.
                Relation relation = Relation.FromXml(item, dictionaryNodes, dictionaryActivity);
                if (relation == null)
                {
                    if (!error)
                    {
                        error = true;
                        proyect.LoadErrors += "Some relations are corrupted and has been deleted" + "\n";
                    }
                } else 
                if (relation.ToString() == "From ALL to ALL")
                {
                    proyect.ProcessRelations.Add(relation);
                    List<Relation> subrelations = new List<Relation>();
                    foreach (var item2 in item.ChildNodes)
                    {
                        Relation subrelation = Relation.FromXml((XmlNode)item2, dictionaryNodes, dictionaryActivity);
                        if (subrelation != null)
                        {
                            subrelations.Add(subrelation);
                        }
                    }
                    if (subrelations.Count > 0)
                    {
                        proyect.SubRelations.Add(relation, subrelations);
                    }
                }
            }
            // Update consumptions
            proyect.UpdateResourceConsumption(false);

            // Nos guardamos el vector de recursos que se va a analizar
            models = root["HistogramResources"];
            if (models != null)
            {
                // Only IDs present in Variables.ResourceIndex are restored.
                foreach (XmlNode item in models.ChildNodes)
                {
                    if(Variables.ResourceIndex.ContainsKey(item.Attributes["ID"].Value))
                       proyect.HistogramResources.Add(Variables.ResourceIndex[item.Attributes["ID"].Value]);
                }
            }
            models = root["BaseLines"];
            BaseLineRep baseLineRep;
            if (models != null)
            {
                foreach (XmlNode item in models.ChildNodes)
                {
                    baseLineRep = new BaseLineRep
                    {
                        Name = item.Attributes["Name"].Value,
                        GlobalId = item.Attributes["GlobalId"] == null ? 0 : int.Parse(item.Attributes["GlobalId"].Value)
                    };
                    // Baselines saved by name (GlobalId 0) are loaded by name, the old file
                    // deleted and then saved again under the new GlobalId. Loading must come
                    // before the delete.
                    if (baseLineRep.GlobalId != 0)
                    {
                        baseLineRep.FilePath = BaseLine.GetFilePath(proyect, baseLineRep.GlobalId.ToString());
                    }
                    else
                    {
                        baseLineRep.FilePath = BaseLine.GetFilePath(proyect, baseLineRep.Name);
                        BaseLine bl = BaseLine.LoadBaseLine(baseLineRep, proyect);
                        File.Delete(baseLineRep.FilePath);
                        bl.Save();
                        baseLineRep.GlobalId = bl.GlobalId;
                        baseLineRep.FilePath = bl.FilePath;
                    }
                    proyect.BaseLines.Add(baseLineRep);
                }
            }
            models = root["Controls"];
            ControlRep controlRep;
            if (models != null)
            {
                foreach (XmlNode item in models.ChildNodes)
                {
                    controlRep = new ControlRep
                    {
                        Name = item.Attributes["Name"].Value,
                        ActualCost = item.Attributes["ActualCost"] == null ? 0.0 : double.Parse(item.Attributes["ActualCost"].Value),
                        Date = (item.Attributes["Date"] == null) ? DateTime.Today : DateTime.Parse(item.Attributes["Date"].Value),
                        GlobalId = item.Attributes["GlobalId"] == null ? 0 : int.Parse(item.Attributes["GlobalId"].Value)
                    };
                    if (controlRep.GlobalId != 0)
                    {
                        controlRep.FilePath = Control.GetFilePath(proyect, controlRep.GlobalId.ToString());
                    }
                    else
                    {
                        // Controls saved by name are converted to GlobalId file names in the same
                        // way as baselines.
                        controlRep.FilePath = Control.GetFilePath(proyect, controlRep.Name);
                        Control c = Control.LoadControl(controlRep, proyect);
                        File.Delete(controlRep.FilePath);
                        c.Save();
                        controlRep.GlobalId = c.GlobalId;
                        controlRep.FilePath = c.FilePath;
                    }
                    proyect.Controls.Add(controlRep);
                }
            }
            // Settings are read last, from the unpacked package folder.
            proyect.LoadProjectSettings();
            return proyect;
        }

        private static void ReadClassificationNodes(XmlNode node, ActivityNode parent, Calendario projectCalendar)
        {
            // The node Id is the element name without "Node_"; a Text attribute is required and
            // becomes the name.
            ActivityNode tmpNode = new ActivityNode() { Id = node.Name.Replace("Node_", ""), Name = node.Attributes["Text"].Value };
            if (node.Attributes["Unit"] != null && node.Attributes["Unit"].Value != "")
            {
                tmpNode.Unit = node.Attributes["Unit"].Value;
            }
            if (node.Attributes["Color"] != null && node.Attributes["Color"].Value != "")
            {
                // Color text is converted with the WPF ColorConverter, so it must be a colour
                // string it accepts.
                tmpNode.Color = (Color)ColorConverter.ConvertFromString(node.Attributes["Color"].Value);
            }
            parent.AddChildren(tmpNode);
            tmpNode.Calendar = projectCalendar;
            // Child elements are visited from last to first.
            for (int i = node.ChildNodes.Count - 1; i >= 0; i--)
            {
                ReadClassificationNodes(node.ChildNodes[i], tmpNode, projectCalendar);
            }
        }

        /// <summary> New project whose WBS is the classification tree of the file: the second child of its root, as the wizard reads Edition from the first and Language from the third </summary>
        public static Proyect LoadFromClassification(string path)
        {
            // Starts from the demo project for its calendars and root node, then removes the demo
            // leaf.
            Proyect proyect = new Proyect();
            proyect.DemoData();
            ActivityNode root = proyect.Activities.First.Value;
            root.RemoveChildren(root.Childrens.First.Value);
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            // The classification tree is taken from the second child of the document element.
            XmlNode nodes = doc.DocumentElement.ChildNodes[1];
            for (int i = nodes.ChildNodes.Count - 1; i >= 0; i--)
            {
                ReadClassificationNodes(nodes.ChildNodes[i], root, proyect.DefaultCalendar);
            }
            // New nodes get their Index and DisplayIndex before the project is returned.
            proyect.Index();
            return proyect;
        }
        #region Settings
        public void LoadProjectSettings()
        {
            try
            {

                // A project without a settings file keeps the current global settings.
                string path = Path.Combine(this.PackagePath, SettingsFile);
                if (!File.Exists(path))
                    return;

                XmlDocument doc = new XmlDocument();
                doc.Load(path);
                // Each setting is optional, but a present element must contain text; bool.Parse
                // and double.Parse throw on malformed values, and the catch passes the error on.
                XmlElement node = doc["Settings"];

                //Get settings in general      
                if (node["ActualCurrency"] != null)
                    tmpCurrency = node["ActualCurrency"].FirstChild.Value; // Not save, just temporary.

                if (node["Gantt_ShowCritiacalActivities"] != null)
                    Variables.ComputeCriticalActivities = bool.Parse(node["Gantt_ShowCritiacalActivities"].FirstChild.Value);

                if (node["Gantt_ShowOverload"] != null)
                    Variables.ComputeOverConsumption = bool.Parse(node["Gantt_ShowOverload"].FirstChild.Value);

                if (node["Gantt_ShowTotalFloat"] != null)
                    Variables.ComputeTotalFloat = bool.Parse(node["Gantt_ShowTotalFloat"].FirstChild.Value);

                //Get Gantt Settings

                if (node["Gantt_ShowGuidLines"] != null)
                    Variables.Gantt_Show_ShowGuidLines = bool.Parse(node["Gantt_ShowGuidLines"].FirstChild.Value);

                if (node["Gantt_ShowRelationShips"] != null)
                    Variables.Gantt_Show_ShowRelationShips = bool.Parse(node["Gantt_ShowRelationShips"].FirstChild.Value);

                if (node["Gantt_ShowDeadLine"] != null)
                    Variables.Gantt_Show_DeadLine = bool.Parse(node["Gantt_ShowDeadLine"].FirstChild.Value);

                if (node["NonWorkingdaysinGantt"] != null)
                    Variables.Gantt_Show_NonWorkingdays = bool.Parse(node["NonWorkingdaysinGantt"].FirstChild.Value);

                if (node["OverloadinGrid"] != null)
                    Variables.Gantt_Show_Overconsumption = bool.Parse(node["OverloadinGrid"].FirstChild.Value);

                if (node["Progres_ShowBaseLine"] != null)
                    Variables.Gantt_Show_BaseLine = bool.Parse(node["Progres_ShowBaseLine"].FirstChild.Value);

                if (node["Progres_ShowActiviyProgress"] != null)
                    Variables.Gantt_Show_ActivityProgres = bool.Parse(node["Progres_ShowActiviyProgress"].FirstChild.Value);

                if (node["Histogram_ShowHistogram"] != null)
                    Variables.Histogram_ShowHistogram = bool.Parse(node["Histogram_ShowHistogram"].FirstChild.Value);
                
                //Graph Settings
                if (node["Graph_ShowCriticalActivities"] != null)
                    Variables.Graph_ShowCriticalActivities = bool.Parse(node["Graph_ShowCriticalActivities"].FirstChild.Value);

                if (node["Graph_ShowAsProjectGrid"] != null)
                    Variables.Graph_ShowAsProjectGrid = bool.Parse(node["Graph_ShowAsProjectGrid"].FirstChild.Value);

                //WBS Settings
                if (node["WBS_ShowAsProjecGrid"] != null)
                    Variables.WBS_ShowAsProjecGrid = bool.Parse(node["WBS_ShowAsProjecGrid"].FirstChild.Value);

                if (node["Gantt_ShowActName"] != null)
                    Variables.Gantt_Show_ActivityName = bool.Parse(node["Gantt_ShowActName"].FirstChild.Value);

                if (node["WBS_ShowOnlyNodes"] != null)
                    Variables.WBS_ShowOnlyNodes = bool.Parse(node["WBS_ShowOnlyNodes"].FirstChild.Value);

                if (node["WBS_OrientationHorizontal"] != null)
                    Variables.WBS_OrientationHorizontal = bool.Parse(node["WBS_OrientationHorizontal"].FirstChild.Value);

                if (node["WBS_BoxWidth"] != null)
                    Variables.WBS_BoxWidth = double.Parse(node["WBS_BoxWidth"].FirstChild.Value);
                if (node["WBS_BoxHeigth"] != null)
                    Variables.WBS_BoxHeigth = double.Parse(node["WBS_BoxHeigth"].FirstChild.Value);
                // The margin is never allowed below Variables.WBS_BoxMinMarging.
                if (node["WBS_BoxMarging"] != null)
                    Variables.WBS_BoxMarging = Math.Max(double.Parse(node["WBS_BoxMarging"].FirstChild.Value), Variables.WBS_BoxMinMarging);

                //IFC Settings
                if (node["IFC_ShowSingle"] != null)
                    Variables.IFC_ShowSingle = bool.Parse(node["IFC_ShowSingle"].FirstChild.Value);
            }
            catch
            {
                throw;
            }
        }
        public void SaveProjectSettings()
        {
            try
            {
                // Rewrites the settings file in the package folder on each save, one element per
                // setting, with values in current-culture text.
                string path = Path.Combine(this.PackagePath, SettingsFile);
                XmlDocument doc = new XmlDocument();
                XmlNode node = doc.CreateElement("Settings");
                doc.AppendChild(node);

                #region Project Settings
                //General
                AddTextNode(doc, node, "ActualCurrency", Variables.ProjectCurrency);
                AddTextNode(doc, node, "Gantt_ShowCritiacalActivities", Variables.ComputeCriticalActivities.ToString());
                AddTextNode(doc, node, "Gantt_ShowOverload", Variables.ComputeOverConsumption.ToString());
                AddTextNode(doc, node, "Gantt_ShowTotalFloat", Variables.ComputeTotalFloat.ToString());

                #endregion

                #region Gantt Chart Settings

                AddTextNode(doc, node, "Gantt_ShowGuidLines", Variables.Gantt_Show_ShowGuidLines.ToString());
                AddTextNode(doc, node, "Gantt_ShowRelationShips", Variables.Gantt_Show_ShowRelationShips.ToString());
                AddTextNode(doc, node, "Gantt_ShowActName", Variables.Gantt_Show_ActivityName.ToString());
                AddTextNode(doc, node, "NonWorkingdaysinGantt", Variables.Gantt_Show_NonWorkingdays.ToString());
                AddTextNode(doc, node, "OverloadinGrid", Variables.Gantt_Show_Overconsumption.ToString());
                AddTextNode(doc, node, "Gantt_ShowDeadLine", Variables.Gantt_Show_DeadLine.ToString());
                AddTextNode(doc, node, "Progres_ShowBaseLine", Variables.Gantt_Show_BaseLine.ToString());
                AddTextNode(doc, node, "Progres_ShowActiviyProgress", Variables.Gantt_Show_ActivityProgres.ToString());
                AddTextNode(doc, node, "Histogram_ShowHistogram", Variables.Histogram_ShowHistogram.ToString());

                #endregion

                #region Graph Chart Settings
                AddTextNode(doc, node, "Graph_ShowCriticalActivities", Variables.Graph_ShowCriticalActivities.ToString());
                AddTextNode(doc, node, "Graph_ShowAsProjectGrid", Variables.Graph_ShowAsProjectGrid.ToString());
                #endregion

                #region WBS
                AddTextNode(doc, node, "WBS_ShowAsProjecGrid", Variables.WBS_ShowAsProjecGrid.ToString());
                AddTextNode(doc, node, "WBS_ShowOnlyNodes", Variables.WBS_ShowOnlyNodes.ToString());
                AddTextNode(doc, node, "WBS_OrientationHorizontal", Variables.WBS_OrientationHorizontal.ToString());
                AddTextNode(doc, node, "WBS_BoxWidth", Variables.WBS_BoxWidth.ToString());
                AddTextNode(doc, node, "WBS_BoxHeigth", Variables.WBS_BoxHeigth.ToString());
                AddTextNode(doc, node, "WBS_BoxMarging", Variables.WBS_BoxMarging.ToString());
                #endregion

                #region IFC
                AddTextNode(doc, node, "IFC_ShowSingle", Variables.IFC_ShowSingle.ToString());
                #endregion

                doc.Save(path);
            }
            catch
            {
                throw;
            }
        }

        static void AddTextNode(XmlDocument doc, XmlNode main, string name, string value)
        {
            XmlNode node = doc.CreateElement(name);
            main.AppendChild(node);
            // The text node is created with the element name and its value is then replaced, so
            // the element's content is the value.
            XmlNode text = doc.CreateTextNode(name);
            text.Value = value;
            node.AppendChild(text);
        }

        // Compression (package) capabilities maintaining the classic XML document
        private void CreatePackage()
        {
            // Path.GetTempFileName supplies a unique name; only that name is used to create a
            // working subfolder under the app data folder.
            PackagePath = Path.Combine(Variables.AppDataFolder, "Smart" + Path.DirectorySeparatorChar + Path.GetFileName(Path.GetTempFileName()));// temporary directory
            Directory.CreateDirectory(PackagePath);
            MainFilePath = Path.Combine(PackagePath, "main.smart");
        }
        public void SavePackage(string Path)
        {
            try
            {
                FastZip fastZip = new FastZip();
                // here the working folder is zipped
                fastZip.CreateZip(Path, PackagePath, true, null);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception during processing {ex}");
                throw;
            }
        }

        public bool LoadPackage(string Path)
        {
            try
            {
                // Entries are unpacked into the working folder. The trailing separator keeps the
                // prefix check from accepting a sibling folder whose name starts the same.
                string baseFolder = System.IO.Path.GetFullPath(PackagePath);
                if (!baseFolder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    baseFolder += System.IO.Path.DirectorySeparatorChar;
                }
                // here the package is extracted to the working folder
                using (ZipFile zipFile = new ZipFile(Path))
                {
                    foreach (ZipEntry entry in zipFile)
                    {
                        string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFolder, entry.Name));
                        // An entry that resolves outside the working folder throws, which ends the
                        // extraction and makes the method return false.
                        if (!target.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Invalid entry name in package: " + entry.Name);
                        }
                        if (entry.IsDirectory)
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        // Entries that are neither folders nor files are skipped, and files
                        // overwrite any copy already there.
                        if (!entry.IsFile)
                        {
                            continue;
                        }
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                        using (Stream input = zipFile.GetInputStream(entry))
                        using (FileStream output = File.Create(target))
                        {
                            input.CopyTo(output);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception during processing {ex}");
                // Any failure returns false, which LoadFromXml treats as a failed load.
                return false;
            }
        }
                    
        public void AddBaseLine(BaseLine baseLine)
        {
            // Baselines are matched by name. The baseline is always saved, but a reference is
            // added only for a new name, so an existing one keeps its path and GlobalId.
            bool founded = false;
            for (int i = 0; i < BaseLines.Count && !founded; i++)
            {
                if (BaseLines[i].Name == baseLine.Name)
                {
                    founded = true;
                }
            }
            baseLine.Save();
            if (!founded)
            {
                BaseLines.Add(new BaseLineRep { Name = baseLine.Name, FilePath = baseLine.FilePath, GlobalId = baseLine.GlobalId });
            }
        }
        public void AddControl(Control control)
        {
            // A control with an existing name updates that reference's actual cost and date
            // instead of adding a second one.
            bool founded = false;
            for (int i = 0; i < Controls.Count && !founded; i++)
            {
                if (Controls[i].Name == control.Name)
                {
                    founded = true;
                    Controls[i].ActualCost = control.ActualCost;
                    Controls[i].Date = control.Date;
                }
            }
            
            control.Save();
         
            if (!founded)
            {
                Controls.Add(new ControlRep { Name = control.Name, FilePath = control.FilePath, ActualCost = control.ActualCost, Date = control.Date, GlobalId = control.GlobalId });
            }
        }
        public void RemoveBaseLine(BaseLineRep baseLineRep)
        {
            // Expected progress from the removed baseline is cleared on every activity in
            // AllActivites before its file is deleted.
            foreach (Activity act in this.AllActivites)
            {
                act.TpcExpected = null;
            }

            BaseLines.Remove(baseLineRep);
            File.Delete(baseLineRep.FilePath);
        }
        public void RemoveControl(ControlRep controlRep)
        {
            Controls.Remove(controlRep);
            File.Delete(controlRep.FilePath);
        }

        public void AddIFCFile(IFCModel model, bool embedded)
        {
            // UpdateIFCFile reads Embedded, so the flag must be set before that call; the model
            // joins IFCModels only afterwards.
            model.Embedded = false;
            model.Embedded = embedded;
            this.UpdateIFCFile(model);
            IFCModels.Add(model);
        }
        public void UpdateIFCFile(IFCModel model)
        {
            string newFilePath = model.File;
            string ext = Path.GetExtension(newFilePath);
            // Embedded models are copied into the package as Id plus extension, replacing any
            // earlier copy, with read-only cleared.
            if (model.Embedded)
            {
                newFilePath = PackagePath + @"\" + model.Id + ext; // IFC path into project folder
                if (File.Exists(newFilePath))
                {
                    File.Delete(newFilePath);
                }
                File.Copy(model.File, newFilePath);
                SetFilePermisions(newFilePath);
            }
            model.IsNew = false;
            model.Extension = ext;
            // Missing names default to the original file name without extension, taken before File
            // is changed below.
            if (model.Name == null || model.Name == "")
            {
                model.Name = Path.GetFileNameWithoutExtension(model.File);
            }
            model.File = newFilePath;
        }
        public void UpdateFederation(bool showdialog = true)
        {
            // Only the first federated model is refreshed from the whole model list.
            for (int i = 0; i < IFCModels.Count; i++)
            {
                if (IFCModels[i].IsFederated)
                {
                    IFCModels[i].UpdateFederation(IFCModels, showdialog);
                    break;
                }
            }
        }

        public void AddFederatedModel()
        {
            IFCModel model = new IFCModel
            {
                Embedded = true,
                IsFederated = true
            };
            // The federated model always lives in the package under its Id with an .ifc extension.
            string newFilePath = PackagePath + @"\" + model.Id + ".ifc";
            string ext = Path.GetExtension(newFilePath);
            model.IsNew = false;
            model.Extension = ext;
            model.Name = "Federated";
            model.File = newFilePath;
            IFCModel.CreateFederateModel(model);
            IFCModels.Add(model);
            // File.GetAttributes throws if the file is missing, so CreateFederateModel must have
            // written it first.
            SetFilePermisions(newFilePath);
        }
        public string GetFromModelId(string name)
        {
            for (int i = 0; i < this.IFCModels.Count; i++)
            {
                if (!IFCModels[i].IsFederated && IFCModels[i].Name == name)
                {
                    return IFCModels[i].Id;
                }
            }
            // "-1" means no non-federated model has that name.
            return "-1";
        }
        public static void SetFilePermisions(string path)
        {
            // Only the read-only flag is removed; other attributes stay as they are.
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                attributes = attributes & ~FileAttributes.ReadOnly;
                File.SetAttributes(path, attributes);
            }
        }
        public void RemoveIFCFile(IFCModel model)
        {
            // Errors are ignored; if deleting the file throws, the model also stays in the list.
            try
            {
                if (model.Embedded)
                {
                    File.Delete(model.File);
                }
                IFCModels.Remove(model);
            }
            catch (Exception)
            {
            }            
        }

        public void SetBackgroundImage(string imagePath)
        {
            if (File.Exists(imagePath))
            {
                // The image is copied into the package under a fixed name with a lower-case
                // extension, replacing any earlier one. A missing source changes nothing.
                BackGroundImagePath = PackagePath + @"\" + "BackGroundImage" + Path.GetExtension(imagePath).ToLower();
                File.Copy(imagePath, BackGroundImagePath, overwrite: true);
                SetFilePermisions(BackGroundImagePath);
            }
        }

        /// <summary>
        /// Set while a background removal runs; a second request meanwhile returns false.
        /// </summary>
        bool IsRemoving;
        public bool RemoveBaseLineAndControlAsync(List<Activity> toRemove, UpdateDelegate updateDelegate) //Hilo externo para eliminar una activity
        {
            if (IsRemoving)
            {
                return false;
            }
            IsRemoving = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler((object sender, DoWorkEventArgs e) =>
            {
                // Every baseline and control file is loaded, edited and saved once per removed
                // activity, so the work grows with activities times files.
                for (int j = 0; j < toRemove.Count; j++)
                {
                    for (int i = 0; i < BaseLines.Count; i++)
                    {
                        BaseLine baseLine = BaseLine.LoadBaseLine(BaseLines[i], this);
                        baseLine.RemoveActivity(toRemove[j]);
                        baseLine.Save();
                    }
                    for (int i = 0; i < Controls.Count; i++)
                    {
                        Control control = Control.LoadControl(Controls[i], this);
                        control.RemoveActivity(toRemove[j]);
                        control.UpdateControl();
                        control.Save();
                    }
                }

            });
            // BackgroundWorker raises completion on the thread that started it when that thread
            // has a synchronization context. The flag is cleared and the callback runs even when
            // the work threw, since e.Error is not checked.
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object sender, RunWorkerCompletedEventArgs e) =>
            {
                IsRemoving = false;
                updateDelegate(toRemove);

            });
            worker.RunWorkerAsync();
            return true;
        }

        public delegate void UpdateDelegate(List<Activity> activities); //Delegado para notificar a la cara que la tarea se está eliminando
        /// <summary>Delates the work space folder</summary>
        public void CleanWorkSpace()
        {
            // Deletes the whole working folder, including unsaved package content.
            if (Directory.Exists(PackagePath))
            {
                Directory.Delete(PackagePath, true);
            }                       
        }      
        /// <summary>
        /// Topological sort by depth (post-order) and sorted by visit time in reverse topological order. According to Tarjan algorithm (1976)
        /// </summary>
        public List<Activity> CoarseTopologicalSort()
        {
            // Returns null without a sorted list or when relations form a cycle. Otherwise it
            // returns processes and plain activities in dependency order, with sub activities
            // folded into their process.
            if (SortedActivites == null)
            {
                return null;
            }
            List<Activity> Sorted = new List<Activity>();
            List<Activity> doneSubActivities = new List<Activity>();
            {
                Activity act;
                // Marks are reset, and each sub activity is replaced by its process, so every
                // process appears once in the work list.
                for (int i = SortedActivites.Count - 1; i >= 0; i--)
                {
                    act = SortedActivites[i];
                    act.Mark = 0;// not visit
                    if (act.IsSubActivity)
                    {
                        act = act.ParentProcess;
                    }
                    if (!doneSubActivities.Contains(act))
                    {
                        doneSubActivities.Add(act);
                        act.Mark = 0; // not visit
                    }
                }
            }
            if (doneSubActivities.Count > 0)
            {
                int pos = 0; // first
                // Depth-first visits start from the first unvisited item until every item is done.
                while (pos >= 0)
                {
                    bool TopologicalSort = Visit(doneSubActivities[pos], Sorted);
                    if (TopologicalSort == false)
                    {
                        return null;
                    }
                    pos = -1;
                    for (int i = 0; i < doneSubActivities.Count && pos < 0; i++)
                    {
                        if (doneSubActivities[i].Mark == 0) // not marked yet
                        {
                            pos = i;
                        }
                    }
                }
            }
            return Sorted;
        }
        private bool Visit(Activity Activity, List<Activity> Sorted)
        {
            bool result = true;
            // Mark 1 means the item is on the current visit path, so meeting it again is a cycle;
            // mark 2 means it is finished and is not visited again.
            if (Activity.Mark == 1)//aquí hay un ciclo, imposible resolver esto
            {
                return false;
            }
            else if (Activity.Mark == 0) // No se ha visitado
            {
                Activity.Mark = 1;
                if (!(Activity.IsProcess == true || Activity.IsSubActivity == true))
                {
                    // Plain activities follow their direct successors.
                    for (int i = 0; i < Activity.Successors.Count; i++)
                    {
                        // The short-circuit stops visiting further successors once a cycle has
                        // been found.
                        result = result && Visit(Activity.Successors[i].ToActivity, Sorted);
                    }
                }
                else // Process has sub relations
                {
                    Activity process = Activity.IsSubActivity ? Activity.ParentProcess : Activity;
                    foreach (Activity Activity2 in process.SubActivities)
                    {
                        for (int i = 0; i < Activity2.Successors.Count; i++)
                        {
                            // For processes, only links from their sub activities to other
                            // processes count; order among a process's own subs is ignored.
                            if (Activity2.ParentProcess != Activity2.Successors[i].ToActivity.ParentProcess) // Secuence inside the process
                            {
                                result = result && Visit(Activity2.Successors[i].ToActivity, Sorted);
                            }
                        }
                    }
                }
                Activity.Mark = 2; // Done!
                // A finished sub activity marks and inserts its process instead.
                if (Activity.IsSubActivity)
                {
                    Activity = Activity.ParentProcess;
                    Activity.Mark = 2;
                }
                if (Sorted.Contains(Activity) == false) // Not alreay included
                {
                    // Each finished item goes to the front, so for A→B→C the list becomes C, then
                    // B, C, then A, B, C.
                    Sorted.Insert(0, Activity);
                }
            }
            return result;
        }

        public void ComputeEmptyActvities(ActivityNode an, List<ActivityNode> toDelete)
        {
            // Children are examined last to first. A final child is queued when any enabled
            // "empty" rule applies, and inner children are checked recursively.
            an.Mark = 0; // Not visited yet
            int index = an.Childrens.Count - 1;
            ActivityNode item;
            bool All = true; // Flag for delete | No children no qtty | No qtty for notfinal activities

            for (int i = index; i >= 0; i--)
            {
                item = an.Childrens.ElementAt(i);
                item.Mark = 0; // Protect for system errors
                if (item.IsFinal)
                {
                    double? sum = item.TotalQuantity;
                    // The rules are: no quantity with WithoutQuantities on, Repeats equal to
                    // ProcessDuration with DurationIsOne on, no resources with WithoutResources
                    // on, and no relations with WithoutRelations on.
                    if ((sum == 0 && item.Quantities.Count == 0 && Variables.WithoutQuantities) || // With option NO qtty
                        (item.Repeats == item.ProcessDuration && Variables.DurationIsOne) || // There is option Duration is one
                       (item.Resources.Count == 0 && Variables.WithoutResources) ||               // With option NoResources
                        (item.Predeccessors.Count == 0 && item.Successors.Count == 0 && Variables.WithoutRelations))
                    { // We use the visit method to delete too activities in the activity list.  
                        toDelete.Add(item);
                        item.Mark = 1; // Visited and must be removed
                        continue;
                    }
                }
                if (!item.IsFinal) // Take care only with final activities
                {
                    ComputeEmptyActvities(item, toDelete);
                }
                // The parent stays marked for removal only while every child was itself removed.
                All = All && item.Mark == 1; // visited but no deleted
            }
            // A node whose children were all removed, or which has no children, is queued after
            // its children.
            if (All) // No children, no qtty without resources 
            {
                toDelete.Add(an);
                an.Mark = 1; // Visited and must be removed but is not final activity
            }
        }
        public List<Smart.Objetos.Resource> ComputeEmptyResources()
        {
            List<Smart.Objetos.Resource> eliminar = new List<Smart.Objetos.Resource>();
            for (int i = 0; i < Chapters.Count; i++)
            {
                for (int j = 0; j < Chapters[i].Resources.Count; j++)
                {
                    // Resources not used by any activity are returned; nothing is removed here.
                    if (Chapters[i].Resources[j].ActivityCount == 0)
                    {
                        eliminar.Add(Chapters[i].Resources[j]);
                    }
                }
            }
            return eliminar;
        }
        public bool InvalidASCIICodes(string input)
        {
            // True when any character is above 127; an empty string gives false, and a null string
            // makes Any throw.
            if (input.Any(c => c > 127))
                return true;

            return false;
        }
        #endregion
        #endregion
    }
}
