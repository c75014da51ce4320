// Stand-in for the Extended WPF Toolkit's numeric up-downs (Xceed.Wpf.Toolkit DoubleUpDown and
// IntegerUpDown). A text box with two spin buttons: Value is kept between Minimum and Maximum, the
// buttons and the Up/Down keys step it by Increment, typed text becomes Value on Enter or when focus
// leaves, and every change of Value raises ValueChanged (old and new value boxed as object).
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class DoubleUpDown : CommonNumericUpDown<double> { }

    public class IntegerUpDown : CommonNumericUpDown<int> { }

    /// <summary>
    /// Unlike the toolkit's class, which comes through NumericUpDown and UpDownBase and adds
    /// FormatString, AllowSpin, ShowButtonSpinner and mouse-wheel spinning, this stub derives
    /// straight from Control and has none of those, so XAML naming one of them finds no property to
    /// set here.
    /// </summary>
    public abstract class CommonNumericUpDown<T> : Control
        where T : struct, IComparable<T>, IFormattable, IConvertible
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(T?), typeof(CommonNumericUpDown<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged, ClampValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(T?), typeof(CommonNumericUpDown<T>), new PropertyMetadata(null, OnRangeChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(T?), typeof(CommonNumericUpDown<T>), new PropertyMetadata(null, OnRangeChanged));

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            "Increment", typeof(T?), typeof(CommonNumericUpDown<T>),
            new PropertyMetadata(Convert.ChangeType(1, typeof(T), CultureInfo.InvariantCulture)));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(CommonNumericUpDown<T>), new PropertyMetadata(string.Empty, OnTextChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>),
            typeof(CommonNumericUpDown<T>));

        private bool showingValue;
        private TextBox textBox;

        protected CommonNumericUpDown()
        {
            // The template is set as a local value, which outranks any Style setter, so a Template
            // given by a style is ignored here, unlike in the toolkit's themed control, where a
            // style can replace it.
            Template = SpinTemplate.Instance;
            Focusable = false;
            Background = SystemColors.WindowBrush;
            BorderBrush = SystemColors.ControlDarkBrush;
            BorderThickness = new Thickness(1);
        }

        public T? Value { get => (T?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public T? Minimum { get => (T?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public T? Maximum { get => (T?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
        public T? Increment { get => (T?)GetValue(IncrementProperty); set => SetValue(IncrementProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            textBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (GetTemplateChild("PART_Up") is ButtonBase up) up.Click += (s, e) => Spin(1);
            if (GetTemplateChild("PART_Down") is ButtonBase down) down.Click += (s, e) => Spin(-1);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Enter) CommitText();
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Spin(e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
        }

        private void CommitText() => textBox?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        // Steps from the current value (none counts as 0), stopping at Minimum/Maximum and at the
        // limits of T.
        private void Spin(int direction)
        {
            CommitText();
            if (!Increment.HasValue) return;
            var culture = CultureInfo.InvariantCulture;
            double next = (Value.HasValue ? Value.Value.ToDouble(culture) : 0) + direction * Increment.Value.ToDouble(culture);
            if (Minimum.HasValue) next = Math.Max(next, Minimum.Value.ToDouble(culture));
            if (Maximum.HasValue) next = Math.Min(next, Maximum.Value.ToDouble(culture));
            try { SetCurrentValue(ValueProperty, Convert.ChangeType(next, typeof(T), culture)); }
            catch (OverflowException) { }
        }

        private static object ClampValue(DependencyObject d, object baseValue)
        {
            var upDown = (CommonNumericUpDown<T>)d;
            var value = (T?)baseValue;
            if (!value.HasValue) return baseValue;
            if (upDown.Minimum.HasValue && value.Value.CompareTo(upDown.Minimum.Value) < 0) return upDown.Minimum.Value;
            if (upDown.Maximum.HasValue && value.Value.CompareTo(upDown.Maximum.Value) > 0) return upDown.Maximum.Value;
            return baseValue;
        }

        private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            d.CoerceValue(ValueProperty);

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var upDown = (CommonNumericUpDown<T>)d;
            upDown.ShowValue();
            upDown.RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        // Text typed or set in code becomes Value; text that is no number of type T is put back.
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var upDown = (CommonNumericUpDown<T>)d;
            if (upDown.showingValue) return;
            var text = (string)e.NewValue;
            try
            {
                upDown.SetCurrentValue(ValueProperty, string.IsNullOrWhiteSpace(text)
                    ? null : Convert.ChangeType(text, typeof(T), CultureInfo.CurrentCulture));
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException) { }
            upDown.ShowValue();
        }

        private void ShowValue()
        {
            showingValue = true;
            try { SetCurrentValue(TextProperty, Value.HasValue ? Value.Value.ToString("G15", CultureInfo.CurrentCulture) : string.Empty); }
            finally { showingValue = false; }
        }
    }

    // Border, text box and two spin buttons, shared by both up-downs.
    internal static class SpinTemplate
    {
        internal static readonly ControlTemplate Instance = Create();

        private static ControlTemplate Create()
        {
            var text = new FrameworkElementFactory(typeof(TextBox), "PART_TextBox");
            text.SetValue(Control.BorderThicknessProperty, new Thickness(0));
            text.SetValue(Control.BackgroundProperty, Brushes.Transparent);
            text.SetValue(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);
            text.SetBinding(TextBox.TextProperty, new Binding("Text") { RelativeSource = RelativeSource.TemplatedParent });

            var buttons = new FrameworkElementFactory(typeof(UniformGrid));
            buttons.SetValue(UniformGrid.RowsProperty, 2);
            buttons.SetValue(DockPanel.DockProperty, Dock.Right);
            buttons.AppendChild(SpinButton("PART_Up", "\u25B4"));
            buttons.AppendChild(SpinButton("PART_Down", "\u25BE"));

            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(buttons);
            panel.AppendChild(text);

            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.AppendChild(panel);

            var template = new ControlTemplate(typeof(Control)) { VisualTree = border };
            template.Seal();
            return template;
        }

        private static FrameworkElementFactory SpinButton(string name, string glyph)
        {
            var button = new FrameworkElementFactory(typeof(RepeatButton), name);
            button.SetValue(ContentControl.ContentProperty, glyph);
            button.SetValue(Control.PaddingProperty, new Thickness(0));
            button.SetValue(Control.FontSizeProperty, 9.0);
            button.SetValue(FrameworkElement.WidthProperty, 16.0);
            button.SetValue(UIElement.FocusableProperty, false);
            return button;
        }
    }
}
