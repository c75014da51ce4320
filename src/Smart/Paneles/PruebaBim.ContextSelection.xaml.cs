/*
 * Recomputes which IFC entities the three 3D views show, hide or mark with a second highlight,
 * based on the display mode set in Variables. The modes are: priced bill of quantities, unassigned
 * objects, baseline, control, actual progress, phases, or the selected activities.
 * Update_Context_Selection first returns early when the project, the model, the styling switch or
 * the docking state rules out a refresh. Then, in one dispatcher pass, it fills the shared
 * iFCStyler and two local EntitySelection lists; iFCStyler gets either SelectedObjects, keyed by
 * entity label, or the ExcludedObjects set. After the pass it locks the three DrawingControl3D
 * views and resets their selections. It then applies either the highlight list alone, or reloads
 * the models and applies the grey list. Updating3D is raised at the start and lowered on most
 * exits, and every entity added or removed brings its AddNestedEntities children along.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Smart.Objetos;

using Syncfusion.Windows.Tools.Controls;

using Xbim.Common;
using Xbim.Presentation;
using Xbim.Presentation.XplorerPluginSystem;


namespace Smart.Paneles
{
    /// <summary>
    /// Interaction logic for PruebaBim.xaml
    /// </summary>
    public partial class PruebaBim : UserControl, IXbimXplorerPluginMasterWindow
    {
		#region New

		// Selecionar By Criteria desde el menú contextual
		public async void Update_Context_Selection(Activity sel_act = null)
        {
            //Check DisposingObject-Project
            if (project == null || project.IFCModel == null || project.IFCModel.Staus == IFCModel.LoadSatus.Errors)
            {
                // Returns before Updating3D is touched, so a missing project or model, or a load
                // status of Errors, leaves the flag as it was.
                return;
            }

            // With no activity passed, the currently selected activity is used; the priced-bill
            // branch and the sub-activity combo checks read this value.
            if (sel_act == null)
                sel_act = SelectedActivity;

            // Each context refresh switches the 4D play flag off before restyling.
            Variables.IFC_Play4D = false;
            // Marks a refresh in progress; every early return below lowers it again before
            // leaving.
            Updating3D = true;

            #region Other Textos and Titles update

            // Runs before the styling checks, so the selection texts refresh even when the 3D
            // styling is then skipped.
            Update_Textos_Selectiom();

            if (Variables.IFC_ShowBaseLine && project.CurrentBaseLine != null && project.CurrentControl != null)
            {
                string t1 = project.CurrentBaseLine.Name;
                string t2 = project.CurrentControl.Name;
            }
            if (Variables.IFC_ShowControl && project.CurrentControl != null) 
            {
                string t2 = project.CurrentControl.Name;
            }

            #endregion

            //Actualizar propiedades de ElementSelection Model
            if (!Variables.UpdateStyles_IFC)
            {
                // With styling switched off, no styler or view state changes; only the texts above
                // were refreshed.
                Updating3D = false;
                return;
            }

            // Also skips while another IFC process is running, when the model provider has no
            // instance, or when the Syncfusion DockingManager reports this panel as auto-hidden.
            if (Variables.IsProcessing_IFC || ModelProvider.ObjectInstance == null || project == null || xBimModel == null || DockingManager.GetState(this) == DockState.AutoHidden)
            {
                Updating3D = false;
                return;
            }

            #region Adicionales

            // Just to be safe
            iFCStyler.ExcludedObjects = null;
            // nuevaSelection gathers entities for the grey layer, applied after the models reload;
            // selection gathers entities for the highlight mode. Both are local, so each call
            // starts with empty lists.
            var nuevaSelection = new EntitySelection();
            var selection = new EntitySelection();

            #endregion

            //Actualizar Show Criteria + Objetos + Color
            if (cb_subActivities.SelectedIndex > 0)
                sel_act.wpfmesh = null;

            // Both fields are cleared so that only the baseline or control branch that needs them
            // reads the project's current ones again.
            baseline = null;
            control = null;

            // The whole selection pass runs as one dispatcher operation on the UI thread, so two
            // quick refreshes fill the shared styler one after the other and no render reads it
            // half-filled. A return inside this lambda only ends the lambda; the code after the
            // await still runs.
            await Dispatcher.InvokeAsync(() =>
            {
                // SelectedObjects is rebuilt from nothing on every pass; each key is an
                // EntityLabel and its value is the UserDefinedId of the model that owns the
                // entity.
                iFCStyler.SelectedObjects.Clear();
                // pe is shared by all branches and holds the entity of the quantity being handled
                // at the moment.
                IPersistEntity pe;
                // A copy is taken so that the loop is not enumerating the shared list while it
                // may be changed elsewhere.
                List<Activity> sel_acts = new List<Activity>(Variables.ChildSelectedActivities);

                // The modes are tested in a fixed order and only the first true flag runs: priced
                // bill, unassigned, baseline, control, actual, phased, then the selected
                // activities.
                if (Variables.IFC_ExportPricedBillOfQuantities)
                {
                    // UseSelectedObjects is set to true in the modes that fill SelectedObjects,
                    // and to false in the modes that fill ExcludedObjects.
                    iFCStyler.UseSelectedObjects = true;

                    // White
                    if (sel_act.Tpcexecuted == 0)
                    {
                        // Only quantities that have an entity, are neither broken nor lost, and
                        // are Visible take part. At Tpcexecuted 0, each such entity and its nested
                        // entities go into the set. This is a plain if, so the test for values
                        // above 99.99 below is still evaluated afterwards.
                        foreach (PropertyItemAssignment pia in from x in sel_act.Quantities where x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost where x.Visible select x)
                        {
                            // The ContainsKey guard is needed because Dictionary.Add throws on a
                            // duplicate key. Two quantities can point at the same entity, or at
                            // entities that share children.
                            pe = pia.PropertyItem.Entity;
                            if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                            // Nested entities are added with the parent, so a container and its
                            // parts show or hide together.
                            foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                            {
                                if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                    iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                            }
                        }
                    }

                    // A value above 99.99 counts as complete. Attach activities make their objects
                    // visible; any other behaviour takes them and their children out of the set.
                    if (sel_act.Tpcexecuted > 99.99)
                    {
                        //ALL
                        foreach (PropertyItemAssignment pia in from x in sel_act.Quantities where x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost where x.Visible select x)
                        {
                            // Each quantity's entity is read here; BehaviorType is compared
                            // against the Attach resource string to pick between adding and
                            // removing.
                            pe = pia.PropertyItem.Entity;
                            // Example: an Attach activity at 100 with three visible quantities
                            // adds those three entities and all their nested entities.
                            if (sel_act.BehaviorType == Lanravio.Properties.Resources.Attach)
                            {
                                if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                    iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                // Children of an attached entity are added as well, each guarded
                                // by ContainsKey against duplicates.
                                foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                {
                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                        iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                }
                            }
                            else
                            {
                                // Dictionary.Remove returns false without throwing when the key is
                                // absent, so the parent needs no ContainsKey guard.
                                iFCStyler.SelectedObjects.Remove(pia.PropertyItem.Entity.EntityLabel);
                                // Children follow the parent out of the set, so a removed
                                // container leaves no parts behind.
                                foreach (IPersistEntity pe2 in AddNestedEntities(pia.PropertyItem.Entity))
                                {
                                    if (iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                        iFCStyler.SelectedObjects.Remove(pe2.EntityLabel);
                                }
                            }
                        }
                    }
                    else if (sel_act.Tpcexecuted > 0 || sel_act.Quantities.Any(x => x.TpcExecuted > 0))
                    {
                        // For a partly executed activity with sub-activities, every quantity with
                        // a nonzero TpcExecuted becomes visible. Example: quantities at 40, 100
                        // and 0 give visible+grey, visible only, and skipped.
                        if (sel_act.SubActivities.Count > 0)
                        {
                            // Per nested Activity the PIA is possible key
                            foreach (PropertyItemAssignment pia in from x in sel_act.Quantities where x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost where x.Visible select x)
                            {
                                // A quantity with no execution of its own stays out of the set
                                // even though its activity is in progress.
                                if (pia.TpcExecuted == 0)
                                    continue;
                                
                                // The braces below only group statements; they add no condition.
                                pe = pia.PropertyItem.Entity;
                                {
                                    // The executed quantity's entity joins the visible set,
                                    // guarded by ContainsKey against duplicate keys.
                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                        iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                    // Children of the executed entity join the visible set with
                                    // it.
                                    foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                    {
                                        if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                            iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                    }
                                    
                                    // Add this lines to apply other color for nested acs
                                    if (pia.TpcExecuted > 0 && pia.TpcExecuted <= 99.99)
                                    {
                                        // The nested ACs have the grey color
                                        nuevaSelection.Add(pe);
                                        // The grey layer also takes the nested entities, so the
                                        // whole assembly shows the in-progress colour.
                                        nuevaSelection.AddRange(AddNestedEntities(pe));
                                    }
                                }
                            }
                        }
                        else if (sel_act.Tpcexecuted <= 100 && sel_act.Tpcexecuted > 0 || sel_act.Quantities.Any(x => x.TpcExecuted > 0))
                        {
                            // The else-if condition above groups as (Tpcexecuted in (0,100]) or
                            // (any quantity above 0), because && binds tighter than ||. A process
                            // activity with no sub-activities gets nothing added here.
                            if (!sel_act.IsProcess)
                            {
                                // Same filter as above: the quantity must have an entity, be
                                // neither broken nor lost, and be Visible.
                                foreach (PropertyItemAssignment pia in from x in sel_act.Quantities where x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost where x.Visible select x)
                                {
                                    // Quantities without execution of their own are passed over.
                                    if (pia.TpcExecuted == 0)
                                        continue;

                                    // Each executed entity is taken for the visible set below.
                                    pe = pia.PropertyItem.Entity;
                                    {
                                        // The entity is added once, guarded by ContainsKey.
                                        if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                            iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                        // Its nested entities are added with it.
                                        foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                        {
                                            if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                                iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                        }

                                        // The upper bound here is strictly below 99.99, while the
                                        // sub-activity branch above uses <= 99.99. So a quantity
                                        // at exactly 99.99 turns grey only there.
                                        if (pia.TpcExecuted > 0 && pia.TpcExecuted < 99.99)
                                        {
                                            // The nested ACs have the grey color
                                            nuevaSelection.Add(pe);
                                            // Nested entities share the grey colour of their
                                            // parent.
                                            nuevaSelection.AddRange(AddNestedEntities(pe));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (Variables.IFC_ShowUnassignedObjects)
                {
                    // This mode does not limit the styler to SelectedObjects. Instead, the
                    // AssignedObjects collection is handed over as the exclusion set.
                    iFCStyler.UseSelectedObjects = false;
                    // The set handed over is AssignedObjects itself; it is not a copy built here.
                    iFCStyler.ExcludedObjects = AssignedObjects;
                }
                else if (Variables.IFC_ShowBaseLine)
                {
                    // Baseline mode compares each activity's baseline dates against the date of
                    // the current control.
                    iFCStyler.UseSelectedObjects = true;
                    // Both values are read from the project at this moment and stored in the
                    // fields cleared before the pass.
                    baseline = project.CurrentBaseLine;
                    // The control supplies the cut-off date used by every date comparison in this
                    // branch.
                    control = project.CurrentControl;

                    // Without both a baseline and a control, nothing can be compared. The user is
                    // warned, the flag is lowered, and the lambda ends with SelectedObjects left
                    // empty.
                    if (baseline == null || control == null)
                    {
                        // This code already runs on the UI thread, so Dispatcher.Invoke runs the
                        // message box at once and waits for the user to close it.
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(Lanravio.Properties.Resources.No_Control_defined_ + "\n" + Lanravio.Properties.Resources.Go_to_the_Control_panel_and_select_the_desired_Control_to_view_, Lanravio.Properties.Resources.No_Control_defined_, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        });
                        
                        Updating3D = false;
                        return;
                    }

                    //---------------------------------------------
                    //VERDE- TERMINADAS o POR DEBAJO DE LO PROGRAMAD
                    //NEGROS - ACTIVIDADES EN EJECUCION O POR GANANCIA DE TIEMPO> 

                    // MUDO - ACTIVIDADES FUERA DE PROGRAMACION
                    //---------------------------------------------

                    // Check BaseLine
                    if (project.SortedActivites.Any(x => x.IsFinal && !baseline.Activities.ContainsKey(x.GlobalId)))
                    {
                        // A final activity missing from the baseline only triggers a warning; the
                        // colouring still goes ahead with the activities the baseline does
                        // contain.
                        MessageBox.Show(Lanravio.Properties.Resources.Some_activities_sub_activities_are_not_included_in_the_current_baseline_ + "\n"
                                        + Lanravio.Properties.Resources.The_visual_control_results_may_not_be_reliable_ + "\n"
                                        + Lanravio.Properties.Resources.Go_to_the_Control_panel_and_update_the_baseline_, Lanravio.Properties.Resources.Not_Updated_Baseline_, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }

                    // Every baseline start and end below is measured against this one control
                    // date.
                    DateTime CurrentDate = control.Date;

                    // Blanco
                    foreach (Activity ac in project.AllActivites.Where(x => baseline != null && baseline.Activities.ContainsKey(x.GlobalId)))
                    {
                        // Dates come from the baseline entry of the activity, not from the
                        // activity's own schedule.
                        DateTime start = baseline.Activities[ac.GlobalId].StartDate;
                        // The finish is moved back one day. Example: with a finish on the 10th and
                        // a control date of the 9th, end is the 9th, so 9th <= 9th and the
                        // activity counts as ended.
                        DateTime end = baseline.Activities[ac.GlobalId].FinishDate.AddDays(-1);

                        // Not started at the control date. Remove-type activities keep their
                        // objects visible, because those objects still exist before the work; any
                        // other type takes them out.
                        if (start >= CurrentDate)
                        {
                            // This branch and the next two do not test Visible; only a missing
                            // entity and the broken or lost flags filter the quantities.
                            foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                            {
                                // Only entities not yet in the set are handled here. An entity
                                // that an earlier activity in the loop already made visible keeps
                                // its place.
                                if (!iFCStyler.SelectedObjects.ContainsKey(pia.PropertyItem.Entity.EntityLabel))
                                {
                                    // BehaviorType is compared against the Remove resource string.
                                    if (ac.BehaviorType == Lanravio.Properties.Resources.Remove)
                                    {
                                        // Add parent
                                        if (!iFCStyler.SelectedObjects.ContainsKey(pia.PropertyItem.Entity.EntityLabel))
                                            iFCStyler.SelectedObjects.Add(pia.PropertyItem.Entity.EntityLabel, pia.PropertyItem.Entity.Model.UserDefinedId);
                                        // Add child
                                        foreach (IPersistEntity pe3 in AddNestedEntities(pia.PropertyItem.Entity))
                                        {
                                            // Children of a not-yet-removed object are added with
                                            // it.
                                            if (!iFCStyler.SelectedObjects.ContainsKey(pe3.EntityLabel) && !iFCStyler.SelectedObjects.ContainsKey(pe3.EntityLabel))
                                                iFCStyler.SelectedObjects.Add(pe3.EntityLabel, pe3.Model.UserDefinedId);
                                        }
                                    }
                                    else
                                    {
                                        // Removed parent
                                        iFCStyler.SelectedObjects.Remove(pia.PropertyItem.Entity.EntityLabel);
                                        // Remove child
                                        foreach (IPersistEntity pe3 in AddNestedEntities(pia.PropertyItem.Entity))
                                        {
                                            // Children are removed only when present, matching the
                                            // parent removal above.
                                            if (iFCStyler.SelectedObjects.ContainsKey(pe3.EntityLabel))
                                                iFCStyler.SelectedObjects.Remove(pe3.EntityLabel);
                                        }
                                    }
                                }
                            }
                        }
                        else if (end <= CurrentDate)
                        {
                            // Black
                            foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                            {
                                // Ended by the control date. Attach objects become visible; for
                                // other behaviours, the objects and their children leave the set.
                                if (ac.BehaviorType == Lanravio.Properties.Resources.Attach)
                                {
                                    // The entity is added once, guarded by ContainsKey.
                                    if (!iFCStyler.SelectedObjects.ContainsKey(pia.PropertyItem.Entity.EntityLabel))
                                        iFCStyler.SelectedObjects.Add(pia.PropertyItem.Entity.EntityLabel, pia.PropertyItem.Entity.Model.UserDefinedId);
                                    // Its nested entities are added with it.
                                    foreach (IPersistEntity pe3 in AddNestedEntities(pia.PropertyItem.Entity))
                                    {
                                        if (!iFCStyler.SelectedObjects.ContainsKey(pe3.EntityLabel))
                                            iFCStyler.SelectedObjects.Add(pe3.EntityLabel, pe3.Model.UserDefinedId);
                                    }
                                }
                                else
                                {
                                    // Remove on a missing key is a no-op, so the parent needs no
                                    // guard.
                                    iFCStyler.SelectedObjects.Remove(pia.PropertyItem.Entity.EntityLabel);
                                    // Children leave the set together with the parent.
                                    foreach (IPersistEntity pe3 in AddNestedEntities(pia.PropertyItem.Entity))
                                    {
                                        if (iFCStyler.SelectedObjects.ContainsKey(pe3.EntityLabel))
                                            iFCStyler.SelectedObjects.Remove(pe3.EntityLabel);
                                    }
                                }
                            }
                        }
                        else if (start <= CurrentDate && end > CurrentDate)
                        {
                            // In progress at the control date. A process activity is split by its
                            // sub-activities, each judged by its own baseline dates.
                            if (ac.IsProcess)
                            {
                                // Black (Nested)
                                foreach (Activity _ac in ac.SubActivities.Where(x => baseline.Activities.ContainsKey(x.GlobalId)))
                                {
                                    // start and end are overwritten with the sub-activity dates.
                                    // The outer loop sets them again for the next activity, so the
                                    // reuse stays inside this iteration.
                                    start = baseline.Activities[_ac.GlobalId].StartDate;
                                    end = baseline.Activities[_ac.GlobalId].FinishDate.AddDays(-1);
                                    // The sub-activity Id, as a string, is matched against each
                                    // quantity's LinkedSubActivityName. Quantities linked to "All
                                    // Sub-Activities" match every sub-activity.
                                    string _ac_name = _ac.Id.ToString();

                                    // The quantities come from the parent activity ac; _ac only
                                    // selects which of them apply through the link name.
                                    foreach (PropertyItemAssignment pia in from x in ac.Quantities where x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost where x.LinkedSubActivityName.ToString() == _ac_name || x.LinkedSubActivityName.ToString() == "All Sub-Activities" select x)
                                    {
                                        // A sub-activity ended by the control date makes its
                                        // linked objects visible. One in progress only puts them
                                        // in the grey layer. One not yet started adds nothing.
                                        if (end <= CurrentDate)
                                        {
                                            // The linked entity is added once, guarded by
                                            // ContainsKey.
                                            if (!iFCStyler.SelectedObjects.ContainsKey(pia.PropertyItem.Entity.EntityLabel))
                                                iFCStyler.SelectedObjects.Add(pia.PropertyItem.Entity.EntityLabel, pia.PropertyItem.Entity.Model.UserDefinedId);
                                            // Its nested entities are added with it.
                                            foreach (IPersistEntity pe3 in AddNestedEntities(pia.PropertyItem.Entity))
                                            {
                                                if (!iFCStyler.SelectedObjects.ContainsKey(pe3.EntityLabel))
                                                    iFCStyler.SelectedObjects.Add(pe3.EntityLabel, pe3.Model.UserDefinedId);
                                            }
                                        }
                                        else if (start <= CurrentDate && end > CurrentDate)
                                        {
                                            // Grey
                                            nuevaSelection.Add(pia.PropertyItem.Entity);
                                            // Grey objects here are not added to SelectedObjects;
                                            // they only receive the selection colour.
                                            nuevaSelection.AddRange(AddNestedEntities(pia.PropertyItem.Entity));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Grey
                                foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                                {
                                    // A non-process activity in progress shows all its objects and
                                    // also marks every one grey.
                                    pe = pia.PropertyItem.Entity;
                                    // The entity is added once, guarded by ContainsKey.
                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                        iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                    // Its nested entities are added with it.
                                    foreach (IPersistEntity pe2 in AddNestedEntities(pia.PropertyItem.Entity))
                                    {
                                        if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                            iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                    }

                                    // Each entity also goes into the grey layer, whatever its own
                                    // quantity progress is.
                                    nuevaSelection.Add(pe);
                                    // The grey layer includes the nested entities, so the whole
                                    // assembly is coloured.
                                    nuevaSelection.AddRange(AddNestedEntities(pe));
                                }
                            }
                        }
                    }
                }
                else if (Variables.IFC_ShowControl)
                {
                    // Control mode uses the progress stored in the current control, per activity
                    // GlobalId, instead of the activity's own values.
                    iFCStyler.UseSelectedObjects = true;
                    // The current control is read once and held in the control field for the loops
                    // below.
                    control = project.CurrentControl;

                    // Without a control there is no stored progress to read. The user is warned,
                    // the flag is lowered, and the lambda ends with SelectedObjects left empty.
                    if (control == null)
                    {
                        // Runs synchronously on the UI thread, so the pass waits until the message
                        // box is closed.
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(Lanravio.Properties.Resources.No_Control_defined_ + "\n" + Lanravio.Properties.Resources.Go_to_the_Control_panel_and_select_the_desired_Control_to_view_, Lanravio.Properties.Resources.No_Control_defined_, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        });
                        
                        // The flag is lowered before the lambda returns.
                        Updating3D = false;
                        return;
                    }

                    // Only activities that have an entry in the control are considered; the rest
                    // stay out of the set.
                    foreach (Activity ac in project.AllActivites.Where(x => control != null && control.Activities.ContainsKey(x.GlobalId)))
                    {
                        // A Remove-type activity with no recorded progress still has its objects
                        // standing, so they are shown.
                        if (control.Activities[ac.GlobalId].TPCExecuted == 0 && ac.BehaviorType == Lanravio.Properties.Resources.Remove)
                        {
                            // This branch and the rest of control mode do not test Visible.
                            foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                            {
                                // Each quantity's entity is read here and added below.
                                pe = pia.PropertyItem.Entity;

                                // The entity is added once, guarded by ContainsKey.
                                if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                    iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);

                                // Its nested entities are added with it.
                                foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                {
                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                        iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                }
                            }
                        }
                        else if (control.Activities[ac.GlobalId].TPCExecuted == 100)
                        {
                            // Only an exact value of 100 counts as complete here. Attach shows the
                            // objects, any other behaviour removes them.
                            foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                            {
                                // The entity is read once and used by both the add and the remove
                                // path.
                                pe = pia.PropertyItem.Entity;

                                // BehaviorType is compared against the Attach resource string.
                                if (ac.BehaviorType == Lanravio.Properties.Resources.Attach)
                                {
                                    // The entity is added once, guarded by ContainsKey.
                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                        iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                    // Its nested entities are added with it.
                                    foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                    {
                                        if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                            iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                    }
                                }
                                else
                                {
                                    // Remove on a missing key is a no-op, so the parent needs no
                                    // guard.
                                    iFCStyler.SelectedObjects.Remove(pia.PropertyItem.Entity.EntityLabel);
                                    // Children leave the set together with the parent.
                                    foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                    {
                                        if (iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                            iFCStyler.SelectedObjects.Remove(pe2.EntityLabel);
                                    }
                                }
                            }
                        }
                        else if (control.Activities[ac.GlobalId].TPCExecuted > 0 && ac.SubActivities.Count > 0)
                        {
                            // qts is the executed amount to reach, and qts2 the running sum of
                            // linked quantities. value2 is the index of the sub-activity being
                            // visited, and value1 the index where progress stops.
                            double qts = 0;
                            // qts2 keeps adding across sub-activities, so it is cumulative rather
                            // than per sub-activity.
                            double qts2 = 0;
                            // value2 is the index of the sub-activity being visited in the loops
                            // below.
                            int value2 = 0;
                            // value1 starts at -1, so no sub-activity is reached until a matching
                            // quantity is found.
                            int value1 = -1;

                            // When the control records a quantity, progress is located by summing
                            // quantities. Otherwise the Repeats branch below is used.
                            if (control.Activities[ac.GlobalId].Quantity > 0)
                            {
                                // Example: Quantity 200 at TPCExecuted 30 gives qts = 200 * 30 /
                                // 100 = 60.
                                qts = control.Activities[ac.GlobalId].Quantity * control.Activities[ac.GlobalId].TPCExecuted / 100;

                                // First pass: walks the sub-activities in order, adding up their
                                // linked quantities until the sum reaches qts.
                                foreach (Activity _ac in ac.SubActivities)
                                {
                                    // The sub-activity Id, as a string, is matched against each
                                    // quantity's LinkedSubActivityName.
                                    string CHILD_ID = _ac.Id.ToString();

                                    // The loop runs over the quantities of the parent activity ac,
                                    // not of the sub-activity.
                                    foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                                    {
                                        // A quantity tied to this sub-activity adds its full
                                        // DoubleValue, signed.
                                        if (pia.LinkedSubActivityName.ToString() == CHILD_ID)
                                        {
                                            // Sign is parsed as an integer, so "-1" subtracts the
                                            // value. int.Parse throws FormatException for text
                                            // that is not a whole number.
                                            qts2 += pia.DoubleValue * int.Parse(pia.Sign);
                                            // Any matching quantity raises value1 to at least the
                                            // current index, so value1 ends at the last
                                            // sub-activity visited that has linked quantities.
                                            value1 = Math.Max(value2, value1);
                                        }
                                        else if (pia.LinkedSubActivityName.ToString() == "All Sub-Activities")
                                        {
                                            // A shared quantity is spread evenly over the repeats.
                                            // Example: DoubleValue 30, Sign "1", Repeats 3 adds 10
                                            // for each sub-activity.
                                            qts2 += pia.DoubleValue * int.Parse(pia.Sign) / ac.Repeats;
                                            value1 = Math.Max(value2, value1);
                                        }
                                    }

                                    // Stops as soon as the sum is within 0.001 of qts or above it.
                                    // Example: qts 60 and 25 per sub-activity give sums 25, 50,
                                    // 75, so the loop breaks at index 2 and value1 = 2.
                                    if (qts - qts2 < 0.001)
                                        break;
                                    else
                                        value2++;
                                }

                                // Resets the index for the second pass. qts2 keeps the sum reached
                                // at the stop point, or the full sum when qts was never reached.
                                value2 = 0;

                                // Second pass: colours each sub-activity's objects by its position
                                // relative to value1.
                                foreach (Activity _ac in ac.SubActivities)
                                {
                                    // The sub-activity Id is matched against each quantity's link
                                    // name in the loop below.
                                    string CHILD_ID = _ac.Id;

                                    // Again the quantities of the parent activity are scanned for
                                    // each sub-activity.
                                    foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                                    {
                                        // Each quantity's entity is read here for the checks
                                        // below.
                                        pe = pia.PropertyItem.Entity;

                                        // Shared quantities go grey on every iteration, without
                                        // their nested entities and without entering
                                        // SelectedObjects.
                                        if (pia.LinkedSubActivityName.ToString() == "All Sub-Activities")
                                        {
                                            // Este cae en el primer nivel de lo Nested
                                            // Esta recibe el gris
                                            nuevaSelection.Add(pe);
                                        }
                                        else if (pia.LinkedSubActivityName.ToString() == CHILD_ID)
                                        {
                                            // Sub-activities before the stop index are complete
                                            // and fully visible.
                                            if (value2 < value1)
                                            {
                                                // The entity is added once, guarded by ContainsKey.
                                                if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                                    iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                                // Its nested entities are added with it.
                                                foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                                {
                                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                                        iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                                }
                                            }
                                            else if (value2 == value1)
                                            {
                                                // At the stop index, a sum that did not overshoot
                                                // qts, whether equal to it or below it, counts as
                                                // complete. Example: sum 75 against qts 60
                                                // overshoots by 15, so the objects turn grey
                                                // instead.
                                                if (qts2 - qts < 0.001)
                                                {
                                                    // The entity is added once, guarded by ContainsKey.
                                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                                        iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                                    // Its nested entities are added with it.
                                                    foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                                    {
                                                        if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                                            iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                                    }
                                                }
                                                else
                                                {
                                                    // Este cae en el primer nivel de lo Nested
                                                    // Esta recibe el gris
                                                    nuevaSelection.Add(pe);
                                                    // The grey layer includes the nested entities.
                                                    // Sub-activities after value1 get neither visible
                                                    // nor grey objects.
                                                    nuevaSelection.AddRange(AddNestedEntities(pe));
                                                }
                                            }
                                        }
                                    }
                                    // value2 advances once per sub-activity whether or not any
                                    // quantity matched, so it stays in step with the first pass.
                                    value2++;
                                }
                            }
                            else
                            {
                                // Without a quantity, progress is counted in repeats. Example:
                                // Repeats 5 at TPCExecuted 50 gives qts 2.5, so value1 = 2.
                                // Sub-activities 0 and 1 are visible, sub-activity 2 is grey, and
                                // later ones get nothing.
                                qts = control.Activities[ac.GlobalId].Repeats * control.Activities[ac.GlobalId].TPCExecuted / 100;
                                // Math.Floor keeps only whole completed repeats; the cast is safe
                                // because the result is already an integer value.
                                value1 = (int)Math.Floor(qts);

                                // Sub-activities are visited in list order, so the order of
                                // SubActivities decides which ones count as done.
                                foreach (Activity _ac in ac.SubActivities)
                                {
                                    // The sub-activity Id is matched against each quantity's link
                                    // name.
                                    string CHILD_ID = _ac.Id;

                                    // The quantities of the parent activity are scanned for each
                                    // sub-activity.
                                    foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                                    {
                                        // Each quantity's entity is read here for the checks
                                        // below.
                                        pe = pia.PropertyItem.Entity;

                                        if (pia.LinkedSubActivityName.ToString() == "All Sub-Activities")
                                        {
                                            // Shared quantities only join the grey layer, without
                                            // nested entities.
                                            nuevaSelection.Add(pe);
                                        }
                                        else if (pia.LinkedSubActivityName.ToString() == CHILD_ID)
                                        {
                                            // Sub-activities before value1 are complete and fully
                                            // visible.
                                            if (value2 < value1)
                                            {
                                                // The entity is added once, guarded by ContainsKey.
                                                if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                                    iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                                // Its nested entities are added with it.
                                                foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                                {
                                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                                        iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                                }
                                            }
                                            else if (value2 == value1)
                                            {
                                                // Este cae en el primer nivel de lo Nested
                                                nuevaSelection.Add(pe);
                                                // Only the sub-activity at index value1 turns grey,
                                                // with its nested entities.
                                                nuevaSelection.AddRange(AddNestedEntities(pe));
                                            }
                                        }
                                    }

                                    // The index advances once per sub-activity, whether or not any
                                    // quantity matched.
                                    value2++;
                                }
                            }
                        }
                        else if (control.Activities[ac.GlobalId].TPCExecuted > 0)
                        {
                            // A partly executed activity without sub-activities shows each
                            // quantity that has its own nonzero execution, and marks it grey.
                            foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                            {
                                // Each quantity's entity is read here.
                                pe = pia.PropertyItem.Entity;

                                // Quantities with no execution of their own stay out of both sets.
                                if (pia.TpcExecuted != 0)
                                {
                                    // The entity is added once, guarded by ContainsKey.
                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                        iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                    // Its nested entities are added with it.
                                    foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                    {
                                        if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                            iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                    }

                                    // Añadir esta linea para colocar gris a los nested acs
                                    nuevaSelection.Add(pe);
                                    // Unlike the actual and priced modes, the grey colour here
                                    // does not depend on the quantity's own percentage.
                                    nuevaSelection.AddRange(AddNestedEntities(pe));
                                }
                            }
                        }
                    }
                }
                else if (Variables.IFC_ShowActual)
                {
                    // Show Actual
                    iFCStyler.UseSelectedObjects = true;

                    // Actual mode reads each final activity's own Tpcexecuted rather than baseline
                    // or control data.
                    foreach (Activity ac in project.AllActivites.Where(x => x.IsFinal))
                    {
                        // A Remove-type activity that has not started keeps its objects visible.
                        // This is a plain if, so the tests that follow are still evaluated.
                        if (ac.Tpcexecuted == 0 && ac.BehaviorType == Lanravio.Properties.Resources.Remove)
                        {
                            // Actual mode does not test Visible; only a missing entity and the
                            // broken or lost flags filter the quantities.
                            foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                            {
                                // Each quantity's entity is read here and added below.
                                pe = pia.PropertyItem.Entity;
                                // The entity is added once, guarded by ContainsKey.
                                if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                    iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                // Its nested entities are added with it.
                                foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                {
                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                        iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                }
                            }
                        }
                        // A value above 99.99 counts as complete. Attach shows the objects, any
                        // other behaviour removes them and their children.
                        if (ac.Tpcexecuted > 99.99)
                        {
                            // Every quantity of the activity is handled, with no check of its own
                            // progress.
                            foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                            {
                                // The entity is read once and used by both the add and the remove
                                // path.
                                pe = pia.PropertyItem.Entity;

                                // BehaviorType is compared against the Attach resource string.
                                if (ac.BehaviorType == Lanravio.Properties.Resources.Attach)
                                {
                                    // The entity is added once, guarded by ContainsKey.
                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                        iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                    // Its nested entities are added with it.
                                    foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                    {
                                        if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                            iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                    }
                                }
                                else
                                {
                                    // Remove on a missing key is a no-op, so the parent needs no
                                    // guard.
                                    iFCStyler.SelectedObjects.Remove(pia.PropertyItem.Entity.EntityLabel);
                                    // Children leave the set together with the parent.
                                    foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                    {
                                        if (iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                            iFCStyler.SelectedObjects.Remove(pe2.EntityLabel);
                                    }
                                }
                            }
                        }
                        else if (ac.Tpcexecuted > 0 || ac.Quantities.Any(x => x.TpcExecuted > 0))
                        {
                            // Same rules as the priced-bill sub-activity branch: executed
                            // quantities show, and those up to 99.99 also turn grey.
                            if (ac.SubActivities.Count > 0)
                            {
                                // Between 0% to 100.00%
                                foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                                {
                                    // Each quantity's entity is read here.
                                    pe = pia.PropertyItem.Entity;

                                    // Quantities with no execution of their own are passed over.
                                    if (pia.TpcExecuted != 0)
                                    {
                                        // The entity is added once, guarded by ContainsKey.
                                        if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                            iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                        // Its nested entities are added with it.
                                        foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                        {
                                            if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                                iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                        }

                                        // Add this lines to apply other color for nested acs
                                        if (pia.TpcExecuted > 0 && pia.TpcExecuted <= 99.99)
                                        {
                                            // The nested ACs have the grey color
                                            nuevaSelection.Add(pe);
                                            // The grey layer includes the nested entities.
                                            nuevaSelection.AddRange(AddNestedEntities(pe));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Between 0% to 100.00%
                                if (ac.Tpcexecuted <= 100 && ac.Tpcexecuted > 0 || ac.Quantities.Any(x => x.TpcExecuted > 0))
                                {
                                    // Process activities without sub-activities add nothing in
                                    // this branch.
                                    if (!ac.IsProcess)
                                    {
                                        // Every quantity of the activity is scanned; its own
                                        // TpcExecuted decides below.
                                        foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.PropertyItem.Entity != null && !x.IsBroken && !x.IsLost))
                                        {
                                            // Each quantity's entity is read here.
                                            pe = pia.PropertyItem.Entity;

                                            // Quantities with no execution of their own are passed
                                            // over.
                                            if (pia.TpcExecuted != 0)
                                            {
                                                // The entity is added once, guarded by ContainsKey.
                                                if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                                    iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                                // Its nested entities are added with it.
                                                foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                                {
                                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                                        iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                                }

                                                // The strict bound below 99.99 matches the
                                                // priced-bill branch for activities without
                                                // sub-activities.
                                                if (pia.TpcExecuted > 0 && pia.TpcExecuted < 99.99)
                                                {
                                                    // The nested ACs have the grey color
                                                    nuevaSelection.Add(pe);
                                                    // The grey layer includes the nested entities.
                                                    nuevaSelection.AddRange(AddNestedEntities(pe));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (Variables.IFC_ShowPhasedObjects)
                {
                    // Show Phased
                    iFCStyler.UseSelectedObjects = false;
                    // Phase mode hides objects instead of listing the visible ones. Its exclusion
                    // keys are strings that join entity label and model id, so labels from
                    // different models do not collide.
                    iFCStyler.ExcludedObjects = new HashSet<string>();

                    // A phase known to the IFC model is resolved per BimObject by Ocultar_obj.
                    // Otherwise, the activities' phase links decide what is hidden.
                    if (project.IFCModel.Phases.Contains(Variables.IFC_PhaseSelected))
                    {
                        // Show Activity model and other model or project not show
                        if (xBimModel.IsFederation)
                        {
                            // Evaluar cada Model xBimModel in GeometryModel
                            foreach (BimObject bimx in BimObjects)
                            {
                                // In a federation each BimObject is passed with the UserDefinedId
                                // of its own model, so its exclusions get the matching model id.
                                int ModelId = bimx.xBimModelView.Model.UserDefinedId;
                                // Called once for each BimObject of the federation.
                                Ocultar_obj(bimx, ModelId);
                            }
                        }
                        else
                        {
                            // Evaluar el xBimModel principal BimObject[0]
                            int ModelId = BimObjects[0].xBimModelView.Model.UserDefinedId;
                            // Outside a federation only the first BimObject is evaluated.
                            Ocultar_obj(BimObjects[0], ModelId);
                        }
                    }
                    else
                    {
                        // Ocultar todas las Ativities vinculadas al Phase de la Activitiy
                        foreach (PropertyItemAssignment pia in from ac in project.AllActivites where ac.IsFinal && ac.Phase != null && ac.Phase.Name != Variables.IFC_PhaseSelected from pia in ac.Quantities.Where(x => x.Visible && !x.IsBroken && !x.IsLost && x.PropertyItem.Entity != null) select pia)
                        {
                            // Each entity of a final activity whose phase differs from the
                            // selected phase is read here.
                            pe = pia.PropertyItem.Entity;
                            // Key format: label, hyphen, model id. Example: label 512 in model 2
                            // becomes "512-2".
                            iFCStyler.ExcludedObjects.Add($"{pe.EntityLabel}-{pe.Model.UserDefinedId}");
                        }
                    }
                }
                else if (sel_acts != null && sel_acts.Count > 0)
                {
                    // Only Selected
                    iFCStyler.UseSelectedObjects = Variables.IFC_HiddeNoRealtedObjects;

                    // The activities come from the copy taken at the start of the pass, not from
                    // the live list.
                    foreach (Activity ac in sel_acts)
                    {
                        // Only Visible, unbroken, unlost quantities with an entity take part.
                        foreach (PropertyItemAssignment pia in ac.Quantities.Where(x => x.Visible && !x.IsBroken && !x.IsLost && x.PropertyItem.Entity != null))
                        {
                            // Each quantity's entity is read for the highlight or hide choice
                            // below.
                            pe = pia.PropertyItem.Entity;

                            // Highlighting takes priority. With both flags set, entities go only
                            // to the highlight list and SelectedObjects stays empty.
                            if (Variables.IFC_HighlightSelectedActivity)
                            {
                                // The highlight list is applied to the views after the pass.
                                selection.Add(pe);
                                // The highlight list includes the nested entities, so assemblies
                                // highlight as a whole.
                                selection.AddRange(AddNestedEntities(pe));
                            }
                            else if (Variables.IFC_HiddeNoRealtedObjects)
                            {
                                // With hiding only, related objects fill SelectedObjects, which
                                // UseSelectedObjects above turned on.
                                if (!iFCStyler.SelectedObjects.ContainsKey(pe.EntityLabel))
                                    iFCStyler.SelectedObjects.Add(pe.EntityLabel, pe.Model.UserDefinedId);
                                // Nested entities are added with their parent.
                                foreach (IPersistEntity pe2 in AddNestedEntities(pe))
                                {
                                    if (!iFCStyler.SelectedObjects.ContainsKey(pe2.EntityLabel))
                                        iFCStyler.SelectedObjects.Add(pe2.EntityLabel, pe2.Model.UserDefinedId);
                                }
                            }
                        }
                    }
                }
            });

            //Final Actualizar Styles

            if (Variables.IsProcessing_IFC || ModelProvider.ObjectInstance == null || project == null || xBimModel == null)
            {
                // The same guards are tested again after the dispatcher pass and before any view
                // is touched.
                Updating3D = false;
                return;
            }

            // The three views are locked while their selections are reset, and unlocked straight
            // after.
            DrawingControl_Main.LockedDC3d = true;
            DrawingControl_SecondaryUp.LockedDC3d = true;
            DrawingControl_SecondaryDown.LockedDC3d = true;

            // The main view is always cleared. The two secondary views are cleared only outside
            // select-by-criteria mode, so their criteria selection stays.
            DrawingControl_Main.Selection = new EntitySelection();
            
            if (!Variables.SelectByCriteria)
            {
                DrawingControl_SecondaryUp.Selection = new EntitySelection();
                DrawingControl_SecondaryDown.Selection = new EntitySelection();
            }

            // The locks are released right after the resets, before the new selections are
            // assigned.
            DrawingControl_Main.LockedDC3d = false;
            DrawingControl_SecondaryUp.LockedDC3d = false;
            DrawingControl_SecondaryDown.LockedDC3d = false;

            //3 Para HIIGHLIGHT - ActivityObjects
            if (Variables.IFC_HighlightSelectedActivity && !Variables.IFC_ExportPricedBillOfQuantities)
            {
                if (selection == null)
                    return;

                // In select-by-criteria mode, no highlight is assigned and the cleared main
                // selection stays empty.
                if (!Variables.SelectByCriteria)
                {
                    // Highlight mode only swaps selections and does not reload the models, so the
                    // styler state from the pass is not re-rendered here.
                    DrawingControl_Main.Selection = new EntitySelection() { selection };
                    // Secondary views take the highlight only when the single-view option is off.
                    if (!Variables.IFC_ShowSingle)
                        DrawingControl_SecondaryUp.Selection = new EntitySelection() { selection };
                    if (!Variables.IFC_ShowSingle)
                        DrawingControl_SecondaryDown.Selection = new EntitySelection() { selection };
                }
            }
            else
            {
                // nuevaSelection is created at the start of the method, so this branch always goes
                // on to reload the models.
                if (nuevaSelection == null)
                    Updating3D = false;

                // Adicionar nuevaSelection para el resto de las Controles fuera de Select By Criteria

                DrawingControl_Main.ReloadModel(DrawingControl3D.ModelRefreshOptions.ViewPreserveAll);

                // The reloads make the views pick up the SelectedObjects and ExcludedObjects
                // filled during the pass; the secondary views reload only when the single-view
                // option is off.
                if (!Variables.IFC_ShowSingle)
                    DrawingControl_SecondaryUp.ReloadModel(DrawingControl3D.ModelRefreshOptions.ViewPreserveAll);

                // Same single-view rule for the lower secondary view.
                if (!Variables.IFC_ShowSingle)
                    DrawingControl_SecondaryDown.ReloadModel(DrawingControl3D.ModelRefreshOptions.ViewPreserveAll);

                // The grey layer is applied after the reloads, and only outside select-by-criteria
                // mode.
                if (!Variables.SelectByCriteria)
                {
                    // The grey entities are applied to the main view as its selection.
                    DrawingControl_Main.Selection = new EntitySelection() { nuevaSelection };

                    // Secondary views take the grey layer only when the single-view option is off.
                    if (!Variables.IFC_ShowSingle)
                        DrawingControl_SecondaryUp.Selection = new EntitySelection() { nuevaSelection };

                    // Same single-view rule for the lower secondary view.
                    if (!Variables.IFC_ShowSingle)
                        DrawingControl_SecondaryDown.Selection = new EntitySelection() { nuevaSelection };
                }
            }

            //Adicionales

            Actualiza_Rojos_Naranjas(this);
            // UpdateModelOpacity is a delegate, invoked after Actualiza_Rojos_Naranjas.
            UpdateModelOpacity.Invoke();

            // Lowers the flag once every view has been updated.
            Updating3D = false;

            // Repeats the wpfmesh reset done before the pass, so the activity's mesh is cleared
            // again after the views reload when a sub-activity is picked in the combo.
            if (cb_subActivities.SelectedIndex > 0)
                sel_act.wpfmesh = null;
        }
		#endregion
	}
}
