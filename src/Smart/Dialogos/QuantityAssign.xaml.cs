/*
 * Runs a WPF dialog where the user picks one numeric quantity property found on a set of selected
 * objects, or chooses assignment by units or by zeros instead. The constructor fills the
 * property-set filter and the object grid. Fill_Control filters the properties, counts for each
 * name how many objects carry it and sums its values, then builds one radio row per name under the
 * All, Common or Non-common criterion. set_formats and CheckSelection keep the options and assign
 * button in step with the two checkboxes, and AssignQuantity_Click writes the choice into
 * SelectedQuantity, AsUnits, AsZeros and SubActivity before closing.
 */
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Smart.Dialogos
{
    public partial class QuantityAssign : Window
    {
        public List<CPropertyItem> SelectedProperties;
        /// <summary>
        /// Name of the checked quantity option, written by CheckSelection and set to null when
        /// units or zeros is chosen instead.
        /// </summary>
        public string SelectedQuantity;
        public Activity SubActivity;
        /// <summary>
        /// Set, together with AsZeros, from the two checkboxes only when the assign button closes
        /// the dialog with one of them on.
        /// </summary>
        public bool AsUnits;
        public bool AsZeros;

        /// <summary>
        /// Reference type with settable members, so a counter stored in propertyCount can be
        /// incremented in place through the dictionary indexer.
        /// </summary>
        public class Pair<T1, T2>
        {
            public T1 First { get; set; }
            public T2 Second { get; set; }
            public Pair() { }
        }

        private List<string> AllQuantities;
        private List<string> CommonQuantities;
        private List<string> NonCommonQuantities;
        /// <summary>
        /// Refers to whichever of the three lists the checked filter radio names; it is the same
        /// list object, not a copy.
        /// </summary>
        private List<string> AuxilarQuantities;
        private Dictionary<string, Pair<int, double>> propertyCount;

        /// <summary>
        /// Working subset for the current refill: only properties whose value text parses as a
        /// number, optionally narrowed to one property set.
        /// </summary>
        private List<CPropertyItem> Xproperties = new List<CPropertyItem>();

        /// <summary>
        /// Radio buttons from the last refill, in display order; null until Fill_Control first
        /// runs, which CheckSelection and set_formats test for.
        /// </summary>
        private List<RadioButton> QuantityOptions;
        private readonly List<CPropertyItem> Allproperties = new List<CPropertyItem>();
        private readonly List<Activity> XselectedActivities = new List<Activity>();
        private readonly bool XshowAssignTo = true;
        private Activity SelectedActivity;
        /// <summary>
        /// Number of selected objects: the count a name must reach to be common and the denominator
        /// of the coverage percentage.
        /// </summary>
        private readonly int totalobjects;

        public QuantityAssign(List<CPropertyItem> properties, List<BimObject> objects, List<Activity> selectedActivities, bool showAssignTo = true)
        {
            Allproperties = properties;
            XselectedActivities = selectedActivities;
            XshowAssignTo = showAssignTo;
            totalobjects = objects.Count;

            InitializeComponent();
            // Setting Owner keeps the dialog above the main window and minimizes it along with
            // that window.
            Owner = Application.Current.MainWindow;

            dg_selected_objects.ItemsSource = objects;

            // "All" goes first so index 0 means no property-set filter in Fill_Control; the
            // distinct set names follow in sorted order.
            cb_PSets.Items.Add("All");
            List<string> lista = new List<string>();
            foreach (CPropertyItem Property in properties)
            {
                if (!lista.Contains(Property.PropertySetName))
                {
                    lista.Add(Property.PropertySetName);
                }
            }
            lista.Sort();
            foreach (string l in lista)
            {
                cb_PSets.Items.Add(l);
            }
            cb_PSets.SelectedIndex = 0;
            // N0 adds group separators without decimals, for example 12345 shows as 12,345.
            tb_Totalproperties.Text = "Total properties analyzed: " + properties.Count().ToString("N0");
        }


        /// <summary>
        /// Se rellena el control y se adapta a los objetos seleccionados
        /// </summary>
        void Fill_Control()
        {
            AllQuantities = new List<string>();
            CommonQuantities = new List<string>();
            NonCommonQuantities = new List<string>();
            propertyCount = new Dictionary<string, Pair<int, double>>();

            var SelectedPsetName = cb_PSets.SelectedItem.ToString();
            double aux = 0;
            // The parsed number is discarded; totals later come from DoubleValue, while the Value
            // text only decides which properties are kept.
            Xproperties = Allproperties.Where(x => double.TryParse(x.Value, out aux)).ToList(); //Se remueven las propiedades cuyo valor - string, no pueden 
            //ser convertidas a double -doble de parse valor.

            if (cb_PSets.SelectedIndex != 0)
            {
                // Any other index keeps only properties from the set named in the combo.
                Xproperties = Xproperties.Where(x => x.PropertySetName == SelectedPsetName).ToList();
            }

            //Contar las propiedades cuantitativas y su total para objetos selecionados.
            var counted = new HashSet<Tuple<string, Xbim.Common.IPersistEntity>>();
            // Example with All selected: one object carrying Length = 3 in two sets gives First 1
            // and Second 6, because the object count deduplicates by name and entity but every
            // value is added.
            for (int i = 0; i < Xproperties.Count; i++)
            {
                // An object carrying the name in two property sets is counted once.
                bool newObject = counted.Add(Tuple.Create(Xproperties[i].Name, Xproperties[i].Entity));
                if (!propertyCount.ContainsKey(Xproperties[i].Name))
                {
                    // First counts the objects carrying the name, Second sums their numeric
                    // values; the total shown for a name is Second.
                    propertyCount.Add(Xproperties[i].Name, new Pair<int, double>() { First = 1, Second = Xproperties[i].DoubleValue });
                }
                else
                {
                    if (newObject) propertyCount[Xproperties[i].Name].First++;
                    propertyCount[Xproperties[i].Name].Second += Xproperties[i].DoubleValue;
                }
            }

            //Clasificar las cualidades indetificandose por las propiedades comunes y las no comunes.
            for (int i = 0; i < Xproperties.Count; i++)
            {

                // A name is placed the first time it is met, in AllQuantities and in exactly one
                // of Common or NonCommon; later properties with the same name are skipped.
                if (!CommonQuantities.Contains(Xproperties[i].Name) && !NonCommonQuantities.Contains(Xproperties[i].Name))
                {
                    AllQuantities.Add(Xproperties[i].Name);
                    // Common means the name appears on as many objects as are selected.
                    if (propertyCount[Xproperties[i].Name].First == totalobjects)
                    {
                        // Example: with 4 objects selected, a name found on 4 of them is common
                        // and one found on 3 is non-common.
                        CommonQuantities.Add(Xproperties[i].Name);
                    }
                    else
                    {
                        NonCommonQuantities.Add(Xproperties[i].Name);
                    }
                }
            }

            AllQuantities.Sort();
            CommonQuantities.Sort();
            NonCommonQuantities.Sort();
            NonCommonQuantities = NonCommonQuantities.Distinct().ToList();

            if (rb_All.IsChecked.Value)
            {
                AuxilarQuantities = AllQuantities;
            }
            else if (rb_Common.IsChecked.Value)
            {
                AuxilarQuantities = CommonQuantities;
            }
            else if (rb_Noncommon.IsChecked.Value)
            {
                AuxilarQuantities = NonCommonQuantities;
            }

            gr_common_quantities.Children.Clear();
            var m = "";
            string z = "";

            if (rb_All.IsChecked.Value)
            {
                z = "All Quantities";
            }
            else if (rb_Common.IsChecked.Value)
            {
                z = "Common Quantities";
            }
            else if (rb_Noncommon.IsChecked.Value)
            {
                z = "Non-common Quantities";
            }


            // With nothing to list, QuantityOptions is reset to empty, so CheckSelection can only
            // succeed through a checkbox, and the assign button is greyed.
            if (AuxilarQuantities.Count == 0)
            {
                QuantityOptions = new List<RadioButton>();
                bt_assign.Background = Brushes.LightGray;
                m = "No quantities were found with the criterion: [";
                tb_message.Text = m + z + "]";
                tb_message.Foreground = Brushes.Red;
            }
            else
            {
                m = AuxilarQuantities.Count + " quantity properties were found with the criterion: [";
                tb_message.Text = m + z + "]";
                tb_message.Foreground = Brushes.Black;
                bt_assign.Background = Brushes.White;

                QuantityOptions = new List<RadioButton>();


                for (int i = 0; i < AuxilarQuantities.Count; i++)
                {
                    // One tooltip is shared by all four cells of the row, for example "Area. This
                    // property matches with 3 elements of 4 selected elements."
                    var tt = AuxilarQuantities[i] + ". This property matches with " + propertyCount[AuxilarQuantities[i]].First + " elements of " + totalobjects + " selected elements.";
                    // Units are taken from the first property with this name in the full,
                    // unfiltered list, so they can come from a set other than the one filtered to.
                    var units = Allproperties.FirstOrDefault(x => x.Name == AuxilarQuantities[i]).Units;

                    RadioButton control = new RadioButton()
                    {
                        Content = AuxilarQuantities[i]
                    };
                    // Each quantity gets its own auto-height row i; the radio, total, units and
                    // coverage go in columns 0 to 3.
                    gr_common_quantities.RowDefinitions.Add(new RowDefinition()
                    {
                        Height = GridLength.Auto
                    });
                    Grid.SetRow(control, i);
                    Grid.SetColumn(control, 0);
                    control.ToolTip = tt;

                    // The total is the summed Second value with two decimals, for example 2.5 and
                    // 1.5 show as 4.00.
                    TextBlock tb = new TextBlock()
                    {
                        Text = propertyCount[AuxilarQuantities[i]].Second.ToString("N2") + "  ",
                        TextAlignment = TextAlignment.Right
                    };
                    Grid.SetRow(tb, i);
                    Grid.SetColumn(tb, 1);
                    tb.ToolTip = tt;

                    TextBlock txt_units = new TextBlock()
                    {
                        Text = units,
                        TextAlignment = TextAlignment.Left
                    };
                    Grid.SetRow(txt_units, i);
                    Grid.SetColumn(txt_units, 2);
                    txt_units.ToolTip = tt;

                    // Coverage as a percentage of selected objects. Example: 3 matches over 4
                    // objects gives 75.00%. With no objects this divides by zero and yields
                    // infinity or NaN.
                    double cantidad = 100.0 * propertyCount[AuxilarQuantities[i]].First / totalobjects;
                    TextBlock tb_cantidad = new TextBlock()
                    {
                        Text = cantidad.ToString("N2") + "% ",
                        TextAlignment = TextAlignment.Right
                    };
                    Grid.SetRow(tb_cantidad, i);
                    Grid.SetColumn(tb_cantidad, 3);
                    tb_cantidad.ToolTip = tt;
                    // Red marks names missing on some selected objects, that is coverage below
                    // 100%.
                    tb_cantidad.Foreground = cantidad < 100 ? Brushes.Red : Brushes.Black;


                    gr_common_quantities.Children.Add(control);
                    gr_common_quantities.Children.Add(tb);
                    gr_common_quantities.Children.Add(txt_units);
                    gr_common_quantities.Children.Add(tb_cantidad);

                    QuantityOptions.Add(control);
                    // Checking an option only whitens the button; the chosen name is read later by
                    // CheckSelection.
                    control.Checked += Property_Checked;

                }
                // The sub-activity picker is shown only for exactly one selected activity that is
                // a process, and only when assigning is offered; SelectedActivity is read again on
                // assign.
                if (XselectedActivities.Count == 1 && XselectedActivities[0].IsProcess && XshowAssignTo)
                {
                    SelectedActivity = XselectedActivities[0];
                    var list = SelectedActivity.GetSubActivityList();
                    cb_subActivity.ItemsSource = list;
                    cb_subActivity.SelectedIndex = 0;
                    br_subActivity.Visibility = sp_subActivity.Visibility = Visibility.Visible;
                }
                if (!XshowAssignTo)
                {
                    // Without the assign step the same button is relabelled with the Update
                    // resource string.
                    bt_assign.Content = Lanravio.Properties.Resources.Update;
                }
            }
            // Reapplies enabled state and styling so freshly built options follow the current
            // checkbox state.
            set_formats();
        }

        private void Property_Checked(object sender, RoutedEventArgs e)
        {
            bt_assign.Background = Brushes.White;
        }

        private void AssignQuantity_Click(object sender, RoutedEventArgs e)
        {
            // Any other sender skips the checks and field writes below and just closes.
            if (sender == bt_assign)
            {
                // CheckSelection also sets SelectedQuantity from the checked option when neither
                // checkbox is on.
                if (!CheckSelection())
                {
                    // Yes closes with no quantity chosen; No leaves the dialog open for another
                    // try.
                    if (MessageBox.Show("No property of quantity has been specified.\nDo you want to exit without assigning any property?", "Error quantity selection.", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        Close();
                    }
                    return;
                }
                // Units or zeros take the place of any checked option, so the option name is
                // dropped.
                if ((cb_units.IsChecked ?? false) || (cb_zero.IsChecked ?? false))
                {
                    SelectedQuantity = null;
                    AsUnits = cb_units.IsChecked ?? false;
                    AsZeros = cb_zero.IsChecked ?? false;
                }
                if (SelectedActivity != null)
                {
                    string selected = (string)cb_subActivity.SelectedValue;
                    // Walks SubActivities node by node from First through Next, stopping at the
                    // first node whose Id equals the combo's selected value; if none match,
                    // SubActivity stays as it was.
                    for (var subA = SelectedActivity.SubActivities.First; subA != null && SubActivity == null; subA = subA.Next)
                    {
                        if(subA.Value.Id == selected)
                        {
                            SubActivity = subA.Value;
                        }
                    }
                }
            }
            Close();
        }

        /// <summary>
        /// Handles both checkboxes: checking one while the other is on turns the other off, then
        /// each is styled red and semi-bold while checked. set_formats runs first, so it sees both
        /// boxes as they are at that moment.
        /// </summary>
        private void AsUnits_Checked(object sender, RoutedEventArgs e)
        {
            Set_property_enabled();
            // The casts assume IsChecked is never null, which holds for two-state checkboxes.
            if (sender == cb_units && (bool)cb_zero.IsChecked)
            {
                cb_zero.IsChecked = false;
            }
            if (sender == cb_zero && (bool)cb_units.IsChecked)
            {
                cb_units.IsChecked = false;
            }
            cb_units.Foreground = (bool)cb_units.IsChecked ? Brushes.Red : Brushes.Black;
            cb_zero.Foreground = (bool)cb_zero.IsChecked ? Brushes.Red : Brushes.Black;
            cb_units.FontWeight = (bool)cb_units.IsChecked ? FontWeights.DemiBold : FontWeights.Normal;
            cb_zero.FontWeight = (bool)cb_zero.IsChecked ? FontWeights.DemiBold : FontWeights.Normal;
        }

        private void cb_common_Click(object sender, RoutedEventArgs e)
        {
            Fill_Control();
        }

        private void cb_PSets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Fill_Control();
        }

        private void Set_property_enabled()
        {
            set_formats();
        }

        private void set_formats()
        {
            // var is true when units or zeros is chosen, which disables and greys the quantity
            // options, the Common and Non-common filters and the property-set combo.
            bool var = ((bool)cb_units.IsChecked || (bool)cb_zero.IsChecked);

            if (QuantityOptions != null)
            {
                for (int i = 0; i < QuantityOptions.Count; i++)
                {
                    QuantityOptions[i].IsEnabled = !var;
                    QuantityOptions[i].FontStyle = var ? FontStyles.Italic : FontStyles.Normal;
                    QuantityOptions[i].Foreground = var ? Brushes.Gray : Brushes.Black;
                }
            }
            rb_Common.IsEnabled = !var;
            rb_Common.FontStyle = var ? FontStyles.Italic : FontStyles.Normal;
            rb_Noncommon.IsEnabled = !var;
            rb_Noncommon.FontStyle = var ? FontStyles.Italic : FontStyles.Normal;
            tb_text.Foreground = var ? Brushes.Gray : Brushes.Black;
            tb_text.FontWeight = var ? FontWeights.Normal : FontWeights.Bold;
            tb_text.FontStyle = var ? FontStyles.Italic : FontStyles.Normal;
            cb_PSets.IsEnabled = !var;
            if (var)
            {
                rb_Common.Foreground = Brushes.Gray;
                rb_Noncommon.Foreground = Brushes.Gray;
            }
            else
            {
                // With neither checkbox on, only the checked filter radio is drawn in red.
                rb_All.Foreground = ((bool)rb_All.IsChecked && !var) ? Brushes.Red : Brushes.Black;
                rb_Common.Foreground = ((bool)rb_Common.IsChecked && !var) ? Brushes.Red : Brushes.Black;
                rb_Noncommon.Foreground = ((bool)rb_Noncommon.IsChecked && !var) ? Brushes.Red : Brushes.Black;
            }

            rb_All.FontWeight = ((bool)rb_All.IsChecked && !var) ? FontWeights.DemiBold : FontWeights.Normal;
            rb_Common.FontWeight = ((bool)rb_Common.IsChecked && !var) ? FontWeights.DemiBold : FontWeights.Normal;
            rb_Noncommon.FontWeight = ((bool)rb_Noncommon.IsChecked && !var) ? FontWeights.DemiBold : FontWeights.Normal;

            // Because CheckSelection writes SelectedQuantity, every restyle also refreshes the
            // recorded choice.
            bt_assign.Background = CheckSelection() ? Brushes.White : Brushes.LightGray;
        }

        /// <summary>
        /// Se comprueba que se ha seleccionado alguna propiedad comńn
        /// </summary>
        bool CheckSelection()
        {
            // Either checkbox counts as a valid choice without any quantity option.
            if ((bool)cb_units.IsChecked || (bool)cb_zero.IsChecked)
                return true;
            // Before the first refill there are no options to check.
            if (QuantityOptions == null)
                return false;
            SelectedQuantity = null;
            for (int i = 0; i < QuantityOptions.Count; i++)
            {
                // The first checked option wins; radio buttons without a group name are grouped by
                // their parent grid, so normally at most one is checked.
                if (((bool)QuantityOptions[i].IsChecked))
                {
                    SelectedQuantity = (string)QuantityOptions[i].Content;
                    break;
                }
            }
            // SelectedQuantity is cleared first, so only an option checked now makes this return
            // true.
            return SelectedQuantity != null;
        }
    }
}
