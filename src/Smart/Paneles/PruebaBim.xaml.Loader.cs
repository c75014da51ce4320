/*
 * Loads an IFC file on a BackgroundWorker thread and turns each loaded model's spatial tree into a
 * BimObject hierarchy for this panel. The worker opens the file or reuses the project's store,
 * applies model workarounds, caps precision, and builds geometry either for the single model or
 * for each referenced model of a federation. It then walks every model's spatial tree depth-first
 * with a stack, reading element tags, recording storeys as candidate import levels and filling the
 * IFCModel's lookup sets, which are sorted at the end. Outcome and error text are written onto the
 * IFCModel passed in e.Argument, which is handed back in e.Result. The button and phase combo are
 * only touched through the application dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Smart.Objetos;
using Xbim.Common;
using Xbim.Geometry.Engine.Interop;
using Xbim.Ifc;
using Xbim.Ifc.ViewModels;
using Xbim.Ifc2x3.Kernel;
using Xbim.Ifc2x3.ProductExtension;
using Xbim.Ifc4.Interfaces;
using Xbim.ModelGeometry.Scene;
using Xbim.Presentation.XplorerPluginSystem;

namespace Smart.Paneles
{
    public partial class PruebaBim : UserControl, IXbimXplorerPluginMasterWindow
    {
        public void OpenIFCFile_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker argument must be an IFCModel; any other type makes this cast throw before
            // any state is changed.
            IFCModel iFCModel = (IFCModel)e.Argument;
            string filename = iFCModel.File;

            // The processing flag is cleared in this method only on the federation-mismatch path
            // and in the catch block, so a successful load leaves it set.
            Variables.IsProcessing_IFC = true;
            iFCModel.Staus = IFCModel.LoadSatus.None;
            if (!File.Exists(filename))
            {
                // The path is parsed as a URI only to build a readable message. A URI-encoded name
                // such as one containing %20 is unescaped so the message shows the real folder and
                // file name.
                filename = Uri.UnescapeDataString(new Uri(filename).AbsolutePath);

                iFCModel.Staus = IFCModel.LoadSatus.Errors;
                string message = Lanravio.Properties.Resources.Error___Local_file + ": " + Path.GetFileName(filename) + "\n";
                message += Lanravio.Properties.Resources.not_found + " at\n";
                message += Path.GetDirectoryName(filename);
                iFCModel.Messages = message;

                // A missing file ends the work here. The main window shows Messages when the load
                // completes; the refresh-list click raised here on the UI thread has no handler.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(delegate
                {
                    button_RefreshList_ifc.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));
                }));
            }
            else
            {
                // The sender is the BackgroundWorker running this method, used for all progress
                // reports below.
                var bw = (BackgroundWorker)sender;
                // Styler exclusions, hidden objects and assignments from a previous load are
                // dropped first, so no labels from an earlier model carry over into the new one.
                iFCStyler.ExcludedLabels.Clear();
                iFCStyler.HiddenObjects.Clear();
                AssignedObjects.Clear();
                iFCStyler.ExcludedObjects = null;

                // Each entry pairs a store with the id used as BimObject.ModelId. For a single
                // model that id is iFCModel.Id or an empty string. For a federation it is the
                // reference's OwningOrganisation.
                var models = new List<Tuple<IfcStore, string>>();
                try
                {
                    IfcStore orig = null;
                    bool error = false;
                    string tmpName = Path.GetTempFileName();

                    // A store already held by the project is reused. Otherwise the file is opened
                    // here with the worker's ReportProgress as the progress callback.
                    if (project.IFCStore == null)
                    {
                        orig = IfcStore.Open(filename, progDelegate: bw.ReportProgress);
                    }
                    else
                    {
                        orig = project.IFCStore;
                    }

                    // Apply Revit workarounds
                    ModelWorkArounds.AddRevitWorkArounds(orig);
                    ModelWorkArounds.AddWorkAroundTrimForPolylinesIncorrectlySetToOneForEntireCurve(orig);

                    bw.ReportProgress(0, Lanravio.Properties.Resources.Building_geometry + ": " + iFCModel.Name);
                    bw.ReportProgress(0, Lanravio.Properties.Resources.Building_geometry + ": " + iFCModel.Name);


                    // The cast to XbimModelFactors gives write access to Precision below.
                    var mf = (XbimModelFactors)orig.ModelFactors;

                    // Variables.RoundingIFC only ever decreases here, so it keeps the smallest
                    // rounding seen across loads.
                    if (Variables.RoundingIFC > mf.Rounding)
                    {
                        Variables.RoundingIFC = mf.Rounding;
                    }
                    // OneMilliMeter is one millimetre in model units, so this caps precision at
                    // one micrometre. For a model in metres, OneMilliMeter is 0.001 and the cap is
                    // 0.000001.
                    if (mf.Precision > mf.OneMilliMeter / 1000)
                    {
                        mf.Precision = (mf.OneMilliMeter / 1000);
                    }

                    // DrawMeshModels runs only when the store holds no geometry yet: once for a
                    // plain model, or once per referenced model of a federation.
                    if (orig.GeometryStore.IsEmpty)
                    {
                        if (orig.ReferencedModels.Count() == 0)
                        {
                            DrawMeshModels(orig);
                        }
                        else
                        {
                            for (int i = 0; i < orig.ReferencedModels.Count(); i++)
                            {
                                // Each reference's Model is cast to IfcStore; a reference of any
                                // other model type makes this cast throw into the outer catch.
                                var rm = (IfcStore)orig.ReferencedModels.ElementAt(i).Model;
                                DrawMeshModels(rm);

                            }
                        }
                    }
                    #region Federation

                    int numberOfThreads = Environment.ProcessorCount;
                    if (orig.ReferencedModels.Count() == 0 && !iFCModel.IsFederated)
                    {
                        // Two cores are kept free for geometry creation; on an 8-core machine
                        // MaxThreads is 6.
                        var context = new Xbim3DModelContext(orig) { MaxThreads = numberOfThreads - 2 };
                        context.CreateContextGeometrySaveWC();
                        models.Add(new Tuple<IfcStore, string>(orig, iFCModel.Id ?? ""));
                    }
                    else
                    {
                        bw.ReportProgress(0, "Building References.");
                        // References whose Model is null or not an IfcStore are skipped. They then
                        // count as not loaded in the federation check further down.
                        foreach (var item in orig.ReferencedModels)
                        {
                            if (item.Model != null && item.Model is IfcStore)
                            {
                                var context = new Xbim3DModelContext(item.Model) { MaxThreads = numberOfThreads - 2 };
                                context.CreateContextGeometrySaveWC();
                                models.Add(new Tuple<IfcStore, string>((IfcStore)item.Model, item.OwningOrganisation));
                            }
                        }
                    }
                    #endregion



                    // CResetea los modelos y ventanas
                    xBimModel?.Close();
                    // The previous model is closed before the new store replaces it in xBimModel.
                    xBimModel = orig;
                    BimObjects = new List<BimObject>();
                    GlobalIdBimObject = new Dictionary<string, BimObject>();
                    // The stack makes the traversal depth-first. t and totalElements drive the
                    // progress percentage and are reset for every parent popped.
                    var queue = new Stack<BimObject>();
                    var t = 0;   // contador de elemetnos traidados
                    var totalElements = 1;

                    iFCModel.Categories = new HashSet<string>();
                    iFCModel.Phases = new HashSet<string>();
                    iFCModel.Levels = new HashSet<string>();
                    iFCModel.Materials = new HashSet<string>();
                    iFCModel.OmniclassCodes = new HashSet<string>();
                    iFCModel.Keynote = new HashSet<string>();
                    iFCModel.Families = new HashSet<string>();
                    iFCModel.TypeMarks = new HashSet<string>();
                    iFCModel.ElementMarks = new HashSet<string>();

                    iFCModel.Orderered_ACodes_Names = new Dictionary<string, string>();

                    // Classification references are gathered only once per IFCModel and then
                    // reused on later loads. For a federation, the list from xBimModel is replaced
                    // by one merged across every loaded model, keeping the first reference seen
                    // for each Identification.
                    if (iFCModel.IFC_All_References == null)
                    {
                        iFCModel.IFC_All_References = xBimModel.Instances.OfType<IIfcClassificationReference>().ToList();
                        if (iFCModel.IsFederated)
                        {
                            var list = new List<IIfcClassificationReference>();
                            for (int iRefModel = 0; iRefModel < models.Count; iRefModel++)
                            {
                                foreach (var item in models[iRefModel].Item1.Instances.OfType<IIfcClassificationReference>())
                                {
                                    if (!list.Any(x => x.Identification == item.Identification))
                                    {
                                        list.Add(item);
                                    }
                                }
                            }
                            iFCModel.IFC_All_References = list;
                        }
                    }

                    // Each loaded model gets its own root BimObject in BimObjects; all other
                    // objects hang under a root through AddChildren.
                    for (int i = 0; i < models.Count; i++)
                    {
                        var modelID = models[i].Item2;
                        bw.ReportProgress(100, Lanravio.Properties.Resources.Analyzing_BIM_Model);
                        // If a model has no IIfcProject, b is null and the next dereference throws
                        // into the outer catch, which marks the load as failed.
                        var b = models[i].Item1.Instances.OfType<IIfcProject>().FirstOrDefault();  //address the spatial tree
                        var padre = new BimObject();

                        BimObject hijo;   //sin poblar
                        BimObject amigo;  //Ya poblado
                        padre.ID = b.EntityLabel.ToString() ?? "";
                        padre.Tag = "";
                        // The root's Level is the model's file name without extension, so each
                        // model shows up under its file name.
                        padre.Level = Path.GetFileNameWithoutExtension(models[i].Item1.FileName);
                        padre.xBimModelView = new Xbim.Ifc.ViewModels.XbimModelViewModel(b, null);
                        padre.ModelId = modelID;
                        amigo = padre;

                        queue.Push(amigo);
                        BimObjects.Add(amigo);
                        // IFCLevels and IsNewLevel are reset for every model, so after the loop
                        // they describe only the last model in the list.
                        IFCLevels.Clear();
                        IsNewLevel = false; // Resetea el valor de IsNewLevel

                        Smart.Objetos.IFCLevel level = null;



                        bw.ReportProgress(100, Lanravio.Properties.Resources.Indexing_BIM_elements);
                        // The schema string picks the entity classes below. Only "Ifc2X3" uses the
                        // IFC2x3 casts; every other schema takes the IFC4 branches.
                        string version = b.Model.SchemaVersion.ToString();
                        // Both definitions are declared per model and only the one for this
                        // model's schema is ever set; the other stays null when passed to
                        // SetACodes and ComputeIndexedProperties.
                        IfcObjectDefinition def2x3 = null;
                        Xbim.Ifc4.Kernel.IfcObjectDefinition def4 = null;
                        while (queue.Count > 0)
                        {
                            amigo = queue.Pop();  //Se agrega primero al modelView
                            string LevelName = "Indexing: " + (amigo.PLevel != null ? "Level: " + amigo.PLevel : "Root");
                            t = 1;
                            // Progress is measured within the popped parent. t starts at 1 and
                            // totalElements starts as its child count.
                            totalElements = amigo.xBimModelView.Children.Count();
                            foreach (var item in amigo.xBimModelView.Children)
                            {
                                var Clase = item.Entity.GetType();
                                // A storey with no children is skipped entirely: it gets no
                                // BimObject, no level entry and no GlobalId entry.
                                if (Clase.Name != "IfcBuildingStorey" || item.Children.Count() != 0) // No se agregan los buldingStoreys vacios
                                {

                                    var element = "";

                                    // An entity that is not an IfcElement gets an empty Tag. After
                                    // any other failure, tag reading stops for the rest of the
                                    // load, and later elements get an empty Tag. Spatial and grid
                                    // entities are excluded because they are not IfcElement.
                                    if (!error && Clase.Name != "IfcGrid" && Clase.Name != "IfcSite" && Clase.Name != "IfcBuilding" && Clase.Name != "IfcBuildingStorey" && Clase.Name != "IfcSpace")
                                    {
                                        try
                                        {
                                            if (version == "Ifc2X3")
                                            {
                                                var tag2x3 = ((Xbim.Ifc2x3.ProductExtension.IfcElement)item.Entity).Tag;
                                                // A missing tag gives a null Tag, while non-elements
                                                // and failed casts give an empty string, so null and
                                                // "" mean different things here.
                                                element = tag2x3.HasValue ? (string)tag2x3.Value : null;
                                            }
                                            else if (version == "Ifc4")
                                            {
                                                var tag4 = ((Xbim.Ifc4.ProductExtension.IfcElement)item.Entity).Tag;
                                                element = tag4.HasValue ? (string)tag4.Value : null;
                                            }
                                        }
                                        catch (InvalidCastException)
                                        {
                                            element = "";
                                        }
                                        catch
                                        {
                                            error = true;
                                        }
                                    }

                                    hijo = new BimObject
                                    {
                                        ID = item.EntityLabel.ToString() ?? "",
                                        Tag = element,
                                        Level = item.Name,
                                        xBimModelView = item,
                                        GlobalId = item.Entity is IIfcObject ifcObject ? (string)ifcObject.GlobalId : null,
                                        ModelId = modelID,
                                        ListaAssemblyCodes = new List<string>()
                                    };

                                    // The child is attached to its parent before its codes and
                                    // level are worked out, so SetACodes already sees the parent
                                    // link.
                                    amigo.AddChildren(hijo);
                                    if (version == "Ifc2X3")
                                    {
                                        def2x3 = (IfcObjectDefinition)item.Entity;
                                    }
                                    else
                                    {
                                        def4 = (Xbim.Ifc4.Kernel.IfcObjectDefinition)item.Entity;
                                    }

                                    SetACodes(version, hijo, iFCModel, item, def2x3, def4, amigo, Clase);

                                    level = null;
                                    // A child inherits its parent's storey name unless it is a
                                    // storey itself, in which case the branches below overwrite
                                    // PLevel with its own name.
                                    hijo.PLevel = amigo.PLevel; // hereda la variable Plevel de su modelo padre

                                    var se2x3 = item.Entity as IfcBuildingStorey;
                                    if (se2x3 != null && item is SpatialViewModel)
                                    {
                                        // The storey's elevation becomes the level's position, and
                                        // its name is added once to iFCModel.Levels. A storey
                                        // without a Name adds a null entry and sets PLevel to
                                        // null.
                                        IFCLevels.Add(level = new Smart.Objetos.IFCLevel(item.EntityLabel, item.Name, (double?)se2x3.Elevation?.Value, true));
                                        string name2x3 = se2x3.Name.HasValue ? (string)se2x3.Name.Value : null;
                                        if (!iFCModel.Levels.Contains(name2x3))
                                        {
                                            iFCModel.Levels.Add(name2x3);
                                        }
                                        hijo.PLevel = name2x3;
                                    }
                                    else
                                    {
                                        var se4 = item.Entity as Xbim.Ifc4.ProductExtension.IfcBuildingStorey;
                                        if (se4 != null && item is Xbim.Ifc.ViewModels.SpatialViewModel sp4)
                                        {
                                            IFCLevels.Add(level = new Smart.Objetos.IFCLevel(item.EntityLabel, item.Name, (double?)se4.Elevation?.Value, true));
                                            string name4 = se4.Name.HasValue ? (string)se4.Name.Value : null;
                                            if (!iFCModel.Levels.Contains(name4))
                                            {
                                                iFCModel.Levels.Add(name4);
                                            }
                                            hijo.PLevel = name4;
                                        }
                                    }

                                    // A storey is matched to the project level at its elevation,
                                    // as ImportLevels does. It is "New"
                                    // if absent, "Modify Name" if the name differs, and otherwise
                                    // "Nothing", which is also excluded from import.
                                    if (level != null) // Buscar si el nivel existe en el proyecto
                                    {
                                        // A null elevation is passed on as is to
                                        // FindLevelByPosition.
                                        var oldLevel = project.FindLevelByPosition(level.Elevation);
                                        if (oldLevel == null)
                                        {
                                            level.Action = "New";
                                        }
                                        else if (oldLevel != null && oldLevel.Name != level.Name)
                                        {
                                            level.Action = "Modify Name";
                                        }
                                        else
                                        {
                                            level.Action = "Nothing";
                                            level.Import = false;
                                        }

                                        // Verifica si la acción del nivel es diferente de "Nothing" y activa IsNewLevel
                                        if (!this.IsNewLevel && level.Action != "Nothing")
                                        {
                                            // IsNewLevel turns true once any storey of this model
                                            // needs an action and stays true for the rest of the
                                            // model.
                                            this.IsNewLevel = true;
                                        }
                                    }

                                    if (Clase.Name != "" && Clase.Name != "IfcBuilding" && Clase.Name != "IfcSite" && Clase.Name != "IfcBuildingStorey")
                                    {
                                        // Invoking an empty delegate at Render priority blocks
                                        // this worker until the UI thread reaches that priority,
                                        // so the UI gets to render between non-spatial elements.
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                        }, DispatcherPriority.Render);
                                    }
                                    // Keys combine GlobalId and model id so the same GlobalId in
                                    // two federated models stays separate. Within one model the
                                    // first object with a key wins, and later duplicates stay out
                                    // of the lookup.
                                    if (!GlobalIdBimObject.ContainsKey(hijo.GlobalId + "-" + hijo.ModelId))
                                    {
                                        GlobalIdBimObject.Add(hijo.GlobalId + "-" + hijo.ModelId, hijo);
                                    }

                                    // Leaves are counted for progress and, when the model is
                                    // indexed, get their properties computed. Any child with
                                    // children of its own is pushed instead and its own children
                                    // are handled when it is popped.
                                    if (item.Children.Count() == 0)
                                    {
                                        t++;
                                        if (t % 25 == 0)
                                        {
                                            // Progress is reported every 25th leaf. For a parent
                                            // with 50 leaf children, t reaches 25 and 50 and
                                            // reports 50% and then 100%. Each subtree child adds
                                            // to totalElements, which lowers the later
                                            // percentages.
                                            bw.ReportProgress(t * 100 / totalElements);
                                        }

                                        if (iFCModel.IsIndexed)
                                        {
                                            hijo = ComputeIndexedProperties(hijo, item, version, def2x3, def4, iFCModel);
                                        }
                                    }
                                    else
                                    {
                                        // Adding the child's count keeps the percentage for this
                                        // parent from passing 100 as subtrees are discovered.
                                        totalElements += item.Children.Count();
                                        queue.Push(hijo);
                                    }
                                }
                            }
                        }

                        // The message is set after each model, so it holds this text once the last
                        // model has been indexed.
                        iFCModel.Messages = "IFC Load complete";
                    }

                    Thread.Sleep(100);

                    // Each collection is rebuilt from a sorted sequence, so items are inserted in
                    // order: codes with the highest key first, and the sets in ascending order.
                    iFCModel.Orderered_ACodes_Names = iFCModel.Orderered_ACodes_Names.OrderByDescending(k => k.Key).ToDictionary(x => x.Key, y => y.Value);
                    iFCModel.Categories = iFCModel.Categories.OrderBy(x => x).ToHashSet();
                    iFCModel.Families = iFCModel.Families.OrderBy(x => x).ToHashSet();
                    iFCModel.Keynote = iFCModel.Keynote.OrderBy(x => x).ToHashSet();
                    iFCModel.Materials = iFCModel.Materials.OrderBy(x => x).ToHashSet();
                    iFCModel.OmniclassCodes = iFCModel.OmniclassCodes.OrderBy(x => x).ToHashSet();
                    iFCModel.Phases = iFCModel.Phases.OrderBy(x => x).ToHashSet();
                    iFCModel.TypeMarks = iFCModel.TypeMarks.OrderBy(x => x).ToHashSet();
                    iFCModel.ElementMarks = iFCModel.ElementMarks.OrderBy(x => x).ToHashSet();

                    // Phases not already in the project are offered in the phase combo with a
                    // black colour. Each add runs synchronously on the UI thread.
                    foreach (var item in iFCModel.Phases)
                    {
                        if (!project.Phases.Any(p => p.Name == item))
                        {
                            Application.Current.Dispatcher.Invoke(delegate
                            {
                                combo_phase.Items.Add(new Smart.Objetos.Phase() { Name = item, Color = "#000" });
                            });
                        }
                    }

                    // Allmodels is a lazy query over the project's models flagged for federation;
                    // each Count() or foreach below runs it again.
                    var Allmodels = project.IFCModels.Where((IFCModel x) => x.InFederattion);

                    if (iFCModel.IsFederated)
                    {
                        // A federated load counts as incomplete when nothing loaded or when the
                        // number of loaded stores differs from the number of federation members.
                        if (models.Count == 0 || models.Count != Allmodels.Count())
                        {
                            Variables.IsProcessing_IFC = false;
                            string mensaje = "";

                            if (models.Count != Allmodels.Count())
                            {
                                mensaje = Lanravio.Properties.Resources.IFC_Error_Cannot_load_Model;
                                foreach (var item in Allmodels)
                                {
                                    // A member counts as loaded only if some store's
                                    // OwningOrganisation equals its Id. For example, with three
                                    // members and two loaded stores, the missing one is listed by
                                    // name.
                                    if (!models.Any(x => x.Item2 == item.Id))
                                    {
                                        mensaje += "\t• " + item.Name + "\n";
                                    }
                                }
                            }
                            else
                            {
                                mensaje = Lanravio.Properties.Resources.No_models_in_the_Federated_Model_;
                            }

                            // The box is shown from the worker thread with DefaultDesktopOnly, and
                            // the worker waits here until it is closed. After that the method
                            // continues normally, so this path still returns the model without
                            // setting an error status.
                            MessageBox.Show(mensaje, Lanravio.Properties.Resources.IFC_Error, MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                        }
                    }
                }
                catch (Exception exp)
                {
                    Variables.IsProcessing_IFC = false;

                    // Any failure after the file check ends up here with the Errors status.
                    iFCModel.Staus = IFCModel.LoadSatus.Errors;
                    iFCModel.Messages = exp.Message;

                    // For a federation with no loaded stores a fixed message is used. Otherwise
                    // the exception text is followed by a colon and, when the inner exception is
                    // an AggregateException, one line per inner message, as in "Failed:\nA\nB".
                    if (iFCModel.IsFederated && models.Count == 0)
                    {
                        iFCModel.Messages = Lanravio.Properties.Resources.Error_loading_the_IFC_Models;
                    }
                    else
                    {
                        iFCModel.Messages = exp.Message + ":";
                        if (exp.InnerException is AggregateException ex)
                        {
                            foreach (var item in ex.InnerExceptions)
                            {
                                iFCModel.Messages += "\n" + item.Message;
                            }
                        }
                    }
                }
            }
            // The wizard flag is cleared on every path, including a missing file. The model goes
            // back in e.Result for the worker's completion handler, and on success this method
            // leaves its Staus at None.
            Variables.IsWizard = false;
            e.Result = iFCModel;
        }
    }
}
