/*
 * Options dialog for a Primavera export. It pre-fills the project ID from the first activity of
 * the given project and refuses to confirm while that ID is empty or contains <, > or &. It also
 * keeps the resource radio buttons and the assignment checkbox in step with the resources
 * checkbox. The caller reads Res after the window has closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Smart.Objetos;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para ExportPrimaveraOptions.xaml
    /// </summary>
    public partial class ExportPrimaveratOptions : Window
    {
        public bool Res = false;

        public ExportPrimaveratOptions(Proyect prj)
        {
            this.InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            // prj.AllActivites must hold at least one element, or this indexing throws.
            this.tb_Prj_ID.Text = prj.AllActivites[0].Id;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.Valid_ID()) { return; }
            // Close raises Window_Closed synchronously, and that handler clears Res, so Res is set
            // to true only afterwards; closing the window any other way leaves it false.
            this.Close();
            this.Res = true;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            this.Res = false;
        }

        private void cb_Resources_Checked(object sender, RoutedEventArgs e)
        {
            // This handler can run while InitializeComponent is still building the window, before
            // the radio buttons exist.
            if (this.rb_AllResources == null || this.rb_OnlyResInUse == null) { return; }
            this.rb_OnlyResInUse.IsEnabled = this.cb_Resources.IsChecked.Value ? true : false;
            if (!this.rb_OnlyResInUse.IsEnabled) { this.rb_OnlyResInUse.IsChecked = false; }

            this.rb_AllResources.IsEnabled = this.cb_Resources.IsChecked.Value ? true : false;
            if (!this.rb_AllResources.IsEnabled) { this.rb_AllResources.IsChecked = false; }

            // When resources are on and neither scope is chosen, the in-use option becomes the
            // default, so one scope is always selected.
            if (this.cb_Resources.IsChecked.Value)
            {
                if (!this.rb_OnlyResInUse.IsChecked.Value)
                {
                    if (!this.rb_AllResources.IsChecked.Value)
                    {
                        this.rb_OnlyResInUse.IsChecked = true;
                    }
                }
            }

            this.cb_ResAssigt.IsEnabled = this.cb_Resources.IsChecked.Value ? true : false;
            if (!this.cb_Resources.IsChecked.Value)
            {
                this.cb_ResAssigt.IsChecked = false;
            }
        }

        private void tb_Prj_ID_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Yellow marks an ID that Valid_ID rejects, updated on every key release.
            this.tb_Prj_ID.Background = this.Valid_ID() ? Brushes.Yellow : Brushes.White;
        }

        private bool Valid_ID()
        {
            // Returns true when the ID is rejected, which is why callers treat true as a reason to
            // stop.
            return this.tb_Prj_ID.Text == "" || this.tb_Prj_ID.Text.Contains("<") || this.tb_Prj_ID.Text.Contains(">") || this.tb_Prj_ID.Text.Contains("&");
        }
    }
}
