/*
 * Backs a WPF panel that lists the resources assigned to one activity, grouped by chapter with a
 * cost summary row after each group. It lets the user remove assignments, edit them, and derive a
 * consumption from workers, hours per day and activity output. Setting SelectedActivity rebuilds
 * the grid through Añadir_Recursos_Capitulos. Grid selection sets SelectedResource, which drives
 * the worker controls and the calculation in Update. The activity can be written to a FIEBDC-3
 * (.bc3) text file or to Excel sheets through ClosedXML, and read back from a sheet laid out as
 * CreateAPUReport writes it. Excel export and import read Project, so SetProject must run first;
 * during import IsImporting blocks activity changes.
 */
using ClosedXML.Excel;
using Smart.Dialogos;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Smart.Paneles
{
	public partial class ResourcesPanel : UserControl
	{
		/// <summary>
		/// Set by SetProject. Excel export reads its activity list and chapter names, and import
		/// reads its chapters and calendars.
		/// </summary>
		public Proyect Project;

		/// <summary>
		/// True only while ImportPUReport runs. The SelectedActivity setter ignores assignments
		/// then, so the activity being filled cannot be swapped mid-import.
		/// </summary>
		private bool IsImporting;

		Activity selectedActivity;
		/// <summary>
		/// Null, a repeated value, or any assignment during import is ignored. Otherwise the grid
		/// is rebuilt and the export/import menu items and output box are enabled only for final
		/// activities. The worker controls and the assign button are greyed out until
		/// dg_resources_SelectionChanged re-enables them. Exceptions in the setter are swallowed.
		/// </summary>
		public Activity SelectedActivity
		{
			get => selectedActivity;

			set
			{
				if (value == null) return;
				if (IsImporting) return;

				if (selectedActivity == value) return;
				try
				{
					// Assigned before the rebuild, because Añadir_Recursos_Capitulos reads the
					// current activity.
					selectedActivity = value;
					Añadir_Recursos_Capitulos();
					tb_total_activity.DataContext = selectedActivity;
					tb_rendimiento.DataContext = selectedActivity;

					mi_Export_BC3.IsEnabled = selectedActivity.IsFinal;
					mi_Export_Excel.IsEnabled = selectedActivity.IsFinal;
					mi_Import_Excel.IsEnabled = selectedActivity.IsFinal;

					lb_rendimiento.FontStyle = (selectedActivity.IsFinal ? FontStyles.Normal : FontStyles.Italic);
					lb_rendimiento.Foreground = (selectedActivity.IsFinal ? Brushes.Black  : Brushes.LightGray);
					tb_rendimiento.IsEnabled = selectedActivity.IsFinal;

					tbk_workers.FontStyle = FontStyles.Italic;
					tbk_workers.Foreground = Brushes.LightGray;
					tbk_workers.IsEnabled = false;
					tb_workers.IsEnabled = false;

					tbk_Consuption.FontStyle = FontStyles.Italic;
					tbk_Consuption.Foreground = Brushes.LightGray;
					tbk_Consuption.IsEnabled = false;

					bt_assign.IsEnabled = false;
					bt_assign.IsEnabled = false;
					bt_assign.Background = Brushes.LightGray;
					bt_assign.FontStyle = FontStyles.Italic;
				}
				catch
				{

				}
			}
		}

		Resource selectedResource;
		/// <summary>
		/// Set from grid selection. Añadir_Recursos_Capitulos uses its ID to reselect after
		/// rebuilding the rows, and Update and bt_assign_Click read its WorkByDay and Workers.
		/// </summary>
		public Resource SelectedResource
		{
			get => selectedResource;

			set
			{
				selectedResource = value;
			}
		}

		/// <summary>
		/// Raised with the resource of the selected grid row, on selection and again when a cell
		/// edit ends. Chapter summary rows pass their synthetic resource too.
		/// </summary>
		public delegate void SeleccionarResourceHandler(Resource res);
		public event SeleccionarResourceHandler SeleccionarRecurso;

		/// <summary>
		/// Raised once per confirmed resource in DeleteAssignation. Removing the assignment is left
		/// to the subscriber; the panel only rebinds to selectedActivity.Resources afterwards.
		/// </summary>
		public delegate void AssignationDeleteHandler(Activity Activity, Resource Resource);
		public event AssignationDeleteHandler AssignationDelete;

		/// <summary>
		/// Clearing tb_workers goes through tb_workers_TextChanged, which sets the selected
		/// resource's Workers to 0 when a resource is selected and the box held text.
		/// </summary>
		public void SetProject(Proyect project)
		{
			Project = project;
			tb_workers.Text = "";
		}

		public ResourcesPanel()
		{
			// This call is required by the designer.
			InitializeComponent();

			// The preview stage lets the panel see Delete before the DataGrid acts on it.
			dg_resources.PreviewKeyDown += Resources_PreviewKeyDown;
		}

		/// <summary>
		/// Delete with a selected row and an activity removes assignments through
		/// DeleteAssignation, unless the current row is being edited. The key is marked handled in
		/// both cases, so the DataGrid's own Delete handling does not run.
		/// </summary>
		private void Resources_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Check the Resources DataGrid
			if (e.Key == Key.Delete && dg_resources.SelectedValue != null && selectedActivity != null)
			{
				// ContainerFromIndex returns null for a row that has no generated container, and
				// then nothing is deleted.
				DataGridRow row = (DataGridRow)dg_resources.ItemContainerGenerator.ContainerFromIndex(dg_resources.SelectedIndex);
				if (row != null && !row.IsEditing)
				{
					int selectedIndex = dg_resources.SelectedIndex;
					DeleteAssignation(null, null);
					
					// Restaurar la selección después de eliminar
					if (selectedIndex >= 0 && selectedIndex < selectedActivity.Resources.Count)
					{
						// The saved position is reused only while it is still inside the
						// activity's resource count; otherwise the selection DeleteAssignation
						// left stands.
						dg_resources.SelectedIndex = selectedIndex;
					}
				}
				e.Handled = true;
			}
		}

		/// <summary>
		/// Public way to rebuild the grid after the activity's resources change from outside the
		/// panel.
		/// </summary>
		public void UpdateGrid()
		{
			Añadir_Recursos_Capitulos();
		}
		/// <summary>
		/// Builds the displayed list by walking the sorted view and adding a summary row after each
		/// chapter's group. For example, items with chapters 1, 1, 2 and unit costs 10, 5, 7 give
		/// r1, r2, [Chapter #1, cost 15], r3, [Chapter #2, cost 7]. Summary rows use ID "Chapter",
		/// Unit "#" plus the chapter, and consumption 1.
		/// </summary>
		private void Añadir_Recursos_Capitulos()
		{
			// SelectedActivity must be set here; reading Id on null throws before any try block.
			tb_id.Text = SelectedActivity.Id;

			try
			{
				// CommitEdit writes a pending cell edit before ItemsSource is replaced. Setting
				// null first forces a full rebind.
				dg_resources.CommitEdit();
				dg_resources.ItemsSource = null;
				dg_resources.ItemsSource = selectedActivity.Resources;
			}
			catch
			{ }
			
			try
			{
				// Sorts the view by column 1's SortMemberPath. The loop below closes a group at
				// every change of Chapter between adjacent items, so this sort must keep each
				// chapter's rows together. If it fails, the exception is ignored and the grid
				// keeps its unsorted order.
				var column = dg_resources.Columns[1]; 
				dg_resources.Items.SortDescriptions.Clear();
				dg_resources.Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, ListSortDirection.Ascending));
			}
			catch
			{}
			
			try
			{
				// ChapterIntroducer: Introducir fila de capítulo en dg_resources
				var list = new List<ActivityResource>();
				// With no resources, the grid is bound to an empty list and no chapter rows
				// appear.
				if (selectedActivity.Resources.Count > 0)
				{
					int i=0;
					int nFilas = dg_resources.Items.Count;
					string Chapter = ((ActivityResource)dg_resources.Items[0]).Resource.Chapter;
					string NewChapter = "";
					int chapter_no;
					ActivityResource res;
					double chapCost = 0.0d;
					// Chapters are indexed by int.Parse of the chapter text. A non-numeric chapter
					// throws FormatException, which the catch below rethrows to the caller.
					var chapters = MainWindow.Proyect.Chapters;
					
					for (i=0; i<nFilas; ++i)
					{
						NewChapter = ((ActivityResource)dg_resources.Items[i]).Resource.Chapter;
						// A different chapter closes the previous group: its summary row gets the
						// accumulated cost, and the sum restarts with the current item.
						if (NewChapter != Chapter)
						{
							chapter_no = int.Parse(Chapter);
							res = new ActivityResource(new Resource()
								{ ID = "Chapter", Unit = "#"+Chapter, Name = chapters[chapter_no].Name}, 1.0d);
							res.UnitCost = chapCost;
							list.Add(res);
							Chapter = NewChapter;
							chapCost = 0.0d;
						}
						chapCost += ((ActivityResource)dg_resources.Items[i]).UnitCost;
						list.Add((ActivityResource)dg_resources.Items[i]);
					}
					// Closes the last group, using the chapter of the last item, which the loop
					// left in NewChapter.
					chapter_no = int.Parse(NewChapter);
					res = new ActivityResource(new Resource() { ID = "Chapter", Unit = "#"+chapter_no.ToString(), Name = chapters[chapter_no].Name }, 1.0d);
					res.UnitCost = chapCost;
					list.Add(res);
				}
				dg_resources.CommitEdit();
				dg_resources.ItemsSource = null;
				dg_resources.ItemsSource = list;
				
				// Restaurar la selección guardada
				int idx = SelectedResource != null
					? list.FindIndex(x => x.Resource.ID == SelectedResource.ID)
					: -1;
				// An index of -1 clears the selection when SelectedResource is null or its ID is
				// no longer in the list.
				dg_resources.SelectedIndex = idx;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Removes the selected assignments from the current activity after a Yes/No confirmation,
		/// then rebuilds the grid and recalculates the unit cost. The check below looks only at the
		/// primary selected item, so a chapter summary row there stops the whole deletion.
		/// </summary>
		private void DeleteAssignation(object sender, RoutedEventArgs e)
		{
			if (dg_resources.SelectedItem == null) return;

			if( ((ActivityResource)dg_resources.SelectedItem).Resource.ID == "Chapter") return;
			
			// Guardar el índice actual y filas seleccionadas antes de eliminar
			int selectedIndex = dg_resources.SelectedIndex;
			var selectedRows = new List<ActivityResource>();
			foreach (ActivityResource row in dg_resources.SelectedItems)
			{
				// Rows whose resource has an empty Activities list are neither listed in the
				// prompt nor removed.
				if(row.Resource.Activities.Count == 0) continue;

				selectedRows.Add(row);
			}

			string msg = "Do you want to remove the items:  \n \n" ;
			foreach (ActivityResource row in selectedRows)
			{ 
				// Each name is cut to 30 characters, with " ..." appended when it is longer.
				msg = msg + row.Resource.ID + "\t" 
						+ row.Resource.Name.Substring(0, Math.Min(30, row.Resource.Name.Length))
						+ (row.Resource.Name.Length > 30 ? " ..." : "")
						+ "\n";
			}
			msg = msg + "\nFrom activity [" + selectedActivity.Id + "]";

			if (MessageBox.Show(msg, "Remove resource assignment", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
				return;

			foreach (ActivityResource row in selectedRows)
			{
				AssignationDelete(selectedActivity, row.Resource);
			}

			// Rebinds to the plain resource list so that the index adjustment below counts real
			// assignments only.
			dg_resources.ItemsSource = null;
			dg_resources.ItemsSource = selectedActivity.Resources;
			
			// Restaurar la selección según comportamiento tipo Explorer
			// Si la fila eliminada era la última, seleccionar la anterior
			// Si no, seleccionar la siguiente (que ahora ocupa el mismo índice)
			if (selectedIndex >= dg_resources.Items.Count)
			{
				// For example, with 5 rows and the last (index 4) deleted, 4 rows remain, so index
				// 3 is selected.
				selectedIndex--;
			}
			
			// Setting the index raises SelectionChanged, which updates SelectedResource; the
			// regrouping call then reselects by that resource's ID.
			dg_resources.SelectedIndex = selectedIndex;
			dg_resources.Focus();
			
			Añadir_Recursos_Capitulos() ;
			// Recalculates the activity's cost after its resources changed.
			SelectedActivity.UnitCostUpdated(true);
		}

		/// <summary>
		/// Writes the selected activity as a FIEBDC-3 file. The records go in this order: version,
		/// K record, root concept, root decomposition, one concept per resource, the activity
		/// concept, its text, its decomposition and its measurement.
		/// </summary>
		private void ExporttoBC3(object sender, RoutedEventArgs e)
		{
			// Saving requires a license. The same check and ValidateLicense call guard the Excel
			// export.
			if (!Variables.Permiteguardar)
			{
				if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
				{
					MessageBox.Show(Lanravio.Properties.Resources.Trial_Expired_Text_1,
									Lanravio.Properties.Resources.License_Error_Cap,
									MessageBoxButton.OK, MessageBoxImage.Warning);
				}
				else
				{
					MessageBox.Show(Lanravio.Properties.Resources.License_Error_Text_1 + "\n"
								  + Lanravio.Properties.Resources.License_Error_Text_2,
									Lanravio.Properties.Resources.License_Error_Cap,
									MessageBoxButton.OK, MessageBoxImage.Warning);
				}
				MainWindow.ValidateLicense(false);
				return;
			}
			string s;

			Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
				dialog.Filter = "FIBDC Format file (.bc3)|*.bc3";
				dialog.FileName = selectedActivity.Id;

			if (dialog.ShowDialog() == true)
			{
				s = dialog.FileName;
				// Overwrites any existing file (append is false) and writes UTF-8.
				StreamWriter sw = new StreamWriter(s, false, Encoding.UTF8);

				s = "~V|Lanravio Project|FIEBDC-3/2002|||UTF8|";
				sw.WriteLine(s);

				s = "~K|\\\\\\\\\\\\\\\\" + Variables.ProjectCurrency + "|||";
				sw.WriteLine(s);

				// The date is today's short date with the slashes removed, so its digit order
				// follows the current culture.
				s = "~C|root##|Lanravio||0|" + DateTime.Today.ToShortDateString().Replace("/", "") +"|0|";
				sw.WriteLine(s);

				s = "~D|root##|" + selectedActivity.Id + "\\1\\1\\|";
				sw.WriteLine(s);

				// One concept per resource: ID, unit, name, price per consumption, an empty field,
				// then the chapter.
				for (int i = 0; i < SelectedActivity.Resources.Count; i++)
				{
					s= "~C|" + SelectedActivity.Resources[i].Resource.ID + "|" 
								 + SelectedActivity.Resources[i].Resource.Unit + "|" 
								 + SelectedActivity.Resources[i].Resource.Name + "|"
								 + SelectedActivity.Resources[i].Resource.CostByConsuption.ToString() +"||" 
								 + SelectedActivity.Resources[i].Resource.Chapter + "|";
					sw.WriteLine(s);
				}

				s = "~C|" + selectedActivity.Id + "|" + selectedActivity.Unit + "|" + selectedActivity.Name + "|0.00||0|";
				sw.WriteLine(s);

				s = "~T|" + selectedActivity.Id + "|" + selectedActivity.Description + "|";
				sw.WriteLine(s);

				s =  "~D|"+ selectedActivity.Id;
				sw.WriteLine(s);

				// Each resource is written on its own line as its ID, two backslashes and its
				// consumption. The first line is prefixed with '|' and the rest with '\'; the line
				// after the loop closes the field.
				for (int i = 0; i < selectedActivity.Resources.Count; i++)
				{
					if (i == 0)
						s = "|" + selectedActivity.Resources[i].Resource.ID + "\\\\" + selectedActivity.Resources[i].Consuption.ToString();
					else
						s = "\\" + selectedActivity.Resources[i].Resource.ID + "\\\\" + selectedActivity.Resources[i].Consuption.ToString();

					sw.WriteLine(s);
				}

				s = "\\|";
				sw.WriteLine(s);

				// The measurement record carries the activity's Quantity.
				s = "~M|Lanravio PPM\\" + selectedActivity.Id + "|1\\" + selectedActivity.Quantity.ToString() + "\\0\\0\\|" + selectedActivity.Quantity.ToString()  + "||";
				sw.WriteLine(s);

				// The writer is closed only when all records were written without an exception.
				sw.Close();
			}
		}

		/// <summary>
		/// Exports to .xlsx through CreateAPUReport and then opens the file. The menu item's
		/// CommandParameter picks the mode: "Template", "All" (one sheet per final activity), or
		/// the selected activity only.
		/// </summary>
		private void ExportToExcel(object sender, RoutedEventArgs e)
		{
			if (!Variables.Permiteguardar)
			{
				if (Variables.Status == Variables.ValidationStatus.ExpiredTrial)
				{
					MessageBox.Show("Trial Period Expired, upgrade your licese at www.planner-vendor.example", "Trial Expired", MessageBoxButton.OK, MessageBoxImage.Warning);
				}
				else
				{
					MessageBox.Show(
						"License Error, you need a valid license to save projects. www.planner-vendor.example",
						"Error",
						MessageBoxButton.OK,
						MessageBoxImage.Warning);

				}
				MainWindow.ValidateLicense(false);
				return;
			}

			string s;

			string Exportar = ((MenuItem)sender).CommandParameter.ToString();

			if (Exportar == "Template") s = "Template.xlsx";
			else if (Exportar == "All") s = Project.AllActivites[0].Id + " - DataBase.xlsx";
			else s = SelectedActivity.Id + ".xlsx";

			Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog()
			{
				FileName = s,
				DefaultExt = ".xlsx",
				Filter = "Excel Files (.xlsx)|*.xlsx"
			};
			if (dialog.ShowDialog() == true)
			{
				// The progress dialog is shown modeless and closed after either success or an
				// error message.
				var dp = new DialogoProgreso("Processing Project", "Exporting Project DataBase to Excel", false);
				dp.ReportaProgreso = false;
				dp.Show();

				try
				{
					CreateAPUReport(dialog.FileName, dp, Exportar == "Template", Exportar == "All");
					// Abrir el archivo Excel con la aplicación predeterminada del sistema
					Proyect.ShowExcelFile(dialog.FileName);
				}
				catch(Exception ex)
				{
					MessageBox.Show(ex.Message, "Save Error", MessageBoxButton.OK,MessageBoxImage.Error);
				}
				dp.Close();
			}
		}

		/// <summary>
		/// Replaces the selected activity's resources with those read from a chosen worksheet.
		/// </summary>
		private void ImportFromExcel(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog()
			{
				Title = "Import Unit Price",
				DefaultExt = ".xlsx",
				Filter = "Excel 2007 or later Files (.xlsx)|*.xlsx"
			};
			if (dialog.ShowDialog() == true)
			{
				// The workbook is opened here only to fill the sheet picker; ImportPUReport opens
				// the file again.
				var workbook = new XLWorkbook(dialog.FileName);

				var dialog2 = new ImportUnitCostExcel();
				dialog2.cb_Sheet_name.ItemsSource = workbook.Worksheets;
				dialog2.cb_Sheet_name.SelectedIndex = 0;
				dialog2.ShowDialog();
				// Cancelling the sheet picker leaves the activity unchanged.
				if (dialog2.Res == false) return;

				System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

				try
				{
					// All current assignments are removed first. If the import fails partway, the
					// activity keeps only the resources added before the error.
					while (selectedActivity.Resources.Count > 0)
					{
						selectedActivity.RemoveResource(selectedActivity.Resources[0].Resource, true, false);
					}
						
					// The picker index is 0-based, while ClosedXML worksheet positions start at 1.
					ImportPUReport(dialog.FileName, dialog2.cb_Sheet_name.SelectedIndex+1);
					selectedActivity.UnitCostUpdated(true);
				UpdateGrid();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Import Error", MessageBoxButton.OK,MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Builds a workbook with one sheet per exported activity through the local Write_Sheet, or
		/// a single "Template" sheet, and saves it to filePath. Write_Sheet shares workbook, range
		/// and IsTtemplate with the outer method.
		/// </summary>
		private void CreateAPUReport(string filePath, DialogoProgreso dp, bool IsTtemplate = false, bool AllActivities = false)
		{
			var workbook = new XLWorkbook();
			IXLRange range = null;

			string nombre = "";

			if (IsTtemplate)
			{
				nombre = "Template";
				Write_Sheet(null, nombre);
			}
			else
			{
				int iniA = 0;
				int finA = Project.AllActivites.Count;
				// Index is taken as a 1-based position in AllActivites: Index 5 exports only
				// element 4.
				if (!AllActivities) { iniA = SelectedActivity.Index - 1; finA = SelectedActivity.Index; }

				for (int iAct = iniA; iAct < finA; iAct++)
				{
					Activity act = Project.AllActivites[iAct];
					// Non-final activities get no sheet.
					if (!act.IsFinal) continue;

					act.UpdateProcessDuration();
					// Characters that Excel forbids in sheet names are replaced with "_".
					nombre = act.Id.Replace("[", "_").Replace("]", "_")
								.Replace("*", "_")
								.Replace("/", "_")
								.Replace("\\", "_")
								.Replace("?", "_")
								.Replace("?", "_")
								.Replace(":", "_");

					string txt = "Exporting: " + act.Id + "\t";
					// The percentage is position over count. For example, iAct 5 with finA 20
					// shows 25.00%, formatted by the current culture.
					txt += "(" + ((double)iAct / (double)finA).ToString("P2") + ")\t";
					txt += act.Name.Substring(0, Math.Min(35, act.Name.Length));

					Application.Current.Dispatcher.Invoke(new Action(() => dp.agragar_linea(txt)), System.Windows.Threading.DispatcherPriority.Render);

					Write_Sheet(act, nombre);
				}
				Application.Current.Dispatcher.Invoke(new Action(() => dp.agragar_linea("Finished")), System.Windows.Threading.DispatcherPriority.Render);
				Application.Current.Dispatcher.Invoke(new Action(() => dp.agragar_linea("Saving Excel File: " + filePath)), System.Windows.Threading.DispatcherPriority.Render);
				Application.Current.Dispatcher.Invoke(new Action(() => dp.agragar_linea("Please wait ......")), System.Windows.Threading.DispatcherPriority.Render);

				Thread.Sleep(100);//delay a 100 msecs
			}

			workbook.SaveAs(filePath);


			// Lays out one sheet in columns B to G. The activity ID, unit and name go in row 3,
			// the merged description in row 6, and the column headings in row 8. Chapter blocks
			// start at row 9, each with a header row, resource rows and a subtotal, followed by a
			// total row. ImportPUReport reads this layout back relative to the first used cell.
			void Write_Sheet(Activity act, string sheetName)
			{
				var sheet = workbook.Worksheets.Add();
				sheet.Name = sheetName;
				sheet.ShowGridLines = false;

				int indexfila = 3;
				int columna; 
				int indexcolumna = 2;
				columna = indexcolumna;

				sheet.Column(columna++).Width = 15;
				sheet.Column(columna++).Width = 8;
				sheet.Column(columna++).Width = 50;
				sheet.Column(columna).Style.NumberFormat.NumberFormatId = 40;
				sheet.Column(columna++).Width = 15;
				sheet.Column(columna).Style.NumberFormat.NumberFormatId = 40;
				sheet.Column(columna++).Width = 15;
				sheet.Column(columna).Style.NumberFormat.NumberFormatId = 40;
				sheet.Column(columna).Width = 15;

				//Fila de Información de la actividadad

				columna = indexcolumna;
				sheet.Row(indexfila).Style.Font.Bold = true;
					sheet.Cell(indexfila, columna++).Value = IsTtemplate ? "Activity ID" : act.Id;
					sheet.Cell(indexfila, columna  ).Value = IsTtemplate ? "Units" : act.Unit;
					sheet.Cell(indexfila, columna++).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
					sheet.Cell(indexfila, columna  ).Value = IsTtemplate ? "Activity Name" : act.Name;
					sheet.Cell(indexfila, columna  ).Style.Alignment.Horizontal =
						XLAlignmentHorizontalValues.Left;
						sheet.Cell(indexfila, columna  ).Style.Alignment.Horizontal =
							XLAlignmentHorizontalValues.Left;
				// Moves from row 3 to row 6, the description row.
				indexfila++;
				indexfila++;
				
				indexfila++;

				range = sheet.Range(indexfila, indexcolumna, indexfila, indexcolumna + 5);
				range.Merge();
				range.Value = IsTtemplate ? "Activity Description" : act.Description;
				range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
				range.Style.Alignment.WrapText = true;
				range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
				sheet.Row(indexfila).Height = 100;

				// Moves to row 8 for the headings. FreezeRows(8) below keeps rows 1 to 8 visible.
				indexfila++;
				indexfila++;
				columna = 2;
				sheet.Cell(indexfila, columna++).Value = Lanravio.Properties.Resources.Chapter + "/Id";
				sheet.Cell(indexfila, columna++).Value = Lanravio.Properties.Resources.Unit;
				sheet.Cell(indexfila, columna++).Value = Lanravio.Properties.Resources.Description;
				sheet.Cell(indexfila, columna++).Value = Lanravio.Properties.Resources.Consumption;
				sheet.Cell(indexfila, columna++).Value = Lanravio.Properties.Resources.Basic_Price;
				sheet.Cell(indexfila, columna++).Value = Lanravio.Properties.Resources.Cost;

				range = sheet.Range(indexfila, indexcolumna, indexfila, indexcolumna + 5);
				range.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
				range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
				range.Style.Font.Bold = true;

				//Recoger los capítulos que intervienen en esta actividad
				List<string> Capitulos = new List<string>();
				if (IsTtemplate)
				{
					// The template lists chapters 0 to 10, each with one placeholder resource row.
					for (int i = 0; i <= 10; i++) Capitulos.Add(i.ToString());
				}
				else
				{
					foreach (ActivityResource res in act.Resources)
					{
						if (Capitulos.Contains(res.Resource.Chapter)) continue;
						Capitulos.Add(res.Resource.Chapter);
					}
					// This is a string sort, so "10" comes before "2".
					Capitulos.Sort();
				}

				//Desarrollo de Capítulos
				indexfila++;
				// Capitulos_Total holds each subtotal's cell address for the total formula. resG
				// maps an ordinary resource ID to its cost cell, resSuj maps a "%" resource ID to
				// its price cell, and Sujeciones maps a "%" ID to the cost cells it covers.
				// Dictionary.Add throws if one activity lists the same resource ID twice.
				List<string> Capitulos_Total = new List<string>();//linea de subtotales por cap. para sumar el tot.
				Dictionary<string,string> resG = new Dictionary<string, string>();

				Dictionary<string,string> resSuj = new Dictionary<string, string>();

				Dictionary<string, List<string>> Sujeciones = new Dictionary<string, List<string>>();

				foreach (string capitulo in Capitulos)
				{
					columna = indexcolumna;
					sheet.Cell(indexfila, columna).Value = capitulo;
					sheet.Cell(indexfila, columna++).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
					columna++;
					// The chapter name is looked up by the numeric chapter, so a non-numeric
					// chapter throws.
					sheet.Cell(indexfila, columna).Value = Project.Chapters[int.Parse(capitulo)].Name;
					range = sheet.Range(indexfila, indexcolumna, indexfila, indexcolumna + 5);
					range.Style.Font.Bold = true;

					indexfila++;
					int nFilas = 0;
					columna = indexcolumna;
					if (IsTtemplate) // Caso de material para la plantilla
					{
						sheet.Cell(indexfila, columna++).Value = "Resource ID #" + capitulo;
						sheet.Cell(indexfila, columna).Value = "Units";
						sheet.Cell(indexfila, columna++).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
						sheet.Cell(indexfila, columna++).Value = "Resource Name";
						sheet.Cell(indexfila, columna++).Value = 1;
						sheet.Cell(indexfila, columna++).Value = 1;
						// Cost = price × consumption: RC[-1] is the price cell and RC[-2] the
						// consumption cell.
						sheet.Cell(indexfila, columna).FormulaR1C1 = "RC[-1]*RC[-2]";
						indexfila++;							 
						nFilas++;
					}
					else //caso de ser una actividad para actividad
					{
						foreach (ActivityResource res in act.Resources)
						{
							columna = indexcolumna;
							if (res.Resource.Chapter == capitulo)
							{
								sheet.Cell(indexfila, columna++).Value = res.Resource.ID;
								sheet.Cell(indexfila, columna).Value = res.Resource.Unit;
								sheet.Cell(indexfila, columna++).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
								sheet.Cell(indexfila, columna++).Value = res.Resource.Name;
								sheet.Cell(indexfila, columna++).Value = res.Consuption;
								sheet.Cell(indexfila, columna++).Value = res.Resource.CostByConsuption;
								sheet.Cell(indexfila, columna).FormulaR1C1 = "RC[-1]*RC[-2]";

								if (res.Resource.ID.Contains("%"))
								{
									Sujeciones.Add(res.Resource.ID, new List<string>());
									resSuj.Add(res.Resource.ID, sheet.Cell(indexfila, columna - 1).Address + "");
								}
								else
								{
									resG.Add(res.Resource.ID, sheet.Cell(indexfila, columna).Address + "");
								}

								indexfila++;
								nFilas++;
							}
						}
					}
					columna = 5;
					sheet.Cell(indexfila, columna++).Value = Lanravio.Properties.Resources.SubTotal + ": ";
						columna++;
					// Sums the chapter's resource rows above. For example, 3 rows give
					// SUM(R[-3]C:R[-1]C) in column G, with the label in column E.
					sheet.Cell(indexfila, columna).FormulaR1C1 = "SUM(R[-" + nFilas + "]C:R[-1]C)";

					Capitulos_Total.Add(sheet.Cell(indexfila, columna).Address + "");
					range = sheet.Range(indexfila, columna-2, indexfila, columna);
					range.Style.Font.Bold = true;
					range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
					indexfila++;
				}

				foreach (KeyValuePair<string, List<string>> kpV in Sujeciones)
				{
					// The text before the first "%" is a prefix. For "MO%", the prefix is "MO",
					// and every ordinary resource whose ID starts with "MO" adds its cost cell, in
					// any chapter.
					string str = kpV.Key.Substring(0, kpV.Key.IndexOf("%"));

					foreach (KeyValuePair<string, string> kpV2 in resG)
					{
						if (kpV2.Key.StartsWith(str)) Sujeciones[kpV.Key].Add(resG[kpV2.Key]);

					}
				}
				foreach (KeyValuePair<string, List<string>> kpV in Sujeciones)
				{
					string F = "";
					foreach (string s in kpV.Value) F = F + "+" + s;

					// The "%" resource's price becomes the sum of those cost cells, such as
					// "+G10+G11". With a consumption of 0.05, its cost is 5% of that sum.
					sheet.Cell(resSuj[kpV.Key]).FormulaA1 = F;
				}

				// Leaves one blank row before the total.
				indexfila++;
				//Fila de total
				string Formula = "";
				foreach (string f in Capitulos_Total)
				{
					Formula = Formula + "+" + f;
				}

				// columna still holds column G from the last subtotal. The label in E joins the
				// total-cost text with cell B3 (the activity ID), and G sums all chapter
				// subtotals.
				sheet.Cell(indexfila, columna -2).FormulaR1C1 = "\"" + Lanravio.Properties.Resources.Total_Cost + " \"&R3C2";
				sheet.Cell(indexfila, columna).FormulaA1 = Formula;

				range = sheet.Range(indexfila, columna - 2, indexfila, columna);
				range.Style.Font.Bold = true;
				range.Style.Border.TopBorder = XLBorderStyleValues.Thin;

				//************************************************************************************
				//Configuración de la página 
				//************************************************************************************
				sheet.SheetView.FreezeRows(8);

				sheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
				sheet.PageSetup.PrintAreas.Clear();
				sheet.PageSetup.PrintAreas.Add("A1:J" + indexfila);

				sheet.PageSetup.SetRowsToRepeatAtTop(1, 3);

				// Fits the sheet to one page wide and at most 1000 pages tall.
				sheet.PageSetup.FitToPages(1, 1000);

				sheet.PageSetup.Margins.Left = 0.6;
				sheet.PageSetup.Margins.Top = 1;
				sheet.PageSetup.Margins.Right = 0.3;
				sheet.PageSetup.Margins.Bottom = 0.5;
				sheet.PageSetup.Margins.Footer = 0.3;
				sheet.PageSetup.Margins.Header = 0.2;

				string txt = Lanravio.Properties.Resources.Unit_Cost + ": " + (IsTtemplate ? "Template" : act.Id);
				// The footer text is cut to 50 characters.
				sheet.PageSetup.Footer.Center.AddText(txt.Substring(0, Math.Min(50, txt.Length)));
				sheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber, XLHFOccurrence.AllPages);
				sheet.PageSetup.Footer.Right.AddText(" / ", XLHFOccurrence.AllPages);
				sheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages, XLHFOccurrence.AllPages);

			}
		}

		/// <summary>
		/// Reads an activity sheet in CreateAPUReport's layout into SelectedActivity: unit, name,
		/// description, then chapter and resource rows. It adds resources without clearing the
		/// existing ones. Chapter rows set the chapter for the resource rows that follow. Errors
		/// are shown with the current row and then rethrown.
		/// </summary>
		private void ImportPUReport(string filePath, int sheetindex)
		{
			this.IsImporting = true;

			var workbook = new XLWorkbook(filePath);
			var sheet = workbook.Worksheet(sheetindex);

			// The first used cell is taken as the activity ID cell (B3 in exported sheets), and
			// every column is read relative to it.
			int indexfila = sheet.FirstCellUsed().Address.RowNumber;
			int indexcolumna = sheet.FirstCellUsed().Address.ColumnNumber;
			int fila = indexfila;
			int columna = indexcolumna;

			//Cargar la información de a actividad          
			int iResources = 0;
			int capitulo = 0;
			try
			{
				// The ID column is skipped, so the activity keeps its own Id; only the unit and
				// name are read.
				columna++;
				SelectedActivity.Unit  = sheet.Cell(fila, columna++).Value.ToString().Trim() ;
				SelectedActivity.Name  = sheet.Cell(fila, columna).Value.ToString().Trim() ;

				columna = indexcolumna;
				// Skips blank rows down to the description row, or to the heading row when there
				// is no description.
				fila++;
				while (sheet.Cell(fila, columna).Value.ToString().Trim() == "") fila++;
				// The description is a merged range, so only its first cell holds text. A filled
				// second cell means this is already the header row and the description is empty.
				if (sheet.Cell(fila, columna + 1).Value.ToString().Trim() == "")
				{
					SelectedActivity.Description = sheet.Cell(fila, columna).Value.ToString().Trim();
					fila++;
					while (sheet.Cell(fila, columna).Value.ToString().Trim() == "") fila++;
				}
				else SelectedActivity.Description = "";

				//Pongo el cursor en la línea de encabezado.
				//Esta será la reverencia para saber para empezar a cargar los recursos
				
				//Cargar la lsita de recursos
				string ColA, ColB, ColC, ColD, ColE;
				ColA = ""; ColB = ""; ColC = ""; ColD = ""; ColE = "";
				// Each pass handles one non-blank row. The import ends after ten consecutive rows
				// without text in the first or third column, or at a chapter cell that does not
				// parse.
				while (iResources < 10)
				{
					// Steps past the row handled in the previous pass; the first pass skips the
					// column-heading row.
					fila++;
					iResources = 0;
					// iResources counts 1 to 10 here. If none of ten rows qualifies, it ends at 11
					// and the loop below breaks. Subtotal and total rows have their label in the
					// fourth column read, so they count as blank.
					while (iResources++ < 10) //debo asegurar al menos una línea de separación
					{
						columna = indexcolumna;
						sheet.Cell(fila, columna++).TryGetValue<string>(out ColA).ToString();
						sheet.Cell(fila, columna++).TryGetValue<string>(out ColB).ToString();
						sheet.Cell(fila, columna++).TryGetValue<string>(out ColC).ToString();
						sheet.Cell(fila, columna++).TryGetValue<string>(out ColD).ToString();
						sheet.Cell(fila, columna++).TryGetValue<string>(out ColE).ToString();

						if (ColA != "" || ColC != "") break;
						fila++;
					}
					if (iResources > 10) break;

					// A "%" in the unit column with an empty ID column is taken as the ID.
					if (ColB.Contains("%") && ColA == "") ColA = ColB;

					// A row with only the first column, or only the third, filled among the five
					// is a chapter row.
					if (ColA == "" && ColC != "" && ColB == "" && ColD == "" && ColE == "")
					{
						MessageBox.Show(
							"A Chapter ID cannot be blanck:" +
							"\nand will be set to 0" +
							"\n\n" + "Check Line " + fila + " in the Excel file",
							"Excel Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
						capitulo = 0;
					}
					else if (ColA != "" && ColC != "" && ColB == "" && ColD == "" && ColE == "")
					{
						// Reads the number after '#', or the whole text when there is no '#': "3"
						// and "#3" both give 3. Text that does not parse ends the import with no
						// message.
						if (int.TryParse(ColA.Substring(ColA.IndexOf('#') + 1), out capitulo) == false)
							break;

						if (capitulo < 0 || capitulo > 10)
						{
							MessageBox.Show(
								"The chapter ID must be between 0 and 10:" +
								"\nChapter ID: " + capitulo +
								"\nand will be set to 10" +
								"\n\n" + "Check Line " + fila + " in the Excel file",
								"Excel Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
							// Out-of-range chapters are forced to 10, after the message.
							capitulo = 10;
						}
					}
					else if (ColA == "" && ColB != "" && ColC != "")
					{
						string Msg = "A resource ID cannot be blanck:";
						Msg += "\n" + ColB + " - " + ColC;
						Msg += "\nand won't  be imported";
						Msg += "\n\nCheck Line " + fila + " in the Excel file"; ;
						MessageBox.Show(Msg, "Excel Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
					}
					else if (ColA != "" && ColB != "" && ColC != "")
					{
						iResources = 0;

						var resource = new Resource();
						double cpu = 0;
						double consumption = 0;

						resource.ID = ColA;
						resource.Unit = ColB;
						resource.Name = ColC;
						resource.Chapter = capitulo.ToString();

						// Chapters 1 and 2 get WorkByDay from Variables.JornadaRecursos. These are
						// the same chapters for which the panel enables the worker controls.
						if (capitulo == 1 || capitulo == 2)
							 resource.WorkByDay = Variables.JornadaRecursos;

						// A consumption that does not parse stays 0.
						double.TryParse(ColD, out consumption);
						// For "%" resources, a value above 1 is read as a percentage: 5 becomes
						// 0.05, while 0.05 is kept.
						if (ColA.Contains("%") && consumption > 1)
							consumption /= 100d;

						// "%" resources keep price 0, because their price in the sheet is a
						// formula.
						if (ColA.Contains("%") == false)
							double.TryParse(ColE, out cpu);

						resource.CostByConsuption = cpu;
							// A Resource with a null ID means "not found". break leaves only the
							// inner loop, so the last match in chapter order wins.
							var resource2 = new Resource();
						foreach (var ch in Project.Chapters)
						{
							foreach (var r in ch.Resources)
							{
								if (r.ID == resource.ID)
								{
									resource2 = r;
									break;
								}
							}
						}
						if (resource2.ID != null)
						{
							// The prompt appears only when the prices differ. The existing
							// resource is assigned either way, taking the imported price only on
							// Yes; the imported unit and name are not applied to it.
							if(resource2.CostByConsuption != resource.CostByConsuption)
							if (MessageBox.Show(
									Lanravio.Properties.Resources.Overwrite_resource_1
										+ "\n\n• " + resource2.ID
										+ "\n" + resource2.Name + "\n\n"
										+ Lanravio.Properties.Resources.Overwrite_resource_2
										+ "\n" + Lanravio.Properties.Resources.Overwrite_resource_3
										+ "\n\n"
										+ "\t • " + Lanravio.Properties.Resources.Overwrite_resource_4 + "\t" + string.Format("{0:N2}", resource2.CostByConsuption)
										+ "\n\t • " + Lanravio.Properties.Resources.Overwrite_resource_5 + "\t" + string.Format("{0:N2}", resource.CostByConsuption),
									Lanravio.Properties.Resources.Overwrite_resource_0, MessageBoxButton.YesNo)
								== MessageBoxResult.Yes)
								{
									resource2.CostByConsuption = resource.CostByConsuption;
								}

							SelectedActivity.AddResource(resource2, consumption, true);
						}
						else
						{
							// A new resource is registered in its chapter, then assigned to the
							// activity.
							resource.MaximunAvalability = 1;

							// Percentage resources get no calendar. The others get Calendars[1],
							// or Calendars[0] when the project has only one.
							if (resource.ID.Contains("%") == false)
								resource.Calendar = Project.NaturalCalendar ?? Project.Calendars[0];

							Project.Chapters[capitulo].AddResource(resource);
							SelectedActivity.AddResource(resource, consumption, true);
						}
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(
					"Unexpected error importing the Excel file." +
					"\n" + ex.Message +
					"\n\n" + "Check Line " + fila + " in the Excel file",
					"Excel Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
				// The flag is cleared before rethrowing so that the SelectedActivity setter works
				// again; ImportFromExcel catches the rethrown exception.
				this.IsImporting = false;
				throw;
			}
			this.IsImporting = false;
		}

		/// <summary>
		/// Tracks the selected row's resource and toggles the worker controls.
		/// </summary>
		private void dg_resources_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (dg_resources.SelectedItem == null) return;

			SelectedResource = ((ActivityResource)dg_resources.SelectedItem).Resource;

			if (SelectedResource != null)
			{
				SeleccionarRecurso(SelectedResource);

				// Only chapters "1" and "2" enable the workers box and the assign button. Chapter
				// summary rows have no chapter, so they disable them.
				bool enable = (SelectedResource.Chapter == "1" || SelectedResource.Chapter == "2");
				tbk_workers.IsEnabled = enable;
				tbk_workers.FontStyle = (tbk_workers.IsEnabled ? FontStyles.Normal : FontStyles.Italic);
				tbk_workers.Foreground = (tbk_workers.IsEnabled ? Brushes.Black: Brushes.LightGray);

				tb_workers.IsEnabled = enable;
				tb_workers.Background = (tbk_workers.IsEnabled ? Brushes.White : Brushes.LightGray);

				tbk_Consuption.IsEnabled = enable;
				tbk_Consuption.FontStyle = (tbk_Consuption.IsEnabled ? FontStyles.Normal : FontStyles.Italic);
				tbk_Consuption.Foreground = (tbk_Consuption.IsEnabled ? Brushes.Black : Brushes.LightGray);

				bt_assign.IsEnabled = enable;
				bt_assign.Background = (bt_assign.IsEnabled ? Brushes.White: Brushes.LightGray);
				bt_assign.FontStyle = (bt_assign.IsEnabled ? FontStyles.Normal : FontStyles.Italic);

				// tb_workers binds to the selected resource.
				tb_workers.DataContext = SelectedResource;
				Update();
			}
		}
		
		private void dg_resources_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			if (dg_resources.SelectedItem == null) return;

			if (SelectedResource != null)
			{
				SeleccionarRecurso(SelectedResource);
			}
			
			// Recalcular el coste de la actividad
			SelectedActivity.UnitCostUpdated(true);
		}

		/// <summary>
		/// Spaces are stripped before parsing. Text that does not parse sets Workers to 0.
		/// </summary>
		private void tb_workers_TextChanged(object sender, TextChangedEventArgs e)
		{
			tb_workers.Text = tb_workers.Text.Trim();
			tb_workers.Text = tb_workers.Text.Replace(" ", "");
			double.TryParse(tb_workers.Text, out double c);

			if (SelectedResource != null) SelectedResource.Workers = c;

			Update();
		}

		/// <summary>
		/// Shows the derived consumption C = P × W / p, where p is the activity's Rendimiento, P is
		/// WorkByDay and W is Workers; null values count as 0. For example, P 8, W 2 and p 4 give
		/// 4.0000. It does nothing unless both selections are set and the activity is final. With p
		/// = 0, the result shows as infinity or NaN.
		/// </summary>
		public void Update()
		{
			if (SelectedResource == null) return;
			if (SelectedActivity == null) return;
			if (!(SelectedActivity.IsFinal)) return;

			string ToolTip = Lanravio.Properties.Resources.Resources_Panel_ToolTip_1 + " ";
			double p = SelectedActivity.Rendimiento ?? 0;
			double P = SelectedResource.WorkByDay ?? 0;
			double W = SelectedResource.Workers ?? 0;
			double C = (P * W) / p;

			tbk_Consuption.Text = ToolTip + C.ToString("N4");

			ToolTip = Lanravio.Properties.Resources.Resources_Panel_ToolTip_2 + "\n";
			ToolTip += "  • [C]  " + Lanravio.Properties.Resources.Resources_Panel_ToolTip_5 + "\n";
			ToolTip += "  • [W]  " + Lanravio.Properties.Resources.Resources_Panel_ToolTip_4 + "\n";
			ToolTip += "  • [P]  " + Lanravio.Properties.Resources.Resources_Panel_ToolTip_3 + "\n\n";
			ToolTip += "\t[C] x [W] / [P] = " + W.ToString("N2") + " x " + P.ToString("N0") + " / " + p.ToString("N2") + " = " + C.ToString("N4");

			tbk_Consuption.ToolTip = ToolTip;
			bt_assign.ToolTip = ToolTip;
		}

		/// <summary>
		/// Uses the same formula as Update, but rejects NaN or infinite results with a message.
		/// Otherwise it writes C into the Consuption of the activity's entry for SelectedResource
		/// and recalculates the activity cost. For example, P 8, W 3 and p 6 set a consumption of
		/// 4.
		/// </summary>
		private void bt_assign_Click(object sender, RoutedEventArgs e)
		{
			double p = SelectedActivity.Rendimiento ?? 0;
			double P = SelectedResource.WorkByDay ?? 0;
			double W = SelectedResource.Workers ?? 0;
			double C = (P * W) / p;

			if (double.IsNaN(C) || double.IsInfinity(C))
			{
				string msg = Lanravio.Properties.Resources.Resources_Panel_Assign_Error_1 + ":\n";
				if (p == 0) msg += "  • [P] is zero.\n";
				if (P == 0) msg += "  • [W] is zero.\n";
				if (W == 0) msg += "  • [C] is zero.\n";
				MessageBox.Show(msg, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);

				return;
			}
			SelectedActivity.Resources.FirstOrDefault(x => x.Resource == SelectedResource).Consuption = (double)C;

			SelectedActivity.UnitCostUpdated(true);
		}
	}
}
