/*
 * Shows schedule quality checks in grids whose headers are read from resources. Choosing a grid
 * row maps it back to an Activity and raises SelectedActivityEvent for a subscriber to show it.
 * Closing only hides the window, so the same instance can be shown again. The help button opens an
 * English help document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lanravio.Dialogos;
using Smart.Objetos;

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

        /// <summary>
        /// res is optional, and Dg_Selected never passes it.
        /// </summary>
        public delegate void SelectedActivityHandler(Activity Activity, Resource res = null);
        public event SelectedActivityHandler SelectedActivityEvent;

        /// <summary>
        /// Every grid lists dictionary entries keyed by the activity id. A repetition is not in the
        /// id index, so its process is selected, as a click on it in the Gantt does.
        /// </summary>
        private void Dg_Selected(object sender, MouseButtonEventArgs e)
        {
            var row = ((DataGrid)sender).SelectedItem;
            if (row == null) return;
            // Key is read by reflection, so the handler works with any dictionary entry type bound
            // to the grid; the key must be a string.
            var id = (string)row.GetType().GetProperty("Key").GetValue(row);
            if (!Variables.ActivityIndex.TryGetValue(id, out Activity activity))
                activity = MainWindow.Proyect.SortedActivites.Find(x => x.Id == id)?.ParentProcess;
            // Nothing is raised when neither lookup finds an activity.
            if (activity != null) SelectedActivityEvent?.Invoke(activity);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancel_Click's Close also comes through here, so Cancel only hides the window as
            // well.
            e.Cancel = true;
            Hide();
        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            // Each entry pairs a language's display name with its XPS help file.
            List<Tuple<string, string>> languages = new List<Tuple<string, string>>
            {
                Tuple.Create("English", "Quality_Control_EN.xps")
            };

            Lanravio.Dialogos.ShowHelp sHelp1 = new Lanravio.Dialogos.ShowHelp("The Schedule Quality Control", languages);

            sHelp1.Show();
        }
    }
}
