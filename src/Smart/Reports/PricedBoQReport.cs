/*
 * Builds a priced bill-of-quantities Excel workbook with ClosedXML from a project's activity tree
 * and then opens it in a visible Excel instance through COM interop. Each child of the first
 * activity node gets its own sheet, listing its descendants depth-first with unit, executed
 * percentage, quantities, a unit price and a value, plus optional images and quantity breakdowns.
 * A summary sheet is then inserted first. It links each chapter's total through cross-sheet
 * formulas and chains formulas for advance, previous application, net amount, optional K
 * adjustment, overheads, amortization, VAT and holdback. The unit price comes from current unit
 * cost, billing price or a named baseline, chosen by flags. The static Project field must be set
 * by CreateBoQReport before Create_K_Sheet runs, because Create_K_Sheet reads its dates and
 * polynomial formula.
 */
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Properties = Lanravio.Properties;

namespace Smart.Reports
{
    /// <summary>
    /// Holds only static members; the one piece of shared state between its methods is the Project
    /// field.
    /// </summary>
    public sealed class PricedBoQReport
    {
        /// <summary>
        /// Project of the most recent CreateBoQReport call, overwritten at its start;
        /// Create_K_Sheet reads start date, control dates and Polynomial_Formula from it.
        /// </summary>
        static Proyect Project;

        /// <summary>
        /// baseLine is matched by name against Project.BaseLines when BaseLineBased is set. The
        /// image path is imagepath + activity Id + ".png", used only for Ids in ListAct. OptionID
        /// picks the label prefix of quantity rows: "EntityLabel", "GlobalId" or "EntityName"; any
        /// other value leaves the prefix as the bare "[". DetailedLevel adds per-quantity or
        /// per-sub-activity rows, and DetailedElement adds per-element rows under sub-activities.
        /// </summary>
        public static void CreateBoQReport(Proyect project, string baseLine, string filePath, string imagepath, List<string> ListAct, string OptionID,
            bool CurrentBased, bool BaseLineBased, bool BillingBased, bool DetailedLevel, bool DetailedElement, bool ActivityImages, bool Include_K)
        {
            Project = project;
            var workbook = new XLWorkbook();
            try
            {
                // Screen scale relative to 96 DPI, e.g. 1.0 at 96 DPI and 1.25 at 120 DPI; it
                // widens image targets and shrinks their row heights accordingly.
                double dpi = System.Drawing.Graphics.FromHwnd(IntPtr.Zero).DpiX / 96;
                // Target pixel width for activity images, recomputed per sheet from the column
                // widths.
                double wbp = 0;
                IXLWorksheet worksheet;
                IXLCell rngTable;

                // // //
                // 1.) Detailed BoQ                                                //
                // // //
                BaseLine baseline = null;
                // Loads only the first baseline whose name equals baseLine; with no match, or when
                // BaseLineBased is false, baseline stays null.
                if (BaseLineBased)
                    for (int item = 0; item < Project.BaseLines.Count; item++)
                        if (Project.BaseLines[item].Name == baseLine)
                        {
                            // Stops at the first match, so a later baseline with the same name is
                            // never loaded.
                            baseline = BaseLine.LoadBaseLine(Project.BaseLines[item], Project);
                            break;
                        }
                // Explicit stack for a depth-first, pre-order walk of each chapter's subtree.
                Stack<ActivityNode> Llist = new Stack<ActivityNode>();
                // The first node of Project.Activities serves as the root; each of its direct
                // children becomes one worksheet.
                ActivityNode raiz = Project.Activities.First.Value;
                // Maps an activity GlobalId to the row of its main line. It is never cleared
                // between chapters, so the Add below throws on a GlobalId that appears twice
                // anywhere in the report.
                Dictionary<int, int> LPadres = new Dictionary<int, int>();
                // Non-final nodes of the current chapter, in pre-order. After the walk their total
                // cells receive SUM formulas; the list is cleared per sheet.
                List<ActivityNode> Padres = new List<ActivityNode>();
                // Row 2 and column B hold the header. The first activity lands on row 4, which the
                // summary sheet relies on when it links B4, C4 and I4 of every chapter sheet.
                int startRow = 2, startCol = 2, row = startRow, col = startCol;

                //Create one tab in the excel workbook per each chapter
                foreach (ActivityNode node in raiz.Childrens)
                {
                    // Resets the cursor so each chapter sheet starts with its header at B2.
                    col = startCol;
                    row = startRow;
                    Padres.Clear();

                    // // //
                    // Node is Chapter/section/package
                    // // //
                    worksheet = workbook.Worksheets.Add(node.Id);
                    worksheet.ShowGridLines = false;

                    //HEADERS
                    worksheet.ShowGridLines = false;
                    worksheet.Cell(row, col++).Value = "Id";
                    worksheet.Cell(row, col++).Value = Properties.Resources.Short_Description;
                    worksheet.Cell(row, col++).Value = Properties.Resources.Unit;
                    // Built-in format 10 is a two-decimal percentage, used for the executed
                    // fraction.
                    worksheet.Column(col).Style.NumberFormat.NumberFormatId = 10;
                    worksheet.Cell(row, col++).Value = Properties.Resources.__Executed;
                    worksheet.Column(col).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Cell(row, col++).Value = Properties.Resources.Total_Quantity;
                    worksheet.Column(col).Style.NumberFormat.NumberFormatId = 40;
                    worksheet.Cell(row, col++).Value = Properties.Resources.Executed_Qty;

                    // Only the header labels differ between cost and billing modes; the column
                    // layout is the same, and col ends at 10, so col - 1 is column I.
                    if (CurrentBased | BaseLineBased)
                    {
                        worksheet.Column(col).Style.NumberFormat.NumberFormatId = 40;
                        worksheet.Cell(row, col++).Value = Properties.Resources.Unit_Cost;
                        worksheet.Column(col).Style.NumberFormat.NumberFormatId = 40;
                        worksheet.Cell(row, col++).Value = Properties.Resources.Total_Cost;
                    }
                    else
                    {
                        worksheet.Column(col).Style.NumberFormat.NumberFormatId = 40;
                        worksheet.Cell(row, col++).Value = Properties.Resources.Billing_Price;
                        worksheet.Column(col).Style.NumberFormat.NumberFormatId = 40;
                        worksheet.Cell(row, col++).Value = Properties.Resources.Total_Billing;
                    }
                    // Styles the header cells B2:I2 as a bordered, bold, grey, centred band.
                    worksheet.Range(row, startCol, row, col - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, startCol, row, col - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Range(row, startCol, row, col - 1).Style.Font.Bold = true;
                    worksheet.Range(row, startCol, row, col - 1).Style.Fill.BackgroundColor = XLColor.LightGray;
                    worksheet.Range(row, startCol, row, col - 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    // Moves to row 3; because the loop increments before writing, row 3 stays
                    // empty and the chapter node itself goes on row 4.
                    row++;

                    // COL WIDTH
                    worksheet.Column(startCol).Width = 25;
                    worksheet.Column(startCol + 1).Width = 55;
                    worksheet.Column(startCol + 2).Width = 10;
                    worksheet.Column(startCol + 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    worksheet.Columns(startCol + 3, col - 1).Width = 18;

                    //Description Col Width
                    wbp = 0;
                    // Sums the truncated widths of columns C to F: 55 + 10 + 18 + 18 = 101, times
                    // the factor gives about 754.4, then scaled by dpi, as the image width.
                    for (int i = 3; i <= 6; i++)
                        wbp += (int)worksheet.Column(i).Width;
                    wbp = wbp * 7.469654528478057 * dpi;

                    //Write the rows for each activity
                    Llist.Clear();
                    Llist.Push(node);
                    while (Llist.Count > 0)
                    {
                        ActivityNode actual = Llist.Pop();
                        // Final activities with zero executed percentage get no row and stay out
                        // of LPadres, so parent sums ignore them. A null percentage does not equal
                        // 0 and is still written.
                        if (actual.IsFinal && (actual.Tpcexecuted == 0)) continue; //Current Exclusions
                        // Together with the row++ after the block, this leaves one blank row
                        // between activity blocks, e.g. rows 4, 6, 8 when there are no extra
                        // lines.
                        col = startCol;
                        row++;
                        // The indent from ComputeNodeLevel adds four spaces per parent link, so
                        // the Id column shows the tree depth.
                        worksheet.Cell(row, col++).Value = "'" + ComputeNodeLevel(actual) + actual.Id;
                        worksheet.Cell(row, col++).Value = actual.Name;
                        // A null or empty unit is shown as "--".
                        worksheet.Cell(row, col++).Value = actual.Unit == "" || actual.Unit == null ? "--" : actual.Unit;
                        // Percentages are stored as 0 to 100; dividing by 100 suits the percent
                        // format, e.g. 45 becomes 0.45. A null percentage leaves the cell empty.
                        worksheet.Cell(row, col++).Value = actual.Tpcexecuted == null ? null : (actual.Tpcexecuted / 100);
                        worksheet.Cell(row, col++).Value = actual.TotalQuantity;
                        // Executed quantity in G is F × E, total quantity times executed fraction.
                        worksheet.Cell(row, col++).FormulaR1C1 = "RC[-1] * RC[-2]";
                        double? order = 0;

                        // The price comes from current unit cost or billing price. Otherwise it is
                        // the loaded baseline's unit cost for the same GlobalId, and 0 if the
                        // baseline lacks that activity.
                        if (CurrentBased)
                            order = actual.UnitCost;
                        else if (BillingBased)
                            order = actual.Billingprice;
                        else
                            if (baseline.Activities.ContainsKey(actual.GlobalId))
                            order = baseline.Activities[actual.GlobalId].UnitCost;
                        else
                            order = 0;

                        worksheet.Cell(row, col++).Value = order;
                        worksheet.Cell(row, col++).FormulaR1C1 = "RC[-2] * RC[-1]";

                        // Recorded for every written row, final or not, so the parent SUM formulas
                        // can find each child's main row.
                        LPadres.Add(actual.GlobalId, row);
                        // Main row of this activity, kept so later detail rows can refer back to
                        // it and the block border can start here.
                        int ordenActual = row;
                        // Images only go under executed final activities whose Id is listed in
                        // ListAct.
                        if (ActivityImages && actual.IsFinal && (actual.Tpcexecuted > 0) && ListAct.Contains(actual.Id))
                        {
                            row = row + 2;
                            worksheet.Row(row - 1).Height = 5;
                            worksheet.Range(row, startCol + 1, row, col - 1).Merge();
                            var image = worksheet.AddPicture(imagepath + actual.Id + ".png").MoveTo(worksheet.Cell(row, startCol + 1));
                            // Scales the picture so its width matches wbp, whatever its native
                            // size.
                            double factor = wbp / image.Width;
                            image.Scale(factor);
                            // Converts pixels to points at 0.75 per pixel and undoes the DPI
                            // scale, plus 2 points of padding; e.g. a 400-pixel-high image at dpi
                            // 1 gives a 302-point row.
                            worksheet.Row(row).Height = 2 + (image.Height * 0.75) / dpi;
                        }
                        // Detail rows are produced only for executed final activities; non-final
                        // nodes go to the else branch below.
                        if (actual.IsFinal && (actual.Tpcexecuted > 0))
                        {
                            if (DetailedLevel)
                            {
                                // With a single repeat, quantities are listed directly, one row
                                // per assignment whose executed percentage is not zero after
                                // rounding to four decimals.
                                if (actual.Repeats == 1)
                                    foreach (PropertyItemAssignment pia in actual.Quantities)
                                    {
                                        if (Math.Round((double)pia.TpcExecuted, 4) != 0)
                                        {
                                            row++;
                                            // Builds the "[label] - " prefix from the element
                                            // named by OptionID. When the chosen field is empty
                                            // the prefix becomes empty.
                                            string n1 = "[";
                                            switch (OptionID)
                                            {
                                                case "EntityLabel":
                                                    if (pia.PropertyItem.EntityLabel.ToString() != "" && pia.PropertyItem.EntityLabel.ToString() != null)
                                                        n1 = n1 + pia.PropertyItem.EntityLabel.ToString() + "] - ";
                                                    else
                                                        n1 = "";
                                                    break;
                                                case "GlobalId":
                                                    if (pia.GlobalId != "" && pia.GlobalId != null)
                                                        n1 = n1 + pia.GlobalId + "] - ";
                                                    else
                                                        n1 = "";
                                                    break;
                                                case "EntityName":
                                                    if (pia.PropertyItem.EntityName != null && pia.PropertyItem.EntityName != "")
                                                    {
                                                        // For names with a colon, keeps the part up to the
                                                        // first colon and the characters after it up to the
                                                        // next colon; e.g. "Wall:Basic:123" gives
                                                        // "Wall:Basic".
                                                        int Ind = pia.PropertyItem.EntityName.IndexOf(":");
                                                        string resultString = "";
                                                        if (Ind > -1)
                                                        {
                                                            resultString = pia.PropertyItem.EntityName.Substring(0, Ind) + ":";
                                                            for (int i = Ind + 1; i < pia.PropertyItem.EntityName.Length - 1; i++)
                                                            {
                                                                String Caracter = pia.PropertyItem.EntityName.Substring(i, 1);
                                                                if (Caracter == ":") break;
                                                                else resultString += Caracter;
                                                            }
                                                        }
                                                        else resultString = pia.PropertyItem.EntityName;
                                                        n1 = n1 + resultString + "] - ";
                                                    }
                                                    else
                                                        n1 = "";
                                                    break;
                                                default:
                                                    break;
                                            }
                                            // The property name with a trailing space is shown
                                            // only when the assignment is neither zero nor unity.
                                            string n2 = (pia.IsZero == false && pia.IsUnity == false) ? (pia.PropertyItem.Name == null ? "" : pia.PropertyItem.Name.ToString()) + " " : "";
                                            // Enabled property items also show repeats, length,
                                            // width and the "Wide" value, each with two decimals,
                                            // separated by slashes.
                                            if (pia.PropertyItem.IsEnabled == true)
                                                n2 = n2 + pia.ItemRepeats.ToString("N2") + "/" + pia.Length.ToString("N2") + "/" + pia.Width.ToString("N2") + "/" + pia.Wide.ToString("N2");
                                            worksheet.Cell(row, startCol + 1).Value = n1 + n2;
                                            // The unit column shows "Zero" or "Unit" for those
                                            // flags, otherwise the property's own units.
                                            string n3 = pia.IsZero ? "Zero" : (pia.IsUnity ? "Unit" : pia.PropertyItem.Units);
                                            worksheet.Cell(row, startCol + 2).Value = n3;
                                            // These are literal values computed here, not
                                            // formulas: the executed fraction in E, the full value
                                            // in F and the executed part in G.
                                            worksheet.Cell(row, startCol + 3).Value = pia.TpcExecuted / 100;
                                            worksheet.Cell(row, startCol + 4).Value = pia.PropertyItem.DoubleValue;
                                            worksheet.Cell(row, startCol + 5).Value = (pia.PropertyItem.DoubleValue * pia.TpcExecuted) / 100;
                                        }
                                    }
                                // With several repeats the activity is broken down by
                                // sub-activity; the Repeats == 1 block above does not run in this
                                // case.
                                if (actual.Repeats > 1)
                                {
                                    // Counts the rows written since the main row, including any
                                    // image and spacer rows. It must grow with every added row so
                                    // the R[-cont] reference below keeps pointing at the main row.
                                    var cont = row - ordenActual;
                                    //a qty formula
                                    double SQTIQ = 0; // Sum of all Quantities Items
                                    // Quantities linked to "All Sub-Activities" are summed, added
                                    // when Sign is "1" and subtracted otherwise, then split
                                    // evenly; e.g. 30 and a negative 6 over 4 repeats give SQTIQ
                                    // 24 and Sub 6.
                                    double Sub = 0;
                                    for (int i = 0; i < actual.Quantities.Count; i++)
                                        if (actual.Quantities[i].LinkedSubActivityName == "All Sub-Activities")
                                        {
                                            SQTIQ += (actual.Quantities[i].Sign == "1") ? actual.Quantities[i].DoubleValue : -actual.Quantities[i].DoubleValue;
                                        }
                                    Sub = SQTIQ / actual.Repeats;
                                    foreach (Activity sba in actual.SubActivities)
                                    {
                                        // Sub-activities whose executed percentage rounds to zero
                                        // get no row.
                                        if (Math.Round((double)sba.Tpcexecuted, 4) != 0)
                                        {
                                            cont++;
                                            row++;
                                            worksheet.Cell(row, startCol + 1).Value = sba.Id + " - " + sba.Name;
                                            worksheet.Cell(row, startCol + 3).Value = sba.Tpcexecuted / 100;
                                            worksheet.Cell(row, startCol + 4).Value = sba.Quantity;
                                            // G is F × E, sub-activity quantity times its executed
                                            // fraction.
                                            worksheet.Cell(row, startCol + 5).FormulaR1C1 = "RC[-1] * RC[-2]";
                                            worksheet.Cell(row, startCol + 7).FormulaR1C1 = "R[-" + cont.ToString().Trim() + "]C[-1] * RC[-2]";

                                            // Element-level detail adds a shared-quantity row and
                                            // the sub-activity's own quantity rows; each bumps
                                            // cont as well.
                                            if (DetailedElement)
                                            {
                                                worksheet.Range(row, startCol + 1, row, col - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                                                // The shared row appears only when the signed sum is
                                                // positive. Its H cell multiplies the main row's G
                                                // by this row's F (Sub) and by one minus this row's
                                                // executed fraction.
                                                if (SQTIQ > 0)
                                                {
                                                    cont++;
                                                    row++;
                                                    worksheet.Cell(row, startCol + 1).Value = Properties.Resources.From_All_Sub_activities + " (" + SQTIQ.ToString("N2") + " " + actual.Unit + "/" + actual.Repeats + " SubActs)";
                                                    worksheet.Cell(row, startCol + 2).Value = actual.Unit;
                                                    worksheet.Cell(row, startCol + 3).Value = sba.Tpcexecuted / 100;
                                                    worksheet.Cell(row, startCol + 4).Value = Sub;
                                                    worksheet.Cell(row, startCol + 6).FormulaA1 = worksheet.Cell(ordenActual, startCol + 5).Address + "*" + worksheet.Cell(row, startCol + 4).Address + "*(1-" + worksheet.Cell(row, startCol + 3).Address + ")";
                                                }
                                                // Lists only the assignments tied to this
                                                // sub-activity, with the same label and value layout
                                                // as the single-repeat case.
                                                foreach (PropertyItemAssignment pia in actual.Quantities.Where(x => x.LinkedSubActivity == sba))
                                                {
                                                    if (Math.Round((double)pia.TpcExecuted, 4) != 0)
                                                    {
                                                        cont++;
                                                        row++;
                                                        string n1 = "[";
                                                        switch (OptionID)
                                                        {
                                                            case "EntityLabel":
                                                                if (pia.PropertyItem.EntityLabel.ToString() != "" && pia.PropertyItem.EntityLabel.ToString() != null)
                                                                    n1 = n1 + pia.PropertyItem.EntityLabel.ToString() + "] - ";
                                                                else
                                                                    n1 = "";
                                                                break;
                                                            case "GlobalId":
                                                                if (pia.GlobalId != "" && pia.GlobalId != null)
                                                                    n1 = n1 + pia.GlobalId + "] - ";
                                                                else
                                                                    n1 = "";
                                                                break;
                                                            case "EntityName":
                                                                if (pia.PropertyItem.EntityName != null && pia.PropertyItem.EntityName != "")
                                                                {
                                                                    int Ind = pia.PropertyItem.EntityName.IndexOf(":");
                                                                    string resultString = "";
                                                                    if (Ind > -1)
                                                                    {
                                                                        resultString = pia.PropertyItem.EntityName.Substring(0, Ind) + ":";
                                                                        for (int i = Ind + 1; i < pia.PropertyItem.EntityName.Length - 1; i++)
                                                                        {
                                                                            String Caracter = pia.PropertyItem.EntityName.Substring(i, 1);
                                                                            if (Caracter == ":") break;
                                                                            else resultString += Caracter;
                                                                        }
                                                                    }
                                                                    else resultString = pia.PropertyItem.EntityName;
                                                                    n1 = n1 + resultString + "] - ";
                                                                }
                                                                else
                                                                    n1 = "";
                                                                break;
                                                            default:
                                                                break;
                                                        }
                                                        string n2 = (pia.IsZero == false && pia.IsUnity == false) ? (pia.PropertyItem.Name == null ? "" : pia.PropertyItem.Name.ToString()) + " " : "";
                                                        if (pia.PropertyItem.IsEnabled == true)
                                                            n2 = n2 + pia.ItemRepeats.ToString("N2") + "/" + pia.Length.ToString("N2") + "/" + pia.Width.ToString("N2") + "/" + pia.Wide.ToString("N2");
                                                        worksheet.Cell(row, startCol + 1).Value = n1 + n2;
                                                        string n3 = pia.IsZero ? "Zero" : (pia.IsUnity ? "Unit" : pia.PropertyItem.Units);
                                                        worksheet.Cell(row, startCol + 2).Value = n3;
                                                        worksheet.Cell(row, startCol + 3).Value = pia.TpcExecuted / 100;
                                                        worksheet.Cell(row, startCol + 4).Value = pia.PropertyItem.DoubleValue;
                                                        worksheet.Cell(row, startCol + 5).Value = (pia.PropertyItem.DoubleValue * pia.TpcExecuted) / 100;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (!actual.IsFinal)
                        {
                            // Non-final nodes take their own colour and bold text and are queued
                            // for the subtotal formulas written after the walk.
                            worksheet.Range(row, startCol, row, col - 1).Style.Fill.BackgroundColor = XLColor.FromArgb(actual.Color.A, actual.Color.R, actual.Color.G, actual.Color.B);
                            worksheet.Range(row, startCol, row, col - 1).Style.Font.Bold = true;
                            Padres.Add(actual);
                        }
                        // A thin frame goes around the whole block from the main row to the last
                        // detail row, with a medium frame around the main row alone.
                        worksheet.Range(ordenActual, startCol, row, col - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                        worksheet.Range(ordenActual, startCol, ordenActual, col - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                        worksheet.Range(ordenActual, startCol, ordenActual, col - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                        // Creates the blank gap row that separates this block from the next.
                        row++;
                        // Children are pushed in reverse so they pop, and are written, in their
                        // original order.
                        foreach (ActivityNode an in actual.Childrens.Reverse())
                            Llist.Push(an);
                    }
                    // Padres is in pre-order and the children's totals may themselves be SUM
                    // formulas, so subtotals roll up through every level.
                    for (int i = 0; i < Padres.Count; i++)
                    {
                        int RowActual = LPadres[Padres[i].GlobalId];
                        // Collects the main rows of the children that were written, e.g.
                        // "#6,#9,#14", then replaces # with the column letter to get
                        // SUM(I6,I9,I14).
                        string lista = "";
                        foreach (ActivityNode an in Padres[i].Childrens)
                        {
                            if (LPadres.ContainsKey(an.GlobalId))
                                lista += "#" + LPadres[an.GlobalId].ToString() + ",";
                        }
                        if (lista.Length > 0)
                            lista = lista.Substring(0, lista.Length - 1);
                        // Empties the parent row's cells between columns col - 4 and col - 3,
                        // which with col at 10 are F and G.
                        worksheet.Range(RowActual, col - 3, RowActual, col - 4).Value = "";
                        rngTable = worksheet.Cell(RowActual, col - 1);
                        // A parent with no written children keeps the G × H formula written for
                        // its row.
                        if (lista.Length > 0)
                            rngTable.FormulaA1 = "SUM(" + lista.Replace("#", rngTable.Address.ColumnLetter) + ")";
                    }
                    // Freezes the header rows, prints B1 through the last used column and row,
                    // repeats rows 1 and 2 on every page, and fits one page wide by up to 1000
                    // pages tall.
                    worksheet.SheetView.FreezeRows(2);
                    worksheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
                    worksheet.PageSetup.PrintAreas.Clear();
                    worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(col - 1) + (row).ToString());
                    worksheet.PageSetup.SetRowsToRepeatAtTop(1, 2);
                    worksheet.PageSetup.FitToPages(1, 1000);
                    worksheet.PageSetup.Margins.Left = 0.6;
                    worksheet.PageSetup.Margins.Top = 1;
                    worksheet.PageSetup.Margins.Right = 0.3;
                    worksheet.PageSetup.Margins.Bottom = 0.5;
                    worksheet.PageSetup.Margins.Footer = 0.3;
                    worksheet.PageSetup.Margins.Header = 0.2;

                    string Footer = Properties.Resources.Detailed_BoQ + ": " + Properties.Resources.Project + ": " + Project.Name + " / " + Properties.Resources.Chapter + " " + node.Id + " - " + node.Description;
                    // The centre footer is cut to its first 50 characters.
                    worksheet.PageSetup.Footer.Center.AddText(Footer.Substring(0, Math.Min(50, Footer.Length)));
                    // The right footer reads "page / pages".
                    worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber, XLHFOccurrence.AllPages);
                    worksheet.PageSetup.Footer.Right.AddText(" / ", XLHFOccurrence.AllPages);
                    worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages, XLHFOccurrence.AllPages);
                }

                // // //
                // 2.) Summary BoQ                                                //
                // // //

                worksheet = workbook.Worksheets.Add(Properties.Resources.Summary);

                row = startRow;
                col = startCol;
                int colI = col;
                // Moves the summary to the front, ahead of the chapter sheets added before it.
                workbook.Worksheet(Properties.Resources.Summary).Position = 1;
                worksheet.ShowGridLines = false;
                // Columns run B "#", C description, D subtotal, E total, F %; col ends at 7, so
                // col - 1 is F.
                worksheet.Cell(row, col++).Value = "#";
                worksheet.Cell(row, col++).Value = Properties.Resources.Description;
                worksheet.Column(col).Style.NumberFormat.NumberFormatId = 40;
                worksheet.Cell(row, col++).Value = Properties.Resources.SubTotal;
                worksheet.Column(col).Style.NumberFormat.NumberFormatId = 40;
                worksheet.Cell(row, col++).Value = CurrentBased ? Properties.Resources.Total_Cost : Properties.Resources.Total_Billing;
                worksheet.Column(col).Style.NumberFormat.NumberFormatId = 10;
                worksheet.Cell(row, col++).Value = "%";
                worksheet.Range(row, startCol, row, col - 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                worksheet.Range(row, startCol, row, col - 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                worksheet.Range(row, startCol, row, col - 1).Style.Font.Bold = true;
                worksheet.Range(row, startCol, row, col - 1).Style.Fill.BackgroundColor = XLColor.LightGray;
                worksheet.Range(row, startCol, row, col - 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                row++;
                // Two increments put the contract-total line on row 4; later formulas refer to E4
                // by absolute address.
                row++;

                // Resumen
                double sqtoBoQ = 0;
                string queryCriteria = "";

                if (CurrentBased)
                {
                    queryCriteria = Properties.Resources.BOQ_Current_Costs_Based;
                    foreach (var act in Project.AllActivites.FindAll(x => x.IsFinal))
                        sqtoBoQ += (double)act.TotalQuantity * act.UnitCost;
                }
                else if (BillingBased)
                {
                    queryCriteria = Properties.Resources.BOQ_Billing_Based;
                    foreach (var act in Project.AllActivites.FindAll(x => x.IsFinal))
                        sqtoBoQ += (double)act.TotalQuantity * act.Billingprice;
                }
                else
                {
                    queryCriteria = Properties.Resources.BOQ_BaseLine_Based;
                    for (int i = 0; i < baseline.Activities.Count; i++)
                        sqtoBoQ += baseline.Activities.ElementAt(i).Value.Quantity * baseline.Activities.ElementAt(i).Value.UnitCost;
                }

                // The title names the baseline when BaseLineBased is set; billing and cost titles
                // cover the other modes.
                string BOQ_Title = "";
                if (BaseLineBased)
                    BOQ_Title = Properties.Resources.BOQ_Title_BaseLine + "(" + baseline.Name + ").";
                else
                    if (BillingBased)
                    BOQ_Title = Properties.Resources.BOQ_Title_Billing;
                else
                    BOQ_Title = Properties.Resources.BOOQ_Title_Cost;

                worksheet.Cell(row, colI).Value = BOQ_Title;
                worksheet.Cell(row, colI + 1).Value = Properties.Resources.BOQ_Total_Amount;
                // E4 holds the contract total that the percentage formulas below divide by; its
                // cell comment records which pricing mode produced it.
                worksheet.Cell(row, colI + 3).Value = sqtoBoQ;
                worksheet.Cell(row, colI + 3).Comment.AddText(queryCriteria);
                worksheet.Range(row, startCol, row, col - 1).Style.Font.Bold = true;
                row++;

                // Row 5 holds the advance payment entered by the user in yellow E5, starting at 0,
                // with F5 as its share of E4.
                worksheet.Cell(row, colI + 1).Value = Properties.Resources.Paid_in_Advance;
                worksheet.Cell(row, colI + 3).Value = 0;
                worksheet.Cell(row, colI + 3).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                worksheet.Cell(row, colI + 3).Comment.AddText(Properties.Resources.Introduce_the_total_paid_in_advance_prior_to_start_the_project_);
                worksheet.Cell(row, colI + 3).Style.Fill.BackgroundColor = XLColor.LightYellow;
                worksheet.Cell(row, colI + 4).FormulaR1C1 = "RC[-1]/" + worksheet.Cell(4, 5).Address.ToString();
                worksheet.Range(row, startCol, row, col - 1).Style.Font.Bold = true;
                worksheet.Range(row, startCol, row, col - 1).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                row++;
                row++;

                var tablaSummary = workbook.Worksheets;
                int n_Activities = 0;
                // Runs before Create_K_Sheet adds its sheet, so only chapter sheets are linked
                // here; moving the K sheet creation earlier would add it as a chapter line.
                foreach (var tabla in tablaSummary)
                {
                    if (tabla.Name != Properties.Resources.Summary)
                    {
                        n_Activities++;
                        // Each chapter line links that sheet's B4, C4 and I4, meaning chapter Id,
                        // name and rolled-up total, starting on row 8.
                        worksheet.Cell(row + 1, colI).FormulaA1 = "'" + tabla.Name + "'!" + tabla.Cell(startRow + 2, startCol).Address.ToString();
                        worksheet.Cell(row + 1, colI + 1).FormulaA1 = "'" + tabla.Name + "'!" + tabla.Cell(startRow + 2, startCol + 1).Address.ToString();
                        worksheet.Cell(row + 1, colI + 2).FormulaA1 = "'" + tabla.Name + "'!" + tabla.Cell(startRow + 2, startCol + 7).Address.ToString();
                        row++;
                    }
                }
                // Row 7 totals the chapter lines: E7 sums D8 down to the last chapter, e.g.
                // SUM(D8:D10) for three chapters, and F7 is E7 / E4, the completion fraction.
                worksheet.Cell(row - n_Activities, colI).Value = Project.Name;
                worksheet.Cell(row - n_Activities, colI + 1).Value = Properties.Resources.Completed_to_Date_at + ": " + DateTime.Today.ToShortDateString();
                worksheet.Cell(row - n_Activities, colI + 3).FormulaR1C1 = "SUM(R[1]C[-1]:R[" + n_Activities.ToString() + "]C[-1])";
                worksheet.Cell(row - n_Activities, colI + 4).FormulaR1C1 = "RC[-1]/" + worksheet.Cell(startRow + 2, startCol + 3).Address.ToString();
                worksheet.Range(row - n_Activities, colI, row - n_Activities, col - 1).Style.Font.Bold = true;
                row++;
                row++;

                // Previous application amount is typed into the yellow E cell; F shows it as a
                // negative share of E4.
                worksheet.Cell(row, colI).Value = Properties.Resources.Less_Previous_app + ": ";
                worksheet.Range(row, colI, row, col + 4).Style.Font.Bold = true;
                worksheet.Cell(row, colI + 3).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                worksheet.Cell(row, colI + 3).Style.Fill.BackgroundColor = XLColor.LightYellow;
                worksheet.Cell(row, colI + 4).FormulaR1C1 = "-RC[-1] /" + worksheet.Cell(startRow + 2, startCol + 3).Address.ToString();
                row++;
                worksheet.Range(row - 1, colI, row - 1, col - 1).Style.Border.BottomBorder = XLBorderStyleValues.Thin;

                worksheet.Cell(row, colI + 1).Value = Properties.Resources.Net_in_the_Period + ":";
                // Net in the period is E7 minus the previous application just above, e.g. 500 -
                // 200 = 300.
                worksheet.Cell(row, colI + 3).FormulaR1C1 = "R7C - R[-1]C";
                worksheet.Cell(row, colI + 3).Comment.AddText(Properties.Resources.Total_executed_works_in_the_period_);
                worksheet.Range(row, startCol, row, col - 1).Style.Font.Bold = true;

                if (Include_K)
                {
                    // Builds the polynomial formula sheet, whose named totals cell KValue is then
                    // read by address.
                    Create_K_Sheet(workbook);
                    row++;
                    worksheet.Cell(row, colI + 1).Value = Properties.Resources.BOQ_Report_Adjusted_By_PF;
                    string kValue = workbook.Worksheet(Properties.Resources.BOQ_Report_Polynomial_Formula).Cell("KValue").Address.ToString();
                    worksheet.Cell(row, colI + 2).FormulaR1C1 = Properties.Resources.BOQ_Report_Polynomial_Formula + "!" + kValue;
                    // The adjusted amount multiplies K in D by the net amount in the row above.
                    worksheet.Cell(row, colI + 3).FormulaR1C1 = "RC[-1] * R[-1]C";
                    worksheet.Range(row, startCol, row, col - 1).Style.Font.Bold = true;
                }
                row++;
                row++;

                // Cost and baseline modes add an overhead-and-profit rate and a net-plus-overheads
                // line; billing mode goes straight to amortization.
                if (CurrentBased | BaseLineBased)
                {
                    worksheet.Cell(row, colI + 1).Value = Properties.Resources.SG_A_Costs_and_Profit + ":";
                    worksheet.Cell(row, colI + 2).Value = 0;
                    worksheet.Cell(row, colI + 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    worksheet.Cell(row, colI + 2).Style.Fill.BackgroundColor = XLColor.LightYellow;
                    worksheet.Cell(row, colI + 2).Style.NumberFormat.NumberFormatId = 10;
                    // R[-2] reaches the net line, or the K-adjusted line when Include_K added a
                    // row, because of the two increments before this block.
                    worksheet.Cell(row, colI + 3).FormulaR1C1 = "RC[-1] * R[-2]C";
                    worksheet.Range(row, startCol, row, col - 1).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                    row++;

                    worksheet.Cell(row, colI + 1).Value = Properties.Resources.Net_Total_Plus_SG_A_and_Profit + ":";
                    // Adds the overhead amount just above to the base amount three rows up, the
                    // same row the rate was applied to.
                    worksheet.Cell(row, colI + 3).FormulaR1C1 = "R[-1]C + R[-3]C";
                    worksheet.Range(row, startCol, row, col - 1).Style.Font.Bold = true;
                    row++;
                    row++;
                }

                worksheet.Cell(row, colI + 1).Value = Properties.Resources.Payment_in_Advance_Amortization + ":";
                // Amortization is minus E5 (advance) times F7 (completion fraction); e.g. an
                // advance of 1000 at 40% completion gives -400.
                worksheet.Cell(row, colI + 3).FormulaA1 = "-" + worksheet.Cell(startRow + 3, startCol + 3).Address.ToString() + " * " + worksheet.Cell(startRow + 5, startCol + 4).Address.ToString();
                worksheet.Cell(row, colI + 3).Comment.AddText(Properties.Resources.Amortization_of_the_Payment_in_Advance_computed_to_be_totally_amortized_at_the_100__of_completion_);
                row++;

                worksheet.Cell(row, colI + 1).Value = Properties.Resources.VAT + ":";
                worksheet.Cell(row, colI + 2).Value = 0;
                worksheet.Cell(row, colI + 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                worksheet.Cell(row, colI + 2).Style.Fill.BackgroundColor = XLColor.LightYellow;
                worksheet.Cell(row, colI + 2).Style.NumberFormat.NumberFormatId = 10;
                worksheet.Cell(row, colI + 2).Comment.AddText(Properties.Resources.Value_Added_Tax__VAT__);

                // VAT applies to the amortization above plus the base three rows up, which is the
                // net-plus-overheads line or, in billing mode, the net or K line.
                worksheet.Cell(row, colI + 3).FormulaR1C1 = "RC[-1] * (R[-1]C + R[-3]C)";
                row++;
                row++;

                worksheet.Cell(row, colI + 1).Value = Properties.Resources.Net_Payment + ":";
                // Sums VAT, amortization and the base line five rows up, all fixed by the row
                // steps above.
                worksheet.Cell(row, colI + 3).FormulaR1C1 = "R[-2]C + R[-3]C + R[-5]C";
                row++;

                worksheet.Cell(row, colI + 1).Value = Properties.Resources.Less_Draw_Holdback + ":";
                worksheet.Cell(row, colI + 2).Value = 0;
                worksheet.Cell(row, colI + 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                worksheet.Cell(row, colI + 2).Style.Fill.BackgroundColor = XLColor.LightYellow;
                worksheet.Cell(row, colI + 2).Style.NumberFormat.NumberFormatId = 10;
                worksheet.Cell(row, colI + 2).Comment.AddText(Properties.Resources.The_portion_of_the_payment_amount_which_is_not_released_until_the_completion_is_reached_);
                // The holdback is the percentage in D times the net payment just above, entered as
                // a negative.
                worksheet.Cell(row, colI + 3).FormulaR1C1 = "-RC[-1] * R[-1]C";
                row++;
                row++;
                worksheet.Cell(row, colI + 1).Value = Properties.Resources.Current_Payment_Due_at + ": " + DateTime.Today.ToShortDateString();
                worksheet.Range(row, startCol, row, col - 1).Style.Font.Bold = true;
                worksheet.Range(row, startCol, row, col - 1).Style.Border.TopBorder = XLBorderStyleValues.Thin;
                worksheet.Range(row, startCol, row, col - 1).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                // The payment due is the holdback (negative) plus the net payment.
                worksheet.Cell(row, colI + 3).FormulaR1C1 = "R[-2]C + R[-3]C";

                //FORMAT
                // COL WIDTH
                worksheet.Column(2).Width = 25;
                worksheet.Column(3).Width = 60;
                worksheet.Columns(4, 5).Width = 20;
                worksheet.Column(6).Width = 15;
                worksheet.SheetView.FreezeRows(2);
                worksheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
                worksheet.PageSetup.PrintAreas.Clear();
                worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(col - 1) + (row).ToString());
                worksheet.PageSetup.SetRowsToRepeatAtTop(1, 2);
                worksheet.PageSetup.FitToPages(1, 1000);
                worksheet.PageSetup.Margins.Left = 0.6;
                worksheet.PageSetup.Margins.Top = 1;
                worksheet.PageSetup.Margins.Right = 0.3;
                worksheet.PageSetup.Margins.Bottom = 0.5;
                worksheet.PageSetup.Margins.Footer = 0.3;
                worksheet.PageSetup.Margins.Header = 0.2;
                // Slashes in the date are replaced with dashes, and the text is cut to 50
                // characters as on the chapter sheets.
                string dpfooter = Properties.Resources.Payment_App + " " + Properties.Resources.Summary + ": " + Properties.Resources.Project + ": " + Project.Name + " - " + DateTime.Today.ToShortDateString().Replace("/", "-");
                worksheet.PageSetup.Footer.Center.AddText(dpfooter.Substring(0, Math.Min(50, dpfooter.Length)));
                worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber, XLHFOccurrence.AllPages);
                worksheet.PageSetup.Footer.Right.AddText(" / ", XLHFOccurrence.AllPages);
                worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages, XLHFOccurrence.AllPages);

                // Saves the file, then opens it in a new visible Excel instance for the user.
                workbook.SaveAs(filePath);
                Microsoft.Office.Interop.Excel.Application excelApp = new Microsoft.Office.Interop.Excel.Application
                {
                    Visible = true
                };
                if (excelApp != null)
                {
                    try
                    {
                        excelApp.Workbooks.Open(filePath);
                        // Only the COM reference is released; the Excel window stays open with the
                        // workbook.
                        ReleaseObject(excelApp);
                    }
                    catch (Exception ex)
                    {
                        // If opening fails the message is shown and that Excel instance is closed.
                        MessageBox.Show(ex.Message, Properties.Resources.Excel_Reports);
                        excelApp.Quit();
                    }
                }
                else MessageBox.Show(Properties.Resources.Excel_Report_Finished, Properties.Resources.Excel_Reports);
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so callers see any failure from building
                // or saving.
                throw;
            }
        }

        /// <summary>
        /// Requires Project to be set by CreateBoQReport. Adds the polynomial adjustment sheet
        /// whose totals cell is named KValue for the summary to reference.
        /// </summary>
        static void Create_K_Sheet(XLWorkbook workbook)
        {
            int row, col, startRow, startCol = 2;
            row = startRow = 2;
            col = startCol;

            IXLWorksheet worksheet1 = workbook.Worksheets.Add(Properties.Resources.BOQ_Report_Polynomial_Formula);
            worksheet1.ShowGridLines = false;

            //Column width
            worksheet1.Column(1).Width = 5;
            worksheet1.Columns(2, 3).Width = 25;
            worksheet1.Columns(4, 8).Width = 20;
            worksheet1.Columns(2, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            //Columns&Header
            worksheet1.Cell(row, col).Value = Properties.Resources.BOQ_Report_Base_Date;
            // The base date is the project start; the current date below uses the latest control
            // date, or the start date when there are no controls.
            worksheet1.Cell(row, col + 1).Value = Project.ProjectStart.ToShortDateString();
            row++;
            worksheet1.Cell(row, col).Value = Properties.Resources.BOQ_Report_Current_Date;
            // Uses the latest control date, or the project start if the project has no controls.
            worksheet1.Cell(row, col + 1).Value = Project.Controls.Select(x => x.Date).DefaultIfEmpty(Project.ProjectStart).Max().ToShortDateString();
            worksheet1.Range(startRow, col, row, col + 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            worksheet1.Range(startRow, col, row, col + 1).Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            worksheet1.Range(startRow, col, row, col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            worksheet1.Range(startRow, col, row, col).Style.Fill.BackgroundColor = XLColor.DodgerBlue;
            worksheet1.Range(startRow, col, row, col).Style.Font.FontColor = XLColor.White;

            // The monomial table begins on row 5, leaving row 4 empty below the date block.
            startRow = 5;
            row = startRow;
            worksheet1.Row(row).Height = 45;
            worksheet1.Row(row).Style.Alignment.WrapText = true;
            worksheet1.Row(row).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            // The header columns are B Id, C Coef, D name, E base index X0, F current index Xr, G
            // ratio and H weighted ratio.
            worksheet1.Cell(row, col++).Value = Properties.Resources.BOQ_Report_Table_Monomial_Id + "\nId";
            worksheet1.Cell(row, col++).Value = Properties.Resources.BOQ_Report_Table_Coefficient + "\nCoef";
            worksheet1.Cell(row, col++).Value = Properties.Resources.BOQ_Report_Table_Monomial_Name;
            worksheet1.Cell(row, col++).Value = Properties.Resources.BOQ_Report_Table_Index_Base + " (X0)\n(" + Project.ProjectStart.ToShortDateString() + ")";
            worksheet1.Cell(row, col++).Value = Properties.Resources.BOQ_Report_Table_Index_Current + " (Xr)\n(" + Project.Controls.Select(x => x.Date).DefaultIfEmpty(Project.ProjectStart).Max().ToShortDateString() + ")";
            worksheet1.Cell(row, col++).Value = Properties.Resources.BOQ_Report_Table_Relation + "\nXr ÷ X0";
            worksheet1.Cell(row, col++).Value = "Coef × Xr ÷ X0";
            row++;
            foreach (Polynomial_Monomial val in Project.Polynomial_Formula)
            {
                col = startCol;
                worksheet1.Cell(row, col++).Value = val.Id;
                worksheet1.Cell(row, col).Value = val.Coef;
                worksheet1.Cell(row, col++).Style.NumberFormat.Format = "0.0000";
                worksheet1.Cell(row, col++).Value = val.Name;
                // The base index comes from the monomial, and the current index starts at 100 in a
                // yellow cell for the user to overwrite.
                worksheet1.Cell(row, col).Value = val.Initial;
                worksheet1.Cell(row, col++).Style.Fill.BackgroundColor = XLColor.LightYellow;
                worksheet1.Cell(row, col).Value = 100;
                worksheet1.Cell(row, col++).Style.Fill.BackgroundColor = XLColor.LightYellow;
                // The ratio Xr / X0 falls back to 0 when X0 is zero or blank, e.g. 100 / 80 =
                // 1.25.
                worksheet1.Cell(row, col).FormulaR1C1 = "IFERROR(RC[-1] / RC[-2],0)";
                worksheet1.Cell(row, col++).Style.NumberFormat.Format = "0.00";
                // H is the ratio times the coefficient in C, e.g. 1.25 × 0.35 = 0.4375.
                worksheet1.Cell(row, col).FormulaR1C1 = "RC[-1] * RC[-5]";
                worksheet1.Cell(row, col++).Style.NumberFormat.Format = "0.00";
                row++;
            }

            // The table spans the header row through the last monomial row; its fields 0 to 6 map
            // to columns B to H.
            IXLTable table = worksheet1.Range(startRow, startCol, row - 1, col - 1).CreateTable();
            table.Name = "K_Formula";
            table.ShowTotalsRow = true;
            table.ShowRowStripes = false;
            table.Field(0).TotalsRowLabel = Properties.Resources.BOQ_Report_Table_Sum_Coef;
            // The totals row sums the coefficients in C and the weighted ratios in H.
            table.Field(1).TotalsRowFunction = XLTotalsRowFunction.Sum;
            table.Field(3).TotalsCell.Style.Fill.BackgroundColor = XLColor.White;
            table.Field(4).TotalsCell.Style.Fill.BackgroundColor = XLColor.White;
            table.Field(5).TotalsRowLabel = Properties.Resources.BOQ_Report_Table_Coef_K;
            table.Field(5).TotalsCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            table.Field(6).TotalsRowFunction = XLTotalsRowFunction.Sum;
            // The H total is named KValue, the name the summary sheet uses to find it. With
            // coefficients summing to 1 and every index unchanged, K is 1.
            table.Field(6).TotalsCell.AddToNamed("KValue");
            table.Field(6).TotalsCell.Style.Fill.BackgroundColor = XLColor.Yellow;
            table.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            table.Row(1).Style.Border.InsideBorderColor = XLColor.White;
            table.Row(1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            table.Row(1).Style.Fill.BackgroundColor = XLColor.DodgerBlue;
            table.Row(1).Style.Font.FontColor = XLColor.White;
            table.TotalsRow().Style.Border.TopBorder = XLBorderStyleValues.Medium;
        }

        /// <summary>
        /// Returns four spaces per parent link by recursing up to a node without a parent. E.g. a
        /// node with a parent and a grandparent whose own parent is null gets eight spaces; null
        /// gives an empty string.
        /// </summary>
        public static string ComputeNodeLevel(ActivityNode an)
        {
            string x = "";
            if (an == null) return x;
            if (an.Parent != null) x = ComputeNodeLevel(an.Parent) + "    ";
            return x;
        }
        /// <summary>
        /// Converts a 1-based column number to letters in base 26 with no zero digit. E.g. 9 gives
        /// "I", and 28 gives "A" from (27 / 26) and then 'B' from 27 % 26 = 1, so "AB"; values
        /// below 1 give an empty string.
        /// </summary>
        public static string GetColumnLetter(int column)
        {
            if (column < 1)
            {
                return string.Empty;
            }
            return GetColumnLetter((column - 1) / 26) + (char)(65 + (column - 1) % 26);
        }

        /// <summary>
        /// Releases the runtime's COM reference to the object and ignores any error from doing so.
        /// Nulling obj affects only this local copy, and a garbage collection is forced in every
        /// case.
        /// </summary>
        private static void ReleaseObject(object obj)
        {
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(obj); obj = null; }
            catch (Exception) { obj = null; }
            finally { GC.Collect(); }
        }
    }
}
