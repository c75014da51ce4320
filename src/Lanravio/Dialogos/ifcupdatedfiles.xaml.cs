/*
 * Shows the updated model files and closes with Reload set to true only when the clicked button's
 * command parameter is "RELOAD"; callers read Reload after the window closes.
 */
using Smart.Objetos;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para IFCUpdatedFiles.xaml
    /// </summary>
    public partial class IFCUpdatedFiles : Window
    {
        List<IFCModel> Models;
        public bool Reload;

        public IFCUpdatedFiles(List<IFCModel> models)
        {
            InitializeComponent();
            dg_files.ItemsSource = models;
            Models = models;
            this.Owner = Application.Current.MainWindow;
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            Button bt = (Button)sender;
            string results = (string)bt.CommandParameter;

            if (results == "RELOAD")
            {
                Reload = true;
            }
            else
            {
                Reload = false;
            }

            Close();
        }
    }
}
