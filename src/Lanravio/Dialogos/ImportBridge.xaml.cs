/*
 * Imports a project through an XML-over-HTTP bridge service. Connect validates the credentials and
 * fills the integration list, recording each entry's action method by index in Methods.
 * GetProjects posts an SQL file read from the application's SQL folder and shows the returned rows
 * in a grid, and ImportProject converts the selected row on a background worker, storing the
 * activity list in result before closing. CreateBasicXML builds every request body, and PostXML or
 * PostXMLSync sends it, turning an HTTP error body into an exception message. Endpoint, user name
 * and integration persist in an XML file, while the password is kept only in
 * Variables.BridgePassword.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml;

using Smart.Objetos;

namespace Lanravio.Dialogos
{
	public partial class ImportBridge : Window
	{
		/// <summary>
		/// Parallel to the combo box items: entry i holds the Method attribute of the i-th
		/// integration and is used as the action name in later requests.
		/// </summary>
		List<string> Methods;
		/// <summary>
		/// Connection settings bundled for code outside this dialog, such as the project loader and
		/// GetDataTable.
		/// </summary>
		public class BridgeIntegration
		{
			public string username;
			public string password;
			public string integration;
			public string mode;
			public string endpoint;
			public string method;
		}
		public string Username { get; set; }
		public string Password { get; set; }
		public string Endpoint { get; set; }
		public string Integration { get; set; }
		public string Method { get; set; }

		/// <summary>
		/// Set only by a successful import; stays null if the dialog closes any other way.
		/// </summary>
		public List<ActivityNode> result;
		public ImportBridge()
		{
			InitializeComponent();
			DataContext = this;
			Owner = Application.Current.MainWindow;

			bt_connect.Visibility = Visibility.Visible;
			tb_successfull.Visibility = Visibility.Hidden;
			tb_integration.Visibility = Visibility.Hidden;
			cb_integration.Visibility = Visibility.Hidden;
			bt_browse.Visibility = Visibility.Hidden;
			RetrieveCredentials();
		}

		private async void Connect(object sender, RoutedEventArgs e)
		{
			// Resets the panel to its disconnected state first, so a reconnect starts over; the
			// fields are locked again only once validation succeeds.
			bt_connect.Visibility = Visibility.Visible;
			tb_successfull.Visibility = Visibility.Hidden;
			tb_integration.Visibility = Visibility.Hidden;
			cb_integration.Visibility = Visibility.Hidden;
			bt_browse.Visibility = Visibility.Hidden;

			Endpoint = tb_endpoint.Text;
			Username = tb_username.Text;
			Password = tb_password.Password;
			tb_username.IsEnabled = true;
			tb_password.IsEnabled = true;
			tb_endpoint.IsEnabled = true;

			XmlDocument request = CreateBasicXML(Username, Password);
			try
			{
				gr_connection.Visibility = Visibility.Hidden;
				gr_loading.Visibility = Visibility.Visible;

				XmlDocument doc = await PostXML(Endpoint + "/api/Bridge/?action=ValidateUser", request);

				gr_connection.Visibility = Visibility.Visible;
				gr_loading.Visibility = Visibility.Hidden;

				// The server is expected to answer with a Response element whose IsError attribute
				// is "true" on failure; a missing element or attribute throws and lands in the
				// catch below.
				XmlNode node = doc["Response"];
				if (node.Attributes["IsError"].Value == "true")
				{
					MessageBox.Show(
							node.Attributes["ErrorMessage"].Value,
							"Error",
							MessageBoxButton.OK,
							MessageBoxImage.Error);
					return;
				}
				node = node["Data"];
				List<string> ls = new List<string>();
				Methods = new List<string>();
				foreach (XmlNode n in node.ChildNodes)
				{
					ls.Add(n.InnerText);
					Methods.Add(n.Attributes["Method"].Value);
				}
				cb_integration.ItemsSource = ls;

				// Reselects the integration remembered from the saved config, otherwise falls back
				// to the first entry; an empty list leaves nothing selected.
				int index = ls.IndexOf(Integration);
				if (index >= 0)
				{
					cb_integration.SelectedIndex = index;
				}
				else if (ls.Count > 0)
				{
					cb_integration.SelectedIndex = 0;
				}

				bt_connect.Visibility = Visibility.Hidden;
				tb_successfull.Visibility = Visibility.Visible;
				tb_integration.Visibility = Visibility.Visible;
				cb_integration.Visibility = Visibility.Visible;
				bt_browse.Visibility = Visibility.Visible;
				tb_username.IsEnabled = false;
				tb_password.IsEnabled = false;
				tb_endpoint.IsEnabled = false;
			}
			catch (Exception ex)
			{
				gr_connection.Visibility = Visibility.Visible;
				gr_loading.Visibility = Visibility.Hidden;
				MessageBox.Show(ex.Message,
							"Error",
							MessageBoxButton.OK,
							MessageBoxImage.Error);
			}
		}

		private async void GetProjects(object sender, RoutedEventArgs e)
		{
			int i = cb_integration.SelectedIndex;
			if (i < 0)
			{
				MessageBox.Show(
							"Invalid integration",
							"Error",
							MessageBoxButton.OK,
							MessageBoxImage.Error);
				return;
			}
			Integration = (string)cb_integration.SelectedItem;
			Method = Methods[i];

			// Saved before the request, so the chosen integration is remembered even if the
			// request fails.
			SaveCredentials();
			try
			{
				// load xml
				string path = Assembly.GetEntryAssembly()?.Location;
				if (path != null)
					path = System.IO.Path.GetDirectoryName(path) + "\\SQL\\";
				else
					path = ".\\SQL\\";
				string xml = System.IO.File.ReadAllText(path + Integration + "\\Get_Projects.sql");

				// create request
				XmlDocument request = CreateBasicXML(
						Username, Password,
						Integration,
						"Explicit",
						query: xml);

				// get response

				gr_connection.Visibility = Visibility.Hidden;
				gr_loading.Visibility = Visibility.Visible;

				// The action name is the method recorded for this integration during Connect.
				XmlDocument doc = await PostXML(Endpoint + "/api/Bridge/?action=" + Method, request);
				XmlNode node = doc["Response"];

				gr_loading.Visibility = Visibility.Hidden;
				if (node.Attributes["IsError"].Value == "true")
				{
					gr_connection.Visibility = Visibility.Visible;
					MessageBox.Show(
							node.Attributes["ErrorMessage"].Value,
							"Error",
							MessageBoxButton.OK,
							MessageBoxImage.Error);
					return;
				}

				gr_projects.Visibility = Visibility.Visible;
				node = node["Data"];
				DataTable table = new DataTable();
				int n = 0;
				foreach (XmlNode child in node.ChildNodes)
				{
					// Columns come from the attributes of the first row only, and later rows are
					// read by position in the same order; e.g. a first row with attributes a, b, c
					// gives three columns.
					if (table.Rows.Count == 0)
					{
						n = child.Attributes.Count;
						for (int i2 = 0; i2 < child.Attributes.Count; i2++)
							table.Columns.Add(child.Attributes[i2].Name);
					}
					// The row array is sized by the first row, so a later row with more attributes
					// indexes past it and ends in the catch.
					string[] row = new string[n];
					for (int i2 = 0; i2 < child.Attributes.Count; i2++)
					{
						// Every value except the first is trimmed; the first column is the one the
						// import later reads as dr[0].
						if (i2 > 0)
						{
							row[i2] = child.Attributes[i2].Value.Trim();
						}
						else
						{
							row[i2] = child.Attributes[i2].Value;
						}
					}
					table.Rows.Add(row);
				}
				dg_projects.DataContext = table.DefaultView;
			}
			catch (Exception ex)
			{
				gr_connection.Visibility = Visibility.Visible;
				gr_loading.Visibility = Visibility.Hidden;
				MessageBox.Show(ex.Message,
							"Error",
							MessageBoxButton.OK,
							MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Does nothing without a selection; otherwise hides the grid behind the loading panel
		/// until the worker finishes.
		/// </summary>
		public void ImportProject(object sender, RoutedEventArgs e)
		{
			if (dg_projects.SelectedValue == null)
				return;

			DataRowView dr = (DataRowView)dg_projects.SelectedItem;
			gr_loading.Visibility = Visibility.Visible;
			gr_projects.Visibility = Visibility.Hidden;
			var worker = new BackgroundWorker { WorkerReportsProgress = false };
			worker.DoWork += (isender, ie) =>
			{
				Lanravio.Objetos.EdificarProject ep;
				try
				{
					// The project record is loaded on the worker thread, but the conversion itself
					// runs on the UI thread through Dispatcher.Invoke.
					Thread.Sleep(100);
					ep = null;
					if (Integration == "Edificar")
					{
						ep = new Lanravio.Objetos.EdificarProject
						{
							Codemp = (string)dr["codemp"],
							Codobra = (string)dr["codobra"],
							Nomobr = (string)dr["nomobr"]
						};
						BridgeIntegration b_integration = new BridgeIntegration
						{
							username = Username,
							password = Password,
							integration = Integration,
							mode = "Explicit",
							endpoint = Endpoint,
							method = Method
						};
						Lanravio.Objetos.EdificarProject.LoadEdificarProject(ep, b_integration);
					}
					// For an integration matching neither name, Result stays null and the
					// completed handler closes the dialog with a null result.
					Dispatcher.Invoke(() =>
					{
						if (Integration == "Multifox")
						{
							ie.Result = Process_MultiFox_Excel.MultifoxBridgeImport(
										Endpoint,
										Method,
										Username,
										Password,
										Integration,
										dr[0].ToString()
								);
						}
						else if (Integration == "Edificar")
						{
							ie.Result = ImportEdificar_DB.ParseEdificarProject(ep);
						}
					}, System.Windows.Threading.DispatcherPriority.Render);
				}
				catch (Exception ex)
				{
					// Any exception becomes a string result, which the completed handler tells
					// apart from a successful list by its type.
					ie.Result = ex.Message;
				}
			};
			worker.RunWorkerCompleted += (isender, ie) =>
			{
				if (ie.Result is string)
				{
					MessageBox.Show((string)ie.Result,
								"Import Error",
								MessageBoxButton.OK,
								MessageBoxImage.Error);
					gr_loading.Visibility = Visibility.Hidden;
					gr_projects.Visibility = Visibility.Visible;
				}
				else
				{
					result = ie.Result as List<ActivityNode>;
					Close();
				}
			};
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Enter or Return retries the connection; Escape closes without a result.
		/// </summary>
		private void TextBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter || e.Key == Key.Return)
				Connect(null, null);
			else if (e.Key == Key.Escape)
				Close();
		}

		/// <summary>
		/// Username and Password always come first, then only the non-null ones of Integration,
		/// Mode, Query and Parameters; e.g. parameters {"id":"7"} give &lt;Parameter
		/// Name="id"&gt;7&lt;/Parameter&gt; inside Parameters.
		/// </summary>
		public static XmlDocument CreateBasicXML(
				string username, string password,
				string integration = null,
				string mode = null,
				string query = null,
				Dictionary<string, string> parameters = null)
		{
			// create request
			XmlDocument doc = new XmlDocument();
			XmlNode request = doc.CreateElement("Request");
			doc.AppendChild(request);

			XmlNode user = doc.CreateElement("Username");
			user.InnerText = username;
			request.AppendChild(user);

			XmlNode pass = doc.CreateElement("Password");
			pass.InnerText = password;
			request.AppendChild(pass);

			if (integration != null)
			{
				XmlNode int_node = doc.CreateElement("Integration");
				int_node.InnerText = integration;
				request.AppendChild(int_node);
			}

			if (mode != null)
			{
				XmlNode m = doc.CreateElement("Mode");
				m.InnerText = mode;
				request.AppendChild(m);
			}

			if (query != null)
			{
				XmlNode q = doc.CreateElement("Query");
				q.InnerText = query;
				request.AppendChild(q);
			}

			if (parameters != null)
			{
				XmlNode p = doc.CreateElement("Parameters");
				foreach (var par in parameters)
				{
					XmlNode pi = doc.CreateElement("Parameter");
					XmlAttribute at = doc.CreateAttribute("Name");
					at.Value = par.Key;
					pi.InnerText = par.Value;
					pi.Attributes.Append(at);
					p.AppendChild(pi);
				}
				request.AppendChild(p);
			}
			return doc;
		}

		/// <summary>
		/// The body is written synchronously and only the response is awaited; a body that is not
		/// XML makes LoadXml throw.
		/// </summary>
		public static async Task<XmlDocument> PostXML(string url, XmlDocument doc)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.ContentType = "application/xml";
			request.Method = "POST";

			using (var writer = new System.IO.StreamWriter(request.GetRequestStream()))
			{
				writer.Write(doc.OuterXml);
				writer.Flush();
				writer.Close();
			}
			try
			{
				using (System.IO.StreamReader reader = new System.IO.StreamReader((await request.GetResponseAsync()).GetResponseStream()))
				{
					string encoded = reader.ReadToEnd();
					XmlDocument response = new XmlDocument();
					response.LoadXml(encoded);
					return response;
				}
			}
			catch (WebException e)
			{
				// Without a response, e.g. when the host cannot be reached, the original exception
				// propagates; otherwise the server's body text becomes the message callers show.
				if (e.Response == null)
					throw;
				using (System.IO.StreamReader reader = new System.IO.StreamReader(e.Response.GetResponseStream()))
				{
					throw new Exception(reader.ReadToEnd());
				}
			}
		}

		/// <summary>
		/// Blocking twin of PostXML for callers that cannot await, such as GetDataTable.
		/// </summary>
		public static XmlDocument PostXMLSync(string url, XmlDocument doc)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.ContentType = "application/xml";
			request.Method = "POST";

			using (var writer = new System.IO.StreamWriter(request.GetRequestStream()))
			{
				writer.Write(doc.OuterXml);
				writer.Flush();
				writer.Close();
			}
			try
			{
				using (System.IO.StreamReader reader = new System.IO.StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
				{
					string encoded = reader.ReadToEnd();
					XmlDocument response = new XmlDocument();
					response.LoadXml(encoded);
					return response;
				}
			}
			catch (WebException e)
			{
				if (e.Response == null)
					throw;
				using (System.IO.StreamReader reader = new System.IO.StreamReader(e.Response.GetResponseStream()))
				{
					throw new Exception(reader.ReadToEnd());
				}
			}
		}

		/// <summary>
		/// The password is not written to the file; it goes only into Variables.BridgePassword.
		/// Failures are only printed to the console.
		/// </summary>
		void SaveCredentials()
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlNode root = doc.CreateElement("Bridge");
				doc.AppendChild(root);

				XmlNode node = doc.CreateElement("Username");
				node.InnerText = Username;
				root.AppendChild(node);

				node = doc.CreateElement("Endpoint");
				node.InnerText = Endpoint;
				root.AppendChild(node);

				node = doc.CreateElement("Integration");
				node.InnerText = Integration;
				root.AppendChild(node);

				doc.Save(Variables.AppDataFolder + "BridgeConfig.xml");
				Variables.BridgePassword = Password;
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex.Message);
			}
		}

		void RetrieveCredentials()
		{
			string path = Variables.AppDataFolder + "BridgeConfig.xml";
			// With no config file the method returns here, leaving the text boxes untouched; a
			// file that fails partway still fills them with what was read before the failure.
			if (!System.IO.File.Exists(path))
				return;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(path);

				Password = Variables.BridgePassword;

				XmlNode bridge = doc["Bridge"];
				Username = bridge["Username"].InnerText;
				Endpoint = bridge["Endpoint"].InnerText;
				Integration = bridge["Integration"].InnerText;
			}
			catch (Exception ex)
			{
				System.Console.WriteLine(ex.Message);
			}

			tb_endpoint.Text = Endpoint;
			tb_username.Text = Username;
			tb_password.Password = Password;
		}

		/// <summary>
		/// pars and vals are paired by index, and a repeated name makes Dictionary.Add throw.
		/// Column types come from Type.GetType on the Types list, and each Data row is read by
		/// column name and converted with the invariant culture, so a System.Double column with
		/// value "1.5" becomes 1.5 under any user locale.
		/// </summary>
		public static DataTable GetDataTable(BridgeIntegration bridgeIntegration, string query, string[] pars, string[] vals)
		{
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			for (int i = 0; i < pars.Length; i++)
			{
				parameters.Add(pars[i], vals[i]);
			}
			DataTable dt = new DataTable();
			XmlDocument request = CreateBasicXML(bridgeIntegration.username, bridgeIntegration.password, bridgeIntegration.integration, bridgeIntegration.mode, query, parameters);
			XmlDocument doc = PostXMLSync(bridgeIntegration.endpoint + "/api/Bridge/?action=" + bridgeIntegration.method, request);
			XmlNode types = doc.SelectSingleNode("//Response/Types");
			foreach (XmlNode child in types.ChildNodes)
			{
				dt.Columns.Add(child.Attributes["Name"].Value, Type.GetType(child.Attributes["Type"].Value));
			}
			XmlNode values = doc.SelectSingleNode("//Response/Data");
			foreach (XmlNode child in values.ChildNodes)
			{
				object[] vals2 = new object[dt.Columns.Count];
				for (int i = 0; i < dt.Columns.Count; i++)
				{
					vals2[i] = Convert.ChangeType(child.Attributes[dt.Columns[i].ColumnName].Value.ToString(), dt.Columns[i].DataType, System.Globalization.CultureInfo.InvariantCulture);
				}
				dt.Rows.Add(vals2);
			}
			return dt;
		}
	}
}
