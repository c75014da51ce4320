/*
 * Drives a step-by-step 4D construction playback over IFC models shown in up to three Xbim drawing
 * controls. Inicializa_IFCPlay_4D must run first. It confirms with the user, resets CurrentDate to
 * the project start and hides every element linked to scheduled activities by putting its
 * "label-modelId" key in iFCStyler.ExcludedObjects. It also fills Lista4D with dates taken from
 * the current schedule or the current baseline. Each later call to IFCPlay_4D recomputes Status4D
 * for CurrentDate, shows or hides elements through that shared exclusion set, marks in-progress
 * elements in the selection es, logs them and may save a PNG frame. Helpers cover nested elements,
 * the secondary view layout and activity quantity totals.
 */
using Smart.Dialogos;
using Smart.Objetos;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Xbim.Common;
using Xbim.Ifc4.Interfaces;
using Xbim.Presentation;
using Xbim.Presentation.XplorerPluginSystem;
using Properties = Lanravio.Properties;

namespace Smart.Paneles
{
    public partial class PruebaBim : UserControl, IXbimXplorerPluginMasterWindow
    {
        #region Control 4D

        public string Inicializa_IFCPlay_4D()
        {
            // Final activities that are not Visible would never show their objects during
            // playback, so the user can abort. Answering No returns "HiddenActivities" before
            // anything is reset.
            if (project.AllActivites.Any(x => x.IsFinal && !x.Visible))
            {
                if (MessageBox.Show(Properties.Resources.IFC_4D_Visibility_Alert_Text_1 + "\n" +
                    Properties.Resources.Do_you_want_to_proceed,
                    Properties.Resources.IFC_4D_Visibility_Alert_Cap,
                    MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.No)
                {
                    return "HiddenActivities";
                }
            }

            rht_4D.Document.Blocks.Clear();
            rht_4D.Visibility = Visibility.Visible;
            // Writes the long date of CurrentDate with its first character upper-cased.
            // CurrentDate is only reset to ProjectStart further down.
            rht_4D.AppendText(Properties.Resources.Start_Project + ": " +
                                CurrentDate.ToLongDateString().
                                    Substring(0, 1).ToUpperInvariant() +
                                CurrentDate.ToLongDateString().
                                    Substring(1, CurrentDate.ToLongDateString().Length - 1));
            CalculaFinal4D();
            // This check comes after the log panel was cleared and CalculaFinal4D ran. Returning
            // "PanelHidden" keeps those effects but builds no playback state.
            if (DockingManager.GetState(this) == DockState.Hidden)
            {
                MessageBox.Show(Properties.Resources.IFC_4D_Hidden_Panel_Text_1 + "\n" +
                    Properties.Resources.IFC_4D_Hidden_Panel_Text_2,
                    Properties.Resources.IFC_4D_Hidden_Panel_Cap,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return "PanelHidden";
            }
            iFCStyler.UseSelectedObjects = false;
            // Playback always restarts at the project start, and Update4DScene compares
            // CurrentDate against the dates stored below.
            CurrentDate = project.ProjectStart;

            //Chequear fuente fechas del 4D/Currrent Schedule/BaseLine
            if (!Variables.IFC_Source4D_Current)
            {
                //Chequear cuál es la baseline marcada como Current Baseline (si existe)
                baseline = project.CurrentBaseLine;
            }

            // A fresh set means every key added below starts hidden. Keys take the form
            // "EntityLabel-UserDefinedId", so equal labels from different models stay distinct.
            iFCStyler.ExcludedObjects = new HashSet<string>();

            // Lista4D holds the activities the playback evaluates, and the two dictionaries hold
            // the start and finish date used for each. They are keyed by activity, so
            // Dictionary.Add throws if the same activity would be added twice.
            Lista4D = new List<Activity>();
            Lista4D_Ini = new Dictionary<Activity, DateTime>();
            Lista4D_Fin = new Dictionary<Activity, DateTime>();

            //Ejecuta el proceso
            dp = new DialogoProgreso("Starting Process", "Preprocessing 4D simulation", false) { ReportaProgreso = true };
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            // The progress dialog is shown through the dispatcher at Render priority so it is
            // drawn before the long loop keeps the UI thread busy.
            Application.Current.Dispatcher.Invoke(new Action(() => dp.Show()), System.Windows.Threading.DispatcherPriority.Render); ;
            dp.SetOwner();

            Activity actMirada_4d = null;
            int cont = 0;

            //Recorre la lista de todas las actividades. Las Final contabilizan en %.
            if (Variables.IFC_Source4D_Current)
            {
                var total = project.SortedActivites.Where(x => x.IsFinal).Count();
                foreach (Activity act in project.SortedActivites)
                {
                    // Progress is reported on every fifth activity. cont is tested before the
                    // increment, so updates happen when cont becomes 1, 6, 11 and so on. With
                    // total 40, the third update shows 11/40 = 28%.
                    if (cont++ % 5 == 0)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() => dp.agragar_linea("Processed: " + (cont / (double)total).ToString("P0"))), System.Windows.Threading.DispatcherPriority.Render);
                    }

                    //De algunas actividades, act.ParentProcess es null
                    //En esas actividades, se usa para construir la actividad "act" y no para el proceso que la engloba
                    //Para los procesos (no final), distintos sub-elementos pueden tener en subactividad distinta (porcentaje distinto de construcción). En el 4D se pinta la actividad entera completada
                    Activity actPadre = act.ParentProcess == null
                        ? act
                        : act.ParentProcess;

                    // Activities whose parent behaves as Remove are skipped, so their elements
                    // stay visible from the start and are only hidden once the activity finishes,
                    // as ApplyActivityVisibility does.
                    if (actPadre.BehaviorType != Properties.Resources.Remove)
                    {
                        // Only resolvable quantities that are neither broken nor lost are used.
                        // Each new element is hidden together with its nested descendants, whose
                        // keys reuse the root element's model id.
                        foreach (var quantity in actPadre.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                        {
                            entity = quantity.PropertyItem.Entity;
                            var dicKey = $"{entity.EntityLabel}-{entity.Model.UserDefinedId}";
                            if (!iFCStyler.ExcludedObjects.Contains(dicKey))
                            {
                                iFCStyler.ExcludedObjects.Add(dicKey);
                                var nested = AddNestedEntities(entity);
                                foreach (var b in nested)
                                {
                                    dicKey = $"{b.EntityLabel}-{entity.Model.UserDefinedId}";
                                    iFCStyler.ExcludedObjects.Add(dicKey);
                                }
                            }
                        }                        
                    }

                    //Reset status4D
                    act.Status4D = null;
                    // In current-schedule mode only non-process activities are played, each with
                    // its own schedule start and finish dates.
                    if (!act.IsProcess)
                    {
                        Lista4D.Add(act);
                        Lista4D_Ini.Add(act, act.StartDate);
                        Lista4D_Fin.Add(act, act.FinishDate);
                    }
                }
            }
            else
            {
                // In baseline mode the dates come from the baseline entries (act.Value). An entry
                // is played only if a project activity has the same GlobalId, and process
                // activities are not filtered out.
                var total = baseline.Activities.Count();
                //Recorre la lista de actividades de la baseline, y saca las fechas
                foreach (var act in baseline.Activities)
                {
                    if (cont++ % 5 == 0)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() => dp.agragar_linea("Processed: " + (cont / (double)total).ToString("P0"))), System.Windows.Threading.DispatcherPriority.Render); ;
                    }

                    actMirada_4d = project.SortedActivites.FirstOrDefault(x => x.GlobalId == act.Value.ActivityId);

                    if (actMirada_4d != null)
                    {

                        //De algunas actividades, act.ParentProcess es null
                        //En esas actividades, se usa para construir la actividad "act" y no para el proceso que la engloba
                        //Para los procesos (no final), distintos sub-elementos pueden tener en subactividad distinta (porcentaje distinto de construcción). En el 4D se pinta la actividad entera completada
                        Activity actPadre = actMirada_4d.ParentProcess == null
                            ? actMirada_4d
                            : actMirada_4d.ParentProcess;

                        if (actPadre.BehaviorType != Properties.Resources.Remove)
                        {
                            foreach (var quantity in actPadre.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                            {
                                entity = quantity.PropertyItem.Entity;
                                var dicKey = $"{entity.EntityLabel}-{entity.Model.UserDefinedId}";
                                if (!iFCStyler.ExcludedObjects.Contains(dicKey))
                                {
                                    iFCStyler.ExcludedObjects.Add(dicKey);
                                    var nested = AddNestedEntities(entity);
                                    foreach (var b in nested)
                                    {
                                        dicKey = $"{b.EntityLabel}-{entity.Model.UserDefinedId}";
                                        iFCStyler.ExcludedObjects.Add(dicKey);
                                    }
                                }
                            }
                        }

                        //Añade actividad visible
                        Lista4D.Add(actMirada_4d);
                        Lista4D_Ini.Add(actMirada_4d, act.Value.StartDate);
                        Lista4D_Fin.Add(actMirada_4d, act.Value.FinishDate);

                        //Reset status4D
                        actMirada_4d.Status4D = null;
                    }
                }
            }

            //Revisa Elementos con más de una actividad asociada (y genera lista dichos elementos)
            Element_Acts = new Dictionary<string, List<Activity>>();
            // Maps each element key to the distinct parent activities that reference it, over all
            // quantities with an entity, broken or lost ones included. This exposes elements
            // driven by more than one activity.
            foreach (var tureira in Lista4D)
            {
                Activity iv_par = tureira.ParentProcess == null
                            ? tureira
                            : tureira.ParentProcess;
                if (iv_par != null)
                {
                    foreach (var quantity in iv_par.Quantities.Where(x => x.PropertyItem.Entity != null))
                    {
                        var id_ent = $"{quantity.PropertyItem.Entity.EntityLabel}-{quantity.PropertyItem.Entity.Model.UserDefinedId}";
                        if (!Element_Acts.ContainsKey(id_ent))
                        {
                            Element_Acts.Add(id_ent, new List<Activity> { iv_par });
                        }
                        else
                        {
                            if (!Element_Acts[id_ent].Contains(iv_par))
                            {
                                Element_Acts[id_ent].Add(iv_par);
                            }
                        }
                    }
                }
            }

            // Example: if key "57-1" appears in the quantities of two different parent activities,
            // its list has two entries and the user is warned. Answering No closes the progress
            // dialog and returns "MultipleAssignments".
            var repes = Element_Acts.Where(x => x.Value.Count() > 1);
            if (repes.Count() > 0)
            {
                //Pregunta si proceder, o para O.K.
                if (MessageBox.Show(Properties.Resources.IFC_4D_Multiple_Assignments_Text_1 + "\n\t" +
                    Properties.Resources.Do_you_want_to_proceed,
                    Properties.Resources.IFC_4D_Multiple_Assignments_Cap,
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    dp.Close();
                    return "MultipleAssignments";
                }
            }

            //Elimina elementos del grupo 3D    
            m3gMain.Children.Clear();
            m3gSecondaryUp.Children.Clear();
            m3gSecondaryDown.Children.Clear();

            // Starts the playback timer and empties es. It then gives all three drawing controls
            // fresh, unlocked selections before pointing them at the shared es, which
            // Update4DScene refills with in-progress elements.
            Timer_Start();
            ej.Clear();
            es.Clear();
            DrawingControl_Main.Selection = new EntitySelection(false);
            DrawingControl_SecondaryUp.Selection = new EntitySelection(false);
            DrawingControl_SecondaryDown.Selection = new EntitySelection(false);
            DrawingControl_Main.LockedDC3d = DrawingControl_SecondaryUp.LockedDC3d = DrawingControl_SecondaryDown.LockedDC3d = false;
            DrawingControl_Main.Selection = DrawingControl_SecondaryUp.Selection = DrawingControl_SecondaryDown.Selection = es;

            //Limpia NoIniciada/Ejecutada/EnEjecución
            NoIniciada.Clear();
            EnEjecución.Clear();
            Ejecutada.Clear();

            renderall = true;

            // Playback works on whole activities, so a selected sub-activity (index > 0) is reset
            // to entry 0, the activity level.
            if (cb_subActivities.SelectedIndex > 0) //Si se iniciara con subActividad distinta, vuelva a la actividad global
                cb_subActivities.SelectedIndex = 0;

            //Cierra el diálogo de progreso
            dp.Close();
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            // Callers test the returned string, and "Ok" is the only value returned after the
            // playback state is fully built.
            return "Ok";
        }

        private async Task Update4DAsync()
        {
            // Does nothing unless Variables.IFC_Play4D is set, so calls made while playback is off
            // leave the scene untouched.
            if (!Variables.IFC_Play4D)
            {
                return;
            }

            UpdateViewModeText();
            Update4DScene();

            // Frames are saved only from the project start onwards, and only after the scene for
            // CurrentDate has been updated.
            if (Variables.isRecording && CurrentDate >= project.ProjectStart)
            {
                await RecordFrameAsync();
            }
        }

        private void UpdateViewModeText()
        {
            // Uses the culture's short date format despite the local name.
            var isoDate = CurrentDate.Date.ToShortDateString();
            tb_view_mode.Text = Variables.IFC_Source4D_Current
                ? Properties.Resources.View_Mode__Show_Current_Schedule + ": " + isoDate
                : Properties.Resources.View_Mode__Show_Base_Line
                    + ": [" + project.CurrentBaseLine.Name + "]: "
                    + isoDate;
            // Once CurrentDate passes ProjectFinish the label gets a Finished suffix. Playback
            // itself is not stopped here.
            if (CurrentDate > project.ProjectFinish)
            {
                tb_view_mode.Text += " [" + Properties.Resources.Finished + "]";
            }
        }

        private void Update4DScene()
        {
            var excluded = iFCStyler.ExcludedObjects;
            // ExcludedObjects is null until Inicializa_IFCPlay_4D has run, so an update before
            // initialization is ignored.
            if (excluded == null)
            {
                return;
            }

            es.Clear();
            // Both flags start as "some activity changed status". ApplyActivityVisibility can only
            // raise them, never lower them.
            var renderAll = UpdateActivityStatuses();
            var renderYellows = renderAll;

            foreach (var act in Lista4D)
            {
                ApplyActivityVisibility(act, excluded, ref renderAll, ref renderYellows);
            }

            if (CurrentDate >= project.ProjectStart)
            {
                AppendExecutionLog();
            }

            renderall = renderAll;

            // With IFC_ShowSingle only the main view is refreshed. Otherwise the two secondary
            // views are refreshed too.
            var controls = Variables.IFC_ShowSingle
                ? new[] { DrawingControl_Main }
                : new[] { DrawingControl_Main, DrawingControl_SecondaryUp, DrawingControl_SecondaryDown };

            if (renderAll)
            {
                foreach (var control in controls)
                {
                    // Reloading makes the controls apply the changed exclusion set.
                    // ViewPreserveAll keeps the current view between steps.
                    control.ReloadModel(Xbim.Presentation.DrawingControl3D.ModelRefreshOptions.ViewPreserveAll);
                }
            }

            if (Show_yellows_4D && renderYellows)
            {
                foreach (var control in controls)
                {
                    control.LockedDC3d = false;
                    control.Selection = new EntitySelection(false) { es };
                }
            }

            UpdateOpacity();
            // Raises IFCChangeDate with the new date after the opacity update.
            IFCChangeDate.Invoke(CurrentDate, true);
        }

        private bool UpdateActivityStatuses()
        {
            var anyChange = false;
            foreach (var act in Lista4D)
            {
                // Example with the weekly step (IFC_4D_Step 2): an activity starting on day 10 and
                // finishing on day 20 is treated as starting on day 3. On day 5 it is InExecution,
                // and from day 20 on it is Finished, since a finish equal to CurrentDate no longer
                // counts as executing.
                var start = ApplyLookback(Lista4D_Ini[act]);
                var finish = Lista4D_Fin[act];
                var newStatus = start > CurrentDate ? "NotStarted"
                              : finish > CurrentDate ? "InExecution"
                              : "Finished";
                // Only real changes set anyChange, so a step in which no status changes skips the
                // full reload unless ApplyActivityVisibility requests one.
                if (act.Status4D != newStatus)
                {
                    act.Status4D = newStatus;
                    anyChange = true;
                }
            }
            return anyChange;
        }

        private void ApplyActivityVisibility(Activity act, ICollection<string> excluded, ref bool renderAll, ref bool renderYellows)
        {
            // Elements come from the parent process when there is one, matching how they were
            // hidden during initialization.
            var parent = act.ParentProcess ?? act;

            //Actividad no visible o no iniciada: sus objetos permanecen ocultos
            if (!act.Visible || act.Status4D == "NotStarted")
            {
                if (parent.BehaviorType == Properties.Resources.Remove)
                {
                    return;
                }

                foreach (var item in GetEntities(parent, q => !q.IsBroken && !q.IsLost))
                {
                    if (!excluded.Contains(EntityKey(item)))
                    {
                        foreach (var key in KeysWithNested(item))
                        {
                            excluded.Add(key);
                        }
                    }
                }
                return;
            }

            var entities = GetEntities(parent, q => !q.IsBroken && !q.IsLost);

            if (act.Status4D == "Finished")
            {
                // Attach elements appear when finished. Only the element's own key leaves the
                // exclusion set, since nested keys are not removed here. The element and its
                // nested ones also leave the highlight set es.
                if (parent.BehaviorType == Properties.Resources.Attach)
                {
                    foreach (var item in entities)
                    {
                        excluded.Remove(EntityKey(item));
                        if (Show_yellows_4D)
                        {
                            renderYellows = true;
                            foreach (var nested in WithNested(item))
                            {
                                es.Remove(nested);
                            }
                        }
                    }
                }
                else
                {
                    // Any other behaviour, Remove included, hides the element and its nested
                    // elements once finished and forces a full reload.
                    renderAll = true;
                    if (Show_yellows_4D)
                    {
                        renderYellows = true;
                    }
                    foreach (var item in entities)
                    {
                        if (!excluded.Contains(EntityKey(item)))
                        {
                            foreach (var key in KeysWithNested(item))
                            {
                                excluded.Add(key);
                            }
                        }
                    }
                }
            }
            else if (act.Status4D == "InExecution")
            {
                // In-execution elements are shown with their nested ones unless
                // iFCStyler.HiddenObjects holds their key. When Show_yellows_4D is on they are
                // also added to es for highlighting.
                foreach (var item in entities)
                {
                    var key = EntityKey(item);
                    if (!iFCStyler.HiddenObjects.Contains(key))
                    {
                        if (excluded.Contains(key))
                        {
                            foreach (var nestedKey in KeysWithNested(item))
                            {
                                excluded.Remove(nestedKey);
                            }
                        }
                        if (Show_yellows_4D)
                        {
                            renderYellows = true;
                            es.AddRange(WithNested(item));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deferred LINQ query: the filter runs each time the result is enumerated, and quantities
        /// without a resolved entity are always dropped.
        /// </summary>
        private static IEnumerable<IPersistEntity> GetEntities(Activity parent, Func<PropertyItemAssignment, bool> filter)
        {
            return parent.Quantities
                .Where(q => q.PropertyItem.Entity != null && filter(q))
                .Select(q => q.PropertyItem.Entity);
        }

        /// <summary>
        /// Same key format used to build the exclusion set in Inicializa_IFCPlay_4D, so Contains
        /// and Remove match.
        /// </summary>
        private static string EntityKey(IPersistEntity entity)
        {
            return $"{entity.EntityLabel}-{entity.Model.UserDefinedId}";
        }

        /// <summary>
        /// Yields the entity first, then the descendants found by AddNestedEntities. The search
        /// runs lazily, on enumeration.
        /// </summary>
        private IEnumerable<IPersistEntity> WithNested(IPersistEntity entity)
        {
            yield return entity;
            foreach (var nested in AddNestedEntities(entity))
            {
                yield return nested;
            }
        }

        /// <summary>
        /// All keys use the root entity's model id, nested entities included, as the initialization
        /// loop does.
        /// </summary>
        private IEnumerable<string> KeysWithNested(IPersistEntity entity)
        {
            var modelId = entity.Model.UserDefinedId;
            foreach (var e in WithNested(entity))
            {
                yield return $"{e.EntityLabel}-{modelId}";
            }
        }

        /// <summary>
        /// Shifts a start date earlier by the playback step, so an activity counts as started once
        /// its start falls within the coming week (step 2) or month (step 3). Other step values
        /// leave it unchanged.
        /// </summary>
        private static DateTime ApplyLookback(DateTime start)
        {
            switch (Variables.IFC_4D_Step)
            {
                case 2: return start.AddDays(-7);
                case 3: return start.AddMonths(-1);
                default: return start;
            }
        }

        /// <summary>
        /// Moves a date back by one playback step: a day, a week or a month for steps 1 to 3. Other
        /// values return the date unchanged.
        /// </summary>
        private static DateTime StepBack(DateTime date)
        {
            switch (Variables.IFC_4D_Step)
            {
                case 1: return date.AddDays(-1);
                case 2: return date.AddDays(-7);
                case 3: return date.AddMonths(-1);
                default: return date;
            }
        }

        private void AppendExecutionLog()
        {
            var dateString = CurrentDate.ToLongDateString();
            // Upper-cases only the first character of the long date, as in the initial log line.
            var datestr = char.ToUpperInvariant(dateString[0]) + dateString.Substring(1);

            // Sets a fixed document width of 1000 units, independent of the control's width.
            rht_4D.Document.PageWidth = 1000;
            rht_4D.AppendText("\r" + new string('-', 50));
            rht_4D.AppendText("\r" + datestr);

            // Lists every project activity whose Status4D is InExecution, one line each with its
            // Id and Name.
            foreach (var act in project.SortedActivites.Where(x => x.Status4D == "InExecution"))
            {
                rht_4D.AppendText($"\r  • {act.Id}: {act.Name}");
            }

            rht_4D.ScrollToEnd();
        }

        /// <summary>
        /// async void entry point: callers cannot await it, and it runs on the calling thread until
        /// RecordFrameAsync yields.
        /// </summary>
        public async void IFCPlay_4D()
        {
            await Update4DAsync();   // llama a tu función que actualiza el 4D
        }

        private async Task RecordFrameAsync()
        {
            SavingProcessfError = false;
            // Awaiting an empty dispatcher operation at Render priority lets pending layout and
            // rendering of this step finish before the frame is captured.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            // The file name is the day before CurrentDate in yyyyMMdd form, whatever the step
            // size, so frames sort by date.
            var fileName = $"{CurrentDate.AddDays(-1):yyyyMMdd}.png";

            SaveVideoFrame(Variables.recordDir, fileName, this, !Variables.RecordAllWindows);

            // When SavingProcessfError is true after the save and the view is not rotating,
            // CurrentDate moves back one step. The flag is cleared before and after, so each frame
            // starts clean.
            if (SavingProcessfError && !Variables.IsRotating)
            {
                SavingProcessfError = false;
                CurrentDate = StepBack(CurrentDate);
            }
        }

        /// <summary>
        /// Searches the BimObjects trees for the object whose GlobalId equals the entity's IFC
        /// GlobalId and returns the model entities of all its descendants, not the object itself.
        /// Only children at any depth are compared, never the roots, and no match gives an empty
        /// selection.
        /// </summary>
        public Xbim.Presentation.EntitySelection AddNestedEntities(Xbim.Common.IPersistEntity entity)
        {
            Xbim.Presentation.EntitySelection auxes = new Xbim.Presentation.EntitySelection(false);

            #region Variables Locales
            BimObject bobuscado = null;
            #endregion

            #region Funciones_Locales
            void FindBIMObject(BimObject bo)
            {
                foreach (BimObject child in bo.Childrens)
                {
                    // bobuscado is shared by all recursive calls, so once a match is found every
                    // remaining loop stops early.
                    if (bobuscado != null)
                    {
                        break;
                    }
                    if (child.GlobalId == (entity as IIfcObject)?.GlobalId.ToString())
                    {
                        bobuscado = child;
                    }
                    else if (bobuscado == null)
                    {
                        FindBIMObject(child);
                    }
                }
            }
            void AddBIMObject(BimObject bo)
            {
                // Adds each node's entity before recursing, so descendants appear in depth-first
                // pre-order.
                auxes.Add(bo.xBimModelView.Entity);
                foreach (BimObject child in bo.Childrens)
                {
                    AddBIMObject(child);
                }
            }
            #endregion

            #region Bucles 
            // Every root in BimObjects is searched, and descent stops as soon as bobuscado is set.
            foreach (BimObject bo in BimObjects)
            {
                FindBIMObject(bo);
                if (bobuscado != null)
                {
                    if (bobuscado.Childrens.Count() > 0)
                    {
                        foreach (BimObject child in bobuscado.Childrens)
                        {
                            AddBIMObject(child);
                        }
                    }
                }
            }
            #endregion

            return auxes;
        }

        public void ShowPlusMode(bool show)
        {
            #region Actualiza Layout
            // show == false enables the secondary splitter, gives the plus column a star width and
            // reloads both secondary views under a wait cursor. show == true disables the
            // splitter, colours it orange and collapses the column to zero width.
            if (show == false)
            {
                gs_Secundary.IsEnabled = true;
                gs_Secundary.Background = Brushes.WhiteSmoke;
                cd_plus_view_mode.Width = new GridLength(1.0, GridUnitType.Star);

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                DrawingControl_SecondaryUp.ReloadModel(Xbim.Presentation.DrawingControl3D.ModelRefreshOptions.ViewPreserveAll);
                DrawingControl_SecondaryDown.ReloadModel(Xbim.Presentation.DrawingControl3D.ModelRefreshOptions.ViewPreserveAll);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
            else
            {
                gs_Secundary.IsEnabled = false;
                gs_Secundary.Background = Brushes.Orange;
                cd_plus_view_mode.Width = new GridLength(0);
            }
            #endregion
        }

        #endregion

        #region Actualiza Cantidades de Actividades

        private void UpdateTpcs()
        {
            // Only final activities with a known total quantity get their executed percentage
            // recomputed from the IFC assignments.
            if (!SelectedActivity.IsFinal) return;
            if (!SelectedActivity.TotalQuantity.HasValue) return;

            double taQuantity = (double)SelectedActivity.TotalQuantity.Value;

            double dWeight = 0;
            // TpcFromIFC is true while the percentage is computed and assigned, and false again
            // afterwards.
            Variables.TpcFromIFC = true;
            //Recorre las cantidades de la actividad por las mediciones
            foreach (PropertyItemAssignment asignmnt in SelectedActivity.Quantities)
            {
                // Unit assignments add their percentage directly. Others are weighted by their
                // quantity when the total is positive, or else by an equal share of the assignment
                // count.
                if (asignmnt.IsUnity)
                {
                    dWeight += asignmnt.TpcExecuted;
                }
                else
                {
                    dWeight += taQuantity > 0
                        ? asignmnt.DoubleValue * asignmnt.TpcExecuted
                        : asignmnt.TpcExecuted / SelectedActivity.Quantities.Count;
                }
            }
            // Example: a total of 10 with assignments of 4 at 1.0 and 6 at 0.5 gives 4 + 3 = 7, so
            // the result is 0.7. With a total of 0 and two assignments at 1.0 and 0.5, the shares
            // give 0.5 + 0.25 = 0.75.
            SelectedActivity.Tpcexecuted = taQuantity > 0 ? dWeight / taQuantity : dWeight;
            Variables.TpcFromIFC = false;
        }

        public void ActualizarTextosCantidades()
        {
            //Fija cantidades subactividad
            var index = cb_subActivities.SelectedIndex;
            // Index 0 of cb_subActivities stands for the whole activity and leaves the
            // sub-activity fields empty. Index n > 0 maps to SubActivities element n - 1.
            tx_TotalSubActQuantity.Text = index > 0 ? string.Format("{0:N2}", SelectedActivity.SubActivities.ElementAt(index - 1).Quantity) : "";
            tx_SubActPendingQuantity.Text = index > 0 ? string.Format("{0:N2}", SelectedActivity.SubActivities.ElementAt(index - 1).QttyPending) : "";

            //Fija cantidades Actividad
            tx_TotalActQuantity.Text = string.Format("{0:N2}", SelectedActivity.TotalQuantity);
            // The box shows two decimals while the tooltip shows four.
            tx_TotalActQuantity.ToolTip = Properties.Resources.IFC_Qtty_Total + " " + string.Format("{0:N4}", SelectedActivity.TotalQuantity);

            tx_ActPendingQuantity.Text = string.Format("{0:N2}", SelectedActivity.QttyPending);
            tx_ActPendingQuantity.ToolTip = Properties.Resources.IFC_Qtty_Pending + " " + string.Format("{0:N4}", SelectedActivity.QttyPending);

            int conteo;
            if (index > 0)
            {
                // Counts only assignments coming from a model. With a sub-activity selected, only
                // those whose GetSubActIndex of LinkedSubActivity equals index - 1 are counted.
                conteo = SelectedActivity.Quantities.Where(x => x.FromModel != null && SelectedActivity.GetSubActIndex(x.LinkedSubActivity) == index - 1).Count();
            }
            else
            {
                conteo = SelectedActivity.Quantities.Where(x => x.FromModel != null).Count();
            }
            tb_Items.Text = "# IFC Items= " + conteo.ToString();
        }

        #endregion
    }
}
