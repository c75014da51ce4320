/*
 * Handles commands of the main window: confirmed deletion of a baseline or a control record, the
 * earned value line toggles, find and replace over the project's activities, a search for the
 * activities linked to a BIM object, highlighting of matches, sorting of levels, and opening
 * dialogs for user variables, info, help documents and videos. The search keeps
 * Current_Act_Index_Match and Prev_Act_Index_Match between calls, so each Find call resumes after
 * the last match and wraps around Proyect.AllActivites. A search runs between LockUpdate and
 * clearing lockUpdate, and then the WBS and graph panels are refreshed. Both the dialog setup and
 * its buttons end up in Find, which picks its branch from FindActivity.SearchType and Action.
 */
using Microsoft.Win32;
using Microsoft.Windows.Controls.Ribbon;
using Lanravio;
using Lanravio.Dialogos;
using Lanravio.Properties;
using Smart.Dialogos;
using Smart.Objetos;
using Smart.Paneles;
using Syncfusion.Windows.Controls.Grid;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;


namespace Smart
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Metodos

        #region Borrar Baseline

        /// <summary>
        /// Either argument may be null, and each non-null one gets its own Yes/No confirmation, so
        /// passing both can show two prompts. Answering No leaves the project and all panels
        /// untouched.
        /// </summary>
        private void DeleteBase(BaseLineRep baseLineRep, ControlRep controlRep)
        {
            if (baseLineRep != null)
            {
                if (MessageBox.Show(Lanravio.Properties.Resources.Are_you_sure_, Lanravio.Properties.Resources.Delete_Confirmation, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The baseline is removed from the project before the histograms recompute
                    // with a null baseline, so the earned value and the S-curve are rebuilt
                    // without it. The S-curve is redrawn only when the histogram view is off. Then
                    // the control panel and the Gantt drop their baseline display and the window's
                    // BaseLine field is cleared.
                    Proyect.RemoveBaseLine(baseLineRep);
                    pn_Histograms.ComputeBaseLine(null, false);
                    pn_Histograms.ComputeEarnValue(false);
                    if (!Variables.Histogram_ShowHistogram) pn_Histograms.DrawSCurve();
                    pn_control.SetBaseLine(null, null);
                    pn_gantt.HiddeBaseLine();
                    BaseLine = null;
                }
            }

            if (controlRep != null)
            {
                if (MessageBox.Show(Lanravio.Properties.Resources.Are_you_sure_, Lanravio.Properties.Resources.Delete_Confirmation, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The current control is cleared before the record is removed. Then the Gantt
                    // sets its last control line and the control panel is emptied.
                    Proyect.CurrentControl = null;
                    Proyect.RemoveControl(controlRep);
                    pn_gantt.SetLastControlLine();
                    pn_control.SetControl(null, null);

                    // Actual cost is recomputed before earned value here, and earned value gets
                    // true, while the baseline branch passes false.
                    pn_Histograms.ComputeActualCost(false);
                    pn_Histograms.ComputeEarnValue(true);
                }
            }
        }

        #endregion

        #region Mostrar / Ocultar líneas de EVM

        /// <summary>
        /// Shared handler for the five earned value toggle buttons. The null check skips any call
        /// made while one of the named buttons is still null, such as during window initialization.
        /// A null IsChecked counts as hidden because GetValueOrDefault turns it into false.
        /// </summary>
        private void UpdateEVMVisuals(object sender, RoutedEventArgs e)
        {
            if (tbt_earn_value != null && tbt_planned_value != null && tbt_actual_cost_remainig_budget != null && tbt_remainig_budget != null && tbt_actual_cost != null)
            {
                pn_Histograms.ShowEarnedValue = tbt_earn_value.IsChecked.GetValueOrDefault();
                pn_Histograms.ShowPlannedValue = tbt_planned_value.IsChecked.GetValueOrDefault();
                pn_Histograms.ShowActualCostRemainigBudget = tbt_actual_cost_remainig_budget.IsChecked.GetValueOrDefault();
                pn_Histograms.ShowRemainigBudget = tbt_remainig_budget.IsChecked.GetValueOrDefault();
                pn_Histograms.ShowActualCost = tbt_actual_cost.IsChecked.GetValueOrDefault();
                // All five flags are set before this single redraw, so the lines are refreshed
                // once and not once per flag.
                pn_Histograms.UpdateLienVisuals();
            }
        }

        #endregion


        #region Delegates


        /// <summary>
        /// Acts only when the argument is a BimObject and ignores any other value. It switches the
        /// find dialog to BIM mode: only the BIM option is enabled, checked and bold, the replace
        /// controls are hidden, and the height is fixed at 225. It then calls Mostrar with the
        /// IfcObject search type and runs Find at once with null sender and args.
        /// </summary>
        private void SetUpFind(object oFind)//4D Assign
        {

            // if type is BimObject it is for 4d
            if (oFind is BimObject bimObject)
            {
                FindActivity.rb_Id.IsEnabled = false;
                FindActivity.rb_Name.IsEnabled = false;
                FindActivity.rb_Description.IsEnabled = false;
                FindActivity.rb_BIM.IsEnabled = true;

                FindActivity.rb_BIM.IsChecked = true;

                FindActivity.tb_Replace.Visibility = Visibility.Collapsed;
                FindActivity.rctb_Find2.Visibility = Visibility.Collapsed;
                FindActivity.bt_Replace.Visibility = Visibility.Collapsed;
                FindActivity.bt_Replace_All.Visibility = Visibility.Collapsed;
                FindActivity.cb_CaseSensitive.Visibility = Visibility.Hidden;
                FindActivity.tb_search.Visibility = Visibility.Visible;
                FindActivity.lb_ReplaceBy.Visibility = Visibility.Hidden;

                FindActivity.rb_Id.FontWeight = FontWeights.Normal;
                FindActivity.rb_Name.FontWeight = FontWeights.Normal;
                FindActivity.rb_Description.FontWeight = FontWeights.Normal;
                FindActivity.rb_BIM.FontWeight = FontWeights.Bold;

                FindActivity.Height = 225;

                FindActivity.Mostrar(FindActivity.SearchTypes.IfcObject, bimObject, true);
                Find(null, null);
            }
        }

        #endregion

        #region Find and Replace

        /// <summary>
        /// Runs one search step for the current dialog action. The search and replace texts are
        /// read once at the start, and the local functions share Find1, Find2 and those texts
        /// through closure. The matched field text is left in Find1 and the replacement preview in
        /// Find2.
        /// </summary>
        private void Find(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            // findCoincidences counts matches in the Id/Name/Description branch. indexTries counts
            // visited indices, so a full lap over the list can be detected.
            int findCoincidences = 0;
            int indexTries = 0;
            string searchText = FindActivity.Text_To_Find;
            string Find1 = "";
            string Find2 = "";
            string Replace = FindActivity.Text_For_Replace;

            // FUNCIONES LOCALES
            void Expand_GridNode_if_collapsed(int index)
            {
                // Expands the tree to show the activity, then scrolls the first selected node into
                // view. The record index becomes a scroll offset at 22 per row, so record 10 gives
                // an offset of 220. If no node is selected, the tree is expanded but not scrolled.
                Tr_activities2.ExpandItem(Proyect.AllActivites[index]);
                GridTreeNode selectedNode = Tr_activities2.treeGrid.InternalGrid.SelectedNodes.FirstOrDefault();
                if (selectedNode != null)
                {
                    var recordIndex = Tr_activities2.treeGrid.InternalGrid.GetRecordsIndexFromItem(selectedNode.Item);
                    Tr_activities2.treeGrid.InternalGrid.VScrollBar.Value = recordIndex * 22;
                }
            }

            // Tests the field chosen by the radio buttons (Id, Name or Description) with an
            // ordinal comparison that ignores case unless casesensitive is set. It returns false
            // for index -1, the "no current match" marker. On a match, Find1 holds the whole field
            // text.
            bool Found_Txt_match(int index)
            {
                bool result = false;
                StringComparison stringComparison = FindActivity.casesensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

                if (index == -1)
                {
                    return false;
                }

                if (FindActivity.rb_Id.IsChecked.Value)
                {
                    result = Proyect.AllActivites[index].Id.IndexOf(searchText, stringComparison) >= 0;
                }
                else if (FindActivity.rb_Name.IsChecked.Value)
                {
                    result = Proyect.AllActivites[index].Name.IndexOf(searchText, stringComparison) >= 0;
                }
                else if (FindActivity.rb_Description.IsChecked.Value)
                {
                    result = Proyect.AllActivites[index].Description.IndexOf(searchText, stringComparison) >= 0;
                }

                if (result)
                {
                    if (FindActivity.rb_Id.IsChecked.Value)
                    {
                        Find1 = Proyect.AllActivites[index].Id;
                    }
                    else if (FindActivity.rb_Name.IsChecked.Value)
                    {
                        Find1 = Proyect.AllActivites[index].Name;
                    }
                    else if (FindActivity.rb_Description.IsChecked.Value)
                    {
                        Find1 = Proyect.AllActivites[index].Description;
                    }
                }

                // With a non-empty replacement, Find2 gets a preview of the replaced field. For
                // example, field "Pour slab", search "slab" and replace "deck" give "Pour deck".
                // The text is escaped, so characters such as "." match literally in the
                // ignore-case path. With an empty replacement, Find2 keeps its previous value.
                if (Replace != "")
                {
                    Find2 = FindActivity.casesensitive
                        ? Find1.Replace(searchText, Replace)
                        : Regex.Replace(Find1, Regex.Escape(searchText), Replace, RegexOptions.IgnoreCase);
                }

                return result;
            }

            // Refills both rich text boxes from Find1 and Find2 and marks the search text in the
            // first and the replacement text in the second.
            void Highlight()
            {
                FindActivity.rctb_Find1.Document.Blocks.Clear();
                FindActivity.rctb_Find1.AppendText(Find1);
                TextHighlight(FindActivity.rctb_Find1, searchText);

                FindActivity.rctb_Find2.Document.Blocks.Clear();
                FindActivity.rctb_Find2.AppendText(Find2);
                TextHighlight(FindActivity.rctb_Find2, Replace);
            }

            // Writes the replaced text back into the checked field and notifies UpdateActivity
            // with a field key. The new value is built from Find1 and not from the value read just
            // before, so this must run right after a successful Found_Txt_match on the same index.
            void Replace_text(int index)
            {
                string Result = "";

                if (FindActivity.rb_Id.IsChecked.Value)
                {
                    Result = Proyect.AllActivites[index].Id;
                    Result = FindActivity.casesensitive
                        ? Find1.Replace(searchText, Replace)
                        : Regex.Replace(Find1, Regex.Escape(searchText), Replace, RegexOptions.IgnoreCase);

                    Proyect.AllActivites[index].Id = Result;

                    UpdateActivity(Proyect.AllActivites[index], "identificador");
                }
                else if (FindActivity.rb_Name.IsChecked.Value)
                {
                    Result = Proyect.AllActivites[index].Name;
                    Result = FindActivity.casesensitive
                        ? Find1.Replace(searchText, Replace)
                        : Regex.Replace(Find1, Regex.Escape(searchText), Replace, RegexOptions.IgnoreCase);

                    Proyect.AllActivites[index].Name = Result;

                    UpdateActivity(Proyect.AllActivites[index], "Name");
                }
                else if (FindActivity.rb_Description.IsChecked.Value)
                {
                    Result = Proyect.AllActivites[index].Description;
                    Result = FindActivity.casesensitive
                        ? Find1.Replace(searchText, Replace)
                        : Regex.Replace(Find1, Regex.Escape(searchText), Replace, RegexOptions.IgnoreCase);

                    Proyect.AllActivites[index].Description = Result;

                    UpdateActivity(Proyect.AllActivites[index], "Name");
                }
            }

            // PROCEDIMIENTO
            LockUpdate();

            #region Id, Name, Description

            if (FindActivity.SearchType == FindActivity.SearchTypes.NameAndId)
            {
                // An empty search text returns at once with no message and no change to the match
                // indices.
                if (searchText == "")
                {
                    UnlockUpdate();
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    return;
                }

                // Replace first rewrites the current match if it still matches, then falls through
                // to the loop below. One click therefore replaces and moves on to the next match.
                if (FindActivity.Action == "Replace")
                {
                    if (Found_Txt_match(Current_Act_Index_Match))
                    {
                        Replace_text(Current_Act_Index_Match);

                        UpdateActivity(null, null);

                        Prev_Act_Index_Match = Current_Act_Index_Match;
                    }
                }

                // The loop increments before it checks, so the start index itself is skipped. A
                // current match at 4 makes 5 the first index checked, and with no current match
                // the search starts just after First_Act_Index.
                int Indice_Actual = Current_Act_Index_Match == -1 ? First_Act_Index : Current_Act_Index_Match;

                findCoincidences = 0;

                while (true)
                {
                    Indice_Actual++;

                    indexTries++;

                    //Vuelvo al principio de la lista
                    if (Indice_Actual >= Proyect.AllActivites.Count)
                    {
                        // Wraps to the start of the list: with 10 activities, index 10 becomes 0.
                        Indice_Actual = 0;
                    }

                    // With 10 activities, tries 1 to 10 examine all of them and try 11 ends the
                    // lap. Both match indices are reset to -1, and the closing messages below use
                    // that to report that the whole list was analyzed.
                    if (indexTries > Proyect.AllActivites.Count)
                    {
                        string msg = Lanravio.Properties.Resources.Dialog_Find_All_Analyzed_Text_1;
                        msg = msg + "\n" + Lanravio.Properties.Resources.Dialog_Find_All_Analyzed_Text_2;
                        MessageBox.Show(FindActivity, msg, FindActivity.Action, MessageBoxButton.OK);
                        Current_Act_Index_Match = -1;
                        Prev_Act_Index_Match = -1;
                        break;
                    }

                    // Find and Replace stop at the first new match: they select it, expand and
                    // scroll the tree, highlight the texts and navigate to it. Replace All instead
                    // rewrites each match and keeps going, so it always ends through the full lap
                    // above. Each index is visited once per lap, which ends the run even when the
                    // new text still matches.
                    if (Found_Txt_match(Indice_Actual) == true)
                    {
                        findCoincidences++;

                        Prev_Act_Index_Match = Current_Act_Index_Match;
                        Current_Act_Index_Match = Indice_Actual;

                        if (FindActivity.Action != "Replace All")
                        {
                            SelectedActivity(Proyect.AllActivites[Indice_Actual], null);
                            Expand_GridNode_if_collapsed(Indice_Actual);
                            Highlight();
                            GoToSelectedActivity(null, null);
                            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

                            break;
                        }

                        if (FindActivity.Action == "Replace All")
                        {
                            Replace_text(Indice_Actual);

                            UpdateActivity(null, null);

                            Prev_Act_Index_Match = Current_Act_Index_Match;
                            Current_Act_Index_Match = Indice_Actual;
                        }
                    }
                }

                // The lock is cleared before the WBS and graph panels refresh the selected
                // activity, so those refreshes happen after the search has finished.
                lockUpdate = false;
                pn_WBS2.UpdateSelectedActivity();
                pn_graph.UpdateSelectedActivity();
            }

            #endregion

            #region 4D Assign

            // Looks for the next final activity, after the current match, that has a quantity
            // whose property item has the same entity label and model id as the searched BIM
            // object. Both values are compared as strings, and activities that are not final are
            // stepped over.
            if (FindActivity.SearchType == FindActivity.SearchTypes.IfcObject)
            {

                #region Buscamos en las propiedades de las tareas y si las encontramos en más tareas

                FindActivity.rctb_Find1.Document.Blocks.Clear();
                string objeto2String = ((BimObject)FindActivity.ObjectToFind).ID;
                string objeto2Model = ((BimObject)FindActivity.ObjectToFind).ModelId;

                // Start index and wrap-around work as in the text search, and indexTries carries
                // on from zero because the text branch did not run.
                var IndiceActual = Current_Act_Index_Match == -1 ? First_Act_Index : Current_Act_Index_Match;

                while (true)
                {
                    IndiceActual++;
                    indexTries++;

                    //Vuelvo al principio de la lista
                    if (IndiceActual >= Proyect.AllActivites.Count)
                    {
                        IndiceActual = 0;
                    }

                    Activity task = Proyect.AllActivites[IndiceActual];

                    if (task.IsFinal)
                    {
                        if (indexTries > Proyect.AllActivites.Count)
                        {
                            string msg2 = Lanravio.Properties.Resources.Dialog_Find_All_Analyzed_Text_1;
                            msg2 = msg2 + "\n" + Lanravio.Properties.Resources.Dialog_Find_All_Analyzed_Text_2;
                            MessageBox.Show(FindActivity, msg2, FindActivity.Action, MessageBoxButton.OK);
                            Current_Act_Index_Match = -1;
                            Prev_Act_Index_Match = -1;
                            break;
                        }

                        bool somethingSelected = false;

                        foreach (PropertyItemAssignment varItem in task.Quantities)
                        {
                            string objeto1String = varItem.PropertyItem.EntityLabel.ToString();
                            string objeto1Model = varItem.PropertyItem.ModelId;

                            if (objeto2String == objeto1String && objeto2Model == objeto1Model)
                            {
                                // On the first matching quantity, the activity's Id and Name are
                                // shown in the first box. The activity is selected and navigated
                                // to, the BIM context selection is updated, the tree node is
                                // expanded and the index is kept as the current match.
                                Prev_Act_Index_Match = task.DisplayIndex;

                                FindActivity.rctb_Find1.Document.Blocks.Clear();
                                FindActivity.rctb_Find1.AppendText("Id:\t" + task.Id);
                                FindActivity.rctb_Find1.AppendText("\rName:\t" + task.Name);
                                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

                                SelectedActivity(Proyect.AllActivites[IndiceActual], null);
                                GoToSelectedActivity(null, null);
                                pl_bim.Update_Context_Selection(null);
                                Expand_GridNode_if_collapsed(IndiceActual);
                                Current_Act_Index_Match = IndiceActual;
                                somethingSelected = true;
                                break;
                            }
                        }

                        // The break inside the foreach only leaves the quantity loop, so this flag
                        // is needed to leave the outer while.
                        if (somethingSelected == true)
                        {
                            break;
                        }
                    }
                }
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                #endregion

                lockUpdate = false;
                pn_WBS2.UpdateSelectedActivity();
                pn_graph.UpdateSelectedActivity();
            }
            #endregion

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;


            // The BIM branch never increments findCoincidences, so a BIM lap that ends without a
            // match always gives "no coincidences" here. After a successful Find or Replace the
            // current index is not -1 and no message is shown.
            if (Current_Act_Index_Match == -1 && findCoincidences == 0)
            {
                MessageBox.Show(FindActivity, Lanravio.Properties.Resources.No_coincidences_were_found, FindActivity.Action, MessageBoxButton.OK);

                return;
            }
            else if (Current_Act_Index_Match == -1 && Prev_Act_Index_Match == -1)
            {
                string msg = Lanravio.Properties.Resources.No_more_coincidences_were_found;

                if (FindActivity.Action == "Replace All")
                {
                    msg = msg + "\n" + findCoincidences.ToString() + " " + Lanravio.Properties.Resources.changes;
                }

                MessageBox.Show(FindActivity, msg, FindActivity.Action, MessageBoxButton.OK);
            }


        } //Find()

        /// <summary>
        /// First resets the whole box to black text on white at normal weight, so the highlights
        /// from the previous call are removed. It then walks the document run by run and collects a
        /// range for each occurrence of the escaped word. Only after the walk are the ranges styled
        /// red on yellow and bold, so the walk itself sees the text unchanged. Matches are searched
        /// within a single text run, so an occurrence split across two runs is not found.
        /// </summary>
        private void TextHighlight(System.Windows.Controls.RichTextBox rtb, string word)
        {
            rtb.SelectAll();
            rtb.Selection.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty,new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black));
            rtb.Selection.ApplyPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White));
            rtb.Selection.ApplyPropertyValue(System.Windows.Documents.TextElement.FontWeightProperty, FontWeights.Normal);

            string pattern = Regex.Escape(word);
            // The compiled regex is used only when the search is case sensitive. The ignore-case
            // path calls the static Regex.Matches with the same escaped pattern.
            Regex regex = new Regex(pattern, RegexOptions.Compiled);

            System.Windows.Documents.TextPointer navigator = rtb.Document.ContentStart;
            List<System.Windows.Documents.TextRange> coincidences = new List<System.Windows.Documents.TextRange>();

            while (navigator != null)
            {
                if (navigator.GetPointerContext(System.Windows.Documents.LogicalDirection.Forward) == System.Windows.Documents.TextPointerContext.Text)
                {
                    string textRun = navigator.GetTextInRun(System.Windows.Documents.LogicalDirection.Forward);

                    MatchCollection matches;

                    if (FindActivity.casesensitive)
                    {
                        matches = regex.Matches(textRun);
                    }
                    else
                    {
                        matches = Regex.Matches(textRun, pattern, RegexOptions.IgnoreCase);
                    }

                    foreach (Match match in matches)
                    {
                        System.Windows.Documents.TextPointer startIndex = navigator.GetPositionAtOffset(match.Index);
                        // The range ends word.Length characters after the match start, because the
                        // escaped pattern matches the literal word.
                        System.Windows.Documents.TextPointer endIndex = startIndex.GetPositionAtOffset(word.Length);
                        System.Windows.Documents.TextRange textRange = new System.Windows.Documents.TextRange(startIndex, endIndex);
                        coincidences.Add(textRange);
                    }
                }
                navigator = navigator.GetNextContextPosition(System.Windows.Documents.LogicalDirection.Forward);
            }

            foreach (System.Windows.Documents.TextRange textRange in coincidences)
            {
                textRange.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red));
                textRange.ApplyPropertyValue(System.Windows.Documents.TextElement.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Yellow));
                textRange.ApplyPropertyValue(System.Windows.Documents.TextElement.FontWeightProperty, FontWeights.Bold);
            }

        }


        #endregion

        # region Sort Levels

        /// <summary>
        /// In-place insertion sort of Proyect.Levels by Position in ascending order. The strict
        /// greater-than test keeps levels with equal positions in their existing order. Positions
        /// [3,1,2] become [1,3,2] after the first pass and [1,2,3] after the second.
        /// </summary>
        private void SortLevelsbyPosition(object sender, RoutedEventArgs e)
        {
            //Insertion Sort
            for (int i = 1; i < Proyect.Levels.Count; i++)
            {
                DLevel key = Proyect.Levels[i];
                int j = i - 1;
                while (j >= 0 && Proyect.Levels[j].Position > key.Position)
                {
                    Proyect.Levels[j + 1] = Proyect.Levels[j];
                    j--;
                }
                Proyect.Levels[j + 1] = key;
            }
        }

        #endregion

        #region User Variables

        /// <summary>
        /// Does nothing while Variables.IFC_Play4D is true. A non-null sender is cast to a
        /// MenuItem, and its CommandParameter string selects the field shown first. The dialog is
        /// modal, and the budget panel's main values are refreshed after it closes.
        /// </summary>
        private void ShowUserVariables(object sender, RoutedEventArgs e)
        {
            if (Variables.IFC_Play4D == true)
            {
                return;
            }

            UserVariables user_variables = new UserVariables();

            if (sender != null)
            {
                user_variables.SelectField((String)((MenuItem)sender).CommandParameter);
            }

            user_variables.ShowDialog();

            pn_budget.Update_Main_Values();
        }

        #endregion

        #region ShowImages

        /// <summary>
        /// Maximiza la imagen del zona del estudio de lugar
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>

        private void AbrirImagen(object sender, RoutedEventArgs e)
        {
            // Delegates to the line-of-balance panel, which opens the image.
            pn_lob.AbrirImagen();
        }

        #endregion


        /// <summary>
        /// Opens the info dialog as a modal window.
        /// </summary>
        private void ShowLanravioInfo(object sender, RoutedEventArgs e)
        {
            Lanravio.Dialogos.Info f_Info = new Lanravio.Dialogos.Info();
            f_Info.ShowDialog();
        }

        /// <summary>
        /// The menu item's CommandParameter selects a title and a list of (language, file name)
        /// pairs for the help viewer, and one key supplies two languages. An unknown key is not
        /// rejected: the viewer still opens with an empty title and no items. The viewer opens with
        /// Show, so it is not modal.
        /// </summary>
        private void WhitePaper_Click(object sender, RoutedEventArgs e)
        {
            string lang = ((MenuItem)sender).CommandParameter.ToString();
            string whiter_paper_name = "";

            List<Tuple<string, string>> Items = new List<Tuple<string, string>>();

            switch (lang)
            {
                case "BIM_Basics":
                    whiter_paper_name = "Building Information Modeling (BIM) Basics.";
                    Items.Add(Tuple.Create("English", "BIM_Basics_EN.xps"));
                    break;

                case "Information_Structure":
                    whiter_paper_name = "Information Structure; Databases and Classification Systems.";
                    Items.Add(Tuple.Create("Spanish", "Information_Structure_SP.xps"));
                    break;

                case "Visual_Modes":
                    whiter_paper_name = "The 3D BIM model Viewport.";
                    Items.Add(Tuple.Create("English", "Visual_Modes_EN.xps"));
                    break;

                case "Quantity_Take-Off":
                    whiter_paper_name = "The Project Quantity Takeoff Process.";
                    Items.Add(Tuple.Create("English", "Quantity_Takeoff_EN.xps"));
                    break;

                case "PDM Graphs":
                    whiter_paper_name = "The Precedence Diagraming MeCthod; History, Principles and Evolution.";
                    Items.Add(Tuple.Create("English", "PDM_Graphs_EN.xps"));
                    break;

                case "Criticallity":
                    whiter_paper_name = "Cases of criticality with Lanravio Project.";
                    Items.Add(Tuple.Create("English", "Criticallity_EN.xps"));
                    break;

                case "QualityControl":
                    whiter_paper_name = "The DCM 14-point Schedule Assessment.";
                    Items.Add(Tuple.Create("English", "Quality_Control_EN.xps"));
                    break;

                case "PoweBITemplates":
                    whiter_paper_name = "Power BI Templates for Program and Portfolio Management.";
                    Items.Add(Tuple.Create("Spanish", "PoweBI_Templates_SP.xps"));
                    Items.Add(Tuple.Create("English", "PoweBI_Templates_EN.xps"));
                    break;

                case "PrintCharts":
                    whiter_paper_name = "How to print the Gantt, Project Charts, and some tips.";
                    Items.Add(Tuple.Create("English", "How_to_print_the_Gantt_chart_EN.xps"));
                    break;

                default: break;
            }

            Lanravio.Dialogos.ShowHelp showHelp = new Lanravio.Dialogos.ShowHelp(whiter_paper_name, Items);
            showHelp.Show();

        }

        /// <summary>
        /// The menu item's CommandParameter picks an embed address for the video window. An unknown
        /// key returns without opening anything, unlike WhitePaper_Click. The player opens with
        /// Show, so it is not modal.
        /// </summary>
        private void YouTubePlayer_Click(object sender, RoutedEventArgs e)
        {
            string videoNumber = ((MenuItem)sender).CommandParameter.ToString();

            string SourceURL = "";

            switch (videoNumber)
            {
                case "Video 1.1":
                    SourceURL = "https://www.youtube.com/embed/ZjJBt0wFFFA?si=ouudS9BDyCLTGW27";
                    break;

                case "Video 1.2":
                    SourceURL = "https://www.youtube.com/embed/5JyY7P_kmkg?si=CZehms5MOm2xBpUQ";
                    break;

                case "Video 2.1":
                    SourceURL = "https://www.youtube.com/embed/HyKWRzJDYo4?si=gtUGZHWgxrN6XNnD";
                    break;

                case "Video 2.2":
                    SourceURL = "https://www.youtube.com/embed/zGOYPUkgG8Q?si=Fmmq9CAET6lFGXHz";
                    break;

                case "Video 2.3":
                    SourceURL = "https://www.youtube.com/embed/Pfavfz4xyxk?si=nmzMyXVVJ3pbg8Ip";
                    break;

                case "Video 2.4":
                    SourceURL = "https://www.youtube.com/embed/MFjNpVJCfxE?si=RBK4LllLlNBCMUYo";
                    break;

                case "Video 3.1":
                    SourceURL = "https://www.youtube.com/embed/ctFP9zj1kvM?si=VLerieNsXttRjfO6";
                    break;

                case "Video 3.2":
                    SourceURL = "https://www.youtube.com/embed/eD8KovPw2EA?si=WjnQ1e2jhNtofw5T";
                    break;

                case "Video 3.3":
                    SourceURL = "https://www.youtube.com/embed/3mPbWEudMl4?si=UiT28XyJUMqWSmle";
                    break;

                case "Video 4.1":
                    SourceURL = "https://www.youtube.com/embed/IH-U2bIv8q8?si=PYrDqbuteVivbzQM";
                    break;

                case "Video 4.2":
                    SourceURL = "https://www.youtube.com/embed/7y8MW_feP8g?si=32PWFMVMjfD-A2ZE";
                    break;

                case "Video 5.1":
                    SourceURL = "https://www.youtube.com/embed/V8ozNkfc4rA?si=5Mme_XEBrndIO_eO";
                    break;

                case "Video 5.2":
                    SourceURL = "https://www.youtube.com/embed/UNikOLAOA2U?si=uKV_YTh9eI9JM_6Q";
                    break;

                default: return;
            }

            Lanravio.Dialogos.YoutubePlayer youtubeVideo_window = new Lanravio.Dialogos.YoutubePlayer(SourceURL);
            youtubeVideo_window.Show();
        }

        #endregion
    }
}
