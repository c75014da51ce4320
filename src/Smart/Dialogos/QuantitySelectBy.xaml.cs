/*
 * Provides a WPF dialog where the user picks filter criteria for BIM objects from combo boxes
 * filled from an IFCModel, and passes those criteria to whoever subscribes to PreviewFilter. Each
 * selection handler stores its value in a public field and sets SearchType to Exact. It then
 * either calls Preview, which re-reads every combo, or raises PreviewFilter directly, depending on
 * Variables.IFC_HighlightSelectedActivity. Afterwards it rebinds the grid to the shared objects
 * list, so the grid shows whatever the subscriber left in that list. Closing only hides the
 * window: it clears the combo sources and raises PreviewFilter with "Close".
 * Variables.SelectByCriteria is true from construction until close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Smart.Objetos;
using Lanravio.Properties;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using TextBlock = System.Windows.Controls.TextBlock;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace Smart.Dialogos
{
    public partial class QuantitySelectBy : Window
    {
        /// <summary>
        /// Passed by reference on every PreviewFilter call and bound to dg_selected_objects. This
        /// class never adds to it, so its contents come from the event subscriber.
        /// </summary>
        private readonly List<BimObject> objects = new List<BimObject>();

        #region PreviewFilterHanlder

        /// <summary>
        /// Option carries the button's CommandParameter, "Preview", "Close" or null. sunAct carries
        /// the selected sub-activity text, which only Preview supplies.
        /// </summary>
        public delegate void
            PreviewFilterHanlder(QuantitySelectBy sender, List<BimObject> objects, string Option, string sunAct = null);

        /// <summary>
        /// Invoked without a null check throughout, so a handler must be attached before the window
        /// is shown or any selection changes.
        /// </summary>
        public event PreviewFilterHanlder PreviewFilter;

        #endregion

        #region Filtering Options

        /// <summary>
        /// Only Exact is ever assigned in this class. None is merely the starting value.
        /// </summary>
        public enum SearchTypes
        {
            Exact = 0,
            StartsWith = 1,
            Contains = 2,
            None = 3
        }

        /// <summary>
        /// Stays None until the first selection or Preview call switches it to Exact.
        /// </summary>
        public SearchTypes SearchType = SearchTypes.None;
        /// <summary>
        /// Public so the subscriber can read the criteria from the sender. Each holds the selected
        /// item's ToString() text, and null means the criterion is not set.
        /// </summary>
        public string Category;
        public string Phase;
        public string PLevel;
        public string Material;
        public string AssemblyCode;
        public string OmniclassCode;
        public string Keynote;
        public string Family;
        public string TypeMark;
        public string ElementMark;
        /// <summary>
        /// Written only by Preview, from cb_subActivity.
        /// </summary>
        public string SelectedSubActivity;
        /// <summary>
        /// Set from the checkbox in cb_unassigned_Changed.
        /// </summary>
        public bool UnassinedOnly = false;

        #endregion


        /// <summary>
        /// Kept so the assembly-code handler can look up a reference's description or name.
        /// </summary>
        private readonly IFCModel Model;

        #region Constructor

        /// <summary>
        /// Marks the global select-by-criteria mode as active and parents the dialog to the main
        /// window. It then fills every combo from the model's lists.
        /// </summary>
        public QuantitySelectBy(IFCModel model)
        {
            InitializeComponent();
            Variables.SelectByCriteria = true;
            Owner = Application.Current.MainWindow;
            Model = model;
            // Assembly codes come from the references' Identification values. A reference without
            // a value contributes a null entry, and the default string comparer sorts nulls ahead
            // of all text.
            var assCode = new List<string>();
            foreach (var classRef in model.IFC_All_References)
                assCode.Add(classRef.Identification.HasValue ? (string)classRef.Identification.Value : null);
            assCode.Sort();
            cb_assemblycode.ItemsSource = assCode;
            cb_category.ItemsSource = model.Categories;
            cb_keynote.ItemsSource = model.Keynote;
            cb_typemark.ItemsSource = model.TypeMarks;
            cb_Elementmark.ItemsSource = model.ElementMarks;
            cb_level.ItemsSource = model.Levels;
            cb_material.ItemsSource = model.Materials;
            cb_omniclassnumber.ItemsSource = model.OmniclassCodes;
            cb_phase.ItemsSource = model.Phases;
            cb_family.ItemsSource = model.Families;
        }

        #endregion

        #region Events

        /// <summary>
        /// Clears the sub-activity choices first, so a non-final activity, or one with no
        /// sub-activities, leaves the combo empty and disabled. Otherwise the first sub-activity is
        /// preselected, so Preview always sends one.
        /// </summary>
        public void Update(Activity act)
        {
            cb_subActivity.ItemsSource = null;
            if (!act.IsFinal || act.SubActivities.Count == 0)
            {
                cb_subActivity.IsEnabled = false;
                return;
            }

            cb_subActivity.IsEnabled = true;
            var SubActivies = act.GetSubActivityList();
            cb_subActivity.ItemsSource = SubActivies;
            cb_subActivity.SelectedIndex = 0;
        }

        /// <summary>
        /// Orange on the "All" button flags an active filter, and yellow on Preview flags results
        /// that may be stale. In normal mode Preview re-reads all combos, so the field assignment
        /// below matters only for the direct PreviewFilter call.
        /// </summary>
        private void Category_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bt_Category_All.BorderBrush = Brushes.Black;
            bt_Category_All.Background = Brushes.Orange;
            bt_Preview.Background = Brushes.Yellow;
            Category = cb_category.SelectedItem?.ToString();
            SearchType = SearchTypes.Exact;

            if (!Variables.IFC_HighlightSelectedActivity)
                Preview("Preview");
            else
                PreviewFilter(this, objects, null);

            // Setting ItemsSource to null and back forces the grid to re-read the list. A plain
            // List raises no change notifications, so reassigning the same instance alone would
            // not refresh it.
            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;
        }

        /// <summary>
        /// Same pattern as Category_Changed, for the phase criterion.
        /// </summary>
        private void Phase_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bt_Phase_All.BorderBrush = Brushes.Black;
            bt_Phase_All.Background = Brushes.Orange;
            bt_Preview.Background = Brushes.Yellow;
            Phase = cb_phase.SelectedItem?.ToString();
            SearchType = SearchTypes.Exact;

            if (!Variables.IFC_HighlightSelectedActivity)
                Preview("Preview");
            else
                PreviewFilter(this, objects, null);

            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;
        }

        /// <summary>
        /// Same pattern, for the level criterion stored in PLevel.
        /// </summary>
        private void Level_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bt_Level_All.BorderBrush = Brushes.Black;
            bt_Level_All.Background = Brushes.Orange;
            bt_Preview.Background = Brushes.Yellow;
            PLevel = cb_level.SelectedItem?.ToString();
            SearchType = SearchTypes.Exact;

            if (!Variables.IFC_HighlightSelectedActivity)
                Preview("Preview");
            else
                PreviewFilter(this, objects, null);

            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;
        }

        /// <summary>
        /// Same pattern, for the family criterion.
        /// </summary>
        private void Family_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bt_Family_All.BorderBrush = Brushes.Black;
            bt_Family_All.Background = Brushes.Orange;
            bt_Preview.Background = Brushes.Yellow;
            Family = cb_family.SelectedItem?.ToString();
            SearchType = SearchTypes.Exact;

            if (!Variables.IFC_HighlightSelectedActivity)
                Preview("Preview");
            else
                PreviewFilter(this, objects, null);

            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;
        }

        /// <summary>
        /// Same pattern, for the material criterion.
        /// </summary>
        private void Material_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bt_Material_All.BorderBrush = Brushes.Black;
            bt_Material_All.Background = Brushes.Orange;
            bt_Preview.Background = Brushes.Yellow;
            Material = cb_material.SelectedItem?.ToString();
            SearchType = SearchTypes.Exact;

            if (!Variables.IFC_HighlightSelectedActivity)
                Preview("Preview");
            else
                PreviewFilter(this, objects, null);

            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;
        }

        /// <summary>
        /// Besides filtering, shows a readable label for the chosen code in tb_Assembly_Name.
        /// </summary>
        private void AssemblyCode_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bt_Assembly_All.BorderBrush = Brushes.Black;
            bt_Assembly_All.Background = Brushes.Orange;
            bt_Preview.Background = Brushes.Yellow;
            AssemblyCode = cb_assemblycode.SelectedItem?.ToString();
            SearchType = SearchTypes.Exact;

            if (!Variables.IFC_HighlightSelectedActivity)
                Preview("Preview");
            else
                PreviewFilter(this, objects, null);

            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;

            // The label prefers the first matching reference's Description, then its Name, and is
            // empty when neither is present. First throws InvalidOperationException if no
            // reference matches. The codes come from the same references, so a match exists while
            // the model is unchanged.
            if (AssemblyCode != null)
            {
                var description = Model.IFC_All_References.First(x => x.Identification == AssemblyCode).Description;
                if (description != null)
                {
                    description = Model.IFC_All_References
                        .First(x => x.Identification == AssemblyCode).Description;
                    tb_Assembly_Name.Text = description.HasValue ? (string)description.Value : null;
                    return;
                }

                var name = Model.IFC_All_References.First(x => x.Identification == AssemblyCode).Name;
                if (name != null)
                {
                    name = Model.IFC_All_References.First(x => x.Identification == AssemblyCode).Name;
                    tb_Assembly_Name.Text = name.HasValue ? (string)name.Value : null;
                    return;
                }

                tb_Assembly_Name.Text = "";
            }
        }

        /// <summary>
        /// Same pattern, for the OmniClass code.
        /// </summary>
        private void OmniClass_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bt_Omniclass_All.BorderBrush = Brushes.Black;
            bt_Omniclass_All.Background = Brushes.Orange;
            bt_Preview.Background = Brushes.Yellow;
            OmniclassCode = cb_omniclassnumber.SelectedItem?.ToString();
            SearchType = SearchTypes.Exact;

            if (!Variables.IFC_HighlightSelectedActivity)
                Preview("Preview");
            else
                PreviewFilter(this, objects, null);

            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;
        }

        /// <summary>
        /// Same pattern, for the keynote.
        /// </summary>
        private void Keynote_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bt_Keynote_All.BorderBrush = Brushes.Black;
            bt_Keynote_All.Background = Brushes.Orange;
            bt_Preview.Background = Brushes.Yellow;
            Keynote = cb_keynote.SelectedItem?.ToString();
            SearchType = SearchTypes.Exact;

            if (!Variables.IFC_HighlightSelectedActivity)
                Preview("Preview");
            else
                PreviewFilter(this, objects, null);

            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;
        }

        /// <summary>
        /// Same pattern, for the type mark.
        /// </summary>
        private void TypeMark_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bt_Typemark_All.BorderBrush = Brushes.Black;
            bt_Typemark_All.Background = Brushes.Orange;
            bt_Preview.Background = Brushes.Yellow;
            TypeMark = cb_typemark.SelectedItem?.ToString();
            SearchType = SearchTypes.Exact;

            if (!Variables.IFC_HighlightSelectedActivity)
                Preview("Preview");
            else
                PreviewFilter(this, objects, null);

            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;
        }

        /// <summary>
        /// Same pattern, for the element mark.
        /// </summary>
        private void ElementMark_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            bt_Elementmark_All.BorderBrush = Brushes.Black;
            bt_Elementmark_All.Background = Brushes.Orange;
            bt_Preview.Background = Brushes.Yellow;
            ElementMark = cb_Elementmark.SelectedItem?.ToString();
            SearchType = SearchTypes.Exact;

            if (!Variables.IFC_HighlightSelectedActivity)
                Preview("Preview");
            else
                PreviewFilter(this, objects, null);

            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;
        }

        /// <summary>
        /// Unlike the combo handlers, this raises PreviewFilter with no option and then calls
        /// Preview, so subscribers receive two events per toggle.
        /// </summary>
        private void cb_unassigned_Changed(object sender, RoutedEventArgs e)
        {
            bt_Preview.Background = Brushes.Yellow;
            SearchType = SearchTypes.Exact;
            UnassinedOnly = (bool)cb_unassigned.IsChecked;
            PreviewFilter(this, objects, null);
            Preview("Preview");
            dg_selected_objects.ItemsSource = null;
            dg_selected_objects.ItemsSource = objects;
        }

        #endregion

        #region Form Technical methods

        /// <summary>
        /// Cancelling keeps the window object alive, so the same instance can be shown again
        /// instead of being rebuilt.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            e.Cancel = true; // cancels closing.
            Hide(); // hide form.
            SetToNull();
        }

        /// <summary>
        /// Shares the close path with OnClosing so both ways out reset state identically.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Hide(); // hide form.
            SetToNull();
        }

        /// <summary>
        /// Turns off the global mode flag and detaches the combo sources. It then tells the
        /// subscriber with "Close" that the dialog is gone.
        /// </summary>
        private void SetToNull()
        {
            Variables.SelectByCriteria = false;

            cb_assemblycode.ItemsSource = null;
            cb_category.ItemsSource = null;
            cb_keynote.ItemsSource = null;
            cb_typemark.ItemsSource = null;
            cb_level.ItemsSource = null;
            cb_material.ItemsSource = null;
            cb_omniclassnumber.ItemsSource = null;
            cb_phase.ItemsSource = null;
            cb_family.ItemsSource = null;

            PreviewFilter(this, objects, "Close");
        }

        /// <summary>
        /// For "Assign", shows a per-activity summary before committing. Answering No returns
        /// before Preview, so nothing is raised.
        /// </summary>
        private void Preview_Click(object sender, RoutedEventArgs e)
        {
            var option = ((Button)e.Source).CommandParameter.ToString();
            if (option == "Assign")
            {
                // Only final activities among the selected nodes can receive quantities, so only
                // they appear in the summary.
                var Actividades = Variables.SelectedactivitiesNodes.Where(x => x.IsFinal == true);
                var tot = 0;
                var opcion = Lanravio.Properties.Resources.QA_Quantity_property_assignment_preliminary_results + ":";
                foreach (var act in Actividades)
                {
                    // tot counts the activity's quantities whose GlobalId already matches an
                    // object in the list. For example, 10 objects with 3 already present gives 7
                    // new elements and 3 updates. tot is reassigned for each activity, not
                    // accumulated.
                    tot = act.Quantities.Count(p1 => objects.Any(p2 => p2.GlobalId == p1.GlobalId));
                    opcion += "\n• " + act.Id;
                        opcion += "\n    • " + Lanravio.Properties.Resources.QA_New_Elements + ":\t" +
                                  (objects.Count() - tot).ToString("D0") + " " +
                                  Lanravio.Properties.Resources.QA_BIM_elements + ".";
                        opcion += "\n    • " + Lanravio.Properties.Resources.QA_Updates + ":\t\t" + tot.ToString("D0") + " " +
                                  Lanravio.Properties.Resources.QA_Properties + ".";
                }
                opcion += "\n\n" + Lanravio.Properties.Resources.Dialog_Do_you_Want_to_continue;
                if (MessageBox.Show(opcion,
                        Lanravio.Properties.Resources.QA_Quantity_property_assignment_preliminary_results, MessageBoxButton.YesNo,
                        MessageBoxImage.Asterisk) == MessageBoxResult.No) return;
            }

            Preview(option);
        }


        /// <summary>
        /// Rebuilds every criterion from the current combo selections, so stale field values from
        /// earlier handlers or clears cannot leak into the event. A white Preview button marks the
        /// results as current.
        /// </summary>
        public void Preview(string Option = null)
        {
            Family = null;
            Category = Phase = PLevel = Material = AssemblyCode = OmniclassCode = Keynote = null;
            Category = cb_category.SelectedItem?.ToString();
            Phase = cb_phase.SelectedItem?.ToString();
            PLevel = cb_level.SelectedItem?.ToString();
            Material = cb_material.SelectedItem?.ToString();
            AssemblyCode = cb_assemblycode.SelectedItem?.ToString();
            OmniclassCode = cb_omniclassnumber.SelectedItem?.ToString();
            Keynote = cb_keynote.SelectedItem?.ToString();
            TypeMark = cb_typemark.SelectedItem?.ToString();
            ElementMark = cb_Elementmark.SelectedItem?.ToString();
            Family = cb_family.SelectedItem?.ToString();
            SelectedSubActivity = cb_subActivity.SelectedItem?.ToString();

            SearchType = SearchTypes.Exact;
            bt_Preview.Background = Brushes.White;

            PreviewFilter(this, objects, Option, SelectedSubActivity);
        }

        /// <summary>
        /// Clears both the combo and the matching field, keyed by the button's CommandParameter. An
        /// unknown parameter changes nothing but still reaches the final colour check. The colours
        /// are set after the selection is cleared, so they win over any colours the change handler
        /// applies.
        /// </summary>
        private void bt_Clear(object sender, RoutedEventArgs e)
        {
            var option = ((Button)sender).CommandParameter.ToString();
            switch (option)
            {
                case "Category":
                    cb_category.SelectedItem = Category = null;
                    bt_Category_All.BorderBrush = Brushes.Black;
                    bt_Category_All.Background = Brushes.White;
                    break;
                case "Phase":
                    cb_phase.SelectedItem = Phase = null;
                    bt_Phase_All.BorderBrush = Brushes.Black;
                    bt_Phase_All.Background = Brushes.White;
                    break;
                case "Level":
                    cb_level.SelectedItem = PLevel = null;
                    bt_Level_All.BorderBrush = Brushes.Black;
                    bt_Level_All.Background = Brushes.White;
                    break;
                case "Material":
                    cb_material.SelectedItem = Material = null;
                    bt_Material_All.BorderBrush = Brushes.Black;
                    bt_Material_All.Background = Brushes.White;
                    break;
                case "AssemblyCode":
                    cb_assemblycode.SelectedItem = AssemblyCode = null;
                    tb_Assembly_Name.Text = "";
                    bt_Assembly_All.BorderBrush = Brushes.Black;
                    bt_Assembly_All.Background = Brushes.White;
                    break;
                case "OmniClass":
                    cb_omniclassnumber.SelectedItem = OmniclassCode = null;
                    bt_Omniclass_All.BorderBrush = Brushes.Black;
                    bt_Omniclass_All.Background = Brushes.White;
                    break;
                case "Keynote":
                    cb_keynote.SelectedItem = Keynote = null;
                    bt_Keynote_All.BorderBrush = Brushes.Black;
                    bt_Keynote_All.Background = Brushes.White;
                    break;
                case "Family":
                    cb_family.SelectedItem = Family = null;
                    bt_Family_All.BorderBrush = Brushes.Black;
                    bt_Family_All.Background = Brushes.White;
                    break;
                case "TypeMark":
                    cb_typemark.SelectedItem = TypeMark = null;
                    bt_Typemark_All.BorderBrush = Brushes.Black;
                    bt_Typemark_All.Background = Brushes.White;
                    break;
                case "ElementMark":
                    cb_Elementmark.SelectedItem = ElementMark = null;
                    bt_Elementmark_All.BorderBrush = Brushes.Black;
                    bt_Elementmark_All.Background = Brushes.White;
                    break;
            }

            // Only in highlight mode does a clear mark the preview as stale.
            if (Variables.IFC_HighlightSelectedActivity)
                bt_Preview.Background = Brushes.Yellow;
        }

        #endregion
    }
}
