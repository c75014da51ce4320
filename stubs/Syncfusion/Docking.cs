// Stand-in for the Syncfusion DockingManager (Syncfusion.Windows.Tools.Controls, Syncfusion.Tools.Wpf).
// A plain tab host: each child is a tab titled by its Header (else its Name or type), and the dock
// state (the selected tab, the children and their state) is written as XML. No floating, docking or
// auto-hide.
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Syncfusion.Windows.Tools.Controls
{
    public enum DockState { Dock, Hidden, AutoHidden }

    public class DockingManager : TabControl
    {
        private static readonly DependencyProperty HeaderProperty = DependencyProperty.RegisterAttached(
            "Header", typeof(object), typeof(DockingManager));

        public ItemCollection Children => Items;

        public Dock DockTabAlignment
        {
            get { return TabStripPlacement; }
            set { TabStripPlacement = value; }
        }

        /// <summary>The title of a child's tab.</summary>
        public static void SetHeader(DependencyObject element, object value)
        {
            element.SetValue(HeaderProperty, value);
        }

        /// <summary>A child is Hidden while collapsed, else docked (this host never auto-hides).</summary>
        public static DockState GetState(UIElement element)
        {
            return element.Visibility == Visibility.Collapsed ? DockState.Hidden : DockState.Dock;
        }

        public void SaveDockState(string fileName)
        {
            using (XmlWriter writer = XmlWriter.Create(fileName, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("DockingManager");
                writer.WriteAttributeString("ActiveIndex", SelectedIndex.ToString());
                writer.WriteAttributeString("DockTabAlignment", DockTabAlignment.ToString());
                foreach (object child in Items)
                {
                    writer.WriteStartElement("Child");
                    writer.WriteAttributeString("Name", HeaderOf(child));
                    writer.WriteAttributeString("State", (child is UIElement element ? GetState(element) : DockState.Dock).ToString());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            ((TabItem)element).Header = (item as DependencyObject)?.GetValue(HeaderProperty) ?? HeaderOf(item);
        }

        private static string HeaderOf(object child)
        {
            string name = (child as FrameworkElement)?.Name;
            return string.IsNullOrEmpty(name) ? child.GetType().Name : name;
        }
    }
}
