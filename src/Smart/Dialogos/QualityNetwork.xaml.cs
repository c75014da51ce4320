using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Lanravio.Dialogos;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para QualityNetwork.xaml
    /// </summary>
    public partial class QualityNetwork : Window
    {
        public QualityNetwork()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            tb_Header_Logic_Schedule.Text = Lanravio.Properties.Resources.Quality_Logic_Schedule_Header;
            tb_Header_durs_and_Floats.Text = Lanravio.Properties.Resources.Quality_durs_and_floats_Header;
            tb_Header_Forced_Starts.Text = Lanravio.Properties.Resources.Quality_forced_starts_Header;
            tb_Header_Inconsistent_Control.Text = Lanravio.Properties.Resources.Quality_Inconsistent_Control_Header;
        }

        private void Dg_Selected(object sender, MouseButtonEventArgs e)
        {

        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled and the window only hidden, so one instance is reused and the
            // grids keep their contents between openings.
            e.Cancel = true;
            Hide();
        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            // Each entry pairs a language name with its help document file; add a pair to offer
            // another language.
            List<Tuple<string, string>> languages = new List<Tuple<string, string>>
            {
                Tuple.Create("English", "Quality_Control_EN.xps")
            };

            Lanravio.Dialogos.ShowHelp sHelp1 = new Lanravio.Dialogos.ShowHelp("The Schedule Quality Control", languages);

            sHelp1.Show();
        }
    }
}
