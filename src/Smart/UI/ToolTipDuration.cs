/*
 * A white box with a gray border that holds one TextBlock, read and written through Text; it
 * starts empty and carries a default ScaleTransform as its RenderTransform.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace Smart.UI
{
    public class ToolTipDuration : Border
    {
        private readonly TextBlock TextBlock;
        public string Text { get => TextBlock.Text; set=>TextBlock.Text=value; }
        public ToolTipDuration()
        {
            TextBlock = new TextBlock() { Text = "", };
            Background = Brushes.White;
            BorderBrush = Brushes.Gray;
            BorderThickness = new System.Windows.Thickness(1);
            TextBlock.Margin = new System.Windows.Thickness(5, 1, 5, 1);
            this.Child = TextBlock;
            RenderTransform = new ScaleTransform();
        }
    }
}
