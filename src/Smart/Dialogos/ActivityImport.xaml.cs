/*
 * Shows a reusable dialog that asks how imported activities are placed relative to the selected
 * activity and at what rate their costs convert into the current currency. Mostrar stores the
 * activity list, starts a rate lookup and shows the window, and Update enables and checks the
 * option buttons according to how many activities arrive. A BackgroundWorker fetches the rate off
 * the UI thread, with results cached in Variables.CurrenciesCache. The choice goes back through
 * the SelectedOption event, and closing only hides the window so the same instance can be shown
 * again.
 */
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para ImportActivityWindow.xaml
    /// </summary>
    public partial class ActivityImport : Window
    {
        /// <summary>
        /// Receives the command string, the parsed exchange rate and the target currency code.
        /// </summary>
        public delegate void SelectedOptionHandler(string option, double rate, string NewCurrency);
        public event SelectedOptionHandler SelectedOption;


        public ActivityImport()
        {

            InitializeComponent();
            rb_Merge.IsChecked = true;
            rb_AT.IsChecked = true;


            Visibility = Visibility.Hidden;



        }

        Activity selectedActivity;
        string NewCurrency;

        public Activity SelectedActivity
        {
            get
            {
                return selectedActivity;
            }
            set
            {
                // Assigning the same activity again skips the DataContext reset and Update.
                if (selectedActivity == value)
                    return;
                selectedActivity = value;
                DataContext = selectedActivity;
                // Before Mostrar supplies a list, Update is deferred; Mostrar calls it itself.
                if (ActivityList != null && selectedActivity != null)
                {
                    Update();
                }
            }
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            double rate = 1;
            // TryParse overwrites rate, so text that doesn't parse in the current culture yields 0
            // rather than 1.
            double.TryParse(tb_exchange.Text, out rate);
            string command = (string)((Button)sender).CommandParameter;
            // Until a lookup has completed, the target currency falls back to the current one.
            if (NewCurrency == null) NewCurrency = Variables.ActualCurrency;
            if (command == "CANCEL")
            {
                SelectedOption(command, rate, NewCurrency);
                return;
            }



            // The position buttons set the command first and the mode buttons, checked after,
            // replace it; with Merge selected the position command is sent. Example: AT plus
            // UPDATE sends UPDATE, AT plus Merge sends AT.
            if (rb_OVERRIDE.IsChecked == true) { command = "OVERRIDE"; }
            else if (rb_AFTER.IsChecked == true) { command = "AFTER"; }
            else if (rb_AT.IsChecked == true) { command = "AT"; }
            if (rb_UPDATE.IsChecked == true) { command = "UPDATE"; }
            else if (rb_Replace.IsChecked == true) { command = "REPLACE"; }

            SelectedOption(command, rate, NewCurrency);
        }


        List<ActivityNode> ActivityList;
        public void Mostrar(List<ActivityNode> ActList, string Currency = "")
        {

            ActivityList = ActList;

            tb_currency.Text = Currency;
            cb_currency.SelectedItem = Variables.ActualCurrency;
            // Called directly to start the lookup from the file's currency to the selected one;
            // the handler ignores its arguments.
            cb_currency_SelectionChanged(null, null);
            Owner = Application.Current.MainWindow;
            Visibility = Visibility.Visible;
            Update();
        }

        private void rb_changed(object sender, RoutedEventArgs e)
        {
            Update();
        }


        private void Update()
        {
            if (ActivityList == null)
            {
                return;
            }
            // Several activities: only the AT position is allowed, the mode buttons are offered
            // with Merge as default when none is checked, and AT stays enabled only while Merge is
            // checked.
            if (ActivityList.Count > 1)
            {
                rb_AFTER.IsEnabled = false;
                rb_OVERRIDE.IsEnabled = false;
                rb_AT.IsChecked = true;
                rb_Merge.IsEnabled = true;
                rb_Replace.IsEnabled = true;
                rb_UPDATE.IsEnabled = true;
                rb_Merge.IsChecked = (rb_Merge.IsChecked == false && rb_Replace.IsChecked == false && rb_UPDATE.IsChecked == false) ? true : rb_Merge.IsChecked;
                rb_AT.IsEnabled = (bool)rb_Merge.IsChecked;

                tbc_dd_ID.Text = "";
                tbc_dd_activity.Text = Lanravio.Properties.Resources.Multiple_activities_in_file;
                xx_tbc_dd_activity.Text = ActivityList.Count.ToString() + " " + Lanravio.Properties.Resources.activities_will_be_imported;
            }
            else if (ActivityList.Count == 1)
            {
                tbc_dd_ID.Text = ActivityList[0].Id;
                tbc_dd_activity.Text = ActivityList[0].Name;
                xx_tbc_dd_activity.Text = ActivityList[0].Description;
                rb_AFTER.IsEnabled = true;
                // A single activity can override the selected one only when that activity is
                // final; the mode buttons don't apply and are cleared.
                rb_OVERRIDE.IsEnabled = SelectedActivity != null ? SelectedActivity.IsFinal : false;
                rb_Merge.IsEnabled = false;
                rb_Replace.IsEnabled = false;
                rb_UPDATE.IsEnabled = false;

                rb_Merge.IsChecked = false;
                rb_Replace.IsChecked = false;
                rb_UPDATE.IsChecked = false;
            }
            else
            {
                // An empty list means only resources are imported, so every option is disabled and
                // AT is forced.
                rb_AFTER.IsEnabled = false;
                rb_OVERRIDE.IsEnabled = false;
                rb_AT.IsEnabled = false;
                rb_AT.IsChecked = true;
                rb_Merge.IsEnabled = false;
                rb_Replace.IsEnabled = false;
                rb_UPDATE.IsEnabled = false;
                tbc_dd_ID.Text = "";
                tbc_dd_activity.Text = Lanravio.Properties.Resources.Only_resources_will_be_imported;
                xx_tbc_dd_activity.Text = Lanravio.Properties.Resources.Only_resources_will_be_imported;
            }
        }
        public void Ocultar()
        {
            Visibility = Visibility.Hidden;
        }
        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close keeps the instance alive for the next Mostrar and clears the
            // global processing flag.
            e.Cancel = true;
            this.Ocultar();
            Variables.Processing = false;
        }

        public void RequestCurrency(string From, string To)
        {
            string Result = "";
            // An empty source currency means no conversion, so the rate is set to 1 without a
            // background lookup.
            if (From == "")
            {
                Result = "1";
                tb_exchange.Text = Result;
                return;
            }
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            tb_loading.Visibility = Visibility.Visible;
            worker.DoWork += (sender, e) =>
            {
                // Runs off the UI thread; the captured Result is read in RunWorkerCompleted, which
                // BackgroundWorker raises back on the UI thread when started from it.
                Result = GetCurrencyExchange(From, To);
            };
            worker.RunWorkerCompleted += (sender, e) =>
            {
                
                if (Result=="")
                {
                    // A red border marks that no rate was obtained; the textbox is then emptied.
                    br_exchange.BorderBrush = Brushes.Red;
                }
                else
                {
                    br_exchange.BorderBrush = Brushes.Black;
                }
                tb_exchange.Text = Result;
                tb_loading.Visibility = Visibility.Hidden;
                // The target currency is adopted only once the lookup finishes, so a click before
                // that sends the previous one.
                NewCurrency = To;
            };
            worker.RunWorkerAsync();
        }

        public string GetCurrencyExchange(string From, string To)
        {
            string Result = "";
            if (From == To)
            {
                return "1";
            }
            // Cached pairs are keyed "From-To" and reused while younger than 12 hours.
            if (Variables.CurrenciesCache.ContainsKey(From + "-" + To) && (DateTime.Now - Variables.CurrenciesCache[From + "-" + To].Item2).TotalHours < 12)
            {
                Result = Variables.CurrenciesCache[From + "-" + To].Item1.ToString();
            }
            else
            {

                try
                {
                    var request = (HttpWebRequest)WebRequest.Create("http://data.fixer.io/api/latest?access_key=YOUR_FIXER_ACCESS_KEY&symbols=" + From + "," + To + "&format=1");

                    var response = (HttpWebResponse)request.GetResponse();
                    var responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();
                    // The response is searched as plain text: the match position plus 5 skips a
                    // three-letter code, its closing quote and the colon, and the number runs to
                    // the next comma or closing brace.
                    int pos = responseString.IndexOf(From + "\":")+5;
                    int separator = responseString.IndexOf(",", pos);
                    if (separator<0) separator = responseString.IndexOf("}", pos);
                    if (separator >= 0)
                    {
                        double fromrate = double.Parse(responseString.Substring(pos, separator - pos), CultureInfo.InvariantCulture);
                        pos = responseString.IndexOf(To + "\":")+5;
                        separator = responseString.IndexOf(",", pos);
                        if (separator < 0) separator = responseString.IndexOf("}", pos)-2;
                        if (separator >= 0)
                        {
                            // Both rates are relative to the service's base currency, so their
                            // quotient converts From into To; e.g. From 2.0 and To 3.0 give 1.5.
                            Result = ((double.Parse(responseString.Substring(pos, separator - pos), CultureInfo.InvariantCulture) / fromrate)).ToString();
                        }
                    }
                    // Whatever Result holds, including an empty string when no separator was
                    // found, is cached with the current time; an exception skips caching and
                    // returns the empty Result.
                    if (Variables.CurrenciesCache.ContainsKey(From + "-" + To))
                    {
                        Variables.CurrenciesCache[From + "-" + To] = new Tuple<string, DateTime>(Result, DateTime.Now);
                    }
                    else
                    {
                        Variables.CurrenciesCache.Add(From + "-" + To, new Tuple<string, DateTime>(Result, DateTime.Now));
                    }
                }
                catch (Exception Ex)
                {
                    Console.WriteLine(Ex.Message);
                }
            }
            return Result;



        }

        private void cb_currency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RequestCurrency(tb_currency.Text, (string)cb_currency.SelectedItem);
        }
    }


}
