/*
 * Builds an Excel workbook for a loaded project with ClosedXML and saves it to the given path.
 * CreateProjectReport asks whether to include relation detail. It then writes one shaded row per
 * activity on a sheet named after the project, with collapsed outline groups for sub-activities
 * and for each activity's relations, and sets the print layout. Next it appends a resources sheet
 * built by BudgetReport and a Locations sheet built by AddLocations. GetColumnLetter turns 1-based
 * column numbers into Excel letters for the print areas. Integer row and column cursors advance
 * with every write, so the order of writes fixes the layout.
 */
using ClosedXML.Excel;
using Smart.Dialogos;
using Smart.Objetos;
using Smart.Paneles;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;

namespace Smart.Reports
{
    using Properties = Lanravio.Properties;

    /// <summary>
    /// Holds only static members, so no state is kept between calls. Every sheet is built from the
    /// workbook and project passed in.
    /// </summary>
    public sealed class ProjectReport
    {
        /// <summary>
        /// Create the Excel Report.
        /// </summary>
        /// <param name="project">The Loaded Project.</param>
        /// <param name="filePath">Path to save the Document.</param>
        public static void CreateProjectReport(Proyect project, string filePath)
        {
            // Set by a Yes/No prompt before any sheet work starts. Answering No skips only the
            // per-activity relation tables; every other part of the report is still written.
            bool exportlinks = true;

            //Detailed Relationships
            if (MessageBox.Show(Properties.Resources.Do_you_want_to_export_detailed_relationships_,
                Properties.Resources.Excel_Project_Export,
                MessageBoxButton.YesNo) == MessageBoxResult.No)
                exportlinks = false;

            //Sub activities
            bool export2 = true;

            
            // Layout cursors shared by the whole method: reference is the header row, a the first
            // used column, i the activity index, j the row being written and c the column being
            // written. Each write with c++ moves one column to the right.
            int reference, i, j;
            // comment is a separate column cursor for the relation tables, which start two columns
            // to the right of a.
            int a, c, comment;



            #region --- PROJECT --- 

            // CREATE WORKSHEET
            XLWorkbook workbook = new XLWorkbook();
            // Excel limits sheet names to 31 characters, so a 40-character project name keeps only
            // its first 31.
            IXLWorksheet oSheet = workbook.Worksheets.Add(project.Name.Substring(0, Math.Min(31, project.Name.Length)));
            // Gridlines are hidden; visible lines come only from the thin borders drawn on each
            // row and table.
            oSheet.ShowGridLines = false;

            // Reused for several ranges in turn: the current activity row for shading, then each
            // relation header and relation block, and finally the title row.
            IXLRange currentrange;

            // REFERENCES
            reference = 2;
            a = 2;

            // The row cursor starts on the header row, row 2; row 1 stays empty above it.
            j = reference;
            // Columns start at 2, and column 1 is narrowed below to act as a margin.
            c = a;

            // With summary rows on top, each grouped block collapses under the row just above it.
            // That row is the activity row for sub-activities and the relation header for
            // relations.
            oSheet.Outline.SummaryVLocation = XLOutlineSummaryVLocation.Top;
            // A taller header row leaves room for the wrapped header text styled after the loop.
            oSheet.Row(j).Height = 30;
            oSheet.Column(1).Width = 3;


            // COLUMNS
            oSheet.Cell(j, c++).Value = "Id";
            // Each width, alignment or format call targets c after the preceding header's c++, so
            // it configures the column whose header is written next; here that is column 3, Unit.
            // Column 2 (Id) gets no width here and is sized by AdjustToContents at the end.
            oSheet.Column(c).Width = 10;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Unit;
            oSheet.Column(c).Width = 40;
            oSheet.Cell(j, c++).Value = Properties.Resources.Short_Description;
            oSheet.Column(c).Width = 40;
            oSheet.Cell(j, c++).Value = Properties.Resources.Long_Description;
            oSheet.Column(c).Width = 20;
            oSheet.Cell(j, c++).Value = "Link";
            oSheet.Column(c).Width = 18;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Color;
            oSheet.Column(c).Width = 18;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Duration;
            oSheet.Column(c).Width = 15;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Early_Start;
            oSheet.Column(c).Width = 15;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Early_Finish;
            oSheet.Column(c).Width = 15;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Late_Start;
            oSheet.Column(c).Width = 15;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Late_Finish;
            oSheet.Column(c).Width = 11;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Starting_Float;
            oSheet.Column(c).Width = 11;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Finishing_Float;
            oSheet.Column(c).Width = 11;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Internal_Float;
            oSheet.Column(c).Width = 11;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Conditioned_Duration;
            oSheet.Column(c).Width = 11;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.__Sub_activities;
            oSheet.Column(c).Width = 13;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Do_not_start_before;
            oSheet.Column(c).Width = 13;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Learning_Curve;
            oSheet.Column(c).Width = 13;
            oSheet.Column(c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            oSheet.Cell(j, c++).Value = Properties.Resources.Calendar;
            oSheet.Column(c).Width = 13;
            // Columns 21 to 24 and 26 (quantity, pending quantity, unit cost, billing price,
            // actual cost) share built-in number format 40.
            oSheet.Column(c).Style.NumberFormat.NumberFormatId = 40;
            oSheet.Cell(j, c++).Value = Properties.Resources.Total_Quantity;
            oSheet.Column(c).Width = 13;
            oSheet.Column(c).Style.NumberFormat.NumberFormatId = 40;
            oSheet.Cell(j, c++).Value = "Pending Qtty";
            oSheet.Column(c).Width = 13;
            oSheet.Column(c).Style.NumberFormat.NumberFormatId = 40;
            oSheet.Cell(j, c++).Value = Properties.Resources.Unit_Cost;
            oSheet.Column(c).Width = 13;
            oSheet.Column(c).Style.NumberFormat.NumberFormatId = 40;
            oSheet.Cell(j, c++).Value = Properties.Resources.Billing_Price;
            oSheet.Column(c).Width = 13;
            // Column 25 (executed) gets built-in format 10, a two-decimal percentage, which is why
            // its values are written divided by 100 further down.
            oSheet.Column(c).Style.NumberFormat.NumberFormatId = 10;
            oSheet.Cell(j, c++).Value = Properties.Resources.__Executed;
            oSheet.Column(c).Width = 13;
            oSheet.Column(c).Style.NumberFormat.NumberFormatId = 40;
            oSheet.Cell(j, c++).Value = Properties.Resources.Actual_Cost;
            oSheet.Column(c).Width = 13;
            oSheet.Cell(j, c++).Value = Properties.Resources.Department;
            oSheet.Column(c).Width = 13;
            oSheet.Cell(j, c++).Value = Properties.Resources.Responsible;
            oSheet.Column(c).Width = 13;
            oSheet.Cell(j, c++).Value = Properties.Resources.Phase;
            oSheet.Column(c).Width = 13;
            oSheet.Cell(j, c++).Value = Properties.Resources.Zone;
            oSheet.Column(c).Width = 13;
            oSheet.Cell(j, c++).Value = Properties.Resources.Area;
            oSheet.Column(c).Width = 18;
            oSheet.Cell(j, c++).Value = Properties.Resources.Starts_at_Level;
            oSheet.Column(c).Width = 13;
            // The header row ends at column 33. The row shading and the title styling after the
            // loop both span up to this column.
            oSheet.Cell(j, c++).Value = Properties.Resources.Production_evolution;


            // act is the activity being written. subc first indexes its sub-activities and is
            // later reused as the first relation row. subr holds the activity row so the
            // sub-activity rows beneath it can be grouped.
            ActivityNode act;
            int subc;
            int subr;

            // One collection is reused for every activity and cleared before each fill.
            ObservableCollection<Relation> rs = new ObservableCollection<Relation>();

            // Stays open while the sheets are built and is closed just before the file is saved.
            DialogoProgreso dp = new DialogoProgreso("Excel Project Report", "Creating Report", false) { ReportaProgreso = false  };
            dp.Show();
            Application.Current.Dispatcher.Invoke(delegate { dp.ReportarProgreso(0); }, System.Windows.Threading.DispatcherPriority.Render);
            // Every activity in AllActivites becomes a row, in list order. j carries over from the
            // previous activity, including any sub-activity and relation rows that activity added.
            for (i = 0; i < project.AllActivites.Count; i++)
            {
                // Dispatcher.Invoke is synchronous, so the delegate reads i while the loop is
                // still on that iteration. Progress uses integer division: activity 5 of 20
                // reports 100*5/20 = 25.
                Application.Current.Dispatcher.Invoke(delegate {
                    // Only direct children of the first activity, used as the root, add a line to
                    // the dialog, so it logs one line per top-level node.
                    if (((ActivityNode)project.AllActivites[i]).Parent == project.AllActivites[0])
                        dp.agragar_linea("Adding Node: " + project.AllActivites[i].Id);
                    dp.ReportarProgreso(100 * i / project.AllActivites.Count); }, System.Windows.Threading.DispatcherPriority.Render);
                
                // The column cursor returns to column 2 for each activity row.
                c = a;
                act = (ActivityNode)project.AllActivites[i];
                // Steps past the last row the previous activity used; the first activity has no
                // earlier row to step past.
                if (i > 0)
                    j++;
                // Adds a blank spacer row before an activity with no parent and before each
                // activity whose parent has the same Name as the first activity. Trace: with the
                // header on row 2, the root goes to row 3; a first top-level child moves j to 4
                // and then 5, leaving row 4 empty.
                if (act.Parent == null || act.Parent.Name == project.AllActivites[0].Name)
                    j++;
                
                // The Id cell joins the level text from BudgetReport.ComputeNodeLevel with the
                // activity's Id, prefixed with an apostrophe.
                oSheet.Cell(j, c++).Value = "'" + BudgetReport.ComputeNodeLevel(act) + act.Id;
                oSheet.Cell(j, c++).Value = act.Unit;
                oSheet.Cell(j, c++).Value = act.Name;
                oSheet.Cell(j, c++).Value = act.Description;
                // A missing or blank link is written as a single space rather than left empty. The
                // column cursor advances after either branch.
                if (act.Link != null && act.Link.Trim() != "")
                    oSheet.Cell(j, c).SetValue(act.Link);
                else
                    oSheet.Cell(j, c).SetValue(" ");
                c++;
                // Color is written in its text form; the same color drives the row shading below.
                oSheet.Cell(j, c++).Value = act.Color.ToString();

                // Refreshed before reading, so final activities show a current ProcessDuration;
                // non-final ones show Duration instead.
                act.UpdateProcessDuration();
                if (!act.IsFinal)
                    oSheet.Cell(j, c++).Value = act.Duration;
                else
                    oSheet.Cell(j, c++).Value = act.ProcessDuration;
                oSheet.Cell(j, c++).Value = act.StartDate;
                oSheet.Cell(j, c++).Value = act.DispFinishDate;
                // Captured before sub-activity or relation rows move j, so the shading and borders
                // below land on the activity row. The range spans columns 2 to 33 even where a
                // non-final activity leaves cells empty.
                currentrange = oSheet.Range(j, a, j, 33);

                // Only final activities fill columns 11 to 33 and can list sub-activities. Other
                // nodes stop after the finish date in column 10.
                if (act.IsFinal)
                {
                    oSheet.Cell(j, c++).Value = act.DispLateStartDate;
                    oSheet.Cell(j, c++).Value = act.DispLateFinishDate;
                    oSheet.Cell(j, c++).Value = act.StartingFloat;
                    oSheet.Cell(j, c++).Value = act.FinishingFloat;
                    oSheet.Cell(j, c++).Value = act.InternalFloat;
                    oSheet.Cell(j, c++).Value = act.Conditionedduration;
                    oSheet.Cell(j, c++).Value = act.Repeats;
                    oSheet.Cell(j, c++).Value = act.ForcedStart;
                    oSheet.Cell(j, c++).Value = act.Learning;
                    oSheet.Cell(j, c++).Value = act.Calendar.Name;
                    oSheet.Cell(j, c++).Value = act.Quantity;
                    oSheet.Cell(j, c++).Value = act.QttyPending;
                    oSheet.Cell(j, c++).Value = act.UnitCost;
                    oSheet.Cell(j, c++).Value = act.Billingprice;
                    // Divided by 100.0 for the percentage format: 40 becomes 0.4 and shows as
                    // 40.00%.
                    oSheet.Cell(j, c++).Value = act.Tpcexecuted / 100.0;
                    oSheet.Cell(j, c++).Value = act.Actualcost;
                    oSheet.Cell(j, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    // The ?. lookups yield null instead of throwing when no department,
                    // responsible, phase, zone, area or level is assigned.
                    oSheet.Cell(j, c++).Value = act.Department?.Name;
                    oSheet.Cell(j, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    oSheet.Cell(j, c++).Value = act.Responsible?.Name;
                    oSheet.Cell(j, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    oSheet.Cell(j, c++).Value = act.Phase?.Name;
                    oSheet.Cell(j, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    oSheet.Cell(j, c++).Value = act.Zone?.Name;
                    oSheet.Cell(j, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    oSheet.Cell(j, c++).Value = act.Area?.Name;
                    oSheet.Cell(j, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    oSheet.Cell(j, c++).Value = act.Fromlevel?.Name;
                    oSheet.Cell(j, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    oSheet.Cell(j, c++).Value = act.LevelIncreaseType;


                    // Sub Activities
                    if (export2)
                    {
                        // Holds the activity row so the sub-activity rows that follow can be
                        // grouped beneath it.
                        subr = j;
                        for (subc = 0; subc < act.SubActivities.Count; subc++)
                        {
                            // Name
                            j++;
                            // Each sub-activity gets its own row. Only columns 2, 4, 8 to 10, 21,
                            // 22 and 25 are filled, lining up with the matching activity headers.
                            c = a;
                            // Concatenating with "" makes the expression a string: the parent's
                            // level text followed by the sub-activity's own id.
                            oSheet.Cell(j, c++).Value = "" + BudgetReport.ComputeNodeLevel(act) + act.GetsubactId(subc);
                            // Skips column 3 (Unit), so the name lands in column 4, under Short
                            // Description.
                            c++;
                            oSheet.Cell(j, c++).Value = act.GetsubactName(subc);

                            // Columns
                            // Duration
                            c = 8;
                            oSheet.Cell(j, c++).Value = act.GetsubactDur(subc);
                            // Start Date
                            oSheet.Cell(j, c++).Value = act.Getstartdate(subc);
                            // Finish Date
                            oSheet.Cell(j, c++).Value = act.Getfinishtdate(subc);
                            // Quantity
                            c = 21;
                            oSheet.Cell(j, c++).Value = act.GetsubactQtty(subc);
                            oSheet.Cell(j, c++).Value = act.GetSubActivity(subc).QttyPending;
                            // Columns 23 and 24 (unit cost and billing price) are skipped for
                            // sub-activities, so executed lands in column 25 as it does for
                            // activities.
                            c++;
                            // Billing
                            c++;
                            oSheet.Cell(j, c++).Value = act.GetSubActivity(subc).Tpcexecuted / 100.0;
                        }


                        // Groups only when rows were added; with none, j still equals subr and the
                        // range would run backwards.
                        if (act.SubActivities.Count > 0)
                        {
                            // Trace: an activity on row 10 with three sub-activities fills rows 11
                            // to 13, which are grouped and collapsed under row 10.
                            oSheet.Rows(subr + 1, j).Group();
                            oSheet.Rows(subr + 1, j).Collapse();
                        }
                    }
                }

                // Row shading
                double amount = 0.75;
                // Each channel moves 75% of the way toward 255, lightening the activity's color. R
                // 0 becomes 0 + (int)(0.75*255) = 191, and R 200 becomes 200 + (int)(0.75*55) =
                // 241. Alpha is kept unchanged.
                int Red = act.Color.R + (int)(amount * (255 - act.Color.R));
                int Green = act.Color.G + (int)(amount * (255 - act.Color.G));
                int Blue = act.Color.B + (int)(amount * (255 - act.Color.B));
                currentrange.Style.Fill.BackgroundColor = XLColor.FromArgb((int)act.Color.A, Red, Green, Blue);
                // Thin inside and outside borders frame every cell of the captured activity row.
                currentrange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                currentrange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                oSheet.Range(j, 2, j, 4).Style.Font.Bold = true;

                if (exportlinks)
                {
                    // ADD LINKS
                    rs.Clear();
                    // CreateRelationList fills rs with this activity's relations. The table is
                    // written only when at least one is returned.
                    RelationshipsPanel.CreateRelationList(act, rs);
                    if (rs.Count > 0)
                    {
                        // Relation tables start at column 4 (a + 2) and span eight columns,
                        // through column 11.
                        comment = a + 2;

                        // HEADERS
                        j++;
                        // subc now marks the first relation row, one below the header row just
                        // reserved, so the block can be grouped and bordered afterward.
                        subc = j + 1;
                        oSheet.Cell(j, comment++).Value = Properties.Resources.From;
                        oSheet.Cell(j, comment++).Value = Properties.Resources.To;
                        oSheet.Cell(j, comment++).Value = Properties.Resources.Type;
                        oSheet.Cell(j, comment++).Value = Properties.Resources.From + ": " + Properties.Resources.Production;
                        oSheet.Cell(j, comment++).Value = Properties.Resources.From + ": " + Properties.Resources.Work_days;
                        oSheet.Cell(j, comment++).Value = Properties.Resources.To + ": " + Properties.Resources.Production;
                        oSheet.Cell(j, comment++).Value = Properties.Resources.To + ": " + Properties.Resources.Work_days;
                        oSheet.Cell(j, comment++).Value = Properties.Resources.Delay;
                        // Covers the eight header cells just written. comment is 12 at this point,
                        // so the range ends at column 11.
                        currentrange = oSheet.Range(j, a + 2, j, comment - 1);
                        currentrange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        currentrange.Style.Fill.BackgroundColor = XLColor.LightGray;
                        currentrange.Style.Font.Bold = true;


                        // ADD LINE PER EACH LINK
                        for (int ky = 0; ky < rs.Count; ky++)
                        {
                            // The column cursor returns to column 4 for each relation row.
                            comment = a + 2;
                            j++;
                            // Leader relations are set in bold across the row's eight cells.
                            oSheet.Range(j, comment, j, comment + 7).Style.Font.Bold = rs[ky].IsLeader;
                            // A relation whose FromId, ToId and Type all match an earlier entry at
                            // index 1 or above is set in italics. The loop only marks such rows;
                            // none are removed.
                            for (int jk = ky - 1; jk > 0; jk--)
                            {
                                if ((rs[ky].FromId == rs[jk].FromId) && (rs[ky].ToId == rs[jk].ToId) && (rs[ky].Type == rs[jk].Type))
                                    oSheet.Range(j, comment, j, comment + 7).Style.Font.Italic = true;
                            }

                            // Preparing strings
                            string reltype = "";
                            // Types other than the four listed leave the type text empty.
                            switch (rs[ky].Type)
                            {
                                case Relation.RType.FS: reltype = "Finish-to-Start"; break;
                                case Relation.RType.SS: reltype = "Start-to-Start"; break;
                                case Relation.RType.SF: reltype = "Start-to-Finish"; break;
                                case Relation.RType.FF: reltype = "Finish-to-Finish"; break;
                            }

                            // Printing to Cells
                            oSheet.Cell(j, comment++).Value = rs[ky].FromId;
                            oSheet.Cell(j, comment++).Value = rs[ky].ToId;
                            oSheet.Cell(j, comment).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                            oSheet.Cell(j, comment++).Value = reltype;
                            oSheet.Cell(j, comment++).Value = rs[ky].WorkFromActivity;
                            oSheet.Cell(j, comment++).Value = rs[ky].WorkToActivity;
                            oSheet.Cell(j, comment).Style.NumberFormat.Format = "0.00%";
                            // From-progress and to-progress are divided by 100 for the percent
                            // format.
                            oSheet.Cell(j, comment++).Value = rs[ky].ProgressFromActivity / 100.0f;
                            // A progress of 45 is written as 0.45 and displays as 45.00%.
                            oSheet.Cell(j, comment).Style.NumberFormat.Format = "0.00%";
                            oSheet.Cell(j, comment++).Value = rs[ky].ProgressToActivity / 100.0f;
                            oSheet.Cell(j, comment++).Value = rs[ky].Delay;
                        }
                        // Groups only the relation rows, not their header, so they collapse under
                        // the header, which stays visible.
                        oSheet.Rows(subc, j).Group();
                        oSheet.Rows(subc, j).Collapse();
                        // Borders run from the header row (subc - 1) to the last relation row,
                        // across columns 4 to 11.
                        currentrange = oSheet.Range(subc - 1, a + 2, j, comment - 1);
                        currentrange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                        currentrange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                    }
                }
            }

            // Heading Tittle Row
            c = 33;
            // The header row is styled once all rows exist: green fill, white wrapped text
            // centered both ways, and white inside and outside borders.
            currentrange = oSheet.Range(reference, a, reference, c);
            currentrange.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            currentrange.Style.Font.FontColor = XLColor.White;
            currentrange.Style.Alignment.SetWrapText();
            currentrange.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            currentrange.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            currentrange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            currentrange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            currentrange.Style.Border.OutsideBorderColor = XLColor.White;
            currentrange.Style.Border.InsideBorderColor = XLColor.White;

            // Column 2 had no width set earlier, so it is sized here to its widest content.
            oSheet.Column(2).AdjustToContents();

            // Page Configuration
            oSheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            oSheet.PageSetup.PrintAreas.Clear();
            // c - 1 is 32 and GetColumnLetter(32) returns "AF", so the print area runs from B1 to
            // column AF of the last written row j.
            oSheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(c - 1) + j.ToString());
            // Rows 1 to 3 repeat on each printed page and stay frozen on screen, keeping the
            // header row visible. Freezing columns 1 and 2 keeps the Id column in view when
            // scrolling right.
            oSheet.PageSetup.SetRowsToRepeatAtTop(1, 3);
            // Fits the sheet to one page wide; allowing 10000 pages tall leaves the height
            // practically unlimited.
            oSheet.PageSetup.FitToPages(1, 10000);
            oSheet.SheetView.FreezeRows(3);
            oSheet.SheetView.FreezeColumns(2);

            string footer = Properties.Resources.Project + ": " + project.Name;
            // Footer text is capped at 60 characters.
            oSheet.PageSetup.Footer.Center.AddText(footer.Substring(0, Math.Min(60, footer.Length)));
            oSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
            oSheet.PageSetup.Footer.Right.AddText(" / ");
            oSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);

            // ClosedXML page margins are in inches; the Locations sheet uses the same values.
            oSheet.PageSetup.Margins.Left = 0.6;
            oSheet.PageSetup.Margins.Top = 1.0;
            oSheet.PageSetup.Margins.Right = 0.3;
            oSheet.PageSetup.Margins.Bottom = 0.5;
            oSheet.PageSetup.Margins.Footer = 0.3;
            oSheet.PageSetup.Margins.Header = 0.2;

            #endregion

            // Adding FTE Resources Tab
            BudgetReport.AddCompleteResourcesSheet(workbook, project);

            // Adding Locations Tab
            AddLocations(workbook, project);

            // Saving
            dp.Close();
            // Both extra sheets are added before this call, so the file is written once with all
            // its sheets.
            workbook.SaveAs(filePath);
        }

        /// <summary>
        /// Appends a Locations sheet with six stacked tables: departments, responsibles, phases,
        /// zones, areas and levels. Each table has a merged light-yellow title row, then a green
        /// header row, then one row per item, with one blank row between tables. The integer
        /// reference is the row cursor carried from table to table, and c resets to column 2 for
        /// every row.
        /// </summary>
        public static void AddLocations(XLWorkbook workbook, Proyect project)
        {
            int reference, i;
            int a, c;

            IXLWorksheet oSheet = workbook.Worksheets.Add(Properties.Resources.Locations);
            oSheet.ShowGridLines = false;

            reference = 2;
            a = 2;
            c = a;
            // The first header lands on row 3, so the merged title can sit on row 2 above it.
            reference++;
            oSheet.Cell(reference, c++).Value = "ID";
            oSheet.Cell(reference, c++).Value = Properties.Resources.Name;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Organization;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Responsible;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Description;
            // Styles the header cells just written; c - 1 is the last header column.
            IXLRange range = oSheet.Range(reference, a, reference, c - 1);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // Identifica departamentos
            range = oSheet.Range(reference - 1, a, reference - 1, c - 1);
            // The title row directly above the header is merged across the same columns as the
            // header.
            range.Merge();
            range.Value = Properties.Resources.Departments;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range.Style.Fill.BackgroundColor = XLColor.LightYellow;
            range.Style.Font.Bold = true;
            for (i = 0; i < project.Departments.Count; i++)
            {
                reference++;
                c = a;
                oSheet.Cell(reference, c++).Value = project.Departments[i].ID;
                oSheet.Cell(reference, c++).Value = project.Departments[i].Name;
                oSheet.Cell(reference, c++).Value = project.Departments[i].Organization;
                oSheet.Cell(reference, c++).Value = project.Departments[i].Responsible?.Name;
                oSheet.Cell(reference, c++).Value = project.Departments[i].Description;
            }
            // After the loop, reference is the last data row, so reference - 1 - count is the
            // title row. Trace: four departments fill rows 4 to 7, and 7 - 1 - 4 = 2, so the
            // border covers title, header and data. With no items, the border still covers rows 2
            // and 3.
            range = oSheet.Range(reference - 1 - project.Departments.Count, a, reference, c - 1);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            // Adding 2 here and 1 before the next header leaves one empty row. After a last data
            // row of 7, the next title is on row 9 and its header on row 10.
            reference+=2;

            // RESPOSABILIDADES
            c = a;
            reference++;
            // Column widths apply to the whole sheet, so columns 2 to 10 keep these sizes for
            // every table, and column 2 is centered throughout. Unlike the project sheet, each
            // width here is set on the column about to receive its header.
            oSheet.Column(c).Width = 25;
            oSheet.Column(c).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            oSheet.Cell(reference, c++).Value = "ID";
            oSheet.Column(c).Width = 25;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Name;
            oSheet.Column(c).Width = 35;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Company;
            oSheet.Column(c).Width = 20;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Department;
            oSheet.Column(c).Width = 15;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Position;
            oSheet.Column(c).Width = 15;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Phone;
            oSheet.Column(c).Width = 15;
            oSheet.Cell(reference, c++).Value = Properties.Resources.CellPhone;
            oSheet.Column(c).Width = 15;
            oSheet.Cell(reference, c++).Value = "Email";
            oSheet.Column(c).Width = 15;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Description;
            range = oSheet.Range(reference, a, reference, c - 1);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range = oSheet.Range(reference - 1, a, reference - 1, c - 1);
            range.Merge();
            range.Value = Properties.Resources.Responsibles;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range.Style.Fill.BackgroundColor = XLColor.LightYellow;
            range.Style.Font.Bold = true;
            for (i = 0; i < project.Responsibles.Count; i++)
            {
                reference++;
                c = a;
                oSheet.Cell(reference, c++).Value = project.Responsibles[i].ID;
                oSheet.Cell(reference, c++).Value = project.Responsibles[i].Name;
                oSheet.Cell(reference, c++).Value = project.Responsibles[i].Company;
                // The responsible's department is listed by ID rather than by name.
                oSheet.Cell(reference, c++).Value = project.Responsibles[i].Department?.ID;
                oSheet.Cell(reference, c++).Value = project.Responsibles[i].Position;
                oSheet.Cell(reference, c++).Value = project.Responsibles[i].Phone;
                oSheet.Cell(reference, c++).Value = project.Responsibles[i].CellPhone;
                oSheet.Cell(reference, c++).Value = project.Responsibles[i].Email;
                oSheet.Cell(reference, c++).Value = project.Responsibles[i].Description;
            }
            range = oSheet.Range(reference - 1 - project.Responsibles.Count, a, reference, c - 1);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            reference += 2;

            // PHASES
            c = a;
            reference++;
            oSheet.Cell(reference, c++).Value = "ID";
            oSheet.Cell(reference, c++).Value = Properties.Resources.Name;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Description;
            range = oSheet.Range(reference, a, reference, c - 1);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range = oSheet.Range(reference - 1, a, reference - 1, c - 1);
            range.Merge();
            range.Value = Properties.Resources.Phases;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range.Style.Fill.BackgroundColor = XLColor.LightYellow;
            range.Style.Font.Bold = true;
            for (i = 0; i < project.Phases.Count; i++)
            {
                reference++;
                c = a;
                oSheet.Cell(reference, c++).Value = project.Phases[i].ID;
                oSheet.Cell(reference, c++).Value = project.Phases[i].Name;
                oSheet.Cell(reference, c++).Value = project.Phases[i].Description;
            }
            range = oSheet.Range(reference - 1 - project.Phases.Count, a, reference, c - 1);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            reference += 2;

            // ZONES
            c = a;
            reference++;
            oSheet.Cell(reference, c++).Value = "ID";
            oSheet.Cell(reference, c++).Value = Properties.Resources.Name;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Description;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Responsible;
            range = oSheet.Range(reference, a, reference, c - 1);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range = oSheet.Range(reference - 1, a, reference - 1, c - 1);
            range.Merge();
            range.Value = Properties.Resources.Zones;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range.Style.Fill.BackgroundColor = XLColor.LightYellow;
            range.Style.Font.Bold = true;
            for (i = 0; i < project.Zones.Count; i++)
            {
                reference++;
                c = a;
                oSheet.Cell(reference, c++).Value = project.Zones[i].ID;
                oSheet.Cell(reference, c++).Value = project.Zones[i].Name;
                oSheet.Cell(reference, c++).Value = project.Zones[i].Description;
                oSheet.Cell(reference, c++).Value = project.Zones[i].Responsible?.Name;
            }
            range = oSheet.Range(reference - 1 - project.Zones.Count, a, reference, c - 1);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            reference += 2;

            // AREAS
            c = a;
            reference++;
            oSheet.Cell(reference, c++).Value = "ID";
            oSheet.Cell(reference, c++).Value = Properties.Resources.Name;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Description;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Responsible;
            range = oSheet.Range(reference, a, reference, c - 1);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range = oSheet.Range(reference - 1, a, reference - 1, c - 1);
            range.Merge();
            range.Value = Properties.Resources.Areas;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range.Style.Fill.BackgroundColor = XLColor.LightYellow;
            range.Style.Font.Bold = true;
            for (i = 0; i < project.Areas.Count; i++)
            {
                reference++;
                c = a;
                oSheet.Cell(reference, c++).Value = project.Areas[i].ID;
                oSheet.Cell(reference, c++).Value = project.Areas[i].Name;
                oSheet.Cell(reference, c++).Value = project.Areas[i].Description;
                oSheet.Cell(reference, c++).Value = project.Areas[i].Responsible?.Name;
            }
            range = oSheet.Range(reference - 1 - project.Areas.Count, a, reference, c - 1);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            reference += 2;

            // LEVELS
            c = a;
            reference++;
            oSheet.Cell(reference, c++).Value = "ID";
            oSheet.Cell(reference, c++).Value = Properties.Resources.Name;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Description;
            oSheet.Cell(reference, c++).Value = Properties.Resources.Position_of_the_Level;
            range = oSheet.Range(reference, a, reference, c - 1);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range = oSheet.Range(reference - 1, a, reference - 1, c - 1);
            range.Merge();
            range.Value = Properties.Resources.Levels;
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range.Style.Fill.BackgroundColor = XLColor.LightYellow;
            range.Style.Font.Bold = true;
            // Holds the Levels header row so only the data rows below it get the number format.
            int cac = reference;
            for (i = 0; i < project.Levels.Count; i++)
            {
                reference++;
                c = a;
                oSheet.Cell(reference, c++).Value = project.Levels[i].ID;
                oSheet.Cell(reference, c++).Value = project.Levels[i].Name;
                oSheet.Cell(reference, c++).Value = project.Levels[i].Description;
                oSheet.Cell(reference, c++).Value = project.Levels[i].Position;
                
            }
            // Applies built-in format 40 to the Position column (c - 1, column 5) of the level
            // rows.
            oSheet.Range(cac + 1, c-1, reference, c-1).Style.NumberFormat.NumberFormatId = 40;
            range = oSheet.Range(reference - 1 - project.Levels.Count, a, reference, c - 1);
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Page Configuration
            oSheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            oSheet.PageSetup.PrintAreas.Clear();
            // GetColumnLetter(10) is "J", matching the widest table, the responsibles, which spans
            // columns 2 to 10.
            oSheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(10) + reference.ToString());
            // The repeated rows 1 to 3 hold the first table's title and header.
            oSheet.PageSetup.SetRowsToRepeatAtTop(1, 3);
            oSheet.PageSetup.FitToPages(1, 10000);

            // The footer combines the project name with the sheet title and is cut to 60
            // characters.
            string comment = Properties.Resources.Project + ": " + project.Name + " " + Properties.Resources.Locations;
            oSheet.PageSetup.Footer.Center.AddText(comment.Substring(0, Math.Min(60, comment.Length)));
            oSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
            oSheet.PageSetup.Footer.Right.AddText(" / ");
            oSheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);

            oSheet.PageSetup.Margins.Left = 0.6;
            oSheet.PageSetup.Margins.Top = 1.0;
            oSheet.PageSetup.Margins.Right = 0.3;
            oSheet.PageSetup.Margins.Bottom = 0.5;
            oSheet.PageSetup.Margins.Footer = 0.3;
            oSheet.PageSetup.Margins.Header = 0.2;
        }


        /// <summary>
        /// Converts a 1-based column number to Excel letters in bijective base 26, recursing on the
        /// higher digits. Traces: 1 gives "A"; 26 gives "Z" because 25/26 = 0 ends the recursion;
        /// 27 gives GetColumnLetter(1) + 'A' = "AA".
        /// </summary>
        public static string GetColumnLetter(int column)
        {
            // Zero or a negative number ends the recursion with an empty prefix; called directly
            // with such a value, it returns an empty string.
            if (column < 1)
                return string.Empty;
            // Subtracting 1 first makes 26 map to 'Z' instead of carrying into a second letter. 65
            // is the character code of 'A'.
            return GetColumnLetter((column - 1) / 26) + ((char)(65 + (column - 1) % 26)).ToString();
        }
    }
}
