/*
 * Collects the options for exporting a project's Gantt chart to Excel. The caller sets proyect
 * before the window renders, shows it, and then reads Response, which turns true only when the
 * Export handler closes the dialog. On render, four filter combo boxes are filled from the
 * project's responsibles, departments, phases and zones, each list headed by an "All ..." entry.
 * The two date pickers stay disabled until the range radio button is checked, and choosing a start
 * date moves the end date to one day short of a month later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

using Smart.Objetos;
using Lanravio;

namespace Smart.Dialogos
{
	/// <summary>
	/// Lógica de interacción para Export_Gantt_Excell_Options.xaml
	/// </summary>
	public partial class Export_Gantt_Excell_Options : Window
	{
		/// <summary>
		/// Read on each render to fill the combo boxes and the start date, so it must be assigned
		/// before the window is shown.
		/// </summary>
		public Proyect proyect;
		/// <summary>
		/// Reset to false on every render and set to true only by Export, so closing the window any
		/// other way leaves it false.
		/// </summary>
		public Boolean Response;

		public Export_Gantt_Excell_Options()
		{
			InitializeComponent();
			// Both pickers start disabled; rb_project_Checked enables them only while rb_range is
			// checked.
			dp_to_date.IsEnabled = false;
			dp_from_date.IsEnabled = false;
			this.Owner = Application.Current.MainWindow;
        }

        protected override void OnContentRendered(EventArgs e)
        {

			Response = false;
			dp_from_date.SelectedDate = proyect.ProjectStart;

			if (proyect != null && proyect.Responsibles != null)
			{
				List<String> responsiblesItems = new List<string>
				{
					"All Responsibles"
				};
				// Null entries are skipped, so with nulls present a combo index n > 0 maps to the
				// n-th non-null entry rather than to position n - 1 of Responsibles.
				responsiblesItems.AddRange(proyect.Responsibles.Where(x => x != null).Select(y => y.Name).ToList());
				cb_byResponsible.ItemsSource = responsiblesItems;
				cb_byResponsible.SelectedIndex = 0;
			}

			if (proyect != null && proyect.Departments != null)
			{
				List<String> departmentsItems = new List<string>
				{
					"All Departments"
				};
				departmentsItems.AddRange(proyect.Departments.Where(x => x != null).Select(y => y.Name).ToList());
				cb_byDepartment.ItemsSource = departmentsItems;
				cb_byDepartment.SelectedIndex = 0;
			}

			if (proyect != null && proyect.Phases != null)
			{
				List<String> phasesItems = new List<string>
				{
					"All Phases"
				};
				phasesItems.AddRange(proyect.Phases.Where(x => x != null).Select(y => y.Name).ToList());
				cb_byPhase.ItemsSource = phasesItems;
				cb_byPhase.SelectedIndex = 0;
			}

			if (proyect != null && proyect.Zones != null)
			{
				List<String> zonesItems = new List<string>
				{
					"All Zones"
				};
				zonesItems.AddRange(proyect.Zones.Where(x => x != null).Select(y => y.Name).ToList());
				cb_byZone.ItemsSource = zonesItems;
				cb_byZone.SelectedIndex = 0;
			}
		}

		private void Export(object sender, RoutedEventArgs e)
		{
			Response = true;
			Close();
		}

		private void rb_project_Checked(object sender, RoutedEventArgs e)
		{
			// Checked can fire while the XAML is still loading, before these named elements exist,
			// so the handler does nothing until all three are created.
			if (dp_to_date == null || dp_from_date == null || rb_range == null)
			{
				return;
			}
			dp_to_date.IsEnabled = (Boolean)rb_range.IsChecked;
			dp_from_date.IsEnabled = (Boolean)rb_range.IsChecked;
		}

		private void dp_from_date_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			if (dp_from_date.SelectedDate == null) return;
			// A start date on the 15th of one month gives an end date on the 14th of the next,
			// making the default range one month inclusive.
			dp_to_date.SelectedDate = dp_from_date.SelectedDate.Value.AddMonths(1).AddDays(-1);
		}

		private void dp_to_date_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
		{
			// An end date on or before the start date is replaced by the same one-month default
			// instead of being kept.
			if (dp_to_date.SelectedDate <= dp_from_date.SelectedDate)
			{
				dp_to_date.SelectedDate = dp_from_date.SelectedDate.Value.AddMonths(1).AddDays(-1);
			}
		}
	}
}
