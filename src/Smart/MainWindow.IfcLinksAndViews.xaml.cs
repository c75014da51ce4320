using Xbim.Ifc4.MeasureResource;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lanravio.Properties;
using Properties = Lanravio.Properties;
using Smart.Objetos;
using Smart.Paneles;
using Syncfusion.Windows.Controls.Grid;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Security.Cryptography.X509Certificates;
using System.Security.RightsManagement;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Visibility = System.Windows.Visibility;

namespace Smart
{
  /// <summary>
  /// Lógica de interacción para MainWindow.xaml
  /// </summary>
  public partial class MainWindow
  {
    /// <summary>
    /// Rebuilds the link state of every activity quantity against one model and returns the
    /// quantities that could not be matched. With Remove set, quantities of that model are only
    /// marked lost. BimObjects and GlobalIdBimObject must both be non-null for the element check
    /// and the monetary update to run; otherwise only flags and dates are refreshed.
    /// </summary>
    public List<PropertyItemAssignment> UpdateIFCLinks(IFCModel iFCModel, bool Remove = false, BackgroundWorker bw = null, List<BimObject> BimObjects = null, Dictionary<string, BimObject> GlobalIdBimObject = null)
    {
      var cpiList = new List<CPropertyItem>();
      // Gets a list of all quantities that are assigned to
      var errorList = new List<PropertyItemAssignment>();
      // Key is the element GlobalId joined to the model Id with "-", e.g.
      // "2O2Fr$t4X7Zf8NOew3FLOH-7". It has to match the key format of GlobalIdBimObject, or every
      // element falls through to lost or broken.
      Dictionary<String,List<PropertyItemAssignment>> ElementQuantities = new Dictionary<string, List<PropertyItemAssignment>>();
      // Tasks queued by an earlier call are dropped here, so only tasks started by this call
      // remain in the list.
      ListtasksLink.Clear();
      Variables.IFC_MatchingObjectsCompleted = false;
      pl_bim.Update_IsProcessing_Text(0);
      for (var i = 0; i < Proyect.AllActivites.Count; i++)
      {
        // Percent of activities processed. With 200 activities, i = 50 reports 25.
        bw?.ReportProgress((int) (i * 100.0 / Proyect.AllActivites.Count), Properties.Resources.Updating_activity + " " + Proyect.AllActivites[i].Id);
        for (var j = 0; j < Proyect.AllActivites[i].Quantities.Count; j++)
        {
          var quantity = Proyect.AllActivites[i].Quantities[j]; // Todas las cantidades de la actividad
          // Checked before the enabled and source filters, so on removal every quantity of this
          // model is flagged lost, even one that would be skipped below.
          if (Remove && iFCModel.Id == quantity.PropertyItem.ModelId)
          {
            quantity.IsLost = true;
            continue;
          }
          // Enabled property items are not relinked and keep their previous flags.
          if (quantity.PropertyItem.IsEnabled)
            continue;
          // Quantities with no source model, or taken from the federated model, have no single
          // file to resolve against.
          if (quantity.FromModel == null || quantity.FromModel == "Federated")
            continue;
          String ModelId = null;
          if (quantity.FromModel != null)
          {

            // The match is by model name, so two loaded models with the same Name resolve to
            // the first one.
            if (Proyect.IFCModels.Any(x => x.Name == quantity.FromModel))
              ModelId = Proyect.IFCModels.FirstOrDefault(x => x.Name == quantity.FromModel).Id;
          }
          quantity.DisplayActivity = Proyect.AllActivites[i];
          // Flags are reset before validation so that results left from an earlier run do not
          // carry over.
          quantity.IsBroken = false; //Note that is not broken
          quantity.IsChanged = false;
          quantity.IsLost = false;
          // Only quantities with both an element id and a resolved model join the element check.
          // The others are judged only by the ModelId test below.
          if (quantity.GlobalId != null && ModelId != null)
          {

            // Several quantities can point at the same element, so each key holds a list.
            if (!ElementQuantities.ContainsKey(quantity.GlobalId + "-" + ModelId))
            {
              ElementQuantities.Add(quantity.GlobalId + "-" + ModelId, new List<PropertyItemAssignment>());
            }
            ElementQuantities[quantity.GlobalId + "-" + ModelId].Add(quantity);
          }


          // A quantity whose source file is no longer loaded cannot be recovered, unless the model
          // being linked is new.
          if (ModelId == null && !iFCModel.IsNew)
          {
            quantity.IsLost = true; //el archivo ifc, y por lo tanto los gids se han cambiado. Ya no es posible recuperar la asignacion
            errorList.Add(quantity); // Se anadem a la lista
          }
          else if (quantity.IsZero || quantity.IsUnity)
          {
            quantity.IsLost = false; //Esta quantity no estaba asignada. No esta "perdida"
            if (errorList.Contains(quantity))
              errorList.Remove(quantity); // Se quita de la lista
          }

        } // for quantities
      } // for activities

      if (BimObjects != null && GlobalIdBimObject != null)
      {
        var c = 0;
        // The bar restarts at 0 for this second phase.
        bw?.ReportProgress(0, "Validating the integrity of assigned properties (" + ElementQuantities.Count.ToString("N0") + " elements).");
        foreach (var kvp in ElementQuantities)
        {
          ++c;
          // Progress is reported only every 25 elements to limit the cost of cross-thread reports.
          if (c % 25 == 0)
            bw?.ReportProgress((int)(c * 100.0 / ElementQuantities.Count));
          if (GlobalIdBimObject.ContainsKey(kvp.Key))
          {
            var obj = GlobalIdBimObject[kvp.Key];
            foreach (var pia in kvp.Value)
            {
              pia.PropertyItem.AssemblyCode = obj.AssemblyCode_Con_Marca;
              pia.PropertyItem.Entity = obj.xBimModelView.Entity;
              pl_bim.Add_Assigned_Entity(pia.PropertyItem);  //Usado para Update de Entidades en GA3D
            }
            continue;
          }


          // The element is gone. A quantity of the model being linked is lost and returned; a
          // quantity of another model is only marked broken and is not returned.
          foreach (var pia in kvp.Value)
          {
            if (pia.PropertyItem.ModelId == iFCModel.Id)
            {
              pia.IsLost = true;
              errorList.Add(pia);
            }
            else pia.IsBroken = true;
          }
        }
      }
      var update = false;
      // A federated model asks about every non-embedded model. One stale model is enough to
      // trigger the prompt.
      if (iFCModel.IsFederated)
      {
        foreach (var model in Proyect.IFCModels.Where(x => !x.Embedded))
        {
          // A model never stamped falls back to its file date. Since it has no LastUpdateDate it
          // counts as updated anyway.
          var ServerDate = model.LastUpdateDate.HasValue ? (DateTime)model.LastUpdateDate : model.LastUpdateFile;
          var FileDate = model.LastUpdateFile;
          if (!model.Embedded) if (!model.LastUpdateDate.HasValue || ServerDate < FileDate)
              update = true;
          // The stamp is set after the comparison, so the next call compares against now.
          model.LastUpdateDate = DateTime.Now;
        }
      }
      else
      {
        DateTime ServerDate, FileDate;
        // For BimServer REST links, the local file date is compared against the server date, the
        // reverse of the file-linked case.
        if (iFCModel.LinkType != IFCModel.LinkTypes.BimServerRest)
        {
          ServerDate = iFCModel.LastUpdateDate.HasValue ? (DateTime)iFCModel.LastUpdateDate : iFCModel.LastUpdateFile;
          FileDate = iFCModel.LastUpdateFile;
        }
        else
        {
          ServerDate = iFCModel.LastUpdateFile;
          FileDate = iFCModel.ServerUpdateDate.HasValue ? (DateTime)iFCModel.ServerUpdateDate : iFCModel.LastUpdateFile;
        }
        // New and embedded models never raise the prompt.
        if (!iFCModel.IsNew && !iFCModel.Embedded) if (!iFCModel.LastUpdateDate.HasValue || ServerDate < FileDate)
            update = true;
      }

      // Stamped even when no prompt is shown, so an unchanged file does not prompt on the next
      // run.
      iFCModel.LastUpdateDate = DateTime.Now;

      // Stays No when no update was detected, which skips the monetary recalculation below.
      var result = MessageBoxResult.No;
      // This method can run on a BackgroundWorker thread, so the dialog is shown through the UI
      // dispatcher, and Invoke blocks until the user answers.
      if (update)
        Application.Current.Dispatcher.Invoke(() =>
          {
            result = MessageBox.Show(
              Properties.Resources.ThecurrentIfcmodelHasbeenupdated + " " + iFCModel.LastUpdateFile,
              Properties.Resources.ModelUpdate, MessageBoxButton.YesNo, MessageBoxImage.Question);
          }
          , DispatcherPriority.Render);
      // On Yes, the element areas are added to the matching "Info"/"EndUse" output totals of this
      // model, one task per surviving element. The tasks share the output items, so each adds
      // under outputLock, and they are tracked in ListtasksLink.
      var outputLock = new object();
      if (result == MessageBoxResult.Yes && BimObjects != null && GlobalIdBimObject != null)
      {
        foreach (var kvp in ElementQuantities)
        {
          if (GlobalIdBimObject.ContainsKey(kvp.Key))
          {

            var task = new Task(() =>
            {
              lock (outputLock)
              {
              BimObject obj = GlobalIdBimObject[kvp.Key];
              // Unlike the two lookups below, this one does not require an empty AssemblyCode.
              if (Proyect.Output.Any(x => x.PropertyItem.PropertySetName == "Info" && x.PropertyItem.Name == "EndUse" && x.PropertyItem.Value.ToString() == "Boundary elements" && x.PropertyItem.ModelId == iFCModel.Id))
              { PropertyItemAssignment pia = Proyect.Output.FirstOrDefault(x => x.PropertyItem.PropertySetName == "Info" && x.PropertyItem.Name == "EndUse" && x.PropertyItem.Value.ToString() == "Boundary elements" && x.PropertyItem.ModelId == iFCModel.Id); pia.PropertyItem.DoubleValue = (IfcMonetaryMeasure)pia.PropertyItem.DoubleValue + (IfcMonetaryMeasure)obj.Area; }

              if (Proyect.Output.Any(x => x.PropertyItem.AssemblyCode == "" && x.PropertyItem.PropertySetName == "Info" && x.PropertyItem.Name == "EndUse" && x.PropertyItem.Value.ToString() == "Structural elements" && x.PropertyItem.ModelId == iFCModel.Id))
              { PropertyItemAssignment pia = Proyect.Output.FirstOrDefault(x => x.PropertyItem.AssemblyCode == "" && x.PropertyItem.PropertySetName == "Info" && x.PropertyItem.Name == "EndUse" && x.PropertyItem.Value.ToString() == "Structural elements" && x.PropertyItem.ModelId == iFCModel.Id); pia.PropertyItem.DoubleValue = (IfcMonetaryMeasure)pia.PropertyItem.DoubleValue + (IfcMonetaryMeasure)obj.Area; }
              if (Proyect.Output.Any(x => x.PropertyItem.AssemblyCode == "" && x.PropertyItem.PropertySetName == "Info" && x.PropertyItem.Name == "EndUse" && x.PropertyItem.Value.ToString() == "Non structural elements" && x.PropertyItem.ModelId == iFCModel.Id))
              { PropertyItemAssignment pia = Proyect.Output.FirstOrDefault(x => x.PropertyItem.AssemblyCode == "" && x.PropertyItem.PropertySetName == "Info" && x.PropertyItem.Name == "EndUse" && x.PropertyItem.Value.ToString() == "Non structural elements" && x.PropertyItem.ModelId == iFCModel.Id); pia.PropertyItem.DoubleValue = (IfcMonetaryMeasure)pia.PropertyItem.DoubleValue + (IfcMonetaryMeasure)obj.Area; }

              }
            });
            ListtasksLink.Add(task);
            task.Start();
          }
        }
      }
      iFCModel.UpdateDates();
      // Output is saved on a separate task and is not awaited. The returned list can be used
      // before the save finishes.
      var task1 = new Task(SaveOutput);
      task1.Start();


      // The warning is raised only after the dates are refreshed and the save has started.
      if (update)
        Application.Current.Dispatcher.Invoke(() =>
        {
          WarningHandling(iFCModel.IsNew);
        }
        , DispatcherPriority.Render);

      return errorList;
    }

    /// <summary>
    /// Runs on its own task: once the element-area tasks of UpdateIFCLinks have ended, the
    /// project is marked as changed so the relinked quantities and model dates are saved with it,
    /// and the matching ends: the BIM view leaves its processing state.
    /// </summary>
    private void SaveOutput()
    {
      Task.WaitAll(ListtasksLink.ToArray());
      Variables.IsNeededToSaveProject = true;
      Variables.IFC_MatchingObjectsCompleted = true;
      pl_bim.Update_IsProcessing_Text(1);
    }

    /// <summary>
    /// Raised when a linked model's file changed: quantities taken from an existing model may have
    /// changed, so the baseline no longer matches them.
    /// </summary>
    private void WarningHandling(bool isNew)
    {
      if (!isNew && Proyect.BaseLines.Count > 0)
        MessageBox.Show(Lanravio.Properties.Resources.The_visual_control_results_may_not_be_reliable_ + "\n" + Lanravio.Properties.Resources.Go_to_the_Control_panel_and_update_the_baseline_,
          Lanravio.Properties.Resources.Not_Updated_Baseline_, MessageBoxButton.OK, MessageBoxImage.Exclamation);
    }

    /// <summary>
    /// Rebinding to null first makes the combo reload the phase names even if the sequence instance
    /// is unchanged.
    /// </summary>
    public void ValidateModels()
    {
      if (Proyect.IFCModel != null)
        pl_BIMObjects.textBoxcurrentmodel.Text = Proyect.IFCModel.Name;
      cb_phase.ItemsSource = null;
      cb_phase.ItemsSource = Proyect.Phases.Select(x => x.Name);
    }


    /// <summary>
    /// Evento que se produce al pulsar el boton de añadir actividad
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MenuItem_Add_Click(object sender, RoutedEventArgs e)
    {
      // Editing the activity tree is blocked during background processing or a 4D playback. The
      // message names the 4D case when it applies.
      if (Variables.Processing || Variables.IFC_Play4D)
      {

        SystemSounds.Asterisk.Play();
        string a = Properties.Resources.Lanravio_is_processing;
        if (Variables.IFC_Play4D) a += " a 4D Simulation.";
        MessageBox.Show(a,
        Properties.Resources.Processing, MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }
      Tr_activities2.MenuItem_Add_Click(sender, e);
    }

    /// <summary>
    /// Evento que se produce al pulsar el boton de Insert activity
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MenuItem_Insert_Click(object sender, RoutedEventArgs e)
    {
      if (Variables.Processing || Variables.IFC_Play4D)
      {

        SystemSounds.Asterisk.Play();
        string a = Properties.Resources.Lanravio_is_processing;
        if (Variables.IFC_Play4D) a += " a 4D Simulation.";
        MessageBox.Show(a,
        Properties.Resources.Processing, MessageBoxButton.OK,
          MessageBoxImage.Warning);
        return;
      }
      Tr_activities2.MenuItem_Insert_After_Click(sender, e);
    }

    /// <summary>
    /// Evento que se produce al presionar el boton de añadir subactividad
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MenuItem_Insert_Level_Click(object sender, RoutedEventArgs e)
    {
      if (Variables.Processing || Variables.IFC_Play4D)
      {

        SystemSounds.Asterisk.Play();
        string a = Properties.Resources.Lanravio_is_processing;
        if (Variables.IFC_Play4D) a += " a 4D Simulation.";
        MessageBox.Show(a,
        Properties.Resources.Processing, MessageBoxButton.OK,
          MessageBoxImage.Warning);
        return;
      }

      Tr_activities2.MenuItem_Insert_Level_Click(sender, e);
    }

    /// <summary>
    /// Selecciona en el panel de recursos del proyecto el recurso de la fila pulsada
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Dg_resources_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Mirrors the histogram row selection into the project resource tree.
      if (dg_resources.SelectedItem == null)
        return;
      // IsFromPanel is set while the tree drives this grid, which stops the selection from echoing
      // back.
      if (IsFromPanel) return;
      if (pn_project_resources.treeGrid.InternalGrid == null)
        return;
      var res = ((ResourceHist)dg_resources.SelectedItem).Resource;
      pn_project_resources.treeGrid.SelectedNodes.Clear();

      var item = pn_project_resources.treeGrid.InternalGrid.Nodes.FirstOrDefault(x => ((Resource)x.Item).ID == res.ID);
      if (item != null)
      {

        pn_project_resources.treeGrid.InternalGrid.SelectedNodes.Add(item);

      }

      // Called even when no node matched, with a null item.
      pn_project_resources.UpdateDetails(item);

    }



    /// <summary>
    /// Se encarga de seleccionar fila en informe histograma un determinado recurso
    /// </summary>
    public void SeleccionaRecurso_Histograma_dG(Resource res)
    {
      IsFromPanel = true;
      var item = -1;
      for (var i = 0; i < dg_resources.Items.Count; i++)
        if (((ResourceHist)dg_resources.Items[i]).Resource.ID == res.ID)
        {
          item = i;
          break;
        }
      dg_resources.SelectedIndex = item;
      IsFromPanel = false;

    }
    /// <summary>
    /// Same as the histogram sync, but driven by the unit price grid. It also scrolls the tree by
    /// hand.
    /// </summary>
    private void PUnitario_SelectionChanged(Resource res)
    {
      if (pl_resources.dg_resources.SelectedItem == null)
        return;
      if (IsFromPanel) return;
      if (pn_project_resources.treeGrid.InternalGrid == null)
        return;
      pn_project_resources.treeGrid.SelectedNodes.Clear();

      var item = pn_project_resources.treeGrid.InternalGrid.Nodes.FirstOrDefault(x => ((Resource)x.Item).ID == res.ID);
      if (item != null)
      {
        var ItemIndex = pn_project_resources.treeGrid.InternalGrid.Nodes.IndexOf(item);

        // Solución temporal UI Syncfusion
        var maxScrollBar = pn_project_resources.treeGrid.InternalGrid.VScrollBar.Maximum;
        var minScrollBar = pn_project_resources.treeGrid.InternalGrid.VScrollBar.Minimum;
        double scrollBarRange = pn_project_resources.treeGrid.InternalGrid.Nodes.Count();


        pn_project_resources.treeGrid.InternalGrid.SelectedNodes.Add(item);
        // The node position is mapped linearly onto the scroll range, one row above the item. With
        // a range of 0 to 1000, 100 nodes and index 11, the value is 100.
        var scrollValue = minScrollBar + (maxScrollBar - minScrollBar) / scrollBarRange * (ItemIndex - 1);
        pn_project_resources.treeGrid.InternalGrid.VScrollBar.Value = scrollValue;
      }

      pn_project_resources.UpdateDetails(item);

    }
    /// <summary>
    /// Unit price grid counterpart of SeleccionaRecurso_Histograma_dG, with the same -1 and
    /// IsFromPanel rules.
    /// </summary>
    public void SeleccionaRecurso_PUnitario(Resource res)
    {
      IsFromPanel = true;
      var item = -1;
      for (var i = 0; i < pl_resources.dg_resources.Items.Count; i++)
        if (((ActivityResource)pl_resources.dg_resources.Items[i]).Resource.ID == res.ID)
        {
          item = i;
          break;
        }
      pl_resources.dg_resources.SelectedIndex = item;
      IsFromPanel = false;

    }



    /// <summary>
    /// Se encarga de actualizar las dimensions de la caja en el diagrama de flujo de trabajo
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void WBSBoxSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      // lockUpdate blocks redraws while the sliders are set in code, and the null check skips the
      // events raised while the window loads.
      if (pn_WBS2 != null && !lockUpdate)
      {
        Variables.WBS_BoxWidth = sl_WBSBoxWidth.Value;
        Variables.WBS_BoxHeigth = sl_WBSBoxHeight.Value;
        Variables.WBS_BoxMarging = sl_WBSBoxMargin.Value;
        pn_WBS2.Update(false);
      }

    }

    /// <summary>
    /// Evento que se produce al soltar el slider en el cual se controla la ventana del panel grafico
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Histogram_DragCompleted(object sender, DragCompletedEventArgs e)
    {
      // Orange marks a splitter that has collapsed the histogram panel, so the user can find it
      // again.
      gs_histogram.Background = pn_Histograms.ActualHeight <= 0 ? Brushes.Orange : Brushes.White;
    }
    /// <summary>
    /// Evento al presionar el boton inicio del proyecto 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GoToProjectStart(Object sender, RoutedEventArgs e)
    {
      // A null sender is a call from code, which is allowed while processing. Only user clicks are
      // refused, and any 4D playback refuses both.
      if ((Variables.Processing && sender != null) || Variables.IFC_Play4D)
      {

        SystemSounds.Asterisk.Play();
        string a = Properties.Resources.Lanravio_is_processing;
        if (Variables.IFC_Play4D) a += " a 4D Simulation.";
        MessageBox.Show(a,
        Properties.Resources.Processing, MessageBoxButton.OK,
          MessageBoxImage.Warning);
        return;
      }
      // The Gantt returns the scroll position it reached, and the LOB view follows that position
      // so both views stay aligned.
      double pos = pn_gantt.GoToProjectStart();
      pn_lob.GoTo(pos, false);
      pn_calendar.GoToDate(Proyect.ProjectStart);
    }


    /// <summary>
    /// Evento al presionar el boton de final de proyecto
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GoToProjectFinish(Object sender, RoutedEventArgs e)
    {
      if (Variables.Processing || Variables.IFC_Play4D)
      {
        SystemSounds.Asterisk.Play();
        string a = Properties.Resources.Lanravio_is_processing;
        if (Variables.IFC_Play4D) a += " a 4D Simulation.";
        MessageBox.Show(a,
        Properties.Resources.Processing, MessageBoxButton.OK,
          MessageBoxImage.Warning);
        return;
      }
      double pos = pn_gantt.GoToProjectFinish();
      pn_lob.GoTo(pos, false);
      pn_calendar.GoToDate(Proyect.ProjectFinish);
    }

    /// <summary>
    /// Evento al presionar el boton de ir a actividad seleccionada
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GoToSelectedActivity(Object sender, RoutedEventArgs e)
    {
      if (Variables.Processing || Variables.IFC_Play4D)
      {
        SystemSounds.Asterisk.Play();
        string a = Properties.Resources.Lanravio_is_processing;
        if (Variables.IFC_Play4D) a += " a 4D Simulation.";
        MessageBox.Show(a,
        Properties.Resources.Processing, MessageBoxButton.OK,
          MessageBoxImage.Warning);
        return;
      }
      double pos = pn_gantt.GoToSelectedActivity();
      pn_lob.GoTo(pos, false);
      // Assumes the calendar has a selected activity.
      pn_calendar.GoToDate(pn_calendar.SelectedActivity.StartDate);
      pn_graph.GoToSelectedActivity();
      pn_WBS2.GoToSelectedActivity();
    }
    /// <summary>
    /// Desplaza el gantt y el panel LOB hasta la fecha indicada.
    /// </summary>
    /// <param name="date">Fecha objetivo</param>
    /// <param name="showArrow">Indica si se muestra la flecha</param>
    private void GoToDate(DateTime date, bool showArrow)
    {
      // Returns silently, with no sound or message, unlike the button handlers.
      if (Smart.Objetos.Variables.Processing)
        return;
      double pos = pn_gantt.GoToDate(date, showArrow);
      pn_lob.GoTo(pos, showArrow);
    }

    /// <summary>
    /// Evento al presionar el boton Ifccapture_image en el ribbon de Visual3D.
    /// </summary>
    private void IFCCapture_Image(object sender, RoutedEventArgs e)
    {
      if (Smart.Objetos.Variables.Processing)
      {
            SystemSounds.Asterisk.Play();
            return;
      }
      pl_bim.IFCCapture_Image();
     
    }

    /// <summary>
    /// Handles the Checked event of the cb_Compute_Overconsuption control.
    /// </summary>
    private void Compute_ResourceOverconsuption(Object sender, RoutedEventArgs e)
    {
      // Turning computation off also disables and clears the matching display option, and the
      // Gantt refreshes through its click handler.
      Variables.ComputeOverConsumption = cb_Compute_Overconsuption.IsChecked.GetValueOrDefault();
      if (pn_gantt != null && Proyect != null)
      {
        Proyect.UpdateResourceConsumption(false);
        pn_gantt.Actualizar_panel();
        Tr_activities2.treeGrid.InternalGrid.InvalidateCells();
        cb_Show_Overconsuption.IsEnabled = Variables.ComputeOverConsumption;
        cb_Show_Overconsuption.IsChecked = Variables.ComputeOverConsumption;
        cb_Show_Overconsuption_Click(null, null);
        pn_gantt.dg_reasignar_actividad.UpdateGrid();
      }
      if (pn_Histograms != null && Proyect != null)
        pn_Histograms.UpdatePanel();
    }

    /// <summary>
    /// Handles the Checked event of the cb_Show_Base_Line control.
    /// Muestra/oculta la Linea BaseLine existente.
    /// </summary>
    private void ShowBaseLine_Checked(Object sender, RoutedEventArgs e)
    {



      // Checked events fire while XAML loads, before the panels exist.
      if (pn_gantt == null) return;
      Variables.Gantt_Show_BaseLine = cb_Show_BaseLine.IsChecked.GetValueOrDefault();

      // Showing a baseline needs at least one baseline, so the box is reverted and a warning is
      // shown.
      if (Variables.Gantt_Show_BaseLine && Proyect.BaseLines.Count == 0)
      {
        cb_Show_BaseLine.IsChecked = false;
        Variables.Gantt_Show_BaseLine = false;
        MessageBox.Show(Properties.Resources.No_Baseline_defined, Properties.Resources.No_Baseline_defined, MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      if (cb_base_line.SelectedValue == null && Proyect.BaseLines.Count > 0)
        cb_base_line.SelectedValue = Proyect.BaseLines.First();

      if (Variables.Gantt_Show_BaseLine)
      {
        if (BaseLine == null)
        { //if is null try to select the first basline
          // The selection handler is expected to set BaseLine and call this method again. The
          // return prevents drawing with null.
          BaseLine_SelectionChanged(null, null);//the will reinvoke this function
          return;
        }
        pn_gantt.ShowBaseLine(BaseLine);
      }
      else
        pn_gantt.HiddeBaseLine();
    }



    /// <summary>
    /// Handles the Checked event of the CB_Show_Voidexecuted control.
    /// Se encarga de cambiar visibilidad en graficos de las actividades que no han completado todos sus insumos asignados.
    /// </summary>
    private void ShowExecutedActivities(Object sender, RoutedEventArgs e)
    {
      //se modifico la propiedad Gantt_Show_ActivityProgres
      Variables.Gantt_Show_ActivityProgres = cb_Show_Voidexecuted.IsChecked.GetValueOrDefault();
      if (pn_graph != null)
      {
        pn_lob.UpdatePanel();
        pn_graph.UpdateAllActivities();
        pn_gantt.Actualizar_panel();
        pn_WBS2.Update(false);
        pn_calendar.UpdateActivity();
      }
    }

    /// <summary>
    /// Handles the Checked event of the cb_Show_Resource_Overconsumption control.
    /// actualizar visibilidad de actividadaes en gantt que presenten sobreconsumo de recursos
    /// </summary>
    private void cb_Show_Overconsuption_Click(Object sender, RoutedEventArgs e)
    {
      Variables.Gantt_Show_Overconsumption = cb_Show_Overconsuption.IsChecked.GetValueOrDefault();
      UpdateProjectVisuals(null, null);
    }

    /// <summary>
    /// Handles the CLick event of the cb_Show_ActivityName control.
    /// Actualizar etiquetas de gantt
    /// </summary>
    private void cb_Show_ActivityName_Click(Object sender, RoutedEventArgs e)
    {
      // Throws if the checkbox is ever in the indeterminate state.
      Variables.Gantt_Show_ActivityName = cb_Show_ActivityName.IsChecked.Value ? true : false;
      pn_gantt.Actualizar_panel();
    }


    /// <summary>
    /// Actualiza los indicadores visuales en los diferentes paneles del proyecto
    /// </summary>
    private void UpdateProjectVisuals(Object sender, RoutedEventArgs e)
    {
      // Deadline and look-ahead changes only touch their own overlays and skip the full recompute
      // below.
      if (sender == cb_Show_Deadline)
      {
        //se actualizo la propiedad Gantt_Show_DeadLine
        Variables.Gantt_Show_DeadLine = cb_Show_Deadline.IsChecked.GetValueOrDefault();
        pn_gantt.UpdateDeadLine();
        pn_lob.UpdateDeadLine();
        return;
      }
      if (sender == cb_LookAhead)
      {
        //se actualizo la propiedad Gantt_Show_LookAhead
        Variables.Gantt_Show_LookAhead = cb_LookAhead.IsChecked.GetValueOrDefault();
        if (Proyect != null)
        {
          // Enabling look-ahead with no reference date defaults it to today.
          if (!Proyect.ProjectLookAhead.HasValue)
          {
            Proyect.ProjectLookAhead = DateTime.Today;
            dp_lookAhead.SelectedDate = DateTime.Today;
          }
        }
        dp_lookAhead.IsEnabled = Variables.Gantt_Show_LookAhead;
        pn_gantt.UpdateLookAhead();
        return;
      }
      // Event handlers fire during XAML load, before every checkbox exists.
      if (cb_Compute_Total_float == null || cb_Show_Relationships == null || cb_Show_Relationships == null ||
          cb_Show_Guidelines == null) return;
      //se actualizo la propiedad ComputeCriticalActivities
      Variables.ComputeCriticalActivities = cb_Compute_Critical_activities.IsChecked.GetValueOrDefault();
      Variables.ComputeOverConsumption = cb_Compute_Overconsuption.IsChecked.Value;

      // Total float and critical path highlighting depend on critical activity computation. They
      // are cleared and disabled when it is off.
      if (Variables.ComputeCriticalActivities)
      {
        cb_Compute_Total_float.IsEnabled = true;
        Variables.ComputeTotalFloat = cb_Compute_Total_float.IsChecked.GetValueOrDefault();
      }
      else
      {
        cb_Compute_Total_float.IsEnabled = false;
        cb_Compute_Total_float.IsChecked = false;
        Variables.ComputeTotalFloat = cb_Compute_Total_float.IsChecked.Value;
      }
      if (Variables.ComputeCriticalActivities)
      {
        cb_Highlight_CriticalActivities.IsEnabled = true;
        Variables.Gantt_Show_Highlight_Critical_Path = cb_Highlight_CriticalActivities.IsChecked.GetValueOrDefault();
      }
      else
      {
        cb_Highlight_CriticalActivities.IsEnabled = false;
        cb_Highlight_CriticalActivities.IsChecked = false;
      }

      //actualizar propiedades de visibilidad
      Variables.Gantt_Show_ShowRelationShips = cb_Show_Relationships.IsChecked.GetValueOrDefault();
      Variables.Gantt_Show_NonWorkingdays = cb_Show_Noneworkingdays.IsChecked.GetValueOrDefault();
      Variables.Gantt_Show_ShowGuidLines = cb_Show_Guidelines.IsChecked.GetValueOrDefault();
      Variables.Gantt_Show_Overconsumption = cb_Show_Overconsuption.IsChecked.GetValueOrDefault();

      if (pn_gantt != null && Proyect != null)
      {
        pn_gantt.Actualizar_panel();
        Tr_activities2.treeGrid.InternalGrid.InvalidateCells();
      }
    }

    /// <summary>
    /// Selecciona una nueva fecha de referncia para color look ahead
    /// </summary>
    private void LookAheadDateChanged(Object sender, SelectionChangedEventArgs e)
    {
      if (Proyect == null) return;
      Proyect.ProjectLookAhead = dp_lookAhead.SelectedDate;
      pn_gantt.UpdateLookAhead();
    }

    private void Change_SbA_Color(object sender, RoutedEventArgs e)
    {

      // Toggles between colouring by activity and by takt, and swaps the ribbon icon and label to
      // match.
      Variables.Show_SubAc_Color = !Variables.Show_SubAc_Color;
      BitmapImage Image1 = new BitmapImage();
      BitmapImage Image2 = new BitmapImage();
      Image1.BeginInit();
      Image1.UriSource = new Uri("/img/Color_Act.png", UriKind.RelativeOrAbsolute);
      Image1.EndInit();
      Image2.BeginInit();
      Image2.UriSource = new Uri("/img/Color_Sba.png", UriKind.RelativeOrAbsolute);
      Image2.EndInit();
      SbAColor.LargeImageSource = Variables.Show_SubAc_Color ? Image2 : Image1;
      SbAColor.Label = Variables.Show_SubAc_Color ? Properties.Resources.By_Takt : Properties.Resources.By_Activity;
      // The orange border marks a final activity whose colour now comes from its takt. Assumes
      // ActivitySelected is set.
      pn_properties.tb_color.BorderBrush = Variables.Show_SubAc_Color && ActivitySelected.IsFinal ? Brushes.Orange : Brushes.LightGray;
      pn_gantt.Actualizar_panel();
      pn_graph.UpdatePanel();
      pn_calendar.UpdateActivity();
    }
  }
}
