/*
 * Small confirmation dialog whose button will not close it until a sheet is chosen in
 * cb_Sheet_name; Res is true only when that button closed it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para Import_UnitCostExcel.xaml
    /// </summary>
    public partial class ImportUnitCostExcel : Window
    {
        public bool Res = false;

        public ImportUnitCostExcel()
        {
            this.InitializeComponent();
            this.Owner = Application.Current.MainWindow;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.Valid_ID()) { return; }
            this.Close();
            // Set after Close because Window_Closed resets Res to false during the close.
            this.Res = true;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            this.Res = false;
        }

        private bool Valid_ID()
        {
            return cb_Sheet_name.SelectedItem == null;
        }
    }
}
