/*
 * A WPF dialog edits a project's polynomial formula: a list of monomials, each linked to chapter
 * resources through the resource's P_Group_Id. The constructor seeds five default monomials when
 * the formula is empty, binds the grids to the project's chapters and formula, and fills two combo
 * boxes with the distinct non-null monomial Ids. The edit handlers keep resource links in step
 * when a monomial is renamed or deleted, and they rebuild that Id list. Any change that makes the
 * coefficients stale paints the compute button orange, and a successful computation paints it
 * white. Computation needs every resource to match a monomial, drops monomials below a bound
 * share, and normalizes the rest to four-decimal coefficients that sum to one.
 */
using Smart.Objetos;
using Syncfusion.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Properties = Lanravio.Properties;

namespace Smart.Dialogos
{
  /// <summary>
  /// Lógica de interacción para Polynomial_Formulas.xaml
  /// </summary>
  public partial class Polynomial_Formulas : Window
  {
    //Variables generales
    private readonly Proyect Project;

    private Resource Sel_Chapter;

    //Crear listas de componentes
    public ObservableCollection<Polynomial_Monomial> P_Formula { get; set; }

    /// <summary>
    /// The list is replaced, not changed in place, so each rebuild must assign it again as
    /// ItemsSource to both combo boxes.
    /// </summary>
    private ObservableCollection<string> monomial_list = new ObservableCollection<string>();

    public Polynomial_Formulas(Proyect project)
    {
      InitializeComponent();
      DataContext = this;

      Project = project;
      Owner = Application.Current.MainWindow;

      // The defaults are seeded only for an empty formula, and the new collection is stored on the
      // project itself.
      if (Project.Polynomial_Formula.Count == 0)
      {
        Project.Polynomial_Formula = new ObservableCollection<Polynomial_Monomial>()
        {
          new Polynomial_Monomial() {Id=Properties.Resources.BoQ_Monomio_WF_Acronym,Initial=100,Coef=0m,Name=Properties.Resources.BoQ_Monomio_WF_Name },
          new Polynomial_Monomial() {Id=Properties.Resources.BoQ_Monomio_MC_Acronym,Initial=100,Coef=0m,Name=Properties.Resources.BoQ_Monomio_MC_Name },
          new Polynomial_Monomial() {Id=Properties.Resources.BoQ_Monomio_MT_Acronym,Initial=100,Coef=0m,Name=Properties.Resources.BoQ_Monomio_MT_Name }
          ,new Polynomial_Monomial() {Id=Properties.Resources.BoQ_Monomio_ST_Acronym,Initial=100,Coef=0m,Name=Properties.Resources.BoQ_Monomio_ST_Name }
          ,new Polynomial_Monomial() {Id=Properties.Resources.BoQ_Monomio_SI_Acronym,Initial=100,Coef=0m,Name=Properties.Resources.BoQ_Monomio_SI_Name }
        };
      }
      // P_Formula is the project's own collection instance, so grid edits and removals change the
      // project directly.
      P_Formula = Project.Polynomial_Formula;

      // Duplicate Ids collapse to one entry, and a monomial with a null Id is left out of the
      // choices.
      monomial_list = P_Formula.Select(x => x.Id).Distinct().Where(x => x != null).ToObservableCollection();

      dg_Chapters.ItemsSource = Project.Chapters;
      // Setting index 0 raises SelectionChanged, which fills the resources grid for the first
      // chapter.
      if (dg_Chapters.Items.Count > 0)
        dg_Chapters.SelectedIndex = 0;

      cb_Chapter_To_Resource.ItemsSource = monomial_list;

      dg_Formula.ItemsSource = P_Formula;

      cb_monomials.ItemsSource = monomial_list;
    }

    private void dg_Chapters_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      Sel_Chapter = (Resource)dg_Chapters.SelectedItem;
      int aux = dg_Chapters.SelectedIndex;
      // The resources grid is cleared first, so a chapter selection of -1 leaves it empty.
      dg_Resources.ItemsSource = null;
      if (aux < 0) return;
      dg_Resources.ItemsSource = Project.Chapters[aux].Resources;
    }

    /// <summary>
    /// Picking a monomial assigns it to every resource of the selected chapter, overwriting earlier
    /// links, and zeroes all coefficients because they no longer match.
    /// </summary>
    private void cb_Chapter_To_Resource_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      Sel_Chapter = (Resource)dg_Chapters.SelectedItem;
      int sel_capitulo = dg_Chapters.SelectedIndex;
      if (sel_capitulo < 0 || cb_Chapter_To_Resource.SelectedItem == null) return;
      string mon_Id = cb_Chapter_To_Resource.SelectedItem.ToString();

      foreach (var res in Project.Chapters[sel_capitulo].Resources)
      {
        res.P_Group_Id = mon_Id;
      }

      foreach (var mon in P_Formula)
      {
        mon.Coef = 0;
      }

      // Setting ItemsSource to null and back makes the grid read the changed resources again.
      dg_Resources.ItemsSource = null;
      dg_Resources.ItemsSource = Project.Chapters[sel_capitulo].Resources;
      bt_Compute.Background = System.Windows.Media.Brushes.Orange;
    }

    private void dg_Resources_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      var valor = dg_Resources.SelectedItem;
    }

    private void dg_Resources_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
      // Only an edit in the column at display index 1 marks the result as stale.
      if (e.Column.DisplayIndex == 1)
      {
        bt_Compute.Background = System.Windows.Media.Brushes.Orange;
      }
    }

    private void dg_Formula_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      MessageBoxResult result;
      DataGrid dataGridSenderElement;
      string Mon_Id;
      int aux;

      // On No the key is marked handled, so the grid does not act on Delete. On Yes every resource
      // linked to the Id is unlinked before the monomial is removed.
      if (e.Key == Key.Delete)
      {

        result = MessageBox.Show(Properties.Resources.BoQ_Monomio_Eliminar_Txt,
                          Properties.Resources.BoQ_Monomio_Eliminar_Cap,
                          MessageBoxButton.YesNo,
                          MessageBoxImage.Question);
        if (result == MessageBoxResult.No)
        {
          e.Handled = true;
          return;
        }

        dataGridSenderElement = sender as DataGrid;
        var selMon = dataGridSenderElement.SelectedItem as Polynomial_Monomial;
        if (selMon == null) return;
        Mon_Id = selMon.Id;

        foreach (var capitulo in Project.Chapters)
        {
          foreach (var recurso in capitulo.Resources)
          {
            if (recurso.P_Group_Id == Mon_Id) recurso.P_Group_Id = null;
          }
        }

        aux = dg_Chapters.SelectedIndex;
        dg_Resources.ItemsSource = null;
        if (aux >= 0) dg_Resources.ItemsSource = Project.Chapters[aux].Resources;

        // Only the first monomial with this Id is removed, but resources were unlinked for every
        // match.
        P_Formula.Remove(P_Formula.FirstOrDefault(x => x.Id == Mon_Id));

        monomial_list = P_Formula.Select(x => x.Id).Distinct().Where(x => x != null).ToObservableCollection();

        cb_Chapter_To_Resource.ItemsSource = monomial_list;

        cb_monomials.ItemsSource = monomial_list;
      }
    }

    private void bt_Compute_Click(object sender, RoutedEventArgs e)
    {
      decimal budget_BoQ;
      decimal bound;
      bool bol_monomial = false;
      string msg = "";
      int cont = 0;
      budget_BoQ = 0;
      // The bound is multiplied by the total budget to get the smallest amount a monomial may
      // keep.
      bound = (decimal)tb_bound.Value;

      //Error no todos los recursos tienen adsocionado Monomial
      foreach (var chap in Project.Chapters)
      {
        foreach (var res in chap.Resources)
        {
          // A resource fails when its P_Group_Id matches no monomial Id, including an unset link
          // unless some monomial has a null Id.
          if (P_Formula.FirstOrDefault(x => x.Id == res.P_Group_Id) == null)
          {
            bol_monomial = true;
            // Only the first 15 failures are listed, with names cut to 25 characters. cont keeps
            // counting so that the "and others" suffix is added when more than 15 fail.
            if (cont++ < 15) msg += "  • " + res.ID + "\t - " + res.Name.Substring(0, Math.Min(25, res.Name.Length)) + "\n";
          }
        }
      }

      if (bol_monomial == true)
      {
        msg = "The following resources don´t have Monomial Category:\n" + msg;
        if (cont > 15) msg += $"{Properties.Resources.Dialog_And_Others}";
        string txt = $"{Properties.Resources.BOQ_Report_Polynomial_Formula} {Properties.Resources.Error}";
        MessageBox.Show(msg, txt, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        return;
      }

      //ponemos a cero polinomio 
      foreach (var mon in P_Formula)
      {
        mon.Amount = 0;
        mon.Coef = 0;
      }


      decimal directCost;
      decimal indirectCost;
      decimal activityCost;
      decimal budgetPolynomial;
      decimal sumPolynomial;
      decimal discrepancy;

      //SET: Giving BoQ amounts to all monomials
      foreach (var activity in from auxActivity in Project.AllActivites where auxActivity.IsFinal == true select auxActivity)
      {
        directCost = new decimal(0);
        indirectCost = new decimal(0);
        activityCost = new decimal(0);

        //Calculation of direct reasorces
        foreach (var activityResource in from auxResource in activity.Resources where !(auxResource.Resource.ID.Contains("%")) select auxResource)
        {
          var res = activityResource.Resource;
          var mon = P_Formula.FirstOrDefault(x => x.Id == res.P_Group_Id);
          Decimal quantity = (decimal)activity.QttyPending * (decimal)activityResource.Consuption;
          Decimal amount = quantity * (decimal)activityResource.Resource.CostByConsuption;
          directCost += amount;
          mon.Amount += amount;
        }
        activityCost = directCost;


        //Calculation of indirect reasorces
        foreach (var activityResource in from auxResource in activity.Resources where auxResource.Resource.ID.Contains("%") select auxResource)
        {
          var res = activityResource.Resource;
          string criteria = res.ID.Substring(0, res.ID.IndexOf("%"));
          decimal amount = new decimal(0);

          if (criteria == "")
          {
            // An empty prefix applies the consumption to the activity's whole direct cost, for
            // example 0.05 × 1000 = 50.
            amount = (decimal)activityResource.Consuption * directCost;
          }
          else
          {
            // A non-empty prefix sums over this activity's direct resources whose IDs start with
            // it. These use DisplayCostByConsuption rather than CostByConsuption.
            foreach (var res_aux in from auxResource_aux in activity.Resources where auxResource_aux.Resource.ID.StartsWith(criteria) && !(auxResource_aux.Resource.ID).Contains("%") select auxResource_aux)
            {


              amount += (decimal)activity.QttyPending * (decimal)activityResource.Consuption * (decimal)res_aux.DisplayCostByConsuption;
            }
          }

          var mon = P_Formula.FirstOrDefault(x => x.Id == res.P_Group_Id);
          mon.Amount += amount;
          indirectCost += amount;

        }
        activityCost = directCost + indirectCost;

        budget_BoQ += activityCost;
      }


      // With no budget the method stops here, leaving the amounts filled and every coefficient at
      // zero.
      if (budget_BoQ == 0)
      {
        string monomail_txt = $"{Properties.Resources.BOQ_Report_Polynomial_Formula} {Properties.Resources.Error}";
        MessageBox.Show(Properties.Resources.BOQ_Project_Budget_Zero, monomail_txt, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        return;
      }

      //Zero amount for coefficients limit bound applied


      budgetPolynomial = budget_BoQ * bound;
      // A monomial under the threshold is dropped, and its amount is taken out of the budget so
      // the others share all of it. With a budget of 1000 and a bound of 0.05 the threshold is 50,
      // so an amount of 30 becomes 0 and the budget becomes 970.
      foreach (var mon in P_Formula)
      {
        if (mon.Amount < budgetPolynomial)
        {
          budget_BoQ -= mon.Amount;
          mon.Amount = 0;
        }

      }


      //Coef optimizer

      if (budget_BoQ == 0)
      {
        string monomail_txt = $"{Properties.Resources.BOQ_Report_Polynomial_Formula} {Properties.Resources.Error}";
        MessageBox.Show(Properties.Resources.BOQ_Project_Budget_Zero + "\n" + Properties.Resources.BOQ_Project_Budget_minimum_Coef, monomail_txt, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        return;
      }



      sumPolynomial = 0;
      foreach (var mon in P_Formula)
      {
        mon.Coef = mon.Amount / budget_BoQ;
        sumPolynomial += mon.Coef;
      }

      // Dividing by the sum makes the shares add to one, and each is then rounded to four decimals
      // away from zero.
      var monCoef = P_Formula.Select(v => v.Coef / sumPolynomial).ToList().Select(v => Math.Round(v, 4, MidpointRounding.AwayFromZero)).ToList();

      // The rounding gap goes to the largest coefficient, the first one if several tie. For 0.3333
      // three times the gap is 0.0001, so the first becomes 0.3334 and the total is exactly 1.
      discrepancy = Math.Round(new decimal(1) - monCoef.Sum(), 4, MidpointRounding.AwayFromZero);
      if (discrepancy != 0)
      {
        int aux0 = monCoef.IndexOf(monCoef.Max());
        monCoef[aux0] = Math.Round(monCoef[aux0] + discrepancy, 4, MidpointRounding.AwayFromZero);
      }

      // Select keeps the order, so monCoef[i] belongs to P_Formula[i].
      for (int i = 0; i < P_Formula.Count; i++)
      {
        P_Formula[i].Coef = monCoef[i];
      }

      dg_Formula.ItemsSource = null;
      dg_Formula.ItemsSource = P_Formula;
      bt_Compute.Background = System.Windows.Media.Brushes.White;
    }


    private void dg_Formula_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
      string ini_Value;
      // Only an edit of the Id column, at display index 0, renames. The old Id is read before the
      // edit is committed.
      if (e.Column.DisplayIndex == 0)
      {
        ini_Value = ((Polynomial_Monomial)e.Row.DataContext).Id;

        // The work is queued at Background priority so that it runs after the current cell edit
        // has finished. The new Id is then in P_Formula when the list is rebuilt.
        Dispatcher.BeginInvoke(new Action(() =>
        {
          ((DataGrid)sender).CommitEdit(DataGridEditingUnit.Row, true);
          if (e.Column.DisplayIndex == 0)
          {

            monomial_list = P_Formula.Select(x => x.Id).Distinct().Where(x => x != null).ToObservableCollection();
            cb_Chapter_To_Resource.ItemsSource = monomial_list;
            cb_monomials.ItemsSource = monomial_list;

            // The new Id is read from the editing TextBox, and every resource linked to the old Id
            // is moved to it.
            string new_Value = ((TextBox)e.EditingElement).Text;

            foreach (var chap in Project.Chapters)
            {
              foreach (var res in chap.Resources.Where(x => x.P_Group_Id == ini_Value))
              {
                res.P_Group_Id = new_Value;
              }
            }
            int aux = dg_Chapters.SelectedIndex;
            dg_Resources.ItemsSource = null;
            dg_Resources.ItemsSource = Project.Chapters[aux].Resources;
          }
        }), System.Windows.Threading.DispatcherPriority.Background);
      }

      bt_Compute.Background = System.Windows.Media.Brushes.Orange;
    }
    #region Window control & OK&Cancel

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      // Nothing is rolled back on close, because the edits were already written into the project's
      // collections.
      this.Close();
    }

    #endregion

    private void tb_bound_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      // ValueChanged can fire while the XAML is still loading, before bt_Compute is set.
      if (bt_Compute == null) return;
      bt_Compute.Background = System.Windows.Media.Brushes.Orange;
    }
  }
}
