/*
 * Exports a project's activities to a protected Excel sheet where costs can be typed in, and reads
 * those costs back. CreateControlTemplate lists each activity from row 3 with its Id, name and a
 * cost cell: final activities get an unlocked input cell and the others get a SUM over their
 * children's rows. ImportTemplateFromExcel expects the same rows in the same order and copies
 * final activities' costs into the project, a Control keyed by GlobalId, or both.
 */
using ClosedXML.Excel;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Smart.Reports
{
    public sealed class ControlTemplate
    {
        #region Methods

        public static void CreateControlTemplate(Proyect project, String filePath)
        {
            // Utilizamos la libreria ClosedXML para crear reportes en Excel
            XLWorkbook Workbook = new XLWorkbook();
            // rows maps each activity's GlobalId to its sheet row. It is filled in the first pass
            // so the second pass can point parent sums at child rows, whatever order the children
            // appear in; a repeated GlobalId makes Add throw.
            Dictionary<int, int> rows = new Dictionary<int, int>();
            List<ActivityNode> nodes = new List<ActivityNode>();
            String formula = "";
            int baseRow = 1;
            int baseColumn = 2;
            int initialRow = baseRow, initialColumn = baseColumn;
            int row_gantt = initialRow;

            // Crear Hoja para Archivo de Excel (ClosedXML)
            IXLWorksheet worksheet = Workbook.AddWorksheet("Project Control Template");

            worksheet.ShowGridLines = false;

            worksheet.Row(row_gantt).Height = 30;
            worksheet.Row(row_gantt).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            worksheet.Row(row_gantt).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            worksheet.Row(row_gantt).Style.Alignment.WrapText = true;

            worksheet.Row(row_gantt + 1).Height = 50;
            worksheet.Row(row_gantt + 1).Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            worksheet.Row(row_gantt + 1).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            worksheet.Row(row_gantt + 1).Style.Alignment.WrapText = true;

            int col = initialColumn;

            worksheet.Column(col).Width = 25;
            IXLCell last_cell = worksheet.Cell(row_gantt + 1, col++);
            last_cell.Value = "Id";
            last_cell.Style.Fill.BackgroundColor = XLColor.LightGray;

            worksheet.Column(col).Width = 75;
            last_cell = worksheet.Cell(row_gantt + 1, col++);
            last_cell.Value = Lanravio.Properties.Resources.Name;
            last_cell.Style.Fill.BackgroundColor = XLColor.LightGray;

            worksheet.Column(col).Width = 20;
            last_cell = worksheet.Cell(row_gantt + 1, col++);
            last_cell.Style.NumberFormat.NumberFormatId = 40;
            last_cell.Value = Lanravio.Properties.Resources.Actual_Cost;
            last_cell.Style.Fill.BackgroundColor = XLColor.LightGray;

            initialRow += 1;
            // lastColumn is the cost column, D, and is used by both the sum formulas and the print
            // area.
            int lastColumn = col - 1;

            for (int i = 0; i < project.AllActivites.Count; i++)
            {
                // Incrementing before writing puts the first activity on row 3, right under the
                // headers, which is where the import starts reading.
                initialRow += 1;
                col = initialColumn;
                worksheet.Cell(initialRow, col++).Value = "'" + BudgetReport.ComputeNodeLevel(project.AllActivites[i] as ActivityNode) + project.AllActivites[i].Id;
                worksheet.Cell(initialRow, col++).Value = project.AllActivites[i].Name;
                if (project.AllActivites[i].IsFinal)
                {
                    // Only final activities' cost cells are unlocked, so after Protect below they
                    // are the only editable cells; col is the cost column here.
                    worksheet.Cell(initialRow, col).Style.Protection.SetLocked(false);
                }
                else
                {
                    nodes.Add(project.AllActivites[i] as ActivityNode);
                    // Preparando un rango dentro de la inforamción a ser autofiltrada en los encabezados
                    IXLRange node_range = worksheet.Range(initialRow, initialColumn, initialRow, col);
                    node_range.Style.Fill.BackgroundColor = XLColor.FromHtml(project.AllActivites[i].HTMLColor);
                    node_range.Style.Font.Bold = true;
                }

                worksheet.Cell(initialRow, col).Style.NumberFormat.Format = "#,##0.00";
                rows.Add(project.AllActivites[i].GlobalId, initialRow);
            }

            int n;
            for (int i = 0; i < nodes.Count; i++)
            {
                n = rows[nodes[i].GlobalId];
                formula = "";
                // Builds a list like "#3,#4" from the children's rows and then swaps # for the
                // cost column letter, giving SUM(D3,D4). Children that are themselves nodes carry
                // their own SUM, so totals roll up through the tree.
                LinkedListNode<ActivityNode> aux = nodes[i].Childrens.First;
                while(aux != null)
                { 
                    if (rows.ContainsKey(aux.Value.GlobalId))
                    { 
                        formula = formula + "#" + rows[aux.Value.GlobalId].ToString();
                        if (aux.Next != null)
                        {
                            formula += ",";
                        }
                    }
                    aux = aux.Next;
                }
                last_cell = worksheet.Cell(n, lastColumn);
                last_cell.FormulaA1 = "SUM(" + formula.Replace("#", last_cell.Address.ColumnLetter) + ")";
            }

            IXLRange range2 = worksheet.Range(row_gantt + 1, initialColumn, initialRow, lastColumn);
            range2.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range2.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Keeps the headers and the Id column in view; the print setup repeats the same row
            // and column and fits the sheet to one page wide.
            worksheet.SheetView.FreezeRows(2);
            worksheet.SheetView.FreezeColumns(2);
            worksheet.PageSetup.PageOrientation = XLPageOrientation.Portrait;
            worksheet.PageSetup.PrintAreas.Clear();
            worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(lastColumn) + (initialRow));
            worksheet.PageSetup.SetRowsToRepeatAtTop(2, 2);
            worksheet.PageSetup.SetColumnsToRepeatAtLeft(2, 2);
            worksheet.PageSetup.FitToPages(1, 10000);
            formula = Lanravio.Properties.Resources.Project + ": " + project.Name + " Control Temmplate";
            worksheet.PageSetup.Footer.Center.AddText(formula.Substring(0, Math.Min(150, formula.Length)));
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber, XLHFOccurrence.AllPages);
            worksheet.PageSetup.Footer.Right.AddText(" / ", XLHFOccurrence.AllPages);
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages, XLHFOccurrence.AllPages);
            worksheet.PageSetup.Margins.Left = 0.6;
            worksheet.PageSetup.Margins.Top = 1.0;
            worksheet.PageSetup.Margins.Right = 0.1;
            worksheet.PageSetup.Margins.Bottom = 0.4;
            worksheet.PageSetup.Margins.Footer = 0.3;
            worksheet.PageSetup.Margins.Header = 0.4;
            // Protection applies to every cell still marked locked, which leaves only the final
            // activities' cost cells editable.
            worksheet.Protect();
            Workbook.SaveAs(filePath);


        }

        /// <summary>
        /// The Id check runs over all rows before anything is read, so a mismatch throws before the
        /// project or control is changed. Cost is then read from column D for final activities
        /// only.
        /// </summary>
        public static void ImportTemplateFromExcel(Proyect project, String filePath, Smart.Objetos.Control control, bool Import_Project = true, bool Import_Control = true)
        {
            int row = 3, column = 2;
            XLWorkbook Workbook = new XLWorkbook(filePath);
            IXLWorksheet worksheet = Workbook.Worksheet(1);
            for (int i = 0; i < project.AllActivites.Count; i++)
            {
                // Trimming ignores leading and trailing whitespace around the Id cell's text.
                if (worksheet.Cell(row + i, column).GetString().Trim() != project.AllActivites[i].Id)
                {
                    throw new Exception("Excel's Values don't match with current project");
                }
            }
            Dictionary<int, double> keyValues = new Dictionary<int, double>();

            for (int i = 0; i < project.AllActivites.Count; i++)
            {
                if (project.AllActivites[i].IsFinal)
                {
                    double value;
                    worksheet.Cell(row + i, column + 2).TryGetValue(out value);
                    // keyValues keeps each final activity's cost by GlobalId, so the control can
                    // be updated even when Import_Project is false.
                    keyValues.Add(project.AllActivites[i].GlobalId, value);
                    if (Import_Project) { project.AllActivites[i].Actualcost = value; }
                }
            }
            if (Import_Control && control != null)
            {
                foreach (KeyValuePair<int, ActivityControl> pair in control.Activities)
                {
                    if (keyValues.ContainsKey(pair.Key))
                    {
                        double value = keyValues[pair.Key];
                        pair.Value.ActualCost = value;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a 1-based column number to letters in base 26 without a zero digit: 26 gives Z,
        /// and 27 gives GetColumnLetter(26/26=1)="A" plus 'A', which is AA. A value of 0 or less
        /// returns an empty string, which also ends the recursion.
        /// </summary>
        public static string GetColumnLetter(int column)
        {
            if (column < 1)
                return string.Empty;

            return GetColumnLetter((column - 1) / 26) + (char)('A' + (column - 1) % 26);
        }

        #endregion
    }
}
