/*
 * Copies five checkbox states into static settings on Variables and closes. IsOk becomes true only
 * when the confirm handler runs, so the caller can tell whether those settings were written.
 * Cancel closes without touching Variables, so earlier values remain.
 */
using Smart.Objetos;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para CleanProject.xaml
    /// </summary>
    public partial class CleanProject : Window
    {
        /// <summary>
        /// Stays false unless Button_Click ran; the caller reads it after the window closes.
        /// </summary>
        public bool IsOk = false;

        public CleanProject()
        {
            InitializeComponent();
            Owner = System.Windows.Application.Current.MainWindow;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // A checkbox left in the null (indeterminate) state counts as false.
            Variables.WithoutQuantities = btn_WithoutQuantities.IsChecked.GetValueOrDefault();
            Variables.DurationIsOne = btn_DurationIsOne.IsChecked.GetValueOrDefault();
            Variables.WithoutResources = btn_WithoutResources.IsChecked.GetValueOrDefault();
            Variables.WithoutRelations = btn_WithoutRelations.IsChecked.GetValueOrDefault();
            Variables.WithoutActivities = btn_WithoutUse.IsChecked.GetValueOrDefault();
            IsOk = true;
            Close();
        }

        private void Button_Cancel(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
