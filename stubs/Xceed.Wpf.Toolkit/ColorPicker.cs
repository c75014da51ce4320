// Stand-in for the Extended WPF Toolkit's ColorPicker (Xceed.Wpf.Toolkit). A drop-down of colour
// swatches (the named WPF colours, plus any other colour set in code) holding SelectedColor.
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Unlike the toolkit's ColorPicker, which derives from Control and also offers recent colours
    /// and a free colour editor, this stub is a plain ComboBox whose only choices are the swatches
    /// in Items.
    /// </summary>
    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor", typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public ColorPicker()
        {
            foreach (var named in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
                Items.Add(Swatch((Color)named.GetValue(null)));
            var swatch = new FrameworkElementFactory(typeof(Rectangle));
            swatch.SetValue(WidthProperty, 40.0);
            swatch.SetValue(HeightProperty, 12.0);
            swatch.SetValue(Shape.StrokeProperty, Brushes.Gray);
            swatch.SetBinding(Shape.FillProperty, new Binding());
            ItemTemplate = new DataTemplate { VisualTree = swatch };
        }

        public Color? SelectedColor
        {
            get => (Color?)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            SetCurrentValue(SelectedColorProperty, (SelectedItem as SolidColorBrush)?.Color);
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            var color = (Color?)e.NewValue;
            SolidColorBrush brush = null;
            if (color.HasValue)
            {
                brush = picker.Items.OfType<SolidColorBrush>().FirstOrDefault(b => b.Color == color.Value);
                if (brush == null) picker.Items.Add(brush = Swatch(color.Value));
            }
            picker.SetCurrentValue(SelectedItemProperty, brush);
        }

        private static SolidColorBrush Swatch(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
