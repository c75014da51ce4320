/*
 * Tool window that starts hidden and is owned by the main window. When it loses focus it becomes
 * Topmost, so it stays above other windows.
 */
using System;
using System.Windows;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para FindOptimals.xaml
    /// </summary>
    public partial class FindOptimals : Window
    {
        public delegate void SelectedOptionHandler(String option, double rate);
        public event SelectedOptionHandler SelectedOption;

        public FindOptimals()
        {
            InitializeComponent();
            Visibility = Visibility.Hidden;
            Owner = Application.Current.MainWindow;
        }
        public void Ocultar()
        {
            Visibility = Visibility.Hidden;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            ((Window)sender).Topmost = true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding the window keeps this instance alive, so it can be
            // shown again without being rebuilt.
            e.Cancel = true;
            Ocultar();
        }

    }
}
