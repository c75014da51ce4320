/*
 * Checks, activates and deactivates the product license through the Cryptlex LexActivator library
 * and shows the outcome in a dialog. InitValidation loads the product file, attempts activation,
 * then checks the license and, failing that, the trial. It writes status text into private string
 * fields and the shared Variables.Status without touching any control, so its results appear only
 * once UpdateControls copies them into the text boxes and picks the visible button. Button_Click
 * runs start-trial, activate or deactivate on a BackgroundWorker, and the worker's result string
 * reaches a completion handler that calls UpdateControls again.
 */
using Cryptlex;

using Smart.Objetos;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static Smart.Objetos.Variables;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Smart.Dialogos
{
    /// <summary>
    /// Interaction logic for LicenseActivation.xaml
    /// </summary>
    public partial class LicenseActivation : Window
    {
        /// <summary>
        /// Win32 call used to bring the browser window opened by Button_Get_License to the front.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Text of the most recent GetError call; InitValidation and the worker bodies both
        /// overwrite it before reading it.
        /// </summary>
        private string ErrorDescription;

        /// <summary>
        /// tb_status_Text and tb_key_Text hold what the status and key boxes should show, so code
        /// that must not touch controls, such as InitValidation and the worker bodies, can still
        /// set them; UpdateControls copies them into the controls.
        /// </summary>
        private string tb_status_Text = "";
        private string tb_key_Text = "";
        /// <summary>
        /// Set to OK or ERROR only by InitValidation; the completion handlers read it to decide
        /// whether to collapse buttons.
        /// </summary>
        private string estado_lic = "OK";


        public LicenseActivation()
        {
            this.InitializeComponent();

           // The version text comes from the file version resource of the running assembly, not
           // from its assembly version.
           string VersionLanravio =  FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
           this.Lanravio_version.Text = "Lanravio Project 2027-" + VersionLanravio;

            this.Owner = Application.Current.MainWindow;
        }

        public void InitValidation()
        {
            try
            {
                // GetEntryAssembly can return null when the process was not started from a managed
                // executable; the path then falls back to empty, which makes Product.dat relative
                // to the current directory.
                string path = Assembly.GetEntryAssembly()?.Location;

                if (path != null)
                {
                    path = (Path.GetDirectoryName(path) + "\\");
                }
                else
                {
                    path = "";
                }

                // Any non-zero status stops validation here with ErrorProductKey, and the license
                // and trial checks are not run.
                int status = LexActivator.SetProductFile(path + "Product.dat");
                this.ErrorDescription = this.GetError(status);
                if (status != 0)
                {
                    this.estado_lic = "ERROR";
                    this.tb_status_Text = Lanravio.Properties.Resources.Error_setting_product_file;

                    Variables.Status = ValidationStatus.ErrorProductKey;
                    return;
                }

                int productrun_status = LexActivator.ActivateLicense();
               

                status = LexActivator.IsLicenseGenuine();
                this.ErrorDescription = this.GetError(status);

                // OK, EXPIRED and SUSPENDED all mean a license is present, so its key is read.
                // Only OK together with a successful key read counts as activated, and the other
                // two end as LicenseError. Every other status falls through to the trial check.
                switch (status)
                {
                    case LexActivator.LA_OK:
                    case LexActivator.LA_EXPIRED:
                    case LexActivator.LA_SUSPENDED:
                        // Capacity 256 with a length of 255 passed leaves one spare place in the
                        // buffer.
                        StringBuilder sKey = new StringBuilder(256);
                          int  Validator_key = LexActivator.GetLicenseKey(sKey, 255);
                        
                        if ((status == LexActivator.LA_OK) && (Validator_key == LexActivator.LA_OK)  )
                        {
                            this.estado_lic = "OK";
                            Variables.Status = ValidationStatus.OKProductActivated;
                        }
                        else
                        {
                            this.estado_lic = "ERROR";
                            this.tb_key_Text = this.GetError(status);
                            Variables.Status = ValidationStatus.LicenseError;
                        }
                        // Runs for all three cases, so the key box ends up with the fetched key
                        // and the status box with the genuineness message.
                        this.tb_key_Text = sKey.ToString();
                        this.tb_status_Text = this.ErrorDescription;
                        return;
                    default:
                        break;
                }

                // Reached only when the license check returned some other status; the trial result
                // now decides Variables.Status.
                status = LexActivator.IsTrialGenuine();


                this.ErrorDescription = this.GetError(status);

                switch (status)
                {
                    case LexActivator.LA_OK:
                        UInt32 expiryDate = 0;
                        LexActivator.GetTrialExpiryDate(ref expiryDate);
                        // Whole days left, truncated: seconds until expiry divided by 86,400, e.g.
                        // 200,000 seconds gives 2, not 2.31.
                        int DaysLeft = (int)(expiryDate - unixTimestamp()) / (24 * 60 * 60);
                        this.tb_status_Text = Lanravio.Properties.Resources.Trial_period_days_left_ + ": " + DaysLeft;
                        Variables.Status = ValidationStatus.OKTrialPeriod;
                        break;
                    case LexActivator.LA_FAIL:
                        this.tb_status_Text = "Trial Period not Started";
                        Variables.Status = ValidationStatus.NoTrial;
                        break;
                    case LexActivator.LA_TRIAL_EXPIRED:                       
                        this.tb_status_Text = this.ErrorDescription;                      
                        Variables.Status = ValidationStatus.ExpiredTrial;
                        break;
                    default:                        
                        this.tb_status_Text = this.ErrorDescription;                       
                        Variables.Status = ValidationStatus.ErrorTrial;
                        break;
                }
            }
            catch(Exception ex)
            {
                // Only the status text records the exception; Variables.Status and estado_lic keep
                // whatever they held before.
                this.tb_status_Text = Lanravio.Properties.Resources.Error + " - " + ex.Message;
            }
        }

        /// <summary>
        /// The named controls are checked first because radio Checked events can fire while
        /// InitializeComponent is still building the window, before the later fields are assigned;
        /// Option_Checked has the same guard for the same reason.
        /// </summary>
        public void UpdateControls()
        {
            if (null == this.bt_start_trial || null == this.bt_validate_licence || 
                null == this.bt_deactivate_product  || null == this.rb_trial  || null == this.rb_key) return;

            this.tb_status.Text = this.tb_status_Text;
            this.tb_key.Text = this.tb_key_Text;

            // All three buttons are hidden first and at most one is shown again. With the trial
            // radio selected, start-trial appears unless a trial is running or expired. Otherwise
            // deactivate appears for an activated product and validate for any other status.
            this.bt_start_trial.Visibility = Visibility.Hidden;
            this.bt_validate_licence.Visibility = Visibility.Hidden;
            this.bt_deactivate_product.Visibility = Visibility.Hidden;

            if ((bool)this.rb_trial.IsChecked)
            {
                if (Variables.Status == ValidationStatus.OKTrialPeriod || Variables.Status == ValidationStatus.ExpiredTrial)
                {
                    this.bt_start_trial.Visibility = Visibility.Hidden;
                }
                else
                {
                    this.bt_start_trial.Visibility = Visibility.Visible;
                }
            }
            else if (Variables.Status == ValidationStatus.OKProductActivated)
            {
                this.bt_deactivate_product.Visibility= Visibility.Visible;
            }
            else
            {
                this.bt_validate_licence.Visibility = Visibility.Visible;
            }
        }
       
        /// <summary>
        /// Process.Start can return null when the shell hands the page to a process that is already
        /// running, hence the null check before bringing its window forward. After the error is
        /// shown, the exception is rethrown, so it still leaves the click handler.
        /// </summary>
        private void Button_Get_License(object sender, RoutedEventArgs e)
        {
            try
            {                
                Process browser = Process.Start("https://licensing.example/pricing");
                if (browser != null) SetForegroundWindow(browser.MainWindowHandle);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message.ToString(), Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
        }

        /// <summary>
        /// The sender picks the action: start-trial, validate, or deactivate for any other sender.
        /// Each action disables its button, shows a validating message and runs the licensing calls
        /// on a BackgroundWorker. DoWork touches only fields and Variables.Status and returns its
        /// message in Result. The completion handler, raised back on the UI thread, copies that
        /// message into tb_status_Text before calling UpdateControls.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {

            if (sender == this.bt_start_trial)
            {
                var worker = new BackgroundWorker { WorkerReportsProgress = false };
                worker.DoWork += (senderl, el) =>
                {
                    try
                    {
                        // The trial is started under the fixed key string passed as the worker
                        // argument; a non-zero status stops here with ErrorTrial.
                        int status = Cryptlex.LexActivator.SetLicenseKey((string)el.Argument);
                        this.ErrorDescription = this.GetError(status);

                        if (status != 0)
                        {
                            el.Result = this.ErrorDescription;
                            Variables.Status = ValidationStatus.ErrorTrial;
                            return;
                        }

                        // After ActivateTrial succeeds, the trial is checked again with
                        // IsTrialGenuine, and only an OK there yields OKTrialPeriod.
                        status = Cryptlex.LexActivator.ActivateTrial();
                        this.ErrorDescription = this.GetError(status);
                        
                        if (status != LexActivator.LA_OK)
                        {
                            el.Result = this.ErrorDescription;
                            Variables.Status = ValidationStatus.ErrorTrial;
                        }
                        else
                        {
                            status = LexActivator.IsTrialGenuine();
                            this.ErrorDescription = this.GetError(status);
                            if ((status == LexActivator.LA_OK))
                            {
                                el.Result = Lanravio.Properties.Resources.Trial_started_Successfully;
                                Variables.Status = ValidationStatus.OKTrialPeriod;
                            }
                            else
                            {
                                el.Result = this.ErrorDescription;
                                Variables.Status = ValidationStatus.ErrorTrial;
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        // An exception becomes the result text but leaves Variables.Status as it
                        // was.
                        el.Result = ex.Message;
                    }

                };

                worker.RunWorkerCompleted += (senderl, el) =>
                {
                    this.bt_start_trial.IsEnabled = true;
                    this.tb_status_Text = (string)el.Result;
                    // UpdateControls, called next, sets the visibility of all three buttons again
                    // from the radio and Variables.Status.
                    if (this.estado_lic != "ERROR") this.bt_start_trial.Visibility = Visibility.Collapsed;
                    this.UpdateControls();
                };

                this.bt_start_trial.IsEnabled = false;
                // Written straight to the control because this still runs on the UI thread; the
                // completion handler replaces it.
                this.tb_status.Text = Lanravio.Properties.Resources.Validating + " ...";
                worker.RunWorkerAsync("TRIAL-LICENSE-KEY-PLACEHOLDER");
                return;
            }

            if (sender == this.bt_validate_licence)
            {
                var worker = new BackgroundWorker { WorkerReportsProgress = false };
                worker.DoWork += (senderl, el) =>
                {
                    // The key arrives as the worker argument because the text box cannot be read
                    // off the UI thread; storing it here keeps the typed key in the key box after
                    // UpdateControls.
                    this.tb_key_Text = (string)el.Argument;

                    // The key is set, then activated; if either step fails, its error text is
                    // returned and Variables.Status is left unchanged.
                    int status = LexActivator.SetLicenseKey((string)el.Argument);
                    this.ErrorDescription = this.GetError(status);
                    if (status != LexActivator.LA_OK)
                    {
                        el.Result = this.ErrorDescription;
                        return;
                    }

                    status = LexActivator.ActivateLicense();
                    this.ErrorDescription = this.GetError(status);
                    if(status != LexActivator.LA_OK)
                    {
                        el.Result = this.ErrorDescription;
                        return;
                    }                    
                    else
                    {
                        el.Result = Lanravio.Properties.Resources.Activation_Successful;
                        Variables.Status = ValidationStatus.OKProductActivated;
                        string help = Lanravio.Properties.Resources.License_Confirmation_Text_1;
                        help += "\n\n" + Lanravio.Properties.Resources.License_Confirmation_Text_2;
                        help += "\n" + Lanravio.Properties.Resources.License_Confirmation_Text_3;
                       
                        // The message box must be shown on the UI thread. Invoke blocks the worker
                        // until the box is closed, so the completion handler runs only after the
                        // user dismisses it.
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                         {
                             MessageBox.Show(help, Lanravio.Properties.Resources.License_Confirmation_Cap, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                         }));

                    }

                };

                worker.RunWorkerCompleted += (senderl, el) =>
                {
                    this.bt_validate_licence.IsEnabled = true;
                    this.tb_status_Text = (string)el.Result;
                    this.UpdateControls();
                };

                this.bt_validate_licence.IsEnabled = false;
                this.tb_status.Text = Lanravio.Properties.Resources.Validating + " ...";
                // The key typed by the user is read here, on the UI thread, and handed to the
                // worker.
                worker.RunWorkerAsync(this.tb_key.Text);
                return;
            }
            else
            {
                // Every sender other than the two buttons above runs deactivation.
                var worker = new BackgroundWorker { WorkerReportsProgress = false };
                worker.DoWork += (senderl, el) =>
                {
                    this.tb_key_Text = (string)el.Argument;

                    int status = LexActivator.DeactivateLicense();
                    this.ErrorDescription = this.GetError(status);
                    // LA_OK and status 60 are both reported as a successful deactivation and reset
                    // Variables.Status to NoTrial; any other status shows its error text and keeps
                    // the previous status.
                    switch (status)
                    {
                        case LexActivator.LA_OK:
                        case 60:
                            el.Result = Lanravio.Properties.Resources.Product_deactivated_successfully;
                            Variables.Status = ValidationStatus.NoTrial;
                            break;

                        default:
                            el.Result = this.ErrorDescription;
                            break;
                    }
                };

                worker.RunWorkerCompleted += (senderl, el) =>
                {
                    this.bt_deactivate_product.IsEnabled = true;
                    this.tb_status_Text = (string)el.Result;
                    // Without an initial-validation error, the deactivate button is collapsed and
                    // validate is shown, before UpdateControls recomputes all three from
                    // Variables.Status.
                    if (this.estado_lic != "ERROR") this.bt_deactivate_product.Visibility = Visibility.Collapsed;
                    if (this.estado_lic != "ERROR") this.bt_validate_licence.Visibility = Visibility.Visible;
                    this.UpdateControls();
                };

                this.bt_deactivate_product.IsEnabled = false;
                this.tb_status.Text = Lanravio.Properties.Resources.Validating + " ...";
                worker.RunWorkerAsync(this.tb_key.Text);
            }
        }       

        /// <summary>
        /// Runs whenever a radio is checked, so switching between trial and key mode re-runs the
        /// button choice in UpdateControls.
        /// </summary>
        private void Option_Checked(object sender, RoutedEventArgs e)
        {
            if (null == this.bt_start_trial ||
                null == this.bt_validate_licence ||
                null == this.bt_deactivate_product)
                return;
            this.UpdateControls();
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC, truncated to uint, to compare with the trial expiry
        /// timestamp.
        /// </summary>
        private uint unixTimestamp()
        {
            return (uint)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// Maps a LexActivator status code to a localized message. LA_OK gets its message alone.
        /// Every other code is formatted as the error word, the code in brackets and its message,
        /// e.g. 40 gives the error word, ": [40]; " and the License_Error_40 text. Codes without a
        /// case use License_Error_Default.
        /// </summary>
        private string GetError(int code)
        {

            string Txt ="";
            switch (code)
            {
                case LexActivator.LA_OK:
                    Txt = Lanravio.Properties.Resources.License_Error_00;
                    break;
                case LexActivator.LA_FAIL:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_01;
                    break;
                case LexActivator.LA_EXPIRED:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_20;
                    break;
                case LexActivator.LA_SUSPENDED:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_21;
                    break;
                case LexActivator.LA_GRACE_PERIOD_OVER:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_22;
                    break;
                case LexActivator.LA_TRIAL_EXPIRED:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_25;
                    break;
                case 26:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_26;
                    break;
                case 40:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_40;
                    break;
                case 41:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_41;
                    break;
                case 42:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_42;
                    break;
                case 43:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_43;
                    break;
                case 44:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_44;
                    break;
                case 45:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_45;
                    break;
                case 47:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_47;
                    break;
                case 48:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_48;
                    break;
                case 49:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_49;
                    break;
                case 53:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_53;
                    break;
                case 54:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_54;
                    break;
                case 56:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_56;
                    break;
                case 57:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_57;
                    break;
                case 58:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_58;
                    break;
                case 59:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_59;
                    break;

                case 60:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_60;
                    break;
                case 62:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_62;
                    break;
                case 69:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_69;
                    break;
                case 80:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_80;
                    break;
                case 83:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_83;
                    break;
                case 91:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_91;
                    break;
                case 92:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_92;
                    break;

                default:
                    Txt = Lanravio.Properties.Resources.Error + ": [" + code.ToString() + "]; " + Lanravio.Properties.Resources.License_Error_Default;
                    break;
            }

            return Txt;
        }
    }
}
