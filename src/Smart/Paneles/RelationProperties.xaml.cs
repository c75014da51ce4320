/*
 * A relationship properties window that is hidden and shown again instead of being closed and
 * recreated. Mostrar shows it only when Variables.AutoShowRelationshipsPanel is set, and Ocultar
 * hides it and hands focus back to the main window. A close request is cancelled and turned into
 * Ocultar.
 */
#region NET
using System;
using System.Collections.Generic;
using System.Windows;
#endregion NET
#region AVALON
using Xceed.Wpf.Toolkit;
#endregion
#region Propias
using Smart.Objetos;

#endregion Propias

namespace Smart.Paneles
{
    /// <summary>
    ///     Lógica de interacción para RelationProperties.xaml
    /// </summary>
    public partial class RelationProperties : Window
    {
        public delegate void PropertyChangedHandler();
        public RelationProperties()
        {
            InitializeComponent();
            // Starts hidden, so the window appears only through Mostrar.
            Visibility = Visibility.Hidden;
        }

        public void SetCalendars(List<Calendario> li)
        {

        }

        private void CloseRelationDialog(object sender, RoutedEventArgs e)
        {
            Ocultar();


        }

        private void IntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var numericUpDown = (IntegerUpDown)sender;
        }

        public void Mostrar()
        {
            if (!Variables.AutoShowRelationshipsPanel) return;
            // An owned window stays above the main window and is minimized along with it.
            Owner = Application.Current.MainWindow;
            Visibility = Visibility.Visible;
        }

        public void Ocultar()
        {
            Visibility = Visibility.Hidden;
            // The null checks let hiding work during shutdown, when the application or its main
            // window may already be gone.
            if (Application.Current?.MainWindow != null)
                Application.Current.MainWindow.Focus();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            var window = (Window)sender;
            // Once the window loses activation it becomes topmost, so it stays above other
            // windows.
            window.Topmost = true;
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps this instance alive so Mostrar can show it again.
            e.Cancel = true;
            Ocultar();
        }
    }
}
