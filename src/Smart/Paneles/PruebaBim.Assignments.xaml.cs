/*
 * Manages the quantity list of the selected activity in this panel: filtering it by sub-activity,
 * assigning and removing model entities, inserting and reordering rows, and selecting rows for the
 * 3D view. A sub-activity chosen in the combo box or the up/down control sets the Visible flag of
 * each quantity, and then the grid and 3D highlighting are refreshed. Assigned entities are kept
 * in AssignedObjects as "EntityLabel-UserDefinedId" strings, and hidden objects in
 * iFCStyler.HiddenObjects use the same "id-UserDefinedId" shape. Most edits change
 * SelectedActivity.Quantities, rebuild Lista_dg_Items and then refresh the grid and totals, while
 * LockUpDown stops the combo box and the up/down control from updating each other in a loop.
 */
using Microsoft.Win32;
using Smart.Dialogos;
using Smart.Objetos;
using Syncfusion.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Xbim.Common;
using Xbim.Presentation;
using Xbim.Presentation.LayerStyling;
using Xbim.Presentation.XplorerPluginSystem;
using Properties = Lanravio.Properties;

namespace Smart.Paneles
{
	public partial class PruebaBim : UserControl, IXbimXplorerPluginMasterWindow
	{
		/// <summary>
		/// Loads the sub-activity list into both combo boxes and selects index 0, which raises
		/// SubActivity_SelectionChanged when the index actually changes. It then relabels orphaned
		/// quantities and applies the visibility filter without redrawing the 3D context.
		/// </summary>
		public void Update_SubActivity_Selected()
		{
			if (SelectedActivity == null) return;

			var lst = SelectedActivity.GetSubActivityList();
			cb_subActivities.ItemsSource = lst;
			cb_quantitySubActivity.ItemsSource = lst;
			cb_subActivities.SelectedIndex = 0;

			for(int t = 0; t < SelectedActivity.Quantities.Count; t++)
			{
				// GetSubActIndex returns -1 when the linked sub-activity is not in the activity's
				// list, so such quantities are renamed as belonging to all sub-activities.
				if(SelectedActivity.GetSubActIndex(SelectedActivity.Quantities.ElementAt(t).LinkedSubActivity) == -1)
					SelectedActivity.Quantities.ElementAt(t).LinkedSubActivityName = "All Sub-Activities";
			}

			// With false, only the Visible flags and the grid are updated, and
			// Update_Context_Selection is skipped.
			Update_Subactivities_Visibility(false);
		}

		/// <summary>
		/// Brings iFCStyler.HiddenObjects in line with each object's Hidden flag on a worker task.
		/// After the await, it reapplies the styler and reloads the views, but only when the set
		/// actually changed.
		/// </summary>
		public async void EntityVisibilityChanged(List<BimObject> updated)
		{
			bool update = false;

			await Task.Run(() =>
			{
				for (int t = 0; t < updated.Count; t++)
				{
					// A null Hidden value defaults to true, so objects with no flag are treated as
					// hidden.
					bool shw = !updated[t].Hidden.GetValueOrDefault(true);
					// The key joins the object ID and the model's UserDefinedId; for example, ID
					// 125 in a model with UserDefinedId 2 gives "125-2".
					string labelshow = updated[t].ID + "-" + updated[t].xBimModelView.Model.UserDefinedId.ToString();
                    // An entry is only added or removed when its state differs, so repeated calls
                    // with unchanged flags leave update false and trigger no reload.
                    if (shw && iFCStyler.HiddenObjects.Contains(labelshow))
					{
						update = true;
                        iFCStyler.HiddenObjects.Remove(labelshow);
					}
					else if (!shw && !iFCStyler.HiddenObjects.Contains(labelshow))
					{
						update = true;
                        iFCStyler.HiddenObjects.Add(labelshow);
					}
				}
			});

			if (update)
			{
				// The secondary views share the styler and are reloaded only when IFC_ShowSingle
				// is off, because only the main view is used in single mode.
				DrawingControl_Main.DefaultLayerStyler = iFCStyler;
				if (!Variables.IFC_ShowSingle)
				{
					DrawingControl_SecondaryUp.DefaultLayerStyler = iFCStyler;
				}
				if (!Variables.IFC_ShowSingle)
				{
					DrawingControl_SecondaryDown.DefaultLayerStyler = iFCStyler;
				}

				DrawingControl_Main.ReloadModel(DrawingControl3D.ModelRefreshOptions.All);
				if (!Variables.IFC_ShowSingle)
				{
					DrawingControl_SecondaryUp.ReloadModel(DrawingControl3D.ModelRefreshOptions.All);
				}
				if (!Variables.IFC_ShowSingle)
				{
					DrawingControl_SecondaryDown.ReloadModel(DrawingControl3D.ModelRefreshOptions.All);
				}

				// Opacity is reapplied after the full reloads.
				UpdateModelOpacity();
			}
		}

		private void SubActivity_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The selection becomes null while ItemsSource is being replaced, and nothing is done
			// then.
			if (cb_subActivities.SelectedItem is null) return;

			//Removes the previous colored elements shown on screen when selection is done
			m3gMain.Children.Clear();
			m3gSecondaryUp.Children.Clear();
			m3gSecondaryDown.Children.Clear();

			// Passing true here lets the highlight or hide options redraw the 3D context for the
			// new filter.
			Update_Subactivities_Visibility(true);
			Actualiza_Lista_dg_Items();

			// EntitySelection is created on first use and emptied, so no entity from the previous
			// sub-activity stays selected.
			if (EntitySelection == null) EntitySelection = new List<IPersistEntity>();
			EntitySelection.Clear();

			List<int> dg_qtties_Selected_Indexes = new List<int>();
			// An empty index list is passed, unlike ModifyAssignedProperty, which passes the grid
			// indices of the rows it processed.
			ActualizaDGQTTIES(dg_qtties_Selected_Indexes);
			ActualizarTextosCantidades();

			// The lock makes the up/down handler return at once when its Value is set here, so it
			// does not write SelectedIndex back to the combo box.
			LockUpDown = true;
			SelectedSub = cb_subActivities.SelectedIndex;
			ud_subAct.Value = SelectedSub;
			LockUpDown = false;
		}

		/// <summary>
		/// Steps through sub-activities with wrap-around. With 4 sub-activities, a value of 5
		/// becomes 1 and a value of 0 becomes 4, so the combo index set here stays in 1..Count.
		/// </summary>
		private void SubAct_IntegerUpDown_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			if (LockUpDown) return;
			LockUpDown = true;

			// A null value from the control keeps the current sub-activity.
			SelectedSub = ud_subAct.Value ?? SelectedSub;

			if (SelectedSub > SelectedActivity.SubActivities.Count) SelectedSub = 1;
			if (SelectedSub <= 0) SelectedSub = SelectedActivity.SubActivities.Count;

			ud_subAct.Value = SelectedSub;
			LockUpDown = false;
			// This is set after the lock is released, and it raises SubActivity_SelectionChanged,
			// which takes the lock itself while syncing ud_subAct.
			cb_subActivities.SelectedIndex = SelectedSub;

			Actualiza_Rojos_Naranjas(this);
		}
		/// <summary>
		/// A quantity is visible when "All Sub-Activities" is chosen or its linked sub-activity Id
		/// equals the chosen value; quantities with no linked sub-activity are visible only under
		/// "All Sub-Activities".
		/// </summary>
		public void Update_Subactivities_Visibility(bool updateVisuals)
		{
			if (SelectedActivity is null) return;
			string subact = (string)cb_subActivities.SelectedValue;

			for (int i = 0; i < SelectedActivity.Quantities.Count; i++)
				if (
                    (subact == "All Sub-Activities")
                    || (SelectedActivity.Quantities[i].LinkedSubActivity != null && SelectedActivity.Quantities[i].LinkedSubActivity.Id == subact)
                )
                    SelectedActivity.Quantities[i].Visible = true;
				else
                    SelectedActivity.Quantities[i].Visible = false;

            // The 3D context is redrawn only when the caller asks for it and one of the two
            // display options that depend on the filter is on.
            if (updateVisuals && (Variables.IFC_HiddeNoRealtedObjects || Variables.IFC_HighlightSelectedActivity))
                Update_Context_Selection(null);

            UpdateGrid();
		}

		/// <summary>
		/// Registers each non-null entity as assigned, marks a final activity's quantities as
		/// changed and drops its cached mesh. It then rebuilds Lista_dg_Items with every quantity
		/// entity plus its nested entities before refreshing percentages and totals.
		/// </summary>
		public void Add_List_CPropertyItems(List<CPropertyItem> PropertyItems)
		{
			for (int i = 0; i < PropertyItems.Count; i++)
				if (PropertyItems[i] is not null && PropertyItems[i].Entity is not null)
					Add_Assigned_Entity(PropertyItems[i]);

			if (SelectedActivity is not null && SelectedActivity.IsFinal)
				SelectedActivity.QuantityChanged(true);

			//Removes activity mesh to update it
			SelectedActivity.wpfmesh = null;

			Lista_dg_Items.Clear();
			foreach (var qtty in SelectedActivity.Quantities)
			{
				Lista_dg_Items.Add(qtty.PropertyItem.Entity);
				Lista_dg_Items.AddRange(AddNestedEntities(qtty.PropertyItem.Entity));
			}

			UpdateTpcs();
			ActualizarTextosCantidades();
		}

		public void Add_Assigned_Entity(CPropertyItem PropertyItem)
		{
			//Añade la entidad a la lista de las entidades asignadas
			if (PropertyItem is null || PropertyItem.Entity is null) return;

			// Nested entities are added only when the main entity is newly registered, so
			// assigning an entity a second time adds nothing.
			if (!AssignedObjects.Contains(PropertyItem.Entity.EntityLabel.ToString() + "-" + PropertyItem.Entity.Model.UserDefinedId.ToString()))
			{
				AssignedObjects.Add(PropertyItem.Entity.EntityLabel.ToString() + "-" + PropertyItem.Entity.Model.UserDefinedId.ToString());

				// Añade todas las entidades que son "atributos anidados" de la entidad original,
				// es decir hay entidades en la propiedad de la entidad que puede que no pertenezca a la jerarquia de arbol que se usa para actualizar qto
				// pero si hay que marcarla para que al pintar actividades se marque todo lo que esta en la actividad
				foreach (var ent in AddNestedEntities(PropertyItem.Entity))
					AssignedObjects.Add(ent.EntityLabel.ToString() + "-" + ent.Model.UserDefinedId.ToString());
			}
		}

		/// <summary>
		/// Collects the PropertyItemAssignment rows selected in the grid, matched back to
		/// SelectedActivity.Quantities by PropertyItem reference, and asks for confirmation before
		/// removing them.
		/// </summary>
		private void RemoveSelection(object sender, RoutedEventArgs e)
		{
			List<PropertyItemAssignment> ListToDelete = new List<PropertyItemAssignment>();

			//Iterate over selected grid items in order to obtain a list of Qtty to erase
			for (int t = 0; t < dg_activity_quantities.SelectedItems.Count; t++)
				if (dg_activity_quantities.SelectedItems[t] is PropertyItemAssignment)
				{
					PropertyItemAssignment selected = new PropertyItemAssignment();
					selected = SelectedActivity.Quantities.FirstOrDefault(x => x.PropertyItem == (dg_activity_quantities.SelectedItems[t] as PropertyItemAssignment).PropertyItem);
					ListToDelete.Add(selected);
				}

			//Exit if nothing to delete
			if (ListToDelete.Count == 0) return;

			//Ask for confirmation
			string msg = Properties.Resources.Qtty_Delete_Text;
			// The message names only the first selected row and adds a generic "and others" line
			// when more rows are selected.
			msg += "\n\t" + (dg_activity_quantities.SelectedItems[0] as PropertyItemAssignment).PropertyItem.EntityLabel.ToString() + " - " + (dg_activity_quantities.SelectedItems[0] as PropertyItemAssignment).Name;
			msg += dg_activity_quantities.SelectedItems.Count > 1 ? "\n\t" + Properties.Resources.Dialog_And_Others : "";
			msg += "\n\n" + Properties.Resources.Do_you_want_to_proceed;
			MessageBoxResult answer = MessageBox.Show(msg, Properties.Resources.Delete_Confirmation, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
			// The dialog defaults to No, so only an explicit Yes goes on to the removal.
			if (answer == MessageBoxResult.Cancel || answer == MessageBoxResult.No) return;

			//Remove items
			RemoveQttyItems(ListToDelete);
		}

		/// <summary>
		/// Removes the given quantities and their assigned-entity keys, then resets selections and
		/// refreshes the 3D view, percentages, totals and highlight context. ModelLocked and the
		/// wait cursor cover the whole operation.
		/// </summary>
		private void RemoveQttyItems(List<PropertyItemAssignment> ListToDelete)
		{
			ModelLocked = true;
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

			//Iterate over seletected items
			foreach (var selected in ListToDelete)
			{
				// The activity being edited is excluded from the search, so a key is kept only if
				// another activity still uses the entity.
				RemoveAssignedProperty(selected.PropertyItem, selectedActivity);
				SelectedActivity.Quantities.Remove(selected);
			}

			//Removes activity mesh to update it
			SelectedActivity.wpfmesh = null;

			if (SelectedActivity is not null && SelectedActivity.IsFinal)
				SelectedActivity.QuantityChanged(true);

			// This rebuild adds only the top-level entities of each quantity, without
			// AddNestedEntities as in Add_List_CPropertyItems.
			Lista_dg_Items.Clear();
			foreach (var qtty in SelectedActivity.Quantities)
				Lista_dg_Items.Add(qtty.PropertyItem.Entity);

			ModelLocked = false;
			EntitySelection.Clear();

			//Informs de change for 3D model to be updated
			SelectedEntity(null, false);
			UpdateTpcs();
			ActualizarTextosCantidades();
			UnSelectAll(null, null);
			Update_Context_Selection(null);
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
		}

		/// <summary>
		/// Drops an entity's key from AssignedObjects only when no activity other than act holds a
		/// quantity with the same EntityLabel and ModelId. For example, if entity 125 is in
		/// activities A and B, removing it from A with act = A finds B, and the key stays; keys of
		/// nested entities are not touched here.
		/// </summary>
		public void RemoveAssignedProperty(CPropertyItem PropertyItem, Activity act = null)
		{
			if (PropertyItem is null || PropertyItem.Entity is null) return;

			if (AssignedObjects.Contains(PropertyItem.Entity.EntityLabel.ToString() + "-" + PropertyItem.Entity.Model.UserDefinedId.ToString()))
			{
				bool found = false;
				for (int t = 0; t < project.AllActivites.Count(); t++)
					if (project.AllActivites[t] != act)
					{
						for (int r = 0; r < project.AllActivites[t].Quantities.Count; r++)
							if (project.AllActivites[t].Quantities[r].PropertyItem.EntityLabel == PropertyItem.Entity.EntityLabel
								&& project.AllActivites[t].Quantities[r].PropertyItem.ModelId == PropertyItem.ModelId)
							{
								found = true;
								// This break leaves only the inner loop, so found is checked again
								// to stop the outer loop.
								break;
							}
						if (found) break;
					}
				if (!found)
					AssignedObjects.Remove(PropertyItem.Entity.EntityLabel.ToString() + "-" + PropertyItem.Entity.Model.UserDefinedId.ToString());
			}
		}

		private void InsertQttyItem(object sender, RoutedEventArgs e)
		{
			//This function inserts a new qtty item right above the selected, or in the bottom when nothing is selected
			int newindex;
			PropertyItemAssignment currenQuantity = null;
			// Inserting at the selected quantity's own index pushes it down one place, which puts
			// the new row above it.
			if (dg_activity_quantities.SelectedItem is PropertyItemAssignment)
			{
				var sel = (dg_activity_quantities.SelectedItem as PropertyItemAssignment).PropertyItem;
				currenQuantity = new PropertyItemAssignment();
				currenQuantity = SelectedActivity.Quantities.FirstOrDefault(x => x.PropertyItem == sel);
				newindex = SelectedActivity.Quantities.IndexOf(currenQuantity);
			}
			else
				newindex = dg_activity_quantities.Items.Count - 1; //Insert qtty item at the bottom when nothing is selected

			//Creates a new qtty object
			var newPropertyItem = new CPropertyItem() { EntityLabel = newindex + 1 };

			var newPropertyItemAssignment = new PropertyItemAssignment() { PropertyItem = newPropertyItem, Name = Properties.Resources.Qtty_New_Qtty_Item, DisplayActivity = SelectedActivity,
				LinkedSubActivity = (currenQuantity != null ? currenQuantity.LinkedSubActivity : null)//Take the subactivity of the one above it, if possible
			};
			SelectedActivity.Quantities.Insert(newindex, newPropertyItemAssignment);

			UpdateGrid();
			dg_activity_quantities.Focus();
			// The selection is set after UpdateGrid so it points at the newly inserted row.
			dg_activity_quantities.SelectedIndex = newindex;
		}

		/// <summary>
		/// Recomputes quantities for the selected rows on a BackgroundWorker while a progress
		/// dialog is shown. The work only starts once IFC processing and object matching are
		/// complete and no other run is in progress, and the results are assigned back on
		/// completion.
		/// </summary>
		private void ModifyAssignedProperty(object sender, RoutedEventArgs e)
		{
			if (Variables.IsProcessing_IFC || !Variables.IFC_MatchingObjectsCompleted)
			{
				MessageBox.Show(Properties.Resources.Lanravio_is_still_processing_the_IFC_file_, Properties.Resources.Lanravio_is_processing, MessageBoxButton.OK, MessageBoxImage.Asterisk);
				return;
			}
			// isprocessinqtties blocks a second run until RunWorkerCompleted clears it, but that
			// case shows the same "no item selected" message.
			if (isprocessinqtties || dg_activity_quantities.SelectedItems.Count == 0)
			{
				MessageBox.Show(Properties.Resources.Qtty_No_item_selected_Text_1, Properties.Resources.Qtty_No_item_selected_Cap, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			isprocessinqtties = true;

			DialogoProgreso dp2 = new DialogoProgreso(Properties.Resources.Processing, Properties.Resources.Computing_dependences, false) { ReportaProgreso = false };

			List<BimObject> objects = new List<BimObject>();
			List<CPropertyItem> propertiesMain = new List<CPropertyItem>();
			List<PropertyItemAssignment> currenQuantities = new List<PropertyItemAssignment>();
			List<int> dg_qtties_Selected_Indexes = new List<int>();
			dg_activity_quantities.UpdateLayout();
			for (int t = 0; t < dg_activity_quantities.SelectedItems.Count; t++)
			{
				int selInd = dg_activity_quantities.Items.IndexOf(dg_activity_quantities.SelectedItems[t]);
				if (selInd >= 0)
				{
					dg_qtties_Selected_Indexes.Add(selInd);
					currenQuantities.Add(dg_activity_quantities.SelectedItems[t] as PropertyItemAssignment);
				}
			}
			// Rows with no entity, or marked broken or lost, are dropped, though their grid
			// indices stay in dg_qtties_Selected_Indexes for reselection.
			currenQuantities = currenQuantities.Where(x => x is not null && x.PropertyItem is not null && x.PropertyItem.Entity is not null && !x.IsBroken && !x.IsLost).ToList();

			BackgroundWorker bw = new BackgroundWorker() { WorkerReportsProgress = true };

			bw.ProgressChanged += (isender, ie) =>
			{
				dp2.ReportarProgreso(ie.ProgressPercentage);
				dp2.agragar_linea(ie.UserState.ToString());
			};

			bw.DoWork += (isender, ie) =>
			{
				// An early return here still fires RunWorkerCompleted, which closes the dialog and
				// clears isprocessinqtties.
				if (project?.IFCModel is null || currenQuantities.Count == 0) return;

				for (int t = 0; t < currenQuantities.Count; t++)
				{
					// Progress is reported every fifth entity; with 12 quantities it reports at t
					// = 0, 5 and 10, giving 0%, 41% and 83%.
					if (t % 5 == 0)
					{
						Application.Current.Dispatcher.Invoke(new Action(delegate
						{
							bw.ReportProgress((int)(t * 100d / currenQuantities.Count), "Processing Entity: " + t.ToString("N0") + " of " + currenQuantities.Count.ToString("N0") + " selected entities; " + propertiesMain.Count.ToString("N0") + " properties processed");
						}), DispatcherPriority.Render);
					}
					PropertyItemAssignment param = currenQuantities[t];
					BimObject Obj = BimObject.SearchByEntity(BimObjects, param.PropertyItem.Entity);
					if (Obj is not null)
					{
						var modelname = project.IFCModels.First(x => x.Id == Obj.ModelId).Name;
						objects.Add(Obj);
						List<CPropertyItem> properties = new List<CPropertyItem>();
						// Each entity's quantities are loaded into a new list, so the count stored
						// in QuantityCount covers only that object.
						BIM_Objects_Panel.LoadQuantities(param.PropertyItem.Entity, properties, param.PropertyItem.EntityName, Obj.ModelId, modelname, param.PropertyItem.AssemblyCode, Obj);

						propertiesMain.AddRange(properties);
						Obj.QuantityCount = properties.Count();
					}
				}
			};

			bw.RunWorkerCompleted += (isender, ie) =>
			{
				dp2.Close();
				// Runs on the UI thread once the worker ends, applying all collected properties in
				// one call and then reselecting the previously selected rows.
				QuantityAssigned(propertiesMain, objects, false);
				ActualizaDGQTTIES(dg_qtties_Selected_Indexes);
				isprocessinqtties = false;
			};

			// The dialog is shown before the worker starts so that the first progress report has a
			// window to write to.
			dp2.SetOwner();
			dp2.Show();
			bw.RunWorkerAsync();
		}

		/// <summary>
		/// The menu handler allows a move only for a single selected assignment, and it takes the
		/// direction ("Up" or "Down") from the menu item's CommandParameter.
		/// </summary>
		private void MoveUpDown(object sender, RoutedEventArgs e)
		{
			if (dg_activity_quantities.SelectedItems.Count > 1)
			{
				e.Handled = true;
				return;
			}
			if (!(dg_activity_quantities.SelectedItem is PropertyItemAssignment))
			{
				e.Handled = true;
				return;
			}
			string command = (sender as MenuItem).CommandParameter.ToString();
			MoveUpDown(command);
		}

		private void MoveUpDown(string type)
		{
			if (dg_activity_quantities.SelectedItems.Count > 1) return;
			var sel = (dg_activity_quantities.SelectedItem as PropertyItemAssignment).PropertyItem;
			PropertyItemAssignment currenQuantity = new PropertyItemAssignment();
			currenQuantity = SelectedActivity.Quantities.FirstOrDefault(x => x.PropertyItem == sel);
			if (currenQuantity == null) return;
			int index = SelectedActivity.Quantities.IndexOf(currenQuantity);

			//Exit when trying to exceed limits
			if ((type == "Up" && index == 0) || (type == "Down" && index == dg_activity_quantities.Items.Count - 2)) return;

			//Ask for confirmation
			string label, msg;
			label = currenQuantity.PropertyItem.EntityLabel.ToString() != "" ? currenQuantity.PropertyItem.EntityLabel.ToString() + "-" : "";
			msg = Properties.Resources.Dialog_Move_Quantity_Text_1 + " [" + label + currenQuantity.Name + "]";
			msg += "\n" + Properties.Resources.Dialog_Move_Quantity_Text_2 + " [" + type + "]";
			msg += "\n" + Properties.Resources.Do_you_want_to_proceed;
			MessageBoxResult result = MessageBox.Show(msg, Properties.Resources.Dialog_Qtty_Move_Cap, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
			if (result == MessageBoxResult.Cancel || result == MessageBoxResult.No) return;

			//Doe the move operation
			int newIndex = type == "Up" ? index - 1 : index + 1;
			// The move swaps the item with its neighbour in place, so only two positions change.
			SelectedActivity.Quantities[index] = SelectedActivity.Quantities[newIndex];
			SelectedActivity.Quantities[newIndex] = currenQuantity;

			//Update UI
			UpdateGrid();
			dg_activity_quantities.Focus();
			dg_activity_quantities.SelectedIndex = newIndex;
		}

		private void OrderBy(object sender, RoutedEventArgs e)
		{
			string command = (sender as MenuItem).CommandParameter.ToString();
			OrderBy(command);
		}

		/// <summary>
		/// Sorts the quantities by entity label or by sub-activity index after a warning dialog in
		/// which only No cancels. LINQ OrderBy is stable, so rows with equal keys keep their
		/// current order.
		/// </summary>
		private void OrderBy(string command)
		{
			//Info message
			string msg = Properties.Resources.Qtty_Order_by_Text;
			if (command == "Label") msg += "\n\t• " + Properties.Resources.Qtty_Entity_Label;
			else if (command == "Index") msg += "\n\t• " + Properties.Resources.Qtty_Assigned_SubActivity_Index;
			msg += "\n\n" + Properties.Resources.Do_you_want_to_proceed;
			MessageBoxResult result = MessageBox.Show(msg, Properties.Resources.Qtty_Order_by_Cap, MessageBoxButton.YesNo, MessageBoxImage.Warning);
			if (result == MessageBoxResult.No) return;

			//Order operation
			var list = new ObservableCollection<PropertyItemAssignment>();
			if (command == "Label") list = new ObservableCollection<PropertyItemAssignment>(SelectedActivity.Quantities.OrderBy(x => x.PropertyItem.EntityLabel).ToObservableCollection());
			else if (command == "Index") list = new ObservableCollection<PropertyItemAssignment>(SelectedActivity.Quantities.OrderBy(x => SelectedActivity.GetSubActIndex(x.LinkedSubActivity)).ToObservableCollection());

			//Assign new list to activity and update grid
			SelectedActivity.Quantities = list;
			UpdateGrid();
			dg_activity_quantities.Focus();
			Lista_dg_Items.Clear();
			foreach (var qtty in SelectedActivity.Quantities)
				Lista_dg_Items.Add(qtty.PropertyItem.Entity);
			dg_activity_quantities.SelectedIndex = 0;
			if (dg_activity_quantities.SelectedItem != null) dg_activity_quantities.ScrollIntoView(dg_activity_quantities.SelectedItem);
		}

		/// <summary>
		/// Selects every grid row and rebuilds EntitySelection from the selected assignments;
		/// ModelLocked is held only while the grid performs the selection.
		/// </summary>
		private void SelectAll(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
			ModelLocked = true;

			dg_activity_quantities.SelectAll();

			ModelLocked = false;

			if (EntitySelection == null) EntitySelection = new List<IPersistEntity>();
			EntitySelection.Clear();
			foreach (var item in dg_activity_quantities.SelectedItems.OfType<PropertyItemAssignment>())
			{
				var finalitem = item.PropertyItem.Entity;
				EntitySelection.Add(finalitem);
			}

			Actualiza_Rojos_Naranjas(this);

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
		}

		private void UnSelectAll(object sender, RoutedEventArgs e)
		{
			UnSelectAll();
		}
		public void UnSelectAll()
		{
			// When EntitySelection was never created, the grid selection is left as it is.
			if (EntitySelection == null) return;
			dg_activity_quantities.SelectedItems.Clear();
			EntitySelection.Clear();
			Actualiza_Rojos_Naranjas(this);
		}

		/// <summary>
		/// Selects the rows whose executed percentage is above 99.99, so a value such as 99.995
		/// counts as fully executed. It mirrors those rows into EntitySelection and scrolls to the
		/// first selected row.
		/// </summary>
		private void SelectExecuted(object sender, RoutedEventArgs e)
		{
			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
			ModelLocked = true;

			dg_activity_quantities.UnselectAll();

			if (EntitySelection == null) EntitySelection = new List<IPersistEntity>();
			EntitySelection.Clear();
			foreach (var item in dg_activity_quantities.Items.OfType<PropertyItemAssignment>().Where(x => x.TpcExecuted > 99.99))
			{
				dg_activity_quantities.SelectedItems.Add(item);
				var finalitem = item.PropertyItem.Entity;
				EntitySelection.Add(finalitem);
			}

			ModelLocked = false;
			dg_activity_quantities.UpdateLayout();
			if (dg_activity_quantities.SelectedItem != null) dg_activity_quantities.ScrollIntoView(dg_activity_quantities.SelectedItem);

			Actualiza_Rojos_Naranjas(this);

			System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
		}
	}
}
