/*
 * Dialog for the first import wizard step, with one radio pair for a new project versus adding to
 * one and another for a local IFC file versus the CDE. It loads both choices from Variables,
 * writes them back on every change, marks the chosen options in red, dims the unchosen image and
 * thickens its border. The caller reads Result after the window closes: true from the Load
 * handler, Space or Return, and false from Escape.
 */
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para WizardImport_Phase_1.xaml
    /// </summary>
    public partial class WizardImport_Phase_1 : Window
    {
        /// <summary>
        /// Stays false when the window is closed any other way.
        /// </summary>
        public bool Result;

        /// <summary>
        /// Blocks rb_Check_Changed while the constructor sets the radios; otherwise, once rb_New is
        /// set but before rb_Local_IFC is, WizardFromLocal could be overwritten from a default
        /// value.
        /// </summary>
        private bool IsInitializing = true;

        public WizardImport_Phase_1()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;

            rb_New.IsChecked = Variables.NewWizard;
            rb_Add.IsChecked = !Variables.NewWizard;
            rb_Local_IFC.IsChecked = Variables.WizardFromLocal;
            rb_CDE_IFC.IsChecked = !Variables.WizardFromLocal;

            IsInitializing = false;
            // Applied once by hand so colours, opacity and borders match the loaded state.
            rb_Check_Changed(null, null);
        }

        private void Load(object sender, RoutedEventArgs e)
        {
            Result = true;
            this.Close();
        }

        private void rb_Check_Changed(object sender, RoutedEventArgs e)
        {
            // Named elements can still be null when events fire during InitializeComponent.
            if (rb_New == null || rb_Local_IFC == null || IsInitializing) return;

            Variables.NewWizard = (bool)rb_New.IsChecked;
            Variables.WizardFromLocal = (bool)rb_Local_IFC.IsChecked;
            rb_Local_IFC.Foreground = Variables.WizardFromLocal ? Brushes.Red : Brushes.Black;
            rb_CDE_IFC.Foreground = Variables.WizardFromLocal ? Brushes.Black : Brushes.Red;
            rb_New.Foreground = Variables.NewWizard ? Brushes.Red : Brushes.Black;
            rb_Add.Foreground = Variables.NewWizard ? Brushes.Black : Brushes.Red;

            // Full opacity for the chosen project option, 0.3 for the other.
            Im_New.Opacity = (bool)rb_New.IsChecked ? 1.0 : 0.3;
            Im_Add.Opacity = (bool)rb_Add.IsChecked ? 1.0 : 0.3;
            bd_New_Project.BorderThickness = (bool)rb_New.IsChecked ? new Thickness(2) : new Thickness(1);
            bd_Add_Project.BorderThickness = (bool)rb_Add.IsChecked ? new Thickness(2) : new Thickness(1);
        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            var pdfFiles = new List<Tuple<string, string>>() { Tuple.Create("Spanish", "Information_Structure_SP.xps"), };
            ShowHelp showHelp = new ShowHelp("Bases de Datos de Precios y Sistema de Clasificación", pdfFiles);
            showHelp.Show();
        }

        /// <summary>
        /// Clicking the image selects its radio button; if it is already selected, the click is
        /// left unhandled.
        /// </summary>
        private void Im_New_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((bool)rb_New.IsChecked) return;
            rb_New.IsChecked = !rb_New.IsChecked;
            bd_New_Project.BorderThickness = (bool)rb_New.IsChecked ? new Thickness(2) : new Thickness(1);
            bd_Add_Project.BorderThickness = (bool)rb_Add.IsChecked ? new Thickness(2) : new Thickness(1);
            e.Handled = true;
        }

        private void Im_Add_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((bool)rb_Add.IsChecked) return;
            rb_Add.IsChecked = !rb_Add.IsChecked;
            bd_New_Project.BorderThickness = (bool)rb_New.IsChecked ? new Thickness(2) : new Thickness(1);
            bd_Add_Project.BorderThickness = (bool)rb_Add.IsChecked ? new Thickness(2) : new Thickness(1);
            e.Handled = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape cancels, while Space and Return accept like the Load handler.
            if (e.Key == Key.Escape)
            {
                Result = false;
                this.Close();
            }
            else if (e.Key == Key.Space || e.Key == Key.Return)
            {
                Result = true;
                this.Close();
            }
        }
    }
}
