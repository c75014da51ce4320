/*
 * Collects IFC import options from checkboxes and two combo boxes and writes each choice straight
 * into the static Variables, which serve as both the dialog's input and its output. The
 * constructor fills the labels from resource strings, restores the last chosen property set and
 * property, and counts BIM elements once. ChangeVariables keeps the checkbox cascade consistent:
 * assignment by id enables level organization, and level organization enables the sub-activity and
 * activity-level choices. The combo handlers record Indexing_PSet and Indexing_Property.
 * Button_Click, or Return or Space, accepts the dialog unless marking is requested with no set or
 * property chosen.
 */
using Lanravio.Dialogos;
using Smart.Objetos;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para IFCImportOptions.xaml
    /// </summary>
    public partial class IFCImportOptions : Window
    {
        /// <summary>
        /// ChangeVariables reads this to check whether any activity already has sub-activities.
        /// </summary>
        private readonly Proyect proyect;
        /// <summary>
        /// True while the constructor restores saved selections, so the combo handlers ignore the
        /// selection events this raises.
        /// </summary>
        private bool Initializing = true;
        /// <summary>
        /// While this is true, ChangeVariables returns at once. It starts true, so the
        /// constructor's own call to ChangeVariables changes nothing. ChangeVariables also sets it
        /// around its own checkbox writes, so any handler that re-enters from those writes returns
        /// immediately.
        /// </summary>
        public bool lockUpdate = true;

        public IFCImportOptions(Proyect p)
        {
            InitializeComponent();

            //Indicar escuchadores teclas de entrada
            var selfKeyDown = Window.GetWindow(this);
            // Keys pressed anywhere in the window reach KeyDown, where Return or Space accepts the
            // dialog.
            selfKeyDown.KeyDown += KeyDown;

            Owner = Application.Current.MainWindow;
            proyect = p;
            ChangeVariables(null, null);
            cb_sets.ItemsSource = null; cb_properties.ItemsSource = null;
            // The set combo lists the keys of ListaPropInPSets. The property combo stays empty
            // until a set is chosen.
            cb_sets.ItemsSource = Variables.ListaPropInPSets.Keys;

            string txt = Lanravio.Properties.Resources.IFC_Import_Options_1_0_Assign_Act;
            cb_Assign_Act.Content = txt;
            txt = Lanravio.Properties.Resources.IFC_Import_Options_1_1 + "\n" +
                  Lanravio.Properties.Resources.IFC_Import_Options_1_2 + "\n" +
                  Lanravio.Properties.Resources.IFC_Import_Options_1_3;
            tb_Assign_Act.Text = txt;

            txt = Lanravio.Properties.Resources.IFC_Import_Options_2_0_Organize_by_Levels;
            cb_Organize_by_Levels.Content = txt;
            txt = Lanravio.Properties.Resources.IFC_Import_Options_2_01;
            cb_Create_SbAct.Content = txt;
            txt = Lanravio.Properties.Resources.IFC_Import_Options_2_02;
            cb_Create_RegAct.Content = txt;
            // After the first line, each help line is joined with a newline and a bullet prefix,
            // forming an indented list.
            txt = Lanravio.Properties.Resources.IFC_Import_Options_2_1 + "\n   • " +
                  Lanravio.Properties.Resources.IFC_Import_Options_2_2 + "\n   • " +
                  Lanravio.Properties.Resources.IFC_Import_Options_2_3 + "\n" +
                  Lanravio.Properties.Resources.IFC_Import_Options_2_4;
            tb_Add_SubAct.Text = txt;

            txt = Lanravio.Properties.Resources.IFC_Import_Options_3_0_Add_BIM_Property;
            cb_Add_Mark_to_ACode.Content = txt;

            txt = Lanravio.Properties.Resources.IFC_Import_Options_3_01;
            tb_propertyset.Text = txt;
            txt = Lanravio.Properties.Resources.IFC_Import_Options_3_02;
            tb_IndexProperty.Text = txt;

            txt = Lanravio.Properties.Resources.IFC_Import_Options_3_1 + "\n   • " +
                  Lanravio.Properties.Resources.IFC_Import_Options_3_2 + "\n   • " +
                  Lanravio.Properties.Resources.IFC_Import_Options_3_3 + "\n   • " +
                  Lanravio.Properties.Resources.IFC_Import_Options_3_4 + "\n" +
                  Lanravio.Properties.Resources.IFC_Import_Options_3_5;
            tb_Add_Mark.Text = txt;
            Initializing = true;
            // A saved set is reselected only if it still exists in ListaPropInPSets, and a saved
            // property only if that set still contains it. Otherwise the combos stay unselected.
            if (Variables.Indexing_PSet != null && Variables.Indexing_PSet != "" && Variables.ListaPropInPSets.ContainsKey(Variables.Indexing_PSet))
            {
                cb_sets.SelectedItem = Variables.Indexing_PSet;
                cb_properties.ItemsSource = Variables.ListaPropInPSets[Variables.Indexing_PSet].OrderBy(x => x).ToList();
                if (Variables.Indexing_Property != null && Variables.Indexing_Property != "" && Variables.ListaPropInPSets[Variables.Indexing_PSet].Contains(Variables.Indexing_Property))
                {
                    cb_properties.SelectedItem = Variables.Indexing_Property;
                }
            }
            // Counted only when no count is stored yet, so reopening the dialog reuses the earlier
            // result.
            if (Variables.IFC_Count_References == null)
                Variables.IFC_Count_References = proyect.Count_BIM_Elements();

            Initializing = false;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // If marking is on and both Indexing_Property and Indexing_PSet are null, the dialog
            // beeps and stays open. If either one has a value, the dialog is accepted.
            if (Variables.AddMarkToACode && Variables.Indexing_Property == null && Variables.Indexing_PSet == null)
            {
                System.Media.SystemSounds.Asterisk.Play();
                return;
            }
            DialogResult = true;
            Close();
        }

        private void ChangeVariables(object sender, RoutedEventArgs e)
        {
            if (lockUpdate) return;
            Variables.Assign_BIM_Elements_By_Id = (cb_Assign_Act.IsChecked == true) ? true : false;
            cb_Organize_by_Levels.IsEnabled = Variables.Assign_BIM_Elements_By_Id;
            cb_Create_SbAct.IsEnabled = Variables.Assign_BIM_Elements_By_Id;
            cb_Create_RegAct.IsEnabled = Variables.Assign_BIM_Elements_By_Id;
            cb_Add_Mark_to_ACode.IsEnabled = Variables.Assign_BIM_Elements_By_Id;
            cb_AutoCodes.IsEnabled = Variables.Assign_BIM_Elements_By_Id;

            // Turning off assignment by id unchecks every dependent option, so none of them can
            // stay set.
            if (!Variables.Assign_BIM_Elements_By_Id)
            {
                cb_Organize_by_Levels.IsChecked = false;
                cb_Create_SbAct.IsChecked = false;
                cb_Create_RegAct.IsChecked = false;
                cb_Add_Mark_to_ACode.IsChecked = false;
                cb_AutoCodes.IsChecked = false;
            }

            // If any activity already has sub-activities, the activity-level option is disabled.
            bool subActivities = proyect.AllActivites.Any(x => x.SubActivities.Count > 0);
            Variables.OrganizeByLevels = (cb_Organize_by_Levels.IsChecked == true) ? true : false;
            cb_Create_SbAct.IsEnabled = Variables.OrganizeByLevels;
            cb_Create_RegAct.IsEnabled = Variables.OrganizeByLevels && !subActivities;

            // With levels on and neither sub-option checked, sub-activities become the default.
            // Example: assignment and levels are checked, both sub-options are clear and no
            // activity has sub-activities. Then cb_Create_SbAct gets checked,
            // OrganizeBySubActivities becomes true, im_takt shows and im_standard collapses.
            if (Variables.Assign_BIM_Elements_By_Id && Variables.OrganizeByLevels)
            {
                lockUpdate = true;
                if (cb_Create_SbAct.IsChecked != true)
                    if (cb_Create_RegAct.IsChecked != true)
                        cb_Create_SbAct.IsChecked = true;
                lockUpdate = false;
            }

            // Without levels, both sub-options are cleared, so the flags read below come out
            // false.
            if (!Variables.OrganizeByLevels)
            {
                lockUpdate = true;
                cb_Create_SbAct.IsChecked = false;
                cb_Create_RegAct.IsChecked = false;
                lockUpdate = false;
            }

            Variables.OrganizeBySubActivities = (cb_Create_SbAct.IsChecked == true) ? true : false;
            Variables.OrganizeByActivityLevels = (cb_Create_RegAct.IsChecked == true) ? true : false;
            Variables.AddMarkToACode = (cb_Add_Mark_to_ACode.IsChecked == true) ? true : false;
            cb_sets.IsEnabled = Variables.AddMarkToACode;
            cb_properties.IsEnabled = Variables.AddMarkToACode;

            // Each image shows only when its own option is on together with level organization.
            im_takt.Visibility = Variables.OrganizeBySubActivities && Variables.OrganizeByLevels ? Visibility.Visible : Visibility.Collapsed;
            im_standard.Visibility = Variables.OrganizeByActivityLevels && Variables.OrganizeByLevels ? Visibility.Visible : Visibility.Collapsed;

            SetColors();
            lockUpdate = false;
        }

        public void SetColors()
        {
            // Checked options show in red and unchecked ones in black.
            cb_Assign_Act.Foreground = (cb_Assign_Act.IsChecked == true) ? Brushes.Red : Brushes.Black;
            cb_Organize_by_Levels.Foreground = (cb_Organize_by_Levels.IsChecked == true) ? Brushes.Red : Brushes.Black;
            cb_Create_SbAct.Foreground = (cb_Create_SbAct.IsChecked == true) ? Brushes.Red : Brushes.Black;
            cb_Create_RegAct.Foreground = (cb_Create_RegAct.IsChecked == true) ? Brushes.Red : Brushes.Black;
            cb_Add_Mark_to_ACode.Foreground = (cb_Add_Mark_to_ACode.IsChecked == true) ? Brushes.Red : Brushes.Black;
            cb_AutoCodes.Foreground = (cb_AutoCodes.IsChecked == true) ? Brushes.Red : Brushes.Black;
        }

        private void AutoCodes(object sender, RoutedEventArgs e)
        {
            // Guards against a call before the cb_AutoCodes field is assigned, such as a Checked
            // event raised while InitializeComponent builds the window.
            if (cb_AutoCodes == null) return;
            // This handler is separate from ChangeVariables and does not check lockUpdate, so the
            // flag is written even while lockUpdate is true.
            Variables.IFC_AutoACodesByClassAndType = (cb_AutoCodes.IsChecked == true) ? true : false;
            cb_AutoCodes.Foreground = (cb_AutoCodes.IsChecked == true) ? Brushes.Red : Brushes.Black;
        }

        private void cb_sets_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Initializing || cb_sets.SelectedItem == null) return;
            Variables.Indexing_PSet = cb_sets.SelectedItem.ToString();
            // Properties are sorted alphabetically and the first one is selected, which raises
            // cb_properties_SelectionChanged and records it. Example: a set holding "Mark" and
            // "Id" lists "Id", "Mark" and stores "Id". An empty set gets index -1, no property is
            // recorded, and the earlier Indexing_Property stays.
            cb_properties.ItemsSource = Variables.ListaPropInPSets[Variables.Indexing_PSet].OrderBy(x => x).ToList();
            cb_properties.SelectedIndex = (Variables.ListaPropInPSets[Variables.Indexing_PSet].Count > 0) ? 0 : -1;
        }

        private void cb_properties_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Initializing || cb_properties.SelectedItem == null) return;
            Variables.Indexing_Property = cb_properties.SelectedItem.ToString();
        }

        private void KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Space) Button_Click(null, null);
        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            // Offers one Spanish help document. Show opens the help window without blocking this
            // dialog.
            var names = new List<System.Tuple<string, string>> { System.Tuple.Create("Spanish", "Information_Structure_SP.xps") };
            var help = new ShowHelp("Bases de Datos de Precios y Sistema de Clasificación", names);
            help.Show();
        }
    }
}
