/*
 * Supplies a Syncfusion GridTreeControl with a two-level resource tree: Proyect.Chapters at the
 * root and each Chapter's Resources below it. The Proyect is taken once from the control's
 * DataContext in OnAttached, which subscribes the handler that OnDetaching removes.
 */
using System.Windows;
using System.Windows.Interactivity;
using Syncfusion.Windows.Controls.Grid;

namespace Smart.Objetos
{
    public class ResourceBehavior : Behavior<GridTreeControl>
    {
        private Proyect proyect;

        protected override void OnAttached()
        {
            base.OnAttached();
            this.proyect = (this.AssociatedObject as FrameworkElement).DataContext as Proyect;
            this.AssociatedObject.RequestTreeItems +=
                new GridTreeRequestTreeItemsHandler(AssociatedObject_RequestTreeItems);

        }

        private void AssociatedObject_RequestTreeItems(object sender, GridTreeRequestTreeItemsEventArgs args)
        {
            // A DataContext that is not a Proyect leaves the field null and the tree empty.
            if (proyect == null) return;
            if (args.ParentItem == null)
            {
                args.ChildList = proyect.Chapters;
            }
            else if (args.ParentItem is Chapter)
            {
                args.ChildList = (args.ParentItem as Chapter).Resources;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            this.AssociatedObject.RequestTreeItems -=
                new GridTreeRequestTreeItemsHandler(AssociatedObject_RequestTreeItems);
        }
    }
}
