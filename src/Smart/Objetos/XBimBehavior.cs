/*
 * Builds a Syncfusion GridTreeControl tree lazily from an xBIM IfcStore held in the control's
 * DataContext. A root request wraps the model's first IIfcProject in a BimObject with an
 * XbimModelViewModel. Expanding a node creates a BimObject for each child of that node's view
 * model, hands them to the grid as its child list and also appends each one to the parent through
 * AddChildren. The store is read once on attach, and the handler is removed on detach.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Interactivity;

using Syncfusion.Windows.Controls.Grid;

using Xbim.Ifc;
using Xbim.Ifc2x3.GeometricModelResource;
using Xbim.Ifc2x3.ProductExtension;
using Xbim.Ifc2x3.MeasureResource;
using Xbim.Ifc2x3.ProfileResource;
using Xbim.Ifc2x3.RepresentationResource;
using Xbim.Ifc2x3.SharedBldgElements;
using Xbim.Ifc2x3.TopologyResource;
using Xbim.Ifc2x3.Kernel;

using Xbim.ModelGeometry.Scene;
using Xbim.Common.Geometry;

namespace Smart.Objetos
{
    public class XBimBehavior : Behavior<GridTreeControl>
    {
        private Xbim.Ifc.IfcStore Model;

        protected override void OnAttached()
        {
            base.OnAttached();
            this.Model = (this.AssociatedObject as FrameworkElement).DataContext as Xbim.Ifc.IfcStore;
            this.AssociatedObject.RequestTreeItems +=
                new GridTreeRequestTreeItemsHandler(AssociatedObject_RequestTreeItems);

        }

        private void AssociatedObject_RequestTreeItems(object sender, GridTreeRequestTreeItemsEventArgs args)
        {
            // A DataContext that is not an IfcStore leaves the field null and the tree empty.
            if (Model == null) return;
            if (args.ParentItem == null)
            {
                var BimObjects = new List<BimObject>();
                // FirstOrDefault returns null when the model has no IIfcProject, and the next line
                // then throws on Project.EntityLabel, so the model must contain a project.
                var Project = Model.Instances.OfType<Xbim.Ifc4.Interfaces.IIfcProject>().FirstOrDefault();
                // The entity label becomes the row ID and the project name the Level text; the
                // view model supplies the children for later expansion.
                BimObjects.Add(new BimObject() { ID = Project.EntityLabel.ToString(), Level = Project.Name, xBimModelView = new Xbim.Ifc.ViewModels.XbimModelViewModel(Project) });
                args.ChildList = BimObjects;
            }
            else
            {
                var BimObjects = new List<BimObject>();
                // Every non-root parent is cast to BimObject, so any other item type throws
                // InvalidCastException.
                var obj = (BimObject)args.ParentItem;
                // Each request builds fresh BimObject instances from the view model's Children and
                // calls AddChildren for each, so a node requested twice gets another set appended.
                foreach (var children in obj.xBimModelView.Children) { BimObject b; BimObjects.Add( b = new BimObject() { ID = children.EntityLabel.ToString(), Level = children.Name, xBimModelView = children } ); obj.AddChildren(b); }
                args.ChildList = BimObjects;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Unsubscribing with a new delegate of the same method removes the subscription made
            // in OnAttached.
            this.AssociatedObject.RequestTreeItems -=
                new GridTreeRequestTreeItemsHandler(AssociatedObject_RequestTreeItems);
        }
    }
}
