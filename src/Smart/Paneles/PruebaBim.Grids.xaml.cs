/*
 * Rebuilds the highlight geometry of the 3D views and keeps the quantities grid, the selected
 * activity's quantities and the 3D selection in step. Actualiza_Rojos_Naranjas meshes each
 * selected entity with a red, orange or rainbow material, chosen by the Variables display flags
 * and by whether the entity is in the grid (GetAllItemsinGrid also takes in entities reached
 * through IFC aggregation). PreviewFilter walks the BimObject tree, keeps the leaves that pass the
 * QuantitySelectBy filter, and either previews them or assigns them to SelectedActivity. After an
 * assignment it rebuilds the grid and the static Lista_dg_Items and repaints. ModelLocked is set
 * to true around grid rebuilds and selection changes. Entities are keyed across models as
 * "label-modelId" strings in ExcludedObjects and AssignedObjects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using Smart.Dialogos;
using Smart.Objetos;
using Xbim.Common;
using Xbim.Presentation;
using Xbim.Presentation.XplorerPluginSystem;
using Xbim.Ifc4.Interfaces;


namespace Smart.Paneles
{
    public partial class PruebaBim : System.Windows.Controls.UserControl, IXbimXplorerPluginMasterWindow
    {
        #region Metodos

        /// <summary>
        /// Static and given the panel explicitly, so any code holding a PruebaBim can trigger a
        /// repaint; the static Lista_dg_Items is read directly.
        /// </summary>
        public static void Actualiza_Rojos_Naranjas(PruebaBim mw)
        {
            // The main group is always emptied, so every call redraws the selection from scratch.
            mw.m3gMain.Children.Clear();

            // The two secondary groups are only touched when more than one view is shown, both
            // here and when meshes are added below.
            if (!Variables.IFC_ShowSingle) 
            {
                mw.m3gSecondaryUp.Children.Clear();
                mw.m3gSecondaryDown.Children.Clear();
            } 

            // Clearing comes before this check, so an empty or null selection leaves the views
            // with no highlighted geometry.
            if (mw.EntitySelection == null || mw.EntitySelection.Count() == 0) { return; }

            // Holds the placement of each entity's model, read per entity because the selection
            // can mix models.
            XbimModelPositioning msp;

            Material redMaterial = Materials.Red;
            Material orangeMaterial = Materials.Orange;
            Material clear = Materials.Rainbow;

            // Built once per repaint, before the loop, because it walks aggregation trees. Every
            // Contains below is then a linear scan of this list.
            List<IPersistEntity> dg_entities = GetAllItemsinGrid();

            //Cargamos todos los objetos seleccionados en una lista
            foreach (var v in mw.EntitySelection)
            {
                // Null entries in the selection are skipped instead of being meshed.
                if (v == null) continue;

                //Recuperamos la info de la posición del modelo
                msp = mw.DrawingControl_Main.ModelPositions[v.Model];

                // An entity whose model has no position entry gets no geometry.
                if (msp == null) continue;
                Material mat;
                // The flags are tested in this order and the first true one decides. For example,
                // with HighlightSelectedActivity on, an entity in the grid is red and any other is
                // orange, whatever the later flags say.
                if (Variables.IFC_HighlightSelectedActivity)
                {
                    mat = dg_entities.Contains(v) ?
                                redMaterial : orangeMaterial;
                }
                else if (Variables.IFC_HiddeNoRealtedObjects)
                {
                    mat = dg_entities.Contains(v) ?
                                redMaterial : clear;
                }
                else if (Variables.IFC_ShowUnassignedObjects)
                {
                    // Builds the same "label-modelId" key used in ExcludedObjects. EntityLabel 152
                    // in a model with UserDefinedId 1 gives "152-1".
                    string EntityID = v.EntityLabel.ToString() + "-" + v.Model.UserDefinedId.ToString();

                    // A null ExcludedObjects is treated as empty here, so every entity then gets
                    // orange.
                    mat = mw.iFCStyler.ExcludedObjects != null && mw.iFCStyler.ExcludedObjects.Contains(EntityID) ?
                                clear : orangeMaterial;
                }

                else if (Variables.IFC_ShowPhasedObjects)
                {
                    string EntityID = v.EntityLabel.ToString() + "-" + v.Model.UserDefinedId.ToString();

                    mat = mw.iFCStyler.ExcludedObjects.Contains(EntityID) ?
                                clear : redMaterial;
                }
                else if (mw.iFCStyler.SelectedObjects.ContainsKey(v.EntityLabel)
                    && mw.iFCStyler.SelectedObjects[v.EntityLabel] == v.Model.UserDefinedId)
                {

                    // This branch reads Lista_dg_Items directly, not dg_entities, so aggregated
                    // descendants of grid items are not counted as in the grid here.
                    mat = Lista_dg_Items.Contains(v)
                        ? redMaterial : orangeMaterial;
                }
                else
                {
                    // Entities matched by none of the cases above are drawn with the rainbow
                    // material.
                    mat = clear;
                }

                //Convertimos el objeto a geometria WPF
                var wpfMeshGeometry3D = WpfMeshGeometry3D.GetGeometry(v, msp.Transform, mat);

                //Agregamos al modelado
                mw.m3gMain.Children.Add(wpfMeshGeometry3D);
                if (!Variables.IFC_ShowSingle)
                {
                    // The same geometry object is added to all three groups rather than a separate
                    // copy per view.
                    mw.m3gSecondaryUp.Children.Add(wpfMeshGeometry3D);
                    mw.m3gSecondaryDown.Children.Add(wpfMeshGeometry3D);
                }
            }
        }

        /// <summary>
        /// Returns the grid entities followed by what hangs below them through IfcRelAggregates.
        /// Both the relationship objects and the related child objects are added, and an entity
        /// reached twice appears twice.
        /// </summary>
        private static List<IPersistEntity> GetAllItemsinGrid()
        {
            var TempList = new List<IPersistEntity> { };
            // Alternates between two node kinds. An object definition adds and recurses into the
            // aggregation relationships that decompose it, and a relationship adds and recurses
            // into its related objects. Recursion ends at objects with no decomposition.
            void Add_Final_entities(IPersistEntity node)
            {
                // The schema is compared as a string. Entities of any other schema contribute only
                // themselves, added by the loop below.
                string version = node.Model.SchemaVersion.ToString();

                if (version == "Ifc4")                  // modelo IFC4
                {
                    if (node is Xbim.Ifc4.Kernel.IfcObjectDefinition ifcObjectDefinition)
                    {
                        foreach (Xbim.Ifc4.Kernel.IfcRelAggregates child in ifcObjectDefinition.IsDecomposedBy)
                        {
                            TempList.Add(child);
                            Add_Final_entities(child);
                        }
                    }
                    else if (node is Xbim.Ifc4.Kernel.IfcRelAggregates ifcRelAggregates)
                    {
                        foreach (Xbim.Ifc4.Kernel.IfcObjectDefinition child in ifcRelAggregates.RelatedObjects)
                        {
                            TempList.Add(child);
                            Add_Final_entities(child);
                        }
                    }
                }
                else if (version == "Ifc2X3")                // modelo IFC2X3
                {
                    // Same walk as the IFC4 branch, using the IFC2x3 types, since the two schemas
                    // have distinct classes.
                    if (node is Xbim.Ifc2x3.Kernel.IfcObjectDefinition ifcObjectDefinition)
                    {
                        foreach (var child in ifcObjectDefinition.IsDecomposedBy)
                        {
                            TempList.Add(child);
                            Add_Final_entities(child);
                        }
                    }
                    else if (node is Xbim.Ifc2x3.Kernel.IfcRelAggregates ifcRelAggregates)
                    {
                        foreach (Xbim.Ifc2x3.Kernel.IfcObjectDefinition child in ifcRelAggregates.RelatedObjects)
                        {
                            TempList.Add(child);
                            Add_Final_entities(child);
                        }
                    }
                }
            }

            // Aquí cargamos los objetos del DG que tengan Ifc representation
            foreach (var it in Lista_dg_Items.Where(x => x is not null))
            {
                // The grid entity is added before its descendants, so it always precedes them in
                // the list.
                TempList.Add(it);

                Add_Final_entities(it);
            }

            return TempList;
        }

        /// <summary>
        /// Option selects the action: null clears the 3D selection first, "Close" clears the grid
        /// selection and returns, "Preview" shows the matches, and "Assign" adds them to
        /// SelectedActivity. The caller's objects list is cleared and refilled with the matches,
        /// then cleared again by Assign.
        /// </summary>
        public void PreviewFilter(QuantitySelectBy p, List<BimObject> objects, string Option, string subAct = null)
        {
            List<IPersistEntity> ls = new();
            
            // Deseleccionar objetos para evitar "conflictos" con los botones de "Queries"
            if (Option == null)
            {
                // LockedDC3d is lifted only while the empty selection is set and is locked again
                // straight after. With a null Option, execution then continues into the filter
                // below.
                var es = new EntitySelection();
                DrawingControl_Main.LockedDC3d = false;
                DrawingControl_Main.Selection = es;
                DrawingControl_Main.LockedDC3d = true;
                ls.Clear();
                SelectedObjectHandler(ls);
                Actualiza_Rojos_Naranjas(this);
            }

            // Cerramos el panel
            if (Option == "Close")                // Deseleccionar objetos del grid para evitar "conflictos" con los botones de "Queries" y termina la función
            {
                // Uses the WinForms wait cursor around the reset of the grid selection and the
                // context, then returns without filtering.
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                dg_activity_quantities.UnselectAll();
                Update_Context_Selection(null);
                Actualiza_Rojos_Naranjas(this);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                return;
            }

            // Every root object is queued and the tree is walked breadth-first, so descendants at
            // any depth are reached without recursion.
            Queue<BimObject> qTodosLosObjetos = new();
            foreach (var ob in BimObjects)
            {
                qTodosLosObjetos.Enqueue(ob);
            }

            ls.Clear();
            List<BimObject> lbo = new();     // lista de objetos de BimObject
            // The caller's list is reused as an output and emptied here, so previous contents are
            // lost.
            objects.Clear();

            List<CPropertyItem> listaCPropertyItem = new();            // lista de CPropertyItem que se agrega a la actividad y contiene los objetos a asignar al grid

            while (qTodosLosObjetos.Count > 0)
            {
                BimObject sel_bo;
                sel_bo = qTodosLosObjetos.Dequeue();

                // Si el objeto bo tiene hijos, los ponemos en la cola para revisarlos y pasamos directamente al siguiente objeto
                if (sel_bo.Childrens.Count > 0)
                {
                    for (int i = 0; i < sel_bo.Childrens.Count; i++)
                    {
                        qTodosLosObjetos.Enqueue(sel_bo.Childrens[i]);
                    }
                    // Objects with children are only expanded and never tested themselves, so only
                    // leaves can match.
                    continue;
                }

                // If no criterion is set, no leaf passes and ls stays empty. Only the Exact search
                // type is evaluated.
                if (p.Category != null || p.Phase != null || p.PLevel != null || p.Material != null || p.AssemblyCode != null
                    || p.OmniclassCode != null || p.Keynote != null || p.Family != null || p.TypeMark != null || p.ElementMark != null)
                {
                    // (SearchType == Exact)
                    if (p.SearchType == QuantitySelectBy.SearchTypes.Exact)
                    {
                        // The (filter ?? value) == value pattern makes a null criterion always
                        // pass and a set one require equality. Phase and Material use Contains
                        // instead, and AssemblyCode must equal one entry of ListaAssemblyCodes.
                        // The else-if that follows belongs to the AssemblyCode test, so the
                        // remaining checks run only when that test does not skip the leaf.
                        if ((p.Category ?? sel_bo.Category) == sel_bo.Category) // comprueba si se puso algo en el filtro para saber si agregarlo a la lista o no
                            if (p.Phase == null || sel_bo.Phase.Contains(p.Phase))
                                if ((p.PLevel ?? sel_bo.PLevel) == sel_bo.PLevel)
                                    if (p.Material == null || sel_bo.Material.Contains(p.Material))
                                        if (p.AssemblyCode != null && (!sel_bo.ListaAssemblyCodes.Any(x => x == p.AssemblyCode))) 
                                            continue;
                                        else if ((p.OmniclassCode ?? sel_bo.OmniclassCode) == sel_bo.OmniclassCode)
                                            if ((p.Keynote ?? sel_bo.Keynote) == sel_bo.Keynote)
                                                if ((p.TypeMark ?? sel_bo.TypeMark) == sel_bo.TypeMark)
                                                    if ((p.ElementMark ?? sel_bo.Mark) == sel_bo.Mark)
                                                        if ((p.Family ?? sel_bo.Family) == sel_bo.Family)
                                                        {

                                                            if (p.UnassinedOnly)
                                                            {
                                                                // With UnassinedOnly set, leaves whose
                                                                // "label-modelId" key is already in AssignedObjects
                                                                // are dropped.
                                                                if (AssignedObjects.Contains(sel_bo.xBimModelView.Entity.EntityLabel + "-" + sel_bo.xBimModelView.Entity.Model.UserDefinedId)) continue;
                                                            }

                                                            // The match goes to three lists: ls drives the 3D
                                                            // selection, objects returns it to the caller, and
                                                            // lbo feeds the assignment loop.
                                                            ls.Add(sel_bo.xBimModelView.Entity);
                                                            objects.Add(sel_bo);
                                                            lbo.Add(sel_bo);
                                                        }
                    }
                }
            }

            // Preview, se terminó de generar la lista de objetos sólo se muestran en el espacio grafico
            if (Option == "Preview")
            {
                // Preview only changes the 3D selection. The grid and the activity are left
                // untouched.
                SelectedObjectHandler(ls);
                return;
            }

            // Asignar objetos de la lista a la actividad seleccionada
            if (Option == "Assign")
            {
                //Warning si no esta seleccionada una actividad final aqui se termina la función
                if (!SelectedActivity.IsFinal)
                {
                    // Assignment is refused for an activity that is not final; nothing has been
                    // changed at this point.
                    System.Windows.MessageBox.Show(Lanravio.Properties.Resources.IFC_Error_Assign_To_Chapter,
                                Lanravio.Properties.Resources.IFC_Error_Assign_Cap,
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Warning,
                                MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);

                    return;
                }

                //Guardar los bimbobject que ya estaban cargados para compararlos luego
                List<BimObject> lbobeb = new List<BimObject>(objects);

                objects.Clear();

                //Abrimos el dialogo para asignar objetos
                dp = new DialogoProgreso("Assigning BIM elements", "Processing elements", false) { ReportaProgreso = false };
                // The owner is set on the UI dispatcher at Render priority before the dialog is
                // shown.
                System.Windows.Application.Current.Dispatcher.Invoke(delegate { dp.SetOwner(); }, DispatcherPriority.Render);
                dp.Show();

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                // Recorremos la lista de BimObject y se la agregamos a la actividad seleccionada
                for (int i = 0; i < lbo.Count; i++)
                {
                    //Actualizar progreso
                    double progreso = 100 * i / lbo.Count;

                    // Progress is computed with integer division before becoming a double. With i
                    // = 5 and 12 items, 500 / 12 gives 41, not 41.67.
                    BimObject sel_bo;
                    sel_bo = lbo[i];    // bimobject seleccionado

                    // Creamos el ítem y lo agregamos a la la lista de ítems de la actividad SelectedActivity
                    CPropertyItem p_item = new()
                    {    // se le agregan propiedades si son necesarias
                        EntityLabel = sel_bo.xBimModelView.EntityLabel,
                        Name = sel_bo.Level,
                        IfcLabel = sel_bo.xBimModelView.EntityLabel,
                        Entity = sel_bo.xBimModelView.Entity,
                        IsEnabled = false,
                        EntityName = sel_bo.Level,
                        AssemblyCode = sel_bo.AssemblyCode_Con_Marca,
                        ModelId = project.IFCModel.Id,
                        FromModel = project.IFCModel.Name
                    };

                    // Each match is added to the activity first, so the lookup below can find its
                    // assignment in Quantities.
                    SelectedActivity.AddQuantity(p_item, false, true);

                    // Starts as a new instance that is not in Quantities. It is replaced only when
                    // the entity has a GlobalId.
                    PropertyItemAssignment sProp = new PropertyItemAssignment();

                    var targetId = (p_item.Entity as IIfcRoot)?.GlobalId;
                    if (targetId.HasValue)
                    {
                        // Finds the first assignment whose entity has the same GlobalId, or null
                        // when none does.
                        sProp = SelectedActivity.Quantities.FirstOrDefault(x =>
                            x.PropertyItem?.Entity is IIfcRoot item && item.GlobalId == targetId);
                    }

                    if (sProp != null)
                    {
                        // Links the assignment to the sub-activity whose Id equals subAct, or to
                        // null when none matches.
                        sProp.LinkedSubActivity = SelectedActivity.SubActivities.FirstOrDefault(x => x.Id == subAct);
                    }

                    listaCPropertyItem.Add(p_item);

                    // Actualizar mensaje de progreso
                    if (i % 10 == 0)
                    {
                        // Runs on the first item and every tenth after it, which keeps dispatcher
                        // round-trips down on large sets.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // progreso / 100 is formatted as a percentage, so 41 shows as about
                            // 41.0 %. i is reported as the count of items already done.
                            var mensaje = i.ToString("N0") + "  elements assigned to [" + SelectedActivity.Id + "] (" + (progreso / 100).ToString("P1") + " of " + lbo.Count.ToString("N0") + ") ";

                            dp.ReportarProgreso((int)progreso);

                            dp.agragar_linea(mensaje);
                        }, DispatcherPriority.Render);
                    }
                }

                //Cerrar dialogo de asignacion de objetos
                dp.Close();

                //Actualizar la tabla
                dg_activity_quantities.ItemsSource = null;
                // Resetting ItemsSource to null first makes the grid rebuild its rows from the
                // updated Quantities.
                dg_activity_quantities.ItemsSource = SelectedActivity.Quantities;
                // The event handler is called directly, with no sender or arguments.
                UnSelectAll(null, null);

                // Crear lista de items seleccionados para marcar en los objetos
                ModelLocked = true;
                // Rebuilt from all quantities of the activity, whatever sub-activity is picked in
                // cb_subActivities.
                Lista_dg_Items.Clear();
                foreach (var pa in SelectedActivity.Quantities)
                {
                    Lista_dg_Items.Add(pa.PropertyItem.Entity);
                }
                
                //Seleccionamos los objetos cargados desde la consulta
                foreach (var ep in dg_activity_quantities.Items)
                {
                    // The new-row placeholder can only be the last item, so the loop stops there.
                    if (ep == System.Windows.Data.CollectionView.NewItemPlaceholder) break;

                    var entity = ((PropertyItemAssignment)ep).PropertyItem.Entity;
                    // Entities are compared by reference against the snapshot, so only rows just
                    // assigned by this filter are selected in the grid and in EntitySelection.
                    if (lbobeb.Any(x => x.xBimModelView.Entity == entity))
                    {
                        dg_activity_quantities.SelectedItems.Add(ep);
                        EntitySelection.Add(entity);
                    }
                }

                //Actualizamos los objetos en la vista 3D
                Actualiza_Rojos_Naranjas(this);

                //Actualizamos el texto de total
                ModifyAssignedProperty(null, null);

                // Unlocked only after the repaint and the total update, so selection handlers
                // don't react to the changes above.
                ModelLocked = false;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            }
        } 

        // Función llamada cuando se cliquea o se selecciona elementos en el plano 3D
        public void ActualizaDGQTTIES(List<int> dg_qtties_Selected_Indexes = null)
        {
            // Selects grid rows from the 3D selection or from explicit row indices, with
            // ModelLocked held for the whole update.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            ModelLocked = true;

            if (dg_qtties_Selected_Indexes == null)
            {
                // Each assignment replaces the previous one, so at most the last entity's row ends
                // up selected.
                foreach (var item in EntitySelection)
                    dg_activity_quantities.SelectedItem = item;

            }
            else
            {
                // deseleccionamos los objetos del grid
                dg_activity_quantities.SelectedIndex = -1;

                // Recorremos la lista de indices y seleccionamos las filas del grid
                foreach (int index in dg_qtties_Selected_Indexes)
                {
                    // Stops at the first index past the end of the grid, so indices listed after
                    // it are ignored even when valid.
                    if (index >= dg_activity_quantities.Items.Count) break;
                    // An index of -1 is skipped, and the placeholder row is recognised by its
                    // string form.
                    if (index != -1 && dg_activity_quantities.Items[index].ToString() != "{NewItemPlaceholder}")
                        dg_activity_quantities.SelectedItems.Add(dg_activity_quantities.Items[index]);
                }

                if (dg_activity_quantities.SelectedItem != null)
                {
                    // Scrolls to the last requested index, or to the last row when that index is
                    // out of range. For indices [3, 7] on 5 rows, row 3 is selected, 7 ends the
                    // loop, and the view scrolls to row 4.
                    var last = dg_qtties_Selected_Indexes.Last();
                    if (last >= 0 && last < dg_activity_quantities.Items.Count)
                    {
                        dg_activity_quantities.ScrollIntoView(
                                dg_activity_quantities.Items[last]);
                    }
                    else
                    {
                        dg_activity_quantities.ScrollIntoView(
                            dg_activity_quantities.Items[dg_activity_quantities.Items.Count - 1]);
                    }
                }
            }

            ModelLocked = false;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        // Función que hace update al grid
        public void UpdateGrid()
        {
            // Selection and any row edit are dropped before the source is replaced.
            dg_activity_quantities.UnselectAll();
            dg_activity_quantities.CancelEdit(DataGridEditingUnit.Row);
            // Returns until a view has been built once, so no grid is shown before an activity is
            // loaded.
            if (quantitiesCollectionView == null) return;

            //Actualizar la tabla
            quantitiesCollectionView = SelectedActivity.Quantities.Where(x => x.Visible).ToList();
            dg_activity_quantities.ItemsSource = null;
            dg_activity_quantities.ItemsSource = quantitiesCollectionView;

            ActualizarTextosCantidades();
        }

        // Función que actualiza lista de items del grid con los presentes en la subactividad seleccionada
        public void Actualiza_Lista_dg_Items()
        {
            // Rebuilt from scratch; this list decides which entities the repaint treats as in the
            // grid.
            Lista_dg_Items.Clear();

            // Actualiza Listdg
            // si el indice es mayor a 0 signif que se está seleccionando una subactividad en vez de todas las subactividades
            if (cb_subActivities.SelectedIndex > 0)
            {
                // Index 0 of the combo box means all sub-activities, and entry n maps to
                // sub-activity index n − 1. Picking entry 2 keeps quantities whose linked
                // sub-activity has index 1.
                foreach (var p in SelectedActivity.Quantities.Where(
                    x => SelectedActivity.GetSubActIndex(x.LinkedSubActivity)
                        == cb_subActivities.SelectedIndex - 1))
                {
                    Lista_dg_Items.Add(p.PropertyItem.Entity);
                }
            }
            else
            {
                foreach (var p in SelectedActivity.Quantities)
                {
                    Lista_dg_Items.Add(p.PropertyItem.Entity);
                }
            }

        }

        public void ClearModel()
        {
            //Limpiamos el espacio grafico
            es.Clear();
            ej.Clear();
            // All three model groups are emptied here, whatever the single-view flag says.
            m3gMain.Children.Clear();
            m3gSecondaryUp.Children.Clear();
            m3gSecondaryDown.Children.Clear();
            // The provider's instance is set to null and then refreshed, so bindings to it see no
            // model.
            ModelProvider.ObjectInstance = null;
            ModelProvider.Refresh();
        }

        #endregion

        /// <summary>
        /// Depth-first walk that adds leaves outside the selected phase to ExcludedObjects. The
        /// keys take the same "id-model" shape that the repaint tests.
        /// </summary>
        private void Ocultar_obj(BimObject ob, int ModelId)
        {
            // Only leaves are tested; nodes with children are never excluded themselves.
            if (ob.Childrens.Count == 0)
            {
                if (!ob.Phase.Contains(Variables.IFC_PhaseSelected))
                {
                    // The model id comes from the caller, so every object in one call gets the
                    // same suffix.
                    iFCStyler.ExcludedObjects.Add(ob.ID + "-" + ModelId);
                }
            }

            for (int i = 0; i < ob.Childrens.Count; i++)
            {
                // Recursion follows the tree depth, and for a leaf this loop does nothing.
                Ocultar_obj(ob.Childrens[i], ModelId);
            }
        }
    }
}
