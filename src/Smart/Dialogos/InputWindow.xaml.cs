/*
 * A modal prompt that asks for one line of text. Show fills in the message, title, default text
 * and button label, blocks in ShowDialog, then returns InputString. The constructor attaches the
 * window to the application's main window. Each activation focuses the input box and selects its
 * text, so typing replaces the default.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Smart.Dialogos
{
    /// <summary>
    /// Interaction logic for InputWindow.xaml
    /// </summary>
    public partial class InputWindow : Window
    {
        public InputWindow()
        {
            InitializeComponent();
            Activated += InputWindow_Activated;
            Owner = System.Windows.Application.Current.MainWindow;
        }

        public string InputString;
        /// <summary>
        /// Set to true only when the text is accepted; Show does not return it.
        /// </summary>
        public bool response;

        private void InputWindow_Activated(object sender, EventArgs e)
        {
            tb_input_text.Focus();
            tb_input_text.SelectAll();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Empty text keeps the window open. The text is stored only when accepted, so closing
            // the window any other way leaves InputString null, which Show then returns.
            if(tb_input_text.Text != null && tb_input_text.Text != "")
            {
                InputString = tb_input_text.Text;
                response = true;
                Close();
            }
        }

        public static string Show(string message = "", string title= "", string defaultText = "", string buttonText = "OK")
        {
            InputWindow wnd = new InputWindow();
            wnd.tb_message.Text = message;
            wnd.Title = title;
            wnd.tb_input_text.Text = defaultText;
            wnd.bt_return.Content = buttonText;
            wnd.ShowDialog();
            return wnd.InputString;
        }

        private void tb_message_KeyDown(object sender, KeyEventArgs e)
        {
            // Return accepts the text the same way the button does, so empty text still leaves the
            // window open.
            if(sender is TextBox && e.Key == Key.Return)
            {
                if (e.Key == Key.Return)
                {
                    Button_Click(null, null);
                    return;
                }
            }

            // Any other key passes only if its virtual-key code is a top-row digit (48–57), a
            // letter (65–90) or a numpad digit (96–105); every other key is marked handled.
            int key = KeyInterop.VirtualKeyFromKey(e.Key);//0-9 numpad is 96-105
            if ((key >= 96 && key <= 105) || (key >= 65 && key <= 90) || (key >= 48 && key <= 57)) // just a-z, 0-9 typing ok
                return;
            else
                e.Handled = true;
        }
    }
}
