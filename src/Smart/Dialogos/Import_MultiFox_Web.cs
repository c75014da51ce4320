/*
 * Drives one page of a four-page MultiFox Web import wizard. The caller sets fase, and GR for page
 * 2, then shows the window, and the ContentRendered handler shows only the grid for that page.
 * Page 1 tests a SQL Server connection built from the text boxes, and page 2 binds the group list.
 * Page 3 stores code-versus-BIM index choices in three flags. Page 4 chooses between the general
 * database and a budget reached by a cascade of company, project and budget grids, filtered from
 * dictionaries held statically on Process_MultiFox_Web. The caller reads accept and the public
 * fields after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Lanravio.Objetos;
using static Lanravio.Objetos.Process_MultiFox_Web;

using Xbim.Ifc4.Interfaces;
using System.IO;

namespace Smart.Dialogos
{
	/// <summary>
	/// Lógica de interacción para Import_MultiFox_Web.xaml
	/// </summary>
	public partial class Import_MultiFox_Web : Window
	{
		
		/// <summary>
		/// Set to true only by bt_accept_Click once its page-4 check passes; any other close leaves
		/// it false.
		/// </summary>
		public Boolean accept = false;
		/// <summary>
		/// Each of these three flags is true when the code option of its pair is checked and false
		/// when the BIM option is, as copied by rb_fase_3_Checked.
		/// </summary>
		public Boolean IndexInsumo_Cod = true;
		public Boolean IndexPUnitario_Cod = true;
		public Boolean IndexCapitulo_Cod = true;
		/// <summary>
		/// Selects the visible page; a value outside 1 to 4 leaves all four page grids hidden.
		/// </summary>
		public int fase;

		/// <summary>
		/// These three selections are kept current by the grid selection handlers on page 4.
		/// </summary>
		public NombreEmpresa empresa;
		public Proyecto proyecto;
		public Presupuesto presupuesto;

		/// <summary>
		/// On page 4 these are given the same dictionary instances held by Process_MultiFox_Web,
		/// and the grids are bound to their Values.
		/// </summary>
		public Dictionary<string, NombreEmpresa> empresas;
		public Dictionary<string, Proyecto> proyectos;
		public Dictionary<string, Presupuesto> presupuestos;
		public List<Grupo> GR;


		
		public Import_MultiFox_Web ()
		{
			InitializeComponent();
			this.Owner = Application.Current.MainWindow;
			// Choosing the page is deferred to ContentRendered, so a fase assigned after
			// construction still takes effect.
			ContentRendered += MultiFox_ContentRendered;

			IList<String> chapters = new List<String> {
				"0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10"
			};
			cb_chapter.ItemsSource = chapters;
		}


		void MultiFox_ContentRendered(object sender, EventArgs e)
		{
			// Every page is hidden first, so exactly the one matching fase becomes visible.
			this.gr_Fase_1.Visibility = Visibility.Hidden;
			this.gr_Fase_2.Visibility = Visibility.Hidden;
			this.gr_Fase_3.Visibility = Visibility.Hidden;
			this.gr_Fase_4.Visibility = Visibility.Hidden;

			switch (fase)
			{
				case 1:
					//Conexión SQL Server
					bt_help.Visibility = Visibility.Visible;
					this.gr_Fase_1.Visibility = Visibility.Visible;
					break;

				case 2:
					//Asignación de capítulos
					this.dg_grupos.ItemsSource = GR;
					bt_help.Visibility = Visibility.Hidden;
					this.gr_Fase_2.Visibility = Visibility.Visible;
					break;

				case 3:
					//Seleccionar tipo de índice
					Update_fase_3();
					this.gr_Fase_3.Visibility = Visibility.Visible;
					break;

				case 4:
					//Origen de datos
					Update_fase_4();
					bt_help.Visibility = Visibility.Hidden;

					empresas = Lanravio.Objetos.Process_MultiFox_Web.empresas;
					proyectos = Lanravio.Objetos.Process_MultiFox_Web.proyectos;
					presupuestos = Lanravio.Objetos.Process_MultiFox_Web.presupuestos;

					dg_empresas.ItemsSource = empresas.Values;
					dg_proyectos.ItemsSource = proyectos.Values;
					dg_presupuestos.ItemsSource = presupuestos.Values;


					// Setting SelectedIndex raises SelectionChanged, which cascades through the
					// handlers below to filter the dependent grids.
					if (dg_empresas.Items.Count > 0)
					{
						dg_empresas.SelectedIndex = 0;
					}

					if (dg_proyectos.Items.Count > 0)
					{
						dg_proyectos.SelectedIndex = 0;
					}

					if (dg_presupuestos.Items.Count > 0)
					{
						dg_presupuestos.SelectedIndex = 0;
					}

					this.gr_Fase_4.Visibility = Visibility.Visible;
					// The handler ignores its arguments, so this direct call filters the projects
					// to the selected company even if the index assignment raised no change event.
					dg_empresas_SelectionChanged(null, null);
					break;

			}
		}

		private void bt_accept_Click(object sender, RoutedEventArgs e)
		{
			// Presupuesto is only assigned by dg_presupuestos_SelectionChanged on page 4, so on
			// page 4 this check blocks acceptance in company mode while no budget is selected.
			if (fase == 4)
			{
				// In company mode a budget must be chosen; the asterisk sound is played and the
				// dialog stays open.
				if (rb_empresa.IsChecked.Value && presupuesto == null)
				{
					System.Media.SystemSounds.Asterisk.Play();
					return;
				}
			}

			//Aqui guarda configuraciones de las tres fases y cierra el diálogo
			accept = true;
			Close();
		}


		private void bt_check_Click(object sender, RoutedEventArgs e)
		{
			// The wait cursor is reset in both the success and failure branches.
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

			SqlConnectionStringBuilder connection = new SqlConnectionStringBuilder();
			connection.DataSource = tb_DataSource.Text;
			connection.UserID = tb_UserID.Text;
			connection.Password = tb_password.Password.ToString();
			connection.InitialCatalog = tb_Catalog.Text;

			try
			{
				// The connection is opened and closed at once only to test the settings; a
				// failure's exception message is shown to the user.
				SqlConnection cnn = new SqlConnection(connection.ConnectionString);
				cnn.Open();
				cnn.Close();

				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
				MessageBox.Show("Conection OK", "Check Conection", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
			catch (Exception x)
			{
				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
				MessageBox.Show("Conection Failed\n" + x.Message, "Check Conection", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		private void dg_empresas_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (dg_empresas.SelectedValue == null) return;
			empresa = (NombreEmpresa)dg_empresas.SelectedValue;

			// Projects whose IdEmpresa matches the company's IdTercero are kept; when none match,
			// the budget grid is emptied, since no project selection will refill it.
			dg_proyectos.ItemsSource = proyectos.Values.Where(x => x.IdEmpresa == empresa.IdTercero);
			if (dg_proyectos.Items.Count > 0)
			{
				dg_proyectos.SelectedIndex = 0;
			}
			else
			{
				dg_presupuestos.ItemsSource = null;
			}

			dg_presupuestos.Focus();
		}

		private void dg_proyectos_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (dg_proyectos.SelectedValue == null) return;
			proyecto = (Proyecto)dg_proyectos.SelectedValue;
			// Clearing the source first makes the grid drop its old rows before the filtered
			// budgets for the new project are bound.
			dg_presupuestos.ItemsSource = null;
			dg_presupuestos.ItemsSource = presupuestos.Values.Where(x => x.IdProyecto == proyecto.IdProyecto);
			if (dg_presupuestos.Items.Count > 0)
			{
				dg_presupuestos.SelectedIndex = 0;
			}
			else
			{
				Console.WriteLine();
			}
			dg_presupuestos.Focus();
		}

		private void dg_presupuestos_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			//Selección Modo GralData
			//----------------------------------------------------------
			if (rb_Gral.IsChecked.Value)
			{
				// In general mode only the label changes, and presupuesto keeps whatever value it
				// already had.
				this.SelectedBudget.Text = "Origen de Datos Seleccionado: Base de Datos General";
				return;
			}

			//Selección Modo CurrentData
			//----------------------------------------------------------
			if (dg_presupuestos.SelectedValue == null)
			{
				// With no budget selected, presupuesto is cleared, which makes bt_accept_Click
				// refuse in company mode.
				this.SelectedBudget.Text = "Origen de Datos Seleccionado: None";
				presupuesto = null;
				return;
			}
			presupuesto = (Presupuesto)dg_presupuestos.SelectedValue;
			this.SelectedBudget.Text = "Origen de Datos Seleccionado: " + presupuesto.Titulo;
		}

		private void rb_fase_3_Checked(object sender, RoutedEventArgs e)
		{

			// Checked events can arrive during XAML loading, before all six buttons exist, so
			// nothing is stored until they do.
			if (rb_IndexInsumo_Cod == null || rb_IndexInsumo_BIM == null || rb_IndexPUnitario_Cod == null || rb_IndexPUnitario_BIM == null || rb_IndexCapitulo_Cod == null || rb_IndexCapitulo_BIM == null)
			{
				return;
			}

			IndexInsumo_Cod = rb_IndexInsumo_Cod.IsChecked.Value;
			IndexPUnitario_Cod = rb_IndexPUnitario_Cod.IsChecked.Value;
			IndexCapitulo_Cod = rb_IndexCapitulo_Cod.IsChecked.Value;
			Update_fase_3();
		}

		private void Update_fase_3()
		{
			// The checked option of each pair is drawn red and the other black.
			rb_IndexInsumo_Cod.Foreground = rb_IndexInsumo_Cod.IsChecked.Value ? Brushes.Red : Brushes.Black;
			rb_IndexInsumo_BIM.Foreground = rb_IndexInsumo_BIM.IsChecked.Value ? Brushes.Red : Brushes.Black;
			rb_IndexPUnitario_Cod.Foreground = rb_IndexPUnitario_Cod.IsChecked.Value ? Brushes.Red : Brushes.Black;
			rb_IndexPUnitario_BIM.Foreground = rb_IndexPUnitario_BIM.IsChecked.Value ? Brushes.Red : Brushes.Black;
			rb_IndexCapitulo_Cod.Foreground = rb_IndexCapitulo_Cod.IsChecked.Value ? Brushes.Red : Brushes.Black;
			rb_IndexCapitulo_BIM.Foreground = rb_IndexCapitulo_BIM.IsChecked.Value ? Brushes.Red : Brushes.Black;
		}

		private void rb_fase_4_Checked(object sender, RoutedEventArgs e)
		{
			// These buttons can raise Checked while other pages are active, so the handler only
			// acts on page 4.
			if (fase != 4) return;
			if (rb_Gral == null || rb_empresa == null || rb_Initial_Budget == null || rb_Modified_Budget == null) return;

			Update_fase_4();

			// Refreshes the selected-source label and presupuesto for the newly chosen mode.
			dg_presupuestos_SelectionChanged(null, null);
		}

		private void Update_fase_4()
		{
			rb_Gral.Foreground = rb_Gral.IsChecked.Value ? Brushes.Red : Brushes.Black;
			rb_empresa.Foreground = rb_empresa.IsChecked.Value ? Brushes.Red : Brushes.Black;
			rb_Gral.FontWeight = rb_Gral.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
			rb_empresa.FontWeight = rb_empresa.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;

			rb_Initial_Budget.Foreground = rb_Initial_Budget.IsChecked.Value ? Brushes.Red : Brushes.Black;
			rb_Modified_Budget.Foreground = rb_Modified_Budget.IsChecked.Value ? Brushes.Red : Brushes.Black;
			rb_Initial_Budget.FontWeight = rb_Initial_Budget.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
			rb_Modified_Budget.FontWeight = rb_Modified_Budget.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;

			// The initial/modified budget choice applies only to company mode.
			rb_Initial_Budget.IsEnabled = rb_empresa.IsChecked.Value;
			rb_Modified_Budget.IsEnabled = rb_empresa.IsChecked.Value;

			// General mode unchecks both budget types; company mode with neither checked defaults
			// to the initial budget, so one is always chosen there.
			if (rb_Gral.IsChecked.Value)
			{
				//Cuando general está habilitado el inicial con el otro se deshabilitan
				rb_Initial_Budget.IsChecked = false;
				rb_Modified_Budget.IsChecked = false;
				this.SelectedBudget.Text = "Origen de Datos seleccionado: Base General";
			}
			else if (!rb_Initial_Budget.IsChecked.Value)
			{
				if (!rb_Modified_Budget.IsChecked.Value)
				{
					rb_Initial_Budget.IsChecked = true;
				}
			}

			dg_empresas.IsEnabled = rb_empresa.IsChecked.Value;
			dg_proyectos.IsEnabled = rb_empresa.IsChecked.Value;
			dg_presupuestos.IsEnabled = rb_empresa.IsChecked.Value;

			// Makes sure a company row is selected so the project and budget cascade has a
			// starting point.
			if (dg_empresas.SelectedIndex == -1)
			{
				dg_empresas.SelectedIndex = 0;
			}

			dg_presupuestos.Focus();
		}

		private void bt_help_Click(object sender, RoutedEventArgs e)
		{
			// Each entry pairs a language label with a help file name passed to ShowHelp.
			List<Tuple<String, String>> paths = new List<Tuple<String, String>>{
				Tuple.Create("Spanish", "MultiFox_Web_SP.xps")
			};

			Lanravio.Dialogos.ShowHelp alert = new Lanravio.Dialogos.ShowHelp("MultiFox Web ERP Integration Help", paths);
			// Show opens the help window without blocking this dialog.
			alert.Show();
		}

		/// <summary>
		/// While revealed, the password is copied as plain text into tb_reveal, and im_view_Hide
		/// switches the visible box back.
		/// </summary>
		private void im_view_Reveal(object sender, System.Windows.Input.MouseEventArgs e)
		{
			tb_reveal.Text = tb_password.Password;
			tb_password.Visibility = Visibility.Hidden;
			tb_reveal.Visibility = Visibility.Visible;
		}

		private void im_view_Hide(object sender, System.Windows.Input.MouseEventArgs e)
		{
			tb_password.Visibility = Visibility.Visible;
			tb_reveal.Visibility = Visibility.Hidden;
		}
		private void dg_grupos_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{

		}
	}
}
