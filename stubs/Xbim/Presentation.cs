// Stand-in for Xbim.Presentation (Xbim WindowsUI): the 3D drawing control as a plain WPF control
// holding what is set on it (selection, layer styler, cut plane, display options) around a Helix
// viewport, the selection collection, WPF material and mesh wrappers, model positions, the picked
// point info, the property item of the metadata view and the plug-in host marker interface.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Xbim.Common;
using Xbim.Common.Geometry;
using Xbim.Ifc;
using Xbim.Presentation.LayerStyling;

namespace Xbim.Presentation
{
    /// <summary>An ordered set of selected entities.</summary>
    public class EntitySelection : IEnumerable<IPersistEntity>
    {
        private readonly List<IPersistEntity> entities = new List<IPersistEntity>();

        /// <param name="keepLog">Accepted for the caller's shape; this stand-in keeps no log of changes.</param>
        public EntitySelection(bool keepLog = false) { }

        /// <summary>Adds the entity unless it is already selected.</summary>
        public void Add(IPersistEntity entity)
        {
            if (!entities.Contains(entity)) entities.Add(entity);
        }

        public void Add(IEnumerable<IPersistEntity> toAdd) => AddRange(toAdd);

        public void AddRange(IEnumerable<IPersistEntity> toAdd)
        {
            foreach (var entity in toAdd.ToList()) Add(entity);
        }

        public bool Remove(IPersistEntity entity) => entities.Remove(entity);

        public void Clear() => entities.Clear();

        public IEnumerator<IPersistEntity> GetEnumerator() => entities.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A WPF material made from an Xbim colour.</summary>
    public class WpfMaterial
    {
        private readonly Material material;

        public WpfMaterial(XbimColour colour)
        {
            material = new DiffuseMaterial(new SolidColorBrush(Color.FromScRgb(colour.Alpha, colour.Red, colour.Green, colour.Blue)));
        }

        public static implicit operator Material(WpfMaterial wpfMaterial) => wpfMaterial.material;
    }

    /// <summary>A WPF mesh with front and back materials, to be filled with shape geometry.</summary>
    public class WpfMeshGeometry3D
    {
        private readonly GeometryModel3D model;

        public WpfMeshGeometry3D(Material material, Material backMaterial)
        {
            model = new GeometryModel3D(new MeshGeometry3D(), material) { BackMaterial = backMaterial };
        }

        /// <summary>The mesh of an entity's shapes. The stand-in's geometry stores hold no shapes, so it is empty.</summary>
        public static WpfMeshGeometry3D GetGeometry(IPersistEntity entity, XbimMatrix3D modelTransform, Material material) =>
            new WpfMeshGeometry3D(material, material);

        public void BeginUpdate() { }

        public void EndUpdate() { }

        /// <summary>
        /// Would add the triangles of a shape's binary geometry. The stand-in's geometry stores never
        /// hold shapes and it decodes no shape data.
        /// </summary>
        public void Add(byte[] mesh, short entityTypeId, int entityLabel, int geometryLabel, XbimMatrix3D? transform, short modelId) =>
            throw new NotSupportedException("The Xbim stand-in decodes no shape geometry.");

        public static implicit operator GeometryModel3D(WpfMeshGeometry3D mesh) => mesh.model;
    }

    /// <summary>The placement of a model in the shared 3D scene.</summary>
    public class XbimModelPositioning
    {
        internal XbimModelPositioning() { }

        /// <summary>Model to scene transform; models here have no geometry to offset, so it is the identity.</summary>
        public XbimMatrix3D Transform { get; } = XbimMatrix3D.Identity;
    }

    /// <summary>The placements of the models shown, by model.</summary>
    public class XbimModelPositioningCollection
    {
        private readonly Dictionary<IModel, XbimModelPositioning> positions = new Dictionary<IModel, XbimModelPositioning>();

        public void AddModel(IModel model)
        {
            if (!positions.ContainsKey(model)) positions.Add(model, new XbimModelPositioning());
        }

        /// <summary>The placement of a model, or null for a model not added.</summary>
        public XbimModelPositioning this[IModel model] => model != null && positions.TryGetValue(model, out var p) ? p : null;
    }

    /// <summary>
    /// The 3D view of IFC models. This stand-in is a plain control around a Helix viewport: it
    /// holds the selection, layer styler, cut plane and display options set on it and builds no
    /// scene from models; what a subclass puts in Highlighted is shown in the viewport.
    /// </summary>
    public class DrawingControl3D : UserControl
    {
        public enum ModelRefreshOptions
        {
            All,
            ViewPreserveAll,
        }

        private EntitySelection selection = new EntitySelection();
        private Plane3D cutPlane;

        public DrawingControl3D()
        {
            Viewport = new HelixViewport3D { Background = new SolidColorBrush(Colors.White) };
            Viewport.Children.Add(Highlighted);
            Content = Viewport;
        }

        public HelixViewport3D Viewport { get; }

        /// <summary>Holds the highlight geometry of the selection.</summary>
        public ModelVisual3D Highlighted { get; } = new ModelVisual3D();

        public XbimModelPositioningCollection ModelPositions { get; } = new XbimModelPositioningCollection();

        public ILayerStyler DefaultLayerStyler { get; set; }

        public Color SelectionColor { get; set; } = Colors.Blue;

        public bool ShowGridLines { get; set; }

        public bool ForceRenderBothSides { get; set; }

        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(IModel), typeof(DrawingControl3D));

        /// <summary>The model shown; the stand-in holds it and builds no scene from it.</summary>
        public IModel Model
        {
            get => (IModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public static readonly DependencyProperty SelectedEntityProperty =
            DependencyProperty.Register(nameof(SelectedEntity), typeof(IPersistEntity), typeof(DrawingControl3D),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public IPersistEntity SelectedEntity
        {
            get => (IPersistEntity)GetValue(SelectedEntityProperty);
            set => SetValue(SelectedEntityProperty, value);
        }

        public double ModelOpacity { get; set; } = 1;

        /// <summary>The bounds of the model in view; with no scene built they are empty.</summary>
        public XbimRect3D ViewBounds { get; }

        /// <summary>The selected entities; setting a selection highlights it.</summary>
        public EntitySelection Selection
        {
            get => selection;
            set
            {
                selection = value;
                HighlighSelected(value?.FirstOrDefault());
            }
        }

        protected void SelectionDrivenSelectedEntityChange(IPersistEntity entity) => SelectedEntity = entity;

        /// <summary>Shows the selection in Highlighted; the stand-in itself draws nothing.</summary>
        protected virtual void HighlighSelected(IPersistEntity newVal) { }

        /// <summary>Would rebuild the scene from the models with the layer styler; there is no scene to rebuild, and camera, selection and cut plane stay.</summary>
        public void ReloadModel(ModelRefreshOptions options) { }

        /// <summary>Would frame the selection; without model geometry there is nothing to frame.</summary>
        public void ZoomSelected() { }

        /// <summary>Would frame the whole model; without model geometry there is nothing to frame.</summary>
        public void ViewHome() { }

        public void SetCutPlane(double posX, double posY, double posZ, double nrmX, double nrmY, double nrmZ) =>
            cutPlane = new Plane3D(new Point3D(posX, posY, posZ), new Vector3D(nrmX, nrmY, nrmZ));

        /// <summary>The cut plane set last, or null when there is none.</summary>
        public Plane3D GetCutPlane() => cutPlane;

        public void ClearCutPlane() => cutPlane = null;
    }
}

namespace Xbim.Presentation.LayerStyling
{
    /// <summary>Decides how the layers of a model are styled when the drawing control builds its scene.</summary>
    public interface ILayerStyler
    {
    }
}

namespace Xbim.Presentation.ModelGeomInfo
{
    /// <summary>A point picked on the model, with the entity it lies on.</summary>
    public class PointGeomInfo
    {
        public Point3D Point { get; set; }
        public IPersistEntity Entity { get; set; }
        public XbimVector3D ModelReferencePoint { get; set; }
    }
}

namespace Xbim.Presentation.IfcMetaDataControl
{
    /// <summary>A property, quantity or attribute row of an entity's metadata.</summary>
    public class PropertyItem
    {
        public string PropertySetName { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Units { get; set; }
        public int IfcLabel { get; set; }
    }
}

namespace Xbim.Presentation.XplorerPluginSystem
{
    /// <summary>Marks the window hosting the model view and its plug-ins.</summary>
    public interface IXbimXplorerPluginMasterWindow
    {
    }
}
