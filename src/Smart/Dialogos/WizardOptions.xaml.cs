/*
 * Dialog owned by the main window that closes when its button is clicked.
 */
using System;
using System.Windows;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para Wizard_Options.xaml
    /// </summary>
    public partial class WizardOptions : Window
    {
        public WizardOptions()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }

        /// <summary>
        /// Deactivation is handled but does nothing.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
