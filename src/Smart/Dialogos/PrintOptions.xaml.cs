/*
 * Builds a print dialog that combines chosen project views (Gantt grid and chart, flow lines,
 * histogram and EVM) into one tall WPF canvas and saves it as an XPS file the user picks. Prepere
 * must run first: it hands over the live panels, and the Print button does nothing until it has.
 * Each view is written to a temporary XPS file in the app data folder. ReadFromXPS then moves that
 * page's elements onto the final canvas at a running vertical offset. Print changes shared state
 * along the way (zoom, tree expansion, histogram mode) and sets it back afterward. Filters can
 * limit the Gantt to matching final activities and their ancestors.
 */
using Lanravio.Dialogos;
using Smart.Objetos;
using Smart.Paneles;
using Syncfusion.Windows.Controls.Grid;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Xps.Packaging;

namespace Smart.Dialogos
{
    /// <summary>
    /// Interaction logic for PrintOptions.xaml
    /// </summary>
    public partial class PrintOptions : Window
    {
        /// <summary>
        /// Live panels from the main window, stored by Prepere; the dialog resizes, zooms and
        /// re-expands these objects directly, so each change shows in the main window until it is
        /// undone.
        /// </summary>
        private ActivityGridV2 activityGrid;
        private Gantt pn_gantt;
        private Proyect proyect;
        /// <summary>
        /// Only Prepere sets this to true; until then the fields are null and the Print button is
        /// ignored.
        /// </summary>
        private bool IsGanttPrepared = false;
        private HistogramsPanel histogramPanel;
        private DataGrid histogramLegend;
        private System.Windows.Controls.Grid EVMLegend;
        private LOB lobPanel;
        private TabItem tabGantt;
        /// <summary>
        /// The view that opened the dialog; "GANTT", "LOB" and "ALL" preselect checkboxes, "GANTT"
        /// also selects the tab once the window renders, and the value is appended to the suggested
        /// file name.
        /// </summary>
        private string sender;
        /// <summary>
        /// Value of Variables.Histogram_ShowHistogram when Prepere ran; it sets the order of the
        /// two ProcessHistogram calls and is the mode restored after printing.
        /// </summary>
        private bool HistogramVisibility;

        public PrintOptions()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            // Called with null arguments so the date pickers' enabled state matches the radio
            // buttons as soon as the controls exist.
            rb_project_Checked(null, null);
        }

        protected override void OnContentRendered(EventArgs e)
        {
            // Only when a tab was supplied and the dialog came from the Gantt view is that tab
            // selected.
            if (tabGantt != null) if (sender == "GANTT") tabGantt.IsSelected = true;
        }

        private void Print(object sender, RoutedEventArgs e)
        {
            // Button handler; without a prior Prepere the panel fields are null, so the click does
            // nothing.
            if (IsGanttPrepared)
                Print();
        }

        /// <summary>
        /// Draws histogramPanel in one of its two modes and writes three temporary XPS files:
        /// scale, chart body and legend. true writes the Histogram files at PrintHistogramHeigth,
        /// false writes the EVM files at PrintEVMHeigth. Trace with an original mode of true: the
        /// first call draws the histogram and flips to EVM; the second draws EVM and flips back.
        /// The pair in Print therefore produces all six files and ends in the starting mode.
        /// </summary>
        private void ProcessHistogram(bool histogram)
        {
            if (histogram)
            {
                // The global flag is set before UpdatePanel so the redraw uses histogram mode.
                Variables.Histogram_ShowHistogram = true;

                // Height is applied and layout updated before UpdatePanel, so the panel redraws at
                // the print height.
                histogramPanel.Height = (double)Variables.PrintHistogramHeigth;
                histogramPanel.UpdateLayout();
                histogramPanel.UpdatePanel();
                XpsDocument XDoc_II = new XpsDocument(Variables.AppDataFolder + "HistogramScale.xps", FileAccess.Write);
                XpsDocument.CreateXpsDocumentWriter(XDoc_II).Write(histogramPanel.HistogramScale);
                // Each document is closed right after writing so ReadFromXPS can open the same
                // path for reading later.
                XDoc_II.Close();

                histogramPanel.PrintEventPrepare();
                XpsDocument XDoc_I = new XpsDocument(Variables.AppDataFolder + "Histogram.xps", FileAccess.Write);
                XpsDocument.CreateXpsDocumentWriter(XDoc_I).Write(histogramPanel.g_Histograms);
                XDoc_I.Close();

                XpsDocument XDoc_III = new XpsDocument(Variables.AppDataFolder + "HistogramLegend.xps", FileAccess.Write);
                XpsDocument.CreateXpsDocumentWriter(XDoc_III).Write(histogramLegend);
                XDoc_III.Close();

                // Switches the flag and the two legends to the other mode, so the panel is ready
                // for the next call with the opposite argument.
                Variables.Histogram_ShowHistogram = false;
                histogramLegend.Visibility = Visibility.Collapsed;
                EVMLegend.Visibility = Visibility.Visible;
            }
            else
            {
                Variables.Histogram_ShowHistogram = false;

                // Same steps as the histogram branch, but at the EVM print height and writing the
                // EVM file set.
                histogramPanel.Height = (double)Variables.PrintEVMHeigth;
                histogramPanel.UpdateLayout();
                histogramPanel.UpdatePanel();
                XpsDocument XDoc_II = new XpsDocument(Variables.AppDataFolder + "EVMScale.xps", FileAccess.Write);
                XpsDocument.CreateXpsDocumentWriter(XDoc_II).Write(histogramPanel.HistogramScale);
                XDoc_II.Close();

                histogramPanel.PrintEventPrepare();
                XpsDocument XDoc_I = new XpsDocument(Variables.AppDataFolder + "EVM.xps", FileAccess.Write);
                XpsDocument.CreateXpsDocumentWriter(XDoc_I).Write(histogramPanel.g_Histograms);
                XDoc_I.Close();

                XpsDocument XDoc_III = new XpsDocument(Variables.AppDataFolder + "EVMLegend.xps", FileAccess.Write);
                XpsDocument.CreateXpsDocumentWriter(XDoc_III).Write(EVMLegend);
                XDoc_III.Close();

                Variables.Histogram_ShowHistogram = true;
                histogramLegend.Visibility = Visibility.Visible;
                EVMLegend.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Stores the live panels Print will draw from and saves the current histogram mode for
        /// later restoring. It preselects the include checkboxes from sender; any other sender
        /// leaves them as the XAML sets them. It also shows the stored LOB print height in the
        /// combo.
        /// </summary>
        public void Prepere(Gantt pn_gantt, ActivityGridV2 activityGrid, Proyect proyect, HistogramsPanel histogramPanel,
                            DataGrid histogramLegend, System.Windows.Controls.Grid EVMLegend, LOB lobPanel, string sender, TabItem tabGantt)
        {
            this.pn_gantt = pn_gantt;
            this.activityGrid = activityGrid;
            this.proyect = proyect;
            this.histogramPanel = histogramPanel;
            this.histogramLegend = histogramLegend;
            this.EVMLegend = EVMLegend;
            this.lobPanel = lobPanel;
            this.sender = sender;
            this.tabGantt = tabGantt;
            HistogramVisibility = Variables.Histogram_ShowHistogram;
            IsGanttPrepared = true;

            if (sender == "GANTT") cb_include_gantt.IsChecked = true;
            if (sender == "LOB") cb_include_flowlines.IsChecked = true;
            if (sender == "ALL")
            {
                cb_include_gantt.IsChecked = true;
                cb_include_flowlines.IsChecked = true;
                cb_include_histogram.IsChecked = true;
                cb_include_emv.IsChecked = true;
            }

            // Inverse of cb_LOB_Heith_SelectionChanged; a stored height other than 750, 1000 or
            // 1500 leaves the combo selection unchanged.
            switch (Variables.PrintLOBHeigth)
            {
                case 750:
                    cb_LOB_Heith.SelectedIndex = 0;
                    break;

                case 1000:
                    cb_LOB_Heith.SelectedIndex = 1;
                    break;

                case 1500:
                    cb_LOB_Heith.SelectedIndex = 2;
                    break;
            }
        }

        /// <summary>
        /// Validates the options, applies zoom and filters, asks for a target file, then builds the
        /// canvas from top to bottom: header, Gantt, flow lines, histogram, EVM. Each section adds
        /// its height to actualHeigth. The result is written as XPS and opened. A validation
        /// failure returns and leaves the dialog open. After the try block, the restore steps and
        /// Close run whether the user saved, cancelled or an error was caught.
        /// </summary>
        public void Print()
        {
            // Range mode needs both dates, a from date strictly before the to date, and both dates
            // inside the Gantt calendar; equal dates, for example, are rejected.
            if ((rb_range.IsChecked == true) && ((dp_from_date.SelectedDate == null) || (dp_to_date.SelectedDate == null) ||
                                                (dp_from_date.SelectedDate >= dp_to_date.SelectedDate) ||
                                                (dp_from_date.SelectedDate < pn_gantt.gantt_calendar.CaledarStartDate) ||
                                                (dp_to_date.SelectedDate > pn_gantt.gantt_calendar.CaledarFinishDate)))
            {
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Print_Option_Error_Date_Text_1 + "\n" + Lanravio.Properties.Resources.Dialog_Print_Option_Error_Date_Text_2,
                                Lanravio.Properties.Resources.Dialog_Print_Option_Error_Date_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if ((cb_include_gantt.IsChecked == false) && (cb_include_flowlines.IsChecked == false) && (cb_include_histogram.IsChecked == false) &&
                 (cb_include_emv.IsChecked == false))
            {
                MessageBox.Show(Lanravio.Properties.Resources.Dialog_Print_Option_Error_Selection_Text_1 + "\n" + Lanravio.Properties.Resources.Dialog_Print_Option_Error_Selection_Text_2,
                                Lanravio.Properties.Resources.Dialog_Print_Option_Error_Selection_Cap, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The current zoom is saved before the 1:1 print zoom is applied, so it can be
            // restored near the end.
            double OldZoom = Variables.ActualScale;
            if (rb_origian_size.IsChecked.Value)
            {
                activityGrid.ApplyPrintZoom(1);
            }

            // A combo item whose text begins with "All" means no filter on that field; each combo
            // needs a selected item here.
            string Name_Responsible = cb_byResponsible.SelectedItem.ToString();
            string Name_Department = cb_byDepartment.SelectedItem.ToString();
            string Name_Phase = cb_byPhase.SelectedItem.ToString();
            string Name_Zone = cb_byZone.SelectedItem.ToString();

            bool applyFilters = (!Name_Responsible.StartsWith("All")) ||
                                (!Name_Department.StartsWith("All")) ||
                                (!Name_Phase.StartsWith("All")) ||
                                (!Name_Zone.StartsWith("All"));

            // Records the expansion of every activity so the tree can be put back after printing.
            Dictionary<ActivityNode, bool> expand_dict = new Dictionary<ActivityNode, bool>();
            if (applyFilters)
            {
                foreach (ActivityNode act in proyect.AllActivites.Cast<ActivityNode>())
                {
                    expand_dict[act] = act.Expanded;
                }

                // Only final activities are tested, and each must match every active filter to be
                // kept.
                List<Activity> Selected_Finals = new List<Activity>();
                foreach (Activity act in proyect.AllActivites.Where(x => x.IsFinal))
                {
                    if (!Name_Responsible.StartsWith("All") && act.Responsible.Name != Name_Responsible) continue;
                    if (!Name_Department.StartsWith("All") && act.Department.Name != Name_Department) continue;
                    if (!Name_Phase.StartsWith("All") && act.Phase.Name != Name_Phase) continue;
                    if (!Name_Zone.StartsWith("All") && act.Zone.Name != Name_Zone) continue;
                    Selected_Finals.Add(act);
                }

                // Adds each ancestor once. For example, a matching activity under parent P and
                // grandparent G gives {activity, P, G}.
                List<Activity> TopParents = new List<Activity>(Selected_Finals);
                foreach (Activity act in Selected_Finals)
                {
                    for (Activity parent = ((ActivityNode)act).Parent; parent != null; parent = ((ActivityNode)parent).Parent)
                        if (!TopParents.Contains(parent))
                            TopParents.Add(parent);
                }

                // Empty only when no final activity matched, because ancestors are added only for
                // matches.
                if (TopParents.Count == 0)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Dialog_Print_Filters_Error_Text_1, Lanravio.Properties.Resources.Dialog_Print_Filters_Error_Cap, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Expands everything, then sets each node's Expanded to whether its activity is a
                // match or an ancestor of one. UpdateGridNode from the root refreshes the grid.
                activityGrid.treeGrid.ExpandAllNodes();
                foreach (GridTreeNode node in activityGrid.treeGrid.InternalGrid.Nodes)
                {
                    Activity act = (Activity)node.Item;
                    node.Expanded = TopParents.Contains(act);
                }
                activityGrid.UpdateGridNode(activityGrid.treeGrid.InternalGrid.Nodes[0], false);
            }

            try
            {
                // Suggested file name is the project name followed by sender.
                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = proyect.Name + " -  " + sender,
                    DefaultExt = ".xps",
                    Filter = "XPS Document (.xps)|*.xps",
                    RestoreDirectory = true,
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                    double actualHeigth = 0;
                    // Width starts as the tree grid's width; the chart width for the printed span
                    // is added below.
                    double actualWidth = activityGrid.treeGrid.ActualWidth;
                    double offset = 0;

                    pn_gantt.GetScale();

                    if (rb_range.IsChecked.Value)
                    {
                        // Adds the chart width between the two picked dates. offset is the chart
                        // width from the calendar start up to the day before the from date, and
                        // chart pieces are shifted left by it. Example: a from date 10 days after
                        // the calendar start gives an offset covering the start through day 9.
                        actualWidth += pn_gantt.GetWidthBetweenDates(dp_from_date.SelectedDate.Value, dp_to_date.SelectedDate.Value);
                        offset = pn_gantt.GetWidthBetweenDates(pn_gantt.gantt_calendar.CaledarStartDate, dp_from_date.SelectedDate.Value.AddDays(-1));
                    }
                    else
                    {
                        // Project mode does the same using the project's start and finish.
                        actualWidth += pn_gantt.GetWidthBetweenDates(proyect.ProjectStart, proyect.ProjectFinish);
                        offset = pn_gantt.GetWidthBetweenDates(pn_gantt.gantt_calendar.CaledarStartDate, proyect.ProjectStart.AddDays(-1));

                    }
                    // The single canvas written to the output file; sections are stacked on it by
                    // actualHeigth.
                    Canvas FinalDocument = new Canvas();

                    //--------------------------
                    //       Logo y Titulo
                    //--------------------------

                    Canvas LogoTitle = new Canvas
                    {
                        Height = 100,
                        Width = activityGrid.treeGrid.InternalGrid.ActualWidth + pn_gantt.ActualWidth,
                    };
                    // White rectangle the size of the header gives the title band an opaque
                    // background.
                    Rectangle rectangle2 = new Rectangle
                    {
                        Height = 100,
                        Width = activityGrid.treeGrid.InternalGrid.ActualWidth + pn_gantt.ActualWidth,
                        Fill = Brushes.White
                    };
                    LogoTitle.Children.Add(rectangle2);
                    rectangle2.HorizontalAlignment = HorizontalAlignment.Left;

                    // The title uses the Id and Name of the project's first top-level activity. It
                    // is placed at the grid's width, 30 from the top.
                    TextBlock NamePM = new TextBlock
                    {
                        Text = proyect.Activities.First.Value.Id + " - " + proyect.Activities.First.Value.Name,
                        FontWeight = FontWeights.Bold,
                        FontSize = 40
                    };
                    Canvas.SetLeft(NamePM, activityGrid.treeGrid.InternalGrid.ActualWidth);
                    Canvas.SetTop(NamePM, 30);
                    LogoTitle.Children.Add(NamePM);

                    // The logo is drawn only if a file exists at CompanyLogoPath, which
                    // Change_Logo overwrites. With the Gantt it is 114 high at offset 10, so it
                    // reaches 24 past the 100-high header; otherwise it is 90 high at offset 5.
                    if (File.Exists(Variables.CompanyLogoPath))
                    {
                        BitmapImage logo = new BitmapImage();
                        logo.BeginInit();
                        // OnLoad reads the whole file at EndInit and IgnoreImageCache skips cached
                        // copies, so a logo replaced by Change_Logo shows its current contents.
                        logo.CacheOption = BitmapCacheOption.OnLoad;
                        logo.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        logo.UriSource = new Uri(Variables.CompanyLogoPath);
                        logo.EndInit();
                        Image logoI = new Image
                        {
                            Source = logo,
                            Height = cb_include_gantt.IsChecked.Value ? 114 : 90,
                        };
                        int s = cb_include_gantt.IsChecked.Value ? 10 : 5;
                        Canvas.SetLeft(logoI, s);
                        Canvas.SetTop(logoI, s);

                        LogoTitle.Children.Add(logoI);
                    }

                    // Every later section starts below the 100-high header.
                    actualHeigth += LogoTitle.Height;
                    FinalDocument.Children.Add(LogoTitle);

                    //--------------------------
                    //        GANTT CHART
                    //--------------------------

                    if (cb_include_gantt.IsChecked == true)
                    {
                        // The grid is arranged at its own width and pn_gantt.ArrangeHeight before
                        // it is written to XPS.
                        activityGrid.treeGrid.InternalGrid.Arrange(new Rect(new Size(activityGrid.treeGrid.InternalGrid.ActualWidth, pn_gantt.ArrangeHeight)));
                        XpsDocument ggrid = new XpsDocument(Variables.AppDataFolder + "GanttGrid.xps", FileAccess.Write);
                        XpsDocument.CreateXpsDocumentWriter(ggrid).Write(activityGrid.treeGrid.InternalGrid);
                        ggrid.Close();

                        ggrid = new XpsDocument(Variables.AppDataFolder + "GanttChart.xps", FileAccess.Write);
                        XpsDocument.CreateXpsDocumentWriter(ggrid).Write(pn_gantt.g_gantt);
                        ggrid.Close();

                        // Counts visible activities that are not sub-activities, allows 22 per
                        // row, and adds the calendar header height. For example, 10 rows and a 46
                        // header give 266.
                        double gSize = 0;
                        for (int i = 0; i < proyect.AllActivites.Count; i++)
                        {
                            if (!proyect.AllActivites[i].IsSubActivity && proyect.AllActivites[i].Visible)
                            {
                                ++gSize;
                            }
                        }
                        gSize *= 22;
                        gSize += pn_gantt.gantt_calendar.ActualHeight;

                        // Grid content is clipped to gSize and placed 34 below the section top,
                        // next to the chart canvas.
                        Canvas gridCanvas = new Canvas();
                        ReadFromXPS(Variables.AppDataFolder + "GanttGrid.xps", gridCanvas);
                        gridCanvas.Width = activityGrid.treeGrid.ActualWidth;
                        gridCanvas.Height = gSize;
                        gridCanvas.ClipToBounds = true;
                        gridCanvas.Background = Brushes.White;
                        FinalDocument.Children.Add(gridCanvas);
                        Canvas.SetTop(gridCanvas, actualHeigth + 34);

                        // The chart is placed at the section top, right of the grid, with height
                        // gSize + 68. Its content is shifted left by offset so the clipped view
                        // begins at the first printed date.
                        Canvas GanttChart = new Canvas();
                        ReadFromXPS(Variables.AppDataFolder + "GanttChart.xps", GanttChart, -offset, 0);
                        GanttChart.Width = pn_gantt.ActualWidth;
                        GanttChart.Height = gSize + 68;
                        GanttChart.ClipToBounds = true;
                        FinalDocument.Children.Add(GanttChart);
                        Canvas.SetLeft(GanttChart, gridCanvas.Width);
                        Canvas.SetTop(GanttChart, actualHeigth);

                        // The section advances by gSize only, not by the chart canvas's extra 68.
                        actualHeigth += gSize;
                    }

                    //--------------------------
                    //        FLOW LINES
                    //--------------------------

                    if (cb_include_flowlines.IsChecked == true)
                    {
                        // Prepares the LOB panel and has it write its parts to XPS files, given
                        // the grid width and total width. It returns the file paths and the
                        // section heights.
                        lobPanel.PrintEventPrepare();

                        lobPanel.PrintEventPrint(activityGrid.treeGrid.InternalGrid.ActualWidth, actualWidth,
                                                 out string file,
                                                 out double height_act,
                                                 out string file_I,
                                                 out double height_act_I,
                                                 out string file_II,
                                                 out double height_act_II,
                                                 out string file_III);
                        // The chart body goes right of the grid, shifted by offset. file_II and
                        // file_III sit at x 0 with their transforms reset, the second 60 lower.
                        ReadFromXPS(file, FinalDocument, activityGrid.treeGrid.ActualWidth - offset, actualHeigth);
                        ReadFromXPS(file_II, FinalDocument, 0, actualHeigth, true);
                        ReadFromXPS(file_III, FinalDocument, 0, actualHeigth + 60, true);

                        // A background is drawn only when a path is set and ShowLOBBackground is
                        // on. Its height is the section height minus 115 and its width keeps the
                        // image's aspect ratio. Example: a 1000×500 image with height_act 1115
                        // gives a rectangle 1000 high and 2000 wide.
                        if (proyect.BackGroundImagePath != null && proyect.BackGroundImagePath != "" && Variables.ShowLOBBackground)
                        {
                            /*Fill the background*/
                            ImageBrush imageBrush = new ImageBrush
                            {
                                Opacity = 0.3
                            };

                            BitmapImage backgroundImage = new BitmapImage();
                            backgroundImage.BeginInit();
                            backgroundImage.CacheOption = BitmapCacheOption.OnLoad;
                            backgroundImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                            backgroundImage.UriSource = new Uri(proyect.BackGroundImagePath);
                            backgroundImage.EndInit();

                            imageBrush.ImageSource = backgroundImage;
                            double FitHeigth = height_act - 115;
                            Rectangle backgroundRect = new Rectangle
                            {
                                Fill = imageBrush,
                                Height = FitHeigth,
                                Width = backgroundImage.Width * FitHeigth / backgroundImage.Height
                            };
                            // Added after the flow-line elements at the same default z-index, so
                            // it covers them at 30% opacity, at x 80 and 88 below the section top.
                            FinalDocument.Children.Add(backgroundRect);
                            Canvas.SetLeft(backgroundRect, 80);
                            Canvas.SetTop(backgroundRect, actualHeigth + 88);
                        }
                        actualHeigth += height_act;

                        // The part in file_I goes below the main flow-line section, and its height
                        // is added after it.
                        ReadFromXPS(file_I, FinalDocument, 0, actualHeigth);
                        actualHeigth += height_act_I;

                        lobPanel.PrintEventComplete();
                    }


                    // Both modes are always rendered, whatever the checkboxes say. Histogram
                    // first, then EVM, when the original mode is histogram, and the reverse
                    // otherwise, so the saved mode is back in place afterward.
                    ProcessHistogram(HistogramVisibility);
                    ProcessHistogram(!HistogramVisibility);
                    //--------------------------
                    //         HISTOGRAM
                    //--------------------------
                    if (cb_include_histogram.IsChecked == true)
                    {
                        // Body goes right of the grid, shifted by offset; the legend sits at x 0.
                        // The scale sits at the grid's width, 60 plus the larger of 5% of
                        // cv_hist's height or 17 below the top. Example: cv_hist 400 high gives
                        // max(20, 17) = 20, so 80 below.
                        ReadFromXPS(Variables.AppDataFolder + "Histogram.xps", FinalDocument, activityGrid.treeGrid.ActualWidth - offset, actualHeigth);
                        ReadFromXPS(Variables.AppDataFolder + "HistogramLegend.xps", FinalDocument, 0, actualHeigth);
                        ReadFromXPS(Variables.AppDataFolder + "HistogramScale.xps", FinalDocument,
                                    activityGrid.treeGrid.ActualWidth, actualHeigth + 60 + Math.Max(((histogramPanel.cv_hist.Height * 0.05)), 17), true);
                        // The section advances by the histogram panel's actual height.
                        actualHeigth += histogramPanel.ActualHeight;
                    }

                    //--------------------------
                    //            EVM
                    //--------------------------
                    if (cb_include_emv.IsChecked == true)
                    {
                        // Same layout as the histogram section, using the EVM files; both sections
                        // advance by histogramPanel.ActualHeight.
                        ReadFromXPS(Variables.AppDataFolder + "EVM.xps", FinalDocument, activityGrid.treeGrid.ActualWidth - offset, actualHeigth);
                        ReadFromXPS(Variables.AppDataFolder + "EVMLegend.xps", FinalDocument, 0, actualHeigth);
                        ReadFromXPS(Variables.AppDataFolder + "EVMScale.xps", FinalDocument,
                                    activityGrid.treeGrid.ActualWidth, actualHeigth + 60 + Math.Max(((histogramPanel.cv_hist.Height * 0.05)), 17), true);
                        actualHeigth += histogramPanel.ActualHeight;
                    }

                    // Adds a 20 bottom margin and arranges the detached canvas at the final size
                    // before it is written.
                    var FinalSize = new Size(actualWidth, actualHeigth + 20);
                    FinalDocument.Arrange(new Rect(FinalSize));

                    // The composed canvas is written to the chosen file, which is then opened with
                    // Process.Start.
                    using (XpsDocument print = new XpsDocument(saveFileDialog.FileName, FileAccess.Write))
                    {
                        XpsDocument.CreateXpsDocumentWriter(print).Write(FinalDocument);
                        print.Close();

                        Process.Start(saveFileDialog.FileName);
                    }

                    // Temporary files are deleted only on this success path; after a cancel or a
                    // caught error they stay in the app data folder.
                    File.Delete(Variables.AppDataFolder + "GanttGrid.xps");
                    File.Delete(Variables.AppDataFolder + "GanttChart.xps");
                    File.Delete(Variables.AppDataFolder + "Histogram.xps");
                    File.Delete(Variables.AppDataFolder + "HistogramLegend.xps");
                    File.Delete(Variables.AppDataFolder + "HistogramScale.xps");
                    File.Delete(Variables.AppDataFolder + "EVM.xps");
                    File.Delete(Variables.AppDataFolder + "EVMLegend.xps");
                    File.Delete(Variables.AppDataFolder + "EVMScale.xps");
                }
            }
            catch (Exception ex)
            {
                // Shows any error's message; the restore steps below still run.
                MessageBox.Show(ex.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The steps from here on run after a save, a cancel or a caught error.
            if (cb_include_gantt.IsChecked == true)
                activityGrid.PrintEventComplete();

            // Restores the saved histogram mode when the global flag no longer matches it.
            if (HistogramVisibility != Variables.Histogram_ShowHistogram)
            {
                Variables.Histogram_ShowHistogram = HistogramVisibility;
                histogramLegend.Visibility = (HistogramVisibility) ? Visibility.Visible : Visibility.Collapsed;
                EVMLegend.Visibility = (HistogramVisibility) ? Visibility.Collapsed : Visibility.Collapsed;
            }

            if (cb_include_flowlines.IsChecked == true)
                lobPanel.PrintEventComplete();

            // Expands everything, then collapses each node whose activity was saved as collapsed;
            // activities with no grid node are skipped.
            if (applyFilters)
            {
                activityGrid.treeGrid.ExpandAllNodes();
                foreach (ActivityNode act in proyect.AllActivites.Cast<ActivityNode>())
                {
                    GridTreeNode node = activityGrid.treeGrid.InternalGrid.Nodes.Find(x => (Activity)x.Item == act);
                    if (node != null && !expand_dict[act])
                        activityGrid.treeGrid.CollapseNode(node);
                }
                activityGrid.UpdateGridNode(activityGrid.treeGrid.InternalGrid.Nodes[0], false);
            }

            // Zoom is restored only in original-size mode, the same condition under which it was
            // changed.
            if (rb_origian_size.IsChecked.Value)
            {
                activityGrid.ApplyPrintZoom(OldZoom);
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            Close();
        }

        /// <summary>
        /// Opens an XPS file and, for each document it references, takes the root of the first
        /// page. Every element is moved onto Result at left DeltaX and top DeltaY with z-index 0.
        /// When reset is true, any transform is replaced with identity. Only the first page of each
        /// document is read.
        /// </summary>
        private void ReadFromXPS(string Path, Canvas Result, double DeltaX = 0, double DeltaY = 0, bool reset = false)
        {
            using (XpsDocument doc = new XpsDocument(Path, FileAccess.Read))
            {
                FixedDocument fixedDoc;

                FixedDocumentSequence fds = doc.GetFixedDocumentSequence();
                foreach (DocumentReference item in fds.References)
                {
                    fixedDoc = item.GetDocument(true);

                    System.Windows.Documents.FixedPage p = fixedDoc.Pages[0].GetPageRoot(true);

                    // Always takes index 0, because removing a child shifts the rest down; the
                    // loop ends once the page is empty.
                    while (p.Children.Count > 0)
                    {
                        FrameworkElement aux = p.Children[0] as FrameworkElement;
                        Panel.SetZIndex(aux, 0);
                        Canvas.SetTop(aux, DeltaY);
                        if (reset)
                        {
                            Matrix mGantt = Matrix.Identity;
                            aux.RenderTransform = new MatrixTransform(mGantt);
                        }
                        Canvas.SetLeft(aux, DeltaX);
                        // The element is removed from the page before being added, since a WPF
                        // element can have only one parent.
                        p.Children.Remove(aux);

                        Result.Children.Add(aux);
                    }
                }
            }
        }

        //---------------------------------
        //             RIB_BAR
        //---------------------------------

        private void Change_Logo(object sender, RoutedEventArgs e)
        {
            // Copies the chosen JPEG or PNG over CompanyLogoPath, replacing any earlier logo;
            // Print picks it up the next time it builds the header.
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "All supported graphics" +
                   "|*.jpg;*.jpeg;*.png" +
                   "|JPEG (*.jpg;*.jpeg)|*.jpg;*.jpeg" +
                   "|Portable Network Graphic (*.png)|*.png",
                RestoreDirectory = true,
            };

            if (openFileDialog.ShowDialog() == true)
            {
                File.Copy(openFileDialog.FileName, Variables.CompanyLogoPath, true);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Returns when Prepere never ran and there are no panels to reset.
            if (histogramPanel == null)
                return;

            // NaN returns the panel and both legends to automatic height, replacing the print
            // heights ProcessHistogram set; the panel then lays out and redraws.
            histogramPanel.Height = double.NaN;
            histogramLegend.Height = double.NaN;
            EVMLegend.Height = double.NaN;

            histogramPanel.UpdateLayout();
            histogramPanel.UpdatePanel();
        }

        private void cb_LOB_Heith_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Maps the combo index to the LOB print height in Variables; any other index leaves it
            // unchanged. Setting SelectedIndex in Prepere also raises this handler.
            switch (cb_LOB_Heith.SelectedIndex)
            {
                case 0:
                    Variables.PrintLOBHeigth = 750;
                    break;

                case 1:
                    Variables.PrintLOBHeigth = 1000;
                    break;

                case 2:
                    Variables.PrintLOBHeigth = 1500;
                    break;
            }
        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            // Opens a non-modal help window with a single English document.
            List<Tuple<string, string>> helps = new List<Tuple<string, string>>
                {
                    Tuple.Create("English", "How_to_print_the_Gantt_chart_EN.xps")
                };
            ShowHelp w = new ShowHelp("How to print the Gantt, Project Charts, and some tips.", helps);
            w.Show();
        }

        private void cb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Update_selections();
        }

        private void cb_include_Pnael_Changed(object sender, RoutedEventArgs e)
        {
            Update_selections();
        }

        private void Update_selections()
        {
            // Returns while any filter combo has no selection.
            if (cb_byResponsible.SelectedIndex == -1 || cb_byDepartment.SelectedIndex == -1 || cb_byPhase.SelectedIndex == -1 || cb_byZone.SelectedIndex == -1)
                return;

            // Here index 0 of each combo counts as unfiltered.
            bool appliedFilter = (cb_byResponsible.SelectedIndex != 0 ||
                                 cb_byDepartment.SelectedIndex != 0 ||
                                 cb_byPhase.SelectedIndex != 0 ||
                                 cb_byZone.SelectedIndex != 0);
            cb_include_gantt.IsEnabled = true;
            // Any active filter limits the print to the Gantt: it is checked and locked, and the
            // other three are cleared. The same happens when no other view is checked, so the last
            // remaining view is always the Gantt.
            if (appliedFilter || (!cb_include_flowlines.IsChecked.Value && !cb_include_emv.IsChecked.Value && !cb_include_histogram.IsChecked.Value))
            {
                cb_include_gantt.IsChecked = true;
                cb_include_gantt.IsEnabled = false;
                cb_include_flowlines.IsChecked = false;
                cb_include_emv.IsChecked = false;
                cb_include_histogram.IsChecked = false;
            }

            // The other views become available again once every filter is back at index 0.
            cb_include_flowlines.IsEnabled = !appliedFilter;
            cb_include_emv.IsEnabled = !appliedFilter;
            cb_include_histogram.IsEnabled = !appliedFilter;
        }

        private void dp_from_date_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a from date sets the to date one month later minus a day; for example, the
            // 15th gives the 14th of the next month.
            if (dp_from_date.SelectedDate.HasValue)
                dp_to_date.SelectedDate = dp_from_date.SelectedDate.Value.AddMonths(1).AddDays(-1);
        }

        private void dp_to_date_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // A to date on or before the from date is reset to the same one-month default. The
            // comparison is false when either date is null, so nothing changes then.
            if ((dp_to_date.SelectedDate <= dp_from_date.SelectedDate))
                dp_to_date.SelectedDate = dp_from_date.SelectedDate.Value.AddMonths(1).AddDays(-1);
        }

        private void rb_project_Checked(object sender, RoutedEventArgs e)
        {
            // Returns if any of these controls is not yet assigned, for calls made before they are
            // created.
            if (dp_to_date == null || dp_from_date == null || rb_range == null)
                return;

            // The date pickers are enabled only in range mode.
            dp_from_date.IsEnabled = rb_range.IsChecked.Value;
            dp_to_date.IsEnabled = rb_range.IsChecked.Value;
        }
    }
}
