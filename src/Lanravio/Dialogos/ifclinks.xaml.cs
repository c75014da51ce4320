/*
 * Lists property assignments whose links were lost and, when asked, removes them from their
 * activities. The constructor binds the given list to the grid and keeps the same list; the button
 * handler reads the clicked button's command parameter and always closes the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Smart.Objetos;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para IFCLinks.xaml
    /// </summary>
    public partial class IFCLinks : Window
    {
        List<PropertyItemAssignment> Lost;

        public IFCLinks(List<PropertyItemAssignment> lost)
        {
            InitializeComponent();
            dg_links.ItemsSource = lost;
            Lost = lost;
            this.Owner = Application.Current.MainWindow;
        }

        void Button_Click(object sender, RoutedEventArgs e)
        {
            Button bt = (Button)sender;
            string results = (string)bt.CommandParameter;

            if (results == "DELETE")
            {
                // Distinct activities are gathered before removal, so each affected activity gets
                // exactly one QuantityChanged(false) call, even if it held several lost
                // assignments.
                List<Activity> activities = new List<Activity>();

                
                for (int i = 0; i < Lost.Count; i++)
                {
                    if (! activities.Contains(Lost[i].DisplayActivity))
                        activities.Add(Lost[i].DisplayActivity);
                }

                for (int i = 0; i < Lost.Count; i++)
                {
                    Lost[i].DisplayActivity.Quantities.Remove(Lost[i]);
                }

                foreach (Activity a in activities)
                    a.QuantityChanged(false);
            }

            Close();
        }
    }
}
