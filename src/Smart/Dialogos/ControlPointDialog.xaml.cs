/*
 * Dialog owned by the main window that collects a date, preset to the last control date, and a
 * text. The caller reads Date and InputString once it closes. The button handler and the Return
 * key share one acceptance check, and Date holds the picker's value from the last attempt even
 * when that attempt was rejected.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Smart.Dialogos
{
    public partial class ControlPointDialog : Window
    {
        public string InputString;
        public DateTime? Date = null;

        public ControlPointDialog(DateTime LastControl)
        {
            InitializeComponent();
            Activated += InputWindow_Activated;
            Date = LastControl;
            dp_date.SelectedDate = Date;
            Owner = Application.Current.MainWindow;
        }

        void InputWindow_Activated(object sender, EventArgs e)
        {
            dp_date.Focus();
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            Date = dp_date.SelectedDate;

            // Leaving either field empty keeps the dialog open with no message. The text is stored
            // only when accepted, so closing the window any other way leaves InputString null.
            if (tb_input_text.Text != null && tb_input_text.Text != "" && Date.HasValue)
            {
                InputString = tb_input_text.Text;
                Close();
            }
        }

        private void tb_message_KeyDown(object sender, KeyEventArgs e)
        {
            int vKey = KeyInterop.VirtualKeyFromKey(e.Key);

            // Return submits as if the button were pressed. Otherwise only keys in the Windows
            // virtual-key ranges for letters, top-row digits and numeric keypad 1–9 pass through,
            // and every other key is marked handled and swallowed.
            if ((e.Key == Key.Return) && (e.Key == Key.Return))
            {
                Button_Click(null, null);
                return;
            }

            if ((vKey >= 0x61 && vKey <= 0x69) || (vKey >= 0x41 && vKey <= 0x5A) || (vKey >= 0x30 && vKey <= 0x39))
            {
                return;
            }

            e.Handled = true;
        }
    }
}
