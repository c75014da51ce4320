/*
 * A window owned by the application's main window; its button only closes it, and the deactivation
 * handler does nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para DialogPrint.xaml
    /// </summary>
    public partial class DialogPrint : Window
    {
        public DialogPrint()
        {
            InitializeComponent();
            // An owned window stays above its owner and minimizes with it.
            Owner = System.Windows.Application.Current.MainWindow;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
