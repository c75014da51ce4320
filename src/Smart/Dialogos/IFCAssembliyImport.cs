using System.Windows;
using System.Windows.Controls;

namespace Smart.Dialogos
{
    /// <summary>
    /// Asked while model elements are linked to activities by their classification code, when the
    /// element is an assembly: Response is "Assembly" to assign the whole assembly to the activity,
    /// "Elements" to go on with its elements, each by its own code; it stays null when the window
    /// is closed, which also means the elements.
    /// </summary>
    public class IFCAssembliyImport : Window
    {
        public string Response;

        public IFCAssembliyImport(string code, string name, int childCount)
        {
            Title = Lanravio.Properties.Resources.IFC_Error_Assign_Cap;
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(Answer("Assembly", Lanravio.Properties.Resources.IFC_Assembly_Import_Assembly));
            buttons.Children.Add(Answer("Elements", Lanravio.Properties.Resources.IFC_Assembly_Import_Elements));
            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(new TextBlock
            {
                Text = string.Format(Lanravio.Properties.Resources.IFC_Assembly_Import_Text, code, name, childCount),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 400,
                Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(buttons);
            Content = panel;
        }

        Button Answer(string response, string text)
        {
            Button button = new Button { Content = text, Margin = new Thickness(5, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
            button.Click += (sender, e) => { Response = response; Close(); };
            return button;
        }
    }
}
