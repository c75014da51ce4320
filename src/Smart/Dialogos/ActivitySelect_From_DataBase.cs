/*
 * Shows the activities and resources from a price database load result in two grids. The user can
 * filter activities by ID prefix or name text and pick one, and the chosen data is handed back
 * through the Assign_From_DataBase event. Picking an activity starts a cascade: the row and all
 * its descendants go into ActSelList and get IsDataBaseSelected set. Every resource used by those
 * activities is then flagged and counted, and the first one by chapter is selected in the
 * resources grid. Filtrar replaces the grid's items and may clear its selection, which can raise
 * selection events while it runs, so the lockUpdate flag makes any nested call return at once. The
 * import buttons build an activity list and a resource dictionary keyed by ID, then raise the
 * event; what happens next is up to the subscriber.
 */
using Lanravio;
using Lanravio.Dialogos;
using Smart.Dialogos;
using Smart.Objetos;
using Syncfusion.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Smart.Dialogos
{
    ///<summary>
    /// Selector de Actividad y recursos de la base de datos para Integrar en el proyecto
    ///</summary>
    ///
    public partial class ActivitySelect_From_DataBase : Window
    {
        #region Variables

        /// <summary>
        /// Lista de Actividades
        /// </summary>
        public List<ActivityNode> Ac = [];

        /// <summary>
        /// Lista de filtrados
        /// </summary>
        private List<ActivityNode> Filtered_Acts = [];

        /// <summary>
        /// Lista de Actividades seleccionadas
        /// </summary>
        private readonly List<ActivityNode> ActSelList = [];

        /// <summary>
        /// Lock para los filtros
        /// </summary>
        private bool lockUpdate;

        /// <summary>
        /// Diccionario de recursos
        /// </summary>
        public Dictionary<string, Resource> Res = [];

        /// <summary>
        /// Signature of the result event: ac is the activity list (null for resource-only imports),
        /// res holds resources keyed by ID, Dialog is this window, and IsProjectUpdate is true only
        /// when raised from the update-project button.
        /// </summary>
        public delegate void Assign_From_DataBaseHanlder(List<ActivityNode> ac, Dictionary<string, Resource> res, ActivitySelect_From_DataBase Dialog, bool IsProjectUpdate);

        /// <summary>
        /// Evento para devolver lo seleccionado
        /// </summary>
        public event Assign_From_DataBaseHanlder Assign_From_DataBase;
        #endregion Variables

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="result">Resultado de la carga del fichero</param>
        public ActivitySelect_From_DataBase(BC3LoadResult result, string DDBBFormat, string FileName)
        {
            // Controls must exist before anything below touches them; Filtrar also checks for null
            // radio buttons because checked handlers can run while this call is still building the
            // window.
            InitializeComponent();

            // Owned by the main window, so it stays in front of it and is minimized and closed
            // together with it.
            this.Owner = Application.Current.MainWindow;

            try
            {
                // This is the full loaded count; Filtrar later overwrites it with the filtered
                // count.
                tb_numact.Text = result.Activities.Count.ToString();
                Ac = result.Activities;
                // Ac and Filtered_Acts refer to the same list object here, so refreshing the view
                // of Filtered_Acts in DG_Act_Update refreshes the rows built from Ac.
                Filtered_Acts = result.Activities;

                // asignar la lista de actividades al grid:
                dg_activities.ItemsSource = null;
                dg_activities.ItemsSource = result.Activities;

                // Shows the literal text null, not 0, when the load returned no resource
                // dictionary; Res then keeps its empty initial value.
                tb_numrec.Text = result.Resources is not null ? result.Resources.Count.ToString() : "null";

                // asignar la lista de recursos al grid ordenados por capítulo:

                if (result.Resources is not null)
                {
                    // Ordenada primero por ID

                    result.Resources = result.Resources
                        .OrderBy(kvp => kvp.Key)
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    // Ordenada secundariamente por Chapter

                    result.Resources = result.Resources
                        .OrderBy(kvp => kvp.Value.Chapter)
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    // OrderBy is stable, so the two rebuilds leave resources ordered by Chapter
                    // and, within a chapter, by key: keys B (ch 1), A (ch 2), C (ch 1) end as B,
                    // C, A. The grid relies on the rebuilt dictionary enumerating in insertion
                    // order.
                    Res = result.Resources;

                    dg_resources.ItemsSource = null;
                    dg_resources.ItemsSource = result.Resources.Values;

                    if (result.Resources.Count > 0)
                    {
                        // Starts with the first resource row selected; an empty dictionary leaves
                        // the grid without a selection.
                        dg_resources.SelectedIndex = 0;
                    }
                }

                // The selection import stays grey and disabled until an activity row is picked;
                // Dg_activities_SelectionChanged turns it orange and enables it.
                bt_Import_Selection.Background = Brushes.LightGray;
                bt_Import_Selection.IsEnabled = false;
                Title = DDBBFormat + " Database Import: " + FileName;
                // Called directly with null arguments to apply the initial radio-button styling
                // and run the first filter pass.
                Rb_Changed(null, null);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Actualizar las divisas
        /// </summary>
        /// <returns></returns>
        public string Update_Currency()
        {
            // For the two ACodes import types, the database is taken to use the project currency,
            // so the comparison below is equal and no conversion dialog appears.
            if (Variables.ImportFileType == "ArchiCad ACodes" || Variables.ImportFileType == "Revit ACodes")
            {
                Variables.DDBB_Currency = Variables.ProjectCurrency;
            }

            // The dialog is created even when it is not shown, so its Action can be returned from
            // both branches.
            Adjust_Currency dialog = new();

            if (Variables.DDBB_Currency != Variables.ProjectCurrency)
            {
                // The two texts describe converting in each direction; whatever the modal dialog
                // leaves in Action is returned to the caller.
                dialog.tb_Project.Text = Lanravio.Properties.Resources.From + ":  [" + Variables.ProjectCurrency + "]\t" + Lanravio.Properties.Resources.To + ":  [" + Variables.DDBB_Currency + "]";
                dialog.tb_DataBase.Text = Lanravio.Properties.Resources.From + ": [" + Variables.DDBB_Currency + "]\t" + Lanravio.Properties.Resources.To + ":  [" + Variables.ProjectCurrency + "]";
                dialog.Owner = this;
                dialog.ShowDialog();
            }
            else
            {
                // Equal currencies return "None" without showing the dialog.
                dialog.Action = "None";
            }
            // Runs after the dialog so the currency label and both detail panes reflect the
            // possibly changed Variables.DDBB_Currency.
            UpdateDialog();
            return dialog.Action;
        }

        /// <summary>
        /// Actualizar el dialogo
        /// </summary>
        public void UpdateDialog()
        {
            tb_Currency.Text = Variables.DDBB_Currency;

            // Calling both handlers with null arguments recomputes the panes from the grids'
            // current selections; the activity handler also rebuilds the selection cascade and the
            // resource flags.
            Dg_resources_SelectionChanged(null, null);
            Dg_activities_SelectionChanged(null, null);
        }

        /// <summary>
        /// Selección del dataGrid de recursos
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Dg_resources_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            object row = dg_resources.SelectedItem;

            // Al seleccionar una fila muestra el coste unitario y la unidad de medida
            if (row == null)
            {
                tx_Cost.Text = "";

                return;
            }

            // Cost uses two decimals with group separators in the current culture, followed by the
            // database currency code; for example, 1234.5 shows as 1,234.50 under an English
            // culture.
            tx_Cost.Text = string.Format("{0:N2}", ((Resource)row).CostByConsuption) + " " + Variables.DDBB_Currency;
            tx_Name.Text = ((Resource)row).Name.ToString();
        }

        /// <summary>
        /// Selección del DataGrid de las actividades
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Dg_activities_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no row selected, the activity pane resets to empty text, a zero price and zero
            // resources; ActSelList and the import button are left as they are.
            if (dg_activities.SelectedItem == null)
            {
                tb_Description.Text = "";
                tb_Price.Text = "0.00";
                tb_Currency.Text = "";
                tb_Resources.Text = "0";
                return;
            }
            // Al seleccionar una fila muestra la descripción y el precio de la actividad
            object row = dg_activities.SelectedItem;
            tb_Description.Text = ((Activity)row).Description;

            // Obtener lista de actividades seleccionadas (actividades de nivel inferior al mostrado)
            ActSelList.Clear();
            // ActSelList is rebuilt from scratch with the picked row first, so DG_Act_Update can
            // treat index 0 as the root of the cascade.
            ActSelList.Add((ActivityNode)dg_activities.SelectedItem);
            // If this handler was raised from inside Filtrar, the lock makes this call return at
            // once.
            Filtrar();

            // Appends every descendant of the picked row to ActSelList and sets IsDataBaseSelected
            // on the whole subtree.
            DG_Act_Update();

            // Añadir en negrita los recursos que pertenecen a esta actividad seleccionada
            Variables.ContResopurcesInSelection = 0;
            var ResourcesInUse = new List<Resource>();

            // Importante limpiar para que no se quede en negro algún recurso que no se usado en la actividad seleccionada
            Res.ForEach(obj => obj.Value.IsResopurceInSelection = false);

            // Each resource used by the picked activity or any descendant is flagged;
            // ResourcesInUse skips resources it already holds, so a resource shared by several
            // activities is counted once.
            foreach (var activity in ActSelList)
            {
                foreach (var resource in activity.Resources)
                {
                    resource.Resource.IsResopurceInSelection = true;
                    if (!ResourcesInUse.Contains(resource.Resource))
                    {
                        ResourcesInUse.Add(resource.Resource);
                    }
                }
            }

            // The two stable sorts give chapter order with ID as the tiebreak: (ch 2, A), (ch 1,
            // C), (ch 1, B) become B, C, A.
            ResourcesInUse = ResourcesInUse.OrderBy(res => res.ID).ToList();
            ResourcesInUse = ResourcesInUse.OrderBy(res => res.Chapter).ToList();
            Resource FirstResource = null;

            if (ResourcesInUse.Count > 0)
            {
                // Matched by ID against Res.Values, the grid's source, so SelectedItem gets an
                // item the grid contains; it stays null if no ID matches.
                FirstResource = Res.Values.FirstOrDefault(x => x != null && x.ID == ResourcesInUse.First().ID);
            }

            //  Contador de recursos que están incluidos en la selección
            Variables.ContResopurcesInSelection = ResourcesInUse.Count();

            // Clearing and rebinding makes the grid rebuild its rows so they pick up the changed
            // IsResopurceInSelection flags.
            dg_resources.ItemsSource = null;

            dg_resources.ItemsSource = Res.Values;

            dg_resources.SelectedItem = FirstResource;

            if (FirstResource != null)
            {
                dg_resources.ScrollIntoView(FirstResource);
            }

            CollectionViewSource.GetDefaultView(Res).Refresh();

            // Unit cost is formatted like the resource cost; for example, 87.456 shows as 87.46.
            tb_Price.Text = string.Format("{0:N2}", ((Activity)row).UnitCost);
            tb_Currency.Text = Variables.DDBB_Currency;
            tb_Resources.Text = Variables.ContResopurcesInSelection.ToString();

            bt_Import_Selection.Background = Brushes.Orange;
            bt_Import_Selection.IsEnabled = true;
        }

        /// <summary>
        /// Actualiza la selección en cascada
        /// </summary>
        /// <param name="Node"></param>
        private void Add_Childrens(ActivityNode Node)
        {
            // Walks Node's subtree depth-first, appending each child before its own descendants:
            // root R with children A (with A1, A2) and B gives R, A, A1, A2, B. Children of final
            // nodes are not visited.
            foreach (ActivityNode childrens in Node.Childrens)
            {
                childrens.IsDataBaseSelected = true;
                ActSelList.Add(childrens);

                if (!childrens.IsFinal)
                {
                    Add_Childrens(childrens);
                }
            }
        }

        /// <summary>
        /// Evento clic de importar recursos
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Bt_Import_Resource(object sender, RoutedEventArgs e)
        {
            // Imports only the resource selected in the grid and does nothing if none is selected;
            // clearing ActSelList and passing null activities makes this a resource-only import.
            Dictionary<string, Resource> ResDict = [];
            Resource res = (Resource)dg_resources.SelectedItem;
            if (res == null)
            {
                return;
            }
            ActSelList.Clear();
            ResDict.Add(res.ID, res);

            // IsProjectUpdate is false because this adds one resource rather than updating the
            // project.
            Assign_From_DataBase(null, ResDict, this, false);
        }

        /// <summary>
        /// Evento del cambio del textBox de filtros
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Filter(object sender, TextChangedEventArgs e)
        {
            Filtrar();
        }

        /// <summary>
        /// Evento Radiobutton de comportamientos
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Rb_Changed(object sender, RoutedEventArgs e)
        {
            // The checked option is drawn red and semi-bold and the other black and normal; the
            // filter reruns because the match rule depends on the mode.
            rb_Id.Foreground = rb_Id.IsChecked.Value ? Brushes.Red : Brushes.Black;
            rb_Id.FontWeight = rb_Id.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;

            rb_Name.Foreground = rb_Name.IsChecked.Value ? Brushes.Red : Brushes.Black;
            rb_Name.FontWeight = rb_Name.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;

            Filtrar();
        }

        /// <summary>
        /// Evento que filtra las actividades
        /// </summary>
        private void Filtrar()
        {
            // Handlers can run during InitializeComponent before these controls are assigned, and
            // Ac is a public field that callers can replace.
            if (rb_Id == null || rb_Name == null || Ac == null)
            {
                return;
            }

            // Assigning ItemsSource or clearing SelectedItem below can raise the activity grid's
            // selection event, whose handler calls Filtrar again; that nested call returns here.
            if (lockUpdate)
            {
                return;
            }

            lockUpdate = true;

            // Filtrar actividades por la cadena de búsqueda
            string filtro = cb_LowerUpper.IsChecked.Value ? tb_search.Text : tb_search.Text.ToLower();

            // When the case box is unchecked, both the search text and the compared fields are
            // lowercased, giving a case-insensitive match; when it is checked, the comparison is
            // exact.
            List<ActivityNode> l = new();

            // Empty search text shows the Ac list itself rather than a filtered copy.
            if (filtro == "")
            {
                l = Ac;
            }
            else if (cb_LowerUpper.IsChecked.Value)
            {
                // IDs match by prefix and names by substring; a row passes if a checked mode
                // matches. Text 01 in ID mode keeps 01.02 but drops 1.01.
                l = Ac.FindAll(x => (rb_Id.IsChecked.Value && x.TempId != null && x.TempId.StartsWith(filtro)) || (rb_Name.IsChecked.Value && x.Name != null && x.Name.Contains(filtro)));
            }
            else
            {
                l = Ac.FindAll(x => (rb_Id.IsChecked.Value && x.TempId != null && x.TempId.ToLower().StartsWith(filtro)) || (rb_Name.IsChecked.Value && x.Name != null && x.Name.ToLower().Contains(filtro)));
            }

            // Asignar listado de actividades filtradas al DataGrid
            dg_activities.ItemsSource = l;

            // Deseleccionar actividades si ninguna de las actividades seleccionadas no está entre las filtradas de actividad

            int SelAct = l.Where(x => ActSelList.Contains(x)).Count();
            // If any selected activity, root or descendant, is hidden by the filter, the whole
            // selection is dropped. A root with three descendants gives a count of 4, so if only 2
            // stay visible, SelAct is 2 and everything is cleared.
            if (SelAct != ActSelList.Count())
            {

                // Clears the flag on every activity, not only on the visible ones.
                Ac.ForEach(obj => obj.IsDataBaseSelected = false);
                ActSelList.Clear();
                dg_activities.SelectedItem = null;
            }

            // Mostrar nº de actividades filtradas

            tb_numact.Text = l.Count().ToString("N0");

            lockUpdate = false;
        }

        /// <summary>
        /// Actualiza la selección
        /// </summary>
        private void DG_Act_Update()
        {
            // Every flag is cleared first so a previously picked subtree does not stay marked.
            Ac.ForEach(obj => obj.IsDataBaseSelected = false);

            if (ActSelList.Count > 0)
            {
                // Only the first entry is treated as the root; any later entries are replaced by
                // Add_Childrens appending the subtree again.
                ActSelList[0].IsDataBaseSelected = true;
                if (!ActSelList[0].IsFinal)
                {
                    Add_Childrens(ActSelList[0]);
                }
            }

            // Refreshes the view over the list given to Filtered_Acts in the constructor, the same
            // list as Ac, so rows re-read the changed flags.
            CollectionViewSource.GetDefaultView(Filtered_Acts).Refresh();
        }

        /// <summary>
        /// Evento clic de importar selección
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Bt_Import_Selection_Click(object sender, RoutedEventArgs e)
        {
            // Importing a selection needs a picked activity; otherwise a warning is shown and
            // nothing is sent.
            if (dg_activities.SelectedItem == null)
            {
                System.Media.SystemSounds.Asterisk.Play();
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_DB_Import_Selection_Error_Text_1,
                                                Lanravio.Properties.Resources.Dialog_DB_Import_Selection_Error_Cap,
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Warning,
                                                MessageBoxResult.Yes,
                                                MessageBoxOptions.DefaultDesktopOnly);
                return;
            }

            // The wait cursor is set through Windows Forms rather than WPF.
            System.Windows.Forms.Cursor.Current =  System.Windows.Forms.Cursors.WaitCursor;
           
            // Stops before building anything if more than one activity is selected in the project.
            if (!Validate())
            {
                return;
            }

            Dictionary<string, Resource> ResDict = [];

            // ActSelList holds the picked activity and its descendants from DG_Act_Update; a
            // resource shared by several of them is added once, keyed by ID.
            foreach (ActivityNode activity in ActSelList)
            {
                foreach (ActivityResource resource in activity.Resources)
                {
                    if (!ResDict.ContainsKey(resource.Resource.ID))
                    {
                        ResDict.Add(resource.Resource.ID, resource.Resource);
                    }
                }
            }

            // The live ActSelList is passed, not a copy, so later selection changes in this dialog
            // reach any subscriber that keeps the reference.
            Assign_From_DataBase(ActSelList, ResDict, this, false);

                System.Windows.Forms.Cursor.Current =  System.Windows.Forms.Cursors.Default;

        }

        /// <summary>
        /// Evento clic de actualizar proyecto
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Bt_Update_Project_Click(object sender, RoutedEventArgs e)
        {
            // Sends every loaded activity and resource with IsProjectUpdate true; unlike the
            // import buttons, it does not run Validate.
            Assign_From_DataBase(Ac, Res, this, true);
        }

        private void bt_Import_Project_Click(object sender, RoutedEventArgs e)
        {
            if (!Validate())
            {
                return;
            }
            // Imports everything that was loaded, after the project selection check.
            Assign_From_DataBase(Ac, Res, this, false);
        }

        /// <summary>
        /// Passes with zero or one activity selected in the project; two or more show a warning
        /// naming the count and return false.
        /// </summary>
        private bool Validate()
        {
            // Comporbación de que solo pueda seleccionarse una actividad

            var Selection = Proyect.GetSelection();
            int NumSel = Selection.Count;
            if (NumSel > 1)
            {
                MessageBox.Show(@"This process cannot be completed with " + NumSel.ToString() + " activities selected in the Project.",
                                                Lanravio.Properties.Resources.Dialog_DB_Import_Selection_Error_Cap,
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Warning,
                                                MessageBoxResult.Yes,
                                                MessageBoxOptions.DefaultDesktopOnly);
                return false;
            }
            return true;
        }

        private void Bt_Only_Resources(object sender, RoutedEventArgs e)
        {
            // When the database and project currencies differ, the user is warned with both codes
            // and can cancel with No.
            if (Variables.DDBB_Currency != Variables.ProjectCurrency)
            {
                string RetVal = Lanravio.Properties.Resources.Dialog_Resources_Currency_Text_1 + " [" + Variables.DDBB_Currency;
                RetVal += "] " + Lanravio.Properties.Resources.Dialog_Resources_Currency_Text_2 + " [" + Variables.ProjectCurrency + "]" + Lanravio.Properties.Resources.Dialog_Resources_Currency_Text_3;
                RetVal += "\n" + Lanravio.Properties.Resources.Dialog_Resources_Currency_Text_4 + " [" + Variables.DDBB_Currency + "].";
                RetVal += "\n" + Lanravio.Properties.Resources.Do_you_want_to_proceed;

                if (MessageBox.Show(RetVal,
                                             Lanravio.Properties.Resources.Dialog_Resources_Currency_Cap,
                                            MessageBoxButton.YesNo,
                                            MessageBoxImage.Warning,
                                            MessageBoxResult.Yes,
                                            MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.No)
                {
                    return;
                }
            }

            ActSelList.Clear();
            Dictionary<string, Resource> ResDict = [];
            // Takes every row currently in the resources grid, which is bound to all of
            // Res.Values; Dictionary.Add throws if two rows share an ID.
            foreach (Resource res in dg_resources.Items)
            {
                ResDict.Add(res.ID, res);

            }

            // Null activities and a cleared ActSelList make this a resource-only import of all
            // resources.
            Assign_From_DataBase(null, ResDict, this, false);
        }

        private void cb_LowerUpper_Checked(object sender, RoutedEventArgs e)
        {
            // Changing case sensitivity reruns the filter with the new rule.
            Filtrar();
        }

        /// <summary>
        /// Evento cuando se cierra la ventana
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Closed(object sender, EventArgs e)
        {
            // Clears the global Processing flag whenever the window closes, whichever button led
            // there, and returns focus to the main window.
            Variables.Processing = false;
            Application.Current.MainWindow.Focus();
        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            // Help lists a single document, a Spanish XPS file; Show opens the viewer without
            // blocking, so this dialog stays usable.
            List<Tuple<string, string>> documents = [Tuple.Create("Spanish", "Information_Structure_SP.xps")];

            ShowHelp dialog = new("Bases de Datos de Precios y Sistema de Clasificación", documents);
            dialog.Show();
        }
    }
}
