// Stand-in for System.Windows.Interactivity (Blend SDK): Behavior<T> and Interaction.Behaviors.
// Attaching sets AssociatedObject and calls OnAttached; detaching calls OnDetaching and clears it.
// Both happen from XAML (adding a behaviour to i:Interaction.Behaviors attaches it to the element
// at once; removing it detaches it) and from explicit Attach/Detach calls.
using System.Collections.ObjectModel;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/interactivity", "System.Windows.Interactivity")]

namespace System.Windows.Interactivity
{
    public abstract class Behavior : DependencyObject
    {
        protected DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == AssociatedObject) return;
            if (AssociatedObject != null)
                throw new InvalidOperationException("The behavior is already attached to another element.");
            AssociatedObject = dependencyObject;
            if (dependencyObject != null) OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObject == null) return;
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected new T AssociatedObject => (T)base.AssociatedObject;
    }

    public static class Interaction
    {
        // Registered under another name than "Behaviors", so that XAML reaches the collection
        // through GetBehaviors (which creates it) and adds the behaviours to it.
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (!(obj.GetValue(BehaviorsProperty) is BehaviorCollection behaviors))
            {
                behaviors = new BehaviorCollection(obj);
                obj.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }

    public sealed class BehaviorCollection : Collection<Behavior>
    {
        private readonly DependencyObject owner;

        internal BehaviorCollection(DependencyObject owner) => this.owner = owner;

        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(owner);
        }

        protected override void SetItem(int index, Behavior item)
        {
            this[index].Detach();
            base.SetItem(index, item);
            item.Attach(owner);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Detach();
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var behavior in this) behavior.Detach();
            base.ClearItems();
        }
    }
}
