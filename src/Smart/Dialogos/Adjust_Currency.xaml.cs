/*
 * Dialog that asks whether to settle a currency mismatch by giving the project the database
 * currency or by changing the database, and reports the choice in Action once it closes.
 * Update_texts restyles both radio buttons and their text blocks together, and runs at
 * construction and whenever an option is checked.
 */
using System.Windows;
using System.Windows.Media;
using Smart.Objetos;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para Adjust_Currency.xaml
    /// </summary>
    public partial class Adjust_Currency : Window
    {
        /// <summary>
        /// Stays null if the window closes without the button being pressed; otherwise it holds
        /// either Change_Project or Change_DDBB.
        /// </summary>
        public string Action;

        public Adjust_Currency()
        {
            InitializeComponent();
            Update_texts();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (rb_Project.IsChecked == true)
            {
                Action = "Change_Project";
                // Only the project option changes shared state here; the database option is left
                // for the caller to act on through Action.
                Variables.ProjectCurrency = Variables.DDBB_Currency;
            }
            else
            {
                Action = "Change_DDBB";
            }

            Close();
        }

        private void rb_Option_Checked(object sender, RoutedEventArgs e)
        {
            Update_texts();
        }

        private void Update_texts()
        {
            rb_Project.Foreground = rb_Project.IsChecked.Value ? Brushes.Red : Brushes.Black;
            rb_DataBase.Foreground = rb_DataBase.IsChecked.Value ? Brushes.Red : Brushes.Black;
            rb_Project.FontWeight = rb_Project.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
            rb_DataBase.FontWeight = rb_DataBase.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;

            // The text blocks are checked for null because this can run from a Checked event
            // during InitializeComponent, before every named element has been assigned.
            if (tb_Project != null && tb_DataBase != null)
            {
                tb_Project.Foreground = rb_Project.IsChecked.Value ? Brushes.Red : Brushes.Black;
                tb_DataBase.Foreground = rb_DataBase.IsChecked.Value ? Brushes.Red : Brushes.Black;
                tb_Project.FontWeight = rb_Project.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
                tb_DataBase.FontWeight = rb_DataBase.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
            }
        }
    }
}
