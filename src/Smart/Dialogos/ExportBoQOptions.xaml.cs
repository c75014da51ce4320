/*
 * Options dialog for exporting a bill of quantities: the cost basis, sums by level and element,
 * and whether to include activity images at a chosen model opacity. Validate keeps the dependent
 * controls consistent, and every option change and every show or hide runs it. It ends in Update,
 * which refreshes the opacity label and the warning swatches and raises UpdateModelOpacity. The
 * window is hidden rather than closed, so one instance can be shown again, and the caller reads
 * Res after each showing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Smart.Objetos;
using ImgSource = System.Drawing.Image;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para ExportBoQOptions.xaml
    /// </summary>
    public partial class ExportBoQOptions : Window
    {
        /// <summary>
        /// Becomes true only when Button_Click accepts; Window_Closing resets it to false.
        /// </summary>
        public bool Res = false;
        /// <summary>
        /// Set by the caller. When it is false, Validate clears and disables the image option.
        /// </summary>
        public bool ImagesEnabled;
        bool CanExport;

        public delegate void ModelOpacity_Handler();
        public event ModelOpacity_Handler UpdateModelOpacity;

        // Constructor
        public ExportBoQOptions(Proyect prj)
        {
            InitializeComponent();
                        
            // Owner can only be set to a window that has already been shown, so it is assigned
            // only once the main window has been loaded.
            if (Application.Current.MainWindow.IsLoaded)
                Owner = Application.Current.MainWindow;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The base line option needs a selected base line, so the dialog stays open with an
            // error instead of accepting.
            if ((rb_BasedOnBaseLineCosts.IsChecked.Value == true) && (cb_BaseLine.SelectedIndex == -1))
            {
                MessageBox.Show(Lanravio.Properties.Resources.BoQ_No_Base_Line_Txt_1 + "\n" + Lanravio.Properties.Resources.BoQ_No_Base_Line_Txt_2, Lanravio.Properties.Resources.BoQ_No_Base_Line_Cap, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (cb_ActivityImage.IsChecked.Value == true)
            {
                // This warning does not stop the export; Res is still set to true below.
                MessageBox.Show(Lanravio.Properties.Resources.BoQ_Images_Alert_Text_1 + "\r\n" + Lanravio.Properties.Resources.BoQ_Images_Alert_Text_2 + "\r\n" + Lanravio.Properties.Resources.BoQ_Images_Alert_Text_3, Lanravio.Properties.Resources.BoQ_Images_Alert_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            Res = true;
            Hide();
        }

        private void rb_BasedOn_Costs_Billing_Click(object sender, RoutedEventArgs e)
        {
            Validate();
        }

        private void cb_BaseLine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Validate();
        }

        private void cb_Sum_Level_Checked(object sender, RoutedEventArgs e)
        {
            Validate();
        }

        private void cb_Sum_Element_Checked(object sender, RoutedEventArgs e)
        {
            Validate();
        }

        private void cb_ActivityImage_Checked(object sender, RoutedEventArgs e)
        {
            Validate();
        }

        public void Validate()
        {
            // Images cannot be included while Variables.IsRotating is set, so the box is cleared
            // and a warning is shown.
            if (Variables.IsRotating)
            {
                if (cb_ActivityImage.IsChecked.Value)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.BoQ_Rotating_Text_1, Lanravio.Properties.Resources.BoQ_Rotating_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                    cb_ActivityImage.IsChecked = false; 
                }
                
            }
            // Handles calls raised during InitializeComponent, when controls declared later in the
            // XAML are still null.
            if (cb_Sum_Element == null || lb_ID == null)
                return;

            // Base Line Costs
            rb_BasedOnBaseLineCosts.IsEnabled = cb_BaseLine.Items.Count > 0;
            cb_BaseLine.IsEnabled = rb_BasedOnBaseLineCosts.IsChecked.Value;

            // When the base line option is active and nothing is picked, the first entry is
            // selected so the check in Button_Click passes. With an empty list the option was
            // disabled just above.
            if (cb_BaseLine.IsEnabled && cb_BaseLine.SelectedIndex == -1)
                cb_BaseLine.SelectedIndex = 0;

            // At least one cost basis must be chosen; the base line option counts only with a
            // selection.
            CanExport = rb_BasedOnCurrentCost.IsChecked.Value || rb_BasedOnBilling.IsChecked.Value || (rb_BasedOnBaseLineCosts.IsChecked.Value && cb_BaseLine.SelectedIndex >= 0);

            //Sum Elements
            cb_Sum_Element.IsEnabled = cb_Sum_Level.IsChecked.Value;
            lb_ID.IsEnabled = cb_Sum_Element.IsChecked.Value;
            cb_ID.IsEnabled = cb_Sum_Element.IsChecked.Value;

            // Element sums depend on level sums, so a checked element box that has just been
            // disabled is cleared.
            if (cb_Sum_Element.IsChecked.Value && !cb_Sum_Element.IsEnabled)
                cb_Sum_Element.IsChecked = false;


            // Images
            cb_ActivityImage.IsEnabled = ImagesEnabled;
            if (!ImagesEnabled)
            {
                cb_ActivityImage.IsChecked = false;
                cb_ActivityImage.IsEnabled = false;
            }

            // Final
            if (UpdateModelOpacity != null)
                UpdateModelOpacity();

            Update();
        }
        


        private void sl_opacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Equal values are skipped so Update does not run again when the slider already
            // matches the shared opacity.
            if (Variables.ModelOpacity == sl_opacity.Value)
                return;

            Variables.ModelOpacity = sl_opacity.Value;
            Update();
        }

        private void Update()
        {
            sl_opacity.IsEnabled = cb_ActivityImage.IsChecked.Value;
            lb_opacity.Content = Lanravio.Properties.Resources.BoQ_Opacity_Text_1 + " " + Variables.ModelOpacity.ToString("P0") + " " + Lanravio.Properties.Resources.BoQ_Opacity_Text_2 + ".";

            // The swatches turn yellow as a warning when images are on and the opacity, rounded to
            // two places, is below 0.75. For example, 0.744 rounds to 0.74 and warns, while 0.746
            // rounds to 0.75 and does not.
            bd_red.Fill = bd_orange.Fill = bd_green.Fill = (Math.Round(sl_opacity.Value, 2) < 0.75 && cb_ActivityImage.IsChecked.Value) ? Brushes.Yellow : Brushes.White;

            if (UpdateModelOpacity != null)
                UpdateModelOpacity();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Res = false;
            Hide();
            // The close is cancelled and the window hidden, so it stays alive for reuse; closing
            // this way counts as a cancel.
            e.Cancel = true;
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Validate();
        }
    }
}
