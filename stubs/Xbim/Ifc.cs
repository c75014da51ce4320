// Stand-in for Xbim.Ifc (the model store), Xbim.IO (old store options), Xbim.Ifc.ViewModels,
// Xbim.ModelGeometry.Scene and Xbim.Geometry.Engine.Interop. A store opened from a file holds no
// entities; creating, saving and geometry contexts do no IFC work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Common.Step21;
using Xbim.IO;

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
        internal XbimReferencedModel(IModel model, string owningOrganisation)
        {
            Model = model;
            OwningOrganisation = owningOrganisation;
        }

        public IModel Model { get; }
        public string OwningOrganisation { get; }
    }

    /// <summary>
    /// An IFC model store. This stand-in reads no entities: a store opened from a file knows its
    /// file name and the schema named in the file header, and holds no instances and no geometry.
    /// </summary>
    public class IfcStore : IModel, IDisposable
    {
        private readonly List<XbimReferencedModel> referencedModels = new List<XbimReferencedModel>();

        private IfcStore(string fileName, XbimSchemaVersion schemaVersion)
        {
            FileName = fileName;
            SchemaVersion = schemaVersion;
        }

        public static IfcStore Open(string path, XbimEditorCredentials editorDetails = null, double? ifcDatabaseSizeThreshHold = null,
            ReportProgressDelegate progDelegate = null, XbimDBAccess accessMode = XbimDBAccess.Read)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("IFC file not found", path);
            return new IfcStore(path, ReadSchema(path));
        }

        public static IfcStore Create(XbimEditorCredentials editorDetails, XbimSchemaVersion schema, XbimStoreType storageType) =>
            new IfcStore(null, schema);

        /// <summary>The schema named by FILE_SCHEMA in a STEP file's header; Ifc4 when none is found.</summary>
        private static XbimSchemaVersion ReadSchema(string path)
        {
            using (var reader = new StreamReader(path))
            {
                var buffer = new char[8192];
                var header = new string(buffer, 0, reader.ReadBlock(buffer, 0, buffer.Length));
                var match = Regex.Match(header, @"FILE_SCHEMA\s*\(\s*\(\s*'([^']*)'", RegexOptions.IgnoreCase);
                var name = match.Success ? match.Groups[1].Value.ToUpperInvariant() : "";
                if (name.StartsWith("IFC2X3")) return XbimSchemaVersion.Ifc2X3;
                if (name.StartsWith("IFC4X1")) return XbimSchemaVersion.Ifc4x1;
                return XbimSchemaVersion.Ifc4;
            }
        }

        public string FileName { get; private set; }
        public XbimSchemaVersion SchemaVersion { get; }
        public int UserDefinedId { get; set; }

        public IEnumerable<IPersistEntity> Instances => Enumerable.Empty<IPersistEntity>();

        /// <summary>Metres, with the default precision of 1e-5, as nothing in the store gives other units.</summary>
        public IModelFactors ModelFactors { get; } = new XbimModelFactors(1, 1e-5);

        public IGeometryStore GeometryStore => new EmptyGeometryStore();

        public IEnumerable<XbimReferencedModel> ReferencedModels => referencedModels;
        public bool IsFederation => referencedModels.Count > 0;

        public IModel Model => this;
        public IModel ReferencingModel => this;

        /// <summary>Adds the model in a file to this federation; each reference gets the next UserDefinedId.</summary>
        public void AddModelReference(string refModelPath, string organisationName, string organisationRole)
        {
            var model = Open(refModelPath);
            model.UserDefinedId = referencedModels.Count + 1;
            referencedModels.Add(new XbimReferencedModel(model, organisationName));
        }

        /// <summary>Takes the new file name; no IFC data is written.</summary>
        public void SaveAs(string fileName) => FileName = fileName;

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
        protected EntityViewModel(IPersistEntity entity, IXbimViewModel parent)
        {
            Entity = entity;
            CreatingParent = parent;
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
        /// The nodes below this one. The stand-in builds no decomposition tree, so there are none.
        /// </summary>
        public IEnumerable<IXbimViewModel> Children => Enumerable.Empty<IXbimViewModel>();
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
