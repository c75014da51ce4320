/*
 * Lets the user pick the project currency from Variables.Currencies, starting from the current
 * ProjectCurrency. Clicking the button writes the choice back to Variables and closes the window.
 */
using System;
using System.Windows;
using Smart.Objetos;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para UserVariables.xaml
    /// </summary>
    public partial class UserVariables : Window
    {
        public UserVariables()
        {
            InitializeComponent();
            cb_currency.ItemsSource = Variables.Currencies;
            // Preselects the stored currency when it appears in the list.
            cb_currency.SelectedValue = Variables.ProjectCurrency;
            Owner = Application.Current.MainWindow;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Stores the combo's value; OK with nothing selected keeps the current ProjectCurrency.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Variables.ProjectCurrency = (string)cb_currency.SelectedValue ?? Variables.ProjectCurrency;
            Close();
        }

        /// <summary>
        /// Only "CURRENCY" moves focus, to the currency combo. Any other field name does nothing.
        /// </summary>
        public void SelectField(string field)
        {
            switch (field)
            {
                case "CURRENCY":
                    cb_currency.Focus();
                    break;
                default: break;
            }
        }
    }
}
