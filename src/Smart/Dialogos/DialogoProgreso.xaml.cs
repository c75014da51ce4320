/*
 * A progress window that shows a title, a message, a progress bar and a scrolling text log.
 * Callers append log lines with agragar_linea and set the bar with ReportarProgreso. The cancel
 * button is collapsed unless permiteCancelar is true, and pressing it only raises CancelProcess,
 * so stopping the work is up to the subscriber.
 */
using System.Windows;
using System.Windows.Controls;

namespace Smart.Dialogos
{
	/// <summary>
	/// Interaction logic for DialogoProgreso.xaml
	/// </summary>
	public partial class DialogoProgreso : Window
	{

		public event CancelProcessHandler CancelProcess;
		public delegate void CancelProcessHandler();

		/// <summary>
		/// True puts the bar into indeterminate animation rather than showing the Value set by
		/// ReportarProgreso.
		/// </summary>
		public bool ReportaProgreso
		{
			set { pb_1.IsIndeterminate = value; }
			get { return pb_1.IsIndeterminate; }
		}

		public DialogoProgreso(string titulo, string mensaje, bool permiteCancelar = false)
		{
			InitializeComponent();
            lb_MainTitle.Content = titulo;
			this.lb_titulo.Content = mensaje;
			
			if (!permiteCancelar)
				this.bt_cancelar.Visibility = Visibility.Collapsed;
		}

		public void SetOwner()
		{
			Owner = System.Windows.Application.Current.MainWindow;
		}

		int lines = 0;
		public void agragar_linea(string ln)
		{
			if (lines >= 200)
			{
				tb_info.Text = "";
				lines = 0;
			}
			tb_info.Text += ln + "\n";
			tb_info.ScrollToEnd();

			lines++;
		}

		public void ReportarProgreso(int Progreso)
		{
			pb_1.Value = Progreso;
		}

		private void CancelProgress_Click(object sender, RoutedEventArgs e)
		{

			CancelProcess?.Invoke();
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Owner is null unless SetOwner was called. When it is set, focus returns to the owner
			// as the dialog closes.
			Owner?.Activate();
		}
	}
}
