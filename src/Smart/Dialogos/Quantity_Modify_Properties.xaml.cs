/*
 * Dialog window that lets the user pick one numeric property name shared by a set of objects, or
 * instead choose a units or zeros mode, and leaves the choice in public fields. The constructor
 * fills the object grid and the property-set combo, and the selection-change and click handlers
 * then call Fill_Control. Fill_Control keeps only the numeric properties and counts, per name, how
 * many distinct objects carry it and the sum of its values. It splits names into those on every
 * object and the rest, and builds one grid row per name with a radio button, the sum, the units
 * and a coverage percentage. set_formats greys the choices out while a mode box is checked, and on
 * Assign CheckSelection stores the checked name in SelectedQuantity before the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Smart.Objetos;

namespace Smart.Dialogos
{
    public partial class Quantity_Modify_Properties : Window
    {
        /// <summary>
        /// Every distinct numeric property name left after the property-set filter; each name is
        /// added once, on its first occurrence.
        /// </summary>
        private List<string> AllQuantities;
        /// <summary>
        /// Names whose distinct-object count equals totalobjects, that is, names present on every
        /// selected object.
        /// </summary>
        private List<string> CommonQuantities;
        private List<string> NonCommonQuantities;
        /// <summary>
        /// Points at one of the three lists above, chosen by the filter radio buttons, and drives
        /// the rows built in Fill_Control.
        /// </summary>
        private List<string> AuxilarQuantities;
        /// <summary>
        /// Keyed by property name and rebuilt on every Fill_Control call; supplies the tooltips,
        /// the sum column and the percentage column.
        /// </summary>
        private Dictionary<string, Pair<int, double>> propertyCount;

        /// <summary>
        /// The numeric subset of Allproperties, further narrowed to one property set unless "All"
        /// is selected.
        /// </summary>
        private List<CPropertyItem> Xproperties = new List<CPropertyItem>();
        /// <summary>
        /// The full list from the caller; it is also searched for each name's units, so units may
        /// come from any property set.
        /// </summary>
        private readonly List<CPropertyItem> Allproperties = new List<CPropertyItem>();
        private readonly List<Activity> XselectedActivities = new List<Activity>();
        private readonly bool XshowAssignTo = true;
        public List<CPropertyItem> SelectedProperties;
        public Activity SelectedActivity;
        public string SelectedQuantity;
        public bool AsUnits;
        public bool AsZeros;
        /// <summary>
        /// Number of objects passed in: the target count for a common quantity and the denominator
        /// of the percentage column.
        /// </summary>
        private readonly int totalobjects = 0;

        /// <summary>
        /// Name of the option to pre-check and scroll to whenever Fill_Control rebuilds the grid.
        /// </summary>
        public string LastProperty;

        /// <summary>
        /// Radio buttons of the current rows, in the same order as AuxilarQuantities; null until
        /// Fill_Control has run.
        /// </summary>
        private List<RadioButton> QuantityOptions;

        public Quantity_Modify_Properties(List<CPropertyItem> properties, List<BimObject> objects, List<Activity> selectedActivities, Activity selectedactivity, bool Show_CB_Subactivities, string lastproperty)
        {
            Allproperties = properties;
            XselectedActivities = selectedActivities;
            SelectedActivity = selectedactivity;
            // Only the count of objects is kept; the objects themselves go to the data grid.
            this.totalobjects = objects.Count;

            InitializeComponent();
            Owner = Application.Current.MainWindow;

            this.dg_selected_objects.ItemsSource = objects;
            // "All" sits at index 0, which Fill_Control treats as "no property-set filter".
            this.cb_PSets.Items.Add("All");
            var PSets = new List<string>();
            // Collects each property-set name once, then sorts them so the combo lists them
            // alphabetically after "All".
            foreach (var prop in properties)
                if (!PSets.Contains(prop.PropertySetName))
                    PSets.Add(prop.PropertySetName);

            PSets.Sort();
            foreach (var pset in PSets)
                this.cb_PSets.Items.Add(pset);

            this.gr_subactivities.Visibility = Show_CB_Subactivities ? Visibility.Visible : Visibility.Collapsed;

            if (Show_CB_Subactivities)
            {
                // Sub-activities can only be chosen when the selected activity is a process;
                // otherwise the group stays visible but disabled and greyed.
                this.gr_subactivities.IsEnabled = this.SelectedActivity.IsProcess;
                this.tx_subActivity.Foreground = this.SelectedActivity.IsProcess ? Brushes.Black : Brushes.LightGray;
                this.tx_subActivity.FontStyle = this.SelectedActivity.IsProcess ? FontStyles.Normal : FontStyles.Italic;

                this.cb_subActivity.ItemsSource = this.SelectedActivity.GetSubActivityList();
            }

            // LastProperty is stored before the combo selection is set, because a selection change
            // reaching cb_PSets_SelectionChanged runs Fill_Control, which reads LastProperty to
            // pre-check an option.
            this.LastProperty = lastproperty;
            this.cb_PSets.SelectedIndex = 0;
            this.tb_Totalproperties.Text = Lanravio.Properties.Resources.Qtty_Assign_Total_Analysed + " " + properties.Count().ToString("N0");
        }

        private void Fill_Control()
        {
            AllQuantities = new List<string>();
            CommonQuantities = new List<string>();
            NonCommonQuantities = new List<string>();

            propertyCount = new Dictionary<string, Pair<int, double>>();
            // A combo item must be selected before this runs; its text is compared with each
            // PropertySetName.
            var SelectedPsetName = this.cb_PSets.SelectedItem.ToString();
            double aux = 0;

            // Exclude string properties
            this.Xproperties = this.Allproperties.Where(x => double.TryParse(x.Value, out aux)).ToList();

            // Filter by PsetName
            if (this.cb_PSets.SelectedIndex != 0)
                this.Xproperties = this.Xproperties.Where(x => x.PropertySetName == SelectedPsetName).ToList();



            //  Check total count for each property
            var counted = new HashSet<Tuple<string, Xbim.Common.IPersistEntity>>();
            // The set of (name, entity) pairs keeps First as a count of distinct objects. Second
            // still adds every occurrence, so an object with the same name in two sets contributes
            // both values to the sum.
            for (int i = 0; i < this.Xproperties.Count; i++)
                if (!this.propertyCount.ContainsKey(this.Xproperties[i].Name))
                {
                    counted.Add(Tuple.Create(this.Xproperties[i].Name, this.Xproperties[i].Entity));
                    this.propertyCount.Add(this.Xproperties[i].Name, new Pair<int, double>() { First = 1, Second = this.Xproperties[i].DoubleValue });
                }
                else
                {
                    // Pair is a reference type, so incrementing through the indexer updates the
                    // stored entry in place. First counts the objects carrying the name, once
                    // even when it is in two property sets, and Second sums DoubleValue. For
                    // example, values 2.5 and 4.0 on two objects give First = 2 and Second = 6.5.
                    if (counted.Add(Tuple.Create(this.Xproperties[i].Name, this.Xproperties[i].Entity)))
                        this.propertyCount[this.Xproperties[i].Name].First += 1;
                    this.propertyCount[this.Xproperties[i].Name].Second += this.Xproperties[i].DoubleValue;
                }

            // Classifies each name once. For example, with totalobjects = 4, a name on all 4
            // objects goes to CommonQuantities and one on 3 objects goes to NonCommonQuantities.
            // Both go to AllQuantities.
            for (int i = 0; i < this.Xproperties.Count; i++)
                if (!this.CommonQuantities.Contains(this.Xproperties[i].Name) && !this.NonCommonQuantities.Contains(this.Xproperties[i].Name))
                {
                    // Add the current value to 'All' list
                    this.AllQuantities.Add(this.Xproperties[i].Name);

                    // Add value to commonquantities of given selection
                    if (this.propertyCount[this.Xproperties[i].Name].First == this.totalobjects)
                        this.CommonQuantities.Add(this.Xproperties[i].Name);
                    else
                        // Add to noncommon quantities
                        this.NonCommonQuantities.Add(this.Xproperties[i].Name);
                }

            // oreder
            this.AllQuantities.Sort();
            this.CommonQuantities.Sort();
            this.NonCommonQuantities.Sort();

            // remove repeated values
            this.NonCommonQuantities = this.NonCommonQuantities.Distinct().ToList();

            // Set Auxilar 
            if (this.rb_All.IsChecked.Value)
                AuxilarQuantities = this.AllQuantities;
            else if (this.rb_Common.IsChecked.Value)
                AuxilarQuantities = this.CommonQuantities;
            else if (this.rb_Noncommon.IsChecked.Value)
                AuxilarQuantities = this.NonCommonQuantities;
            // Populate grid of options
            this.gr_common_quantities.Children.Clear();
            // With no candidate properties the grid stays empty and QuantityOptions is emptied
            // too, so set_formats and CheckSelection see no options.
            if (AuxilarQuantities.Count == 0)
            {
                this.QuantityOptions = new List<RadioButton>();
                // A grey Assign button signals that there is nothing to pick; set_formats still
                // runs so the mode boxes and filters keep a consistent look.
                this.bt_assign.Background = Brushes.LightGray;
                this.set_formats();
                return;
            }
            else this.bt_assign.Background = Brushes.White;
            this.QuantityOptions = new List<RadioButton>();
            int index_to_go = 0;
            for (int i = 0; i < AuxilarQuantities.Count; i++)
            {
                // Each row's four cells share this tooltip, which gives the name's coverage as
                // "matches with N elements of M".
                var tooltip_text = AuxilarQuantities[i] + ". This property matches with " + this.propertyCount[AuxilarQuantities[i]].First + " elements of " + this.totalobjects + " selected elements.";
                var property_units = this.Allproperties.FirstOrDefault(x => x.Name == AuxilarQuantities[i]).Units;

                RadioButton rb = new RadioButton() { Content = AuxilarQuantities[i] };
                // Row i holds the radio button in column 0, the summed value in column 1, the
                // units in column 2 and the coverage percentage in column 3.
                this.gr_common_quantities.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                Grid.SetRow(rb, i);
                Grid.SetColumn(rb, 0);
                rb.ToolTip = tooltip_text;

                TextBlock textblock = new TextBlock() { Text = this.propertyCount[AuxilarQuantities[i]].Second.ToString("N2") + "  ", TextAlignment = TextAlignment.Right };
                Grid.SetRow(textblock, i);
                Grid.SetColumn(textblock, 1);
                textblock.ToolTip = tooltip_text;

                TextBlock textblock_units = new TextBlock() { Text = property_units, TextAlignment = TextAlignment.Left };
                Grid.SetRow(textblock_units, i);
                Grid.SetColumn(textblock_units, 2);
                textblock_units.ToolTip = tooltip_text;

                // Coverage of the name across the selected objects: 3 of 4 objects gives 75.00%,
                // shown in red, while 4 of 4 gives 100.00% in black.
                var percentage = 100.0 * this.propertyCount[AuxilarQuantities[i]].First / this.totalobjects;
                TextBlock textblock2 = new TextBlock() { Text = percentage.ToString("N2") + "% ", TextAlignment = TextAlignment.Right };
                Grid.SetRow(textblock2, i);
                Grid.SetColumn(textblock2, 3);
                textblock2.ToolTip = tooltip_text;
                textblock2.Foreground = percentage < 100 ? Brushes.Red : Brushes.Black;


                // All radio buttons share gr_common_quantities as their parent and have no
                // GroupName, so WPF makes them mutually exclusive.
                this.gr_common_quantities.Children.Add(rb);
                this.gr_common_quantities.Children.Add(textblock);
                this.gr_common_quantities.Children.Add(textblock_units);
                this.gr_common_quantities.Children.Add(textblock2);

                this.QuantityOptions.Add(rb);
                rb.Checked += Property_Checked;

                // Only LastProperty is re-checked after a rebuild, so an option the user checked
                // before changing the filter or property set is not restored unless it matches
                // LastProperty.
                if (rb.Content.ToString() == LastProperty)
                {
                    rb.IsChecked = true;
                    index_to_go = i;
                }
            }

            // calcular cuanto debe moverse el scroll view
            this.gr_common_quantities.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Measure and Arrange force a layout pass now, so ActualHeight is valid before the
            // window has rendered the new rows.
            this.gr_common_quantities.Arrange(new Rect(0, 0, this.gr_common_quantities.DesiredSize.Width, this.gr_common_quantities.DesiredSize.Height));
            // Rows are treated as equal height. For example, 10 rows in a 200-pixel grid give 20
            // per row, and index 5 scrolls to offset 100.
            var height_of_row = this.gr_common_quantities.ActualHeight / this.AuxilarQuantities.Count;
            sv_properties.ScrollToVerticalOffset(index_to_go * height_of_row);

            if (XselectedActivities.Count == 1 && XselectedActivities[0].IsProcess)
            {
                // With exactly one selected activity that is a process, that activity replaces the
                // one passed to the constructor.
                SelectedActivity = XselectedActivities[0];
                SelectedActivity.GetSubActivityList();

            }

            if (!this.XshowAssignTo)
                this.bt_assign.Content = Lanravio.Properties.Resources.Update;

            this.set_formats();
        }

        private void Property_Checked(object sender, RoutedEventArgs e)
        {
            // Any checked option makes the selection valid again, so the button turns from grey to
            // white.
            bt_assign.Background = Brushes.White;
        }

        private void AssignQuantity_Click(object sender, RoutedEventArgs e)
        {
            if (sender == bt_assign)
            {
                // CheckSelection fills SelectedQuantity from the checked option, or returns true
                // at once in units or zeros mode.
                if (!this.CheckSelection())
                {
                    // With nothing chosen, Yes closes the window with SelectedQuantity still null,
                    // and No returns and leaves the dialog open.
                    if (MessageBox.Show(Lanravio.Properties.Resources.Dialog_Qtty_No_Property_Text_1,
                                                        Lanravio.Properties.Resources.Error,
                                                        MessageBoxButton.YesNo,
                                                        MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        this.Close();

                    return;
                }
                else
                    if (cb_units.IsChecked.GetValueOrDefault() || cb_zero.IsChecked.GetValueOrDefault())
                {
                    // In units or zeros mode no property name is returned; the caller gets the two
                    // mode flags instead.
                    this.SelectedQuantity = null;
                    this.AsUnits = cb_units.IsChecked.GetValueOrDefault();
                    this.AsZeros = cb_zero.IsChecked.GetValueOrDefault();
                }

            }

            // Any sender other than bt_assign reaches this close without changing
            // SelectedQuantity, AsUnits or AsZeros.
            this.Close();

        }

        private void AsUnits_Checked(object sender, RoutedEventArgs e)
        {
            // Runs set_formats first so the property options and filters are disabled or
            // re-enabled to match the boxes.
            Set_property_enabled();
            // Checking either box clears the other, so at most one of units mode and zeros mode is
            // active.
            if (sender == cb_units)
                if (cb_zero.IsChecked.GetValueOrDefault())
                    cb_zero.IsChecked = false;

            if (sender == cb_zero)
                if (cb_units.IsChecked.GetValueOrDefault())
                    cb_units.IsChecked = false;

            // The checked box is shown red and semi-bold so the active mode stands out.
            cb_units.Foreground = cb_units.IsChecked.Value ? Brushes.Red : Brushes.Black;
            cb_zero.Foreground = cb_zero.IsChecked.Value ? Brushes.Red : Brushes.Black;

            cb_units.FontWeight = cb_units.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
            cb_zero.FontWeight = cb_zero.IsChecked.Value ? FontWeights.DemiBold : FontWeights.Normal;
        }

        private void cb_common_Click(object sender, RoutedEventArgs e)
        {
            // Fill_Control rereads the filter radio buttons and the property-set combo on every
            // call, so any change to them needs a full rebuild.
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
            // as_option is true while units or zeros mode is checked, and it disables every
            // property-based choice below.
            var as_option = (cb_units.IsChecked.GetValueOrDefault()) || (cb_zero.IsChecked.GetValueOrDefault());

            if (QuantityOptions != null)
                for (int i = 0; i < QuantityOptions.Count; i++)
                {
                    QuantityOptions[i].IsEnabled = !as_option;
                    QuantityOptions[i].FontStyle = as_option ? FontStyles.Italic : FontStyles.Normal;
                    QuantityOptions[i].Foreground = as_option ? Brushes.Gray : Brushes.Black;
                }

            // rb_All is not disabled here, unlike the Common and Non-common filters.
            rb_Common.IsEnabled = !as_option;
            rb_Common.FontStyle = as_option ? FontStyles.Italic : FontStyles.Normal;

            rb_Noncommon.IsEnabled = !as_option;
            rb_Noncommon.FontStyle = as_option ? FontStyles.Italic : FontStyles.Normal;


            tb_text.Foreground = as_option ? Brushes.Gray : Brushes.Black;
            tb_text.FontWeight = as_option ? FontWeights.Normal : FontWeights.Bold;
            tb_text.FontStyle = as_option ? FontStyles.Italic : FontStyles.Normal;

            cb_PSets.IsEnabled = !as_option;

            if (as_option)
            {
                rb_Common.Foreground = Brushes.Gray;
                rb_Noncommon.Foreground = Brushes.Gray;

            }
            else
            {
                // Outside the modes, the checked filter radio is shown red and the others black.
                rb_All.Foreground = rb_All.IsChecked.Value && !as_option ? Brushes.Red : Brushes.Black;
                rb_Common.Foreground = rb_Common.IsChecked.Value && !as_option ? Brushes.Red : Brushes.Black;
                rb_Noncommon.Foreground = rb_Noncommon.IsChecked.Value && !as_option ? Brushes.Red : Brushes.Black;
            }

            rb_All.FontWeight = rb_All.IsChecked.Value && !as_option ? FontWeights.DemiBold : FontWeights.Normal;
            rb_Common.FontWeight = rb_Common.IsChecked.Value && !as_option ? FontWeights.DemiBold : FontWeights.Normal;
            rb_Noncommon.FontWeight = rb_Noncommon.IsChecked.Value && !as_option ? FontWeights.DemiBold : FontWeights.Normal;

            // The button is white only when CheckSelection finds a valid choice, that is, a mode
            // box or a checked option.
            bt_assign.Background = CheckSelection() ? Brushes.White : Brushes.LightGray;
            // Only the Assign button's own check leaves a chosen quantity for the caller.
            this.SelectedQuantity = null;
        }

        private bool CheckSelection()
        {
            // Mode boxes satisfy the check without a property name, and SelectedQuantity is left
            // untouched.
            if ((this.cb_units.IsChecked.Value) || (this.cb_zero.IsChecked.Value))
                return true;

            this.SelectedQuantity = null;

            // Before the first Fill_Control there are no options, so nothing can be selected.
            if (this.QuantityOptions == null)
                return false;

            for (int i = 0; i < this.QuantityOptions.Count; i++)
                {
                    if (this.QuantityOptions[i].IsChecked.GetValueOrDefault())
                    {
                        // The first checked option wins. SelectedQuantity is reset above, so only
                        // a currently checked option can make this return true.
                        this.SelectedQuantity = (string)this.QuantityOptions[i].Content; 
                        break;
                    }
                }
            
            return SelectedQuantity != null;


        }
        /// <summary>
        /// Value type of propertyCount, with First as the distinct-object count and Second as the
        /// running sum. Both members have setters so they can be updated after insertion.
        /// </summary>
        public class Pair<T1, T2>
        {
            public T1 First { get; set; }
            public T2 Second { get; set; }
        }
    }
}
