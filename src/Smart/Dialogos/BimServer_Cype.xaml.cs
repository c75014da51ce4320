/*
 * Runs a dialog that uses BIMserverAPIWrapper to check that the API is installed, prepare its
 * local data folder, log the user in, choose a current project and locate an IFC file in it,
 * handing that file path to the caller when importFile closes the window. Every operation runs on
 * its own BackgroundWorker: DoWork calls the API and packs the outcome into a private WorkResult,
 * and RunWorkerCompleted reads it back on the UI thread to switch panels and texts. IsLocked is
 * shared by all of them; it is set while a worker runs and cleared in every completion path, and
 * logIn, addFile and selectProject return at once while it is set. Init is meant to run first,
 * since it resets the panels and decides whether the login or the profile view is shown.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BIMserverAPI;
using Smart.Objetos;

namespace Smart.Dialogos
{
    public partial class BimServer_Cype : Window
    {
        /// <summary>
        /// Path of the last IFC file that addFile found on disk; it stays private until importFile
        /// copies it to SelectedFile.
        /// </summary>
        private string selectedFile;
        /// <summary>
        /// Read by the caller after the dialog has closed; it is null unless importFile ran, and
        /// null even then if no file had been found.
        /// </summary>
        public string SelectedFile;
        /// <summary>
        /// Set while a background operation is running and cleared when its completion handler
        /// finishes, so that only one API call sequence runs at a time.
        /// </summary>
        public bool IsLocked;

        public BimServer_Cype()
        {
            InitializeComponent();
            // Clearing the image when the window closes drops the dialog's reference to the
            // profile bitmap.
            Closed += BimServer_Cype_Closed;
            // Makes the application's main window the owner of this dialog.
            Owner = Application.Current.MainWindow;
        }

        private void BimServer_Cype_Closed(object sender, EventArgs e)
        {
            im_user.Source = null;
        }

        /// <summary>
        /// Shows the loading view, then checks the API, the local database and the login state in
        /// the background, and finally shows either the profile panel or the login panel.
        /// </summary>
        public void Init()
        {
            // Init sets the lock without testing it, so while the startup check runs the button
            // handlers ignore clicks.
            IsLocked = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.ProgressChanged += Bw_ProgressChanged;
            bw.DoWork += (sender, e) =>
            {
                e.Result = null;
                try
                {
                    bw.ReportProgress(0, "Checking API");
                    // Without the API none of the following calls can work, so the check ends here
                    // with an error result.
                    if (!BIMserverAPIWrapper.isApiInstalled())
                    {
                        e.Result = new WorkResult { IsError = true, Message = "Error - API not found" };
                        return;
                    }
                    BIMserverAPIWrapper.setLanguage(BIMserverAPILanguage.ENGLISH);
                    // The database and the stored login both use the same folder under the
                    // application data folder.
                    BIMserverAPIWrapper.setDatabasePath(Variables.AppDataFolder + "BIMServer_Cype");
                    BIMserverAPIWrapper.setLoginPath(Variables.AppDataFolder + "BIMServer_Cype");
                    BIMserverAPIResponse response;
                    // The database is created only when that folder does not exist yet; a failed
                    // creation ends the check and shows the API's own response text.
                    if (!Directory.Exists(Variables.AppDataFolder + "BIMServer_Cype"))
                    {
                        response = BIMserverAPIWrapper.createDatabase();
                        if (response.type != BIMserverAPIResponseType.TRUE)
                        {
                            e.Result = new WorkResult { BIMserverAPIResponse = response, IsError = true, Message = response.responseText };
                            return;
                        }
                    }
                    bw.ReportProgress(0, "Checking log in");
                    // The answer decides the view: TRUE leads to loading the profile, and any
                    // other answer is handed to the completion handler unchanged.
                    response = BIMserverAPIWrapper.isLogged();
                    if (response.type == BIMserverAPIResponseType.TRUE)
                    {
                        bw.ReportProgress(0, "Fetching user information");
                        WorkResult result = new WorkResult();
                        getProfileInfo(result);
                        e.Result = result;
                    }
                    else
                    {
                        // State stays None here, so the completion handler falls through to the
                        // switch on the raw response type.
                        e.Result = new WorkResult { BIMserverAPIResponse = response };
                    }
                }
                catch (Exception ex)
                {
                    // Every path, including exceptions, sets e.Result, which the completion
                    // handler casts and uses without a null check.
                    e.Result = new WorkResult { IsError = true, Message = ex.Message };
                }
            };
            bw.RunWorkerCompleted += (sender, e) =>
            {
                WorkResult result = (WorkResult)e.Result;
                if (result.IsError)
                {
                    tb_message.Text = result.Message;
                    IsLocked = false;
                    return;
                }
                if (result.State == WorkResult.States.UserLogged)
                {
                    sp_message.Visibility = Visibility.Collapsed;
                    sp_logged.Visibility = Visibility.Visible;
                    setProfileInfo(result);
                }
                else
                {
                    // FALSE means no user is logged in, so the login panel replaces the message
                    // panel; ERROR shows the API's text in the message area.
                    switch (result.BIMserverAPIResponse.type)
                    {
                        case BIMserverAPIResponseType.TRUE:
                            tb_message.Text = "User is logged";
                            break;
                        case BIMserverAPIResponseType.FALSE:
                            sp_message.Visibility = Visibility.Collapsed;
                            sp_logIn.Visibility = Visibility.Visible;
                            break;
                        case BIMserverAPIResponseType.ERROR:
                            tb_message.Text = result.BIMserverAPIResponse.responseText;
                            break;
                    }
                }
                // Runs for every result except errors; the error branch above returns after
                // clearing only the lock, and the progress bar stays indeterminate.
                pb_status.IsIndeterminate = false;
                tb_status.Text = "";
                IsLocked = false;
            };
            // These steps run before RunWorkerAsync, because that call returns at once and the
            // results arrive later on the UI thread.
            pb_status.IsIndeterminate = true;
            sp_message.Visibility = Visibility.Visible;
            sp_logged.Visibility = Visibility.Collapsed;
            sp_logIn.Visibility = Visibility.Collapsed;
            gr_file.Visibility = Visibility.Collapsed;
            tb_message.Text = "Loading ...";
            im_user.Source = null;
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Shows the text passed as UserState to ReportProgress in the status line, or an empty
        /// string if none was given.
        /// </summary>
        private void Bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            tb_status.Text = e.UserState?.ToString() ?? "";
        }

        /// <summary>
        /// Fills the logged-in panel from a WorkResult: the avatar, the project name taken from the
        /// project folder name, the username and the email.
        /// </summary>
        private void setProfileInfo(WorkResult wr)
        {
            // getProfileInfo clears UserImage when the file is missing, so this built-in image is
            // used in its place.
            if (wr.UserImage == null)
            {
                wr.UserImage = "pack://application:,,,/Lanravio;component/img/Isotipo Naranja90.png";
            }
            // Properties of a BitmapImage may only be set between BeginInit and EndInit, which
            // starts loading from the URI.
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.None;
            image.UriSource = new Uri(wr.UserImage);
            image.EndInit();
            im_user.Source = image;
            if (wr.Path != null)
            {
                // The first two underscore-separated parts of the folder name are dropped and the
                // rest are joined with '_' again; for example, "x_y_My_Project" gives parts [x, y,
                // My, Project] and shows "My_Project".
                string[] parts = Path.GetFileName(wr.Path).Split('_');
                tb_project.Text = "";
                for (int i = 2; i < parts.Length; i++)
                {
                    if (i > 2)
                    {
                        tb_project.Text += "_";
                    }
                    tb_project.Text += parts[i];
                }
            }
            // An empty text means the folder name had fewer than three parts, and then the
            // add-file button is hidden and the project is flagged in red.
            if (tb_project.Text != "")
            {
                tb_project.Foreground = Brushes.Gray;
                bt_add_file.Visibility = Visibility.Visible;
            }
            else
            {
                bt_add_file.Visibility = Visibility.Collapsed;
                tb_project.Text = "Project no selected";
                tb_project.Foreground = Brushes.Red;
            }
            tb_username.Text = wr.Username;
            tb_email.Text = wr.UserEmail;
        }

        /// <summary>
        /// Runs on the worker thread and only calls the API and fills the WorkResult, without
        /// touching any control; setProfileInfo later applies the values on the UI thread.
        /// </summary>
        private void getProfileInfo(WorkResult res)
        {
            BIMserverAPIResponse response = BIMserverAPIWrapper.getLoggedUserName();
            res.Username = response.responseText;
            response = BIMserverAPIWrapper.getLoggedUserEmail();
            res.UserEmail = response.responseText;
            response = BIMserverAPIWrapper.getLoggedUserImage();
            res.UserImage = response.responseText;
            // File.Exists also returns false for null or empty text, so any unusable image path
            // ends up null.
            if (!File.Exists(res.UserImage))
            {
                res.UserImage = null;
            }
            res.State = WorkResult.States.UserLogged;
            // Path is set only when the API returns TRUE, so without a current project it stays
            // null.
            response = BIMserverAPIWrapper.getAbsoluteCurrentProjectPath();
            if (response.type == BIMserverAPIResponseType.TRUE)
            {
                res.Path = response.responseText;
                return;
            }
            res.File = null;
        }

        /// <summary>
        /// Opens the API's login form in the background and then shows the profile, the login panel
        /// again, or a status message, depending on the form's answer and a fresh login check.
        /// </summary>
        private void logIn(object senderi, RoutedEventArgs ei)
        {
            if (IsLocked)
            {
                return;
            }
            IsLocked = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += (sender, e) =>
            {
                e.Result = null;
                try
                {
                    bw.ReportProgress(0, "Waiting login ...");
                    BIMserverAPIResponse response = BIMserverAPIWrapper.loginForm();
                    // The form's answer alone is not enough; the login state is checked again to
                    // tell a completed login from a form that returned TRUE without logging the
                    // user in.
                    bool logged = BIMserverAPIWrapper.isLogged().type == BIMserverAPIResponseType.TRUE;
                    if (response.type == BIMserverAPIResponseType.TRUE && logged)
                    {
                        bw.ReportProgress(0, "Fetching user information");
                        WorkResult result = new WorkResult();
                        getProfileInfo(result);
                        e.Result = result;
                    }
                    else if (response.type == BIMserverAPIResponseType.TRUE && !logged)
                    {
                        // NotLogged makes the completion handler show the login panel again.
                        e.Result = new WorkResult { BIMserverAPIResponse = response, State = WorkResult.States.NotLogged };
                    }
                    else
                    {
                        // State is None here, so the completion handler switches on the form's
                        // response type.
                        e.Result = new WorkResult { BIMserverAPIResponse = response };
                    }
                }
                catch (Exception ex)
                {
                    e.Result = new WorkResult { IsError = true, Message = ex.Message };
                }
            };
            bw.RunWorkerCompleted += (sender, e) =>
            {
                WorkResult result = (WorkResult)e.Result;
                // The status line is cleared before any branch, so only the messages set below
                // remain visible.
                tb_status.Text = "";
                if (result.IsError)
                {
                    tb_message.Text = result.Message;
                    IsLocked = false;
                    return;
                }
                if (result.State == WorkResult.States.UserLogged)
                {
                    sp_logIn.Visibility = Visibility.Collapsed;
                    sp_logged.Visibility = Visibility.Visible;
                    setProfileInfo(result);
                }
                else if (result.State == WorkResult.States.NotLogged)
                {
                    sp_message.Visibility = Visibility.Collapsed;
                    sp_logged.Visibility = Visibility.Collapsed;
                    sp_logIn.Visibility = Visibility.Visible;
                }
                else
                {
                    // FALSE returns to the login panel with a failure note; ERROR and
                    // BLOCKED_RESOURCE show the API text; other values change nothing but the
                    // progress bar and the lock.
                    switch (result.BIMserverAPIResponse.type)
                    {
                        case BIMserverAPIResponseType.FALSE:
                            tb_status.Text = "Login Falid!";
                            sp_message.Visibility = Visibility.Collapsed;
                            sp_logged.Visibility = Visibility.Collapsed;
                            sp_logIn.Visibility = Visibility.Visible;
                            break;
                        case BIMserverAPIResponseType.ERROR:
                        case BIMserverAPIResponseType.BLOCKED_RESOURCE:
                            tb_status.Text = result.BIMserverAPIResponse.responseText;
                            break;
                    }
                }
                pb_status.IsIndeterminate = false;
                IsLocked = false;
            };
            pb_status.IsIndeterminate = true;
            im_user.Source = null;
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Runs the same background flow as logIn, including its lock check, with no sender or
        /// event arguments.
        /// </summary>
        private void disconnect(object senderi, RoutedEventArgs ei)
        {
            logIn(null, null);
        }

        /// <summary>
        /// Asks the API to choose an IFC file in the current project, checks that the file exists
        /// and, if it does, shows its name, size and last write time and stores its path for
        /// importFile.
        /// </summary>
        public void addFile(object senderi, RoutedEventArgs ei)
        {
            if (IsLocked)
            {
                return;
            }
            IsLocked = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += (sender, e) =>
            {
                e.Result = null;
                try
                {
                    bw.ReportProgress(0, "Checking project ...");
                    // A current project is needed first; without one the result is an error and
                    // selectedFile keeps its previous value.
                    BIMserverAPIResponse response = BIMserverAPIWrapper.getAbsoluteCurrentProjectPath();
                    if (response.type == BIMserverAPIResponseType.TRUE)
                    {
                        string projectPath = response.responseText;
                        response = BIMserverAPIWrapper.selectIfcFileFromCurrectProject();
                        if (response.type == BIMserverAPIResponseType.TRUE)
                        {
                            bw.ReportProgress(0, "Selecting IFC file");
                            WorkResult result = new WorkResult { BIMserverAPIResponse = response, State = WorkResult.States.GetFile };
                            // The API's answer is treated as a name relative to the project
                            // folder; for example, "C:\P" and "model.ifc" give "C:\P\model.ifc".
                            result.File = projectPath + Path.DirectorySeparatorChar + response.responseText;
                            // A missing file leaves File null; the completion handler then takes
                            // the else branch, which shows the default empty Message and hides the
                            // file panel.
                            if (!File.Exists(result.File))
                            {
                                result.File = null;
                            }
                            e.Result = result;
                        }
                        else
                        {
                            e.Result = new WorkResult { IsError = true, Message = "Error - IFC file is not selected", State = WorkResult.States.NoFile, BIMserverAPIResponse = response };
                        }
                    }
                    else
                    {
                        e.Result = new WorkResult { IsError = true, Message = "Error - Project is not selected", State = WorkResult.States.NoFile, BIMserverAPIResponse = response };
                    }
                }
                catch (Exception ex)
                {
                    e.Result = new WorkResult { IsError = true, Message = ex.Message };
                }
            };
            bw.RunWorkerCompleted += (sender, e) =>
            {
                WorkResult result = (WorkResult)e.Result;
                pb_status.IsIndeterminate = false;
                if (result.IsError)
                {
                    tb_status.Text = result.Message;
                    IsLocked = false;
                    return;
                }
                // Both conditions are needed: GetFile alone does not mean the path pointed at an
                // existing file.
                if (result.State == WorkResult.States.GetFile && result.File != null)
                {
                    this.Name = "tb_file_name";
                    selectedFile = result.File;
                    gr_file.Visibility = Visibility.Visible;
                    tb_file_name.Text = Path.GetFileName(result.File);
                    // Bytes are divided by one million and rounded to two decimals; for example,
                    // 2,345,678 bytes show as "2.35MB".
                    tb_file_size.Text = Math.Round(new FileInfo(result.File).Length / 1e6, 2).ToString() + "MB";
                    tb_file_date.Text = File.GetLastWriteTime(result.File).ToString("yyy-MM-dd hh:mm:ss");
                }
                else
                {
                    tb_status.Text = result.Message;
                    gr_file.Visibility = Visibility.Collapsed;
                }
                IsLocked = false;
            };
            pb_status.IsIndeterminate = true;
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Lets the user pick a current project through the API and updates the project label and
        /// the add-file button from that project's folder name.
        /// </summary>
        public void selectProject(object senderi, RoutedEventArgs ei)
        {
            if (IsLocked)
            {
                return;
            }
            IsLocked = true;
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += (sender, e) =>
            {
                e.Result = null;
                try
                {
                    bw.ReportProgress(0, "Selecting project ...");
                    BIMserverAPIResponse response = BIMserverAPIWrapper.selectCurrentProject();
                    if (response.type == BIMserverAPIResponseType.TRUE)
                    {
                        response = BIMserverAPIWrapper.getAbsoluteCurrentProjectPath();
                        // The folder path is read right after selecting, so the label below
                        // matches the project that was just chosen.
                        e.Result = new WorkResult { BIMserverAPIResponse = response, State = WorkResult.States.GetFile, Path = response.responseText };
                    }
                    else
                    {
                        e.Result = new WorkResult { IsError = true, Message = "Error - Project is not selected", State = WorkResult.States.NoFile, BIMserverAPIResponse = response };
                    }
                }
                catch (Exception ex)
                {
                    e.Result = new WorkResult { IsError = true, Message = ex.Message };
                }
            };
            bw.RunWorkerCompleted += (sender, e) =>
            {
                WorkResult result = (WorkResult)e.Result;
                pb_status.IsIndeterminate = false;
                if (result.IsError)
                {
                    tb_status.Text = result.Message;
                    IsLocked = false;
                    return;
                }
                if (result.State == WorkResult.States.GetFile)
                {
                    if (result.Path != null)
                    {
                        bt_add_file.Visibility = Visibility.Visible;
                        // The same name rule as in setProfileInfo applies: the first two
                        // underscore-separated parts are dropped and the rest are joined with '_'.
                        string[] parts = Path.GetFileName(result.Path).Split('_');
                        tb_project.Text = "";
                        for (int i = 2; i < parts.Length; i++)
                        {
                            if (i > 2)
                            {
                                tb_project.Text += "_";
                            }
                            tb_project.Text += parts[i];
                        }
                        tb_project.Foreground = Brushes.Gray;
                    }
                    else
                    {
                        bt_add_file.Visibility = Visibility.Collapsed;
                        tb_project.Text = "Project no selected";
                        tb_project.Foreground = Brushes.Red;
                    }
                }
                else
                {
                    tb_status.Text = result.Message;
                }
                IsLocked = false;
            };
            pb_status.IsIndeterminate = true;
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Publishes the file found by addFile and closes the dialog; the Closed handler then
        /// clears the profile image.
        /// </summary>
        public void importFile(object senderi, RoutedEventArgs ei)
        {
            SelectedFile = selectedFile;
            Close();
        }

        /// <summary>
        /// Carries the outcome of one background operation from DoWork to RunWorkerCompleted; the
        /// handlers check IsError first, then State, and only then the raw API response.
        /// </summary>
        private sealed class WorkResult
        {
            public BIMserverAPIResponse BIMserverAPIResponse;
            public bool IsError;
            public States State;
            public string Username;
            public string UserEmail;
            public string UserImage;
            public string File;
            public string Path;
            /// <summary>
            /// Defaults to an empty string, so a handler that shows Message never puts null into a
            /// text block.
            /// </summary>
            public string Message = "";

            /// <summary>
            /// None is the value of any result whose State was never set, which sends the handlers
            /// to their switch on the API response type.
            /// </summary>
            public enum States
            {
                None = 0,
                NotLogged = 1,
                UserLogged = 2,
                GetFile = 3,
                NoFile = 4
            }
        }
    }
}
