/*
 * Supplies a Syncfusion GridTreeControl with project activities on demand, reading the Proyect
 * from the control's DataContext once when the behavior attaches. A root request gets
 * Project.Activities, and a request under an ActivityNode gets its Childrens. Attaching also sets
 * cells to activate on double-click, and the handler is removed on detach.
 */
using System.Windows;
using System.Windows.Interactivity;
using Syncfusion.Windows.Controls.Grid;

namespace Smart.Objetos {
    public class RequestTreeItemsBehavior : Behavior<GridTreeControl> {
        public Proyect Project;


        protected override void OnAttached() {
            base.OnAttached();
            this.Project = (this.AssociatedObject as FrameworkElement).DataContext as Proyect;
            // Cells enter edit mode only on a double-click, not on a single click.
            this.AssociatedObject.Model.Options.ActivateCurrentCellBehavior = GridCellActivateAction.DblClickOnCell;
            this.AssociatedObject.RequestTreeItems +=
                new GridTreeRequestTreeItemsHandler(AssociatedObject_RequestTreeItems);
        }

        private void AssociatedObject_RequestTreeItems(object sender, GridTreeRequestTreeItemsEventArgs args) {
            // With no Proyect in DataContext the tree is left empty.
            if (Project == null) return;

            if (args.ParentItem == null) {
                args.ChildList = Project.Activities;
            } else if (args.ParentItem is ActivityNode) {
                args.ChildList = (args.ParentItem as ActivityNode).Childrens;
            }
        }

        protected override void OnDetaching() {
            base.OnDetaching();
            // A new delegate with the same target and method removes the earlier subscription.
            this.AssociatedObject.RequestTreeItems -=
                new GridTreeRequestTreeItemsHandler(AssociatedObject_RequestTreeItems);
        }
    }
}
