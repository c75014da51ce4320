/*
 * Shows the current IFC model's BIM object tree in a Syncfusion tree grid and, for a single
 * selected object, builds property tabs from Xbim data for both IFC2x3 and IFC4: location and
 * bounding box, classifications, materials, and one tab per property set. Property and quantity
 * values come from LoadQuantities, which fills the shared Variables.QuantitiesCache so each
 * entity, name and model key is built once and then reused by selection, quantity assignment and
 * activity linking. Selection from the 3D view arrives through the DrawingControl_* methods, and
 * the panel's actions leave through events the host must subscribe to. Level splitting of
 * activities runs in this order: Estado_Actual_Niveles, then Establecer_Posiciones_a_Niveles over
 * the tree, then Crear_Subactividades or Crear_Atividades_ByLevel, all sharing
 * act_GlobalID_Position.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Lanravio.BIMserver.api;
using Lanravio.Dialogos;
using Lanravio.Properties;
using Smart.Dialogos;
using Smart.Objetos;
using Syncfusion.Windows.Controls.Cells;
using Syncfusion.Windows.Controls.Grid;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Common.Step21;
using Xbim.Ifc.ViewModels;
using Xbim.Ifc2x3.ExternalReferenceResource;
using Xbim.Ifc2x3.Kernel;
using Xbim.Ifc2x3.MeasureResource;
using Xbim.Ifc2x3.ProductExtension;
using Xbim.Ifc4.Interfaces;
using Xbim.ModelGeometry.Scene;
using Control = System.Windows.Controls.Control;


namespace Smart.Paneles
{
    /// <summary>
    /// Lógica de interacción para BIM_Objects_Panel.xaml
    /// </summary>
    public partial class BIM_Objects_Panel : UserControl
    {
        /// <summary>
        /// Root objects of the tree. SetObjects replaces this list, and the DrawingControl_*
        /// methods search it to map an IFC entity to its path of BimObjects.
        /// </summary>
        private List<BimObject> BimObjects;
        /// <summary>
        /// Filter dialog created by Open_Dialog_SelectBy. It stays null until then, which is why
        /// Update_QttySelectBy_cb_subact checks it first.
        /// </summary>
        public QuantitySelectBy dg_QttySelectBy;
        /// <summary>
        /// Header of the tab that was selected before the tabs were rebuilt. The next selection
        /// reselects the tab with the same header, so the user stays on the same property set while
        /// moving between objects.
        /// </summary>
        private string CurrentPSet;
        

        /// <summary>
        /// Column header style shared by every generated DataGrid: centred white text on dark green
        /// with white borders.
        /// </summary>
        readonly Style headercentered = new Style
        {
            TargetType = typeof(DataGridColumnHeader),
            Setters =
                    {
                    new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Control.BackgroundProperty, Brushes.DarkGreen),
                    new Setter(Control.ForegroundProperty, Brushes.White),
                    new Setter(Control.BorderThicknessProperty, new Thickness(1.0)),
                    new Setter(Control.BorderBrushProperty, Brushes.White)
                    }
        };

        /// <summary>
        /// Element style for the Units column. The Value column uses cellright below.
        /// </summary>
        readonly Style cellcentered = new Style
        {
            TargetType = typeof(TextBlock),
            Setters =
                    {
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
                    new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center),
                    }
        };

        readonly Style cellright = new Style
        {
            TargetType = typeof(TextBlock),
            Setters =
                    {
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right),
                    new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center),
                    }
        };

        /// <summary>
        /// Row style for the DataGridRow wrappers used as group header rows in the classification
        /// and material tabs. Each entity's block starts with a bold row on light yellow.
        /// </summary>
        readonly Style cellBold = new Style
        {
            TargetType = typeof(DataGridRow),
            Setters =
                    {
                    new Setter(TextBlock.FontWeightProperty, FontWeights.Bold),
                    new Setter(Control.BackgroundProperty, Brushes.LightYellow)
                    }
        };


        

        public List<string> NodeWithActs = new List<string>();
        /// <summary>
        /// Maps a classification SystemCode to "Assign" (take the element assembly as one block) or
        /// "Descend" (process its children). AsignaObjetosConActividades fills it from a dialog, so
        /// the user is asked at most once per code. Establecer_Posiciones_a_Niveles looks it up by
        /// assembly code.
        /// </summary>
        public Dictionary<string, string> DescendCriteria = new Dictionary<string, string>();
        /// <summary>
        /// Number of decimal places used when storey elevations are compared. It is read once when
        /// the panel is constructed, so later changes to Variables.RoundingIFC do not reach this
        /// instance.
        /// </summary>
        int roundpos = Smart.Objetos.Variables.RoundingIFC;
        /// <summary>
        /// Set by SetProject. Most handlers dereference it without a check, so SetProject must run
        /// before the user can act on the panel.
        /// </summary>
        private Proyect Project;


//........INTERACCION BIMOBJECTS_PANEL - FEDERATION_PANEL.........

        //Evento que se lanza cuando una entidad es seleccionado.
        public event SelectedObjectHandler SelectedObject;
        /// <summary>
        /// Raised with the entities of the current selection: each selected object plus every leaf
        /// below it. VisivilityCheckBox_Checked raises it with null.
        /// </summary>
        public delegate void SelectedObjectHandler(List<IPersistEntity> Entity);

        //Evento que se lanza cuando se pide cargar una federación.
        public event LoadModelHandler LoadModel;
        /// <summary>
        /// Raised from LoadIFC, EditModel and ManageFederation to ask the host to load the given
        /// model.
        /// </summary>
        public delegate void LoadModelHandler(IFCModel IFCModel);

        //Evento que se lanza cuando se borra a federación
        public event RemoveModelHandler RemoveModel;
        /// <summary>
        /// Raised from RemoveIFCModel, only after the user confirms and only for a model that is
        /// not federated.
        /// </summary>
        public delegate void RemoveModelHandler(IFCModel IFCModel);

        public event PreviewFilterHanlder PreviewFilter;
        /// <summary>
        /// Forwarded from the QuantitySelectBy dialog. Open_Dialog_SelectBy also raises it once
        /// directly, with an empty list and null option and sub-activity.
        /// </summary>
        public delegate void PreviewFilterHanlder(QuantitySelectBy sender, List<BimObject> objects, string Option, string subAct);

        //Eveno que se lanza cuando se han asaignado las cantidades
        public event QuantityAssignedHandler QuantityAssigned;
        /// <summary>
        /// Raised by MenuItem_AssingQuantity after the user confirms the summary. It passes the
        /// collected properties, the objects they came from, and true for the flag.
        /// </summary>
        public delegate void QuantityAssignedHandler(List<CPropertyItem> PropertyItems, List<BimObject> Objects, bool Show_CB_Subactivities);

        public event FindObjectHandler FindObject;
        /// <summary>
        /// Raised by Go_Corresponding with the first selected tree object.
        /// </summary>
        public delegate void FindObjectHandler(BimObject bimObject);

        public event ZoomToObjectHandler ZoomTo;
        /// <summary>
        /// Raised by Zoom_to. It carries no arguments.
        /// </summary>
        public delegate void ZoomToObjectHandler();

        public delegate void SelectedActivityHandler(Activity Activity);

        public event EntityVisibilityChangedHandler EntityVisibilityChanged;
        /// <summary>
        /// Raised with the toggled object followed by all of its descendants, after
        /// UpdateVisibility has copied the Hidden value down the subtree.
        /// </summary>
        public delegate void EntityVisibilityChangedHandler(List<BimObject> updated);

        /// <summary>
        /// Activity the menus act on. MenuItem_AssingQuantity reads its IsFinal property, so it
        /// must be non-null before that menu is used. The filter dialog is also updated with it.
        /// </summary>
        public Activity ActivitySelected;
        /// <summary>
        /// Schema name of the entity last passed to LoadQuantities. It is static, so every panel
        /// shares it and each call overwrites it.
        /// </summary>
        private static string schemaversion;

        /// <summary>
        /// Hooks the selection-change handler before any objects exist. BimObjects starts empty, so
        /// entity lookups find nothing until SetObjects runs.
        /// </summary>
        public BIM_Objects_Panel()
        {
            InitializeComponent();
            treeGrid.SelectedNodes.CollectionChanged += SelectedNodes_CollectionChanged;
            BimObjects = new List<BimObject>();
        }

        public void SetProject(Proyect project)
        {
            // The combo lists the project's models sorted by name, and the project's current model
            // becomes its selected value.
            cb_models.ItemsSource = project.IFCModels.OrderBy(x => x.Name);
            cb_models.SelectedValue = project.IFCModel;
            Project = project;
            if (Project.IFCModel != null)
            {
                // Falls back to an empty string when the current model has no name. The textbox is
                // also cleared when there is no current model.
                textBoxcurrentmodel.Text = Project.IFCModel.Name != null ? Project.IFCModel.Name : "";
            }
            else
            {
                textBoxcurrentmodel.Text = "";
            }
        }

        /// <summary>
        /// Handles every change to the tree selection. It raises SelectedObject with the selected
        /// entities and their leaf descendants, then rebuilds the property tabs, but only when
        /// exactly one node is selected. The wait cursor is restored in the finally block on every
        /// exit.
        /// </summary>
        void SelectedNodes_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // With nothing selected, no internal grid, or object matching not yet complete, each
            // tab's content is emptied but the tabs are kept. The method then returns before any
            // event is raised.
            if (treeGrid.SelectedNodes == null || treeGrid.SelectedNodes.Count == 0 || treeGrid.InternalGrid == null || !Variables.IFC_MatchingObjectsCompleted)
            {
                foreach (ContentControl hcc in tc_properties.Items.OfType<ContentControl>())
                {
                    hcc.Content = null;
                }
                return;
            }
            
            // Only the first selected node is checked for type. When it is not a BimObject,
            // nothing changes and the old tabs remain.
            BimObject selected = treeGrid.SelectedNodes[0].Item as BimObject;
            if (selected == null)
            {
                return;//si la selección ha cambiado a lo ObserverableObject no hacemos nada
            }
            // The WinForms wait cursor is set through the dispatcher at Render priority. The
            // finally block undoes it the same way.
            Application.Current.Dispatcher.Invoke(() => { System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor; }, System.Windows.Threading.DispatcherPriority.Render);
            List<IPersistEntity> entities = new List<IPersistEntity>();
            DataGrid dg = null;
            try
            {
                // For each selected BimObject, its own entity is added first, then the entities of
                // its leaf descendants. Example: a selected assembly with children c1 (leaf) and
                // c2 (which has leaf g1) yields [assembly, c1, g1].
                foreach (GridTreeNode node in treeGrid.InternalGrid.SelectedNodes)
                {
                    var bimObject = node.Item as BimObject;
                    if (bimObject != null)
                    {
                        entities.Add(bimObject.xBimModelView.Entity);
                        act_Child_Of_Parent(bimObject);
                        // Recurses into every child but adds only leaves. Intermediate nodes below
                        // the selected object contribute no entity of their own.
                        void act_Child_Of_Parent(BimObject parent)
                        {
                            foreach (var item in parent.Childrens)
                            {
                                if (item.Childrens.Any() == false) // es una hoja
                                {
                                    entities.Add(item.xBimModelView.Entity);
                                }
                                act_Child_Of_Parent(item);
                            }
                        }
                    }
                }

                // Raised before any tab is built, with the full list including descendants. The
                // tab-building code below then reuses the same list.
                SelectedObject(entities);


                // Saves the header of the current tab before the tabs are cleared, so the same tab
                // can be selected again at the end.
                HeaderedContentControl curr = tc_properties.SelectedItem as HeaderedContentControl;
                if (curr != null)
                {
                    CurrentPSet = Convert.ToString(curr.Header);
                }
                // If clearing the tabs throws, the handler returns at once. The finally block
                // still restores the cursor.
                try
                {
                    tc_properties.Items.Clear();
                }
                catch
                {
                    return;
                }

                // Tabs are built only for a single selection. With several nodes selected, the tab
                // control is left empty.
                if (treeGrid.InternalGrid.SelectedNodes.Count == 1)
                {
                    List<CPropertyItem> properties = new List<CPropertyItem>();
                    // entities.First() is the selected object's own entity, because it was added
                    // before its descendants. Only that entity's properties are loaded; the
                    // classification and material tabs use the whole list.
                    LoadQuantities(entities.First(), properties, selected.Level, Project.IFCModel.Id, Project.IFCModel.Name, selected.AssemblyCode_Con_Marca,selected);

                    // Properties are sorted by name. Their distinct set names, in alphabetical
                    // order, each become one tab after the three fixed tabs.
                    properties.Sort((x, y) => string.Compare(x.Name, y.Name));

                    List<string> groupsnames = properties.Select(x => x.PropertySetName).Distinct().OrderBy(x => x).Select(x => x).ToList();

                    // Counter behind the tab names Tab_1, Tab_2, and so on, in the order the tabs
                    // are added.
                    int idtemp = 1;
                    IModel m = selected.xBimModelView.Model;
                    string version = m.SchemaVersion.ToString();
                    // A new geometry context is created and its first shape instance whose product
                    // label equals the object's label is taken. When the object has no geometry
                    // this is null, and the location tab is added but stays empty without columns.
                    var p = new Xbim3DModelContext(m).ShapeInstances().FirstOrDefault(x => x.IfcProductLabel == selected.xBimModelView.EntityLabel);
                    TabItem act;

                    act = new TabItem { Name = "Tab_" + idtemp++, Header = Lanravio.Properties.Resources.IFC_Tab_Location_BoundingBox, Background = Brushes.LightGreen };
                    tc_properties.Items.Add(act);
                    dg = new DataGrid { RowHeaderWidth = 0 };
                    act.Content = dg;

                    if (p != null)
                    {

                        string symbollength = "", symbolvolume = "";
                        // The length and volume symbols come from the model's first unit
                        // assignment of the matching schema. They stay null when the assignment or
                        // unit is absent, or when the schema is neither Ifc2X3 nor Ifc4.
                        if (version == "Ifc2X3")
                        {
                            var aux = m.Instances.OfType<IfcUnitAssignment>().FirstOrDefault();
                            symbollength = aux?.LengthUnit?.Symbol;
                            symbolvolume = aux?.VolumeUnit?.Symbol;
                        }
                        else if (version == "Ifc4")
                        {
                            var aux = m.Instances.OfType<Xbim.Ifc4.MeasureResource.IfcUnitAssignment>().FirstOrDefault();
                            symbollength = aux?.LengthUnit?.Symbol;
                            symbolvolume = aux?.VolumeUnit?.Symbol;
                        }

                        // pos is the translation of the instance transform, cnt is the bounding
                        // box centroid, and pos2 is the box's Location point. These give three
                        // different positions for the same object.
                        var pos = p.Transformation.Translation;
                        var bb = p.BoundingBox;
                        var cnt = bb.Centroid();
                        var pos2 = bb.Location;

                        var location = new[] {
                            new {Name="Global Position X", Units=symbollength ,Value=pos.X},
                            new {Name="Global Position Y", Units=symbollength ,Value=pos.Y},
                            new {Name="Global Position Z", Units=symbollength ,Value=pos.Z},

                            new {Name="Centroid X", Units=symbollength ,Value=cnt.X},
                            new {Name="Centroid Y", Units=symbollength ,Value=cnt.Y},
                            new {Name="Centroid Z", Units=symbollength ,Value=cnt.Z},
                            
                            new {Name="Bounding Box Location X", Units=symbollength ,Value= pos2.X },
                            new {Name="Bounding Box Location Y", Units=symbollength,Value = pos2.Y},
                            new {Name="Bounding Box Location Z", Units=symbollength,Value = pos2.Z},

                            new {Name="Bounding Box Size X", Units=symbollength ,Value= (double)bb.SizeX},
                            new {Name="Bounding Box Size Y", Units=symbollength,Value =(double)bb.SizeY},
                            new {Name="Bounding Box Size Z", Units=symbollength ,Value = (double)bb.SizeZ},

                            new {Name="Bounding Box Volume", Units= symbolvolume ,Value = (double)bb.Volume},

                            };

                        {
                            // Every generated grid gets the same three columns. Star widths 4:2:1
                            // give Name 4/7 of the width, Value 2/7 and Units 1/7.
                            void addColumns()
                            {
                                dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Name"), Header = "Name", Width = new DataGridLength(4, DataGridLengthUnitType.Star), HeaderStyle = headercentered });
                                dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Value"), Header = "Value", Width = new DataGridLength(2, DataGridLengthUnitType.Star), HeaderStyle = headercentered, ElementStyle = cellright });
                                dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Units"), Header = "Units", Width = new DataGridLength(1, DataGridLengthUnitType.Star), HeaderStyle = headercentered, ElementStyle = cellcentered });
                            }
                            addColumns();
                        }

                        foreach (var item in location)
                        {
                            // Values are formatted with two decimals in invariant culture. For
                            // example, 1234.5 is shown as "1,234.50" whatever the user's locale.
                            dg.Items.Add(new DgPropertiesData { Name = item.Name, Units = item.Units, Value = item.Value.ToString("N2", CultureInfo.InvariantCulture) });
                        }
                    }

                    // The classifications tab is always added. It gets columns and rows only when
                    // the object's view is an IfcProductModelView.
                    act = new TabItem { Name = "Tab_" + idtemp++, Header = Lanravio.Properties.Resources.IFC_Tab_Classifications, Background = Brushes.LightGreen };
                    tc_properties.Items.Add(act);
                    dg = new DataGrid { RowHeaderWidth = 0 };
                    act.Content = dg;

                    {
                        // get the classifications
                        if (selected.xBimModelView is IfcProductModelView)
                        {
                            {
                                void addColumns()
                                {
                                    dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Name"), Header = "Name", Width = new DataGridLength(4, DataGridLengthUnitType.Star), HeaderStyle = headercentered });
                                    dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Value"), Header = "Value", Width = new DataGridLength(2, DataGridLengthUnitType.Star), HeaderStyle = headercentered, ElementStyle = cellright });
                                    dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Units"), Header = "Units", Width = new DataGridLength(1, DataGridLengthUnitType.Star), HeaderStyle = headercentered, ElementStyle = cellcentered });             
                                }
                                addColumns();
                            }

                            // Labels for elements 1 to 5 of each classification row array. Element
                            // 0 goes in the bold header row.
                            string[] aritems = new string[] { "Reference", "Description", "Location", "Edition Date", "Source" };
                            // Loops over every collected entity, including leaf descendants. A
                            // selected assembly therefore lists its own classifications and those
                            // of each leaf below it.
                            foreach (IPersistEntity entity in entities)
                            {

                                List<string[]> cols = new List<string[]>();
                                
                                if (version == "Ifc2X3")
                                {
                                    var ePr = entity as IfcObjectDefinition;
                                    if (ePr is IfcObjectDefinition x)
                                    {
                                        foreach (var ar in x.HasAssociations.OfType<IfcRelAssociatesClassification>())
                                        {
                                            var r = ar.RelatingClassification as IfcClassificationReference;
                                            if (r != null)
                                            {
                                                var s = r.ReferencedSource as IfcClassification;
                                                {
                                                    // Each array holds six strings: the source name,
                                                    // then the reference, name, location, edition date
                                                    // and source. Missing source values become empty
                                                    // strings through the null-conditional operator
                                                    // inside the interpolation.
                                                    cols.Add(new string[] { $"{ s?.Name}", $"{((IfcExternalReference)r).ItemReference}", $"{((IfcExternalReference)r).Name}", $"{((IfcExternalReference)r).Location}", $"{s?.EditionDate}", $"{s?.Source}".Trim() });
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (version == "Ifc4")
                                {
                                    var ePr = entity as Xbim.Ifc4.Kernel.IfcObjectDefinition;
                                    if (ePr is Xbim.Ifc4.Kernel.IfcObjectDefinition x)
                                    {
                                        foreach (var ar in x.HasAssociations.OfType<Xbim.Ifc4.Kernel.IfcRelAssociatesClassification>())
                                        {
                                            var r = ar.RelatingClassification as Xbim.Ifc4.ExternalReferenceResource.IfcClassificationReference;
                                            if (r != null)
                                            {
                                                var s = r.ReferencedSource as Xbim.Ifc4.ExternalReferenceResource.IfcClassification;
                                                {
                                                    // The IFC4 path fills the same six slots, using
                                                    // Identification and Description where the IFC2x3
                                                    // path uses ItemReference and Name.
                                                    cols.Add(new string[] { $"{ s?.Name}", $"{((Xbim.Ifc4.ExternalReferenceResource.IfcExternalReference)r).Identification}", $"{r.Description}", $"{((Xbim.Ifc4.ExternalReferenceResource.IfcExternalReference)r).Location}", $"{s?.EditionDate}", $"{s?.Source}".Trim() });
                                                }
                                            }
                                        }
                                    }
                                }

                                // The header caption marks whether the entity is an element
                                // assembly in either schema, for example "#120 - Assembly" or
                                // "#121 - Element".
                                var sktype = (entity is IfcElementAssembly || entity is Xbim.Ifc4.ProductExtension.IfcElementAssembly) ? " - Assembly" : " - Element";


                                foreach (var col in cols)
                                {
                                    // Bold header row for one classification, with the entity
                                    // label as name and the classification source name as value.
                                    dg.Items.Add(new DataGridRow() { Item = new DgPropertiesData { Name = "#" + entity.EntityLabel + sktype, Value = col[0] }, Style = cellBold });



                                    // Adds one row per label, pairing aritems[i] with col[i + 1].
                                    // Every classification therefore adds exactly six rows.
                                    for (int i = 0; i < aritems.Length; i++)
                                    {
                                        dg.Items.Add(new DgPropertiesData { Name = aritems[i], Value = col[i + 1] });
                                    }
                                }
                            }
                        }
                    }

                    // The materials tab always exists. It gets a bold header row for each entity
                    // that has a material relation, followed by one row per named material.
                    act = new TabItem { Name = "Tab_" + idtemp++, Header = Lanravio.Properties.Resources.IFC_Tab_Materials, Background = Brushes.LightGreen };
                    tc_properties.Items.Add(act);
                    dg = new DataGrid { RowHeaderWidth = 0 };
                    act.Content = dg;
                    {
                        void addColumns()
                        {
                            dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Name"), Header = "Name", Width = new DataGridLength(4, DataGridLengthUnitType.Star), HeaderStyle = headercentered });
                            dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Value"), Header = "Value", Width = new DataGridLength(2, DataGridLengthUnitType.Star), HeaderStyle = headercentered, ElementStyle = cellright });
                            dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Units"), Header = "Units", Width = new DataGridLength(1, DataGridLengthUnitType.Star), HeaderStyle = headercentered, ElementStyle = cellcentered });
                        }
                        addColumns();
                    }

                    foreach (var entity in entities)
                    {
                        object temp = null;
                        string nametemp = null;
                        if (version == "Ifc2X3")
                        {
                            var newaux = entity as IfcObjectDefinition;
                            // Entities that are not object definitions of the model's schema are
                            // skipped and add no rows.
                            if (newaux == null) continue;
                            temp = newaux.Material;
                            // The IFC2x3 caption uses the name of the defining type. The IFC4
                            // caption uses the entity's own Name.
                            string aux3 = (entity as IfcObject)?.IsTypedBy?.Name;
                            nametemp = $"#{entity.EntityLabel} - { aux3}";
                        }
                        else if (version == "Ifc4")
                        {
                            var newaux = entity as Xbim.Ifc4.Kernel.IfcObjectDefinition;
                            if (newaux == null) continue;
                            temp = newaux.Material;
                            string aux3 = (entity as Xbim.Ifc4.Kernel.IfcRoot)?.Name;
                            nametemp = $"#{entity.EntityLabel} - { aux3}";
                        }

                        if (temp != null)
                        {
                            // The header row is added whenever a material relation exists, even if
                            // no named material follows it.
                            dg.Items.Add(new DataGridRow() { Item = new DgPropertiesData { Name = nametemp, Value = "" }, Style = cellBold, ToolTip = nametemp });

                            
                            IEnumerable<IIfcMaterial> layers = null;
                            string type = null;


                            // A single material gets the plain label "Material". Lists, layer
                            // sets, usages, constituent sets and profile sets get their kind plus
                            // a counter. A layer set usage without a layer set leaves layers null,
                            // so only the header row appears.
                            if (temp is IIfcMaterial IPM) layers = new IIfcMaterial[] { IPM };
                            else if (temp is IIfcMaterialList IML) { type = "Material List"; layers = IML.Materials; }
                            else if (temp is IIfcMaterialLayerSetUsage IMLSU) { type = "Material LayerSetUsage"; layers = IMLSU.ForLayerSet?.MaterialLayers.Select(l => l.Material); }
                            else if (temp is IIfcMaterialLayerSet IMLS) { type = "Material LayerSet"; layers = IMLS.MaterialLayers.Select(l => l.Material); }
                            else if (temp is IIfcMaterialConstituentSet IMCS) { type = "Material ConstituentSet"; layers = IMCS.MaterialConstituents.Select(c => c.Material); }
                            else if (temp is IIfcMaterialProfileSet IMPS) { type = "Material ProfileSet"; layers = IMPS.MaterialProfiles.Select(mp => mp.Material); }


                            if (layers != null)
                            {
                                // The counter advances only for materials with a non-empty name.
                                // Example: a layer set with "Brick", an unnamed layer and
                                // "Plaster" gives rows "Material LayerSet #1" Brick and "Material
                                // LayerSet #2" Plaster.
                                int l = 1;
                                foreach (Xbim.Ifc4.Interfaces.IIfcMaterial x in layers)
                                {
                                    string nam = $"{x?.Name}";
                                    if (nam.Length > 0)
                                    {
                                        dg.Items.Add(new DataGridRow() { Item = new DgPropertiesData { Name = (type != null) ? type + " #" + (l++) : "Material", Value = nam }, ToolTip = nam });
                                    }
                                }
                            }

                        }

                    }


                    // One tab per property set name, with a light blue background, which sets them
                    // apart from the light green fixed tabs.
                    foreach (string ps in groupsnames)
                    {
                        act = new TabItem { Name = "Tab_" + idtemp++, Header = ps, Background = Brushes.LightBlue };
                        tc_properties.Items.Add(act);
                        dg = new DataGrid { RowHeaderWidth = 0 };
                        act.Content = dg;

                        {
                            void addColumns()
                            {
                                dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Name"), Header = "Name", Width = new DataGridLength(4, DataGridLengthUnitType.Star), HeaderStyle = headercentered });
                                dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Value"), Header = "Value", Width = new DataGridLength(2, DataGridLengthUnitType.Star), HeaderStyle = headercentered, ElementStyle = cellright });
                                dg.Columns.Add(new DataGridTextColumn { Binding = new Binding("Units"), Header = "Units", Width = new DataGridLength(1, DataGridLengthUnitType.Star), HeaderStyle = headercentered, ElementStyle = cellcentered });
                            }
                            addColumns();
                        }

                        foreach (CPropertyItem pi in properties.Where(x => x.PropertySetName == ps))
                        {
                            // Values typed "Double" or starting with "Int" are shown with two
                            // decimals in invariant culture when they parse. For example, "12"
                            // becomes "12.00". Values that fail to parse are shown unchanged.
                            string t = pi.Value ?? "";
                            if (pi.TipoValor == "Double" || pi.TipoValor?.StartsWith("Int", StringComparison.Ordinal)==true)
                            {
                                if (double.TryParse(t, out double aux))
                                {
                                    t = aux.ToString("N2", CultureInfo.InvariantCulture);
                                }
                            }
                            else
                            {
                                // Non-numeric values have carriage returns and line feeds removed,
                                // and 100 spaces are appended.
                                t = (t.Replace("\r", "").Replace("\n", "")) + new string(' ', 100);
                            }
                            dg.Items.Add(new DgPropertiesData { Name = pi.Name, Units = pi.Units, Value = t });
                        }
                    }
                }

                if (tc_properties.Items.Count > 0)
                {
                    // Finds the tab whose header matches the saved CurrentPSet. When none matches,
                    // FindIndex returns -1 and Math.Max selects the first tab.
                    int inx = tc_properties.Items.OfType<HeaderedContentControl>().ToList().FindIndex(t =>
                        Convert.ToString(t.Header) == this.CurrentPSet);
                    tc_properties.SelectedIndex = Math.Max(inx, 0);
                }
            }
            finally
            {
                // Runs on every exit, including the early return after a failed Clear.
                Application.Current.Dispatcher.Invoke(() => { System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default; }, System.Windows.Threading.DispatcherPriority.Render);
            }
        }

        //---------------------------------------------------------------
        public static void LoadQuantities(IPersistEntity entity, List<CPropertyItem> properties, string objectName, string modelId, string modelname, string assemblycode, BimObject bimObject = null, string Idbuscada = null)
        {
            // If Idbuscada is provided, we stop when the matching quantity is found.
            XbimSchemaVersion version = entity.Model.SchemaVersion;
            // Appends the entity's property and quantity items to properties, drawing from and
            // adding to Variables.QuantitiesCache. When Idbuscada is given, Done stops the walk
            // once that id is in the cache. The check runs only after a set has been processed, so
            // even an id cached beforehand lets the first processed set through.
            schemaversion = version.ToString();
            // Reads the global cache, so an id added by an earlier call or another entity also
            // ends the walk.
            bool Done()
            {
                return Idbuscada != null && Variables.QuantitiesCache.ContainsKey(Idbuscada);
            }

            // The schema is dispatched on its string form, and each branch uses that schema's own
            // entity types. Schemas other than Ifc2X3 and Ifc4 add nothing.
            if (schemaversion == "Ifc2X3")
            {
                var typedObject = entity as Xbim.Ifc2x3.Interfaces.IIfcObject;
                if (typedObject != null)
                {
                    var eTOp = (IfcObject)typedObject;
                    if (eTOp.IsTypedBy != null)
                    {
                        // For IFC2x3 objects the order is: property sets of the defining type,
                        // then element quantities, then the object's own named property sets.
                        // Because cache entries are keyed by entity, name and model, the first set
                        // that supplies a name fixes that item's set name and value.
                        foreach (var pSet in eTOp.IsTypedBy.HasPropertySets.OfType<IfcPropertySet>())
                        {
                            AddPropertySet_ifc2x3(pSet, properties, entity, objectName, modelId, modelname, assemblycode);
                            if (Done()) return;
                        }
                    }

                    // Element quantities are enumerated through the IFC4 interface and cast back
                    // to the IFC2x3 one before processing.
                    foreach (Xbim.Ifc4.Interfaces.IIfcElementQuantity pSet in eTOp.ElementQuantities)
                    {
                        AddQuantityPSet_ifc2x3((Xbim.Ifc2x3.Interfaces.IIfcElementQuantity)pSet, properties, entity, objectName, modelId, modelname, assemblycode);
                        if (Done()) return;
                    }

                    // Only property sets with a name are taken. Unnamed sets are ignored.
                    foreach (var pSet in eTOp.PropertySets.Where(p => p.Name.HasValue))
                    {
                        AddPropertySet_ifc2x3(pSet, properties, entity, objectName, modelId, modelname, assemblycode);
                        
                        if (Done()) return;

                    }
                }
                else
                {
                    // An IFC2x3 type object contributes only its named element quantities. Its
                    // plain property sets are not read on this path.
                    var typeObject = entity as Xbim.Ifc2x3.Interfaces.IIfcTypeObject;
                    if (typeObject != null && typeObject.HasPropertySets != null)
                    {
                        foreach (var pSetd in typeObject.HasPropertySets.OfType<Xbim.Ifc2x3.Interfaces.IIfcElementQuantity>().Where(p => p.Name.HasValue))
                        {
                            AddQuantityPSet_ifc2x3(pSetd, properties, entity, objectName, modelId, modelname, assemblycode);
                            if (Done()) return;
                        }
                    }
                }
            }
            else if (schemaversion == "Ifc4")
            {
                var typedObject = entity as IIfcObject;
                if (typedObject != null)
                {
                    // For IFC4 objects, element quantities reached through IsDefinedBy come first,
                    // then the named PropertySets, then named property sets through IsDefinedBy,
                    // then type properties. A set reached by two of these paths adds no duplicate
                    // entries, because the cache key and the Contains check collapse them.
                    foreach (var pSet in typedObject.IsDefinedBy.Select(r => r.RelatingPropertyDefinition).OfType<Xbim.Ifc4.Interfaces.IIfcElementQuantity>())
                    {
                        AddQuantityPSet_ifc4(pSet, properties, entity, objectName, modelId, modelname, assemblycode);
                        if (Done()) return;
                    }

                    var eTOp = (Xbim.Ifc4.Kernel.IfcObject)typedObject;
                    foreach (var pSet in eTOp.PropertySets.Where(p => p.Name.HasValue))
                    {
                        AddPropertySet_ifc4(pSet, properties, entity, objectName, modelId, modelname, assemblycode);
                        if (Done()) return;
                    }

                    foreach (var pSet in typedObject.IsDefinedBy.Select(r => r.RelatingPropertyDefinition).OfType<IIfcPropertySet>().Where(p => p.Name.HasValue))
                    {
                        AddPropertySet_ifc4(pSet, properties, entity, objectName, modelId, modelname, assemblycode);
                        if (Done()) return;
                    }

                    // Single values reachable from each IFC4 defining type's property set
                    // definitions are added, grouped under that definition's name.
                    foreach (IIfcRelDefinesByType typeProp in typedObject.IsTypedBy.Where(x => x.Model.SchemaVersion.ToString() == "Ifc4"))
                    {
                        foreach (Xbim.Ifc4.Kernel.IfcPropertySetDefinition psd in ((Xbim.Ifc4.Kernel.IfcTypeObject)typeProp.RelatingType).HasPropertySets)
                        {
                            foreach (var item in psd.PropertySetDefinitions.OfType<IIfcPropertySingleValue>().Where(i => i.NominalValue != null))
                            {
                                AddProperty_ifc4(item, psd.Name, properties, entity, objectName, modelId, modelname, assemblycode);
                                if(Done()) return;
                            }
                        }
                    }

                    // Building element proxy types add their single values and, through complex
                    // properties, their nested single values, grouped as "Set / Complex".
                    foreach (var typeProp in typedObject.IsTypedBy.Select(r => r.RelatingType).OfType<Xbim.Ifc4.Interfaces.IIfcBuildingElementProxyType>())
                    {
                        foreach (var prop in typeProp.HasPropertySets.OfType<IIfcPropertySet>().Where(p => p.Name.HasValue))
                        {
                            foreach (var item in prop.HasProperties.OfType<IIfcPropertySingleValue>().Where(i => i.NominalValue != null))
                            {
                                AddProperty_ifc4(item, prop.Name, properties, entity, objectName, modelId, modelname, assemblycode);
                                if (Done()) return;
                            }

                            foreach (var item in prop.HasProperties.OfType<IIfcComplexProperty>())
                            {
                                foreach (var ip in item.HasProperties.OfType<IIfcPropertySingleValue>().Where(c => c.NominalValue != null))
                                {
                                    AddProperty_ifc4(ip, prop.Name + " / " + item.Name, properties, entity, objectName, modelId, modelname, assemblycode);
                                    if (Done()) return;
                                }
                            }       
                        }
                    }

                    // if there are no properties directly in this IfcObject they may be in the parent IfcElementAssembly
                    if (bimObject != null && bimObject.Childrens.Count == 0)
                    {
                        // The leaf falls back to its creating parent's quantities and property
                        // sets. Entries are still created for the leaf entity, so cache keys and
                        // EntityName refer to the leaf, not the parent.
                        var parent = bimObject.xBimModelView?.CreatingParent?.Entity as IIfcObject;

                        if (parent != null)
                        {
                            foreach (var pSet in parent.IsDefinedBy.Select(r => r.RelatingPropertyDefinition).OfType<IIfcElementQuantity>())
                            {
                                AddQuantityPSet_ifc4(pSet, properties, entity, objectName, modelId, modelname, assemblycode);
                                if (Done()) return;
                            }

                            foreach (var pSet in parent.IsDefinedBy.Select(r => r.RelatingPropertyDefinition).OfType<IIfcPropertySet>().Where(p => p.Name.HasValue))
                            {
                                AddPropertySet_ifc4(pSet, properties, entity, objectName, modelId, modelname, assemblycode);
                                if (Done()) return;
                            }
                        }
                    }
                }
                else
                {
                    // An IFC4 type object adds its named element quantities first, then its named
                    // property sets.
                    var typeObject = entity as IIfcTypeObject;
                    if (typeObject != null && typeObject.HasPropertySets != null)
                    {
                        foreach (var pSetd in typeObject.HasPropertySets.OfType<IIfcElementQuantity>().Where(p => p.Name.HasValue))
                        {
                            AddQuantityPSet_ifc4(pSetd, properties, entity, objectName, modelId, modelname, assemblycode);
                            if (Done()) return;
                        }
                        foreach (var pSet in typeObject.HasPropertySets.OfType<IIfcPropertySet>().Where(p => p.Name.HasValue))
                        {
                            AddPropertySet_ifc4(pSet, properties, entity, objectName, modelId, modelname, assemblycode);
                            if (Done()) return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached item for this entity, name and model, or creates, fills and caches
        /// one. fillValue runs only when the item is created, so values and units are computed once
        /// per key while the cache lives.
        /// </summary>
        private static void AddQuantity(string psetName, string name, int label, IPersistEntity entity, 
            List<CPropertyItem> quantities, string objectName, string modelId, string modelname, string assemblycode, 
            Action<CPropertyItem> fillValue)
        {
            var id = Variables.GenerateQuantitieId(entity.EntityLabel, name, modelId);
            CPropertyItem cpi;
            // The lock covers both the lookup and the insert, so two callers cannot both create
            // the same key.
            lock (Variables.QuantitiesCache)
            if (!Variables.QuantitiesCache.TryGetValue(id, out cpi))
            {
                cpi = new CPropertyItem(){ PropertySetName = psetName, Name = name, IfcLabel = label, Entity = entity, IsEnabled = false, EntityName = objectName, AssemblyCode = assemblycode, ModelId = modelId, FromModel = modelname };
                fillValue(cpi);
                Variables.QuantitiesCache.Add(id, cpi);
            }

            // The same cached item is never listed twice, even when several sets or parent
            // fallbacks reach it.
            if (!quantities.Contains(cpi))
            {
                quantities.Add(cpi);
            }
        }

        private static void AddQuantityPSet_ifc2x3(Xbim.Ifc2x3.Interfaces.IIfcElementQuantity pSet, List<CPropertyItem> quantities, IPersistEntity entity, string objectName, string modelId, string modelname, string assemblycode)
        {
            // Uses the model's first unit assignment. If the model has none, the whole quantity
            // set is skipped, not just its units.
            var units = entity.Model.Instances.OfType<Xbim.Ifc2x3.Interfaces.IIfcUnitAssignment>().FirstOrDefault();
            if (pSet == null || units == null) return;

            // Only physical simple quantities are read. Other quantity kinds in the set are
            // ignored.
            foreach (var item in pSet.Quantities.OfType<Xbim.Ifc2x3.Interfaces.IIfcPhysicalSimpleQuantity>())
            {
                AddQuantity(pSet.Name, item.Name, item.EntityLabel, entity, quantities, objectName, modelId, modelname, assemblycode, (pi =>
                {
                    GetValueString_ifc2x3(item, units, ref pi);
                }));
            }
        }

        private static void AddQuantityPSet_ifc4(Xbim.Ifc4.Interfaces.IIfcElementQuantity pSet, List<CPropertyItem> quantities, 
            IPersistEntity entity, string objectName, string modelId, string modelname, string assemblycode)
        {
            var units = entity.Model.Instances.OfType<Xbim.Ifc4.Interfaces.IIfcUnitAssignment>().FirstOrDefault();
            if (pSet == null || units == null) return;

            foreach (var item in pSet.Quantities.OfType<Xbim.Ifc4.Interfaces.IIfcPhysicalSimpleQuantity>())
            {
                AddQuantity(pSet.Name, item.Name, item.EntityLabel, entity, quantities, objectName, modelId, modelname, assemblycode, (pi=>
                {
                    GetValueString_ifc4(item, units, ref pi);
                }));
            }
        }


        /// <summary>
        /// Adds every single value that has a value. Then, for each complex property, it adds its
        /// single values grouped as "Set / Complex", for example "Dims / Frame".
        /// </summary>
        private static void AddPropertySet_ifc2x3(Xbim.Ifc2x3.Interfaces.IIfcPropertySet pSet, List<CPropertyItem> properties, 
            IPersistEntity entity, string objectName, string modelId, string modelname, string assemblycode)
        {
            if (pSet == null) return;

            foreach (var item in pSet.HasProperties.OfType<Xbim.Ifc2x3.Interfaces.IIfcPropertySingleValue>().Where(i => i.NominalValue != null))
            {
                AddProperty_ifc2x3(item, pSet.Name, properties, entity, objectName, modelId, modelname, assemblycode);
            }

            foreach (var item in pSet.HasProperties.OfType<Xbim.Ifc2x3.Interfaces.IIfcComplexProperty>())
            {
                foreach (var ip in item.HasProperties.OfType<Xbim.Ifc2x3.Interfaces.IIfcPropertySingleValue>().Where(c => c.NominalValue != null))
                {
                    AddProperty_ifc2x3(ip, pSet.Name + " / " + item.Name, properties, entity, objectName, modelId, modelname, assemblycode);
                }
            }
        }

        /// <summary>
        /// Same walk as the IFC2x3 version, using IFC4 interfaces.
        /// </summary>
        private static void AddPropertySet_ifc4(Xbim.Ifc4.Interfaces.IIfcPropertySet pSet, List<CPropertyItem> properties, 
            IPersistEntity entity, string objectName, string modelId, string modelname, string assemblycode)
        {
            if (pSet == null) return;

            foreach (var item in pSet.HasProperties.OfType<IIfcPropertySingleValue>().Where(i => i.NominalValue != null))
            {
                AddProperty_ifc4(item, pSet.Name, properties, entity, objectName, modelId, modelname, assemblycode);
            }

            foreach (var item in pSet.HasProperties.OfType<IIfcComplexProperty>())
            {
                foreach (var ip in item.HasProperties.OfType<IIfcPropertySingleValue>().Where(c => c.NominalValue != null))
                {
                    AddProperty_ifc4(ip, pSet.Name + " / " + item.Name, properties, entity, objectName, modelId, modelname, assemblycode);
                }
            }
        }

        private static void AddProperty_ifc2x3(
            Xbim.Ifc2x3.Interfaces.IIfcPropertySingleValue item, string groupName,
            List<CPropertyItem> properties, IPersistEntity entity, string objectName, string modelId, string modelname, string assemblycode)
        {

            // The cache is checked and read outside the lock, and only the insert is locked. The
            // first set that supplies this name for the entity fixes the item's set name, value
            // and type.
            CPropertyItem dpi;
            var id = Variables.GenerateQuantitieId(entity.EntityLabel, item.Name, modelId);
            var val = item.NominalValue;
            if (Variables.QuantitiesCache.ContainsKey(id))
            {
                dpi = Variables.QuantitiesCache[id];
            }
            else
            {
                dpi = new CPropertyItem{ PropertySetName = groupName, IfcLabel = item.EntityLabel, Name = item.Name, Value = val.ToString() , Entity = entity, IsEnabled = false, EntityName = objectName, AssemblyCode = assemblycode, ModelId = modelId, FromModel = modelname };
                // TipoValor holds the name of the value's underlying CLR type. Names such as
                // "Double", or names starting with "Int", are what the property tabs format as
                // numbers.
                dpi.TipoValor = ((Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue)item).NominalValue.UnderlyingSystemType.Name;
                if (((Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue)item).Unit != null)
                {
                    // The unit is cast to the IFC4 unit interface and its FullName is used.
                    // Without a unit, Units stays unset.
                    dpi.Units = ((Xbim.Ifc4.Interfaces.IIfcUnit)((Xbim.Ifc2x3.PropertyResource.IfcPropertySingleValue)item).Unit).FullName;
                }

                lock (Variables.QuantitiesCache) Variables.QuantitiesCache.Add(id, dpi);
            }
            if (!properties.Contains(dpi))
            {
                properties.Add(dpi);
            }
        }

        private static void AddProperty_ifc4(
            Xbim.Ifc4.Interfaces.IIfcPropertySingleValue item, string groupName,
            List<CPropertyItem> properties, IPersistEntity entity, string objectName, string modelId, string modelname, string assemblycode)
        {

            CPropertyItem dpi;
            var id = Variables.GenerateQuantitieId(entity.EntityLabel, item.Name, modelId);
            var val = item.NominalValue;
            if (Variables.QuantitiesCache.ContainsKey(id))
            {
                dpi = Variables.QuantitiesCache[id];
            }
            else
            {
                // Same construction as the IFC2x3 version. TipoValor again comes from the
                // underlying CLR type name.
                dpi = new CPropertyItem{ PropertySetName = groupName, IfcLabel = item.EntityLabel, Name = item.Name, Value = val.ToString(), Entity = entity, IsEnabled = false, EntityName = objectName, AssemblyCode = assemblycode, ModelId = modelId, FromModel = modelname };
                dpi.TipoValor = ((Xbim.Ifc4.PropertyResource.IfcPropertySingleValue)item).NominalValue.UnderlyingSystemType.Name;
                // Units are set only when the unit is an IFC4 SI unit. For any other unit kind
                // they are left null.
                dpi.Units = (item.Unit as Xbim.Ifc4.MeasureResource.IfcSIUnit)?.Symbol;

                lock (Variables.QuantitiesCache) Variables.QuantitiesCache.Add(id, dpi);
            }
            if (!properties.Contains(dpi))
            {
                properties.Add(dpi);
            }
        }


        //---------------------------------------------------------------
        private static string GetValueString_ifc2x3(Xbim.Ifc2x3.Interfaces.IIfcPhysicalSimpleQuantity quantity, 
            Xbim.Ifc2x3.Interfaces.IIfcUnitAssignment modelUnits, ref CPropertyItem propertyItem)
        {
            // Writes Value, Units and TipoValor into propertyItem and returns "value unit" for
            // display. A null quantity leaves propertyItem untouched and returns an empty string.
            if (quantity == null) return "";

            string value = null;

            var units = quantity.Unit;
            // Starts with "No Unit". A unit on the quantity replaces it; otherwise the branches
            // below look up the model's default unit for that kind.
            string u = "No Unit";

            if (units != null)
            {
                u = ((Xbim.Ifc4.Interfaces.IIfcUnit)units).FullName;
            }

            // Each kind sets TipoValor and its value string. Length, area, weight and volume are
            // "Double", time is "DateTime", and count is "Int".
            if (quantity is Xbim.Ifc2x3.Interfaces.IIfcQuantityLength length)
            {
                value = length.LengthValue.ToString();
                propertyItem.TipoValor = "Double";
                if (quantity.Unit == null)
                {
                    // The fallback returns null when the model has no named unit of that type, and
                    // Units then ends up null.
                    u = GetUnit_ifc2x3(modelUnits, Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT);
                }
            }
            if (quantity is Xbim.Ifc2x3.Interfaces.IIfcQuantityArea area)
            {
                value = area.AreaValue.ToString();
                propertyItem.TipoValor = "Double";
                if (quantity.Unit == null)
                {
                    u = GetUnit_ifc2x3(modelUnits, Xbim.Ifc4.Interfaces.IfcUnitEnum.AREAUNIT);
                }
            }
            if (quantity is Xbim.Ifc2x3.Interfaces.IIfcQuantityWeight weight)
            {
                value = weight.WeightValue.ToString();
                propertyItem.TipoValor = "Double";
                if (quantity.Unit == null)
                {
                    u = GetUnit_ifc2x3(modelUnits, Xbim.Ifc4.Interfaces.IfcUnitEnum.MASSUNIT);
                }
            }
            if (quantity is Xbim.Ifc2x3.Interfaces.IIfcQuantityTime time)
            {
                value = time.TimeValue.ToString();
                propertyItem.TipoValor = "DateTime";
                if (quantity.Unit == null)
                {
                    u = GetUnit_ifc2x3(modelUnits, Xbim.Ifc4.Interfaces.IfcUnitEnum.TIMEUNIT);
                }
            }
            if (quantity is Xbim.Ifc2x3.Interfaces.IIfcQuantityVolume volume)
            {
                value = volume.VolumeValue.ToString();
                propertyItem.TipoValor = "Double";
                if (quantity.Unit == null)
                {
                    u = GetUnit_ifc2x3(modelUnits, Xbim.Ifc4.Interfaces.IfcUnitEnum.VOLUMEUNIT);
                }
            }
            // A count keeps "No Unit" or the quantity's own unit, because no default unit is
            // looked up for counts.
            if (quantity is Xbim.Ifc2x3.Interfaces.IIfcQuantityCount count)
            {
                propertyItem.TipoValor = "Int";
                value = count.CountValue.ToString();
                // there are no units for counts
            }

            // Assigned even when no kind matched. Value is then null, and Units stays "No Unit" or
            // the quantity's FullName.
            propertyItem.Value = value;
            propertyItem.Units = u;

            // Example: a length of 2.5 with model length symbol "m" sets Value "2.5" and Units
            // "m", and returns "2.5 m".
            if (string.IsNullOrWhiteSpace(value)) return "";

            if (!string.IsNullOrWhiteSpace(u))
            {
                return value + " " + u;
            }
            return value;
        }

        private static string GetValueString_ifc4(Xbim.Ifc4.Interfaces.IIfcPhysicalSimpleQuantity quantity,
            Xbim.Ifc4.Interfaces.IIfcUnitAssignment modelUnits, ref CPropertyItem propertyItem)
        {
            // Same logic as the IFC2x3 version, using IFC4 quantity interfaces. The quantity's own
            // unit FullName is read without a cast.
            if (quantity == null) return "";

            string value = null;
            var units = quantity.Unit;
            string u = "No Unit";
            if (units != null)
            {
                u = units.FullName;
            }

            if (quantity is Xbim.Ifc4.Interfaces.IIfcQuantityLength length)
            {
                value = length.LengthValue.ToString();
                propertyItem.TipoValor = "Double";
                if (quantity.Unit == null)
                {
                    u = GetUnit_ifc4(modelUnits, Xbim.Ifc4.Interfaces.IfcUnitEnum.LENGTHUNIT);
                }
            }
            if (quantity is Xbim.Ifc4.Interfaces.IIfcQuantityArea area)
            {
                value = area.AreaValue.ToString();
                propertyItem.TipoValor = "Double";
                if (quantity.Unit == null)
                {
                    u = GetUnit_ifc4(modelUnits, Xbim.Ifc4.Interfaces.IfcUnitEnum.AREAUNIT);
                }
            }
            if (quantity is Xbim.Ifc4.Interfaces.IIfcQuantityWeight weight)
            {
                value = weight.WeightValue.ToString();
                propertyItem.TipoValor = "Double";
                if (quantity.Unit == null)
                {
                    u = GetUnit_ifc4(modelUnits, Xbim.Ifc4.Interfaces.IfcUnitEnum.MASSUNIT);
                }
            }
            if (quantity is Xbim.Ifc4.Interfaces.IIfcQuantityTime time)
            {
                value = time.TimeValue.ToString();
                propertyItem.TipoValor = "DateTime";
                if (quantity.Unit == null)
                {
                    u = GetUnit_ifc4(modelUnits, Xbim.Ifc4.Interfaces.IfcUnitEnum.TIMEUNIT);
                }
            }
            if (quantity is Xbim.Ifc4.Interfaces.IIfcQuantityVolume volume)
            {
                value = volume.VolumeValue.ToString();
                propertyItem.TipoValor = "Double";
                if (quantity.Unit == null)
                {
                    u = GetUnit_ifc4(modelUnits, Xbim.Ifc4.Interfaces.IfcUnitEnum.VOLUMEUNIT);
                }
            }
            if (quantity is Xbim.Ifc4.Interfaces.IIfcQuantityCount count)
            {
                propertyItem.TipoValor = "Int";
                value = count.CountValue.ToString();
                // there are no units for counts
            }

            propertyItem.Value = value;
            propertyItem.Units = u;

            if (string.IsNullOrWhiteSpace(value)) return "";

            if (!string.IsNullOrWhiteSpace(u))
            {
                return value + " " + u;
            }
            return value;
        }




        /// <summary>
        /// Finds the first named unit whose type name equals the requested IFC4 enum name. The
        /// names are compared as strings because the IFC2x3 and IFC4 enums are different types. The
        /// cast to the IFC4 named unit gives access to Symbol; null results propagate.
        /// </summary>
        private static string GetUnit_ifc2x3(Xbim.Ifc2x3.Interfaces.IIfcUnitAssignment units, Xbim.Ifc4.Interfaces.IfcUnitEnum type)
        {
            var unit = units?.Units.OfType<Xbim.Ifc2x3.Interfaces.IIfcNamedUnit>()
                .FirstOrDefault(u => u.UnitType.ToString() == type.ToString());
            return (unit as Xbim.Ifc4.Interfaces.IIfcNamedUnit)?.Symbol;
        }

        /// <summary>
        /// Returns the symbol of the first named unit of the requested type, or null when there is
        /// no assignment or no unit of that type.
        /// </summary>
        private static string GetUnit_ifc4(Xbim.Ifc4.Interfaces.IIfcUnitAssignment units, Xbim.Ifc4.Interfaces.IfcUnitEnum type)
        {
            var unit = units?.Units.OfType<Xbim.Ifc4.Interfaces.IIfcNamedUnit>()
                .FirstOrDefault(u => u.UnitType.ToString() == type.ToString());
            return unit?.Symbol;
        }

        //----------------------------------------------------------
        public void ClearObjects()
        {
            // Empties the tree through SetObjects, which also resets the quantity cache, and
            // deselects the model combo.
            SetObjects(new List<BimObject>());
            cb_models.SelectedValue = null;
        }
        //----------------------------------------------------------
        public void SetObjects(List<BimObject> BimObjects)
        {
            // The cache is replaced before the new tree is bound, so items built from the previous
            // model's entities are not reused.
            Variables.QuantitiesCache = new Dictionary<string, CPropertyItem>();
            //Detach behavior
            itemsBehavior.Detach();

            //Set project as root item
            treeGrid.DataContext = BimObjects;
            // The behavior is detached before the DataContext changes and reattached after, then
            // the grid is repopulated from the new list.
            itemsBehavior.Attach(this.treeGrid);

            //Populate the grid and select project
            treeGrid.Populate();

            // The list is stored after population. The DrawingControl_* methods use this field to
            // find entities.
            this.BimObjects = BimObjects;
        }
        //----------------------------------------------------------
        public void DrawingControl_SelectedEntityChanged(IPersistEntity entity, bool Add)
        {
            // Mirrors a selection made in the 3D view. Add true extends the tree selection; false
            // replaces it and scrolls to the node. Ancestors collapsed along the path are
            // expanded.
            if (treeGrid.InternalGrid == null)
            {
                return;
            }

            // A null entity clears the selection and tabs. FindBimObject then returns true at once
            // without pushing anything, so the empty path ends the method below.
            if (entity == null)
            {
                treeGrid.SelectedNodes.Clear();
                if (tc_properties.Items.Count > 0)
                {
                    tc_properties.Items.Clear();
                }
            }

            // Nothing happens when the entity is already the primary selected node. This avoids
            // reselecting it and rebuilding the tabs.
            if (treeGrid.InternalGrid == null || BimObjects == null || (treeGrid.SelectedNode != null && ((BimObject)((GridTreeNode)treeGrid.SelectedNode).Item).xBimModelView.Entity == entity))
            {
                return;
            }

            //Obtener el bimobject que represente a la entidad
            Stack<BimObject> path = new Stack<BimObject>();
            // Searches the roots in order and stops at the first hit. The stack then holds the
            // path with the root on top.
            for (int i = 0; i < BimObjects.Count; i++)
            {
                if (FindBimObject(entity, BimObjects[i], path)) break;
            }

            if (path.Count == 0)
            {
                return;
            }

            // Walks one level at a time: queue the siblings, find the path element, expand it and
            // continue with its children. index counts the visible rows above the target.
            GridTreeNode nodetemp = null, tempo;
            Queue<GridTreeNode> cola = new Queue<GridTreeNode>();
            foreach (GridTreeNode nodo in treeGrid.InternalGrid.RootNodes)
            {
                cola.Enqueue(nodo);
            }


            BimObject bimObjectTemp = path.Pop();
            int index = 0;
            while (cola.Count > 0 && nodetemp == null)
            {
                tempo = cola.Dequeue();
                if ((BimObject)tempo.Item == bimObjectTemp)
                {
                    if (path.Count == 0)
                    {
                        nodetemp = tempo;
                    }
                    else
                    {
                        if (!tempo.Expanded) treeGrid.ExpandNode(tempo);

                        bimObjectTemp = path.Pop();
                        cola.Clear();
                        foreach (GridTreeNode n in tempo.ChildNodes)
                        {
                            cola.Enqueue(n);
                        }

                        index++;
                    }
                }
                else
                {
                    // A non-matching sibling adds its visible row count. Example: roots A
                    // (collapsed) and B (expanded, children b1 and b2, both collapsed), target b2.
                    // A adds 1, B adds 1, b1 adds 1, so index = 3.
                    index += CountLevelSize(tempo);
                }
            }

            // nodetemp stays null when the walk does not reach the target. That null is then
            // passed to Add or assigned as SelectedNode.
            if (Add)
            {
                treeGrid.SelectedNodes.Add(nodetemp);
            }
            else
            {
                treeGrid.SelectedNodes.Clear();
                treeGrid.SelectedNode = nodetemp;
                // Scrolls to row index + 1 in the internal grid, using the count of rows above the
                // node.
                treeGrid.InternalGrid.ScrollInView(new RowColumnIndex(index + 1, 0));
            }
        }

        /// <summary>
        /// Removes an entity's node from the tree selection. It uses the same path search and row
        /// walk as DrawingControl_SelectedEntityChanged, so collapsed ancestors of that node end up
        /// expanded.
        /// </summary>
        public void DrawingControl_RemoveEntity(IPersistEntity entity)
        {
            if (treeGrid.InternalGrid == null || BimObjects == null)
            {
                return;
            }

            //Obtener el bimobject que represente a la entidad
            Stack<BimObject> path = new Stack<BimObject>();
            for (int i = 0; i < BimObjects.Count; i++)
            {
                if (FindBimObject(entity, BimObjects[i], path)) break;
            }

            if (path.Count == 0)
            {
                return;
            }

            GridTreeNode nodetemp = null, tempo;
            Queue<GridTreeNode> cola = new Queue<GridTreeNode>();
            foreach (GridTreeNode nodo in treeGrid.InternalGrid.RootNodes)
            {
                cola.Enqueue(nodo);
            }


            BimObject bimObjectTemp = path.Pop();
            int index = 0;
            while (cola.Count > 0 && nodetemp == null)
            {
                tempo = cola.Dequeue();
                if ((BimObject)tempo.Item == bimObjectTemp)
                {
                    if (path.Count == 0)
                    {
                        nodetemp = tempo;
                    }
                    else
                    {
                        if (!tempo.Expanded) treeGrid.ExpandNode(tempo);

                        bimObjectTemp = path.Pop();
                        cola.Clear();
                        foreach (GridTreeNode n in tempo.ChildNodes)
                        {
                            cola.Enqueue(n);
                        }

                        index++;
                    }
                }
                else
                {
                    index += CountLevelSize(tempo);
                }
            }

            treeGrid.SelectedNodes.Remove(nodetemp);

            // When the removed node was the primary selection, the last remaining selected node
            // becomes primary, or none when the selection is now empty.
            if (treeGrid.SelectedNode == nodetemp)
            {
                if (treeGrid.SelectedNodes.Count > 0)
                {
                    treeGrid.SelectedNode = treeGrid.SelectedNodes[treeGrid.SelectedNodes.Count - 1];
                }
                else
                    treeGrid.SelectedNode = null;
            }
        }

        /// <summary>
        /// Depth-first search by GlobalId. On success the match is pushed first and each ancestor
        /// as the recursion unwinds, so Pop returns the root first.
        /// </summary>
        public bool FindBimObject(IPersistEntity entity, BimObject bimObject, Stack<BimObject> path)
        {
            // A null entity returns true without pushing, which callers see as a found but empty
            // path.
            if (entity == null) return true;

            string version = entity.Model.SchemaVersion.ToString();
            // The object's GlobalId is compared with the entity's, cast to the schema's own
            // GlobalId and IfcRoot types. Other schemas never match.
            if (version == "Ifc2X3" && (Xbim.Ifc2x3.UtilityResource.IfcGloballyUniqueId)bimObject.GlobalId == ((Xbim.Ifc2x3.Kernel.IfcRoot)entity)?.GlobalId ||
                version == "Ifc4" && (Xbim.Ifc4.UtilityResource.IfcGloballyUniqueId)bimObject.GlobalId == ((Xbim.Ifc4.Kernel.IfcRoot)entity)?.GlobalId)
            {
                path.Push(bimObject);
                return true;
            }

            bool Found = false;
            for (int i = 0; i < bimObject.Childrens.Count && !Found; i++)
            {
                Found = FindBimObject(entity, bimObject.Childrens[i], path);
                // The loop stops at the first child subtree that contains the entity, so later
                // siblings are not searched.
                if (Found) path.Push(bimObject);
            }

            return Found;
        }

        /// <summary>
        /// Counts the rows a node occupies in the grid. A collapsed node is 1; an expanded node is
        /// 1 plus the counts of its children. Example: expanded node with one collapsed child and
        /// one expanded child holding two collapsed nodes = 1 + 1 + 3 = 5.
        /// </summary>
        public int CountLevelSize(GridTreeNode node)
        {
            if (!node.Expanded) return 1;
            int x = 1;
            for (int i = 0; i < node.ChildNodes.Count; i++)
            {
                x += CountLevelSize(node.ChildNodes[i]);
            }
            return x;
        }

        /// <summary>
        /// Collects properties from the selected tree objects, shows a per-activity summary of new
        /// and updated elements, and raises QuantityAssigned only when the user answers Yes.
        /// </summary>
        private void MenuItem_AssingQuantity(object sender, RoutedEventArgs e)
        {
            // Does nothing while the 4D playback flag is set.
            if (Variables.IFC_Play4D)
            {
                return;
            }

            // Assignment is allowed only to a final activity. Other activities get the chapter
            // error message.
            if (ActivitySelected.IsFinal == false)
            {
                MessageBox.Show(Lanravio.Properties.Resources.IFC_Error_Assign_To_Chapter, Lanravio.Properties.Resources.IFC_Error_Assign_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                return;
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            
            //Cargar las propiedades.
            List<BimObject> objects = new List<BimObject>();
            List<CPropertyItem> properties = new List<CPropertyItem>();
            
            // Every selected node must have a parent whose GlobalId is set and different from its
            // own. One invalid node shows an error and cancels the whole assignment, including
            // properties already collected.
            for (int i = 0; i < treeGrid.SelectedNodes.Count; i++)
            {
                BimObject Father = (BimObject)treeGrid.SelectedNodes[i].ParentNode?.Item;
                BimObject bimObject = (BimObject)treeGrid.SelectedNodes[i].Item;
                if (Father == null || Father.GlobalId==null || Father.GlobalId == bimObject.GlobalId)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.IFC_Error_Assign_Entity_1 + bimObject.xBimModelView.Name + Lanravio.Properties.Resources.IFC_Error_Assign_Entity_2, Lanravio.Properties.Resources.IFC_Error_Assign_Cap, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                    return;
                }
                // Appends to the shared lists, so properties reached from several selected objects
                // appear once, because LoadQuantities skips items already present.
                AddProperties(bimObject, properties, objects, Project);
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
            if (objects.Count > 0)
            {
                int cont = 0;
                string mensaje = Lanravio.Properties.Resources.QA_Quantity_property_assignment_preliminary_results + ":";
                // Only final activities among Variables.SelectedactivitiesNodes are summarised,
                // each with its Id.
                foreach (Activity d in Variables.SelectedactivitiesNodes.Where(x => x.IsFinal == true))
                {                                                                                               
                    // Counts this activity's quantities whose GlobalId matches a selected object.
                    // Example: 5 selected objects, 2 already assigned → "new 3", "updates 2".
                    cont = d.Quantities.Count(p1 => objects.Any(p2 => p2.GlobalId == p1.GlobalId));              
                    mensaje += "\n• " + d.Id;
                    mensaje += "\n    • " + Lanravio.Properties.Resources.QA_New_Elements + ":\t" + (objects.Count() - cont).ToString("D0") + " " + Lanravio.Properties.Resources.QA_BIM_elements + ".";
                    mensaje += "\n    • " + Lanravio.Properties.Resources.QA_Updates + ":\t\t" + cont.ToString("D0") + " " + Lanravio.Properties.Resources.QA_Properties + ".";
                }
                mensaje += "\n\n" + Lanravio.Properties.Resources.Dialog_Do_you_Want_to_continue;
                if (MessageBox.Show(mensaje, Lanravio.Properties.Resources.QA_Quantity_property_assignment_preliminary_results, MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.No)
                {
                    return;
                }

                // The flag passed is always true from this menu.
                QuantityAssigned(properties, objects, true);

            }
        }

        /// <summary>
        /// Adds bimObject to objects and appends its properties. The object's ModelId must match a
        /// model in Project.IFCModels, or First throws.
        /// </summary>
        public static void AddProperties(BimObject bimObject, List<CPropertyItem> properties, List<BimObject> objects, Proyect Project)
        {
            objects.Add(bimObject);
            int temp_i = properties.Count;
            string modelID = bimObject.ModelId;
            string modelname = Project.IFCModels.First(x => x.Id == modelID).Name;
            LoadQuantities(bimObject.xBimModelView.Entity, properties, bimObject.Level, modelID, modelname, bimObject.AssemblyCode_Con_Marca, bimObject);
            // QuantityCount is the number of entries this call appended. Example: the list grows
            // from 10 to 14, giving 4. Items already listed by an earlier object are not counted
            // again.
            bimObject.QuantityCount = properties.Count - temp_i;
        }

        /// <summary>
        /// Handles the visibility check box inside a tree cell. The BimObject is read from the cell
        /// wrapper's bound value.
        /// </summary>
        private void VisivilityCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            var sender_cb = (CheckBox)sender;
            var cellwrapp = (Syncfusion.Windows.Controls.Grid.GridCellBoundWrapper)sender_cb.DataContext;
            BimObject bo = (BimObject)cellwrapp.CellBoundValue;
            // An unset check box counts as unchecked.
            bo.Visible = sender_cb.IsChecked.GetValueOrDefault();
            if (bo.Visible != null)
            {
                List<BimObject> updated = new List<BimObject>();

                // Runs the update, event, cell refresh and selection reset on the dispatcher
                // thread, in that order.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    UpdateVisibility(bo, updated);
                    EntityVisibilityChanged(updated);
                    this.treeGrid.InternalGrid.InvalidateCells();
                    SelectedObject(null);
                });
            }
        }

        /// <summary>
        /// Copies the object's Hidden value to every descendant, depth first, and collects the
        /// object and all descendants into updated when that list is given.
        /// </summary>
        private void UpdateVisibility(BimObject bimObject, List<BimObject> updated)
        {
            updated?.Add(bimObject);
            for (int i = 0; i < bimObject.Childrens.Count; i++)
            {
                bimObject.Childrens[i].Hidden = bimObject.Hidden;
                UpdateVisibility(bimObject.Childrens[i], updated);
            }
            return;
        }

        //-------------------------------------------------------------------------//
        private void LoadIFCModel(object sender, RoutedEventArgs e)
        {
            // While a model is being processed, the click only plays a sound.
            if (Variables.IsProcessing_IFC)
            {
                SystemSounds.Asterisk.Play();
                return;
            }
            // The wizard flag is cleared before loading, so this load is not treated as part of
            // project creation.
            Variables.Create_Proyect_From_Wizard = false;

            if (cb_models.SelectedValue != null && Variables.IFC_Play4D == false)
            {
                // Loads only when a model is chosen and 4D playback is off. The chosen model
                // becomes the project's current model.
                Project.IFCModel = (IFCModel)cb_models.SelectedValue;
                LoadIFC();
            }
        }

        /// <summary>
        /// Loads Project.IFCModel according to its link type. Local models are raised directly.
        /// Remote models first need a valid session and may be re-downloaded. In both cases every
        /// activity's cached mesh is then discarded and IsProcessing_IFC is cleared.
        /// </summary>
        private void LoadIFC()
        {
            if ( Project.IFCModel.LinkType == IFCModel.LinkTypes.Local)
            {
                // Cargar el modelo de forma local.
                Application.Current.Dispatcher.Invoke(() => {
                    // The project's store is cleared before LoadModel is raised, at Render
                    // priority on the dispatcher.
                    Project.IFCStore = null;
                    LoadModel(Project.IFCModel);
                }, System.Windows.Threading.DispatcherPriority.Render);

                if (Project.IFCModel != null)
                {
                    Application.Current.Dispatcher.Invoke(() => { textBoxcurrentmodel.Text = Project.IFCModel.Name.ToString(); }, System.Windows.Threading.DispatcherPriority.Render);
                }
            }
            else if (Project.IFCModel.LinkType == IFCModel.LinkTypes.BimServerRest)
            {
                // Cargar el modelo remoto.
                if (BIMSCRestAPI.Instance.IsSessionValid() == false)
                {
                    //Reiniciar la sesión.
                    BIMServerCenterRest NewDialog = new BIMServerCenterRest(BIMServerCenterRest.Option.Login, null);
                    // Shows the login dialog when the session is not valid. The session is checked
                    // again right after.
                    NewDialog.ShowDialog();
                    NewDialog.Close();
                }

                if (BIMSCRestAPI.Instance.IsSessionValid())
                {
                    // CheckFile gives the server date of the linked file, or null. With null an
                    // error is shown, and the method still goes on to raise LoadModel.
                    DateTime? aux = BIMSCRestAPI.Instance.CheckFile(Project.IFCModel.LinkId);
                    if (!aux.HasValue)
                    {
                        MessageBox.Show("The model: [" + Project.IFCModel.Name + "] isn´t available." +
                            "\nVerify that you are allowed to collaborate on the project.", "Model Error",
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        // The local copy is refreshed when the server copy is newer than the
                        // stored date or the local file does not exist.
                        if ((Project.IFCModel.ServerUpdateDate < aux) || !File.Exists(Project.IFCModel.File))
                        {
                            BIMSCRestAPI.Instance.UpdateModelReference(Project.IFCModel);
                        }
                    }

                    Application.Current.Dispatcher.Invoke(() => {
                        LoadModel(Project.IFCModel);
                    }, System.Windows.Threading.DispatcherPriority.Render);

                    if (Project.IFCModel != null)
                    {
                        textBoxcurrentmodel.Text = Project.IFCModel.Name.ToString();
                    }
                }
                else
                {
                    MessageBox.Show("You must first log into your BimServer account.", "Model Error",
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }

            // Each activity's cached mesh is cleared after the load request, including when the
            // remote login failed.
            foreach (var item in Project.AllActivites)
            {
                item.wpfmesh = null;
            }

            Variables.IsProcessing_IFC = false;
        }

        //-------------------------------------------------------------------------//
        private void RemoveIFCModel(object sender, RoutedEventArgs e)
        {
            // While a model is being processed, the click only plays a sound and changes nothing.
            if (Variables.IsProcessing_IFC)
            {
                SystemSounds.Asterisk.Play();
                return;
            }

            IFCModel IFC = cb_models.SelectedItem as IFCModel;
            if (IFC != null && Project != null && Variables.IFC_Play4D == false)
            {
                // Federated models cannot be removed here. The method returns before the combo is
                // refreshed.
                if (IFC.IsFederated)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.IFC_Error_Remove_Federation_Txt , Lanravio.Properties.Resources.IFC_Error_Remove_Federation_Cap,
                            MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                if (MessageBox.Show(Lanravio.Properties.Resources.The_model + ": " + IFC.Name + " " + Lanravio.Properties.Resources.will_be_deleted__Do_you_want_to_continue_,
                    Lanravio.Properties.Resources.Delete_Confirmation, 
                     MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    RemoveModel(IFC);
                }
            }

            // Resetting ItemsSource to null and then to a new sorted sequence rebuilds the combo's
            // items. This also runs when nothing was removed.
            this.textBoxcurrentmodel.Text = "";
            cb_models.ItemsSource = null;
            cb_models.ItemsSource = Project.IFCModels.OrderBy(x => x.Name);
            cb_models.SelectedValue = Project.IFCModel;
        }

        /// <summary>
        /// Opens the properties dialog for the chosen model. Afterwards it reloads either the
        /// federation, when the model's federation membership changed, or the edited model, when
        /// the dialog requests it.
        /// </summary>
        private void EditModel(object sender, RoutedEventArgs e)
        {
            IFCModel IFC = cb_models.SelectedItem as IFCModel;

            if (Variables.IsProcessing_IFC || IFC == null || Variables.IFC_Play4D == true)
            {
                SystemSounds.Asterisk.Play();
                return;
            }

            // Membership is captured before the dialog so the value after the dialog can be
            // compared with it.
            bool inFederation = IFC.InFederattion;

            if (((IFCModel)cb_models.SelectedValue).IsFederated)
            {
                SystemSounds.Asterisk.Play();
                MessageBox.Show(Lanravio.Properties.Resources.The_federated_model_cannot_be_edited_, Lanravio.Properties.Resources.Federated_model_, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            IFCProperties ventana = new IFCProperties(IFC, Project);
            ventana.rb_inFederation.IsChecked = IFC.InFederattion;
            ventana.ShowDialog();

            // terminados los cambios restauramos estas variable a false.
            Variables.Create_Proyect_From_Wizard = false;
            Variables.Assign_BIM_Elements_By_Id = false;
            Variables.OrganizeByLevels = false;
            Variables.OrganizeBySubActivities = false;
            Variables.OrganizeByActivityLevels = false;
            Variables.AddMarkToACode = false;

            // Rebuilds and reloads the federation only when the current model is federated and the
            // edited model's membership changed.
            if (Project.IFCModel != null && Project.IFCModel.IsFederated && inFederation != IFC.InFederattion)
            {
                Project.UpdateFederation(true);
                LoadModel(Project.IFCModel);

                cb_models.ItemsSource = null;
                cb_models.ItemsSource = Project.IFCModels.OrderBy(x => x.Name);
                cb_models.SelectedValue = Project.IFCModel;
            }
            else if (ventana.RequireReload)
            {  
                // The edited model becomes the current model before it is loaded.
                Project.IFCModel = IFC;
                this.LoadModel(IFC);

                cb_models.ItemsSource = null;
                cb_models.ItemsSource = Project.IFCModels.OrderBy(x => x.Name);
                cb_models.SelectedValue = IFC;
            }
        }

        /// <summary>
        /// Opens the federation dialog owned by the main window. On a positive result it discards
        /// activity meshes, rebuilds the federation, and reloads the current model when that model
        /// is federated.
        /// </summary>
        private void ManageFederation(object sender, RoutedEventArgs e)
        {
            ManageFederation ventana = new ManageFederation(Project)
            {
                Owner = Application.Current.MainWindow,
            };

            ventana.ShowDialog();
            if (ventana.Result)
            {
                foreach (var item in Project.AllActivites)
                {
                    item.wpfmesh = null;
                }

                Project.UpdateFederation(true);

                if (Project.IFCModel != null && Project.IFCModel.IsFederated)
                {
                    this.LoadModel(Project.IFCModel);
                }
            }

        }

        /// <summary>
        /// Builds an unassigned item that stands for a whole tree node. Both Name and EntityName
        /// take the node's Level, and the item carries the node's entity, label and assembly code.
        /// </summary>
        public static CPropertyItem CreateCPropertyItem(BimObject Nodo, string modelId, string modelname)
        {
            return new CPropertyItem { Name = (Nodo.Level), IfcLabel = Nodo.xBimModelView.EntityLabel, Entity = Nodo.xBimModelView.Entity, IsEnabled = false, EntityName = Nodo.Level, AssemblyCode = Nodo.AssemblyCode_Con_Marca, ModelId = modelId, FromModel = modelname };
        }

        //----------------------------------------------------------
        public void AsignaObjetosConActividades(BimObject Nodo)
        {
            // Builds an activity code from the node's assembly code, optionally adding the block
            // mark, and looks it up in Variables.ActivityIndex. On a match it either assigns the
            // node as one block and stops, or descends into the children.
            string ACode = Nodo.AssemblyCode_Con_Marca;

            if (!string.IsNullOrEmpty(ACode))
            {
                bool auto = Variables.IFC_AutoACodes_Positional;
                bool add_MarcaBloque = Variables.IFC_Add_ACodeMarcaBloque;
                bool add_MarcaBloque_Activity = Variables.IFC_ACodeMarcaBloqueAsActivity;
                // Codes that start with "IFC_Class" and contain ".Type" are split on dots.
                // Positional mode uses Proyect.Acode_Schema_transform. Otherwise the code is split
                // on the configured separator characters.
                bool ifc_schema = ACode.StartsWith("IFC_Class") && ACode.Contains(".Type");

                string symbol = Variables.IFC_ACodeSeparator.ToString();
                string type = Nodo.BimClassificationReference?.SystemCode ?? "";

                string[] split = ifc_schema ? ACode.Split('.') : auto ? Proyect.Acode_Schema_transform(ACode) : (ACode.Split(Variables.IFC_ACodeSeparator.ToCharArray()));

                // The block mark is appended when it is configured as activity, otherwise
                // prepended. An empty mark is never added.
                if (add_MarcaBloque && Variables.IFC_ACodeMarcaBloque!="")
                {
                    var t = new string[1] { Variables.IFC_ACodeMarcaBloque };
                    split = add_MarcaBloque_Activity ? split.Concat(t).ToArray() : t.Concat(split).ToArray();
                }

               
                // The joining symbol is "." for IFC class codes, nothing in positional mode, and
                // the configured separator otherwise.
                string Itsymbol = ifc_schema ? "." : auto ? "" : symbol;

                var sb = new System.Text.StringBuilder();

                for (int i = 0; i <= split.Length -1; i++)
                {
                    if (auto && !ifc_schema) //Positional
                    { 
                        // In positional mode the pieces are glued together. A separator goes only
                        // before piece 1 when the mark was prepended and there are more than two
                        // pieces, or before the last piece when the mark was appended. Example:
                        // ["M","A","B"] with the mark prepended gives "M" + symbol + "AB".
                        if(add_MarcaBloque && (( !add_MarcaBloque_Activity && i == 1 && i < split.Length -1) || (add_MarcaBloque_Activity && i == split.Length - 1)))
                        {
                            sb.Append(symbol);
                        }          
                    }
                    else if (i>0)
                    {
                        // An empty last piece adds no separator. Example with separator "/":
                        // ["01","02",""] gives "01/02", not "01/02/".
                        if (i != split.Length - 1 || split[i] != "")
                        {
                            sb.Append(Itsymbol); // ifc_schema?".":normal_Symbol
                        }
                    }

                    sb.Append(split[i]);                   
                }

                var finalAcode = sb.ToString();
                if (Variables.ActivityIndex.TryGetValue(finalAcode, out Activity Actividad))
                {
                    if (Actividad != null)
                    {
                        // Defaults to descending. Element assemblies that have a classification
                        // code use the answer remembered in DescendCriteria, asking once per code.
                        // Other nodes are assigned when all children share one assembly code. All
                        // is true for no children, so leaves are always assigned.
                        string AssignAssembly_or_Descend = "Descend";
                        if (type != "" && ((Xbim.Ifc.ViewModels.IfcProductModelView)Nodo.xBimModelView).Entity is Xbim.Ifc4.Interfaces.IIfcElementAssembly)
                        {
                           
                            if (!DescendCriteria.TryGetValue(type, out AssignAssembly_or_Descend))
                            {
                                IFCAssembliyImport ventana = new IFCAssembliyImport(type, Nodo.BimClassificationReference.Name, Nodo.Childrens.Count());
                                ventana.ShowDialog();
                                // A dialog answer of "Assembly" is stored as "Assign"; any other
                                // answer is stored as "Descend".
                                AssignAssembly_or_Descend = ventana.Response == "Assembly" ? "Assign" : "Descend";
                                DescendCriteria.Add(type, AssignAssembly_or_Descend);
                            }
                        } 
                        else if (Nodo.Childrens.All(x => x.AssemblyCode_Con_Marca == Nodo.Childrens.First().AssemblyCode_Con_Marca))
                        {
                            // Si todos lo hijos poseen la misma marca se asigna directamente hard
                            AssignAssembly_or_Descend = "Assign";
                        }
                        
                        if (AssignAssembly_or_Descend == "Assign")
                        {
                            // A node whose GlobalId the activity already has is not added again.
                            if (!Actividad.Quantities.Any(x=>x.GlobalId==Nodo.GlobalId))
                            {
                                CPropertyItem item = CreateCPropertyItem(Nodo, Project.IFCModel.Id ?? "", Project.IFCModel.Name);
                                Actividad.AddQuantity(item, false, true);
                            }    
                            return; // el resto no valen, por que se asigna como un bloque junto con el padre por lo tanto se sale de la función.
                        }
                    }
                }

            }

            // Reached when there is no code, no matching activity, or the node descends. Each
            // child is then handled the same way.
            foreach (var bimObject in Nodo.Childrens)
            {
                AsignaObjetosConActividades(bimObject);
            }
        }

        public void Limpiar_Estado_Variables_Subactividades()
        {
            // Empties the map from activity id to quantity GlobalIds and their level positions.
            act_GlobalID_Position.Clear();

        }
        /// <summary>
        /// Activity Id → (quantity GlobalId → rounded level position or null).
        /// Estado_Actual_Niveles seeds it, Establecer_Posiciones_a_Niveles updates existing
        /// entries, and Crear_Subactividades and Crear_Atividades_ByLevel read it.
        /// </summary>
        private Dictionary<string, Dictionary<string, double?>> act_GlobalID_Position = new Dictionary<string, Dictionary<string, double?>>();
        /// <summary>
        /// Last building storey met while walking the tree. It starts as an empty BimObject with no
        /// Level, so no elevation is found until a storey is visited.
        /// </summary>
        private BimObject NodoTemp = new BimObject();

        /// <summary>
        /// Seeds act_GlobalID_Position with each activity's current quantities and their present
        /// level. Each activity's cached mesh is cleared along the way.
        /// </summary>
        public void Estado_Actual_Niveles()
        {
            Limpiar_Estado_Variables_Subactividades();
            foreach (Activity frst in Project.AllActivites)    // recorrido por todas las actividades del Modelo
            {
                frst.wpfmesh = null;
                if (!act_GlobalID_Position.ContainsKey(frst.Id))
                {
                    act_GlobalID_Position.Add(frst.Id, new Dictionary<string, double?>()); // añade un nuevo item con clave el id de la actividad y un diccionario de guid de las quantis y el nivel del obteto.
                }
                // Only quantities whose PropertyItem.IsEnabled is false are recorded. If a
                // GlobalId appears twice, the first one is kept.
                foreach (PropertyItemAssignment quantityFrst in frst.Quantities.Where(x => !x.PropertyItem.IsEnabled))
                {
                    // si no esta desactivada
                    if (!act_GlobalID_Position[frst.Id].ContainsKey(quantityFrst.GlobalId))
                    {
                        //si no hemos insertado el valor del guid de la quanti
                        // Se establece el valor de la posicion del nivel.
                        double? nivel_temp = null;
                        // For repeated activities the level comes from the quantity's linked
                        // sub-activity. Otherwise it comes from the activity's own start level. It
                        // is null when neither exists.
                        if (frst.Repeats > 1)
                        {
                            if (quantityFrst.LinkedSubActivity != null) nivel_temp = quantityFrst.LinkedSubActivity.Fromlevel?.Position;
                        }
                        else
                        {
                            if (frst.Fromlevel != null) nivel_temp = frst.Fromlevel.Position;
                        }

                       
                        // Rounded to roundpos places so later equality tests on positions match.
                        // Example with roundpos 2: 3.0049 → 3.0.
                        if (nivel_temp != null) nivel_temp = Math.Round((double)nivel_temp, roundpos);
                        act_GlobalID_Position[frst.Id].Add(quantityFrst.GlobalId, nivel_temp); //se añade la quantity al diccionasrio con su nivel asocuado (null)
                    }
                }
            }
        }

        /// <summary>
        /// Walks the tree depth first. It remembers the last storey seen, and for each assignable
        /// node with a code writes the storey elevation into the existing entry for that code and
        /// GlobalId.
        /// </summary>
        public void Establecer_Posiciones_a_Niveles(BimObject Nodo)
        {
         
            // A node becomes the current storey only when its Level differs from the current one,
            // does not start with "ifc", and its entity is a building storey.
            if (NodoTemp.Level != Nodo.Level && !Nodo.Level.StartsWith("ifc", StringComparison.OrdinalIgnoreCase))
            {
                 if (Nodo.xBimModelView.Entity is IfcBuildingStorey ||  Nodo.xBimModelView.Entity is Xbim.Ifc4.ProductExtension.IfcBuildingStorey) NodoTemp = Nodo;
            }

            //para este elemento fisico conocemos el nivel, posicion y su acode
            string ACode_temp = Nodo.AssemblyCode_Con_Marca;
            // Nodes without a code are never assigned themselves. Only their children are visited.
            if (ACode_temp == null)
            {
                // si no tiene codigo, entonces no es simulable e tiene haber nivel al nivel asociado.
                foreach (BimObject ch in Nodo.Childrens)
                {
                    Establecer_Posiciones_a_Niveles(ch);
                }
                return;
            }


            // aqui siempre entramos con un id de nodo/actividad que pertecenzca a Activities (no null), ponerlo en algun sitio.
            bool ifc_schema = ACode_temp.StartsWith("IFC_Class") && ACode_temp.Contains(".Type");
            // A node with a non-empty code is assignable when its code has no entry in
            // DescendCriteria, when it has no children, or when the stored value is "Assembly".
            bool assignTo = ACode_temp != "" && (!DescendCriteria.TryGetValue(ACode_temp, out string type) || Nodo.Childrens.Count == 0 || type == "Assembly");
            // Nothing is assigned unless automatic codes by class and type are enabled. IFC class
            // codes are then assignable regardless of the line above. Returning here also skips
            // this node's children.
            assignTo = Variables.IFC_AutoACodesByClassAndType && (assignTo || ifc_schema);
            if (assignTo == false) return;   // si el elemento no se tiene que asignar, se sale de la recursividad de la función para este elemento.

            double? nivel_temp = null;
            // obtenemos el nivel
            if (NodoTemp.Level != null)
            {
                // The elevation comes from the current storey in either schema. It stays null when
                // no storey has been seen yet.
                if (NodoTemp.xBimModelView.Entity is IfcBuildingStorey bstory2x3) nivel_temp = (double?)bstory2x3.Elevation?.Value;
                if (NodoTemp.xBimModelView.Entity is Xbim.Ifc4.ProductExtension.IfcBuildingStorey bstory4) nivel_temp = (double?)bstory4.Elevation?.Value;
            }
            if (nivel_temp != null) nivel_temp = Math.Round((double) nivel_temp, roundpos);


            bool auto = Variables.IFC_AutoACodes_Positional;
            bool add_MarcaBloque = Variables.IFC_Add_ACodeMarcaBloque;
            bool add_MarcaBloque_Activity = Variables.IFC_ACodeMarcaBloqueAsActivity;
            string symbol = Variables.IFC_ACodeSeparator.ToString();


            // Only positional mode splits the code, and only when it does not start with
            // "IFC_Class" and does not contain "Type". Otherwise the list holds the whole code,
            // and the block mark may be added at either end.
            var splitList = new List<string>(auto && !ACode_temp.StartsWith("IFC_Class") && !ACode_temp.Contains("Type") ? Proyect.Acode_Schema_transform(ACode_temp) : new string[] { ACode_temp });
            if (add_MarcaBloque && Variables.IFC_ACodeMarcaBloque != "")
            {
                if (add_MarcaBloque_Activity)
                {
                    splitList.Add(Variables.IFC_ACodeMarcaBloque);
                }
                else
                {
                    splitList.Insert(0, Variables.IFC_ACodeMarcaBloque);
                }
            }
            
            var sb = new System.Text.StringBuilder();
            int splitListSize = splitList.Count - 1;
            // Joins every piece but the last. Non-positional mode puts the separator between
            // pieces; positional mode only after the first piece when the mark was prepended.
            for (int i = 0; i < splitListSize; i++)
            {
                if (auto)
                {
                    
                    if (add_MarcaBloque && !add_MarcaBloque_Activity &&  i == 1)
                    {
                         sb.Append(symbol);
                     }
                }
                else if (i > 0)
                {
                    sb.Append(symbol);
                }
                sb.Append(splitList[i]);
            }


            
            // The last piece is preceded by the separator in positional mode when the mark was
            // appended. Otherwise it needs a non-empty last piece and more than one piece.
            // Example: ["M","X"] with separator "/" gives "M/X".
            if (auto){

                if (add_MarcaBloque && add_MarcaBloque_Activity) 
                    sb.Append(symbol);
            } 
            else if (splitList[splitListSize] != "" && splitList.Count > 1) 
                sb.Append(symbol);
            
            sb.Append(splitList[splitListSize]);

            var Acode_final = sb.ToString();

            // Only an existing entry for both the code and the node's GlobalId is overwritten, and
            // only when the code is a known activity. New entries are never created here.
            if (act_GlobalID_Position.TryGetValue(Acode_final, out Dictionary<string, double?> nodo))
                if (nodo.ContainsKey(Nodo.GlobalId))
                    // si se tiene que asignar y el codigo de assembly existe establecemos la posición del nivel
                    // si no tenemos valor de posición se esta insertando sobre el nivel actual
                    if (Variables.ActivityIndex.ContainsKey(Acode_final))
                        nodo[Nodo.GlobalId] = nivel_temp;
        }


        /// <summary>
        /// Turns each activity with quantities on more than one distinct level into a repeated
        /// activity. It sets the number of repeats, assigns each sub-activity a level and links
        /// each quantity to the sub-activity on its level.
        /// </summary>
        public void Crear_Subactividades()
        {
            foreach (KeyValuePair<string, Dictionary<string, double?>> pair in act_GlobalID_Position)
            {
                Activity Actividad = Variables.ActivityIndex[pair.Key];

                Actividad.wpfmesh = null;
                List<double?> Levels = new List<double?>();
                if (act_GlobalID_Position.ContainsKey(Actividad.Id))
                {
                    // Example: positions {q1: 3.0, q2: 0.0, q3: 3.0} give distinct levels [3.0,
                    // 0.0]. After sorting this is [0.0, 3.0], and Repeats becomes 2.
                    Levels = act_GlobalID_Position[Actividad.Id].Values.Distinct().ToList();
                }
                
                if (Levels.Count > 1)
                {
                    // The default comparer for nullable doubles puts null first. In that case
                    // Levels[0] is null and Fromlevel is left unchanged.
                    Levels.Sort();
                    Actividad.Repeats = Levels.Count;
                    if (Levels[0] != null)
                    {
                        // The project level whose rounded position equals the lowest rounded level
                        // becomes the activity's start level, or null when none matches.
                        Actividad.Fromlevel = Project.Levels.FirstOrDefault(x => Math.Round(x.Position, roundpos) == Math.Round((double)Levels[0],roundpos));
                    }

                    for (int i = 0; i < Levels.Count; i++)
                    {
                        if (Levels[i] != null)
                        {
                            // Sub-activity i receives the i-th sorted level. Null levels are
                            // skipped, so their sub-activity keeps its current level.
                            Activity subactivity = Actividad.GetSubActivity(i);
                            if (subactivity != null)
                            {
                                subactivity.Fromlevel = Project.Levels.FirstOrDefault(x => Math.Round(x.Position, roundpos) == Math.Round((double)Levels[i],roundpos));
                            }
                        }
                    }

                    foreach (PropertyItemAssignment Quanti in Actividad.Quantities)
                    {
                        if (Quanti.GlobalId != null)
                        {
                            if (pair.Value.ContainsKey(Quanti.GlobalId))
                            {
                                if (pair.Value[Quanti.GlobalId] != null)
                                {
                                    // Each quantity with a recorded level is linked to the first
                                    // sub-activity whose start level rounds to the same position.
                                    // Quantities without a level keep their current link.
                                    double pos = (double) pair.Value[Quanti.GlobalId];
                                    Quanti.LinkedSubActivity = Actividad.SubActivities.FirstOrDefault(x => x.Fromlevel != null &&
                                    Math.Round(x.Fromlevel.Position, roundpos)==Math.Round(pos,roundpos));

                                }
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Splits each activity whose quantities lie on more than one level into one child
        /// ActivityNode per non-null level. It moves the quantities into these children and clears
        /// the parent's own quantities. Only children created here are returned.
        /// </summary>
        public List<ActivityNode> Crear_Atividades_ByLevel()
        {
            List<ActivityNode> padres = new List<ActivityNode>();
            foreach (KeyValuePair<string, Dictionary<string, double?>> pair in act_GlobalID_Position)
            {
                ActivityNode Actividad = Variables.ActivityIndex[pair.Key] as ActivityNode;


                Actividad.wpfmesh = null;
                List<double?> Levels = new List<double?>();
                if (act_GlobalID_Position.ContainsKey(Actividad.Id))
                {
                    Levels = act_GlobalID_Position[Actividad.Id].Values.Distinct().ToList();
                }

                if (Levels.Count > 1)
                {
                    Levels.Sort();

                    foreach (double? level in Levels)
                    {
                        double? lvtmp;
                        if (level != null)
                        {
                            lvtmp = Math.Round((double)level, roundpos);
                            // The child key is the activity Id plus the level with two decimals in
                            // the current culture. Example: Id "A1" and level 3.456 give
                            // "A1_Lv_3.46".
                            string nameKey = Actividad.Id + "_Lv_" + Math.Round((double)level, 2).ToString("0.00");

                            ActivityNode rootSub;
                            // An activity already indexed under that key is reused and filled, but
                            // it is not added to the returned list.
                            if (Variables.ActivityIndex.ContainsKey(nameKey))
                            {
                                rootSub = Variables.ActivityIndex[nameKey] as ActivityNode;
                            }
                            else
                            {
                                DLevel lvl = Project.Levels.FirstOrDefault(x => Math.Round(x.Position, roundpos) == lvtmp);
                                // creamos una nueva actividad para este nivel e la actividad
                                string nameActivity = Actividad.Name + " Level: " + Math.Round((double)level, roundpos).ToString("0.00");
                                // New children take the project default calendar and the matching
                                // project level, and point back to the parent activity.
                                rootSub = new ActivityNode() { Id = nameKey, Name = nameActivity, Calendar = Project.DefaultCalendar, Fromlevel = lvl, Parent = Actividad };
                                padres.Add(rootSub);
                            }


                            {
                                // cojemos las cantidades que tienen ese mismo nivel
                                foreach (KeyValuePair<string, double?> gid in act_GlobalID_Position[Actividad.Id].Where(x => x.Value != null && Math.Round((double)x.Value, roundpos) == lvtmp))
                                {
                                    // Quantities whose rounded level equals this level are added
                                    // to the child, skipping GlobalIds it already has.
                                    PropertyItemAssignment qtt = Actividad.Quantities.FirstOrDefault(x => x.GlobalId == gid.Key);
                                    if (qtt != null && !rootSub.Quantities.Any(x => x.GlobalId == gid.Key))
                                    {
                                        rootSub.AddQuantity(qtt.PropertyItem, false, true);
                                    }
                                }
                            }
                        }

                    }
                    // The parent's quantities are cleared after all its levels are handled.
                    // Quantities with a null level are dropped from the parent without joining any
                    // child.
                    Actividad.Quantities.Clear();
                }
            }

            return padres;
        }

        //---------------------//
         /*********************************************************************************************************
         *  Usuario y Subactividad ( En activities de QA se tiene en cuenta) 
         *      Cuando se entra por primera vez en General siempre es con el valor eseleccionado del combo (0,0) value y index, una vez ya lo ha cogido
         *      en este pannel la siguiente vez se puede cambiar entre niveles. pero si si se cambia y se vuelve a entrar por General se entra con el 
         *      nuevo valor seleccionado
        ********************************************************************************************************/
        public void Update_QttySelectBy_cb_subact() 
        {
            // Does nothing until the filter dialog exists.
            if(dg_QttySelectBy == null) return;
            // Updates the dialog with the selected activity, previews with null when the dialog is
            // visible, and then updates it again.
            dg_QttySelectBy.Update(ActivitySelected);
                if (dg_QttySelectBy.Visibility == Visibility.Visible)
                {
                    dg_QttySelectBy.Preview(null);
                }
                //Cambiar entre subactividades de nivel desde Panel.
                dg_QttySelectBy.Update(ActivitySelected);
        }
        //---------------------//

        private void MenuItem_SelectBy(object sender, RoutedEventArgs e)
        {
            // Does nothing without a current model or during 4D playback.
            if (Project.IFCModel == null || Variables.IFC_Play4D)
            {
                return;
            }

            if (Project.IFCModel.IsIndexed == false)
            {
                if(MessageBox.Show(Lanravio.Properties.Resources.IFC_Not_Indexed_Text_1+"\n" 
                    +Lanravio.Properties.Resources.IFC_Not_Indexed_Text_2 + "\n\n" + Lanravio.Properties.Resources.IFC_Not_Indexed_Text_3 + "\n\n" + Lanravio.Properties.Resources.IFC_Not_Indexed_Text_4, Lanravio.Properties.Resources.IFC_Not_Indexed_Cap, MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                {
                    // Once the user agrees, the model is flagged as indexed and reloaded through
                    // LoadIFC. The dialog is not opened on this path.
                    Variables.IsIndexing_IFC = true;
                   Project.IFCModel.IsIndexed = true;
                    LoadIFC();
                }
            }
            else
            {   Open_Dialog_SelectBy();
            }
        }

        /// <summary>
        /// Creates a new filter dialog on each call. Its attribute combos are enabled only when the
        /// model is indexed.
        /// </summary>
        public void Open_Dialog_SelectBy() 
        {
            bool visibility = Project.IFCModel.IsIndexed;
            dg_QttySelectBy = new QuantitySelectBy(Project.IFCModel);
            dg_QttySelectBy.cb_category.IsEnabled = visibility;
            dg_QttySelectBy.cb_family.IsEnabled = visibility;
            dg_QttySelectBy.cb_keynote.IsEnabled = visibility;
            dg_QttySelectBy.cb_material.IsEnabled = visibility;
            dg_QttySelectBy.cb_phase.IsEnabled = visibility;
            dg_QttySelectBy.cb_omniclassnumber.IsEnabled = visibility;
            dg_QttySelectBy.cb_typemark.IsEnabled = visibility;
            dg_QttySelectBy.cb_Elementmark.IsEnabled = visibility;

            dg_QttySelectBy.Update(ActivitySelected);

            List<BimObject> objects = new List<BimObject>();
            // Forwards the dialog's previews through this panel's PreviewFilter event, so the host
            // must have subscribed.
            dg_QttySelectBy.PreviewFilter += delegate (QuantitySelectBy filterSender, List<BimObject> filteredObjects, string Option, string subAct)
            {
                PreviewFilter(filterSender, filteredObjects, Option, subAct);
            };

            if (dg_QttySelectBy.Visibility != Visibility.Visible)
                dg_QttySelectBy.Visibility = Visibility.Visible;
            // An initial preview is raised with an empty object list and null option and
            // sub-activity.
            PreviewFilter(dg_QttySelectBy, objects, Option: null, subAct: null);
        }

        private void treeGrid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking a right-button press as handled in the preview stage keeps it from reaching
            // the grid's own mouse handling.
            if (e.RightButton == MouseButtonState.Pressed) e.Handled = true;
        }

        private void Go_Corresponding(object sender, RoutedEventArgs e)
        {
            if (Project.IFCModel == null || Variables.IFC_Play4D)
            {
                return;
            }

            if (treeGrid.SelectedNodes.Count == 0)
            {
                return;
            }


            // Only the first selected node is sent, even when several are selected.
            BimObject node = (BimObject)treeGrid.SelectedNodes[0].Item;
            FindObject(node);
        }

        private void Find_By(object sender, RoutedEventArgs e)
        {
            // The menu's CommandParameter chooses the search field. Only "TAG" and "GUID" can
            // match.
            string type_var = ((MenuItem)sender).CommandParameter.ToString();

            InputWindow dg = new InputWindow();
            dg.tb_message.Text = Lanravio.Properties.Resources.IFC_Search_by_Text_1 + type_var + " " + Lanravio.Properties.Resources.IFC_Search_by_Text_2;
            dg.Title = Lanravio.Properties.Resources.IFC_Search_by_Cap;
            dg.ShowDialog();
            if (!dg.response) return;
            string temp_search_text = dg.tb_input_text.Text;

            // All nodes are expanded so the internal Nodes list covers the whole tree. The first
            // exact, case-sensitive match wins.
            treeGrid.ExpandAllNodes();
            GridTreeNode match_node = null;
            for (int count = 0; count < treeGrid.InternalGrid.Nodes.Count(); count++)
            {
                GridTreeNode tn = treeGrid.InternalGrid.Nodes[count];

                if (type_var == "TAG" && ((BimObject)tn.Item).Tag == temp_search_text ||
                    type_var == "GUID" && ((BimObject)tn.Item).GlobalId == temp_search_text)
                {
                    match_node = tn;
                    break;
                }
            }



            // The selection is cleared and the tree collapsed whether or not a match was found.
            treeGrid.SelectedNodes.Clear();
            treeGrid.CollapseAllNodes();
            if (match_node != null)
            {

                GridTreeNode pn = match_node.ParentNode;


                List<GridTreeNode> nodelevels = new List<GridTreeNode>();
                while (pn != null)
                {
                    nodelevels.Add(pn);
                    pn = pn.ParentNode;
                }

                // Ancestors were collected from the match upward, so iterating backwards expands
                // them from the root down before the match is selected.
                for (int c = nodelevels.Count() - 1; c >= 0; c--)
                {
                    treeGrid.InternalGrid.ExpandNode(nodelevels[c]);
                }


                //Seleccionar el nodo.
                treeGrid.SelectedNodes.Add(match_node);

            }
            else
            {
                string message = Lanravio.Properties.Resources.IFC_Search_by_Text_None;
                message = message + "\n\t• " + type_var + " = " + temp_search_text;
                MessageBox.Show(message, Lanravio.Properties.Resources.IFC_Search_by_Cap, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void Zoom_to(object sender, RoutedEventArgs e)
        {
            ZoomTo();
        }

        /// <summary>
        /// Row model for the generated grids. Its Name, Units and Value properties are the binding
        /// paths of the three columns.
        /// </summary>
        public struct DgPropertiesData
        {
            public string Name { get; set; }
            public string Units { get; set; }
            public string Value { get; set; }
        }
    }
}
