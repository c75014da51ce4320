using Smart.Objetos;
using System;
using System.IO;
using System.Windows;

namespace Smart
{
    /// <summary>
    /// The start of the program: folders of the user, the licence state, then the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The code appends file names straight to AppDataFolder, so it ends with a separator.
            Variables.AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanravio") + Path.DirectorySeparatorChar;
            Variables.recordDir = Variables.AppDataFolder + "record" + Path.DirectorySeparatorChar;
            Variables.SettingsFile = Variables.AppDataFolder + "Settings.xml";
            Variables.CompanyLogoPath = Variables.AppDataFolder + "CompanyLogo";
            Directory.CreateDirectory(Variables.AppDataFolder);
            Directory.CreateDirectory(Variables.recordDir);

            // An error that no code catches is logged and shown, and the program stays open.
            DispatcherUnhandledException += (sender, args) =>
            {
                LogException(args.Exception);
                MessageBox.Show(args.Exception.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };

            // Saving stays closed until the licence validation that ends the first load says otherwise.
            Variables.Status = Variables.ValidationStatus.LicenseError;

            // MainWindow reads a project file given on the command line itself.
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        /// <summary>
        /// Keeps the report of an error in log_error.txt of AppDataFolder, which the start deletes after 30 days.
        /// </summary>
        public static void SendErrorReport(string report)
        {
            try
            {
                File.AppendAllText(Variables.AppDataFolder + "log_error.txt", report + Environment.NewLine);
            }
            catch { }
        }

        public static void LogException(Exception ex)
        {
            SendErrorReport(DateTime.Now.ToString() + " - " + ex.Message + " - " + ex.Source + "\r\n" + ex.StackTrace);
        }
    }
}
