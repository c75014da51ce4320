/*
 * Lets the user choose one of the model's IFC classification systems and previews, as a tree, how
 * its reference codes would split into nested chapters under a chosen separator or positional
 * schema. The constructor caches every classification reference and fills the shared
 * Variables.ListaPropInPSets with property-set names and their property names. Each option control
 * writes its value into static Variables (or proyect.IFCModel) and calls FillTreeGrid, which
 * rebuilds the whole preview from that shared state. Next stores the separator, sets Result and
 * closes, while Escape closes without touching Result.
 */
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Xbim.Common;
using Xbim.Ifc4.Interfaces;

namespace Lanravio.Dialogos
{
    public partial class IFCIndexingOptions : System.Windows.Window
    {
        /// <summary>
        /// Stays false unless Next runs, so callers can tell a confirmed wizard from a cancelled
        /// one.
        /// </summary>
        public bool Result;
        private IEnumerable<IIfcClassification> ClasificationSystems;
        public Proyect ProjectResult;
        private Proyect proyect;
        string IFCschema;
        /// <summary>
        /// Per-reference element counts keyed by Identification, filled by bt_count_items_Click and
        /// read by FillTreeGrid only while Variables.IFC_Count_References is not null.
        /// </summary>
        private Dictionary<string, int> IFC_Count_All_References;

        public IFCIndexingOptions(IEnumerable<IIfcClassification> clasificationSystems, Proyect p)
        {
            InitializeComponent();

            // Hooked on the containing window so Escape and Return reach KeyDown whichever control
            // has focus.
            System.Windows.Window.GetWindow(this).KeyDown += new System.Windows.Input.KeyEventHandler(this.KeyDown);
            this.Owner = System.Windows.Application.Current.MainWindow;
            this.Focus();
            proyect = p;
            ClasificationSystems = clasificationSystems;

            // Cached once here; cb_ClassSystems_SelectionChanged filters this list for each chosen
            // system instead of rescanning the store.
            proyect.IFCModel.IFC_All_References = proyect.IFCStore.Instances.OfType<IIfcClassificationReference>().ToList();

            cb_ClassSystems.ItemsSource = ClasificationSystems;
            cb_ClassSystems.IsEnabled = ClasificationSystems.Count() > 0;
            rb_sep_char_criterion.IsEnabled = ClasificationSystems.Count() > 0;
            // With no systems the index is -1, so nothing is selected and the separator criterion
            // cannot be picked.
            cb_ClassSystems.SelectedIndex = ClasificationSystems.Count() > 0 ? 0 : -1;
            tb_separador.Text = Variables.IFC_ACodeSeparator.ToString();
            tb_schema.Text = Variables.IFC_ACodeSchema;

            rb_Add_Bloque_AsActivity.IsEnabled = Variables.IFC_Add_ACodeMarcaBloque;
            rb_Add_Bloque_AsChapter.IsEnabled = Variables.IFC_Add_ACodeMarcaBloque;
            tb_Sufix.Text = proyect.IFCModel.Name;

            // Shared static dictionary, cleared so it reflects only the model opened in this
            // dialog.
            Variables.ListaPropInPSets.Clear();
            IFCschema = proyect.IFCStore.SchemaVersion.ToString();

            // The branches differ in the interface namespace used; the Ifc2X3 branch keeps only
            // single-value properties and shows an alert, and any other schema leaves the
            // dictionary empty.
            if (IFCschema == "Ifc2X3")
            {
                tb_ifc_alert.Visibility = Visibility.Visible;

                // First pass creates an empty list per distinct set name so the second pass can
                // index by name without a missing-key exception.
                foreach (var prop in proyect.IFCStore.Instances.OfType<Xbim.Ifc2x3.Interfaces.IIfcPropertySet>().Where(x => x.Name != null).Select(x => x.Name).Distinct())
                    if (!Variables.ListaPropInPSets.ContainsKey(prop.Value)) Variables.ListaPropInPSets.Add(prop.Value, new List<string>());

                foreach (var item in proyect.IFCStore.Instances.OfType<Xbim.Ifc2x3.Interfaces.IIfcPropertySet>().Where(x => x.Name != null))
                    foreach (var subitem in item.HasProperties.OfType<IIfcPropertySingleValue>())
                        if (!Variables.ListaPropInPSets[item.Name].Contains(subitem.Name))
                            Variables.ListaPropInPSets[item.Name].Add(subitem.Name);

            }
            else if (IFCschema == "Ifc4")
            {
                tb_ifc_alert.Visibility = Visibility.Hidden;

                foreach (var prop in proyect.IFCStore.Instances.OfType<IIfcPropertySet>().Where(x => x.Name != null).Select(x => x.Name).Distinct())
                    if (!Variables.ListaPropInPSets.ContainsKey(prop.Value)) Variables.ListaPropInPSets.Add(prop.Value, new List<string>());

                foreach (var item in proyect.IFCStore.Instances.OfType<IIfcPropertySet>().Where(x => x.Name != null))
                    foreach (var subitem in item.HasProperties)
                        if (!Variables.ListaPropInPSets[item.Name].Contains(subitem.Name))
                            Variables.ListaPropInPSets[item.Name].Add(subitem.Name);
            }

            Variables.ListaPropInPSets = Variables.ListaPropInPSets.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value); //Ordenando la lista
        }

        private void FillTreeGrid()
        {
            // Text and check handlers can fire while the XAML is still loading, before
            // tb_SchemaResult exists, or before any system has set the filtered references.
            if (IFCschema == null || tb_SchemaResult == null || proyect.IFCModel.IFC_ReferencesForSelectedSystem == null)
                return;

            tb_SchemaResult.Items.Clear();

            TreeViewItem ProjectNode = new TreeViewItem { Header = "Project" };
            tb_SchemaResult.Items.Add(ProjectNode);
            ProjectNode.FontWeight = FontWeights.Bold;
            ProjectNode.IsExpanded = true;

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            tb_separador.Background = System.Windows.Media.Brushes.White;
            tb_SchemaResult.BorderBrush = System.Windows.Media.Brushes.Black;

            string SchemaDate = "";
            // The date is printed only when present and later than DateTime.MinValue; otherwise
            // the label shows an empty date.
            if (proyect.IFCModel.SelectedClassSystem.EditionDate != null && (DateTime)proyect.IFCModel.SelectedClassSystem.EditionDate.Value > DateTime.MinValue)
                SchemaDate = ((DateTime)proyect.IFCModel.SelectedClassSystem.EditionDate.Value).ToString("yyyy-MM-dd");

            tb_ifc_schema.Text = IFCschema + " / " + proyect.IFCModel.SelectedClassSystem.Name + "\tVer: " + proyect.IFCModel.SelectedClassSystem.Edition + "\tDate: " + SchemaDate;

            // Each distinct identification becomes exactly one leaf; sorting makes siblings appear
            // in code order.
            List<string> List_of_Acodes = proyect.IFCModel.IFC_ReferencesForSelectedSystem.Select(o => o.Identification.ToString()).Distinct().ToList();
            List_of_Acodes.Sort();
            int Total_Items = 0;

            foreach (var item in List_of_Acodes)
            {
                string[] Nodes_For_Acode;
                // Separator mode splits on every character of the separator, so "." turns
                // "01.02.03" into ["01","02","03"], and a separator ".-" would split on either
                // character.
                if (Variables.IFC_AutoACodes_Positional) Nodes_For_Acode = Proyect.Acode_Schema_transform(item);
                else Nodes_For_Acode = item.Split(Variables.IFC_ACodeSeparator.ToCharArray());

                #region Marca Bloque
                // The marker is appended as the last piece (activity) or inserted first (chapter):
                // ["01","02"] with marker "M" becomes ["01","02","M"] or ["M","01","02"].
                if (Variables.IFC_Add_ACodeMarcaBloque && Variables.IFC_ACodeMarcaBloque != "")
                {
                    Array.Resize(ref Nodes_For_Acode, Nodes_For_Acode.Length + 1);
                    if (Variables.IFC_ACodeMarcaBloqueAsActivity)
                    {
                        Nodes_For_Acode[Nodes_For_Acode.Length - 1] = Variables.IFC_ACodeMarcaBloque;
                    }
                    else
                    {
                        //Move elements one spot.
                        for (int i = Nodes_For_Acode.Length - 1; i > 0; i--)
                        {
                            Nodes_For_Acode[i] = Nodes_For_Acode[i - 1];
                        }
                        Nodes_For_Acode[0] = Variables.IFC_ACodeMarcaBloque;
                    }
                }
                #endregion

                TreeViewItem Node_for_Search = ProjectNode;
                string Node_complete = "";

                // All pieces but the last become chapter nodes whose header is the cumulative
                // path; with "." the pieces ["01","02","03"] give nodes "01" and "01.02" before
                // the leaf, and a node with the same header at the same level is reused rather
                // than duplicated.
                for (int i = 0; i < (Nodes_For_Acode.Length - 1); i++)
                {
                    if (Variables.IFC_AutoACodes_Positional)
                    {
                        // Positional pieces are joined without separators, except that one
                        // separator is inserted after a marker placed in front.
                        if (Variables.IFC_Add_ACodeMarcaBloque && i == 1 && !Variables.IFC_ACodeMarcaBloqueAsActivity) Node_complete = Node_complete + Variables.IFC_ACodeSeparator; // Adding 2nd separator after  Variables.IFCMarcaBloqueArbol marker position shift.
                        Node_complete = Node_complete + Nodes_For_Acode[i];
                    }
                    else Node_complete = Node_complete + (i > 0 ? Variables.IFC_ACodeSeparator : "") + Nodes_For_Acode[i];

                    TreeViewItem Node = new TreeViewItem { Header = Node_complete };
                    TreeViewItem Item_search = Node_for_Search.Items.Cast<TreeViewItem>().FirstOrDefault(x => x.Header.ToString() == Node.Header.ToString());
                    if (Item_search == null)
                    {
                        Node_for_Search.Items.Add(Node);
                        Node.IsExpanded = true;
                        Node_for_Search = Node;
                    }
                    else
                        Node_for_Search = Item_search;
                }

                if (Variables.IFC_AutoACodes_Positional)
                {
                    if (Variables.IFC_Add_ACodeMarcaBloque && Variables.IFC_ACodeMarcaBloqueAsActivity)
                        Node_complete = Node_complete + Variables.IFC_ACodeSeparator + Nodes_For_Acode.Last();
                    else
                        Node_complete += Nodes_For_Acode.Last();
                }
                else
                    Node_complete = Node_complete + (Nodes_For_Acode.Last() != "" && Nodes_For_Acode.Count() > 1 ? Variables.IFC_ACodeSeparator : "") + Nodes_For_Acode.Last();

                TreeViewItem Item = new TreeViewItem();
                // item came from this same list, so a match exists; its Description is preferred,
                // falling back to Name.
                var ClassifReference = proyect.IFCModel.IFC_ReferencesForSelectedSystem.FirstOrDefault(x => x.Identification.ToString() == item);
                string ClassifReferenceItemName = "";

                if (ClassifReference.Description != null && ClassifReference.Description != "") ClassifReferenceItemName = ClassifReference.Description.ToString();
                else if (ClassifReference.Name != null) ClassifReferenceItemName = ClassifReference.Name.ToString();

                if (Variables.IFC_Count_References != null)
                {
                    // The indexer throws if an identification is missing from the counts
                    // dictionary.
                    int count = IFC_Count_All_References[ClassifReference.Identification.ToString()];
                    Item.Header = Node_complete + " (" + count.ToString("N0") + " items)" + "\t - " + ClassifReferenceItemName;
                    Total_Items += count;
                }
                else Item.Header = Node_complete + "\t - " + ClassifReferenceItemName;

                Node_for_Search.Items.Add(Item);
                Item.FontWeight = FontWeights.Normal;
            }
            // The root shows the sum of all leaf counts only when counts are active.
            ProjectNode.Header = ProjectNode.Header.ToString() + (Variables.IFC_Count_References != null ? " (" + Total_Items.ToString("N0") + " items)" : "");

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }
        private void Next(object sender, RoutedEventArgs e)
        {
            Variables.IFC_ACodeSeparator = tb_separador.Text;
            Variables.Create_Proyect_From_Wizard = true;
            Result = true;
            Close();
        }
        private void tb_separador_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (tb_separador == null) return;
            Variables.IFC_ACodeSeparator = tb_separador.Text;
            FillTreeGrid();
        }

        private void tb_schema_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any character outside 1-9, including 0, removes the last character, assuming it was
            // the one just typed: "30" becomes "3"; the assignment re-raises this handler.
            if (Regex.IsMatch(tb_schema.Text, "[^1-9]")) tb_schema.Text = tb_schema.Text.Remove(tb_schema.Text.Length - 1);
            // Stops the re-raised event from rebuilding the tree a second time.
            if (Variables.IFC_ACodeSchema == tb_schema.Text) return; //No changes
            Variables.IFC_ACodeSchema = tb_schema.Text;
            FillTreeGrid();
        }

        private void cb_schema_Checked(object sender, RoutedEventArgs e)
        {
            if (tb_schema == null) return;
            // Reads rb_schema_criterion whichever radio button raised the event, so checked means
            // positional splitting.
            Variables.IFC_AutoACodes_Positional = rb_schema_criterion.IsChecked.Value;
            FillTreeGrid();
        }

        private void cb_ClassSystems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cb_ClassSystems == null) return;
            IIfcClassification SelectedSystem = (IIfcClassification)cb_ClassSystems.SelectedItem;
            proyect.IFCModel.SelectedClassSystem = SelectedSystem;
            // A lazy Where, re-evaluated on each enumeration in FillTreeGrid; the match compares
            // ReferencedSource with the selected system using ==.
            proyect.IFCModel.IFC_ReferencesForSelectedSystem = proyect.IFCModel.IFC_All_References.Where(x => x.ReferencedSource == SelectedSystem);
            // Clearing this hides counts in the rebuilt tree and lets the count button run again
            // for the new system.
            Variables.IFC_Count_References = null;
            FillTreeGrid();
        }

        private void cb_Add_ACodeMarcaBloque_Checked(object sender, RoutedEventArgs e)
        {
            Variables.IFC_Add_ACodeMarcaBloque = cb_Add_ACodeMarcaBloque.IsChecked.Value;
            rb_Add_Bloque_AsActivity.IsEnabled = Variables.IFC_Add_ACodeMarcaBloque;
            rb_Add_Bloque_AsChapter.IsEnabled = Variables.IFC_Add_ACodeMarcaBloque;
            FillTreeGrid();
        }

        private void tb_Sufix_KeyUp(object sender, KeyEventArgs e)
        {
            // Runs on every key release, so the preview follows each keystroke of the marker text.
            Variables.IFC_ACodeMarcaBloque = tb_Sufix.Text;
            FillTreeGrid();
        }

        private void rb_Add_Bloque_AsChapter_Checked(object sender, RoutedEventArgs e)
        {
            // Reads the activity button's state whichever of the two raised the event.
            Variables.IFC_ACodeMarcaBloqueAsActivity = rb_Add_Bloque_AsActivity.IsChecked.Value;
            FillTreeGrid();
        }

        private void bt_count_items_Click(object sender, RoutedEventArgs e)
        {
            // Counting is skipped while Variables.IFC_Count_References is already set.
            if (Variables.IFC_Count_References != null) return;
            IFC_Count_All_References = proyect.Count_BIM_Elements();
            FillTreeGrid();
        }
        private void KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
            // Return, and Space outside a text box, confirm exactly like the Next button.
            if ((e.Key == Key.Space && !(e.OriginalSource is TextBox)) || e.Key == Key.Return) Next(null, null);
        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            // Only a Spanish help document is offered.
            List<Tuple<string, string>> HelpFiles = new List<Tuple<string, string>>();

            HelpFiles.Add(Tuple.Create("Spanish", "Information_Structure_SP.xps"));
            ShowHelp myHelp = new ShowHelp("Bases de Datos de Precios y Sistema de Clasificación", HelpFiles);
            myHelp.Show();
        }
    }
}
