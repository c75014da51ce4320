/*
 * Supplies a Syncfusion GridTreeControl with its rows on demand from a List<BimObject> held in the
 * control's DataContext. The list is captured once in OnAttached, which also subscribes the
 * RequestTreeItems handler that OnDetaching removes. A root request gets the whole list, and a
 * request under a BimObject gets that object's Childrens.
 */
using System.Windows;
using System.Windows.Interactivity;
using Syncfusion.Windows.Controls.Grid;

namespace Smart.Objetos
{
    public class BimBehavior : Behavior<GridTreeControl>
    {
        private System.Collections.Generic.List<BimObject> BimObjects;

        protected override void OnAttached()
        {
            base.OnAttached();
            // DataContext is read only here, so a later change of DataContext is not seen; a
            // DataContext that is not a List<BimObject> leaves the field null.
            this.BimObjects = (this.AssociatedObject as FrameworkElement).DataContext as System.Collections.Generic.List<BimObject>;
            this.AssociatedObject.RequestTreeItems +=
                new GridTreeRequestTreeItemsHandler(AssociatedObject_RequestTreeItems);

        }

        private void AssociatedObject_RequestTreeItems(object sender, GridTreeRequestTreeItemsEventArgs args)
        {
            // With no list the handler leaves ChildList unset, so the tree gets no rows.
            if (BimObjects == null) return;
            if (args.ParentItem == null)
            {
                args.ChildList = BimObjects;
            }
            else if (args.ParentItem as BimObject != null)
            {
                args.ChildList = (args.ParentItem as BimObject).Childrens;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Removal with a new delegate instance still works, because delegates are matched by
            // target and method.
            this.AssociatedObject.RequestTreeItems -=
                new GridTreeRequestTreeItemsHandler(AssociatedObject_RequestTreeItems);
        }
    }
}
