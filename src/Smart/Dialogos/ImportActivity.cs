/*
 * Drives a WPF dialog that asks how a list of activity nodes should be imported and at what
 * exchange rate prices are converted. The caller passes the list to Mostrar, which fills the
 * source and target currency fields, starts a background rate lookup and shows the window; Update
 * then enables and pre-checks the radio options that fit the list size and mode. The rate lookup
 * tries the shared cache first, then a euro-based feed, then a dollar-based feed, then a third web
 * API, and the first one that succeeds wins. On a button press, Button_Click stores the typed rate
 * in the cache, turns the checked options into one answer string and raises SelectedOption.
 * Closing only hides the window, so one instance is reused across imports.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lanravio.Dialogos;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml;

namespace Smart.Dialogos
{
    /// <summary>
    /// Interaction logic for import_activity.xaml
    /// </summary>
    /// 
    public partial class ImportActivity : Window
    {

        /// <summary>
        /// Receives the answer string (CANCEL, OVERRIDE, AFTER, AT, REPLACE or UPDATE) and the
        /// exchange rate the user confirmed.
        /// </summary>
        public delegate void SelectedOptionHandler(string option, double rate);
        public event SelectedOptionHandler SelectedOption;
        /// <summary>
        /// Loads euro reference rates once per process into a static dictionary that every dialog
        /// instance shares.
        /// </summary>
        public class ExchangeOperations_BancoCentralEuropeo
        {
            /// <summary>
            /// Maps a currency code to how many units of it buy one euro; EUR itself is never a
            /// key, so callers treat it as 1.
            /// </summary>
            public static readonly Dictionary<string, decimal> ExchangeRateToEuro = new Dictionary<string, decimal>();

            /// <summary>
            /// On a static method, Synchronized locks on the type, so two background lookups cannot
            /// fill the dictionary at the same time.
            /// </summary>
            [MethodImpl(MethodImplOptions.Synchronized)]
            public static void LoadRates()
            {
                // A dictionary that already has entries is never reloaded, so later lookups reuse
                // the first download.
                if (ExchangeRateToEuro.Count != 0) return;

                // this operation runs in a background thread
                // and uses a web service offered by the ECB:
                // source: http://www.ecb.int/stats/eurofxref/eurofxref-daily.xml
                XmlDocument doc = new XmlDocument();
                doc.Load("http://www.ecb.int/stats/eurofxref/eurofxref-daily.xml");

                // this returns a list of all the latest currencies trade rates
                foreach (XmlNode currencyData in doc.DocumentElement.ChildNodes[2].ChildNodes[0].ChildNodes)
                {
                    // The rate attribute is parsed with the invariant culture because the feed
                    // always uses a dot as the decimal separator.
                    string currency = currencyData.Attributes["currency"].Value;
                    decimal rateToEuro = decimal.Parse(currencyData.Attributes["rate"].Value, CultureInfo.InvariantCulture);

                    // 1 EUR = X USD; 1 EUR = Y GBP; ... ; 1 EUR = K CURRENCY
                    // where X, Y, K = rateToEuro

                    ExchangeRateToEuro.Add(currency, rateToEuro);
                }
            }
        }

        /// <summary>
        /// Same role as the euro loader, but every rate is quoted against the US dollar and stored
        /// in a separate static dictionary.
        /// </summary>
        public class ExchangeOperations_FloatRates
        {
            /// <summary>
            /// Maps a currency code to units per one US dollar; USD is handled as 1 by the caller.
            /// </summary>
            public static readonly Dictionary<string, decimal> ExchangeRateToDollar = new Dictionary<string, decimal>();

            [MethodImpl(MethodImplOptions.Synchronized)]
            public static void LoadRates()
            {
                // As with the euro rates, a filled dictionary is kept for the rest of the process.
                if (ExchangeRateToDollar.Count != 0) return;

                // this operation runs in a background thread
                // and uses a web service offered by www.floatrates.com:
                // source: http://www.floatrates.com/daily/usd.xml
                XmlDocument doc = new XmlDocument();
                doc.Load("http://www.floatrates.com/daily/usd.xml");

                // this returns a list of all the latest currencies trade rates
                foreach (XmlNode rates in doc.SelectSingleNode("channel"))
                {
                    // Only item elements carry a rate; other children of the channel node are
                    // skipped.
                    if (rates.Name == "item")
                    {
                        string currency = rates.ChildNodes[6].InnerText;
                        decimal rateToDollar = decimal.Parse(rates.ChildNodes[8].InnerText, CultureInfo.InvariantCulture);

                        // 1 USD = X EUR; 1 USD = Y GBP; ... ; 1 USD = K CURRENCY
                        // where X, Y, K = rateToDollar

                        ExchangeRateToDollar.Add(currency, rateToDollar);
                    }
                }
            }
        }

        /// <summary>
        /// The window starts collapsed and only becomes visible when Mostrar is called.
        /// </summary>
        public ImportActivity()
        {
            InitializeComponent();
            this.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Activities offered for import; it stays null until Mostrar gets a non-null list, and
        /// Update does nothing while it is null.
        /// </summary>
        private List<ActivityNode> ActivityList_InDB;

        private Activity selectedActivity;
        /// <summary>
        /// Setting this also makes it the DataContext for the XAML bindings and refreshes the
        /// options, because the Overwrite option depends on whether the activity is final.
        /// </summary>
        public Activity SelectedActivity
        {
            get
            {
                return selectedActivity;
            }
            set
            {
                selectedActivity = value;
                this.DataContext = selectedActivity;

                if (ActivityList_InDB != null && selectedActivity != null)
                    Update();
            }
        }

        /// <summary>
        /// Shared handler for the dialog's buttons; the button's CommandParameter tells Cancel
        /// apart from the confirm action.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            double result;
            // An empty or unparseable rate leaves result at 0, which the check below treats as an
            // unknown rate.
            double.TryParse(tb_exchange.Text, out result);

            string answer = (string)((Button)sender).CommandParameter;
            // The typed rate is cached under a key like "USD-EUR" before anything else, so a
            // hand-edited value is reused by later lookups even when the user cancels.
            string currencyFrom = tb_currency.Text;
            string currencyTo = (string)cb_currency.SelectedItem;
            string exchange = tb_exchange.Text;

            //Add catche
            if (Variables.CurrenciesCache.ContainsKey(currencyFrom + "-" + currencyTo))
            {
                Variables.CurrenciesCache[currencyFrom + "-" + currencyTo] = new Tuple<string, DateTime>(exchange, DateTime.Now);
            }
            else
            {
                Variables.CurrenciesCache.Add(currencyFrom + "-" + currencyTo, new Tuple<string, DateTime>(exchange, DateTime.Now));
            }

            // Cancel reports at once with the typed rate and skips the currency check and the
            // option mapping.
            if (answer == "CANCEL")
            {
                SelectedOption.Invoke(answer, result);
                return;
            }

            // With no valid rate the import falls back to 1, meaning prices are taken unconverted
            // if the user answers Yes.
            if (!IsCurrencyUpdated || result == 0)
            {
                result = 1;
                if (MessageBox.Show(Lanravio.Properties.Resources.Dialog_Currency_Error_Text_2 + "\n" + Lanravio.Properties.Resources.Dialog_Do_you_Want_to_continue,
                                      Lanravio.Properties.Resources.Dialog_Currency_Error_Cap,
                                      MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }
            }

            // Options are read in order and later ones win: a checked project option replaces the
            // activity answer, so in project mode the answer is REPLACE, AT or UPDATE.
            if (rb_Act_Overwrite.IsChecked ?? false)
            {
                answer = "OVERRIDE";
            }
            else if (rb_Act_After.IsChecked ?? false)
            {
                answer = "AFTER";
            }
            else if (rb_Act_AT.IsChecked ?? false)
            {
                answer = "AT";
            }

            if (rb_Proj_Replace.IsChecked ?? false)
            {
                answer = "REPLACE";
            }

            // Merge is reported with the same AT answer that the activity AT option uses.
            if (rb_Proj_Merge.IsChecked ?? false)
            {
                answer = "AT";
            }
            else if (rb_Proj_Update.IsChecked ?? false)
            {
                answer = "UPDATE";
            }

            // After the import the stored currency matches the project currency, so the next call
            // to Mostrar sees no conversion pending.
            Variables.DDBB_Currency = Variables.ProjectCurrency;

            // Resets the resource overwrite choice before the caller reacts to the answer.
            Variables.ResourcesAction = ResourceOverwrite.ResponseType.None;

            SelectedOption?.Invoke(answer, result);
        }

        /// <summary>
        /// True once a usable rate is known; written by the background lookup and by the rate text
        /// box, and read when the user confirms.
        /// </summary>
        private bool IsCurrencyUpdated = false;

        /// <summary>
        /// Entry point for showing the dialog; a null ActList keeps the previously stored list, and
        /// isprojectupdate chooses the project-update layout in Update.
        /// </summary>
        public void Mostrar(List<ActivityNode> ActList, bool isprojectupdate)
        {
            IsProjectUpdate = isprojectupdate;

            tb_currency.Text = Variables.DDBB_Currency;
            cb_currency.SelectedItem = Variables.ProjectCurrency;

            // An empty stored currency means there is nothing to convert, so the rate is fixed at
            // 1 without any lookup.
            if (Variables.DDBB_Currency != "")
            {
                RequestCurrency(Variables.DDBB_Currency, Variables.ProjectCurrency);
            }
            else
            {
                tb_exchange.Text = "1";
            }

            if (ActList != null)
            {
                ActivityList_InDB = ActList;
            }

            // The window is shown before Update so the user sees it while the rate is still
            // loading in the background.
            this.Visibility = Visibility.Visible;

            Update();
        }

        /// <summary>
        /// Any radio button change rebuilds the whole layout through Update.
        /// </summary>
        private void Rb_changed(object sender, RoutedEventArgs e)
        {
            Update();
        }

        /// <summary>
        /// Set only by Mostrar; when true, Update shows the project-update layout whatever the list
        /// size is.
        /// </summary>
        bool IsProjectUpdate = false;
        /// <summary>
        /// Resets every border, font and radio button to a greyed, unchecked state, then brightens
        /// one group according to the mode and list size, and finally highlights the checked
        /// option.
        /// </summary>
        public void Update()
        {
            if (ActivityList_InDB == null) return;

            // OK is allowed only when there is something to import and exactly one activity node
            // is selected in the project.
            bt_ok.IsEnabled = ActivityList_InDB.Count > 0 && Variables.SelectedactivitiesNodes.Count == 1;
            bt_ok.Background = ActivityList_InDB.Count > 0 && Variables.SelectedactivitiesNodes.Count == 1 ? Brushes.White : Brushes.LightGray;

            // Yellow marks a rate that is still unknown or zero.
            tb_exchange.Background = IsCurrencyUpdated ? Brushes.White : Brushes.Yellow;

            bd_Activity.Background = Brushes.LightGray;
            tb_Activity.FontStyle = FontStyles.Italic;
            bd_Act_Overwrite.Background = bd_Act_After.Background = bd_Act_End.Background = Brushes.LightGray;
            bd_Act_Overwrite.Opacity = bd_Act_After.Opacity = bd_Act_End.Opacity = 0.3;
            rb_Act_Overwrite.FontStyle = rb_Act_After.FontStyle = rb_Act_AT.FontStyle = FontStyles.Italic;
            rb_Act_Overwrite.Foreground = rb_Act_After.Foreground = rb_Act_AT.Foreground = Brushes.LightSlateGray;
            rb_Act_Overwrite.IsChecked = rb_Act_After.IsChecked = rb_Act_AT.IsChecked = false;

            bd_Project.Background = Brushes.LightGray;
            tb_Project.FontStyle = FontStyles.Italic;
            bd_Proj_Merge.Background = bd_Proj_Replace.Background = bd_Proj_Update.Background = Brushes.LightGray;
            bd_Proj_Merge.Opacity = bd_Proj_Replace.Opacity = bd_Proj_Update.Opacity = 0.3;
            rb_Proj_Merge.FontStyle = rb_Proj_Replace.FontStyle = rb_Proj_Update.FontStyle = FontStyles.Italic;
            rb_Proj_Merge.Foreground = rb_Proj_Replace.Foreground = rb_Proj_Update.Foreground = Brushes.LightSlateGray;
            rb_Proj_Merge.IsChecked = rb_Proj_Replace.IsChecked = rb_Proj_Update.IsChecked = false;

            // Project-update mode takes priority over the list size and forces the Update option,
            // leaving Merge and Replace unavailable.
            if (IsProjectUpdate)
            {
                //Project Info
                tb_Project.FontStyle = FontStyles.Italic;
                bd_Project.Background = Brushes.Wheat;

                bd_Proj_Update.Background = Brushes.Yellow;
                rb_Proj_Update.FontStyle = FontStyles.Normal;
                rb_Proj_Update.Foreground = Brushes.Black;
                rb_Proj_Update.IsChecked = true;

                bd_Proj_Merge.Background = Brushes.LightGray;
                bd_Proj_Replace.Background = Brushes.LightGray;
                bd_Proj_Update.Background = Brushes.White;

                rb_Proj_Merge.IsEnabled = false;
                rb_Proj_Replace.IsEnabled = false;
            }
            else if (ActivityList_InDB?.Count > 1)
            {
                //Project Info
                tb_Project.FontStyle = FontStyles.Normal;
                bd_Project.Background = Brushes.Wheat;

                bd_Proj_Merge.Background = Brushes.White;
                bd_Proj_Replace.Background = Brushes.White;
                bd_Proj_Update.Background = Brushes.LightGray;

                rb_Proj_Merge.FontStyle = rb_Proj_Replace.FontStyle = FontStyles.Normal;
                rb_Proj_Update.FontStyle = FontStyles.Italic;
                rb_Proj_Merge.Foreground = rb_Proj_Replace.Foreground = Brushes.Black;
                rb_Proj_Update.Foreground = Brushes.LightSlateGray;

                rb_Act_Overwrite.IsEnabled = rb_Act_After.IsEnabled = true;
                rb_Act_AT.IsEnabled = false;
                rb_Act_Overwrite.IsChecked = rb_Act_After.IsChecked = false;
                rb_Act_AT.IsChecked = true;

                rb_Proj_Merge.IsEnabled = rb_Proj_Replace.IsEnabled = true;
                rb_Proj_Update.IsEnabled = false;

                //If it is file it is not posible to update, at leat for the moment
                if (!Variables.IsCostsDataBase)
                {
                    // Both paths end with Merge checked, since the start of Update cleared all
                    // three project options.
                    rb_Proj_Merge.IsChecked = true;
                }
                else
                {//if is from db maybe pdf => choose Merge is it is not choose before
                    if (rb_Proj_Merge.IsChecked == false && rb_Proj_Replace.IsChecked == false && rb_Proj_Update.IsChecked == false)
                    {
                        rb_Proj_Merge.IsChecked = true;
                    }
                }

                // The detail area shows a count and then an indented outline of up to 100 activity
                // ids.
                tbc_dd_ID.Text = "";
                tbc_dd_activity.Text = Lanravio.Properties.Resources.Multiple_activities_in_file;
                tb_tbc_dd_activity.Text = ActivityList_InDB.Count.ToString() + " " + Lanravio.Properties.Resources.activities_will_be_imported;


                // lv is shared with the local function below and reset for each item, so level
                // counts the ancestors of one node only.
                int lv = 0;
                // Each recursive step adds one per parent and the outer call returns five spaces
                // per ancestor; a node with a parent and a grandparent gets 10 spaces.
                int level(ActivityNode act)
                {
                    if (act.Parent != null)
                    {
                        lv++;
                        level(act.Parent);
                    }
                    return 5 * lv;
                }
                int i = 0;
                foreach (ActivityNode item in ActivityList_InDB)
                {
                    lv = 0;
                    // i is incremented after the test, so the break happens on the 101st item with
                    // i at 101; for 150 activities the message reads 49 items more.
                    if (i++ >= 100)
                    {
                        tb_tbc_dd_activity.Inlines.Add(new Run("\n\n    And " + (ActivityList_InDB.Count - i).ToString() + " items more..."));
                        break;
                    }
                    string spaces = new string(' ', level(item));
                    // Final activities are plain lines, and grouping activities are bold with a
                    // bullet and less left padding.
                    if (item.IsFinal)
                    {
                        tb_tbc_dd_activity.Inlines.Add(new Run("\n    " + spaces + (item.Id ?? item.TempId)) {  });
                    }
                    else
                    {
                        tb_tbc_dd_activity.Inlines.Add(new Bold(new Run("\n  " + spaces + "• " + (item.Id ?? item.TempId))));
                    }

                }
            }
            else if (ActivityList_InDB?.Count == 1 && Variables.SelectedactivitiesNodes.Count == 1)
            {
                //Activity Info
                tb_Activity.FontStyle = FontStyles.Normal;
                bd_Activity.Background = Brushes.Wheat;

                bd_Act_Overwrite.Background = bd_Act_After.Background = bd_Act_End.Background = Brushes.White;

                rb_Act_Overwrite.FontStyle = rb_Act_After.FontStyle = rb_Act_AT.FontStyle = FontStyles.Normal;
                rb_Act_Overwrite.Foreground = rb_Act_After.Foreground = rb_Act_AT.Foreground = Brushes.Black;


                tbc_dd_ID.Text = ActivityList_InDB[0].Id;
                tbc_dd_activity.Text = ActivityList_InDB[0].Name;
                tb_tbc_dd_activity.Text = ActivityList_InDB[0].Description;

                rb_Act_Overwrite.IsEnabled = rb_Act_AT.IsEnabled = rb_Act_After.IsEnabled = true;
                rb_Act_Overwrite.IsChecked = rb_Act_AT.IsChecked = rb_Act_After.IsChecked = false;

                // Overwriting makes sense only over a final activity, so the option is disabled
                // when no activity is selected or the selection is not final.
                rb_Act_Overwrite.IsEnabled = SelectedActivity != null && SelectedActivity.IsFinal;

                //by default select AT and AFTER CURENT ACTIVITY
                if (rb_Act_Overwrite.IsChecked == false && rb_Act_AT.IsChecked == false && rb_Act_After.IsChecked == false)
                {
                    // All three options were just cleared, so After is always the default here.
                    rb_Act_After.IsChecked = true;
                }


                //Merge or replace by default
                rb_Proj_Merge.IsEnabled = rb_Proj_Replace.IsEnabled = rb_Proj_Update.IsEnabled = false;
                rb_Proj_Merge.IsChecked = rb_Proj_Replace.IsChecked = rb_Proj_Update.IsChecked = false;
            }
            //no existe
            else if (ActivityList_InDB?.Count == 0)
            {
                //opcions important activities and not update
                rb_Act_After.IsEnabled = rb_Act_Overwrite.IsEnabled = rb_Act_AT.IsEnabled = false;
                rb_Act_After.IsChecked = rb_Act_Overwrite.IsChecked = rb_Act_AT.IsChecked = false;

                //opcions important project and not update
                rb_Proj_Merge.IsEnabled = rb_Proj_Replace.IsEnabled = rb_Proj_Update.IsEnabled = false;
                rb_Proj_Merge.IsChecked = rb_Proj_Replace.IsChecked = rb_Proj_Update.IsChecked = false;

                tbc_dd_ID.Text = "";
                tbc_dd_activity.Text = Lanravio.Properties.Resources.Only_resources_will_be_imported;
                tb_tbc_dd_activity.Text = Lanravio.Properties.Resources.Only_resources_will_be_imported;
            }

            // Applies the yellow highlight to whichever option the branches above left checked.
            if (ActivityList_InDB != null)
            {
                Change_Selection(null, null);
            }
        }

        /// <summary>
        /// Hides the window instead of closing it, so the same instance can be shown again with
        /// Mostrar.
        /// </summary>
        public void Ocultar()
        {
            this.Visibility = Visibility.Collapsed;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Cancelling the close keeps the window alive for reuse; the shared Processing flag is
        /// cleared so the rest of the program does not stay busy.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            Ocultar();

            Variables.Processing = false;
        }
        /// <summary>
        /// Looks the rate up on a worker thread and writes it into the rate box when done; a
        /// missing currency clears the box instead.
        /// </summary>
        public void RequestCurrency(string From, string To)
        {
            string currencyValue = "";

            if (From == "" || From == null || To == "" || To == null)
            {
                tb_exchange.Text = currencyValue;
                return;
            }

            // The worker only computes the value; the completed handler runs back on the UI
            // thread, where touching the controls is allowed.
            BackgroundWorker bw = new BackgroundWorker();

            tb_loading.Text = "Retrieving data ...";
            tb_loading.Visibility = Visibility.Visible;

            // what to do in the background thread
            bw.DoWork += delegate (object sender, DoWorkEventArgs e)
            {
                // currencyValue is a captured local, so the completed handler reads the same
                // variable that this background step fills.
                currencyValue = GetCurrencyExchange(From, To);
            };

            // what to do when worker completes its task (notify the user)
            bw.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
            {
                // If the user changed either currency while this lookup ran, its result is dropped
                // so an older request cannot overwrite a newer one.
                if (From != tb_currency.Text || To != (string)cb_currency.SelectedItem) return;
                // A red border marks a lookup that gave no rate.
                if (currencyValue == "")
                {
                    br_exchange.BorderBrush = Brushes.Red;
                }

                else
                {
                    br_exchange.BorderBrush = Brushes.Black;
                }

                tb_exchange.Text = currencyValue;
                tb_loading.Visibility = Visibility.Collapsed;

            };

            // this will send it and run the DoWork()
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Returns the price of one From unit in To units as a string with four decimals, or an
        /// empty string when no source gives a value; found rates are cached under the key From-To.
        /// </summary>
        public string GetCurrencyExchange(string From, string To)
        {
            string ret = "";
            // Local helper that stores ret, read at call time, with the current time in the shared
            // cache.
            void Add_to_cache()
            {
                //Add to cache
                if (Variables.CurrenciesCache.ContainsKey(From + "-" + To))
                {
                    Variables.CurrenciesCache[From + "-" + To] = new Tuple<string, DateTime>(ret, DateTime.Now);
                }
                else
                {
                    Variables.CurrenciesCache.Add(From + "-" + To, new Tuple<string, DateTime>(ret, DateTime.Now));
                }
            }


            // Equal codes need no lookup; this also covers both being null, which returns 1.
            if (From == To)
            {
                IsCurrencyUpdated = true;
                return "1";
            }
            if (To == null || From == null)
            {
                return "";
            }

            // A cached value is returned without checking its age, whether it came from a lookup
            // or was typed in the dialog.
            if (Variables.CurrenciesCache.ContainsKey(From + "-" + To))
            {
                ret = Variables.CurrenciesCache[From + "-" + To].Item1;
            }
            else
            {
                //EUROPEUS
                try
                {
                    // Any failure below, such as no network or a currency missing from the euro
                    // table, throws into the empty catch and moves on to the next source.
                    ExchangeOperations_BancoCentralEuropeo.LoadRates();

                    //convert all to euro
                    decimal fromRate = From == "EUR" ? decimal.One : ExchangeOperations_BancoCentralEuropeo.ExchangeRateToEuro[From];
                    decimal toRate = To == "EUR" ? decimal.One : ExchangeOperations_BancoCentralEuropeo.ExchangeRateToEuro[To];

                    //convert to european and then to destine
                    ret = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000}", (toRate / fromRate));

                    Add_to_cache();
                    return ret;
                }
                catch { }

                //USD
                try
                {
                    // Same idea with dollar-based rates, reached only when the euro source threw.
                    ExchangeOperations_FloatRates.LoadRates();

                    //convert all to dollar
                    decimal fromRate = From == "USD" ? decimal.One : ExchangeOperations_FloatRates.ExchangeRateToDollar[From];
                    decimal toRate = To == "USD" ? decimal.One : ExchangeOperations_FloatRates.ExchangeRateToDollar[To];

                    //convert to dollar and then to destine
                    ret = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000}", (toRate / fromRate));

                    Add_to_cache();
                    return ret;
                }
                catch { }

                //OTHERS special ones
                try
                {
                    // Last source: asks a web API for just the two codes and reads the raw text of
                    // the response.
                    var request1 = WebRequest.Create("http://data.fixer.io/api/latest?access_key=YOUR_FIXER_ACCESS_KEY&symbols=" + From + "," + To + "&format=1");
                    var response1 = request1.GetResponse();

                    var reader = new StreamReader(response1.GetResponseStream());

                    var responseString = reader.ReadToEnd();

                    // The two rates are taken by searching the text for each quoted code and
                    // reading up to the next comma or closing brace.
                    int iIni = responseString.IndexOf(From + "\":") + 5;
                    int iEnd = responseString.IndexOf(",", iIni);
                    if (iEnd < 0)
                    {
                        iEnd = responseString.IndexOf("}", iIni);
                    }

                    // A negative end index means the delimiter was not found; ret then stays empty
                    // but is still cached below.
                    if (iEnd >= 0)
                    {
                        double fromRate = double.Parse(responseString.Substring(iIni, iEnd - iIni), CultureInfo.InvariantCulture);

                        iIni = responseString.IndexOf(To + "\":") + 5;
                        iEnd = responseString.IndexOf(",", iIni);
                        if (iEnd < 0)
                        {
                            iEnd = responseString.IndexOf("}", iIni) - 2;
                        }

                        if (iEnd >= 0)
                        {
                            // Both numbers share the API's base currency, so their ratio gives the
                            // From to To rate as in the other sources.
                            double toRate = double.Parse(responseString.Substring(iIni, iEnd - iIni), CultureInfo.InvariantCulture);
                            ret = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000}", (toRate / fromRate));
                        }
                    }

                    Add_to_cache();
                    return ret;
                }
                catch { }
            }

            // Reached on a cache hit or when every source failed, and the flag is set either way.
            IsCurrencyUpdated = true;
            return ret;
        }


        /// <summary>
        /// Changing the target currency starts a new lookup; the yellow background flags a pending
        /// conversion until the lookup or a typed value settles it.
        /// </summary>
        private void cb_currency_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RequestCurrency(tb_currency.Text, (string)cb_currency.SelectedItem);

            if (tb_currency.Text != (string)cb_currency.SelectedItem)
            {
                tb_exchange.Background = Brushes.Yellow;
            }
            else
            {
                tb_exchange.Background = Brushes.White;
            }
        }

        /// <summary>
        /// Opens a help viewer listing one Spanish document.
        /// </summary>
        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            List<Tuple<string, string>> ihelpIndex = new List<Tuple<string, string>>
            {
               Tuple.Create("Spanish", "Information_Structure_SP.xps"),
            };

            ShowHelp idialog = new ShowHelp("Bases de Datos de Precios y Sistema de Clasificación", ihelpIndex);
            idialog.Show();
        }

        /// <summary>
        /// Called with null arguments from Update as well as from the radio buttons; it only
        /// recolours borders to show which option is checked.
        /// </summary>
        private void Change_Selection(object sender, RoutedEventArgs e)
        {
            // The same list-size test as Update decides whether the project group or the activity
            // group is highlighted.
            if (ActivityList_InDB.Count > 1)
            {
                if (IsProjectUpdate)
                {
                    bd_Proj_Update.Background = rb_Proj_Update.IsChecked.Value ? Brushes.Yellow : Brushes.White;
                }
                else
                {
                    bd_Proj_Merge.Background = rb_Proj_Merge.IsChecked.Value ? Brushes.Yellow : Brushes.White;
                    bd_Proj_Replace.Background = rb_Proj_Replace.IsChecked.Value ? Brushes.Yellow : Brushes.White;
                }
            }
            else
            {
                bd_Act_Overwrite.Background = rb_Act_Overwrite.IsChecked.Value ? Brushes.Yellow : Brushes.White;
                bd_Act_After.Background = rb_Act_After.IsChecked.Value ? Brushes.Yellow : Brushes.White;
                bd_Act_End.Background = rb_Act_AT.IsChecked.Value ? Brushes.Yellow : Brushes.White;
            }
        }

        /// <summary>
        /// Keeps the rate flag in step with manual edits: any nonzero number counts as a valid
        /// rate.
        /// </summary>
        private void tb_exchange_TextChanged(object sender, TextChangedEventArgs e)
        {
            double result;
            double.TryParse(tb_exchange.Text, out result);

            // An empty or unparseable entry parses as 0 and so marks the rate as unknown.
            IsCurrencyUpdated = !(result == 0);

            tb_exchange.Background = IsCurrencyUpdated ? Brushes.White : Brushes.Yellow;
        }
    }
}
