// Stand-in for Xbim.Ifc (the model store), Xbim.IO (old store options), Xbim.Ifc.ViewModels,
// Xbim.ModelGeometry.Scene and Xbim.Geometry.Engine.Interop. A store reads and writes the STEP
// file of a model (its entities, their relations and units) and of a federation; geometry
// contexts compute no geometry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Common.Step21;
using Xbim.IO;
using Xbim.IO.Step21;
using Xbim.Ifc4.Interfaces;

namespace Xbim.IO
{
    public enum XbimStoreType
    {
        EsentDatabase,
    }

    public enum XbimDBAccess
    {
        Read,
    }
}

namespace Xbim.Ifc
{
    public class XbimEditorCredentials
    {
        public string ApplicationFullName { get; set; }
    }

    /// <summary>A named colour with red, green, blue and alpha from 0 to 1.</summary>
    public class XbimColour
    {
        public XbimColour(string name, double red, double green, double blue, double alpha = 1)
        {
            Name = name; Red = (float)red; Green = (float)green; Blue = (float)blue; Alpha = (float)alpha;
        }

        public string Name { get; }
        public float Red { get; }
        public float Green { get; }
        public float Blue { get; }
        public float Alpha { get; }
    }

    /// <summary>A model referenced by a federation, with the organisation it was added for.</summary>
    public class XbimReferencedModel
    {
        private readonly Lazy<IModel> model;

        internal XbimReferencedModel(Func<IModel> open, string owningOrganisation)
        {
            model = new Lazy<IModel>(open);
            OwningOrganisation = owningOrganisation;
        }

        /// <summary>The referenced store, opened on first use; null when its file is not there.</summary>
        public IModel Model => model.Value;
        public string OwningOrganisation { get; }
    }

    /// <summary>
    /// An IFC model store. Opening a STEP file reads every instance of the DATA section and makes an
    /// entity of each one whose type the stand-in has a class for (the others are kept only to be
    /// written back), resolves the references, indexes the inverse relations and takes the model
    /// factors from the file's units and geometric context. SaveAs writes the instances back as
    /// they were read. A federation keeps its referenced models as IfcDocumentInformation instances
    /// owned by an IfcOrganization, which Open reads back. No geometry is read or made.
    /// </summary>
    public class IfcStore : IModel, IDisposable
    {
        /// <summary>IntendedUse of the IfcDocumentInformation that names a referenced model of a federation.</summary>
        private const string ReferencedModelUse = "referenced model";

        private readonly List<XbimReferencedModel> referencedModels = new List<XbimReferencedModel>();
        private readonly List<StepRecord> records;
        private readonly List<IPersistEntity> instances = new List<IPersistEntity>();
        private readonly string schemaId;
        private readonly string application;
        private readonly Encoding encoding;

        private IfcStore(string fileName, string schemaId, List<StepRecord> records, Encoding encoding, string application)
        {
            FileName = fileName;
            this.schemaId = schemaId;
            this.records = records;
            this.encoding = encoding;
            this.application = application;
            var name = schemaId.ToUpperInvariant();
            SchemaVersion = name.StartsWith("IFC2X3") ? XbimSchemaVersion.Ifc2X3 : name.StartsWith("IFC4X1") ? XbimSchemaVersion.Ifc4x1 : XbimSchemaVersion.Ifc4;
        }

        public static IfcStore Open(string path, XbimEditorCredentials editorDetails = null, double? ifcDatabaseSizeThreshHold = null,
            ReportProgressDelegate progDelegate = null, XbimDBAccess accessMode = XbimDBAccess.Read)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("IFC file not found", path);
            var text = StepFile.ReadText(path, out var encoding);
            var records = new List<StepRecord>();
            var schemaId = StepFile.Read(text, records);
            var store = new IfcStore(path, schemaId, records, encoding, editorDetails?.ApplicationFullName);
            store.Load();
            return store;
        }

        /// <summary>A new store holding no instances; saved, it is a header and an empty DATA section.</summary>
        public static IfcStore Create(XbimEditorCredentials editorDetails, XbimSchemaVersion schema, XbimStoreType storageType) =>
            new IfcStore(null, schema == XbimSchemaVersion.Ifc2X3 ? "IFC2X3" : schema == XbimSchemaVersion.Ifc4x1 ? "IFC4X1" : "IFC4",
                new List<StepRecord>(), new UTF8Encoding(false), editorDetails?.ApplicationFullName);

        /// <summary>The entity classes of each schema by their STEP type name, e.g. IFCWALLSTANDARDCASE.</summary>
        private static readonly Lazy<Dictionary<string, Type>> ifc2x3Types = new Lazy<Dictionary<string, Type>>(() => EntityTypes("Xbim.Ifc2x3."));
        private static readonly Lazy<Dictionary<string, Type>> ifc4Types = new Lazy<Dictionary<string, Type>>(() => EntityTypes("Xbim.Ifc4."));

        private static Dictionary<string, Type> EntityTypes(string nameSpace) =>
            typeof(IfcStore).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(PersistEntity).IsAssignableFrom(t) && t.Namespace.StartsWith(nameSpace))
                .ToDictionary(t => t.Name.ToUpperInvariant());

        /// <summary>
        /// Makes the entities, gives each its attributes with references resolved, builds the inverse
        /// relations, the model factors and the referenced models of a federation.
        /// </summary>
        private void Load()
        {
            var types = (SchemaVersion == XbimSchemaVersion.Ifc2X3 ? ifc2x3Types : ifc4Types).Value;
            var byLabel = new Dictionary<int, PersistEntity>();
            var read = new List<KeyValuePair<PersistEntity, StepRecord>>();
            foreach (var record in records)
            {
                if (record.Type == null || !types.TryGetValue(record.Type, out var type) || byLabel.ContainsKey(record.Label)) continue;
                var entity = (PersistEntity)Activator.CreateInstance(type);
                entity.EntityLabel = record.Label;
                entity.Model = this;
                byLabel.Add(record.Label, entity);
                read.Add(new KeyValuePair<PersistEntity, StepRecord>(entity, record));
            }
            foreach (var pair in read)
                pair.Key.Attributes = pair.Value.Parameters().Select(x => Resolve(x, byLabel)).ToArray();
            foreach (var pair in read)
                pair.Key.Link();
            instances.AddRange(read.Select(x => x.Key));
            ModelFactors = ReadModelFactors();

            foreach (var record in records.Where(x => x.Type == "IFCDOCUMENTINFORMATION"))
            {
                var p = record.Parameters();
                if (p.Count > 8 && p[5] as string == ReferencedModelUse && p[1] is string path)
                {
                    var owner = p[8] is StepRef r ? records.FirstOrDefault(x => x.Label == r.Label)?.Parameters() : null;
                    if (!Path.IsPathRooted(path)) path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(FileName)), path);
                    AddReferencedModel(path, owner != null && owner.Count > 1 ? owner[1] as string : null);
                }
            }
        }

        /// <summary>Replaces references by the entities they name (references to unread types by null, left out of lists) and typed parameters by values.</summary>
        private static object Resolve(object value, Dictionary<int, PersistEntity> byLabel)
        {
            switch (value)
            {
                case StepRef r:
                    return byLabel.TryGetValue(r.Label, out var e) ? e : null;
                case StepTyped t:
                    return new StepValue(t.Type, Resolve(t.Value, byLabel));
                case List<object> list:
                    var resolved = new List<object>(list.Count);
                    foreach (var item in list)
                    {
                        var v = Resolve(item, byLabel);
                        if (v != null || !(item is StepRef)) resolved.Add(v);
                    }
                    return resolved;
                default:
                    return value;
            }
        }

        /// <summary>
        /// The length unit of the project's unit assignment (else of the first one in the file) and the
        /// precision of the model's geometric representation context; metres and 1e-5 where the file
        /// gives none.
        /// </summary>
        private XbimModelFactors ReadModelFactors()
        {
            var project = instances.OfType<IIfcProject>().FirstOrDefault() as PersistEntity;
            var units = project?.Attr(8) as IIfcUnitAssignment ?? instances.OfType<IIfcUnitAssignment>().FirstOrDefault();
            var lengthUnit = units?.Units.OfType<IIfcNamedUnit>().FirstOrDefault(u => u.UnitType == IfcUnitEnum.LENGTHUNIT) as IUnitConversion;
            double precision = 1e-5;
            foreach (var record in records.Where(x => x.Type == "IFCGEOMETRICREPRESENTATIONCONTEXT"))
            {
                var p = record.Parameters();
                var value = p.Count > 3 ? StepValue.ToDouble(p[3]) : null;
                if (value > 0)
                {
                    precision = value.Value;
                    if (string.Equals(p[1] as string, "Model", StringComparison.OrdinalIgnoreCase)) break;
                }
            }
            return new XbimModelFactors(lengthUnit?.SiFactor ?? 1, precision);
        }

        public string FileName { get; private set; }
        public XbimSchemaVersion SchemaVersion { get; }
        public int UserDefinedId { get; set; }

        /// <summary>The entities read, in the order of the file.</summary>
        public IEnumerable<IPersistEntity> Instances => instances;

        public IModelFactors ModelFactors { get; private set; } = new XbimModelFactors(1, 1e-5);

        public IGeometryStore GeometryStore => new EmptyGeometryStore();

        public IEnumerable<XbimReferencedModel> ReferencedModels => referencedModels;
        public bool IsFederation => referencedModels.Count > 0;

        public IModel Model => this;
        public IModel ReferencingModel => this;

        /// <summary>
        /// Adds the model in a file to this federation, as an IfcDocumentInformation naming the file
        /// and owned by an IfcOrganization of the given name; each reference gets the next UserDefinedId.
        /// </summary>
        public void AddModelReference(string refModelPath, string organisationName, string organisationRole)
        {
            int label = records.Count == 0 ? 1 : records.Max(x => x.Label) + 1;
            records.Add(new StepRecord(label, "IFCORGANIZATION($," + StepFile.Encode(organisationName ?? "") + ",$,$,$)"));
            records.Add(new StepRecord(label + 1, "IFCDOCUMENTINFORMATION(" + StepFile.Encode((referencedModels.Count + 1).ToString(CultureInfo.InvariantCulture))
                + "," + StepFile.Encode(refModelPath) + ",$,$,$," + StepFile.Encode(ReferencedModelUse) + ",$,$,#" + label.ToString(CultureInfo.InvariantCulture) + ",$,$,$,$,$,$,$,$)"));
            AddReferencedModel(refModelPath, organisationName);
        }

        private void AddReferencedModel(string path, string organisationName)
        {
            int id = referencedModels.Count + 1;
            referencedModels.Add(new XbimReferencedModel(() =>
            {
                if (!File.Exists(path)) return null;
                var model = Open(path);
                model.UserDefinedId = id;
                return model;
            }, organisationName));
        }

        /// <summary>Writes the store as a STEP file: a header with its schema, then every instance as it was read or added.</summary>
        public void SaveAs(string fileName)
        {
            StepFile.Write(fileName, schemaId, application, records, encoding);
            FileName = fileName;
        }

        /// <summary>Nothing to release: the store is held in memory, and stays readable after closing.</summary>
        public void Close() { }
        public void Dispose() => Close();

        private sealed class EmptyGeometryStore : IGeometryStore, IGeometryStoreReader
        {
            public bool IsEmpty => true;
            public IGeometryStoreReader BeginRead() => this;
            public IEnumerable<XbimShapeInstance> ShapeInstancesOfEntity(IPersistEntity entity) => Enumerable.Empty<XbimShapeInstance>();
            public IXbimShapeGeometryData ShapeGeometry(int shapeGeometryLabel) =>
                throw new KeyNotFoundException("No shape geometry " + shapeGeometryLabel + " in an empty geometry store");
            public void Dispose() { }
        }
    }
}

namespace Xbim.Ifc.ViewModels
{
    using Xbim.Ifc4.Interfaces;

    /// <summary>A node of the model tree shown for a model.</summary>
    public interface IXbimViewModel
    {
        IPersistEntity Entity { get; }
        int EntityLabel { get; }
        string Name { get; }
        IModel Model { get; }
        IEnumerable<IXbimViewModel> Children { get; }
        IXbimViewModel CreatingParent { get; }
    }

    /// <summary>Common part of the tree nodes: each shows one entity.</summary>
    public abstract class EntityViewModel : IXbimViewModel
    {
        private readonly Lazy<List<IXbimViewModel>> children;

        protected EntityViewModel(IPersistEntity entity, IXbimViewModel parent)
        {
            Entity = entity;
            CreatingParent = parent;
            children = new Lazy<List<IXbimViewModel>>(() => ((PersistEntity)Entity).TreeChildren
                .Select(e => e.IsSpatial ? (IXbimViewModel)new SpatialViewModel(e, this) : new IfcProductModelView(e, this)).ToList());
        }

        public IPersistEntity Entity { get; }
        public int EntityLabel => Entity.EntityLabel;

        /// <summary>The IFC name of the entity shown.</summary>
        public string Name
        {
            get
            {
                var name = (Entity as IIfcRoot)?.Name;
                return name.HasValue ? (string)name.Value : null;
            }
        }

        public IModel Model => Entity.Model;
        public IXbimViewModel CreatingParent { get; }

        /// <summary>
        /// The nodes below this one, made once: the parts the entity aggregates (IfcRelAggregates),
        /// then, for a spatial structure element, the elements it contains
        /// (IfcRelContainedInSpatialStructure). Spatial structure elements are spatial nodes, the
        /// others product nodes.
        /// </summary>
        public IEnumerable<IXbimViewModel> Children => children.Value;
    }

    /// <summary>The root node, showing the project of a model.</summary>
    public class XbimModelViewModel : EntityViewModel
    {
        public XbimModelViewModel(IIfcProject project, IXbimViewModel parent = null) : base(project, parent) { }
    }

    /// <summary>A node showing a spatial structure element.</summary>
    public class SpatialViewModel : EntityViewModel
    {
        internal SpatialViewModel(IPersistEntity spatialElement, IXbimViewModel parent) : base(spatialElement, parent) { }
    }

    /// <summary>A node showing a product.</summary>
    public class IfcProductModelView : EntityViewModel
    {
        internal IfcProductModelView(IPersistEntity product, IXbimViewModel parent) : base(product, parent) { }
    }
}

namespace Xbim.ModelGeometry.Scene
{
    /// <summary>The geometry context of a model. This stand-in computes no geometry.</summary>
    public class Xbim3DModelContext
    {
        public Xbim3DModelContext(IModel model) { }

        public int MaxThreads { get; set; }

        /// <summary>Would mesh the model's products into its geometry store; the stand-in adds nothing.</summary>
        public void CreateContextGeometrySaveWC() { }

        /// <summary>The shape instances of the model; none, as no geometry is computed.</summary>
        public IEnumerable<XbimShapeInstance> ShapeInstances() => Enumerable.Empty<XbimShapeInstance>();
    }
}

namespace Xbim.Geometry.Engine.Interop
{
    /// <summary>Geometry-engine workarounds for files from particular authoring tools; nothing to apply without a geometry engine.</summary>
    public static class ModelWorkArounds
    {
        public static void AddRevitWorkArounds(IModel model) { }

        public static void AddWorkAroundTrimForPolylinesIncorrectlySetToOneForEntireCurve(IModel model) { }
    }
}
