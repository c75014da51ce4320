/*
 * Builds Excel workbooks with ClosedXML from a project's activity tree and its resource chapters.
 * CreateBudgetReport can first write a resources price sheet and a unit-cost sheet. It then writes
 * one sheet per non-final child of the root activity, filled depth-first by its local FillChapter,
 * and can add summary, resource-consumption and table sheets. Cross-sheet formulas are wired
 * through dictionaries filled while writing: cell addresses of unit costs, quantities and executed
 * fractions, and rows keyed by activity GlobalId. The sheets must therefore be produced in that
 * order. Progress goes to the static dp through the WPF dispatcher.
 */
using Smart.Dialogos;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using Xbim.Ifc2x3.MeasureResource;
using Xbim.Ifc2x3.ProductExtension;
using Xbim.Ifc4.MeasureResource;
using Lanravio.Dialogos;
using Lanravio.Properties;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using System.Windows.Media;
using Xbim.Ifc4.ProductExtension;
using System.Drawing;
using Xbim.Common.Step21;

namespace Smart.Reports
{
    /// <summary>
    /// Every member is static, and each public method builds or extends a workbook in a single
    /// call. The only state kept between calls is the dp field.
    /// </summary>
    public sealed class BudgetReport
    {
        /// <summary>
        /// CreateBudgetReport assigns this instance, and so does AddResourcesSheet when it runs as
        /// a standalone resources report. Otherwise AddResourcesSheet and AddTableResourcesSheet
        /// write to whatever instance was last assigned here, so it must already be set when they
        /// are called.
        /// </summary>
        private static DialogoProgreso dp;

        /// <summary>
        /// Writes the whole budget workbook to filePath. PricesDetailed adds the resources and
        /// unit-cost sheets and turns chapter unit costs into formulas. ExportBilling adds billing
        /// price, billing total and balance columns. Summarize_by_Level and Detail_by_Element add
        /// sub-activity and per-element rows, and BuggetSummary, BudgetByResource and Projecttables
        /// add their own sheets. imagepath is concatenated directly with an id and ".png", so it
        /// must already end with a path separator. IDOption picks the element identifier shown in
        /// detail rows.
        /// </summary>
        public static void CreateBudgetReport(Proyect project, string filePath, string imagepath,
            bool LongDescriptions = false, bool PricesDetailed = true, bool ExportBilling = false,
            bool Summarize_by_Level = false, bool Detail_by_Element = false,
            string IDOption = "", bool BuggetSummary = true, bool Projecttables = false,
            bool BudgetByResource = false, bool OnlyResourcesInUse = true, bool ActivityImage = false,
            bool SubactivityImage = false)
        {
            // On any exception the catch block closes the dialog and rethrows, so the dialog is
            // not left open when the error reaches the caller.
            try
            {
                // Ratio of the screen's horizontal DPI to 96, e.g. 1.5 at 144 DPI. It converts
                // picture sizes between pixels and row heights further down.
                double screenScaleFactor = Graphics.FromHwnd(IntPtr.Zero).DpiX / 96;
                // Target picture width for activity images. AddWorksheet recomputes it for each
                // new chapter sheet from that sheet's column widths.
                double ImageColumnsWith = 0.0;
                var workbook = new XLWorkbook();
                // worksheet, row, column and tcolumn are captured by the local functions at the
                // end of this method. AddWorksheet resets them for a new sheet and FillChapter
                // advances row, so the code after each call continues from where the call left
                // off.
                IXLWorksheet worksheet = null;
                int row = 0;
                int column = 0;
                // tcolumn is a moving write cursor: most writes use tcolumn++, so each statement
                // fills the next column to the right.
                int tcolumn = 0;
                // ActRow and SubActRow hold the row of the activity line and of the current
                // sub-activity line inside FillChapter. Later formulas on element rows point back
                // at them.
                int ActRow;
                int SubActRow;
                string foot;
                // Maps a chapter Id to the sheet name actually used when AddWorksheet had to
                // shorten, strip or suffix it. Summary formulas read it to reach the right sheet,
                // and the user is told about every entry after saving.
                Dictionary<string, string> EquivalencesSheetNames = new Dictionary<string, string>();
                // Created and shown before any sheet is written; it is closed either just before
                // saving or in the catch block.
                dp = new DialogoProgreso("Excel Budget Report", "Creating Report", false) { ReportaProgreso = false };
                dp.SetOwner();
                dp.Show();
                //Fill Prices
                var resourceCells = new Dictionary<string, string>();
                if (PricesDetailed)
                {
                    // This has to run before the unit-cost sheet is built, because every resource
                    // row there uses an = formula to one of these addresses.
                    resourceCells = AddResourcesSheet(workbook, project, OnlyResourcesInUse);
                }
                //Fill Workbook
                var cost = new Dictionary<int, string>();
                // Blend factor for row colours: each ARGB channel moves halfway toward 255. For
                // example, channels (200, 0, 128, 255) become (227, 127, 191, 255), since
                // (int)(0.5*55)=27, (int)(0.5*255)=127 and (int)(0.5*127)=63.
                double alfa = 0.5;
                int a;
                int r;
                int g;
                int b;
                int i;
                IXLCell param;
                if (PricesDetailed)
                {
                    // Unit Costs layout: B ID, C Unit, D Name, E consumption, F basic price, G
                    // unit cost. Each final activity gets a bold coloured row followed by one row
                    // per resource it uses.
                    worksheet = workbook.Worksheets.Add(Resources.Unit_Costs);
                    worksheet.ShowGridLines = false;
                    row = 2;
                    column = 2;
                    tcolumn = column;
                    worksheet.Cell(row, tcolumn++).Value = "ID";
                    worksheet.Cell(row, tcolumn++).Value = "Unit";
                    worksheet.Cell(row, tcolumn++).Value = Resources.Name;
                    // Each number format is applied to the whole column just before that column's
                    // header is written, so the data rows inherit it. Here column E gets four
                    // decimals for consumptions.
                    worksheet.Column(tcolumn).Style.NumberFormat.Format = "#,##0.0000";
                    worksheet.Cell(row, tcolumn++).Value = Resources.Consumption;
                    worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Cell(row, tcolumn++).Value = Resources.Basic_Price;
                    worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Cell(row, tcolumn++).Value = Resources.Unit_Cost;
                    // After the last header, tcolumn points one column past the table (H), so the
                    // ranges below use tcolumn - 1 to stop at G.
                    worksheet.Column(tcolumn).AdjustToContents();
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Fill.BackgroundColor = XLColor.Gray;
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    row++;


                    // Dialog updates go through Application.Current.Dispatcher.Invoke. It runs
                    // them synchronously on the dispatcher's thread at Render priority before the
                    // loop continues.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        dp.agragar_linea("Processing Unit Costs Sheet.");
                        dp.ReportarProgreso(0);
                    }, DispatcherPriority.Render);



                    // Visits every activity so that progress covers the whole list, but writes
                    // only final activities; non-final ones have no cost block on this sheet.
                    for (int i1 = 0; i1 < project.AllActivites.Count; i1++)
                    {
                        Activity Act = project.AllActivites[i1];
                        // Integer percentage of activities visited, e.g. 100*37/200 gives 18. The
                        // lambda reads i1 while Invoke blocks, so it sees the current index.
                        Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(100 * i1 / project.AllActivites.Count); }, DispatcherPriority.Render);
                        if (Act.IsFinal)
                        {
                            row++;
                            tcolumn = column;
                            // The leading apostrophe is the spreadsheet text prefix, which keeps
                            // ids such as 01.10 as text instead of turning them into numbers.
                            worksheet.Cell(row, tcolumn++).Value = "'" + Act.Id;
                            worksheet.Cell(row, tcolumn++).Value = Act.Unit;
                            worksheet.Cell(row, tcolumn++).Value = Act.Name;
                            // Consumption and basic price stay blank on the activity row; only the
                            // total in G is filled.
                            worksheet.Cell(row, tcolumn++).Value = null;
                            worksheet.Cell(row, tcolumn++).Value = null;
                            param = worksheet.Cell(row, tcolumn);
                            // Records the activity's G cell, with its sheet name, before the cell
                            // is filled, so that chapter sheets can reference it. A repeated
                            // GlobalId makes Dictionary.Add throw.
                            cost.Add(Act.GlobalId, worksheet.Cell(row, tcolumn).Address.ToStringRelative(true));
                            // The total sums the G cells of the resource rows written right below,
                            // one row per resource. For example, activity row 10 with 3 resources
                            // gives sum(G11:G13); an activity without resources gets 0.
                            if (Act.Resources.Count > 0)
                            {
                                worksheet.Cell(row, tcolumn++).FormulaA1 = "sum(" + param.Address.ColumnLetter + (param.Address.RowNumber + 1) + ":" + param.Address.ColumnLetter + (param.Address.RowNumber + Act.Resources.Count) + ")";
                            }
                            else
                            {
                                worksheet.Cell(row, tcolumn++).Value = 0;
                            }
                            worksheet.Range(row, column, row, tcolumn - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                            worksheet.Range(row, column, row, tcolumn - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                            worksheet.Range(row, column, row, tcolumn - 1).Style.Font.Bold = true;
                            // Lightened version of the activity colour, computed as described at
                            // alfa.
                            a = Act.Color.A + (int)(alfa * (255 - Act.Color.A));
                            r = Act.Color.R + (int)(alfa * (255 - Act.Color.R));
                            g = Act.Color.G + (int)(alfa * (255 - Act.Color.G));
                            b = Act.Color.B + (int)(alfa * (255 - Act.Color.B));
                            worksheet.Range(row, column, row, tcolumn - 1).Style.Fill.BackgroundColor = XLColor.FromArgb(a, r, g, b);
                            row++;
                            // Per activity: stRsrouceid maps ordinary resource IDs to their cost
                            // cell in G, and ltRsrouceid maps percentage resources (ID containing
                            // %) to their price cell in F. ltReferences collects, for each
                            // percentage resource, the cost cells it is based on.
                            var stRsrouceid = new Dictionary<string, string>();
                            var ltRsrouceid = new Dictionary<string, string>();
                            var ltReferences = new Dictionary<string, List<string>>();
                            for (int i2 = 0; i2 < Act.Resources.Count; i2++)
                            {
                                tcolumn = column;
                                Resource Res = Act.Resources[i2].Resource;
                                worksheet.Cell(row, tcolumn++).Value = "'" + Res.ID;
                                worksheet.Cell(row, tcolumn++).Value = Res.Unit;
                                worksheet.Cell(row, tcolumn++).Value = Res.Name;
                                worksheet.Cell(row, tcolumn++).Value = Act.Resources[i2].Consuption;
                                // The basic price is a live reference to the resource's cost cell
                                // on the resources sheet. A resource missing from resourceCells
                                // makes the indexer throw.
                                worksheet.Cell(row, tcolumn++).FormulaA1 = "=" + resourceCells[Res.ID];
                                // A resource whose ID contains % is priced from other resources'
                                // costs, except in the first position, where it is stored like an
                                // ordinary resource. Each ID may appear only once per activity,
                                // because Add throws on a repeat.
                                if (Res.ID.Contains("%") && i2 > 0)
                                {
                                    ltReferences.Add(Res.ID, new List<string>());
                                    ltRsrouceid.Add(Res.ID, worksheet.Cell(row, tcolumn - 1).Address.ToString());
                                }
                                else
                                {
                                    stRsrouceid.Add(Res.ID, worksheet.Cell(row, tcolumn).Address.ToString());
                                }
                                // Cost = consumption × basic price. The cell on the left is
                                // evaluated first, so tcolumn is already 8 when the right side is
                                // read: tcolumn-3 is E and tcolumn-2 is F, giving G = E*F.
                                worksheet.Cell(row, tcolumn++).FormulaA1 = worksheet.Cell(row, tcolumn - 3).Address?.ToString() + "*" + worksheet.Cell(row, tcolumn - 2).Address?.ToString();
                                worksheet.Range(row, column, row, tcolumn - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                                worksheet.Range(row, column, row, tcolumn - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                                row++;
                            }
                            // For each percentage resource, the part of its ID before % selects
                            // the ordinary resources of the same activity whose ID starts with it.
                            // For example, IDs MO01, MO02 and MO% give the prefix MO and pick the
                            // cost cells of MO01 and MO02.
                            foreach (KeyValuePair<string, List<string>> Reatt in ltReferences)
                            {
                                string name = Reatt.Key.Substring(0, Reatt.Key.IndexOf("%"));
                                foreach (KeyValuePair<string, string> Relatt in stRsrouceid)
                                {
                                    if (Relatt.Key.StartsWith(name))
                                    {
                                        ltReferences[Reatt.Key].Add(stRsrouceid[Relatt.Key]);
                                    }
                                }
                            }
                            // Replaces the percentage row's price with the sum of those cost
                            // cells, e.g. +G11+G12. Its own cost E*F then becomes consumption
                            // times that base: consumption 0.05 on a base of 400 gives 20.
                            foreach (KeyValuePair<string, List<string>> reatt in ltReferences)
                            {
                                string aux = "";
                                foreach (string m in reatt.Value)
                                {
                                    aux = aux + "+" + m;
                                }
                                worksheet.Cell(ltRsrouceid[reatt.Key]).FormulaA1 = aux;
                            }
                        }
                    }
                    // Column widths, frozen header rows, page setup and a footer with the project
                    // name and sheet title; every sheet in this class repeats this pattern.
                    worksheet.Columns(column, column + 1).AdjustToContents();
                    worksheet.Column(column + 2).Width = 55;
                    worksheet.Columns(column + 3, tcolumn).Width = 15;
                    worksheet.SheetView.FreezeRows(2);
                    worksheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
                    worksheet.PageSetup.PrintAreas.Clear();
                    // The print area runs from B1 to the last used column and the last row
                    // written.
                    worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(tcolumn - 1) + row);
                    worksheet.PageSetup.SetRowsToRepeatAtTop(1, 2);
                    worksheet.PageSetup.FitToPages(1, 1000);
                    worksheet.PageSetup.Margins.Left = 0.6;
                    worksheet.PageSetup.Margins.Top = 1.0;
                    worksheet.PageSetup.Margins.Right = 0.3;
                    worksheet.PageSetup.Margins.Bottom = 0.5;
                    worksheet.PageSetup.Margins.Footer = 0.3;
                    worksheet.PageSetup.Margins.Header = 0.2;
                    foot = Resources.Project + ": " + project.Name + " / " + Resources.Unit_Costs;
                    // The footer text is cut to its first 50 characters.
                    worksheet.PageSetup.Footer.Center.AddText(foot.Substring(0, Math.Min(50, foot.Length)));
                    worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
                    worksheet.PageSetup.Footer.Right.AddText(" / ");
                    worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
                }

                //Get chapters and plot each activity
                var quantity = new Dictionary<int, string>();
                var tpcexec = new Dictionary<int, string>();
                // Collects the final activities that hang directly below the root activity. They
                // have no chapter sheet of their own and are gathered on a MainChapter sheet
                // instead.
                var ChapterToAgregate = new List<ActivityNode>();
                foreach (ActivityNode Act in project.AllActivites)
                {
                    if (Act.IsFinal && Act.Parent.Id == project.Activities.First.Value.Id)
                    {
                        ChapterToAgregate.Add(Act);
                    }
                }
                // activityRow maps every filled activity's GlobalId to its row on the sheet it was
                // written to. pendingCompute lists the non-final nodes of the current sheet, whose
                // totals are summed once their children are placed. activityStack drives the
                // depth-first walk.
                var activityRow = new Dictionary<int, int>();
                // Rows of the sub-activity lines of the activity being filled; cleared per
                // activity and added up into its quantity.
                var subactivityQttyRow = new List<int>();
                var pendingCompute = new List<ActivityNode>();
                var activityStack = new Stack<ActivityNode>();
                // The column arithmetic on chapter sheets assumes column = 2, for example the
                // fixed columns 8 to 11 (H to K) used for parent totals.
                column = 2;
                string formula;
                if (ChapterToAgregate.Count > 0)
                {
                    // AddWorksheet leaves row at 3, so the title line lands on row 3. The summary
                    // later reads this sheet's totals from H3, J3 and K3.
                    AddWorksheet("MainChapter");
                    tcolumn = column;
                    worksheet.Cell(row, tcolumn++).Value = "Main Chapter";
                    worksheet.Cell(row, tcolumn++).Value = "Activities in Main Node";
                    row++;
                    // FillChapter already ends with row++, so the extra row++ here leaves a blank
                    // row between activities.
                    foreach (ActivityNode Act in ChapterToAgregate)
                    {
                        FillChapter(Act);
                        row++;
                    }
                    // The row-3 total sums the activity rows recorded so far, which at this point
                    // are only the MainChapter activities: rows 4 and 6 give SUM(R4C,R6C). The
                    // bare C keeps the column of the cell that holds the formula.
                    formula = "SUM(";
                    int cont = 0;
                    foreach (KeyValuePair<int, int> kvp in activityRow)
                    {
                        cont++;
                        formula = formula + "R" + kvp.Value + "C";
                        if (cont < activityRow.Count)
                        {
                            formula = formula + ",";
                        }
                    }
                    formula = formula + ")";
                    // Written to H3 (column+6). With billing, the same relative formula placed in
                    // J3 and K3 sums those columns instead.
                    worksheet.Cell(3, column + 6).FormulaR1C1 = formula;
                    if (ExportBilling)
                    {
                        worksheet.Cell(3, column + 8).FormulaR1C1 = formula;
                        worksheet.Cell(3, column + 9).FormulaR1C1 = formula;
                    }
                    worksheet.Range(3, column, 3, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(3, column, 3, tcolumn).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    // Row 3 takes the root activity's lightened colour.
                    a = project.Activities.First.Value.Color.A + (int)(alfa * (255 - project.Activities.First.Value.Color.A));
                    r = project.Activities.First.Value.Color.R + (int)(alfa * (255 - project.Activities.First.Value.Color.R));
                    g = project.Activities.First.Value.Color.G + (int)(alfa * (255 - project.Activities.First.Value.Color.G));
                    b = project.Activities.First.Value.Color.B + (int)(alfa * (255 - project.Activities.First.Value.Color.B));
                    worksheet.Range(3, column, 3, tcolumn).Style.Fill.BackgroundColor = XLColor.FromArgb(a, r, g, b);
                    worksheet.Range(3, column, 3, tcolumn).Style.Font.Bold = true;
                }
                ActivityNode rootNode = project.Activities.First.Value;
                // Each non-final child of the root gets its own sheet; the final children were
                // already placed on MainChapter.
                foreach (ActivityNode Actnode in project.Activities.First.Value.Childrens)
                {
                    if (!Actnode.IsFinal)
                    {
                        // pendingCompute is cleared per sheet, because its SUM formulas refer to
                        // rows on the current sheet only.
                        pendingCompute.Clear();
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            dp.agragar_linea("Processing Budget Chapter: " + Actnode.Id);
                            dp.ReportarProgreso(0);
                        }, DispatcherPriority.Render);
                        AddWorksheet(Actnode.Id);
                        //Get Full chapter Activities
                        activityStack.Clear();
                        // Depth-first pre-order walk. Children are pushed last to first so they
                        // pop in their original order, which puts every parent above its
                        // descendants. For example, A with children A1 and A2, where A1 has child
                        // A11, fills as A, A1, A11, A2.
                        activityStack.Push(Actnode);
                        while (activityStack.Count > 0)
                        {
                            ActivityNode curract = activityStack.Pop();
                            FillChapter(curract);
                            row++;
                            LinkedListNode<ActivityNode> Chnode;
                            for (Chnode = curract.Childrens.Last; Chnode != null; Chnode = Chnode.Previous)
                            {
                                activityStack.Push(Chnode.Value);
                            }
                        }
                        //Process PendingActivities.
                        for (int i1 = 0; i1 < pendingCompute.Count; i1++)
                        {
                            Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(100 * i1 / pendingCompute.Count); }, DispatcherPriority.Render);
                            // Each pending parent's totals become SUMs of its direct children's
                            // rows. Children on rows 5 and 9 give the pattern #5,#9, which becomes
                            // SUM(H5,H9) once # is replaced by the column letter.
                            int currActrow = activityRow[pendingCompute[i1].GlobalId];
                            formula = "";
                            // A comma follows each child that has a successor. Every child of a
                            // node in this subtree was filled, so every child has a row in
                            // activityRow.
                            for (LinkedListNode<ActivityNode> Chnode = pendingCompute[i1].Childrens.First; Chnode != null; Chnode = Chnode.Next)
                            {
                                if (activityRow.ContainsKey(Chnode.Value.GlobalId))
                                {
                                    formula = formula + "#" + activityRow[Chnode.Value.GlobalId];
                                    if (Chnode.Next != null)
                                    {
                                        formula = formula + ",";
                                    }
                                }
                            }
                            // Covers columns 8 to 11 (H to K) with billing, and column 8 (H) alone
                            // without, which matches column = 2.
                            int limit = ExportBilling ? 12 : 9;
                            for (i = 8; i < limit; i++)
                            {
                                param = worksheet.Cell(currActrow, i);
                                param.FormulaA1 = "SUM(" + formula.Replace("#", param.Address.ColumnLetter) + ")";
                            }
                        }
                        // Adds this sheet's print area from B1 to the last filled column and row;
                        // AddWorksheet cleared any earlier areas.
                        worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(tcolumn) + row);
                    }
                }
                //Build summary worksheet 
                if (BuggetSummary)
                {
                    // Inserted at position 0 so the summary becomes the first tab.
                    worksheet = workbook.Worksheets.Add(Resources.Budget_Summary, 0);
                    worksheet.ShowGridLines = false;
                    row = 2;
                    column = 2;
                    tcolumn = column;
                    // Summary layout: B Id, C Description, D Total cost, plus E Total billing and
                    // F Total balance with ExportBilling. tcolumn stops on the last header column,
                    // and ranges use it inclusively.
                    worksheet.Cell(row, tcolumn++).Value = "Id";
                    worksheet.Cell(row, tcolumn).Value = Resources.Description;
                    worksheet.Column(tcolumn++).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Cell(row, tcolumn).Value = Resources.Total_Cost;
                    worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                    if (ExportBilling)
                    {
                        tcolumn++;
                        worksheet.Cell(row, tcolumn).Value = Resources.Total_Billing;
                        worksheet.Column(tcolumn++).Style.NumberFormat.NumberFormatId = 40;
                        worksheet.Cell(row, tcolumn).Value = Resources.Total_Balance;
                        worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                    }
                    worksheet.Range(row, column, row, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, column, row, tcolumn).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, column, row, tcolumn).Style.Font.Bold = true;
                    worksheet.Range(row, column, row, tcolumn).Style.Fill.BackgroundColor = XLColor.LightGray;
                    worksheet.Range(row, column, row, tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    // The root activity line always sits on row 4; it receives the grand total at
                    // the end.
                    row = row + 2;
                    // ComputeNodeLevel gives four spaces per ancestor, so the root gets none and
                    // deeper nodes show as indented ids.
                    string level = ComputeNodeLevel(rootNode);
                    worksheet.Cell(row, column).Value = "'" + level + rootNode.Id;
                    worksheet.Cell(row, column + 1).Value = rootNode.Name;
                    a = rootNode.Color.A + (int)(alfa * (255 - rootNode.Color.A));
                    r = rootNode.Color.R + (int)(alfa * (255 - rootNode.Color.R));
                    g = rootNode.Color.G + (int)(alfa * (255 - rootNode.Color.G));
                    b = rootNode.Color.B + (int)(alfa * (255 - rootNode.Color.B));
                    worksheet.Range(row, column, row, tcolumn).Style.Fill.BackgroundColor = XLColor.FromArgb(a, r, g, b);
                    worksheet.Range(row, column, row, tcolumn).Style.Font.Bold = true;
                    worksheet.Range(row, column, row, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, column, row, tcolumn).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    row++;
                    // One blank row follows the root, so the MainChapter line, when present, is
                    // always on row 6, which the grand total relies on.
                    row++;
                    if (ChapterToAgregate.Count > 0)
                    {
                        worksheet.Cell(row, column).Value = "Main Chapter";
                        worksheet.Cell(row, column + 1).Value = "Activities in Main Node";
                        // The main chapter line links to the MainChapter sheet's totals in H3 and,
                        // with billing, J3 and K3.
                        worksheet.Cell(row, column + 2).FormulaR1C1 = "MainChapter!H3";
                        if (ExportBilling)
                        {
                            worksheet.Cell(row, column + 3).FormulaR1C1 = "MainChapter!J3";
                            worksheet.Cell(row, column + 4).FormulaR1C1 = "MainChapter!K3";
                        }
                        a = project.Activities.First.Value.Color.A + (int)(alfa * (255 - project.Activities.First.Value.Color.A));
                        r = project.Activities.First.Value.Color.R + (int)(alfa * (255 - project.Activities.First.Value.Color.R));
                        g = project.Activities.First.Value.Color.G + (int)(alfa * (255 - project.Activities.First.Value.Color.G));
                        b = project.Activities.First.Value.Color.B + (int)(alfa * (255 - project.Activities.First.Value.Color.B));
                        worksheet.Range(row, column, row, tcolumn).Style.Fill.BackgroundColor = XLColor.FromArgb(a, r, g, b);
                        worksheet.Range(row, column, row, tcolumn).Style.Font.Bold = true;
                        worksheet.Range(row, column, row, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        worksheet.Range(row, column, row, tcolumn).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                        row++;
                    }
                    // Collects a #row placeholder for each chapter line; these later become the
                    // grand total on row 4.
                    formula = "";
                    foreach (ActivityNode cnode in project.Activities.First.Value.Childrens)
                    {
                        if (!cnode.IsFinal)
                        {
                            if (formula != "")
                            {
                                formula = formula + ",";
                            }
                            formula = formula + "#" + row;
                            level = ComputeNodeLevel(cnode);
                            worksheet.Cell(row, column).Value = "'" + level + cnode.Id;
                            worksheet.Cell(row, column + 1).Value = cnode.Name;
                            // Direct children of a root without a parent have a four-space level,
                            // so their lines get the lightened fill and borders.
                            if (level.Length <= 4 && !cnode.IsFinal)
                            {
                                a = cnode.Color.A + (int)(alfa * (255 - cnode.Color.A));
                                r = cnode.Color.R + (int)(alfa * (255 - cnode.Color.R));
                                g = cnode.Color.G + (int)(alfa * (255 - cnode.Color.G));
                                b = cnode.Color.B + (int)(alfa * (255 - cnode.Color.B));
                                worksheet.Range(row, column, row, tcolumn).Style.Fill.BackgroundColor = XLColor.FromArgb(a, r, g, b);
                                worksheet.Range(row, column, row, tcolumn).Style.Font.Bold = true;
                                worksheet.Range(row, column, row, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                                worksheet.Range(row, column, row, tcolumn).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                            }
                            int ActchapterRow = row;
                            row++;
                            int counter = 0;
                            // Uses the renamed sheet when AddWorksheet changed the chapter's name,
                            // because formulas must name the sheet that actually exists.
                            string worksheetid = EquivalencesSheetNames.ContainsKey(cnode.Id) ? EquivalencesSheetNames[cnode.Id] : cnode.Id;
                            // Only non-final grandchildren get lines, and each one points at its
                            // own totals on the chapter sheet through activityRow.
                            foreach (ActivityNode anode in cnode.Childrens)
                            {
                                if (!anode.IsFinal)
                                {
                                    counter++;
                                    level = ComputeNodeLevel(anode);
                                    worksheet.Cell(row, column).Value = "'" + level + anode.Id;
                                    worksheet.Cell(row, column + 1).Value = anode.Name;
                                    // For example, ='02'!H12 when the node was written to row 12
                                    // of sheet 02; the quotes let sheet names contain spaces.
                                    worksheet.Cell(row, column + 2).FormulaA1 = "='" + worksheetid + "'!H" + activityRow[anode.GlobalId];
                                    if (ExportBilling)
                                    {
                                        worksheet.Cell(row, column + 3).FormulaA1 = "='" + worksheetid + "'!J" + activityRow[anode.GlobalId];
                                        worksheet.Cell(row, column + 4).FormulaA1 = "='" + worksheetid + "'!K" + activityRow[anode.GlobalId];
                                    }
                                    worksheet.Range(row, column, row, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                                    worksheet.Range(row, column, row, tcolumn).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                                    row++;
                                }
                            }
                            if (counter > 0)
                            {
                                param = worksheet.Cell(ActchapterRow, column + 2);
                                worksheet.Cell(ActchapterRow, column + 2).FormulaA1 = "SUM(" + param.Address.ColumnLetter + (ActchapterRow + 1) + ":" + param.Address.ColumnLetter + (row - 1) + ")";
                                if (ExportBilling)
                                {
                                    param = worksheet.Cell(ActchapterRow, column + 3);
                                    worksheet.Cell(ActchapterRow, column + 3).FormulaA1 = "SUM(" + param.Address.ColumnLetter + (ActchapterRow + 1) + ":" + param.Address.ColumnLetter + (row - 1) + ")";
                                    param = worksheet.Cell(ActchapterRow, column + 4);
                                    worksheet.Cell(ActchapterRow, column + 4).FormulaA1 = "SUM(" + param.Address.ColumnLetter + (ActchapterRow + 1) + ":" + param.Address.ColumnLetter + (row - 1) + ")";
                                }
                            }
                            else if (!cnode.IsFinal)
                            {
                                param = worksheet.Cell(ActchapterRow, column + 2);
                                worksheet.Cell(ActchapterRow, column + 2).FormulaA1 = "='" + worksheetid + "'!H3";
                                if (ExportBilling)
                                {
                                    param = worksheet.Cell(ActchapterRow, column + 3);
                                    worksheet.Cell(ActchapterRow, column + 3).FormulaA1 = "='" + worksheetid + "'!J3";
                                    param = worksheet.Cell(ActchapterRow, column + 4);
                                    worksheet.Cell(ActchapterRow, column + 4).FormulaA1 = "='" + worksheetid + "'!K3";
                                }
                            }
                            else
                            {
                                param = worksheet.Cell(ActchapterRow, column + 2);
                                worksheet.Cell(ActchapterRow, column + 2).Value = cnode.TotalCost;
                                if (ExportBilling)
                                {
                                    param = worksheet.Cell(ActchapterRow, column + 3);
                                    worksheet.Cell(ActchapterRow, column + 3).Value = cnode.TotalBilling;
                                    param = worksheet.Cell(ActchapterRow, column + 4);
                                    worksheet.Cell(ActchapterRow, column + 4).Value = cnode.TotalBalance;
                                }
                            }
                        }
                    }
                    if (ChapterToAgregate.Count > 0)
                    {
                        // Adds the MainChapter line on row 6 to the grand total.
                        formula = formula + (formula != "" ? ",#6" : "#6");
                    }
                    if (formula != "")
                    {
                        // For example, chapters on rows 7 and 10 plus the main line give
                        // =SUM(D7,D10,D6) in D4. With billing, the same pattern fills E4 and F4.
                        worksheet.Cell(4, column + 2).FormulaA1 = "=SUM(" + formula.Replace("#", worksheet.Column(column + 2).ColumnLetter()) + ")";

                        if (ExportBilling)
                        {
                            worksheet.Cell(4, column + 3).FormulaA1 = "=SUM(" + formula.Replace("#", worksheet.Column(column + 3).ColumnLetter()) + ")";
                            worksheet.Cell(4, column + 4).FormulaA1 = "=SUM(" + formula.Replace("#", worksheet.Column(column + 4).ColumnLetter()) + ")";
                        }
                    }
                    worksheet.Column(column + 1).Width = 55;
                    worksheet.Column(column + 2).Width = 20;
                    worksheet.Column(column + 3).Width = 20;
                    worksheet.Column(column + 4).Width = 20;
                    worksheet.Column(column + 5).Width = 20;
                    worksheet.Column(column + 6).Width = 25;
                    worksheet.SheetView.FreezeRows(2);
                    worksheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
                    worksheet.PageSetup.PrintAreas.Clear();
                    // The summary prints columns B to F.
                    worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(6) + row);
                    worksheet.PageSetup.SetRowsToRepeatAtTop(1, 2);
                    worksheet.PageSetup.FitToPages(1, 1000);
                    foot = Resources.Project + ": " + project.Name + " / " + Resources.Budget_Summary;
                    worksheet.PageSetup.Footer.Center.AddText(foot.Substring(0, Math.Min(50, foot.Length)));
                    worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
                    worksheet.PageSetup.Footer.Right.AddText(" / ");
                    worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
                    worksheet.PageSetup.Margins.Left = 0.6;
                    worksheet.PageSetup.Margins.Top = 1.0;
                    worksheet.PageSetup.Margins.Right = 0.3;
                    worksheet.PageSetup.Margins.Bottom = 0.5;
                    worksheet.PageSetup.Margins.Footer = 0.3;
                    worksheet.PageSetup.Margins.Header = 0.2;

                }

                if (BudgetByResource)
                {
                    // Resource consumption sheet: a chapter list from row 3 with totals and
                    // shares, then one block per resource chapter. Each block lists every used
                    // resource and the unfinished activities that consume it.
                    worksheet = workbook.Worksheets.Add(Resources.Priced_Resources_Consumption, 0);
                    worksheet.ShowGridLines = false;
                    row = 2;
                    column = 2;
                    // Numeric format for columns E to H.
                    worksheet.Column(column + 3).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Column(column + 4).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Column(column + 5).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Column(column + 6).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Column(column).Width = 13;
                    worksheet.Column(column + 1).Width = 18;
                    worksheet.Column(column + 2).Width = 55;
                    worksheet.Column(column + 3).Width = 20;
                    worksheet.Column(column + 4).Width = 20;
                    worksheet.Column(column + 5).Width = 24;
                    worksheet.Column(column + 6).Width = 24;
                    worksheet.Cell(row, column + 1).Value = Resources.Chapter + " #";
                    worksheet.Cell(row, column + 2).Value = Resources.Chapter_Name;
                    worksheet.Cell(row, column + 5).Value = Resources.Total_Cost + " =";
                    // The grand total in H2 sums H3:H12, the first ten rows of the chapter list
                    // below it.
                    worksheet.Cell(row, column + 6).FormulaR1C1 = "SUM(R[1]C:R[10]C)";
                    worksheet.Cell(row, column + 7).Value = "%";
                    worksheet.Range(row, column, row, column + 7).Style.Font.Bold = true;
                    worksheet.Range(row, column + 2, row, column + 4).Merge();
                    worksheet.Range(row, column, row, column + 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, column, row, column + 7).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, column, row, column + 7).Style.Fill.BackgroundColor = XLColor.Gray;
                    worksheet.Range(row, column, row, column + 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    row++;
                    for (i = 0; i < project.Chapters.Count; i++)
                    {
                        worksheet.Cell(row, column + 1).Value = project.Chapters[i].DisplayID;
                        worksheet.Cell(row, column + 2).Value = project.Chapters[i].Name;
                        row++;
                    }
                    row++;
                    // Column headers for the blocks below; the merged ranges group name,
                    // consumption and cost headings.
                    worksheet.Cell(row, column).Value = Resources.Chapter + " #";
                    worksheet.Cell(row, column + 1).Value = Resources.Chapter___Activity_Name;
                    worksheet.Range(row, column + 1, row, column + 2).Merge();
                    worksheet.Cell(row, column + 3).Value = Resources.Consumption;
                    worksheet.Range(row, column + 3, row, column + 4).Merge();
                    worksheet.Cell(row, column + 5).Value = Resources.Cost;
                    worksheet.Range(row, column + 5, row, column + 7).Merge();
                    worksheet.Range(row, column, row, column + 7).Style.Font.Bold = true;
                    worksheet.Range(row, column, row, column + 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, column, row, column + 7).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, column, row, column + 7).Style.Fill.BackgroundColor = XLColor.Gray;
                    worksheet.Range(row, column, row, column + 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    row++;
                    for (int i1 = 0; i1 < project.Chapters.Count; i1++)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            dp.agragar_linea("Processing Priced_Resources Sheet: " + project.Chapters[i1].DisplayID);
                            dp.ReportarProgreso(0);
                        }, DispatcherPriority.Render);
                        // Each chapter block opens with a light-grey row that carries the chapter
                        // id, its name and the column captions.
                        worksheet.Cell(row, column).Value = project.Chapters[i1].DisplayID;
                        worksheet.Cell(row, column + 1).Value = project.Chapters[i1].Name;
                        worksheet.Cell(row, column + 2).Value = Resources.Resource___Activity_Name;
                        worksheet.Cell(row, column + 3).Value = Resources.Consumption;
                        worksheet.Cell(row, column + 4).Value = Resources.Total_Consumption;
                        worksheet.Cell(row, column + 5).Value = Resources.Basic_Price;
                        worksheet.Cell(row, column + 6).Value = Resources.Resource_Cost;
                        worksheet.Cell(row, column + 7).Value = "%";
                        worksheet.Range(row, column, row, column + 7).Style.Font.Bold = true;
                        worksheet.Range(row, column, row, column + 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        worksheet.Range(row, column, row, column + 7).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                        worksheet.Range(row, column, row, column + 7).Style.Fill.BackgroundColor = XLColor.LightGray;
                        worksheet.Range(row, column, row, column + 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        row++;
                        formula = "";
                        for (int j1 = 0; j1 < project.Chapters[i1].Resources.Count; j1++)
                        {
                            Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(100 * j1 / project.Chapters[i1].Resources.Count); }, DispatcherPriority.Render);
                            // Only resources with a non-zero ActivityCount get a row.
                            if (project.Chapters[i1].Resources[j1].ActivityCount != 0)
                            {
                                worksheet.Cell(row, column + 1).Value = "'" + project.Chapters[i1].Resources[j1].ID;
                                worksheet.Cell(row, column + 2).Value = project.Chapters[i1].Resources[j1].Name;
                                worksheet.Range(row, column + 2, row, column + 3).Merge();
                                worksheet.Cell(row, column + 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                                worksheet.Cell(row, column + 3).Value = "";
                                // Percentage resources have no single price, so their basic price
                                // cell stays empty and each activity row shows its own value
                                // instead.
                                if (project.Chapters[i1].Resources[j1].ID.Contains("%"))
                                {
                                    worksheet.Cell(row, column + 5).Value = "";
                                }
                                else
                                {
                                    // References the resource's cost on the resources sheet
                                    // through resourceCells. Non-percentage resources here
                                    // therefore need the resources sheet that PricesDetailed
                                    // builds.
                                    worksheet.Cell(row, column + 5).FormulaA1 = resourceCells[project.Chapters[i1].Resources[j1].ID];
                                }
                                // Share of this resource in the grand total: H of this row divided
                                // by H2, left blank when H is 0.
                                worksheet.Cell(row, column + 7).FormulaR1C1 = "=IF(RC[-1]<>0,RC[-1] / R2C[-1],\"\")";
                                worksheet.Cell(row, column + 7).Style.NumberFormat.Format = "0.00%";
                                worksheet.Range(row, column + 1, row, column + 7).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                                worksheet.Range(row, column + 1, row, column + 7).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                                worksheet.Range(row, column + 1, row, column + 7).Style.Font.Bold = true;
                                row++;
                                // counter numbers the activity rows under this resource, so row -
                                // counter is always the resource row; the third activity row, for
                                // example, is the resource row plus 3.
                                int counter = 0;
                                if (project.Chapters[i1].Resources[j1].ActivityCount > 0)
                                {
                                    // Lists every unfinished final activity (Tpcexecuted not 100)
                                    // that uses this resource. An activity that lists the resource
                                    // twice gets two rows.
                                    for (int j = 0; j < project.AllActivites.Count; j++)
                                    {
                                        if (project.AllActivites[j].IsFinal)
                                        {
                                            for (int k = 0; k < project.AllActivites[j].Resources.Count; k++)
                                            {
                                                if (project.AllActivites[j].Resources[k].Resource.ID == project.Chapters[i1].Resources[j1].ID && project.AllActivites[j].Tpcexecuted != 100)
                                                {
                                                    counter++;
                                                    worksheet.Cell(row, column + 1).Value = "'" + project.AllActivites[j].Id;
                                                    worksheet.Cell(row, column + 2).Value = project.AllActivites[j].Name;
                                                    worksheet.Cell(row, column + 3).Value = project.AllActivites[j].Resources[k].Consuption;
                                                    // Remaining consumption = unit consumption ×
                                                    // activity quantity × (1 − executed fraction), read
                                                    // from the chapter-sheet cells recorded by
                                                    // FillChapter; e.g. 0.5 × 120 × (1 − 0.25) = 45. The
                                                    // cell stays blank when the activity was not written
                                                    // to any chapter sheet.
                                                    if (quantity.ContainsKey(project.AllActivites[j].GlobalId) && tpcexec.ContainsKey(project.AllActivites[j].GlobalId))
                                                    {
                                                        worksheet.Cell(row, column + 4).FormulaR1C1 =
                                                               "RC[-1]*" + quantity[project.AllActivites[j].GlobalId] + "* (1-" + tpcexec[project.AllActivites[j].GlobalId] + ")";
                                                    }
                                                    if (project.Chapters[i1].Resources[j1].ID.Contains("%"))
                                                    {
                                                        worksheet.Cell(row, column + 5).Value = project.AllActivites[j].Resources[k].DisplayCostByConsuption;
                                                    }
                                                    else
                                                    {
                                                        // The price is taken from G of the resource row
                                                        // above.
                                                        worksheet.Cell(row, column + 5).FormulaR1C1 = "R" + (row - counter) + "C";
                                                    }
                                                    // Cost = price × remaining consumption, where RC[-1]
                                                    // is G and RC[-2] is F.
                                                    worksheet.Cell(row, column + 6).FormulaR1C1 = "RC[-1] * RC[-2]";
                                                    // Share of this activity in its resource's cost,
                                                    // which sits in H of the resource row.
                                                    worksheet.Cell(row, column + 7).FormulaR1C1 = "=IF(RC[-1]<>0,RC[-1] / R" + (row - counter) + "C[-1],\"\")";
                                                    worksheet.Cell(row, column + 7).Style.NumberFormat.Format = "0.00%";
                                                    worksheet.Cell(row, column + 7).Style.Font.Italic = true;
                                                    worksheet.Range(row, 2, row, column + 7).Style.Font.FontColor = XLColor.Gray;
                                                    row++;
                                                }
                                            }
                                        }
                                    }
                                    // The resource row totals its activity rows with
                                    // SUM(R[1]C:R[counter]C), for remaining consumption in F and
                                    // cost in H. The H cell is appended to formula as +H<row> for
                                    // the chapter's list line, and the detail rows are grouped and
                                    // collapsed.
                                    if (counter > 0)
                                    {

                                        // For a percentage resource, the consumption total in F
                                        // ends up empty; ordinary resources keep the sum.
                                        if (project.Chapters[i1].Resources[j1].ID.Contains("%"))
                                        {
                                            worksheet.Cell(row - counter - 1, column + 4).FormulaR1C1 = "SUM(R[1]C:R[" + counter + "]C)";
                                        }
                                        if (!project.Chapters[i1].Resources[j1].ID.Contains("%"))
                                        {
                                            worksheet.Cell(row - counter - 1, column + 4).FormulaR1C1 = "SUM(R[1]C:R[" + counter + "]C)";
                                        }
                                        else
                                        {
                                            worksheet.Cell(row - counter - 1, column + 4).Value = "";
                                        }

                                        worksheet.Cell(row - counter - 1, column + 6).FormulaR1C1 = "SUM(R[1]C:R[" + counter + "]C)";
                                        formula = formula + "+" + worksheet.Cell(row - counter - 1, column + 6).Address?.ToString();
                                        worksheet.Rows(row - counter, row - 1).Group();
                                        worksheet.Rows(row - counter, row - 1).Collapse();
                                    }
                                    else
                                    {
                                        // If no unfinished activity uses the resource, row steps
                                        // back onto the resource row, so the next resource is
                                        // written over it.
                                        row--;
                                    }
                                }
                                else
                                {
                                    row++;
                                    row++;
                                }
                            }
                        }
                        // The chapter's list line, at row 3 + chapter index, receives the sum of
                        // its resources' cost cells (e.g. +H20+H25) and its share of H2.
                        worksheet.Cell(3 + i1, column + 6).FormulaA1 = formula;
                        worksheet.Cell(3 + i1, column + 7).FormulaR1C1 = "=IF(RC[-1]<>0,RC[-1] / R2C[-1],\"\")";
                        worksheet.Cell(3 + i1, column + 7).Style.NumberFormat.Format = "0.00%";
                        row++;
                    }
                    worksheet.Column(column + 7).AddConditionalFormat().WhenLessThan("0").Font.FontColor = XLColor.Red;
                    // Freezes the first 15 rows, adds a page break after row 14 and repeats rows
                    // 15 and 16 at the top of each printed page.
                    worksheet.SheetView.FreezeRows(15);
                    worksheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
                    worksheet.PageSetup.PrintAreas.Clear();
                    worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(9) + row);
                    worksheet.PageSetup.AddHorizontalPageBreak(14);
                    worksheet.PageSetup.SetRowsToRepeatAtTop(15, 16);
                    worksheet.PageSetup.FitToPages(1, 1000);
                    foot = Resources.Project + ": " + project.Name + " / " + Resources.Priced_Resources_Consumption;
                    worksheet.PageSetup.Footer.Center.AddText(foot.Substring(0, Math.Min(50, foot.Length)));
                    worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
                    worksheet.PageSetup.Footer.Right.AddText(" / ");
                    worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
                    worksheet.PageSetup.Margins.Left = 0.6;
                    worksheet.PageSetup.Margins.Top = 1.0;
                    worksheet.PageSetup.Margins.Right = 0.3;
                    worksheet.PageSetup.Margins.Bottom = 0.5;
                    worksheet.PageSetup.Margins.Footer = 0.3;
                    worksheet.PageSetup.Margins.Header = 0.2;
                }

                //Build Activity Resources Summary
                if (Projecttables)
                {
                    // The Project Tables sheet reports to the dialog that is still open at this
                    // point.
                    AddTableResourcesSheet(workbook, project);
                }

                if (PricesDetailed)
                {
                    // Position Count + 1 moves a sheet to the end. The resources sheet goes first,
                    // so Unit Costs ends up after it and the chapter and summary sheets come
                    // before both.
                    workbook.Worksheet(Resources.Resources_Capital).Position = workbook.Worksheets.Count + 1;
                    workbook.Worksheet(Resources.Unit_Costs).Position = workbook.Worksheets.Count + 1;
                }

                if (BudgetByResource)
                {
                    // The resource consumption sheet was inserted at position 0 and is now moved
                    // to the end.
                    workbook.Worksheet(Resources.Priced_Resources_Consumption).Position = workbook.Worksheets.Count + 1;
                }

                // The dialog closes before saving; SaveAs then writes the file to filePath.
                dp.Close();
                workbook.SaveAs(filePath);

                // Lists every chapter whose sheet name differs from its Id.
                if (EquivalencesSheetNames.Count > 0)
                {
                    string message = "The following chapters have been renamed to fulfill Excel rules:";
                    foreach (KeyValuePair<string, string> equivalence in EquivalencesSheetNames)
                    {
                        message += "\n  • " + equivalence.Key;
                    }
                    MessageBox.Show(message, "Important information", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Creates and formats a chapter sheet and resets the shared cursors: row ends at 3
                // and tcolumn one past the last header. The name is cut to 25 characters and
                // stripped of / * ? : [ ] and backslash. For example, A/B becomes AB, and any
                // change is recorded in EquivalencesSheetNames under the original name.
                void AddWorksheet(string SheetName)
                {
                    tcolumn = column;
                    row = 2;
                    string auxSheetname = SheetName;
                    SheetName = SheetName.Substring(0, Math.Min(SheetName.Length, 25));
                    SheetName = Regex.Replace(SheetName, @"[/*?:]", "");
                    SheetName = Regex.Replace(SheetName, @"[[]", "");
                    SheetName = Regex.Replace(SheetName, @"[]]", "");
                    SheetName = Regex.Replace(SheetName, @"\\", "");
                    string auxId = SheetName;
                    int cont = 1;
                    // If the cleaned name is taken, suffixes (1), (2) and so on are tried in turn,
                    // e.g. AB(1) when AB exists, until no sheet has the name.
                    while (workbook.Worksheets.Any(x => x.Name == auxId))
                    {
                        auxId = SheetName + "(" + cont++ + ")";
                    }
                    if (auxId != auxSheetname)
                    {
                        EquivalencesSheetNames.Add(auxSheetname, auxId);
                    }
                    worksheet = workbook.Worksheets.Add(auxId);
                    worksheet.ShowGridLines = false;
                    worksheet.Cell(row, tcolumn++).Value = "Id";
                    worksheet.Cell(row, tcolumn++).Value = Resources.Description;
                    worksheet.Cell(row, tcolumn++).Value = Resources.Unit;
                    worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 10;
                    worksheet.Cell(row, tcolumn++).Value = Resources.__Executed;
                    worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Cell(row, tcolumn++).Value = Resources.Total_Quantity;
                    worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Cell(row, tcolumn++).Value = Resources.Unit_Cost;
                    worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Cell(row, tcolumn++).Value = Resources.Total_Cost;
                    worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                    if (ExportBilling)
                    {
                        worksheet.Cell(row, tcolumn++).Value = Resources.Billing_Price;
                        worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                        worksheet.Cell(row, tcolumn++).Value = Resources.Total_Billing;
                        worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                        worksheet.Cell(row, tcolumn++).Value = Resources.Total_Balance;
                    }
                    if (Detail_by_Element)
                    {
                        worksheet.Cell(row, tcolumn++).Value = "Repeats";
                        worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                        worksheet.Cell(row, tcolumn++).Value = "Length";
                        worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                        worksheet.Cell(row, tcolumn++).Value = "Width";
                        worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                        worksheet.Cell(row, tcolumn++).Value = "Height";
                        worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;

                    }
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Font.Bold = true;
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Fill.BackgroundColor = XLColor.LightGray;
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    row++;
                    worksheet.Columns(column, column).AdjustToContents();
                    worksheet.Column(column).Width = 23;
                    worksheet.Column(column + 1).Width = 55;
                    worksheet.Column(column + 2).Width = 10;
                    worksheet.Column(column + 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    worksheet.Columns(column + 2, tcolumn - 4).AdjustToContents();
                    worksheet.Columns(tcolumn - 5, tcolumn).Width = 15;
                    worksheet.Column(5).Width = 11;
                    worksheet.Column(5).Width = 13;
                    worksheet.Column(7).Width = 15;
                    worksheet.Column(8).Width = 18;
                    worksheet.Column(10).Width = 18;
                    worksheet.Column(11).Width = 18;
                    worksheet.SheetView.FreezeRows(2);
                    worksheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
                    worksheet.PageSetup.PrintAreas.Clear();
                    worksheet.PageSetup.SetRowsToRepeatAtTop(1, 2);
                    worksheet.PageSetup.FitToPages(1, 1000);
                    worksheet.PageSetup.Margins.Left = 0.6;
                    worksheet.PageSetup.Margins.Top = 1.0;
                    worksheet.PageSetup.Margins.Right = 0.3;
                    worksheet.PageSetup.Margins.Bottom = 0.5;
                    worksheet.PageSetup.Margins.Footer = 0.3;
                    worksheet.PageSetup.Margins.Header = 0.2;
                    foot = Resources.Project + ": " + project.Name + " / " + Resources.Chapter + " " + SheetName;
                    worksheet.PageSetup.Footer.Center.AddText(foot.Substring(0, Math.Min(50, foot.Length)));
                    worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
                    worksheet.PageSetup.Footer.Right.AddText(" / ");
                    worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
                    // Picture width for activity images: the widths of columns C to F, each
                    // truncated to an integer, are summed and multiplied by a fixed factor and by
                    // screenScaleFactor.
                    ImageColumnsWith = 0.0;
                    for (int Index = 3; Index <= 6; Index++)
                    {
                        ImageColumnsWith = ImageColumnsWith + (int)worksheet.Column(Index).Width;
                    }
                    ImageColumnsWith = ImageColumnsWith * 7.469654528478057 * screenScaleFactor;
                }
                // Writes one activity line at the current row, plus any description, picture and
                // quantity rows below it, and leaves row on the next free row. It records the line
                // in activityRow and, for final activities, the F and E addresses in quantity and
                // tpcexec. Non-final nodes are queued in pendingCompute. When PricesDetailed is
                // set it reads cost, so the unit-cost sheet must be built first.
                void FillChapter(ActivityNode act)
                {
                    tcolumn = column;
                    // The id is indented by the node's depth (see ComputeNodeLevel) after the text
                    // prefix.
                    worksheet.Cell(row, tcolumn++).Value = "'" + ComputeNodeLevel(act) + act.Id;
                    // The placeholder text Resources.No_description_ is written as an empty cell.
                    worksheet.Cell(row, tcolumn++).Value = act.Name != Resources.No_description_ ? act.Name : "";
                    worksheet.Cell(row, tcolumn++).Value = (act.Unit == "" || act.Unit == null) ? "" : act.Unit;
                    // The executed percentage is stored as a fraction of 100 in E and left blank
                    // when it is unknown.
                    worksheet.Cell(row, tcolumn++).Value = (act.Tpcexecuted != null) ? (act.Tpcexecuted / 100) : null;

                    if (act.IsFinal)
                    {
                        // The E and F addresses are saved with the sheet name so that the resource
                        // consumption sheet can reference them.
                        tpcexec.Add(act.GlobalId, worksheet.Cell(row, tcolumn - 1).Address.ToStringRelative(true));
                        worksheet.Cell(row, tcolumn++).Value = act.TotalQuantity;
                        quantity.Add(act.GlobalId, worksheet.Cell(row, tcolumn - 1).Address.ToStringRelative(true));
                        if (PricesDetailed)
                        {
                            // The unit cost links to the Unit Costs sheet, or is the stored
                            // UnitCost value when that sheet is not built.
                            worksheet.Cell(row, tcolumn++).FormulaA1 = "=" + cost[act.GlobalId];
                        }
                        else
                        {
                            worksheet.Cell(row, tcolumn++).Value = act.UnitCost;
                        }
                        // Total cost = unit cost × quantity × (1 − executed fraction). The left
                        // cell is taken first, leaving tcolumn at 9, so tcolumn-2, -3 and -4 are
                        // G, F and E. For example, 50 × 120 × (1 − 0.25) = 4,500.
                        worksheet.Cell(row, tcolumn++).FormulaA1 = worksheet.Cell(row, tcolumn - 2).Address?.ToString() +
                            "*" + worksheet.Cell(row, tcolumn - 3).Address?.ToString() + "*(1-" +
                            worksheet.Cell(row, tcolumn - 4).Address?.ToString() + ")";

                        if (ExportBilling)
                        {
                            // Billing total in J = billing price (I) × quantity (F) × (1 −
                            // executed fraction in E); tcolumn is 11 when the right side is read.
                            worksheet.Cell(row, tcolumn++).Value = act.Billingprice;
                            worksheet.Cell(row, tcolumn++).FormulaA1 = worksheet.Cell(row, tcolumn - 2).Address?.ToString() +
                                "*" + worksheet.Cell(row, tcolumn - 5).Address?.ToString() + "*(1-" +
                                worksheet.Cell(row, tcolumn - 6).Address?.ToString() + ")";
                        }
                    }

                    // tcolumn is set to the last column of the line (H, or K with billing)
                    // whatever was written, so the ranges below have the same width for final and
                    // non-final lines.
                    tcolumn = column + (ExportBilling ? 9 : 6);

                    if (ExportBilling)
                    {
                        // Balance in K = billing total in J − total cost in H.
                        worksheet.Cell(row, tcolumn).FormulaA1 = worksheet.Cell(row, tcolumn - 1).Address?.ToString() +
                            "-" + worksheet.Cell(row, tcolumn - 3).Address?.ToString();
                    }
                    // Registers the line's row for parent SUMs and summary links; filling the same
                    // GlobalId twice would make Add throw.
                    activityRow.Add(act.GlobalId, row);
                    ActRow = row;
                    if (act.IsFinal) //Activity
                    {
                        // The description gets its own row under the activity line in column C,
                        // wrapped and justified. The row height is fitted to the text and then
                        // cleared again.
                        if (LongDescriptions)
                        {
                            row++;
                            worksheet.Cell(row, column + 1).Value = act.Description != Resources.No_description_ ? act.Description : "";
                            worksheet.Cell(row, column + 1).Style.Alignment.WrapText = true;
                            worksheet.Cell(row, column + 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                            worksheet.Cell(row, column + 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Justify;
                            worksheet.Row(row).AdjustToContents();
                            worksheet.Row(row).ClearHeight();
                        }
                        // A picture named imagepath + Id + ".png", if it exists, goes in a merged
                        // row from C to the last column, offset by 3,3 and scaled to
                        // ImageColumnsWith wide. The row height converts the picture height back
                        // using 0.75 points per pixel at 96 DPI, divided by the screen scale, plus
                        // 2.
                        if (ActivityImage && File.Exists(imagepath + act.Id + ".png"))
                        {
                            row++;
                            worksheet.Range(row, column + 1, row, tcolumn).Merge();
                            IXLPicture img = worksheet.AddPicture(imagepath + act.Id + ".png").MoveTo(worksheet.Cell(row, column + 1), 3, 3);
                            double scale = ImageColumnsWith / img.Width;
                            img.Scale(scale, false);
                            worksheet.Row(row).Height = 2 + img.Height * (0.75 / screenScaleFactor);
                        }
                        // A single occurrence lists its element quantities directly; Repeats > 1
                        // splits them across sub-activities.
                        if (act.Repeats == 1)
                        {
                            if (Detail_by_Element)
                            {
                                worksheet.Range(row, column + 1, row, tcolumn).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                                // One row per element quantity, each preceded by a thin line under
                                // the activity line; the activity's F becomes the SUM of the rows
                                // below.
                                for (i = 0; i < act.Quantities.Count; i++)
                                {
                                    row++;
                                    // A zero value on an enabled property is treated as a title: a
                                    // bold row without numbers.
                                    bool IsTitle = act.Quantities[i].DoubleValue == 0 && act.Quantities[i].PropertyItem.IsEnabled;
                                    worksheet.Cell(row, column + 1).Value = ComputeEntityFullname(i, IsTitle, act);
                                    var unit = act.Quantities[i].IsZero ? "Zero" : (act.Quantities[i].IsUnity ? "Unit" : act.Quantities[i].PropertyItem.Units);
                                    if (IsTitle)
                                    {
                                        worksheet.Cell(row, 3).Style.Font.Bold = true;
                                    }
                                    else
                                    {
                                        worksheet.Cell(row, column + 2).Value = unit;
                                        worksheet.Cell(row, column + 3).Value = act.Quantities[i].TpcExecuted / 100;
                                        // The quantity keeps its sign: a Sign of "1" keeps the
                                        // value and anything else negates it.
                                        worksheet.Cell(row, column + 4).Value = act.Quantities[i].Sign == "1" ? act.Quantities[i].DoubleValue : -act.Quantities[i].DoubleValue;
                                        // The element's cost uses the activity's unit cost from
                                        // its own line, G of ActRow.
                                        worksheet.Cell(row, column + 6).FormulaA1 = worksheet.Cell(ActRow, column + 5).Address?.ToString() +
                                            "*" + worksheet.Cell(row, column + 4).Address?.ToString() + "*(1-" +
                                            worksheet.Cell(row, column + 3).Address?.ToString() + ")";
                                    }
                                    // For enabled positive quantities, the non-zero dimensions are
                                    // written left to right from column I (L with billing), and F
                                    // becomes their PRODUCT. PRODUCT ignores blank cells, so
                                    // skipped zeros do not zero the result: repeats 2, length 3.5
                                    // and height 0.2 fill I, J and K and give 1.4.
                                    if (act.Quantities[i].PropertyItem.IsEnabled && act.Quantities[i].DoubleValue > 0)
                                    {
                                        int IncColumn = ExportBilling ? 12 : 9;
                                        if (act.Quantities[i].ItemRepeats != 0)
                                        {
                                            worksheet.Cell(row, IncColumn++).Value = act.Quantities[i].ItemRepeats;
                                        }
                                        if (act.Quantities[i].Length != 0)
                                        {
                                            worksheet.Cell(row, IncColumn++).Value = act.Quantities[i].Length;
                                        }
                                        if (act.Quantities[i].Width != 0)
                                        {
                                            worksheet.Cell(row, IncColumn++).Value = act.Quantities[i].Width;
                                        }
                                        if (act.Quantities[i].Wide != 0)
                                        {
                                            worksheet.Cell(row, IncColumn++).Value = act.Quantities[i].Wide;
                                        }
                                        worksheet.Cell(row, column + 4).FormulaR1C1 = ExportBilling ? "PRODUCT(RC[6],RC[7],RC[8],RC[9])" : "PRODUCT(RC[3],RC[4],RC[5],RC[6])";
                                    }
                                }
                                if (act.Quantities.Count() > 0)
                                {
                                    int counter = row - ActRow;
                                    worksheet.Cell(ActRow, column + 4).FormulaR1C1 = "SUM(R[1]C:R[" + counter + "]C)";
                                }
                            }

                            // A thin outline frames the activity line and every row added beneath
                            // it.
                            worksheet.Range(ActRow, column, row, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        }
                        else if (act.Repeats > 1)
                        {
                            // Signed total of the quantities linked to all sub-activities, shared
                            // evenly: 12 and −2 over 4 repeats give 2.5 each.
                            double acumulate = 0;
                            double percubeqtty;
                            subactivityQttyRow.Clear();
                            for (i = 0; i < act.Quantities.Count; i++)
                            {
                                if (act.Quantities[i].LinkedSubActivityName == "All Sub-Activities")
                                {
                                    acumulate = acumulate + (act.Quantities[i].Sign == "1" ? act.Quantities[i].DoubleValue : -act.Quantities[i].DoubleValue);
                                }
                            }
                            percubeqtty = acumulate / act.Repeats;
                            if (Summarize_by_Level)
                            {
                                // A bottom border separates the activity line from its
                                // sub-activity rows.
                                worksheet.Range(row, column + 1, row, tcolumn).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                            }
                            // For each sub-activity: with Summarize_by_Level, a summary row with
                            // quantity, cost and billing; then an optional picture; then, with
                            // Detail_by_Element, the shared-quantity row and the quantities linked
                            // to this sub-activity's id.
                            for (int i4 = 0; i4 < act.SubActivities.Count; i4++)
                            {
                                SubActRow = row;
                                if (Summarize_by_Level)
                                {
                                    row++;
                                    SubActRow = row;
                                    // Sub-activity row numbers are kept so that the activity
                                    // quantity can add them up afterwards.
                                    subactivityQttyRow.Add(row);
                                    worksheet.Cell(row, column + 1).Value = act.GetsubactId(i4) + " - " + act.GetsubactName(i4);
                                    // The (double) cast makes the division fractional, e.g. 40
                                    // becomes 0.4.
                                    worksheet.Cell(row, column + 3).Value = (double)act.GetSubActivity(i4).Tpcexecuted / 100;
                                    worksheet.Cell(row, column + 4).Value = act.GetSubActivity(i4).Quantity;
                                    worksheet.Cell(row, column + 6).FormulaA1 = worksheet.Cell(ActRow, column + 5).Address?.ToString() +
                                        "*" + worksheet.Cell(row, column + 4).Address?.ToString() + "*(1-" +
                                        worksheet.Cell(row, column + 3).Address?.ToString() + ")";
                                    // J = the activity line's billing price × the sub-activity
                                    // quantity × (1 − executed fraction), and K = J − H.
                                    if (ExportBilling)
                                    {
                                        worksheet.Cell(row, column + 7).Value = act.Parent.Billingprice;
                                        worksheet.Cell(row, column + 8).FormulaA1 = worksheet.Cell(ActRow, column + 7).Address?.ToString() +
                                        "*" + worksheet.Cell(row, column + 4).Address?.ToString() + "*(1-" +
                                        worksheet.Cell(row, column + 3).Address?.ToString() + ")";
                                        worksheet.Cell(row, column + 9).FormulaR1C1 = "RC[-1]-RC[-3]";
                                    }
                                }
                                // With both options, the sub-activity row is bold and framed,
                                // acting as a heading for its element rows.
                                if (Summarize_by_Level & Detail_by_Element)
                                {
                                    worksheet.Range(row, column + 1, row, tcolumn).Style.Font.Bold = true;
                                    worksheet.Range(row, column + 1, row, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                                }
                                // A spacer row of height 3, then a merged picture row with the
                                // picture scaled to 906 pixels wide.
                                if (SubactivityImage && File.Exists(imagepath + act.GetsubactId(i4) + ".png"))
                                {
                                    row++;
                                    worksheet.Row(row).Height = 3;
                                    row++;
                                    worksheet.Range(row, column + 1, row, tcolumn).Merge();
                                    IXLPicture img = worksheet.AddPicture(imagepath + act.GetsubactId(i4) + ".png").MoveTo(worksheet.Cell(row, column + 1));
                                    double scale = 906.0 / img.Width;
                                    img.Scale(scale, false);
                                    worksheet.Row(row).Height = 2 + img.Height * (0.75 / screenScaleFactor);
                                }
                                int counter = 0;
                                if (Detail_by_Element)
                                {
                                    // Shared-quantity row: each sub-activity receives acumulate /
                                    // Repeats of the common quantities. The caption shows the
                                    // total and the count, e.g. (10.00 m3/4 SubActs).
                                    if (acumulate > 0)
                                    {
                                        row++;
                                        counter++;
                                        worksheet.Cell(row, column + 1).Value = Resources.From_All_Sub_activities + " (" + acumulate.ToString("N2") + " " + act.Unit + "/" + act.Repeats + " SubActs)";
                                        worksheet.Cell(row, column + 2).Value = act.Unit;
                                        worksheet.Cell(row, column + 3).Value = (double)act.GetSubActivity(i4).Tpcexecuted / 100;
                                        worksheet.Cell(row, column + 4).Value = percubeqtty;
                                        worksheet.Cell(row, column + 6).FormulaA1 = worksheet.Cell(ActRow, column + 5).Address?.ToString() +
                                            "*" + worksheet.Cell(row, column + 4).Address?.ToString() + "*(1-" +
                                            worksheet.Cell(row, column + 3).Address?.ToString() + ")";

                                    }

                                    for (int j = 0; j < act.Quantities.Count; j++)
                                    {
                                        // Quantities are matched to the sub-activity by comparing
                                        // LinkedSubActivityName with its id.
                                        if (act.Quantities[j].LinkedSubActivityName == act.GetsubactId(i4))
                                        {
                                            counter++;
                                            row++;
                                            bool IsTitle = act.Quantities[j].DoubleValue == 0 && act.Quantities[j].PropertyItem.IsEnabled;
                                            worksheet.Cell(row, column + 1).Value = ComputeEntityFullname(j, IsTitle, act);
                                            var unit = act.Quantities[j].IsZero ? "Zero" : (act.Quantities[j].IsUnity ? "Unit" : act.Quantities[j].PropertyItem.Units);
                                            if (IsTitle)
                                            {
                                                worksheet.Cell(row, 3).Style.Font.Bold = true;
                                            }
                                            else
                                            {
                                                worksheet.Cell(row, column + 2).Value = unit;
                                                worksheet.Cell(row, column + 3).Value = act.Quantities[j].TpcExecuted / 100;
                                                worksheet.Cell(row, column + 4).Value = act.Quantities[j].Sign == "1" ? act.Quantities[j].DoubleValue : -act.Quantities[j].DoubleValue;
                                                worksheet.Cell(row, column + 6).FormulaA1 = worksheet.Cell(ActRow, column + 5).Address?.ToString() +
                                                    "*" + worksheet.Cell(row, column + 4).Address?.ToString() + "*(1-" +
                                                    worksheet.Cell(row, column + 3).Address?.ToString() + ")";
                                            }
                                            if (act.Quantities[j].PropertyItem.IsEnabled && act.Quantities[j].DoubleValue > 0)
                                            {
                                                // Same element-row layout as for single activities;
                                                // column + 10 or column + 7 is column 12 or 9 when
                                                // column is 2.
                                                int IncColumn = ExportBilling ? column + 10 : column + 7;
                                                if (act.Quantities[j].ItemRepeats != 0)
                                                {
                                                    worksheet.Cell(row, IncColumn++).Value = act.Quantities[j].ItemRepeats;
                                                }
                                                if (act.Quantities[j].Length != 0)
                                                {
                                                    worksheet.Cell(row, IncColumn++).Value = act.Quantities[j].Length;
                                                }
                                                if (act.Quantities[j].Width != 0)
                                                {
                                                    worksheet.Cell(row, IncColumn++).Value = act.Quantities[j].Width;
                                                }
                                                if (act.Quantities[j].Wide != 0)
                                                {
                                                    worksheet.Cell(row, IncColumn++).Value = act.Quantities[j].Wide;
                                                }
                                                worksheet.Cell(row, column + 4).FormulaR1C1 = ExportBilling ? "PRODUCT(RC[6],RC[7],RC[8],RC[9])" : "PRODUCT(RC[3],RC[4],RC[5],RC[6])";
                                            }
                                        }
                                    }
                                    // The sub-activity row sums the counted rows below it. The
                                    // extra 2 covers the spacer and picture rows when
                                    // SubactivityImage is set.
                                    if (counter > 0 & Summarize_by_Level)
                                    {
                                        if (SubactivityImage)
                                        {
                                            counter += 2;
                                        }
                                        worksheet.Cell(SubActRow, column + 4).FormulaR1C1 = "SUM(R[1]C:R[" + counter + "]C)";
                                    }
                                }
                            }
                            // The outline frames the activity and all of its sub-activity rows.
                            worksheet.Range(ActRow, column, row, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            // The activity quantity is the sum of its sub-activity rows, e.g.
                            // =R12C+R18C. Without those rows but with Detail_by_Element, it sums
                            // every row below the line, and with neither option F keeps
                            // TotalQuantity.
                            if (Summarize_by_Level)
                            {
                                formula = "=";
                                for (int counter = 0; counter < subactivityQttyRow.Count; counter++)
                                {
                                    formula = formula + "R" + subactivityQttyRow[counter] + "C";
                                    if (counter < subactivityQttyRow.Count - 1)
                                    {
                                        formula = formula + "+";
                                    }
                                }
                                worksheet.Cell(ActRow, column + 4).FormulaR1C1 = formula;
                            }
                            else if (Detail_by_Element)
                            {
                                worksheet.Cell(ActRow, column + 4).FormulaR1C1 = "SUM(R[1]C:R[" + (row - ActRow) + "]C)";
                            }
                        }
                    }
                    else
                    {
                        // Non-final nodes get the lightened fill and wait in pendingCompute until
                        // their children's rows are known.
                        a = act.Color.A + (int)(alfa * (255 - act.Color.A));
                        r = act.Color.R + (int)(alfa * (255 - act.Color.R));
                        g = act.Color.G + (int)(alfa * (255 - act.Color.G));
                        b = act.Color.B + (int)(alfa * (255 - act.Color.B));

                        worksheet.Range(row, column, row, tcolumn).Style.Fill.BackgroundColor = XLColor.FromArgb(a, r, g, b);
                        worksheet.Range(row, column, row, tcolumn).Style.Font.Bold = true;
                        pendingCompute.Add(act);
                    }
                    // Border of the activity line: inner borders run across the whole line for
                    // final activities, and only between B and C for parents.
                    worksheet.Range(ActRow, column, ActRow, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                    if (act.IsFinal)
                    {
                        worksheet.Range(ActRow, column, ActRow, tcolumn).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    }
                    else
                    {
                        worksheet.Range(ActRow, column, ActRow, column + 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    }
                    worksheet.Range(ActRow, column, ActRow, tcolumn).Style.Font.Bold = true;
                    row++;
                }
                // Label of an element row: "[identifier] - ", where the identifier follows
                // IDOption (EntityLabel, Tag, GlobalId or EntityName, and empty for any other
                // value). Then comes the property name, unless the quantity is zero or unity, and
                // for enabled non-title rows the repeats/length/width/wide values with two
                // decimals in the current culture's format, e.g. [12345] - Area
                // 2.00/3.50/0.00/0.20.
                string ComputeEntityFullname(int it, bool IsTitle, ActivityNode act)
                {
                    string fullname = "[";
                    switch (IDOption)
                    {
                        case "EntityLabel":
                            // EntityLabel is added only when its text is non-empty.
                            if (act.Quantities[it].PropertyItem.EntityLabel?.ToString() != "" && act.Quantities[it].PropertyItem.EntityLabel?.ToString() != null)
                                fullname += act.Quantities[it].PropertyItem.EntityLabel;
                            break;

                        case "Tag":
                            {
                                // Tag comes from the IFC element: the model's schema version
                                // selects the IFC2x3 or the IFC4 IfcElement type for the cast. A
                                // quantity without an entity leaves the brackets empty.
                                if (act.Quantities[it].PropertyItem.Entity is null) break;
                                var sv = act.Quantities[it].PropertyItem.Entity.Model.SchemaVersion;

                                if (sv.ToString() == "Ifc2X3")
                                {
                                    fullname += ((Xbim.Ifc2x3.ProductExtension.IfcElement)act.Quantities[it].PropertyItem.Entity).Tag;
                                }
                                else
                                {
                                    fullname += ((Xbim.Ifc4.ProductExtension.IfcElement)act.Quantities[it].PropertyItem.Entity).Tag;
                                }
                                break;
                            }

                        case "GlobalId":
                            if (act.Quantities[it].GlobalId != "" && act.Quantities[it].GlobalId != null)
                                fullname += act.Quantities[it].GlobalId;
                            break;

                        case "EntityName":
                            if (act.Quantities[it].PropertyItem.EntityName != null && act.Quantities[it].PropertyItem.EntityName != "")
                            {
                                // EntityName is kept up to its second colon, so Wall:Basic:123
                                // gives Wall:Basic; a name without a colon is used whole.
                                int index = act.Quantities[it].PropertyItem.EntityName.IndexOf(":");
                                string Div = "";
                                if (index > -1)
                                {
                                    Div = act.Quantities[it].PropertyItem.EntityName.Substring(0, index) + ":";
                                    for (int pos = index + 1; pos < act.Quantities[it].PropertyItem.EntityName.Length - 1; pos++)
                                    {
                                        string text = act.Quantities[it].PropertyItem.EntityName.Substring(pos, 1);
                                        if (text != ":")
                                        {
                                            Div += text;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    Div = act.Quantities[it].PropertyItem.EntityName;
                                }
                                fullname += Div;
                            }
                            break;
                    }
                    fullname += "] - ";
                    var aux2 = !act.Quantities[it].IsZero && !act.Quantities[it].IsUnity ? (act.Quantities[it].PropertyItem.Name?.ToString() + " ") : "";
                    if (!IsTitle && act.Quantities[it].PropertyItem.IsEnabled)
                    {
                        aux2 += act.Quantities[it].ItemRepeats.ToString("N2") + "/" + act.Quantities[it].Length.ToString("N2") +
                            "/" + act.Quantities[it].Width.ToString("N2") + "/" + act.Quantities[it].Wide.ToString("N2");
                    }
                    return fullname + aux2;
                }
            }
            catch (Exception)
            {
                dp.Close();
                throw;
            }

        }

        /// <summary>
        /// Standalone resources workbook listing all resources. AddResourcesSheet opens and closes
        /// its own dialog for it.
        /// </summary>
        public static void CreateResourcesReport(Proyect project, string filePath)
        {
            var workbook = new XLWorkbook();
            AddResourcesSheet(workbook, project, false, true);
            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// Writes the resources sheet (B ID, C Unit, D Name, E cost) chapter by chapter and returns
        /// resource ID → address of its cost cell, sheet name included, for price formulas.
        /// OnlyResourcesInUse skips resources without activities. ResourcesReport makes it create
        /// and close its own dialog; otherwise it reports to the existing dp. IDs must be unique
        /// across chapters, because Dictionary.Add throws on a repeat.
        /// </summary>
        private static Dictionary<string, string> AddResourcesSheet(XLWorkbook workbook, Proyect project, bool OnlyResourcesInUse = false, bool ResourcesReport = false)
        {
            var rsrouceid = new Dictionary<string, string>();
            // The sheet is named Resources.Resources_Capital; CreateBudgetReport later looks it up
            // by that name to move it.
            var worksheet = workbook.Worksheets.Add(Resources.Resources_Capital);
            worksheet.ShowGridLines = false;
            int row = 2;
            int column = 2;
            int tcolumn = column;
            worksheet.Cell(row, tcolumn++).Value = "ID";
            worksheet.Cell(row, tcolumn++).Value = Resources.Unit;
            worksheet.Cell(row, tcolumn++).Value = Resources.Name;
            worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
            worksheet.Cell(row, tcolumn++).Value = Resources.Cost;
            worksheet.Range(row, column, row, tcolumn - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            worksheet.Range(row, column, row, tcolumn - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            worksheet.Range(row, column, row, tcolumn - 1).Style.Font.Bold = true;
            worksheet.Range(row, column, row, tcolumn - 1).Style.Fill.BackgroundColor = XLColor.LightGray;
            worksheet.Range(row, column, row, tcolumn - 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;
            if (ResourcesReport)
            {
                dp = new DialogoProgreso("Excel Resources Report", "Creating Report", false) { ReportaProgreso = false };
                dp.Show();
            }
            for (int i = 0; i < project.Chapters.Count; i++)
            {
                // A blank row precedes every chapter header.
                row++;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    dp.agragar_linea("Adding " + project.Chapters[i].DisplayID + " to resources Sheet.");
                    dp.ReportarProgreso(0);
                }, DispatcherPriority.Render);
                tcolumn = column;
                worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].DisplayID;
                worksheet.Cell(row, tcolumn++).Value = "";
                worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Name;
                // The chapter header range runs from B to E, the same width as the resource rows.
                worksheet.Range(row, column, row, tcolumn).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                worksheet.Range(row, column, row, tcolumn).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                worksheet.Range(row, column, row, tcolumn).Style.Font.Bold = true;
                worksheet.Range(row, column, row, tcolumn).Style.Fill.BackgroundColor = XLColor.LightGray;
                row++;
                for (int j = 0; j < project.Chapters[i].Resources.Count; j++)
                {
                    Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(100 * j / project.Chapters[i].Resources.Count); }, DispatcherPriority.Render);
                    // When OnlyResourcesInUse is set, resources whose Activities list is empty are
                    // skipped. Kept resources with an ActivityCount of 0 are shown in grey italic.
                    if (!OnlyResourcesInUse || (project.Chapters[i].Resources[j].Activities.Count() != 0))
                    {
                        tcolumn = column;
                        worksheet.Cell(row, tcolumn++).Value = "'" + project.Chapters[i].Resources[j].ID;
                        worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Resources[j].Unit;
                        worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Resources[j].Name;
                        // The address is taken from the E cell this row is about to fill.
                        rsrouceid.Add(project.Chapters[i].Resources[j].ID, worksheet.Cell(row, tcolumn).Address.ToStringRelative(true));
                        worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Resources[j].CostByConsuption;
                        worksheet.Range(row, column, row, tcolumn - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        worksheet.Range(row, column, row, tcolumn - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                        if (project.Chapters[i].Resources[j].ActivityCount == 0)
                        {
                            worksheet.Range(row, column, row, tcolumn - 1).Style.Font.FontColor = XLColor.Gray;
                            worksheet.Range(row, column, row, tcolumn - 1).Style.Font.Italic = true;
                        }
                        row++;
                    }
                }
            }
            worksheet.Column(column).AdjustToContents();
            worksheet.Column(column + 1).AdjustToContents();
            worksheet.Column(column + 2).Width = 75;
            worksheet.Column(column + 3).Width = 13;
            worksheet.SheetView.FreezeRows(2);
            worksheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
            worksheet.PageSetup.PrintAreas.Clear();
            // The print area is fixed at columns B to J.
            worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(10) + row);
            worksheet.PageSetup.SetRowsToRepeatAtTop(1, 2);
            worksheet.PageSetup.FitToPages(1, 1000);
            var foot = Resources.Project + ": " + project.Name + " / " + Resources.Resources_Capital;
            worksheet.PageSetup.Footer.Center.AddText(foot.Substring(0, Math.Min(50, foot.Length)));
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
            worksheet.PageSetup.Footer.Right.AddText(" / ");
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
            worksheet.PageSetup.Margins.Left = 0.6;
            worksheet.PageSetup.Margins.Top = 1.0;
            worksheet.PageSetup.Margins.Right = 0.3;
            worksheet.PageSetup.Margins.Bottom = 0.5;
            worksheet.PageSetup.Margins.Footer = 0.3;
            worksheet.PageSetup.Margins.Header = 0.2;
            if (ResourcesReport) { dp.Close(); }
            return rsrouceid;
        }

        /// <summary>
        /// Extended resources sheet: cost, availability, hours per day, calendar, number of
        /// activities and efficiency for each resource. Each resource's activities are listed in
        /// collapsed outline rows beneath it.
        /// </summary>
        public static void AddCompleteResourcesSheet(XLWorkbook workbook, Proyect project)
        {
            var worksheet = workbook.Worksheets.Add(Resources.Resources_Capital);
            worksheet.ShowGridLines = false;
            int row = 2;
            int column = 2;
            int tcolumn = column;
            worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 20;
            worksheet.Cell(row, tcolumn++).Value = "ID";
            worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 10;
            worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Cell(row, tcolumn++).Value = Resources.Unit;
            worksheet.Cell(row, tcolumn++).Value = Resources.Name;
            worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
            worksheet.Column(column + 2).Width = 13;
            worksheet.Cell(row, tcolumn++).Value = Resources.Cost;
            worksheet.Column(tcolumn).Style.NumberFormat.Format = "0.000";
            worksheet.Cell(row, tcolumn++).Value = Resources.Available;
            worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Cell(row, tcolumn++).Value = Resources.Hr_Day;
            worksheet.Cell(row, tcolumn++).Value = Resources.Calendar;
            worksheet.Column(column + 2).Width = 15;
            worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Cell(row, tcolumn++).Value = Resources.__Act;
            worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 10;
            worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Cell(row, tcolumn++).Value = Resources.Efficiency;
            worksheet.Range(row, column, row, tcolumn - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            worksheet.Range(row, column, row, tcolumn - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            worksheet.Range(row, column, row, tcolumn - 1).Style.Font.Bold = true;
            worksheet.Range(row, column, row, tcolumn - 1).Style.Fill.BackgroundColor = XLColor.LightGray;
            worksheet.Range(row, column, row, tcolumn - 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            row++;
            for (int i = 0; i < project.Chapters.Count; i++)
            {
                tcolumn = column;
                worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].DisplayID;
                worksheet.Cell(row, tcolumn++).Value = "";
                worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Name;
                worksheet.Cell(row, tcolumn++).Value = "";
                worksheet.Cell(row, tcolumn++).Value = "";
                worksheet.Cell(row, tcolumn++).Value = "";
                worksheet.Cell(row, tcolumn++).Value = "";
                worksheet.Cell(row, tcolumn++).Value = "";
                worksheet.Cell(row, tcolumn++).Value = "";
                worksheet.Range(row, column, row, tcolumn - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                worksheet.Range(row, column, row, tcolumn - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                worksheet.Range(row, column, row, tcolumn - 1).Style.Font.Bold = true;
                worksheet.Range(row, column, row, tcolumn - 1).Style.Fill.BackgroundColor = XLColor.LightGray;
                row++;
                for (int j = 0; j < project.Chapters[i].Resources.Count; j++)
                {
                    tcolumn = column;
                    worksheet.Cell(row, tcolumn++).Value = "'" + project.Chapters[i].Resources[j].ID;
                    worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Resources[j].Unit;
                    worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Resources[j].Name;
                    worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Resources[j].CostByConsuption;
                    worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Resources[j].MaximunAvalability;
                    worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Resources[j].WorkByDay;
                    worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Resources[j].Calendar?.Name;
                    worksheet.Cell(row, tcolumn++).Value = project.Chapters[i].Resources[j].ActivityCount;
                    // Efficiency is computed only for chapters listed in
                    // Variables.CapitulosEnteros; the others show NA.
                    if (Array.IndexOf(Variables.CapitulosEnteros, project.Chapters[i].Resources[j].Chapter) >= 0)
                    {
                        worksheet.Cell(row, tcolumn++).Value = ComputeResourceEfficency(project.Chapters[i].Resources[j]);
                    }
                    else
                    {
                        worksheet.Cell(row, tcolumn++).Value = "NA";
                    }
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, column, row, tcolumn - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    if (project.Chapters[i].Resources[j].ActivityCount == 0)
                    {
                        worksheet.Range(row, column, row, tcolumn - 1).Style.Font.FontColor = XLColor.Gray;
                        worksheet.Range(row, column, row, tcolumn - 1).Style.Font.Italic = true;
                    }
                    // Activity rows, with the Id in C and the name in D, follow the resource row.
                    // They are grouped and collapsed only when at least one was written, which is
                    // when row - 1 exceeds parent.
                    int parent = row;
                    row++;
                    tcolumn = column + 2;
                    for (int k = 0; k < project.Chapters[i].Resources[j].Activities.Count; k++)
                    {
                        worksheet.Cell(row, tcolumn - 1).Value = "'" + project.Chapters[i].Resources[j].Activities[k].Id;
                        worksheet.Cell(row, tcolumn).Value = project.Chapters[i].Resources[j].Activities[k].Name;
                        worksheet.Range(row, tcolumn - 1, row, tcolumn).Style.Font.Italic = true;
                        worksheet.Range(row, tcolumn - 1, row, tcolumn).Style.Font.FontColor = XLColor.Gray;
                        row++;
                    }
                    if ((row - 1) > parent)
                    {
                        worksheet.Rows(parent + 1, row - 1).Group();
                        worksheet.Rows(parent + 1, row - 1).Collapse();
                    }
                }
            }
            worksheet.Column(column).AdjustToContents();
            worksheet.Column(column + 1).AdjustToContents();
            worksheet.Column(column + 2).Width = 55;
            worksheet.Columns(column + 3, column + 8).AdjustToContents();
            // The outline summary sits above the detail, so each collapsed group hangs from its
            // resource row.
            worksheet.Outline.SummaryVLocation = XLOutlineSummaryVLocation.Top;
            worksheet.SheetView.FreezeRows(2);
            worksheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
            worksheet.PageSetup.PrintAreas.Clear();
            worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(10) + row);
            worksheet.PageSetup.SetRowsToRepeatAtTop(1, 2);
            worksheet.PageSetup.FitToPages(1, 1000);
            var foot = Resources.Project + ": " + project.Name + " / " + Resources.Resources_Capital;
            worksheet.PageSetup.Footer.Center.AddText(foot.Substring(0, Math.Min(50, foot.Length)));
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
            worksheet.PageSetup.Footer.Right.AddText(" / ");
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
            worksheet.PageSetup.Margins.Left = 0.6;
            worksheet.PageSetup.Margins.Top = 1.0;
            worksheet.PageSetup.Margins.Right = 0.3;
            worksheet.PageSetup.Margins.Bottom = 0.5;
            worksheet.PageSetup.Margins.Footer = 0.3;
            worksheet.PageSetup.Margins.Header = 0.2;
        }

        /// <summary>
        /// Project Tables sheet: a header at row 2, then an Excel table of all final activities and
        /// one table per phase, zone and area, each with a totals row for cost and billing. The
        /// local functions share row, tcolumn and subrow. AddTable writes a title two rows down and
        /// PrepareTitle writes 13 headers and marks subrow. FillActivities writes one row, and
        /// AddParametricTable turns the rows from subrow to row-1 into a table.
        /// </summary>
        public static void AddTableResourcesSheet(XLWorkbook workbook, Proyect project)
        {
            var worksheet = workbook.AddWorksheet("Project Tables");
            worksheet.ShowGridLines = false;
            int titleRow = 2;
            int row = titleRow;
            int icolumn = 2;
            int tcolumn = icolumn;
            int subrow = row;
            PrepareTitle();
            // Styles the header written at row 2, B to N; this header has no table of its own.
            var range = worksheet.Range(titleRow, icolumn, titleRow, tcolumn - 1);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range.Row(1).Style.Border.InsideBorderColor = XLColor.White;
            range.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range.Row(1).Style.Fill.BackgroundColor = XLColor.Blue;
            range.Row(1).Style.Font.FontColor = XLColor.White;
            Application.Current.Dispatcher.Invoke(() =>
            {
                dp.agragar_linea("Adding Project tables");
                dp.ReportarProgreso(0);
            }, DispatcherPriority.Render);
            // The first table's title goes on row 5, with its headers on row 6.
            AddTable("Project");
            PrepareTitle();

            void AddTable(string titulo)
            {
                // Moves two rows down, writes the title in bold in column D, and leaves row on the
                // line where PrepareTitle writes the headers.
                row++;
                row++;
                worksheet.Cell(row, icolumn + 2).Value = titulo;
                worksheet.Cell(row, icolumn + 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
                worksheet.Cell(row, icolumn + 2).Style.Font.Bold = true;
                row++;
            }

            // Headers go in B to N. Afterwards tcolumn is 15 and subrow is the header row, which
            // AddParametricTable uses as the first row of the table.
            void PrepareTitle()
            {
                tcolumn = icolumn;
                subrow = row;
                // The header row is 30 high with wrapped, vertically centred text, and column A is
                // narrowed to 5.
                worksheet.Row(row).Height = 30;
                worksheet.Row(row).Style.Alignment.WrapText = true;
                worksheet.Row(row).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                worksheet.Column(1).Width = 5;
                worksheet.Column(tcolumn).Width = 10;
                worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(row, tcolumn++).Value = "ID";
                worksheet.Column(tcolumn).Width = 8;
                worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(row, tcolumn++).Value = Resources.Unit;
                worksheet.Column(tcolumn).Width = 40;
                worksheet.Cell(row, tcolumn++).Value = Resources.Name;
                worksheet.Column(tcolumn).Width = 15;
                worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                worksheet.Cell(row, tcolumn++).Value = Resources.Total_Cost;
                worksheet.Column(tcolumn).Width = 15;
                worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                worksheet.Cell(row, tcolumn++).Value = Resources.Total_Billing;
                worksheet.Column(tcolumn).Width = 15;
                worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(row, tcolumn++).Value = Resources.Department;
                worksheet.Column(tcolumn).Width = 15;
                worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(row, tcolumn++).Value = Resources.Responsible;
                worksheet.Column(tcolumn).Width = 15;
                worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(row, tcolumn++).Value = Resources.Phase;
                worksheet.Column(tcolumn).Width = 15;
                worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                worksheet.Cell(row, tcolumn++).Value = Resources.Phase + " " + Resources.Quantity;
                worksheet.Column(tcolumn).Width = 15;
                worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(row, tcolumn++).Value = Resources.Zone;
                worksheet.Column(tcolumn).Width = 15;
                worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                worksheet.Cell(row, tcolumn++).Value = Resources.Zone + " " + Resources.Quantity;
                worksheet.Column(tcolumn).Width = 15;
                worksheet.Column(tcolumn).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                worksheet.Cell(row, tcolumn++).Value = Resources.Area;
                worksheet.Column(tcolumn).Width = 15;
                worksheet.Column(tcolumn).Style.NumberFormat.NumberFormatId = 40;
                worksheet.Cell(row, tcolumn++).Value = Resources.Area + " " + Resources.Quantity;
                row++;
            }

            // The quantities of phase, zone and area are read from the project's own lists and are
            // 0 when the activity has none.
            void FillActivities(Activity act)
            {
                tcolumn = icolumn;
                worksheet.Cell(row, tcolumn++).Value = act.Id;
                worksheet.Cell(row, tcolumn++).Value = act.Unit;
                worksheet.Cell(row, tcolumn++).Value = act.Name;
                worksheet.Cell(row, tcolumn++).Value = act.TotalCost;
                worksheet.Cell(row, tcolumn++).Value = act.TotalBilling;
                worksheet.Cell(row, tcolumn++).Value = act.Department;
                worksheet.Cell(row, tcolumn++).Value = act.Responsible;
                worksheet.Cell(row, tcolumn++).Value = act.Phase;
                worksheet.Cell(row, tcolumn++).Value = act.Phase != null ? project.Phases[project.Phases.IndexOf(act.Phase)].Qtty : 0;
                worksheet.Cell(row, tcolumn++).Value = act.Zone;
                worksheet.Cell(row, tcolumn++).Value = act.Zone != null ? project.Zones[project.Zones.IndexOf(act.Zone)].Qtty : 0;
                worksheet.Cell(row, tcolumn++).Value = act.Area;
                worksheet.Cell(row, tcolumn++).Value = act.Area != null ? project.Areas[project.Areas.IndexOf(act.Area)].Qtty : 0;
                row++;
            }

            // cont is the progress numerator; totalacts counts all final activities of the
            // project.
            int cont = 0;
            int totalacts = project.AllActivites.FindAll(x => x.IsFinal).Count();

            // The four local functions below are identical: each advances cont and reports
            // 100*cont/totalacts.
            void SheetParametricTableStandard()
            {
                Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(100 * cont++ / totalacts); }, DispatcherPriority.Render);
            }
            void SheetParametricTableArea()
            {
                Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(100 * cont++ / totalacts); }, DispatcherPriority.Render);
            }
            void SheetParametricTableZone()
            {
                Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(100 * cont++ / totalacts); }, DispatcherPriority.Render);
            }
            void SheetParametricTablePhase()
            {
                Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(100 * cont++ / totalacts); }, DispatcherPriority.Render);
            }

            foreach (Activity A in project.AllActivites.FindAll(x => x.IsFinal))
            {
                Application.Current.Dispatcher.Invoke(SheetParametricTableStandard, DispatcherPriority.Render);
                FillActivities(A);
            }
            // The whole-project table is named Project and has no quantity line.
            AddParametricTable("Project", "", "Project", 0, false);
            foreach (Phase ph in project.Phases)
            {
                // Spaces in the phase name become underscores in the title, and spaces in the name
                // and id become underscores in the table name, e.g. PhaseP_1 for id "P 1".
                AddTable("Phase " + ph.Name.Replace(" ", "_"));
                PrepareTitle();
                cont = 0;
                Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(0); }, DispatcherPriority.Render);
                foreach (Activity a in project.AllActivites.FindAll(x => x.IsFinal && x.Phase == ph))
                {
                    Application.Current.Dispatcher.Invoke(SheetParametricTablePhase, DispatcherPriority.Render);
                    FillActivities(a);
                }
                AddParametricTable("Phase", ph.ID.Replace(" ", "_"), ph.Name.Replace(" ", "_"), ph.Qtty, true);
            }
            row++;
            // Zone and area titles keep their names as they are; only their IDs lose spaces when
            // used in table names.
            foreach (Zone zn in project.Zones)
            {
                AddTable("Zone " + zn.Name);
                PrepareTitle();
                cont = 0;
                Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(0); }, DispatcherPriority.Render);
                foreach (Activity a in project.AllActivites.FindAll(x => x.IsFinal && x.Zone == zn))
                {
                    Application.Current.Dispatcher.Invoke(SheetParametricTableZone, DispatcherPriority.Render);
                    FillActivities(a);
                }
                AddParametricTable("Zone", zn.ID.Replace(" ", "_"), zn.Name, zn.Qtty, true);
            }
            foreach (Area ar in project.Areas)
            {
                AddTable("Area " + ar.Name);
                PrepareTitle();
                cont = 0;
                Application.Current.Dispatcher.Invoke(() => { dp.ReportarProgreso(0); }, DispatcherPriority.Render);
                foreach (Activity a in project.AllActivites.FindAll(x => x.IsFinal && x.Area == ar))
                {
                    Application.Current.Dispatcher.Invoke(SheetParametricTableArea, DispatcherPriority.Render);
                    FillActivities(a);
                }
                AddParametricTable("Area", ar.ID.Replace(" ", "_"), ar.Name, ar.Qtty, true);
            }
            // Landscape pages with rows 1 to 3 repeated. The print area runs from B1 to column O
            // (tcolumn is 15) and the last row.
            worksheet.Outline.SummaryVLocation = XLOutlineSummaryVLocation.Top;
            worksheet.SheetView.FreezeRows(2);
            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            worksheet.PageSetup.PrintAreas.Clear();
            worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(tcolumn) + row);
            worksheet.PageSetup.SetRowsToRepeatAtTop(1, 3);
            worksheet.PageSetup.FitToPages(1, 1000);
            var foot = Resources.Project + ": " + project.Name + " / Project Tables";
            worksheet.PageSetup.Footer.Center.AddText(foot.Substring(0, Math.Min(50, foot.Length)));
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
            worksheet.PageSetup.Footer.Right.AddText(" / ");
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
            worksheet.PageSetup.Margins.Left = 0.6;
            worksheet.PageSetup.Margins.Top = 1.0;
            worksheet.PageSetup.Margins.Right = 0.3;
            worksheet.PageSetup.Margins.Bottom = 0.5;
            worksheet.PageSetup.Margins.Footer = 0.3;
            worksheet.PageSetup.Margins.Header = 0.2;
            // Turns rows subrow to row-1, columns B to N, into a table named Tipo+ID with a totals
            // row: the label goes in its third field (Name) and sums in the fourth and fifth (cost
            // and billing). For parametric tables, the title row above gets the quantity in C and
            // unit rates in E and F, each a totals formula divided by C; a cost total of 50,000
            // over 200 gives 250.
            void AddParametricTable(string Tipo, string ID, string Name, double? qt = 0, bool parametric = false)
            {
                range = worksheet.Range(subrow, icolumn, row - 1, tcolumn - 1);
                var t = range.CreateTable();
                t.Name = Tipo + ID;
                t.ShowTotalsRow = true;
                t.Field(2).TotalsRowLabel = Name + " Totals";
                t.Field(3).TotalsRowFunction = XLTotalsRowFunction.Sum;
                t.Field(4).TotalsRowFunction = XLTotalsRowFunction.Sum;
                t.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                t.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                t.Row(1).Style.Border.InsideBorderColor = XLColor.White;
                t.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                t.Row(1).Style.Fill.BackgroundColor = XLColor.DodgerBlue;
                t.Row(1).Style.Font.FontColor = XLColor.White;
                if (parametric)
                {
                    worksheet.Cell(subrow - 1, icolumn).Value = Resources.Quantity;
                    worksheet.Cell(subrow - 1, icolumn + 1).Value = qt;
                    // Reuses the cost field's totals-row formula text and divides it by RC[-2],
                    // the quantity in C of the same row.
                    string formula = worksheet.Table(Tipo + ID).Field(3).TotalsRowFormulaR1C1 + "/RC[-2]";
                    worksheet.Cell(subrow - 1, icolumn + 3).FormulaR1C1 = formula;
                    worksheet.Cell(subrow - 1, icolumn + 4).Value = " " + Resources.Total_Cost + "/" + Resources.Quantity;
                    formula = worksheet.Table(Tipo + ID).Field(4).TotalsRowFormulaR1C1 + "/RC[-3]";
                    worksheet.Cell(subrow - 1, icolumn + 4).FormulaR1C1 = formula;
                }
                // A border frames the title and header rows from B to F.
                worksheet.Range(subrow - 1, icolumn, subrow, icolumn + 4).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            }
        }

        /// <summary>
        /// Four spaces per ancestor: the root gives "", its child four spaces and a grandchild
        /// eight; a null node gives "".
        /// </summary>
        public static string ComputeNodeLevel(ActivityNode an)
        {
            string level = "";
            if (an == null) return level;
            if (an.Parent != null)
            {
                level = ComputeNodeLevel(an.Parent) + "    ";
            }
            return level;
        }

        /// <summary>
        /// Efficiency as demand over rounded demand. For each worked day of the resource's
        /// activities, it adds that day's demand to num, and to den the demand rounded up to a
        /// whole unit for chapters in CapitulosEnteros (unrounded otherwise). Marked days and days
        /// in a continuous gap are skipped. The result is num/den, or 0 when den is 0.
        /// </summary>
        public static double ComputeResourceEfficency(Resource Resource)
        {
            Resource.SortActivities();
            double den = 0;
            double num = 0;
            DateTime date;
            double aux;
            bool IsListed = Array.IndexOf(Variables.CapitulosEnteros, Resource.Chapter) >= 0;
            int dur;
            double beta;
            double alpha = 1;
            double asymtotic = 1;
            // The learning-curve weighting applies only to chapters not listed in
            // CapitulosLieneales.
            bool Allowsinusoid = Array.IndexOf(Variables.CapitulosLieneales, Resource.Chapter) < 0;
            for (int i1 = 0; i1 < Resource.Activities.Count; i1++)
            {
                date = Resource.Activities[i1].StartDate;
                beta = Resource.Activities[i1].GetAlphaLearinig();
                if (beta < 1)
                {
                    // With a learning factor beta below 1, alpha = beta/Duration and the exponent
                    // e = −log10(alpha)/log10(Duration), so that Duration^e = 1/alpha.
                    alpha = beta / Resource.Activities[i1].Duration;
                    asymtotic = -(Math.Log10(alpha) / Math.Log10(Resource.Activities[i1].Duration));
                }
                dur = 1;
                // Walks real_duration calendar days from StartDate; dur counts only the worked
                // days, starting at 1.
                for (int j = 0; j < Resource.Activities[i1].real_duration; j++)
                {
                    if (!Resource.Activities[i1].IsMarked(date) && !Resource.Activities[i1].IsInContiniousGap(date))
                    {
                        // Even daily demand is quantity × consumption / Duration. For chapters in
                        // CapitulosJornadaTipo it is divided by WorkByDay, or by 1 when that is
                        // unset.
                        aux = Resource.Activities[i1].Quantity * Resource.Activities[i1].GetResourceConsuption(Resource) / Resource.Activities[i1].Duration;
                        if (Array.IndexOf(Variables.CapitulosJornadaTipo, Resource.Chapter) >= 0)
                        {
                            aux = aux / (Resource.WorkByDay ?? 1);
                        }
                        // Learning-curve weight for the dur-th worked day: alpha × (dur^e −
                        // (dur−1)^e) × Duration. Over Duration worked days the differences
                        // telescope to Duration^e = 1/alpha, so the weights add up to Duration and
                        // the activity's total demand is unchanged.
                        if (Allowsinusoid && beta < 1)
                        {
                            aux *= alpha * (Math.Pow(dur, asymtotic) - Math.Pow(dur - 1, asymtotic)) * Resource.Activities[i1].Duration;
                        }
                        num += aux;
                        // For example, daily demands of 2.4 and 1.5 add 3.9 to num and 3 + 2 = 5
                        // to den, giving 0.78. Without rounding, num equals den and the result is
                        // 1.
                        if (IsListed)
                        {
                            aux = Math.Ceiling(aux);
                        }
                        den += aux;
                        dur = dur + 1;
                    }
                    date = date.AddDays(1);
                }
            }
            return den != 0 ? num / den : 0;
        }

        /// <summary>
        /// Bijective base-26 letters, 1-based: 1 → A and 26 → Z. 27 → AA, because 26/26 = 1 gives A
        /// and 26 % 26 = 0 gives A, and 53 → BA. Any value below 1 returns an empty string.
        /// </summary>
        public static string GetColumnLetter(int column)
        {
            if (column < 1)
            {
                return string.Empty;
            }
            else
            {
                return GetColumnLetter((column - 1) / 26) + ((char)(65 + ((column - 1) % 26))).ToString();
            }
        }
    }
}
