/*
 * Drives an external BIM server API from a WPF dialog. The constructor points the API at a folder
 * inside the project's package and creates its database the first time it is used. ContentRendered
 * then runs the action chosen by Option: Connect and ProjectSelection run login or project
 * selection and then close the window, while ShowModels keeps the window open with the project's
 * model grid until the button picks a file. The static helpers report login state, user name and
 * server path, configuring the API on first use against the app-data folder through InitServer and
 * the shared IsInited flag.
 */
using Lanravio.Objetos;
using Smart.Objetos;
using System;
using System.IO;
using System.Windows;

namespace Lanravio.Dialogos
{

	public partial class BIMServerCenter : Window
	{
		/// <summary>
		/// Export has no branch of its own in ContentRendered, so it runs no action and the window
		/// just closes.
		/// </summary>
		public enum Option {
			Connect,
			ProjectSelection,
			ShowModels,
			Export
		}

		private Option SelectedOption;
		private Proyect Project;
		public string SelectedFile;
		static bool IsInited = false;

		/// <summary>
		/// Asks the API on every read rather than caching the answer.
		/// </summary>
		private bool IsLogged {
			get { return BIMserverAPI.BIMserverAPIWrapper.isLogged().type == BIMserverAPI.BIMserverAPIResponseType.TRUE; }
		}
		public BIMServerCenter (Option SelectedOption, Proyect Project) {
			InitializeComponent();
			Owner = Application.Current.MainWindow;
			this.SelectedOption = SelectedOption;
			this.Project = Project;
			// The handler is attached before the checks below, so it still runs and closes the
			// window even when the constructor returns early.
			this.ContentRendered += BIMServerCenter_ContentRendered;
			if (!BIMserverAPI.BIMserverAPIWrapper.isApiInstalled())
			{
				MessageBox.Show(Properties.Resources.Error___API_not_found);
				return;
			}
			BIMserverAPI.BIMserverAPIWrapper.setLanguage(BIMserverAPI.BIMserverAPILanguage.ENGLISH);
			// Database and login data share one subfolder of the project's package.
			BIMserverAPI.BIMserverAPIWrapper.setDatabasePath(Project.PackagePath + Path.DirectorySeparatorChar + "BIMServer_Cype");
			BIMserverAPI.BIMserverAPIWrapper.setLoginPath(Project.PackagePath + Path.DirectorySeparatorChar + "BIMServer_Cype");
			// The database is created only when that folder is missing; an existing folder is
			// taken to hold an existing database.
			if (!Directory.Exists(Project.PackagePath + Path.DirectorySeparatorChar + "BIMServer_Cype"))
			{
				BIMserverAPI.BIMserverAPIResponse result = BIMserverAPI.BIMserverAPIWrapper.createDatabase();
				if (result.type != BIMserverAPI.BIMserverAPIResponseType.TRUE)
				{
					MessageBox.Show(result.responseText);
					return;
				}
			}

			// Only ShowModels needs the model grid; every other option shrinks the window to a
			// 50-pixel strip that shows the waiting text while the action runs.
			if (SelectedOption == Option.ShowModels) {
				tb_waiting.Visibility = Visibility.Hidden;
				WindowStyle = WindowStyle.ToolWindow;
			} else {
				Height = 50;
				gr_models.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Runs after the first render; for every option except ShowModels the window closes right
		/// after the action, whatever its outcome.
		/// </summary>
		private void BIMServerCenter_ContentRendered(object senderi, EventArgs ei) {
			if (SelectedOption == Option.Connect)
				LogIn();
			else if (SelectedOption == Option.ProjectSelection)
				SelectProject();

			if (SelectedOption == Option.ShowModels)
				dg_models.ItemsSource = Project.IFCModels;
			else
				Close();
		}

		/// <summary>
		/// Succeeds only if the login form reports TRUE and the API then confirms a logged-in user;
		/// any exception counts as failure.
		/// </summary>
		private bool LogIn() {
			try
			{
				BIMserverAPI.BIMserverAPIResponse resposta = BIMserverAPI.BIMserverAPIWrapper.loginForm();
				bool IsLogged = this.IsLogged;
				if (resposta.type == BIMserverAPI.BIMserverAPIResponseType.TRUE && IsLogged)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			catch
			{
				return false;
			}

		}

		private void SelectProject() {
			try
			{
				// The login form is shown only when no user is logged in yet; the chosen project's
				// absolute path is stored in Variables.BIMServerPath.
				bool IsLogged = this.IsLogged;

				if (!IsLogged)
				{
					IsLogged = LogIn();
				}
				if (IsLogged)
				{
					BIMserverAPI.BIMserverAPIWrapper.selectCurrentProject();
					Variables.BIMServerPath = BIMserverAPI.BIMserverAPIWrapper.getAbsoluteCurrentProjectPath().responseText;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message);
			}

		}

		/// <summary>
		/// Returns true whenever the current project path is known, even if no file was chosen
		/// (SelectedFile left unchanged) or the chosen file does not exist (SelectedFile set to
		/// null).
		/// </summary>
		private bool SelectFile() {
			try
			{
				BIMserverAPI.BIMserverAPIResponse respPath = BIMserverAPI.BIMserverAPIWrapper.getAbsoluteCurrentProjectPath();

				if (respPath.type == BIMserverAPI.BIMserverAPIResponseType.TRUE)
				{
					string path = respPath.responseText;
					BIMserverAPI.BIMserverAPIResponse resposta = BIMserverAPI.BIMserverAPIWrapper.selectIfcFileFromCurrectProject();
					if (resposta.type == BIMserverAPI.BIMserverAPIResponseType.TRUE)
					{
						SelectedFile = path + Path.DirectorySeparatorChar + resposta.responseText;
						if (!File.Exists(SelectedFile))
							SelectedFile = null;
					}
					return true;
				}

				return false;
			}
			catch
			{
				return false;
			}
		}

		private void Button_Click(object sender, RoutedEventArgs e) {
			if (SelectFile())
				Close();
		}

		/// <summary>
		/// The first call of any static helper configures the API; if that fails, IsInited stays
		/// false and the next call tries again.
		/// </summary>
		public static bool IsLoggedIn () {
			try {
				if (!IsInited)
					InitServer();
				if (IsInited) {
					return BIMserverAPI.BIMserverAPIWrapper.isLogged().type == BIMserverAPI.BIMserverAPIResponseType.TRUE;
				}
				return false;
			} catch {
				return false;
			}
		}

		public static string GetLoginName () {
			try {
				if (!IsInited)
					InitServer();
				if (IsInited) {
					return BIMserverAPI.BIMserverAPIWrapper.getLoggedUserName().responseText;
				}
				return "";
			} catch (Exception) {
				return "";
			}
		}

		public static string GetServerPath () {
			try {
				if (!IsInited)
					InitServer();
				if (IsInited) {
					// Returns the parent of the current project folder, e.g. C:\a\proj gives C:\a;
					// the fixed default applies only when setup failed, and any exception gives an
					// empty string.
					return Directory.GetParent(BIMserverAPI.BIMserverAPIWrapper.getAbsoluteCurrentProjectPath().responseText).FullName;
				}
				return "c:\\bim_projects\\";
			} catch (Exception) {
				return "";
			}
		}

		/// <summary>
		/// Unlike the constructor, this uses Variables.AppDataFolder, joined without a separator,
		/// so that value must already end with one.
		/// </summary>
		private static bool InitServer () {
			IsInited = false;
			try {
				if (!BIMserverAPI.BIMserverAPIWrapper.isApiInstalled()) {
					return false;
				}
				BIMserverAPI.BIMserverAPIWrapper.setLanguage(BIMserverAPI.BIMserverAPILanguage.ENGLISH);
				BIMserverAPI.BIMserverAPIWrapper.setDatabasePath(Variables.AppDataFolder + "BIMServer_Cype");
				BIMserverAPI.BIMserverAPIWrapper.setLoginPath(Variables.AppDataFolder + "BIMServer_Cype");
				IsInited = true;
				return true;
			} catch {
				return false;
			}
		}
	}
}
