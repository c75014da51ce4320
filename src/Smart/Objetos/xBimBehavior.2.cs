/*
 * Attached to a Syncfusion GridTreeControl, it fills the tree on demand from an IFC model. When
 * attached, it reads the IfcStore from the control's DataContext once and subscribes to
 * RequestTreeItems. The top level is built from the model's first project, and each expansion
 * wraps the parent's xBim view-model children as BimObject rows.
 */
using System.Collections.Generic;
using Xbim.Ifc4.Interfaces;
using Xbim.Presentation;
using Syncfusion.Windows.Controls.Grid;
using System.Linq;
using System.Windows.Interactivity;
using System.Windows;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc.ViewModels;
using Xbim.ModelGeometry.Scene;


namespace Smart.Objetos
{
    public class xBimBehavior : Behavior<GridTreeControl>
    {
        private IfcStore Model;
        protected override void OnAttached()
        {
            base.OnAttached();

            // If DataContext is not an IfcStore, Model stays null and every later request returns
            // without supplying rows. A later DataContext change is not picked up.
            Model = AssociatedObject.DataContext as IfcStore;
            AssociatedObject.RequestTreeItems += AssociatedObject_RequestTreeItems;
        }

        private void AssociatedObject_RequestTreeItems(object sender, GridTreeRequestTreeItemsEventArgs args)
        {
            if (Model == null) return;

            // A null ParentItem is the grid asking for the top level, which here is a single row
            // for the project.
            if (args.ParentItem == null)
            {
                var List = new List<BimObject>();
                var Proyecto = Model.Instances.OfType<IIfcProject>().FirstOrDefault();
                // Level takes the project name, or null when the IFC name is unset.
                List.Add(new BimObject() {ID = Proyecto.EntityLabel.ToString() ?? "", Level = Proyecto.Name.HasValue ? (string)Proyecto.Name.Value : null, xBimModelView = new XbimModelViewModel(Proyecto, null) });
                args.ChildList = List;
            }
            else
            {
                var   List = new List<BimObject>();
                // Rows are only produced by this handler, so the parent is a BimObject whose
                // xBimModelView gives the next level.
                var Obj = (BimObject) args.ParentItem;
                foreach (var Child in Obj.xBimModelView.Children)
                {
                    var xx= new BimObject() { ID = Child.EntityLabel.ToString() ?? "", Level = Child.Name, xBimModelView = Child };
                    List.Add(xx);
                    // Besides going to the grid, each child row is also recorded on its parent
                    // BimObject.
                    Obj.AddChildren(xx);
                }
                args.ChildList = List;
            }

        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Unsubscribing stops the control from calling into this behavior after it is removed.
            AssociatedObject.RequestTreeItems -= AssociatedObject_RequestTreeItems;
        }


    }
}
