/*
 * Builds an Excel control report for a project from one baseline and the project's recorded
 * controls, starting from the Ctrl01.xlsx template and saving the workbook to the given path.
 * CreateControlReport fills the sheets in a fixed order: a day-by-day baseline budget sheet, then
 * one earned-value sheet per control, then the template's first sheet as a summary that refers to
 * those control sheets by name, then a progress matrix when the project has at least two levels,
 * and finally a progress summary. Each sheet keeps a map from activity GlobalId to its row, so
 * that parent rows can get SUM, MIN or MAX formulas over their children's rows. ComputeDates
 * supplies date spans for parents that are missing from the baseline, and GetColumnLetter turns
 * column numbers into letters for print areas. A progress dialog held in a static field is updated
 * through the WPF dispatcher and is closed after the save, or when the save fails.
 */
using ClosedXML.Excel;
using Properties = Lanravio.Properties;
using Smart.Dialogos;
using Smart.Objetos;
using static Smart.Paneles.ControlPanel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace Smart.Reports
{
    /// <summary>
    /// Holds only static members. The fields below are scratch state that every call to
    /// CreateControlReport overwrites, so nothing carries over from one report to the next.
    /// </summary>
    public sealed class ControlReport
    {
        /// <summary>
        /// The progress dialog is created at the start of CreateControlReport and closed at its
        /// end. The dispatcher lambdas reach it through this static field rather than through a
        /// local variable.
        /// </summary>
        private static DialogoProgreso dp;
        /// <summary>
        /// Scratch channels for the blended fill colors. Each blend sets all four channels before
        /// they are read. On the Progress Summary, a parent row without a baseline entry reuses the
        /// values left here by its own Id-cell blend.
        /// </summary>
        private static int A, R, G, B;
        /// <summary>
        /// Blend fraction toward white used on the control and progress summary sheets. A value of
        /// 0.5 moves each channel halfway to 255, the same amount as the local porcentajeA.
        /// </summary>
        private static double alfa = 0.5;

        #region Metodos Pùblicos

        /// <summary>
        /// Writes every sheet in a fixed order and then saves to filePath. The order matters: the
        /// summary formulas name the control sheets by the same sanitized names and read cells
        /// those sheets wrote, and its earned-schedule LOOKUP uses ranges captured while the
        /// baseline sheet was built. baseLine.Activities must hold at least one entry, because the
        /// first date comes from First(). Project.Controls may be empty, in which case the summary
        /// shows only the Project Start row.
        /// </summary>
        public static void CreateControlReport(Proyect project, BaseLine baseLine, string filePath)
        {
            // The dialog is shown before any workbook work starts, so that its status lines appear
            // while the sheets are being built.
            dp = new DialogoProgreso("Excel Control Report", "Creating Report", false)
            {
                ReportaProgreso = false
            };
            dp.Show();

            // Templates are looked up in a Templates folder next to the entry executable.
            // GetEntryAssembly can return null, and in that case a folder relative to the current
            // working directory is used instead.
            string path = Assembly.GetEntryAssembly()?.Location;
            if (path != null)
            {
                path = System.IO.Path.GetDirectoryName(path) + "\\Templates\\";
            }
            else
            {
                path = ".\\Templates\\";
            }

            // The template supplies the first worksheet, which is filled last as the summary. Its
            // name is kept now so that the sheet can be found again after the other sheets have
            // been added around it.
            var wb = new XLWorkbook(path + "Ctrl01.xlsx");
            var summarySheetName = wb.Worksheet(1).Name;

            // Dialog updates go through the application dispatcher so that they run on the UI
            // thread. Invoke waits until the delegate has run, and Send is the highest dispatcher
            // priority.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                dp.agragar_linea("Processing Base-line Sheet");
                dp.ReportarProgreso(0);
            }), DispatcherPriority.Send);

            // Characters that Excel forbids in sheet names ([ ] * / \ ? :) become underscores. The
            // same chain is applied to control sheet names, which the summary sheet later rebuilds
            // to reference them.
            var baseLineSheet = wb.Worksheets.Add(baseLine.Name.Replace("[", "_").Replace("]", "_").Replace("*", "_")
                                                                                            .Replace("/", "_").Replace("\\", "_")
                                                                                            .Replace("?", "_").Replace("?", "_")
                                                                                            .Replace(":", "_"));
            // Row 2 is the header row. rowInit and columnInit keep the top-left corner (B2) for
            // the total sections further down, while column advances as each header cell is
            // written.
            int row = 2, column = 2, rowInit = row, columnInit = column;
            baseLineSheet.ShowGridLines = false;
            baseLineSheet.Cell(row, column++).Value = "Id";
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Duration;
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.__Sub_activities;
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Start_Date;
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Finish_Date;
            // At this point column is 7 (G), the planned total value column. Its number format is
            // set before its header is written, and column then moves on to 8, the first day
            // column.
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Planned_Total_Value;

            // The timeline starts at the earlier of the project start and the start of the first
            // baseline activity in dictionary order. It ends at the latest of the project finish
            // and every baseline activity's finish.
            var firstDate = project.ProjectStart > baseLine.Activities.First().Value.StartDate ? baseLine.Activities.First().Value.StartDate
                                                                                                   : project.ProjectStart;
            var lastDate = project.ProjectFinish;
            foreach (BaseLineActivity ba in baseLine.Activities.Values)
            {
                if (ba.FinishDate > lastDate)
                {
                    lastDate = ba.FinishDate;
                }
            }
            // One header cell is written per calendar day, and both ends are included. For
            // example, 1 Mar through 31 May gives 92 day columns, H through CU.
            for (DateTime dt = firstDate; dt <= lastDate; dt = dt.AddDays(1)) //Range of activities, intervals
            {
                baseLineSheet.Cell(row, column++).Value = dt;
            }

            // This is the last day column. The per-row SUM in column G and the parent formulas use
            // it as their right edge.
            int lastColumn = column - 1;

            // Day headers from H onward become narrow, rotated cells with small type, so that a
            // long timeline stays readable.
            IXLRange range = baseLineSheet.Range(row, 8, row, lastColumn);
            range.Style.Alignment.SetTextRotation(90);
            range.Style.Font.SetFontSize(8);
            range.Style.Alignment.SetShrinkToFit();
            range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            baseLineSheet.Columns(8, lastColumn).Width = 2.5;
            // End Header
            double porcentajeA = .5;
            // porcentajeA (0.5) and porcentajeR (0.2) blend an activity's color toward white. Each
            // channel c becomes c + p·(255 − c), truncated by the int cast. A channel of 100
            // therefore gives 177 for the parent rows and 131 for the day bars.
            double porcentajeR = .2;

            // rowAct maps an activity's GlobalId to the row written for it. levels collects, in
            // row order, the parent nodes that received a row, so that the child-sum formulas
            // below can find them.
            var rowAct = new Dictionary<int, int>();
            var levels = new List<ActivityNode>();
            // One sheet row per entry of project.AllActivites, in list order, starting at row 3.
            // Rows of final activities that are missing from the baseline keep only their Id.
            for (int i = 0; i < project.AllActivites.Count; i++)
            {
                var ac = project.AllActivites[i];
                row++;
                column = 2;
                // The Id is prefixed with the string returned by BudgetReport.ComputeNodeLevel.
                // The as-cast passes null for an activity that is not an ActivityNode.
                baseLineSheet.Cell(row, column++).Value = BudgetReport.ComputeNodeLevel(ac as ActivityNode) + ac.Id;

                // actColor uses the 0.5 blend and is applied only to parent rows without a
                // baseline entry. repColor, the 0.2 blend, paints the day bar.
                A = (int)(ac.Color.A + porcentajeA * (255 - ac.Color.A));
                R = (int)(ac.Color.R + porcentajeA * (255 - ac.Color.R));
                G = (int)(ac.Color.G + porcentajeA * (255 - ac.Color.G));
                B = (int)(ac.Color.B + porcentajeA * (255 - ac.Color.B));
                XLColor actColor = XLColor.FromArgb(A, R, G, B);

                A = (int)(ac.Color.A + porcentajeR * (255 - ac.Color.A));
                R = (int)(ac.Color.R + porcentajeR * (255 - ac.Color.R));
                G = (int)(ac.Color.G + porcentajeR * (255 - ac.Color.G));
                B = (int)(ac.Color.B + porcentajeR * (255 - ac.Color.B));
                XLColor repColor = XLColor.FromArgb(A, R, G, B);

                // Activities present in the baseline get their own figures. Parents missing from
                // it get dates derived from their children. Final activities missing from it keep
                // only the Id cell.
                if (baseLine.Activities.ContainsKey(ac.GlobalId))
                {
                    BaseLineActivity a = baseLine.Activities[ac.GlobalId];
                    baseLineSheet.Cell(row, column++).Value = a.Duration;
                    baseLineSheet.Cell(row, column++).Value = a.Repeats;
                    baseLineSheet.Cell(row, column++).Value = a.StartDate;
                    // FinishDate is exclusive, because the day loop stops before it, so one day is
                    // subtracted for display. A start of 1 Mar with a finish of 4 Mar fills three
                    // day cells and shows 3 Mar.
                    baseLineSheet.Cell(row, column++).Value = a.FinishDate.AddDays(-1);
                    // startSpan is the offset from the first day column. It is clamped at 0
                    // because firstDate only considers the first baseline activity, and another
                    // activity can start earlier.
                    var timeSpan = a.StartDate - firstDate;
                    var startSpan = (int)timeSpan.TotalDays;
                    if (startSpan < 0)
                    {
                        startSpan = 0;
                    }

                    // The receiver Cell(row, column++) is evaluated before the right side, so this
                    // cell is G and the range starts at H. The formula sums the row's day cells;
                    // for row 5 on a timeline ending at CU, G5 gets =SUM(H5:CU5).
                    baseLineSheet.Cell(row, column++).FormulaA1 = "=SUM(" + baseLineSheet.Cell(row, column).Address + ":" + baseLineSheet.Cell(row, lastColumn).Address+")";

                    // Each baseline day gets the bar color. A value is written only on days that
                    // have an entry in DayBudget, so days without one stay blank inside the bar.
                    for (DateTime dt = a.StartDate; dt < a.FinishDate; dt = dt.AddDays(1)) //Range of activities
                    {
                        baseLineSheet.Cell(row, column + startSpan).Style.Fill.BackgroundColor = repColor;
                        if (a.DayBudget.ContainsKey(dt))
                        {
                            baseLineSheet.Cell(row, column + startSpan).Value = a.DayBudget[dt];
                        }
                        startSpan++;
                    }
                    // Only rows registered here can later be summed into their parent's row.
                    rowAct.Add(ac.GlobalId, row);
                }
                else if (!ac.IsFinal)
                {
                    // Parent rows without a baseline entry get bold text and the stronger blend
                    // across B to G.
                    range = baseLineSheet.Range(row, 2, row, 7);
                    range.Style.Fill.BackgroundColor = actColor;
                    range.Style.Font.Bold = true;

                    // ComputeDates derives the dates from the children. When either date stays
                    // null, the row keeps only its Id and styling, and it is added neither to
                    // rowAct nor to levels.
                    ComputeDates(ac as ActivityNode, baseLine, out DateTime? startDate, out DateTime? finishDate);
                    // Duration and sub-activity count stay empty for derived parents. The parent
                    // formulas below start at column E, so they never fill C or D.
                    baseLineSheet.Cell(row, column++).Value = null;
                    baseLineSheet.Cell(row, column++).Value = null;
                    if (startDate.HasValue && finishDate.HasValue)
                    {
                        baseLineSheet.Cell(row, column++).Value = startDate;
                        // finishDate has already been checked, so the conditional always takes the
                        // AddDays branch. It subtracts the exclusive day in the same way as
                        // baseline rows do.
                        baseLineSheet.Cell(row, column++).Value = finishDate.HasValue ? (DateTime?)finishDate.Value.AddDays(-1) : null;

                        var timeSpan = startDate - firstDate;
                        // Both dates were checked, so timeSpan has a value. The cast yields the
                        // whole days between firstDate and the derived start.
                        var startSpan = (int)timeSpan?.TotalDays;
                        if (startSpan < 0)
                        {
                            startSpan = 0;
                        }

                        baseLineSheet.Cell(row, column++).FormulaA1 = "=SUM(" + baseLineSheet.Cell(row, column).Address + ":" + baseLineSheet.Cell(row, lastColumn).Address + ")";

                        // Only the bar color is painted here. The day values for this row come
                        // from the parent formulas written after all rows exist.
                        for (DateTime? dt = startDate; dt < finishDate; dt = dt?.AddDays(1)) //Range of activities
                        {
                            baseLineSheet.Cell(row, column + startSpan).Style.Fill.BackgroundColor = repColor;
                            startSpan++;
                        }
                        rowAct.Add(ac.GlobalId, row);
                        levels.Add(ac as ActivityNode);
                    }
                }
            }
            
            // sumCol is a comma list of child rows with a # placeholder, such as #5,#9. Replacing
            // # with a column letter turns it into H5,H9 for that column.
            var sumCol = "";
            IXLCell cell;
            // Each parent in levels gets formulas over its registered children: MIN of starts in
            // E, MAX of finishes in F, a SUM in G, and in each day column a SUM shown blank when
            // it is not positive. These formulas overwrite the dates and the day-sum written for
            // the parent earlier.
            for (var ni = 0; ni < levels.Count; ni++)
            {
                sumCol = "";
                for (var cc = levels[ni].Childrens.First; cc != null; cc = cc.Next)
                {
                    // Children that have no row in rowAct are left out of the list. This covers
                    // final children missing from the baseline and parents whose dates could not
                    // be derived.
                    if (rowAct.ContainsKey(cc.Value.GlobalId))
                    {
                        if (sumCol != "")
                        {
                            sumCol += ",";
                        }
                        sumCol += "#" + rowAct[cc.Value.GlobalId];
                    }
                }
                for (var j=5; j<lastColumn; j++)
                {
                    // The parent is always present in rowAct here, because a node enters levels
                    // only together with its rowAct entry.
                    cell = baseLineSheet.Cell(rowAct[levels[ni].GlobalId], j);
                    if(j==5)
                    {
                        cell.FormulaA1 = "MIN(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")";
                    } else if (j==6)
                    {
                        cell.FormulaA1 = "MAX(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")";
                    } else if (j >= 8)
                    {
                        // A day column shows an empty string instead of 0 when the children have
                        // nothing on that day, so the parent's bar stays blank outside working
                        // days.
                        cell.FormulaA1 = "IF(SUM(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")>0, SUM(" + sumCol.Replace("#", cell.Address.ColumnLetter) + "), \"\")";
                    } else
                    {
                        cell.FormulaA1 = "SUM(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")";
                    }
                }
            }

            // Column widths and a green header for B to G, then thin borders around the whole
            // Id-to-value block down to the last activity row.
            baseLineSheet.Column(2).Width = 15;
            baseLineSheet.Columns(3, 7).Width = 13;
            range = baseLineSheet.Range(2, 2, 2, 7);
            range.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            range.Style.Font.FontColor = XLColor.White;

            range = baseLineSheet.Range(2, 2, row, 7);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // rowTotalMonth holds the first column of the month block being totalled. Both it and
            // column start at H (columnInit + 6 = 8). The Total by Month label fills B to G of row
            // + 2.
            var rowTotalMonth = column = columnInit + 6;
            range = baseLineSheet.Range(row + 2, columnInit, row + 2, columnInit + 5);
            range.Merge();
            range.Value = Properties.Resources.Total_by_Month;
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            // Walks the day header while the next header cell is non-empty, so the loop ends with
            // column on the last day column. Row + 1 receives a running total of row 3, the first
            // row below the header. Each cell adds its row-3 value to the cell on its left, and
            // column G of that row is empty, so H starts from its own value.
            for (; baseLineSheet.Cell(rowInit, column + 1).Value.ToString() != ""; column++)
            {
                baseLineSheet.Cell(row + 1, column).FormulaR1C1 = "=IF(ISNUMBER(R3C" + column + "),R3C" + column + " + RC[-1], RC[-1])";
                var divMonth1 = baseLineSheet.Cell(rowInit, column).GetDateTime();
                var divMonth2 = baseLineSheet.Cell(rowInit, column + 1).GetDateTime();
                // When the next day falls in another month, the days from rowTotalMonth up to this
                // column are merged in row + 2 and summed from row 3. With H = 1 Mar, the first
                // block is H:AL (31 days) and the next starts at AM.
                if (divMonth1.Month != divMonth2.Month)
                {

                    range = baseLineSheet.Range(row + 2, rowTotalMonth, row + 2, column);
                    range.Merge();
                    baseLineSheet.Cell(row + 2, rowTotalMonth).FormulaA1 = "SUM(" + baseLineSheet.Cell(rowInit + 1, rowTotalMonth).Address + ":" + baseLineSheet.Cell(rowInit + 1, column).Address +")";
                    range.Style.NumberFormat.NumberFormatId = 40; //0.00
                    range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
                    range.Style.Font.FontColor = XLColor.White;
                    range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    rowTotalMonth = column + 1;

                    // A right border marks the month boundary down the activity rows.
                    range = baseLineSheet.Range(rowInit + 1, column, row, column);
                    range.Style.Border.RightBorder = XLBorderStyleValues.Thin;
                }
            }

            // Day values are drawn in light gray, and the day block gets an outline that reaches
            // the last day column.
            range = baseLineSheet.Range(rowInit + 1, columnInit + 6, row, column);
            range.Style.Font.FontColor = XLColor.LightGray;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Starting at index 1 skips the first parent in levels. Every other parent row gets a
            // light gray top border across the day columns.
            for (int i = 1; i < levels.Count; i++)
            {
                var r = rowAct[levels[i].GlobalId];
                range = baseLineSheet.Range(r, (columnInit + 6), r, column);
                range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                range.Style.Border.TopBorderColor = XLColor.LightGray;
            }

            // These two ranges are the running-total row and the day header, running from H to the
            // column before the last day. They are kept for the earned-schedule LOOKUP on the
            // summary sheet. The running-total text is made white.
            var titeDay = baseLineSheet.Range(row + 1, 8, row + 1, column - 1);
            var headerDay = baseLineSheet.Range(rowInit, 8, rowInit, column - 1);
            titeDay.Style.Font.FontColor = XLColor.White;

            //Final row
            range = baseLineSheet.Range(row + 2, rowTotalMonth, row + 2, column);
            // The loop above leaves the last month open, so its block, from rowTotalMonth to the
            // last day column, is merged and summed here.
            range.Merge();
            baseLineSheet.Cell(row + 2, rowTotalMonth).FormulaA1 = "SUM(" + baseLineSheet.Cell(rowInit + 1, rowTotalMonth).Address + ":" + baseLineSheet.Cell(rowInit + 1, column).Address + ")";
            range.Style.NumberFormat.NumberFormatId = 40; //0.00
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Year totals repeat the month logic in row + 3, restarting both markers at H.
            rowTotalMonth = column = columnInit + 6;
            range = baseLineSheet.Range(row + 3, columnInit, row + 3, columnInit + 5);
            range.Merge();
            range.Value = Properties.Resources.Total_by_Year;
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

            // This loop walks the day header again from the first day column.
            for (; baseLineSheet.Cell(rowInit, column + 1).Value.ToString() != ""; column++)
            {
                var divMonth1 = baseLineSheet.Cell(rowInit, column).GetDateTime();
                var divMonth2 = baseLineSheet.Cell(rowInit, column + 1).GetDateTime();
                // A year break is detected between adjacent day headers. For a timeline that runs
                // from 15 Dec to 10 Jan, the first block is H:X, covering the 17 December days.
                if (divMonth1.Year != divMonth2.Year)
                {

                    range = baseLineSheet.Range(row + 3, rowTotalMonth, row + 3, column);
                    range.Merge();
                    baseLineSheet.Cell(row + 3, rowTotalMonth).FormulaA1 = "SUM(" + baseLineSheet.Cell(rowInit + 1, rowTotalMonth).Address + ":" + baseLineSheet.Cell(rowInit + 1, column).Address+")";
                    range.Style.NumberFormat.NumberFormatId = 40; //0.00
                    range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
                    range.Style.Font.FontColor = XLColor.White;
                    range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    rowTotalMonth = column + 1;
                }
            }

            // Closes the last year block, which the loop leaves open in the same way as the month
            // loop.
            range = baseLineSheet.Range(row + 3, rowTotalMonth, row + 3, column);
            range.Merge();
            baseLineSheet.Cell(row + 3, rowTotalMonth).FormulaA1 = "SUM(" + baseLineSheet.Cell(rowInit + 1, rowTotalMonth).Address + ":" + baseLineSheet.Cell(rowInit + 1, column).Address + ")";
            range.Style.NumberFormat.NumberFormatId = 40; //0.00
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            baseLineSheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            baseLineSheet.PageSetup.PrintAreas.Clear();
            // GetColumnLetter turns the last day column's number into letters. The print area runs
            // from B1 down to the year total row.
            baseLineSheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(column) + (row + 3));
            baseLineSheet.PageSetup.SetRowsToRepeatAtTop(2, 2);
            baseLineSheet.PageSetup.SetColumnsToRepeatAtLeft(2, 7);

            // FitToPages(10000, 1) fits the sheet to one page tall and lets it spread across as
            // many pages wide as needed. The columns B to G repeat on each page.
            baseLineSheet.PageSetup.FitToPages(10000, 1);
            var footerText = Properties.Resources.Project + ": " + project.Name + " / " + Properties.Resources.Baseline + ": " + baseLine.Name;
            // The footer text is cut to at most 150 characters.
            baseLineSheet.PageSetup.Footer.Center.AddText(footerText.Substring(0, Math.Min(150, footerText.Length)));
            baseLineSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber, XLHFOccurrence.AllPages);
            baseLineSheet.PageSetup.Footer.Right.AddText(" / ", XLHFOccurrence.AllPages);
            baseLineSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages, XLHFOccurrence.AllPages);
            baseLineSheet.SheetView.FreezeRows(2);
            baseLineSheet.SheetView.FreezeColumns(2);
            baseLineSheet.PageSetup.Margins.Left = 0.6;
            baseLineSheet.PageSetup.Margins.Top = 1.0;
            baseLineSheet.PageSetup.Margins.Right = .3;
            baseLineSheet.PageSetup.Margins.Bottom = .4;
            baseLineSheet.PageSetup.Margins.Footer = .3;
            baseLineSheet.PageSetup.Margins.Header = .4;



            // Control Sheet

            Control control = null;
            // lastControl will hold the control with the latest date, and its actual costs feed
            // the Progress Summary. It stays null when the project has no controls.
            Control lastControl = null;
            // controlStructure maps each ActivityNode's GlobalId to its computed figures for the
            // current control. It is cleared and rebuilt for each control sheet.
            var controlStructure = new Dictionary<int, ControlStrucutre>();

            for (int i = 0; i < project.Controls.Count; i++)
            {
                // Each control is loaded from project.Controls[i] here, and the summary section
                // below loads every control again.
                control = Control.LoadControl(project.Controls[i], project);
                // The index prefix keeps sheet names distinct even when two controls share a name,
                // and the summary rebuilds this exact string.
                baseLineSheet = wb.Worksheets.Add((i + 1) + ". " + control.Name.Replace("[", "_").Replace("]", "_").Replace("*", "_")
                                                                                    .Replace("/", "_").Replace("\\", "_")
                                                                                    .Replace("?", "_").Replace("?", "_")
                                                                                    .Replace(":", "_"));
                row = 1;
                column = 2;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    dp.agragar_linea("Processing Control Sheet: " + control.Name);
                    dp.ReportarProgreso(0);
                }), DispatcherPriority.Render);

                // Row 1 shows the label and the control date in B and C.
                baseLineSheet.Range(row, column, row, column + 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
                baseLineSheet.Range(row, column, row, column + 1).Style.Font.FontColor = XLColor.White;
                baseLineSheet.Range(row, column, row, column + 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                baseLineSheet.Range(row, column, row, column + 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Control_Date;
                baseLineSheet.Cell(row, column++).Value = control.Date;
                baseLineSheet.ShowGridLines = false;
                row = 3;
                column = 2;
                controlStructure.Clear();
                for (int j = 0; j < project.AllActivites.Count; j++)
                {
                    // Only ActivityNode entries get a structure; other entries are skipped and
                    // later leave blank rows.
                    if (project.AllActivites[j] is ActivityNode an)
                    {
                        // Each ControlStrucutre gets lambdas over the locals baseLine and control,
                        // plus the dictionary this loop is filling. Lambdas capture variables, not
                        // values, so they see whatever control holds at the moment they run.
                        var cst = new ControlStrucutre(an, () => baseLine, () => control, controlStructure);
                        controlStructure.Add(project.AllActivites[j].GlobalId, cst);
                    }
                }
                // Header row 3 runs from B to V: B Id, C description, D sub-activities, E unit,
                // F–H planned quantity, unit cost and total, I–L updated quantity, % executed,
                // updated unit cost and actual cost, M planned value at t, N earned value, O–R
                // cost and schedule variance and indices, S–T start and finish at control, and U–V
                // start and finish delays.
                baseLineSheet.Column(column).Width = 20;
                baseLineSheet.Cell(row, column++).Value = "Id";
                baseLineSheet.Column(column).Width = 40;
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Short_Description;
                baseLineSheet.Column(column).Width = 13;
                baseLineSheet.Column(column).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.__Sub_activities;
                baseLineSheet.Column(column).Width = 8;
                baseLineSheet.Column(column).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Unit;
                baseLineSheet.Column(column).Width = 13;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Planned_Quantity;
                baseLineSheet.Column(column).Width = 15;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Planned_Unit_Cost;
                baseLineSheet.Column(column).Width = 18;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Planned_Total_Value;
                baseLineSheet.Column(column).Width = 13;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Updated_Quantity;
                baseLineSheet.Column(column).Width = 10;
                baseLineSheet.Column(column).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.__Executed;
                baseLineSheet.Column(column).Width = 15;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Updated_Unit_Cost;
                baseLineSheet.Column(column).Width = 15;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Actual_Cost;
                baseLineSheet.Column(column).Width = 15;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Planned_Value_at__t_;
                baseLineSheet.Column(column).Width = 15;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Earned_Value_at__t_;
                baseLineSheet.Column(column).Width = 15;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Cost_Variation;
                baseLineSheet.Column(column).Width = 10;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Cost_Performance_Index;
                baseLineSheet.Column(column).Width = 15;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Schedule_Variation;
                baseLineSheet.Column(column).Width = 10;
                baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Schedule_Performance_Index;
                baseLineSheet.Column(column).Width = 15;
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Activity_Start_at_Control;
                baseLineSheet.Column(column).Width = 15;
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Activity_Finish_at_Control;
                baseLineSheet.Column(column).Width = 10;
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Starting_Delay;
                baseLineSheet.Column(column).Width = 10;
                baseLineSheet.Cell(row, column++).Value = Properties.Resources.Finishing_Delay;
                baseLineSheet.Row(3).Height = 30;
                baseLineSheet.Range(3, 2, 3, column).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                baseLineSheet.Range(3, 2, 3, column).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                baseLineSheet.Range(3, 2, 3, column).Style.Alignment.WrapText = true;

                // Fresh maps are used for each control sheet, because its rows do not match those
                // of the baseline sheet.
                rowAct = new Dictionary<int, int>();
                levels = new List<ActivityNode>();

                for (int j = 0; j < project.AllActivites.Count; j++)
                {
                    // row advances for every activity, so an activity that has no entry in
                    // controlStructure leaves an empty row.
                    row++;
                    column = 2;
                    if (controlStructure.ContainsKey(project.AllActivites[j].GlobalId))
                    {
                        var cpst = controlStructure[project.AllActivites[j].GlobalId];
                        // Here the Id column uses the activity's ToString rather than its Id,
                        // still prefixed by ComputeNodeLevel.
                        baseLineSheet.Cell(row, column++).Value = BudgetReport.ComputeNodeLevel(project.AllActivites[j] as ActivityNode) + project.AllActivites[j]?.ToString();

                        baseLineSheet.Cell(row, column++).Value = project.AllActivites[j].Name;

                        // A repeat count of zero or less is shown as an empty cell.
                        if (cpst.Repeats > 0)
                        {
                            baseLineSheet.Cell(row, column++).Value = cpst.Repeats;
                        }
                        else
                        {
                            baseLineSheet.Cell(row, column++).Value = "";
                        }

                        baseLineSheet.Cell(row, column++).Value = cpst.Unit;
                        baseLineSheet.Cell(row, column++).Value = cpst.QuantityLB;
                        baseLineSheet.Cell(row, column++).Value = cpst.UnitCostLB;
                        baseLineSheet.Cell(row, column++).Value = cpst.PlannedValue;
                        baseLineSheet.Cell(row, column++).Value = cpst.Quantity;
                        baseLineSheet.Cell(row, column++).Value = cpst.Executed;
                        baseLineSheet.Cell(row, column++).Value = cpst.UnitCost;
                        baseLineSheet.Cell(row, column++).Value = cpst.ActualCost;
                        baseLineSheet.Cell(row, column++).Value = cpst.PlannedValueControl;
                        // Earned value goes in N. The receiver is taken at column 14 before column
                        // moves to 15, so the offsets reach J (−5, % executed), I (−6, updated
                        // quantity) and G (−8, planned unit cost). For example, 40 % of 100 units
                        // at a unit cost of 25 gives 40 × 100 × 25 / 100 = 1000.
                        baseLineSheet.Cell(row, column++).FormulaA1 = "=" + baseLineSheet.Cell(row, column - 5).Address + "*" + baseLineSheet.Cell(row, column - 6).Address + "*" + baseLineSheet.Cell(row, column - 8).Address + "/100";
                        // Cost variance in O is N − L, earned value minus actual cost. The CPI in
                        // P is N / L, and IFERROR shows 0 when L is zero or blank.
                        baseLineSheet.Cell(row, column++).FormulaA1 = "=" + baseLineSheet.Cell(row, column - 2).Address + "-" + baseLineSheet.Cell(row, column - 4).Address;
                        baseLineSheet.Cell(row, column++).FormulaA1 = "=IFERROR(" + baseLineSheet.Cell(row, column - 3).Address + "/" + baseLineSheet.Cell(row, column - 5).Address + ",0)";
                        // Schedule variance in Q is N − M, earned value minus planned value at t.
                        // The SPI in R is N / M, with the same fallback to 0.
                        baseLineSheet.Cell(row, column++).FormulaA1 = "=" + baseLineSheet.Cell(row, column - 4).Address + "-" + baseLineSheet.Cell(row, column - 5).Address;
                        baseLineSheet.Cell(row, column++).FormulaA1 = "=IFERROR(" + baseLineSheet.Cell(row, column - 5).Address + "/" + baseLineSheet.Cell(row, column - 6).Address + ",0)";
                        baseLineSheet.Cell(row, column++).Value = cpst.ControlStart;
                        // The control finish is exclusive like the baseline finish, so one day is
                        // subtracted. A value that is not after DateTime.MinValue, including null,
                        // leaves the cell empty.
                        baseLineSheet.Cell(row, column++).Value = cpst.ControlFinish > DateTime.MinValue ? cpst.ControlFinish?.AddDays(-1) : null ;

                        if (baseLine.Activities.ContainsKey(project.AllActivites[j].GlobalId))
                        {
                            // Delays are whole days of the baseline date minus the control date,
                            // so a positive start delay means the control start is earlier than
                            // the baseline start. A null control date leaves the cell empty.
                            baseLineSheet.Cell(row, column++).Value = (baseLine.Activities[project.AllActivites[j].GlobalId].StartDate - cpst.ControlStart)?.Days;
                            baseLineSheet.Cell(row, column++).Value = (baseLine.Activities[project.AllActivites[j].GlobalId].FinishDate - cpst.ControlFinish)?.Days;
                        }
                        else
                        {
                            // Without a baseline entry, both delay cells are skipped, so the row
                            // still ends at the same column.
                            column += 2;
                        }

                        rowAct.Add(project.AllActivites[j].GlobalId, row);

                        // Parent rows get bold text and the alfa blend, and they are queued in
                        // levels for the child sums.
                        if (!project.AllActivites[j].IsFinal)
                        {
                            var rt = baseLineSheet.Range(row, 2, row, column - 1);
                            rt.Style.Font.Bold = true;
                            A = (int)(project.AllActivites[j].Color.A + alfa * (255 - project.AllActivites[j].Color.A));
                            R = (int)(project.AllActivites[j].Color.R + alfa * (255 - project.AllActivites[j].Color.R));
                            G = (int)(project.AllActivites[j].Color.G + alfa * (255 - project.AllActivites[j].Color.G));
                            B = (int)(project.AllActivites[j].Color.B + alfa * (255 - project.AllActivites[j].Color.B));
                            rt.Style.Fill.BackgroundColor = XLColor.FromArgb(A, R, G, B);
                            levels.Add(project.AllActivites[j] as ActivityNode);
                        }
                    }
                }
                // For each parent, only H (planned total), L (actual cost), M (planned value) and
                // N (earned value) become sums over its children's rows. I, J and K keep the
                // parent's own values, and the formulas in O to R then work from the summed cells.
                for (var ni = 0; ni < levels.Count; ni++)
                {
                    sumCol = "";
                    for (var cc = levels[ni].Childrens.First; cc != null; cc = cc.Next)
                    {
                        if (rowAct.ContainsKey(cc.Value.GlobalId))
                        {
                            // The list holds entries such as #5,#9 for the children that have
                            // rows; # becomes the column letter below.
                            sumCol += "#" + rowAct[cc.Value.GlobalId];
                            if (cc.Next != null)
                            {
                                sumCol += ",";
                            }
                        }
                    }
                    for (var j = 8; j < 15; j++)
                    {
                        cell = baseLineSheet.Cell(rowAct[levels[ni].GlobalId], j);
                        if (j == 8 || j == 12)
                        {
                            cell.FormulaA1 = "SUM(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")";
                            continue;
                        }
                        if (j == 13 || j == 14)
                        {
                            cell.FormulaA1 = "SUM(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")";
                        }
                    }
                }

                // Header fills by group: B–H green, I–N blue with M switched back to green, O–R
                // pale yellow, S–T blue, and U–V pale yellow.
                range = baseLineSheet.Range(3, 2, 3, 8);
                range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
                range.Style.Font.FontColor = XLColor.White;
                range = baseLineSheet.Range(3, 9, 3, 14);
                range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
                range.Style.Font.FontColor = XLColor.White;
                range = baseLineSheet.Range(3, 13, 3, 13);
                range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
                range.Style.Font.FontColor = XLColor.White;
                range = baseLineSheet.Range(3, 15, 3, 18);
                range.Style.Fill.BackgroundColor = XLColor.FromHtml("#ffffcc");
                range = baseLineSheet.Range(3, 19, 3, 20);
                range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
                range.Style.Font.FontColor = XLColor.White;
                range = baseLineSheet.Range(3, 21, 3, 22);
                range.Style.Fill.BackgroundColor = XLColor.FromHtml("#ffffcc");

                // The border and the print area end at column − 1, which is V after a fully
                // written activity row.
                range = baseLineSheet.Range(3, 2, row, column - 1);
                range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                baseLineSheet.Row(1).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                baseLineSheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
                baseLineSheet.PageSetup.PrintAreas.Clear();
                baseLineSheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(column - 1) + row);
                baseLineSheet.PageSetup.SetRowsToRepeatAtTop(1, 3);
                // FitToPages(1, 10000) keeps the sheet one page wide, while rows 1 to 3 repeat at
                // the top of each printed page.
                baseLineSheet.PageSetup.FitToPages(1, 10000);
                baseLineSheet.SheetView.FreezeRows(3);
                baseLineSheet.SheetView.FreezeColumns(2);
                // This footer adds the control's name and short date to the project and baseline
                // names, and it is cut to 150 characters like the others.
                footerText = Properties.Resources.Project + ": " + project.Name + " / " + Properties.Resources.Baseline + ": " + baseLine.Name
                    + " / " + Properties.Resources.Control + ": " + control.Name + " " + Properties.Resources.at + " " + control.Date.ToShortDateString();
                baseLineSheet.PageSetup.Footer.Center.AddText(footerText.Substring(0, Math.Min(150, footerText.Length)));
                baseLineSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber, XLHFOccurrence.AllPages);
                baseLineSheet.PageSetup.Footer.Right.AddText(" / ", XLHFOccurrence.AllPages);
                baseLineSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages, XLHFOccurrence.AllPages);
                baseLineSheet.PageSetup.Margins.Left = 0.6;
                baseLineSheet.PageSetup.Margins.Top = 1.0;
                baseLineSheet.PageSetup.Margins.Right = .3;
                baseLineSheet.PageSetup.Margins.Bottom = .5;
                baseLineSheet.PageSetup.Margins.Footer = .3;
                baseLineSheet.PageSetup.Margins.Header = .4;
            }

            // WbSummarySheet
            baseLineSheet = wb.Worksheet(summarySheetName);
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                dp.agragar_linea("Processing " + summarySheetName);
                dp.ReportarProgreso(0);
            }), DispatcherPriority.Render);

            baseLineSheet.ShowGridLines = false;
            row = 2;
            column = 2;
            baseLineSheet.Columns(column, column + 1).Width = 13;

            baseLineSheet.Cell(row, column).Style.Fill.BackgroundColor = XLColor.DodgerBlue;
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Control;
            baseLineSheet.Cell(row, column).Style.Fill.BackgroundColor = XLColor.DodgerBlue;
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Control_Date;
            baseLineSheet.Columns(column, column + 5).Width = 18;
            baseLineSheet.Cell(row, column).Style.Fill.BackgroundColor = XLColor.DodgerBlue;
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Planned_Value_at__t_;
            baseLineSheet.Cell(row, column).Style.Fill.BackgroundColor = XLColor.YellowGreen;
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Earned_Value_at__t_;
            baseLineSheet.Cell(row, column).Style.Fill.BackgroundColor = XLColor.Orange;
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Actual_Cost;
            baseLineSheet.Cell(row, column).Style.Fill.BackgroundColor = XLColor.Red;
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Cost_Variation;
            baseLineSheet.Cell(row, column++).Value = Properties.Resources.Schedule_Variation;

            baseLineSheet.Column(column).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            baseLineSheet.Cell(row, column).Value = Properties.Resources.Earned_Schedule__days_;
            baseLineSheet.Row(2).Height = 50;
            range = baseLineSheet.Range(row, 2, row, column);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            range.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            range.Style.Alignment.WrapText = true;

            baseLineSheet.Columns(4, 9).Style.NumberFormat.NumberFormatId = 40; //0.00

            baseLineSheet.Cell(2, 10).Value = Properties.Resources.EVM_S_Curves;
            baseLineSheet.Cell(2, 10).Style.Font.FontColor = XLColor.White;
            baseLineSheet.Cell(2, 11).Value = Properties.Resources.Amounts;
            baseLineSheet.Cell(2, 11).Style.Font.FontColor = XLColor.White;
            baseLineSheet.Cell(2, 12).Value = Properties.Resources.Variations;
            baseLineSheet.Cell(2, 12).Style.Font.FontColor = XLColor.White;;
            baseLineSheet.Cell(2, 13).Value = Properties.Resources.Earned_Schedule__days_;
            baseLineSheet.Cell(2, 13).Style.Font.FontColor = XLColor.White;
            baseLineSheet.Cell(2, 14).Value = Properties.Resources.Lag___Lead;
            baseLineSheet.Cell(2, 14).Style.Font.FontColor = XLColor.White;

            // The control list starts at the fixed row 69 and opens with a Project Start row: the
            // project start date and zero amounts. The totals go above it, in C62 to C66.
            row = 69;
            baseLineSheet.Cell(row,2).Value = "Project Start";
            baseLineSheet.Cell(row,3).Value = project.ProjectStart;
            baseLineSheet.Cell(row,4).Value = 0;
            baseLineSheet.Cell(row,5).Value = 0;
            baseLineSheet.Cell(row,6).Value = 0;
            baseLineSheet.Cell(row,7).Value = 0;
            baseLineSheet.Cell(row,8).Value = 0;
            baseLineSheet.Cell(row,9).Value = 0;
            range = baseLineSheet.Range(row, 2, row, 9);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range.Style.Fill.BackgroundColor = XLColor.LightGray;
            
            row++;
            // lastControl is seeded with the first control, so the date comparison below always
            // has a non-null value to compare against.
            if(project.Controls.Count > 0)
            {
                lastControl = Control.LoadControl(project.Controls[0], project);
            }
            // Controls are loaded again in list order. A later control replaces lastControl only
            // when its date is strictly later, so on a tie the earlier entry is kept.
            for (int i = 0; i < project.Controls.Count; i++)
            {
                control = Control.LoadControl(project.Controls[i], project);
                if(control.Date > lastControl.Date)
                {
                    lastControl = control;
                }
                // The name must match the control sheet built above exactly, including its index
                // prefix and underscores, because the formulas below reference it by that name.
                string sheetName = (i + 1) + ". " + control.Name.Replace("[", "_").Replace("]", "_").Replace("*", "_")
                                                                                          .Replace("/", "_").Replace("\\", "_")
                                                                                          .Replace("?", "_").Replace("?", "_")
                                                                                          .Replace(":", "_");
                wb.Worksheet(sheetName);
                baseLineSheet.Cell(row, 2).Value = sheetName;
                baseLineSheet.Cell(row, 3).Value = control.Date;
                // Each row copies row 4 of its control sheet, the first activity row: M4 planned
                // value, N4 earned value, L4 actual cost, O4 cost variance and Q4 schedule
                // variance.
                baseLineSheet.Cell(row, 4).FormulaA1 = "'" + sheetName + "'!M4";
                baseLineSheet.Cell(row, 5).FormulaA1 = "'" + sheetName + "'!N4";
                baseLineSheet.Cell(row, 6).FormulaA1 = "'" + sheetName + "'!L4";
                baseLineSheet.Cell(row, 7).FormulaA1 = "'" + sheetName + "'!O4";
                baseLineSheet.Cell(row, 8).FormulaA1 = "'" + sheetName + "'!Q4";
                baseLineSheet.Cell(row, 9).FormulaR1C1 = "=LOOKUP(RC[-4]," + titeDay + "," + headerDay + ") - RC3";
                range = baseLineSheet.Range(row, 2, row, 9);
                range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                row++;
            }

            // Totales

            baseLineSheet.Cell("C62").FormulaA1 = "'" + baseLine.Name + "'!G3";
            // C62 reads G3 of the sheet named after the baseline. row − 1 is the last control row
            // written, or the Project Start row 69 when there are no controls. So C63 to C65 read
            // the latest listed control's earned value, actual cost and planned value, or zeros.
            baseLineSheet.Cell("C63").FormulaA1 = "E" + (row - 1);
            baseLineSheet.Cell("C64").FormulaA1 = "F" + (row - 1);
            baseLineSheet.Cell("C65").FormulaA1 = "D" + (row - 1);
            // C66 takes TotalCost from the first entry of project.Activities.
            baseLineSheet.Cell("C66").Value = project.Activities.ElementAt(0).TotalCost;

            baseLineSheet.SheetView.FreezeRows(2);
            baseLineSheet.PageSetup.PrintAreas.Clear();
            // The print area stops at column I, so the labels in J2 to N2 are not printed.
            baseLineSheet.PageSetup.PrintAreas.Add("B1:I" + row);
            baseLineSheet.PageSetup.SetRowsToRepeatAtTop(1, 2);

            // The footer names the control that was loaded last, which is the last one in
            // project.Controls rather than lastControl. control is null only when the project has
            // no controls.
            var curlast = control != null ? control.Name + " " + Properties.Resources.at + " " + control.Date.ToShortDateString(): "No Controls";
            footerText = Properties.Resources.Project + ": " + project.Name + " / " + Properties.Resources.Summary + ": " + Properties.Resources.Control + ": " + curlast;
            baseLineSheet.PageSetup.Footer.Center.AddText(footerText.Substring(0, Math.Min(150, footerText.Length)));
            baseLineSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber, XLHFOccurrence.AllPages);
            baseLineSheet.PageSetup.Footer.Right.AddText(" / ", XLHFOccurrence.AllPages);
            baseLineSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages, XLHFOccurrence.AllPages);

            // The progress matrix is built only when the project has two or more levels. It places
            // each final activity in columns and its sub-activities in level rows.
            if (project.Levels.Count >= 2)
            {
                string comentario = "";

                //Progress Matrix - Order list by level
                baseLineSheet = wb.Worksheets.Add(Properties.Resources.Progress_Matrix);
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    dp.agragar_linea("Processing " + Properties.Resources.Progress_Matrix);
                    dp.ReportarProgreso(0);
                }), DispatcherPriority.Render);
                baseLineSheet.ShowGridLines = false;
                rowInit = 2;
                columnInit = 2;
                baseLineSheet.Row(rowInit).Height = 75;
                baseLineSheet.Row(rowInit + 1).Height = 5;
                baseLineSheet.Columns(columnInit, columnInit + 1).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                baseLineSheet.Column(columnInit).Width = 25;
                baseLineSheet.Column(columnInit + 1).Style.NumberFormat.NumberFormatId = 40; //0.00
                baseLineSheet.Column(columnInit + 1).Width = 10;
                row = rowInit + 2;
                // Levels are listed from the last index down, so after the loop level k sits in
                // row row − k − 1. With three levels at rows 4, 5 and 6, level 0 is row 6 and
                // level 2 is row 4.
                for (int i = project.Levels.Count - 1; i >= 0; i--)
                {
                    baseLineSheet.Cell(row, columnInit).Value = project.Levels[i].Name;
                    baseLineSheet.Cell(row, columnInit + 1).Value = project.Levels[i].Position;
                    row++;
                }

                if (project.Levels.Count == 0)
                {
                    row++;
                }

                range = baseLineSheet.Range(rowInit + 2, columnInit, row - 1, columnInit + 1);
                // The level rows and the eight legend rows below them are all set to a height of
                // 60.
                baseLineSheet.Rows(rowInit + 2, row + 8).Height = 60;
                range.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;

                // cInit is the column where the next final activity starts. Each activity begins
                // with a 0.5-wide spacer column, followed by its own columns.
                column = columnInit + 2;
                var cInit = column;
                string addText = "";
                for (int i = 0; i < project.AllActivites.Count; i++)
                {
                    // Only final activities become matrix columns; parents add nothing to this
                    // sheet.
                    if (project.AllActivites[i].IsFinal)
                    {
                        column = cInit;
                        baseLineSheet.Columns(column, column).Width = 0.5;
                        column++;
                        var a = project.AllActivites[i];
                        // Row 2 carries the activity Id. A cell comment holds the Id, the first 50
                        // characters of the name and the executed share. Tpcexecuted is a
                        // percentage, so 45.5 becomes 0.455, which P2 formats as a percentage with
                        // two decimals.
                        baseLineSheet.Cell(rowInit, column).Value = "'" + a.Id;
                        addText = "Activity Id:   " + a.Id;
                        addText += "\nAct. Name:  " + a.Name.Substring(0, Math.Min(a.Name.Length, 50));
                        addText += "\nExecuted:    " + (a.Tpcexecuted / 100).ToString("P2");
                        baseLineSheet.Cell(rowInit, column).Comment.AddText(addText);
                        baseLineSheet.Cell(rowInit, column).Comment.Style.Size.SetAutomaticSize();
                        baseLineSheet.Cell(rowInit, column).Style.Alignment.WrapText = true;
                        A = (int)(project.AllActivites[i].Color.A + porcentajeA * (255 - project.AllActivites[i].Color.A));
                        R = (int)(project.AllActivites[i].Color.R + porcentajeA * (255 - project.AllActivites[i].Color.R));
                        G = (int)(project.AllActivites[i].Color.G + porcentajeA * (255 - project.AllActivites[i].Color.G));
                        B = (int)(project.AllActivites[i].Color.B + porcentajeA * (255 - project.AllActivites[i].Color.B));
                        var actColor = XLColor.FromArgb(A, R, G, B);
                        baseLineSheet.Cell(rowInit, column).Style.Fill.BackgroundColor = actColor;

                        // level starts at −1, so a first sub-activity without a Fromlevel lands on
                        // level 0. columnLimit marks the activity's first column.
                        var level = -1;
                        var columnLimit = column;
                        if (a.Repeats > 1)
                        {
                            // adds counts the sub-activities already placed on each level row. The
                            // next one on a level goes one column to the right of the last, so the
                            // activity ends up as wide as its busiest level.
                            var adds = new int[project.Levels.Count];
                            var minWidth = -1;
                            for (int j = 0; j < a.SubActivities.Count; j++)
                            {
                                var ba = project.AllActivites[i].SubActivities.ElementAt(j);
                                // A sub-activity takes the index of its Fromlevel, or the level
                                // after the previous one when it has none. The result is capped at
                                // the last level.
                                if (ba.Fromlevel != null)
                                {
                                    level = project.Levels.IndexOf(ba.Fromlevel);
                                }
                                else
                                {
                                    level++;
                                }

                                if (level > adds.Count() - 1)
                                {
                                    level = adds.Count() - 1;
                                }

                                adds[level] = adds[level] + 1;
                                // If the target row would land on the header row or the spacer
                                // row, the previous sub-activity's level is used instead.
                                if (row - level-1 <= rowInit+1)
                                {
                                    level = minWidth;
                                }
                                // The column is columnLimit plus the number already on that level
                                // minus one. For example, the third sub-activity on a level goes
                                // to columnLimit + 2.
                                column = columnLimit + (adds[level] - 1);
                                baseLineSheet.Cell(row - level - 1, column).Style.Font.FontSize = 8;
                                baseLineSheet.Cell(row - level - 1, column).Value = ba.Id;
                                addText = "Activity Id:    " + a.Id;
                                addText += "\nAct. Name:   " + a.Name.Substring(0, Math.Min(a.Name.Length, 50));
                                addText += "\nSub. Name:  " + ba.Name.Substring(0, Math.Min(ba.Name.Length, 50));
                                addText += "\nExecuted:     " + (ba.Tpcexecuted / 100).ToString("P2");
                                baseLineSheet.Cell(row - level - 1, column).Comment.AddText(addText);
                                baseLineSheet.Cell(row - level - 1, column).Comment.Style.Size.SetAutomaticSize();
                                // The cell shows the Id followed by the start date, finish date
                                // and executed share, each on its own line.
                                baseLineSheet.Cell(row - level - 1, column).RichText.AddText("\r\n" + ba.StartDate.ToShortDateString());
                                baseLineSheet.Cell(row - level - 1, column).RichText.AddText("\r\n" + ba.FinishDate.ToShortDateString());
                                baseLineSheet.Cell(row - level - 1, column).RichText.AddText("\r\n" + (ba.Tpcexecuted / 100).ToString("P2"));

                                // Unfinished sub-activities, below 99.999999 %, are colored by
                                // finish slippage when both the activity and the sub-activity are
                                // in the baseline. days is the baseline finish minus the current
                                // finish: −1 to −7 gives light yellow, −8 to −30 orange, below −30
                                // orange red, and zero or more light green.
                                if (ba.Tpcexecuted < 99.999999 && baseLine.Activities.ContainsKey(a.GlobalId)
                                    && baseLine.Activities.ContainsKey(project.AllActivites[i].SubActivities.ElementAt(j).GlobalId))
                                {
                                    var baLine = baseLine.Activities[project.AllActivites[i].SubActivities.ElementAt(j).GlobalId];
                                    // TimeSpan.Days keeps whole days. A baseline finish of 10 Mar
                                    // against a current finish of 20 Mar gives −10, which is
                                    // orange.
                                    var days = (baLine.FinishDate - ba.FinishDate).Days;
                                    if (days < 0 && days >= -7)
                                    {
                                        baseLineSheet.Cell(row - level - 1, column).Style.Fill.BackgroundColor = XLColor.LightYellow;
                                    }
                                    else if (days < -7 && days >= -30)
                                    {
                                        baseLineSheet.Cell(row - level - 1, column).Style.Fill.BackgroundColor = XLColor.Orange;
                                    }
                                    else if (days < -30)
                                    {
                                        baseLineSheet.Cell(row - level - 1, column).Style.Fill.BackgroundColor = XLColor.OrangeRed;
                                    }
                                    else
                                    {
                                        baseLineSheet.Cell(row - level - 1, column).Style.Fill.BackgroundColor = XLColor.LightGreen;
                                    }
                                }
                                else if (!baseLine.Activities.ContainsKey(project.AllActivites[i].SubActivities.ElementAt(j).GlobalId))
                                {
                                    // A sub-activity missing from the baseline is shown in gray. A
                                    // finished one that is in the baseline keeps no fill, which
                                    // matches the Finished swatch in the legend.
                                    baseLineSheet.Cell(row - level - 1, column).Style.Fill.BackgroundColor = XLColor.LightGray;
                                }

                                // && binds tighter than ||. The border is thin when both floats
                                // are positive or the work is done; otherwise it is a medium red
                                // border, as in the Critical Activity swatch.
                                if (ba.FinishingFloat > 0 && ba.StartingFloat > 0 || ba.Tpcexecuted >= 99.999999)
                                {
                                    baseLineSheet.Cell(row - level - 1, column).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                                }
                                else
                                {
                                    baseLineSheet.Cell(row - level - 1, column).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                                    baseLineSheet.Cell(row - level - 1, column).Style.Border.OutsideBorderColor = XLColor.Red;
                                }

                                baseLineSheet.Cell(row - level - 1, column).Style.Alignment.WrapText = true;
                                baseLineSheet.Cell(row - level - 1, column).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                                baseLineSheet.Cell(row - level - 1, column).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                                // minWidth remembers this sub-activity's level for the fallback
                                // above.
                                minWidth = level;
                            }

                            // The next activity starts right after the widest level row, and the
                            // Id header is merged across all of this activity's columns.
                            cInit = columnLimit + adds.Max();
                            range = baseLineSheet.Range(rowInit, columnLimit, rowInit, cInit - 1);
                            range.Merge();
                            range.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;

                            // Empty cells on the edges of the activity block get thin borders to
                            // complete its outline, because the filled cells already carry their
                            // own borders.
                            range = baseLineSheet.Range(rowInit + 2, columnLimit, row - 1, cInit - 1);
                            for (int m = 0; m < range.RowCount(); m++)
                            {
                                if (range.Cell(m + 1, 1).Value.ToString() == "")
                                {
                                    range.Cell(m + 1, 1).Style.Border.LeftBorder = XLBorderStyleValues.Thin;
                                }

                                if (range.Cell(m + 1, range.ColumnCount()).Value.ToString() == "")
                                {
                                    range.Cell(m + 1, range.ColumnCount()).Style.Border.RightBorder = XLBorderStyleValues.Thin;
                                }
                            }
                            for (int m = 0; m < range.ColumnCount(); m++)
                            {
                                if (range.Cell(1, m + 1).Value.ToString() == "")
                                {
                                    range.Cell(1, m + 1).Style.Border.TopBorder = XLBorderStyleValues.Thin;
                                }

                                if (range.Cell(range.RowCount(), m + 1).Value.ToString() == "")
                                {
                                    range.Cell(range.RowCount(), m + 1).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                                }
                            }

                        }
                        else
                        {
                            // An activity without repeats takes a single column. With a Fromlevel
                            // it fills only that level's cell; otherwise all level rows are merged
                            // into one cell.
                            range = baseLineSheet.Range(rowInit + 2, column, row - 1, column);
                            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            range = baseLineSheet.Range(rowInit, columnLimit, rowInit, column);
                            range.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;


                            if (a.Fromlevel != null)
                            {
                                level = project.Levels.IndexOf(a.Fromlevel);
                                range = baseLineSheet.Range(row - level - 1, column, row - level - 1, column);
                            }
                            else
                            {
                                range = baseLineSheet.Range(rowInit + 2, column, row - 1, column);
                            }

                            range.Merge();
                            range.Style.Font.FontSize = 8;
                            // The text starts with an apostrophe and holds the Id, start date,
                            // finish date and executed share on separate lines.
                            comentario = "'" + project.AllActivites[i].Id +
                                 "\r\n" + a.StartDate.ToShortDateString() +
                                 "\r\n" + a.FinishDate.ToShortDateString() +
                                 "\r\n" + (a.Tpcexecuted / 100).ToString("P2");
                            range.Value = comentario;

                            // The same slippage colors and the same gray for a missing baseline
                            // entry apply here as for sub-activities, judged on the activity
                            // itself.
                            if (a.Tpcexecuted < 99.999999 && baseLine.Activities.ContainsKey(a.GlobalId))
                            {
                                var baLine = baseLine.Activities[a.GlobalId];
                                var days = (baLine.FinishDate - a.FinishDate).Days;
                                if (days < 0 && days >= -7)
                                {
                                    range.Style.Fill.BackgroundColor = XLColor.LightYellow;
                                }
                                else if (days < -7 && days >= -30)
                                {
                                    range.Style.Fill.BackgroundColor = XLColor.Orange;
                                }
                                else if (days < -30)
                                {
                                    range.Style.Fill.BackgroundColor = XLColor.OrangeRed;
                                }
                                else
                                {
                                    range.Style.Fill.BackgroundColor = XLColor.LightGreen;
                                }
                            }
                            else if(!baseLine.Activities.ContainsKey(a.GlobalId))
                            {
                                range.Style.Fill.BackgroundColor = XLColor.LightGray;
                            }

                            if (a.FinishingFloat > 0 && a.StartingFloat > 0 || a.Tpcexecuted >= 99.999999)
                            {
                                range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            }
                            else
                            {
                                range.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                                range.Style.Border.OutsideBorderColor = XLColor.Red;
                            }

                            range.Style.Alignment.WrapText = true;
                            range.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                            range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                            // The next activity starts in the column right after this one.
                            cInit = column + 1;
                        }

                        // Every column of this activity, from columnLimit to cInit − 1, is set to
                        // width 13.
                        baseLineSheet.Columns(columnLimit, cInit - 1).Width = 13;
                        column++;
                    }
                }

                // The legend sits in columns E and F below the level rows, with one swatch for
                // each fill or border used in the matrix.
                baseLineSheet.Cell(row + 1, columnInit + 3).Style.Fill.BackgroundColor = XLColor.White;
                baseLineSheet.Cell(row + 1, columnInit + 3).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                baseLineSheet.Cell(row + 1, columnInit + 4).Value = " " + Properties.Resources.Finished;
                baseLineSheet.Cell(row + 2, columnInit + 3).Style.Fill.BackgroundColor = XLColor.LightYellow;
                baseLineSheet.Cell(row + 2, columnInit + 3).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                baseLineSheet.Cell(row + 2, columnInit + 4).Value = " " + Properties.Resources.Delayed_less_than_1_week;
                baseLineSheet.Cell(row + 3, columnInit + 3).Style.Fill.BackgroundColor = XLColor.Orange;
                baseLineSheet.Cell(row + 3, columnInit + 3).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                baseLineSheet.Cell(row + 3, columnInit + 4).Value = " " + Properties.Resources.Delayed_less_than_1_month;
                baseLineSheet.Cell(row + 4, columnInit + 3).Style.Fill.BackgroundColor = XLColor.OrangeRed;
                baseLineSheet.Cell(row + 4, columnInit + 3).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                baseLineSheet.Cell(row + 4, columnInit + 4).Value = " " + Properties.Resources.Delayed_more_than_1_month;
                baseLineSheet.Cell(row + 5, columnInit + 3).Style.Fill.BackgroundColor = XLColor.LightGreen;
                baseLineSheet.Cell(row + 5, columnInit + 3).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                baseLineSheet.Cell(row + 5, columnInit + 4).Value = " " + Properties.Resources.Activity_on_time;
                baseLineSheet.Cell(row + 6, columnInit + 3).Style.Fill.BackgroundColor = XLColor.LightGray;
                baseLineSheet.Cell(row + 6, columnInit + 3).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                baseLineSheet.Cell(row + 6, columnInit + 4).Value = " " + Properties.Resources.Missed_on_Baseline;
                baseLineSheet.Cell(row + 7, columnInit + 3).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                baseLineSheet.Cell(row + 7, columnInit + 4).Value = " " + Properties.Resources.Non_Critical_Activity;
                baseLineSheet.Cell(row + 8, columnInit + 3).Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                baseLineSheet.Cell(row + 8, columnInit + 3).Style.Border.OutsideBorderColor = XLColor.Red;
                baseLineSheet.Cell(row + 8, columnInit + 4).Value = " " + Properties.Resources.Critical_Activity;
                String txt = Properties.Resources.Activity_Id;
                txt += "\r\n" + Properties.Resources.Start_Date;
                txt += "\r\n" + Properties.Resources.Finish_Date;
                txt += "\r\n" + Properties.Resources.__Executed;
                // Each of the eight swatches gets small wrapped type and the same four-line sample
                // text that the matrix cells use.
                for (int i = 0; i < 8; i++)
                {
                    baseLineSheet.Cell(row + 1 + i, columnInit + 3).Style.Font.FontSize = 8;
                    baseLineSheet.Cell(row + 1 + i, columnInit + 3).Style.Alignment.WrapText = true;
                    baseLineSheet.Cell(row + 1 + i, columnInit + 3).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                    baseLineSheet.Cell(row + 1 + i, columnInit + 3).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    baseLineSheet.Cell(row + 1 + i, columnInit + 3).Value = txt;
                    baseLineSheet.Cell(row + 1 + i, columnInit + 4).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                    baseLineSheet.Cell(row + 1 + i, columnInit + 4).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
                }
                // The Id header row is rotated so that it fits the narrow activity columns.
                range = baseLineSheet.Range(rowInit, columnInit + 2, rowInit, column - 1);
                range.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
                range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center); ;
                range.Style.Alignment.SetTextRotation(90);
                baseLineSheet.SheetView.FreezeRows(2);
                baseLineSheet.SheetView.FreezeColumns(3);
                baseLineSheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
                baseLineSheet.PageSetup.PrintAreas.Clear();
                // The print area covers the level table, the matrix and the legend.
                // FitToPages(10000, 1) keeps it one page tall, and columns B to C repeat on each
                // page.
                baseLineSheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(column) + (row + 8));
                baseLineSheet.PageSetup.SetRowsToRepeatAtTop(2, 2);
                baseLineSheet.PageSetup.SetColumnsToRepeatAtLeft(2, 3);
                baseLineSheet.PageSetup.FitToPages(10000, 1);
                footerText = Properties.Resources.Project + ": " + project.Name + " " + Properties.Resources.Progress_Matrix + " / " + Properties.Resources.Baseline + ": " + baseLine.Name;
                baseLineSheet.PageSetup.Footer.Center.AddText(footerText.Substring(0, Math.Min(150, footerText.Length)));
                baseLineSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber, XLHFOccurrence.AllPages);
                baseLineSheet.PageSetup.Footer.Right.AddText(" / ", XLHFOccurrence.AllPages);
                baseLineSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages, XLHFOccurrence.AllPages);
                baseLineSheet.PageSetup.Margins.Left = 0.6;
                baseLineSheet.PageSetup.Margins.Top = 1.0;
                baseLineSheet.PageSetup.Margins.Right = .3;
                baseLineSheet.PageSetup.Margins.Bottom = .4;
                baseLineSheet.PageSetup.Margins.Footer = .3;
                baseLineSheet.PageSetup.Margins.Header = .4;
                // Moves the matrix to the second tab position.
                baseLineSheet.Position = 2;

            }

            // rowAct is emptied so that the Progress Summary registers only its own rows.
            rowAct.Clear();

            //ESTADO DE AVANCE
            baseLineSheet = wb.AddWorksheet("Progress Summary", 3);
            // The Progress Summary sheet is inserted at position 3. Row 2 holds the group titles
            // and row 3 the column headers.
            row = 2; column = 2; rowInit = row; columnInit = column;
            baseLineSheet.ShowGridLines = false;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                dp.agragar_linea("Processing Progress Summary");
                dp.ReportarProgreso(0);
            }), DispatcherPriority.Render);

            baseLineSheet.Row(rowInit).Height = 30;
            baseLineSheet.Row(rowInit).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            baseLineSheet.Row(rowInit).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            baseLineSheet.Row(rowInit).Style.Font.FontColor = XLColor.White;
            baseLineSheet.Row(rowInit).Style.Alignment.WrapText = true;
            baseLineSheet.Row(rowInit + 1).Height = 50;
            baseLineSheet.Row(rowInit + 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            baseLineSheet.Row(rowInit + 1).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            baseLineSheet.Row(rowInit + 1).Style.Font.FontColor = XLColor.White;
            baseLineSheet.Row(rowInit + 1).Style.Alignment.WrapText = true;
            baseLineSheet.Column(column).Width = 20;

            // Columns: B Id, C spacer, D–F baseline quantity, unit cost and BAC, G spacer, H–P
            // updated quantity, % executed, pending quantity, updated unit cost, ETC, actual cost,
            // EAC, BAC − EAC, and that difference as a share of BAC.
            cell = baseLineSheet.Cell(rowInit + 1, column++);
            cell.Value = "Id";
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            baseLineSheet.Column(column++).Width = 2;
            range = baseLineSheet.Range(rowInit, column, rowInit, column + 2);
            range.Merge();
            range.Value = Properties.Resources.Planned_Total_Value;
            baseLineSheet.Column(column).Width = 13;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(rowInit + 1, column++).Value = Properties.Resources.Planned_Quantity;
            baseLineSheet.Column(column).Width = 13;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(rowInit + 1, column++).Value = Properties.Resources.Planned_Unit_Cost;
            baseLineSheet.Column(column).Width = 15;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(rowInit + 1, column++).Value = Properties.Resources.Planned_Total_Value + " (BAC)";
            range = baseLineSheet.Range(rowInit, columnInit + 2, rowInit + 1, columnInit + 4);
            range.Style.Fill.BackgroundColor = XLColor.DodgerBlue;
            baseLineSheet.Column(column++).Width = 2;
            range = baseLineSheet.Range(rowInit, column, rowInit, column + 8);
            range.Merge();
            range.Value = Properties.Resources.Remaining_Budget;
            baseLineSheet.Column(column).Width = 13;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(rowInit + 1, column++).Value = Properties.Resources.Updated_Quantity;
            baseLineSheet.Column(column).Width = 9;
            // The executed value is written divided by 100, so this format shows 45.5 as 45.50%.
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 10; //0.00%
            baseLineSheet.Cell(rowInit + 1, column++).Value = Properties.Resources.__Executed;
            baseLineSheet.Column(column).Width = 13;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(rowInit + 1, column++).Value = Properties.Resources.Quantity + " (Pending)";
            baseLineSheet.Column(column).Width = 13;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(rowInit + 1, column++).Value = Properties.Resources.Updated_Unit_Cost;
            baseLineSheet.Column(column).Width = 15;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(rowInit + 1, column++).Value = "Estimated To Complete (ETC)";
            baseLineSheet.Column(column).Width = 15;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(rowInit + 1, column++).Value = Properties.Resources.Actual_Cost;
            baseLineSheet.Column(column).Width = 15;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(rowInit + 1, column++).Value = "Estimated At Completition (EAC)";
            baseLineSheet.Column(column).Width = 15;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 40; //0.00
            baseLineSheet.Cell(rowInit + 1, column++).Value = "BAC - EAC";
            baseLineSheet.Column(column).Width = 9;
            baseLineSheet.Column(column).Style.NumberFormat.NumberFormatId = 10; //0.00%
            baseLineSheet.Cell(rowInit + 1, column++).Value = "%";
            // Colors the H–P headers red across both header rows, which is column − 9 to column −
            // 1 at this point.
            range = baseLineSheet.Range(rowInit, column - 9, rowInit + 1, column - 1);
            range.Style.Fill.BackgroundColor = XLColor.Red;

            row++;
            // lastColumnSum is P (16), the percentage column, and it also bounds the print area.
            var lastColumnSum= column - 1;
            for (int i = 0; i < project.AllActivites.Count; i++)
            {
                row++;
                column = 2;
                baseLineSheet.Cell(row, column).Value = BudgetReport.ComputeNodeLevel(project.AllActivites[i] as ActivityNode) + project.AllActivites[i].Id;
                A = (int)(project.AllActivites[i].Color.A + alfa * (255 - project.AllActivites[i].Color.A));
                R = (int)(project.AllActivites[i].Color.R + alfa * (255 - project.AllActivites[i].Color.R));
                G = (int)(project.AllActivites[i].Color.G + alfa * (255 - project.AllActivites[i].Color.G));
                B = (int)(project.AllActivites[i].Color.B + alfa * (255 - project.AllActivites[i].Color.B));
                // A, R, G and B keep this activity's blend after this line, and a parent row
                // without a baseline entry reuses them for its fills.
                baseLineSheet.Cell(row, column++).Style.Fill.BackgroundColor = XLColor.FromArgb(A, R, G, B);
                column++;
                if (baseLine.Activities.ContainsKey(project.AllActivites[i].GlobalId))
                {
                    BaseLineActivity a = baseLine.Activities[project.AllActivites[i].GlobalId];
                    baseLineSheet.Cell(row, column++).Value = a.Quantity;
                    baseLineSheet.Cell(row, column++).Value = a.UnitCost;
                    // BAC in F is the baseline quantity times the unit cost; for example, 100 × 25
                    // = 2500.
                    baseLineSheet.Cell(row, column++).Value = a.Quantity * a.UnitCost;
                    column++;
                    baseLineSheet.Cell(row, column++).Value = project.AllActivites[i].Quantity;
                    baseLineSheet.Cell(row, column++).Value = (project.AllActivites[i].Tpcexecuted / 100);
                    baseLineSheet.Cell(row, column++).Value = project.AllActivites[i].QttyPending;
                    baseLineSheet.Cell(row, column++).Value = project.AllActivites[i].UnitCost;
                    // ETC in L is K × J, the updated unit cost times the pending quantity. The
                    // actual cost in M comes from the latest-dated control when it has this
                    // activity; otherwise it stays blank.
                    baseLineSheet.Cell(row, column++).FormulaR1C1 = "=RC[-1] * RC[-2]";
                    if(lastControl != null)
                    {
                        if (lastControl.Activities.ContainsKey(project.AllActivites[i].GlobalId))
                        {
                            baseLineSheet.Cell(row, column).Value = lastControl.Activities[project.AllActivites[i].GlobalId].ActualCost;
                        }
                    }
                    column++;
                    // EAC in N is M + L. O is F − N, because RC[-9] seen from column O is F. A BAC
                    // of 2500 with an EAC of 2700 gives −200.
                    baseLineSheet.Cell(row, column++).FormulaR1C1 = "=RC[-1] + RC[-2]";
                    baseLineSheet.Cell(row, column++).FormulaR1C1 = "=RC[-9] - RC[-1]";
                    rowAct.Add(project.AllActivites[i].GlobalId, row);
                }
                else if (!project.AllActivites[i].IsFinal)
                {
                    // Parents without a baseline entry get a row and bold tinted fills in D–F and
                    // H–P, so the child sums below have a place to go.
                    rowAct.Add(project.AllActivites[i].GlobalId, row);
                    range = baseLineSheet.Range(row, columnInit + 2, row, columnInit + 4);
                    range.Style.Fill.BackgroundColor = XLColor.FromArgb(A, R, G, B);
                    range.Style.Font.Bold = true;
                    range = baseLineSheet.Range(row, columnInit + 6, row, columnInit + 14);
                    range.Style.Fill.BackgroundColor = XLColor.FromArgb(A, R, G, B);
                    range.Style.Font.Bold = true;
                    levels.Add(project.AllActivites[i] as ActivityNode);
                }

                // P is O / F and is written on every row, including rows with no figures. IFERROR
                // shows 0 when F is zero or blank, and −200 / 2500 shows as −8.00%.
                baseLineSheet.Cell(row, lastColumnSum).FormulaR1C1 = "=IFERROR(RC[-1] / RC[-10],0)";
            }
            sumCol = "";
            // Parents get child sums in F (BAC), L (ETC), M (actual cost), N (EAC) and O (BAC −
            // EAC). P keeps its per-row formula, so a parent's share follows from its summed O and
            // F.
            for (var c=0; c<levels.Count; c++)
            {
                sumCol = "";
                for (var cc = levels[c].Childrens.First; cc != null; cc = cc.Next)
                {
                    if (rowAct.ContainsKey(cc.Value.GlobalId))
                    {
                        sumCol += "#" + rowAct[cc.Value.GlobalId];
                        if (cc.Next != null)
                        {
                            sumCol += ",";
                        }
                    }
                }
                cell = baseLineSheet.Cell(rowAct[levels[c].GlobalId], 6);
                cell.FormulaA1 = "SUM(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")";
                cell = baseLineSheet.Cell(rowAct[levels[c].GlobalId], 12);
                cell.FormulaA1 = "SUM(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")";
                cell = baseLineSheet.Cell(rowAct[levels[c].GlobalId], 13);
                cell.FormulaA1 = "SUM(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")";
                cell = baseLineSheet.Cell(rowAct[levels[c].GlobalId], 14);
                cell.FormulaA1 = "SUM(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")";
                cell = baseLineSheet.Cell(rowAct[levels[c].GlobalId], 15);
                cell.FormulaA1 = "SUM(" + sumCol.Replace("#", cell.Address.ColumnLetter) + ")";
            }

            // Thin borders frame the Id column and the two figure groups separately, leaving the
            // spacer columns C and G unframed.
            range = baseLineSheet.Range(rowInit + 1, columnInit, row, columnInit);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range = baseLineSheet.Range(rowInit, columnInit + 2, row, columnInit + 4);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range = baseLineSheet.Range(rowInit, columnInit + 6, row, columnInit + 14);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            baseLineSheet.SheetView.FreezeRows(3);
            baseLineSheet.SheetView.FreezeColumns(3);
            baseLineSheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
            baseLineSheet.PageSetup.PrintAreas.Clear();
            // The sheet prints portrait from B to P, fitted one page wide, with header row 2 and
            // the Id column repeated.
            baseLineSheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(lastColumnSum) + row);
            baseLineSheet.PageSetup.SetRowsToRepeatAtTop(2, 2);
            baseLineSheet.PageSetup.SetColumnsToRepeatAtLeft(2, 2);
            baseLineSheet.PageSetup.FitToPages(1, 10000);
            footerText = Properties.Resources.Project + ": " + project.Name + " Progress Summary / " + Properties.Resources.Baseline + ": " + baseLine.Name;
            baseLineSheet.PageSetup.Footer.Center.AddText(footerText.Substring(0, Math.Min(150, footerText.Length)));
            baseLineSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber, XLHFOccurrence.AllPages);
            baseLineSheet.PageSetup.Footer.Right.AddText(" / ", XLHFOccurrence.AllPages);
            baseLineSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages, XLHFOccurrence.AllPages);
            baseLineSheet.PageSetup.Margins.Left = 0.6;
            baseLineSheet.PageSetup.Margins.Top = 1.0;
            baseLineSheet.PageSetup.Margins.Right = .1;
            baseLineSheet.PageSetup.Margins.Bottom = .4;
            baseLineSheet.PageSetup.Margins.Footer = .3;
            baseLineSheet.PageSetup.Margins.Header = .4;
            
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                dp.agragar_linea("Saving Excel Control File.");
                dp.ReportarProgreso(0);
            }), DispatcherPriority.Send);

            // If SaveAs throws, the dialog is closed before the exception is rethrown, so the
            // caller still receives the failure.
            try
            {
                wb.SaveAs(filePath);
            }
            catch (Exception)
            {
                dp.Close();
                throw;
            }
            
            dp.Close();
        }

        /// <summary>
        /// Returns an activity's date span. When the baseline has the activity, its baseline dates
        /// are used. Otherwise, for a parent, the earliest child start and the latest child finish
        /// are found recursively. Both outputs are null for a null activity, for a final activity
        /// not in the baseline, and for a parent whose children yield none. For example, children
        /// spanning 1–5 Mar and 20 Feb–3 Mar give 20 Feb to 5 Mar.
        /// </summary>
        public static void ComputeDates(ActivityNode activity, BaseLine baseLine, out DateTime? startDate, out DateTime? finishDate)
        {
            // Both outputs are cleared first, so every early return leaves them null unless the
            // baseline branch sets them.
            startDate = finishDate = null;
            if (activity == null)
            {
                return;
            }

            // A baseline entry wins even for a parent, and its children are then not examined.
            if (baseLine.Activities.ContainsKey(activity.GlobalId))
            {
                startDate = baseLine.Activities[activity.GlobalId].StartDate;
                finishDate = baseLine.Activities[activity.GlobalId].FinishDate;
                return;
            }

            if (!activity.IsFinal)
            {
                DateTime? maxDate = null, minDate = null;

                foreach (var child in activity.Childrens)
                {
                    // Recursion depth follows the depth of the node tree, and every child is
                    // visited.
                    ComputeDates(child, baseLine, out DateTime? startChild, out DateTime? finishChild);

                    // maxDate keeps the earliest child start and minDate the latest child finish.
                    // A child with a null date never replaces a value already found, because
                    // lifted comparisons with null are false.
                    if (!maxDate.HasValue || (startChild < maxDate))
                    {
                        maxDate = startChild;
                    }

                    if (!minDate.HasValue || (finishChild > minDate))
                    {
                        minDate = finishChild;
                    }
                }
                startDate = maxDate;
                finishDate = minDate;
            }
        }

        /// <summary>
        /// Converts a 1-based column number to Excel letters by recursion in bijective base 26. For
        /// example, 26 gives Z, 28 gives GetColumnLetter(1) + B = AB, and 703 gives AAA.
        /// </summary>
        public static string GetColumnLetter(int column)
        {
            // Zero and negative numbers give an empty string, and this is also the case that ends
            // the recursion.
            if (column < 1)
            {
                return string.Empty;
            }
            // Subtracting one before the division and the remainder maps 1–26 onto A–Z with no
            // zero digit, so 27 becomes A followed by A.
            return GetColumnLetter((column - 1) / 26) + ((char) ('A' + ((column - 1) % 26))).ToString();
        }

        #endregion
    }
}
