/*
 * Shows a dialog of options for importing or updating activities in a project, using radio buttons
 * and check boxes, and styles each selected option red and demi-bold and each unselected one black
 * and normal. The three styling handlers ignore their sender and event arguments, so the
 * constructor calls them with nulls to style the initial state. Their null checks make them return
 * early while some of the controls they touch are still null. Closing through Button_Click sets
 * response to true, and the help button opens a separate help window.
 */
using Lanravio;
using System;
using System.Windows;
using System.Windows.Media;

namespace Smart.Dialogos
{
    /// <summary>
    /// Interaction logic for Import_Activity_ProjectUpdate.xaml
    /// </summary>
    public partial class Import_Activity_ProjectUpdate : Window
    {
        /// <summary>
        /// Stays false unless Button_Click runs, so the caller can read it after the dialog closes
        /// to tell confirmation from any other way of closing.
        /// </summary>
        public bool response;



        public Import_Activity_ProjectUpdate()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            // The handlers are called directly so the options are styled to match their checked
            // states before the user changes anything.
            Main2Changed(null,null);
            rb_Costs(null,null);            
            rb_Qtty(null,null);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            response = true;
            Close();
        }

        private void rb_Qtty(object sender, RoutedEventArgs e)
        {
            // If either sub-option field is still null, nothing is styled or enabled.
            if (rb_Qtty_Sumarized == null || rb_Qtty_Complete == null) return;
            // The summarized and complete sub-options can only be chosen while rb_Qtty_All is
            // checked.
            rb_Qtty_Sumarized.IsEnabled = rb_Qtty_All.IsChecked.Value;
            rb_Qtty_Complete.IsEnabled = rb_Qtty_All.IsChecked.Value;
            // c gates the sub-option highlight. For example, if Sumarized is checked but None is
            // selected, c is false, so Sumarized stays black and normal.
            var c = rb_Qtty_All.IsChecked.Value;
            rb_Qtty_None.Foreground = rb_Qtty_None.IsChecked.Value ? Brushes.Red : Brushes.Black;
            rb_Qtty_None.FontWeight = rb_Qtty_None.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
            rb_Qtty_All.Foreground = rb_Qtty_All.IsChecked.Value ? Brushes.Red : Brushes.Black;
            rb_Qtty_All.FontWeight = rb_Qtty_All.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
            rb_Qtty_Sumarized.Foreground = rb_Qtty_Sumarized.IsChecked.Value & c ? Brushes.Red : Brushes.Black;
            rb_Qtty_Sumarized.FontWeight = rb_Qtty_Sumarized.IsChecked.Value & c ? FontWeights.DemiBold : FontWeights.Normal;
            rb_Qtty_Complete.Foreground = rb_Qtty_Complete.IsChecked.Value & c ? Brushes.Red : Brushes.Black;
            rb_Qtty_Complete.FontWeight = rb_Qtty_Complete.IsChecked.Value & c ? FontWeights.DemiBold : FontWeights.Normal;
        }

        private void rb_Costs(object sender, RoutedEventArgs e)
        {
            rb_Costs_Not_Update.Foreground = rb_Costs_Not_Update.IsChecked.Value ? Brushes.Red : Brushes.Black;
            rb_Costs_Not_Update.FontWeight = rb_Costs_Not_Update.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
            rb_Costs_All.Foreground = rb_Costs_All.IsChecked.Value ? Brushes.Red : Brushes.Black;
            rb_Costs_All.FontWeight = rb_Costs_All.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
            // The first two buttons are always styled; each later pair is styled only if its field
            // is non-null.
            if (rb_Costs_AC == null) return;
            rb_Costs_AC.Foreground = rb_Costs_AC.IsChecked.Value ? Brushes.Red : Brushes.Black;
            rb_Costs_AC.FontWeight = rb_Costs_AC.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
            if (rb_Actual_Costs_Not_Update == null) return;
            rb_Actual_Costs_Not_Update.Foreground = rb_Actual_Costs_Not_Update.IsChecked.Value ? Brushes.Red : Brushes.Black;
            rb_Actual_Costs_Not_Update.FontWeight = rb_Actual_Costs_Not_Update.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
        }

        private void Main2Changed(object sender, RoutedEventArgs e)
        {
            // Returns without styling anything while rb_UpdateOnly or cb_name is null.
            if (rb_UpdateOnly == null || cb_name == null) return;
            cb_color.Foreground = cb_color.IsChecked.Value ? Brushes.Red : Brushes.Black;
            cb_color.FontWeight = cb_color.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
            cb_name.Foreground = cb_name.IsChecked.Value ? Brushes.Red : Brushes.Black;
            cb_name.FontWeight = cb_name.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
            cb_description.Foreground = cb_description.IsChecked.Value ? Brushes.Red : Brushes.Black;
            cb_description.FontWeight = cb_description.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            // Each entry pairs a language label with a help file name. There is one Spanish entry.
            var files = new System.Collections.Generic.List<Tuple<string, string>>()
            {
                Tuple.Create("Spanish", @"Information_Structure_SP.xps"),
            };

            Lanravio.Dialogos.ShowHelp d = new Lanravio.Dialogos.ShowHelp("Bases de Datos de Precios y Sistema de Clasificación", files);
            // Show opens the help window without blocking this dialog.
            d.Show();
        }


    }
}
