/*
 * Shows a list of activity nodes in a grid owned by the main window and lets the user narrow it by
 * typing an Id prefix. Selecting a row fills the detail boxes with its description, unit cost,
 * resource count and the currency passed to the constructor. The full list is kept in Ac, so each
 * search starts again from every item. Cancel only closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Smart.Objetos;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para ActivitySelect_BC3.xaml
    /// </summary>
    public partial class ActivitySelect_BC3 : Window
    {
        string currency;
        public List<ActivityNode> Ac ;
        public ActivitySelect_BC3(List<ActivityNode> ac, string Currency)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            Ac = ac;
            dg_activities.ItemsSource = null;
            dg_activities.ItemsSource = ac;
            currency = Currency;
        }

        private void Bt_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Dg_activities_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dg_activities.SelectedItem == null)
            {
                tb_Description.Text = "";
                tb_Price.Text = "";
                tb_Currency.Text = "";
                tb_Resources.Text = "";
                return;
            }

            var Position = dg_activities.SelectedItem;
            tb_Description.Text =((Activity)Position).Description;
            // N2 gives two decimals with group separators, so 1234.5 shows as "1,234.50" under a
            // culture that uses comma grouping.
            tb_Price.Text = $"{((Activity)Position).UnitCost:N2}";
            tb_Currency.Text = currency;
            tb_Resources.Text = ((Activity)Position).Resources.Count.ToString();

        }

        private void Filter(object sender, TextChangedEventArgs e)
        {
            dg_activities.ItemsSource = null;
            var xx = tb_search.Text;
            // The prefix match is case-sensitive and runs over Ac rather than the grid's current
            // rows, so shortening the search text widens the results again.
            dg_activities.ItemsSource = Ac.FindAll(x=> x.Id.StartsWith(xx));
        }
    }
}
