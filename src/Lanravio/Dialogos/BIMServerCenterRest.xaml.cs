using Lanravio.BIMserver.api;
using Microsoft.Web.WebView2.Core;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Lanravio.Dialogos
{

	/// <summary>
	/// REST counterpart of BIMServerCenter, on top of BIMSCRestAPI: signs in through the platform's
	/// own web page, lets the user pick a project, a contribution and one of its documents and
	/// downloads it, or offers to reload linked models that are outdated or missing.
	/// </summary>
	public partial class BIMServerCenterRest : Window
	{
		/// <summary>
		/// Login and ProjectSelection keep the values of BIMServerCenter.Option.Connect and
		/// ProjectSelection, since MainWindow casts one enum into the other. BIMServerCenter's
		/// ShowModels and Export (2 and 3) have no REST mode; any other value signs in.
		/// </summary>
		public enum Option {
			Login,
			ProjectSelection,
			UpdateModels = 4
		}

		public enum UpdateFlags {
			UpToDate,
			Outdated,
			Missing,
			NotAvailable,
			NotLinked
		}

		private Option SelectedOption;
		private List<IFCModel> Models;
		public string SelectedFile;
		public DateTime? UpdatedDateTime;
		public string LinkId;

		public BIMServerCenterRest (Option SelectedOption) : this(SelectedOption, null) {
		}

		/// <summary>
		/// Models is used only by UpdateModels, which shrinks the window to a status strip and
		/// closes it once the user has chosen and the downloads have ended.
		/// </summary>
		public BIMServerCenterRest (Option SelectedOption, List<IFCModel> Models) {
			InitializeComponent();
			Owner = Application.Current.MainWindow;
			this.SelectedOption = SelectedOption;
			this.Models = Models;
			this.ContentRendered += BIMServerCenterRest_ContentRendered;
			this.Closed += (sender, e) => wv_login.Dispose();
			if (SelectedOption == Option.UpdateModels)
				Height = 50;
		}

		/// <summary>
		/// Login always signs in anew, so the user can change account; ProjectSelection signs in
		/// only when the session is not valid.
		/// </summary>
		private void BIMServerCenterRest_ContentRendered(object senderi, EventArgs ei) {
			if (SelectedOption == Option.UpdateModels)
				UpdateModels();
			else if (SelectedOption == Option.ProjectSelection && BIMSCRestAPI.Instance.IsSessionValid())
				ShowProjects();
			else
				LogIn();
		}

		/// <summary>
		/// The platform's answer counts only with status "OK"; otherwise its message is shown.
		/// </summary>
		private static bool IsOK(string status, BIMSC_Error error) {
			if (status == "OK")
				return true;
			MessageBox.Show(error?.message, Properties.Resources.Connectivity_Error, MessageBoxButton.OK, MessageBoxImage.Error);
			return false;
		}

		private void ShowError(Exception ex) {
			MessageBox.Show(ex.Message, Properties.Resources.Connectivity_Error, MessageBoxButton.OK, MessageBoxImage.Error);
		}

		/// <summary>
		/// Opens the sign-in page of a new temporary session; Login_Click finishes it once the
		/// user has signed in there. The browser keeps its data in its own folder.
		/// </summary>
		private async void LogIn() {
			try
			{
				BIMSC_TempSesionResponse temp = BIMSCRestAPI.Instance.GetTempSesion();
				if (!IsOK(temp.status, temp.error))
				{
					Close();
					return;
				}
				tb_waiting.Visibility = Visibility.Hidden;
				gr_login.Visibility = Visibility.Visible;
				var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Variables.AppDataFolder, "bimserver"));
				await wv_login.EnsureCoreWebView2Async(env);
				wv_login.CoreWebView2.Navigate(temp.url);
			}
			catch (Exception ex)
			{
				ShowError(ex);
				Close();
			}
		}

		/// <summary>
		/// When the session cannot be had yet the page stays open, so the user can finish signing
		/// in and try again.
		/// </summary>
		private void Login_Click(object sender, RoutedEventArgs e) {
			try
			{
				BIMSC_SesionIdResponse sesion = BIMSCRestAPI.Instance.GetSesionId();
				if (!IsOK(sesion.status, sesion.error))
					return;
			}
			catch (Exception ex)
			{
				ShowError(ex);
				return;
			}
			gr_login.Visibility = Visibility.Hidden;
			tb_waiting.Visibility = Visibility.Visible;
			if (SelectedOption == Option.ProjectSelection)
				ShowProjects();
			else
				Close();
		}

		private void ShowProjects() {
			try
			{
				BIMSC_UserProjectsResponse projects = BIMSCRestAPI.Instance.GetUserProjects("100", "date_last_change", "desc");
				if (!IsOK(projects.status, projects.error))
				{
					Close();
					return;
				}
				lb_projects.ItemsSource = projects.records;
				tb_waiting.Visibility = Visibility.Hidden;
				gr_models.Visibility = Visibility.Visible;
			}
			catch (Exception ex)
			{
				ShowError(ex);
				Close();
			}
		}

		private void lb_projects_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			lb_contributions.ItemsSource = null;
			BIMSC_Project project = lb_projects.SelectedItem as BIMSC_Project;
			if (project == null)
				return;
			try
			{
				BIMSC_ContributionsResponse contributions = BIMSCRestAPI.Instance.GetProjectContributions(project.id);
				if (IsOK(contributions.status, contributions.error))
					lb_contributions.ItemsSource = contributions.records;
			}
			catch (Exception ex)
			{
				ShowError(ex);
			}
		}

		private void lb_contributions_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			lb_documents.ItemsSource = null;
			BIMSC_Contribution contribution = lb_contributions.SelectedItem as BIMSC_Contribution;
			if (contribution == null)
				return;
			try
			{
				BIMSC_ContributionDetailResponse detail = BIMSCRestAPI.Instance.GetContributionDetail(contribution.id);
				if (IsOK(detail.status, detail.error))
					lb_documents.ItemsSource = detail.record.documents;
			}
			catch (Exception ex)
			{
				ShowError(ex);
			}
		}

		/// <summary>
		/// Downloads the chosen document to
		/// BIMservercenterpath\user_{user}\proy_{project}_{contribution}\{document}\{name}, the
		/// layout BIMSCRestAPI.UpdateModelReference rebuilds. The server date is read before the
		/// download, so a change made meanwhile shows as outdated at the next check.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e) {
			BIMSC_Project project = lb_projects.SelectedItem as BIMSC_Project;
			BIMSC_Contribution contribution = lb_contributions.SelectedItem as BIMSC_Contribution;
			BIMSC_Document document = lb_documents.SelectedItem as BIMSC_Document;
			if (project == null || contribution == null || document == null)
				return;
			try
			{
				string path = Variables.BIMservercenterpath + "\\user_" + BIMSCRestAPI.Instance.GetSessionData().record.id;
				path += "\\proy_" + project.id + "_" + contribution.id + "\\" + document.id;
				Directory.CreateDirectory(path);
				path = Path.Combine(path, document.name);
				DateTime? serverDate = BIMSCRestAPI.Instance.CheckFile(document.id.ToString());
				BIMSC_DocumentResponse response = BIMSCRestAPI.Instance.GetDocument(document.id, path);
				if (!IsOK(response.status, response.error) || response.record == null)
					return;
				SelectedFile = response.record.local_path;
				UpdatedDateTime = serverDate;
				LinkId = document.id.ToString();
				Close();
			}
			catch (Exception ex)
			{
				ShowError(ex);
			}
		}

		/// <summary>
		/// The user decides in IFCUpdatedFiles; on Reload every listed model is downloaded again
		/// over its file, its folder made first for a model whose file is missing.
		/// </summary>
		private async void UpdateModels() {
			IFCUpdatedFiles dialog = new IFCUpdatedFiles(Models);
			dialog.ShowDialog();
			if (dialog.Reload)
			{
				try
				{
					foreach (IFCModel model in Models)
					{
						Directory.CreateDirectory(Path.GetDirectoryName(model.File));
						await BIMSCRestAPI.Instance.UpdDocumentAsync(model, true);
					}
				}
				catch (Exception ex)
				{
					ShowError(ex);
				}
			}
			Close();
		}

		/// <summary>
		/// One flag per model, in the order of the collection. Needs a valid session: a failed
		/// request throws to the caller.
		/// </summary>
		public static UpdateFlags[] ValidateModels (ObservableCollection<IFCModel> Models) {
			UpdateFlags[] flags = new UpdateFlags[Models.Count];
			for (int i = 0; i < Models.Count; i++)
			{
				IFCModel model = Models[i];
				if (model.LinkType != IFCModel.LinkTypes.BimServerRest)
				{
					flags[i] = UpdateFlags.NotLinked;
					continue;
				}
				DateTime? serverDate = BIMSCRestAPI.Instance.CheckFile(model.LinkId);
				if (serverDate == null)
					flags[i] = UpdateFlags.NotAvailable;
				else if (!File.Exists(model.File))
					flags[i] = UpdateFlags.Missing;
				else if (model.ServerUpdateDate == null || model.ServerUpdateDate < serverDate)
					flags[i] = UpdateFlags.Outdated;
				else
					flags[i] = UpdateFlags.UpToDate;
			}
			return flags;
		}
	}
}
