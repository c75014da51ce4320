/*
 * Builds an Excel workbook with ClosedXML that projects a project's remaining cost and billing
 * over time, then saves it to a file. CreateBudgetProjectionReport clears the shared static state
 * and adds four sheets in a fixed order: a daily Gantt sheet for costs, another for billing, a
 * summary sheet and a per-resource consumption sheet. Each Gantt pass fills one of the two static
 * dictionaries, mapping dates to sheet references of monthly total cells. The summary sheet turns
 * those references into formulas, so both Gantt sheets must exist before it runs.
 * ComputeDaylyValues spreads an activity's pending cost or billing over days, and CalculaRecurso
 * spreads a resource's pending consumption over days.
 */
using Lanravio.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ClosedXML.Excel;
using Smart.Objetos;
using System.Globalization;

namespace Smart.Reports
{
    /// <summary>
    /// Has only static members; the workbook and the two reference dictionaries are shared by its
    /// methods during one report run.
    /// </summary>
    public sealed class BudgetProjection
    {
        /// <summary>
        /// Set to a fresh workbook by CreateBudgetProjectionReport on each call and saved at its
        /// end; the sheet builders receive the workbook as a parameter rather than reading this
        /// field.
        /// </summary>
        public static XLWorkbook workbook;
        // Diccionario que asociara la fecha de un mes a la ref. a Celda de Monaje de costes a meses
        public static Dictionary<DateTime, string> ReferenciasCostesMes = new Dictionary<DateTime, string>();
        // Diccionario que asociara la fecha de un mes a la ref. a Celda de Monaje de facturación a meses
        public static Dictionary<DateTime, string> ReferenciasBillsMes = new Dictionary<DateTime, string>();
        /// <summary>
        /// Creates a new workbook, empties both reference dictionaries, adds the sheets in a fixed
        /// order and saves to filePath. The dictionaries must start empty because the Gantt passes
        /// add date keys with Dictionary.Add, which throws on a key left over from an earlier run.
        /// </summary>
        public static void CreateBudgetProjectionReport(Proyect project, string filePath)
        {
            workbook = new XLWorkbook();
            ReferenciasCostesMes.Clear();
            ReferenciasBillsMes.Clear();
            // The Costs pass has to come before the summary sheet, because it fills
            // ReferenciasCostesMes, whose keys drive the summary rows.
            CrearHojaGantt(project, workbook, "Costs");

            // Any Caso other than "Costs" builds the billing variant, which fills
            // ReferenciasBillsMes from the same date header, so the keys match the cost keys.
            CrearHojaGantt(project, workbook, "Billing");
            // Reads both dictionaries, so it has to run after both Gantt passes; a cost date
            // missing from the billing dictionary would make the lookup there throw.
            CrearHojaFinanciera(project, workbook);
            CrearHojaRecursos(project, workbook);

            workbook.SaveAs(filePath);
        }

        // Hoja de consumos pendientes de cada recurso por capítulo, repartidos en meses
        private static void CrearHojaRecursos(Proyect project, XLWorkbook workbook)
        {
            // Lays out the consumption sheet: a header row with ID, unit, name, total and one
            // column per calendar month. Under it comes a header row for each chapter, then one
            // total row per resource, each followed by a grouped, collapsed block of that
            // resource's activity rows holding monthly quantities.
            IXLWorksheet worksheet = workbook.Worksheets.Add(Resources.Consumption);
            worksheet.ShowGridLines = false;
            // Hides zero results, such as SUM formulas over empty month cells.
            worksheet.ShowZeros = false;
            int Fila, Columna, FilaAux, ColumnaAux;
            Fila = 2;
            Columna = 2;
            FilaAux = Fila;
            ColumnaAux = Columna;
            // The month count is the number of calendar months from the start month to the finish
            // month, both included. For example, late January to early March gives 3 month columns.
            int numMeses = (project.ProjectFinish.Year - project.ProjectStart.Year) * 12 + project.ProjectFinish.Month - project.ProjectStart.Month + 1; //numero de meses del calendario
            worksheet.Column(ColumnaAux).Width = 15;
            worksheet.Cell(FilaAux, ColumnaAux++).Value = "ID";
            worksheet.Column(ColumnaAux).Width = 8;
            worksheet.Column(ColumnaAux).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Cell(FilaAux, ColumnaAux++).Value = Resources.Unit;
            worksheet.Column(ColumnaAux).Width = 50;
            worksheet.Cell(FilaAux, ColumnaAux++).Value = Resources.Name;
            worksheet.Column(ColumnaAux).Width = 15;
            worksheet.Column(ColumnaAux).Style.NumberFormat.NumberFormatId = 40;
            worksheet.Cell(FilaAux, ColumnaAux++).Value = Resources.Total_Quantity;
            // The header styling spans the four fixed columns plus numMeses month columns;
            // ColumnaAux already points at the first month column here, hence the -1.
            IXLRange RangoCabecera = worksheet.Range(FilaAux, Columna, FilaAux, ColumnaAux + numMeses - 1);
            RangoCabecera.Style.Font.Bold = true;
            RangoCabecera.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            RangoCabecera.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            RangoCabecera.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
            RangoCabecera.Style.Fill.BackgroundColor = XLColor.DodgerBlue;
            RangoCabecera.Style.Font.FontColor = XLColor.White;

            // Fechas mensuales para la claves del diccionario
            DateTime FechaMes = project.ProjectStart;
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Keyed by the same yyyy-MMM label that is written in each month header. It is reused
            // for every activity row by zeroing its values, not rebuilt, so the header months keep
            // their original positions.
            Dictionary<string, Double> ValoresMes = new Dictionary<string, double>();
            for (int i = 0; i < numMeses; i++)
            {
                worksheet.Column(ColumnaAux).Width = 15;
                worksheet.Column(ColumnaAux).Style.NumberFormat.NumberFormatId = 40;
                // Labels use the current culture's month abbreviations, so dates from
                // CalculaRecurso must be formatted with the same culture to hit the same key; only
                // year and month appear, so the start day does not matter.
                String Mes = FechaMes.AddMonths(i).ToString("yyyy-MMM", culture);
                worksheet.Cell(FilaAux, ColumnaAux++).Value = Mes.ToString();
                ValoresMes.Add(Mes, 0);
            }

            FilaAux++;

            // Chapters without resources are left out completely and get no header row.
            foreach (Chapter Cap in project.Chapters.Where(x => x.Resources.Count > 0).ToList()) //Para cada capítulo con recursos
            {
                FilaAux++;
                ColumnaAux = Columna;
                // The chapter header covers only the four fixed columns, not the month columns.
                IXLRange Rango = worksheet.Range(FilaAux, Columna, FilaAux, Columna + 3);
                Rango.Style.Font.Bold = true;
                Rango.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                Rango.Style.Border.InsideBorder = XLBorderStyleValues.Medium;
                Rango.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                Rango.Style.Fill.BackgroundColor = XLColor.LightBlue;
                worksheet.Cell(FilaAux, ColumnaAux++).Value = Resources.Chapter + "#" + Cap.ID;
                worksheet.Cell(FilaAux, ColumnaAux++).Value = Resources.Unit;
                worksheet.Cell(FilaAux, ColumnaAux++).Value = Cap.Name;
                // The post-increment moves FilaAux below the chapter header, so the first resource
                // row starts on the next row.
                worksheet.Cell(FilaAux++, ColumnaAux++).Value = Resources.Total_Quantity;

                foreach (Resource Res in Cap.Resources.Where(x => x.Activities.Count > 0).ToList()) //Para cada fila de recurso
                {
                    // Remembers the resource's total row. The activity rows follow it, and both
                    // the row group and the monthly total formulas are built from this position.
                    int FilaRes = FilaAux;
                    // Resources whose ID contains "%" get no rows here; in ComputeDaylyValues the
                    // same marker identifies resources whose cost is a share of sibling resources.
                    if (!Res.ID.Contains("%"))
                    {
                        ColumnaAux = Columna;
                        worksheet.Cell(FilaAux, ColumnaAux++).Value = Res.ID;
                        worksheet.Cell(FilaAux, ColumnaAux++).Value = Res.Unit;
                        worksheet.Cell(FilaAux, ColumnaAux++).Value = Res.Name;
                        // Se inserta formulilla para que sume el total
                        worksheet.Cell(FilaAux, ColumnaAux++).FormulaR1C1 = "SUM(RC[1]:RC[" + numMeses + "])";
                        // Se dan formatos a la fila del recurso
                        IXLRange RRes = worksheet.Range(FilaAux, Columna, FilaAux, ColumnaAux + numMeses - 1);
                        RRes.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                        RRes.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                        // Re-borders the four fixed cells, so the descriptive part of the resource
                        // row gets a medium outline while the month cells keep thin borders.
                        IXLRange RResCabeceraMonaje = worksheet.Range(FilaAux, Columna, FilaAux, Columna + 3);
                        RResCabeceraMonaje.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                        RResCabeceraMonaje.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
                        FilaAux++;

                        // Recursos por tarea
                        foreach (Activity Act in Res.Activities)
                        {
                            ColumnaAux = Columna;
                            worksheet.Row(FilaAux).Style.Font.Italic = true;
                            worksheet.Row(FilaAux).Style.Font.FontColor = XLColor.Gray;
                            // Each activity row shows the activity's own id, unit and name in grey
                            // italics; its month cells hold the quantity of this resource consumed
                            // by that activity.
                            worksheet.Cell(FilaAux, ColumnaAux++).Value = Act.Id;
                            worksheet.Cell(FilaAux, ColumnaAux++).Value = Act.Unit;
                            worksheet.Cell(FilaAux, ColumnaAux++).Value = Act.Name;
                            // Se inserta formulilla para que sume el total
                            worksheet.Cell(FilaAux, ColumnaAux++).FormulaR1C1 = "SUM(RC[1]:RC[" + numMeses + "])";

                            // Repartimos según mediciones
                            ValoresMes.ToList().ForEach(x => ValoresMes[x.Key] = 0);
                            // Daily quantities of this resource for this activity. Null means the
                            // activity is at least 99.99 percent executed, and the row then keeps
                            // only its labels and total formula.
                            Dictionary<DateTime, double> Mediciones = CalculaRecurso(Res, Act);
                            if (Mediciones != null)
                            {
                                foreach (KeyValuePair<DateTime, double> Par in Mediciones)
                                {
                                    string Mes = Par.Key.ToString("yyyy-MMM", culture);
                                    // A date outside the header months gets a new key at the end
                                    // of the dictionary, so its value lands in a column past the
                                    // last month header.
                                    if (!ValoresMes.ContainsKey(Mes)) ValoresMes.Add(Mes, 0);
                                    ValoresMes[Mes] = ValoresMes[Mes] + Par.Value;
                                }
                                // Writes one cell per dictionary entry from the first month column
                                // onward, in the dictionary's enumeration order. ColumnaAux
                                // advances even when a value is skipped, which keeps the later
                                // entries under their month columns.
                                foreach (KeyValuePair<string, double> Par in ValoresMes)
                                {
                                    // Zero and negative months are left empty.
                                    if (Par.Value > 0) worksheet.Cell(FilaAux, ColumnaAux).Value = Par.Value;
                                    ColumnaAux++;
                                }
                            }
                            FilaAux++;
                        }
                        // Grupo para cada bloque de un recurso
                        worksheet.Rows(FilaRes + 1, FilaAux - 1).Group();
                        worksheet.Rows(FilaRes + 1, FilaAux - 1).Collapse();

                        // Fila total en cada mes
                        ColumnaAux = Columna + 4;
                        // Fills the resource row's month cells with column totals of its activity
                        // rows.
                        for (int ct = 0; ct < numMeses; ct++)
                        {
                            // The row span is the number of activity rows. Example: a resource row
                            // 10 with activities on rows 11 to 13 leaves FilaAux at 14, giving
                            // SUM(R[1]C:R[3]C).
                            worksheet.Cell(FilaRes, ColumnaAux++).FormulaR1C1 = "SUM(R[1]C:R[" + (FilaAux - FilaRes - 1) + "]C)";
                        }
                    }
                }
            }

            // Formato de toda la fila de fechas
            worksheet.Range(Fila, (Columna + 3), Fila, ColumnaAux).Style.NumberFormat.Format = "yyyy/mmm";

            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            worksheet.PageSetup.PrintAreas.Clear();
            // After the monthly total loop, ColumnaAux sits one past the last month column, so
            // ColumnaAux-1 is the last printed column. Three rows below FilaAux are also included.
            worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(ColumnaAux - 1) + (FilaAux + 3).ToString());
            worksheet.PageSetup.SetRowsToRepeatAtTop(2, 2);
            worksheet.PageSetup.SetColumnsToRepeatAtLeft(2, 2);
            // Prints one page wide and as many pages tall as needed.
            worksheet.PageSetup.FitToPages(1, 10000);
            String Encabezado = Resources.Project + ": " + project.Name + ": " + Resources.Consumption;

            // Footer text is cut to at most 150 characters; Math.Min keeps Substring within range
            // for shorter titles.
            worksheet.PageSetup.Footer.Center.AddText(Encabezado.Substring(0, Math.Min(150, Encabezado.Length)));
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
            worksheet.PageSetup.Footer.Right.AddText(" / ");
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
            worksheet.SheetView.FreezeRows(2);
            worksheet.SheetView.FreezeColumns(4);
            worksheet.PageSetup.Margins.Left = 0.6;
            worksheet.PageSetup.Margins.Top = 1;
            worksheet.PageSetup.Margins.Right = 0.3;
            worksheet.PageSetup.Margins.Bottom = 0.4;
            worksheet.PageSetup.Margins.Footer = 0.3;
            worksheet.PageSetup.Margins.Header = 0.4;
        }

        /// <summary>
        /// Builds one daily Gantt sheet with six fixed columns (id, duration, sub-activities,
        /// start, finish, total) and one column per day from project start to finish. Leaf
        /// activities get per-day values from ComputeDaylyValues, and summary nodes get MIN, MAX
        /// and SUM formulas over their children's rows. Below the activities come a hidden
        /// running-total row, a row of monthly totals whose references go into the dictionary
        /// chosen by Caso, and a row of yearly totals.
        /// </summary>
        public static void CrearHojaGantt(Proyect project, XLWorkbook workbook, String Caso)
        {
            int Fila, Columna, FilaAux, ColumnaAux;
            Fila = 2;
            Columna = 2;
            FilaAux = Fila;
            ColumnaAux = Columna;
            IXLWorksheet worksheet;
            // Only the exact string "Costs" selects the budget name; any other value selects the
            // billing name. The sheet name later becomes part of the stored references.
            String Nombre = Caso == "Costs" ? Resources.Remaining_Budget : Resources.Remaining_Billing;
            worksheet = workbook.Worksheets.Add(Nombre);
            worksheet.ShowGridLines = false;

            #region cuadricula

            // Fixed columns run from Columna (2) to Columna+5 (7), so the daily columns begin at
            // column 8, a number written literally in several ranges below.
            worksheet.Cell(Fila, ColumnaAux++).Value = "Id";
            worksheet.Cell(Fila, ColumnaAux++).Value = Resources.Duration;
            worksheet.Cell(Fila, ColumnaAux++).Value = Resources.__Sub_activities;
            worksheet.Cell(Fila, ColumnaAux++).Value = Resources.Start_Date;
            worksheet.Cell(Fila, ColumnaAux++).Value = Resources.Finish_Date;
            // ColumnaAux is 7 here, the per-activity total column.
            worksheet.Column(ColumnaAux).Style.NumberFormat.NumberFormatId = 40;

            worksheet.Column(Columna).Width = 20;
            worksheet.Columns(Columna + 1, Columna + 2).Width = 10;
            worksheet.Columns(Columna + 3, Columna + 5).Width = 15;

            worksheet.Cell(Fila, ColumnaAux++).Value = Nombre;


            DateTime FechaIni = project.ProjectStart;
            DateTime FechaFin = project.ProjectFinish;


            // Rellenar las fechas que estén entre el inicio y el fin del proyecto
            for (DateTime i = FechaIni; i <= FechaFin; i = i.AddDays(1))
            {
                // One header cell per calendar day, both ends included; each holds a date that the
                // summary loops later read back with GetDateTime.
                worksheet.Cell(Fila, ColumnaAux++).Value = i;
            }

            int FilaCab = 2;
            // Last daily column; the per-row total formulas sum up to it.
            int ColumnaFinal = ColumnaAux - 1;
            IXLRange RangoFechas = worksheet.Range(FilaCab, 8, FilaCab, ColumnaFinal);
            RangoFechas.Style.Alignment.SetTextRotation(90);
            RangoFechas.Style.Font.SetFontSize(8);
            RangoFechas.Style.Alignment.SetShrinkToFit();
            RangoFechas.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);

            RangoFechas.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
            RangoFechas.Style.Font.FontColor = XLColor.White;

            RangoFechas.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            RangoFechas.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            worksheet.Columns(8, ColumnaFinal).Width = 2.5;

            #endregion

            // Maps each activity's GlobalId to its sheet row, so parent formulas can point at
            // child rows once all rows exist. Add throws on a repeated GlobalId.
            Dictionary<int, int> FilasDeTareas = new Dictionary<int, int>();
            // Latest control report date. It stays at DateTime.MinValue when there are no
            // controls, so every day then counts as after the snapshot.
            DateTime LastSnapshotDate = DateTime.MinValue;
            List<ActivityNode> ListaNodosParaSumar = new List<ActivityNode>();


            // Calcula la ultima fecha de reportes
            foreach (ControlRep Rep in project.Controls)
            {
                if (Rep.Date > LastSnapshotDate) LastSnapshotDate = Rep.Date;
            }

            // Blend factors that move each ARGB channel toward 255: 0.5 gives the summary-row
            // fill, 0.2 the fill for days after the last control.
            double factortono = 0.5;
            double factortonoclaro = 0.2;
            // Se rellenan variables y cantidades
            foreach (Activity ActAux in project.AllActivites)
            {
                FilaAux++;
                ColumnaAux = Columna;

                // Prefixes the id with the level text from BudgetReport.ComputeNodeLevel; the as
                // cast yields null for an Activity that is not an ActivityNode.
                worksheet.Cell(FilaAux, ColumnaAux++).Value = string.Concat(BudgetReport.ComputeNodeLevel(ActAux as ActivityNode), ActAux.Id);

                // Example: a channel of 100 becomes 100 + (int)(0.5 * 155) = 177 here, and 100 +
                // (int)(0.2 * 155) = 131 in the 0.2 version below; a channel of 255 stays 255.
                var alfa = ActAux.Color.A + (int)(factortono * (255 - ActAux.Color.A));
                var rojo = ActAux.Color.R + (int)(factortono * (255 - ActAux.Color.R));
                var verde = ActAux.Color.G + (int)(factortono * (255 - ActAux.Color.G));
                var azul = ActAux.Color.B + (int)(factortono * (255 - ActAux.Color.B));

                var alfaClaro = ActAux.Color.A + (int)(factortonoclaro * (255 - ActAux.Color.A));
                var rojoClaro = ActAux.Color.R + (int)(factortonoclaro * (255 - ActAux.Color.R));
                var verdeClaro = ActAux.Color.G + (int)(factortonoclaro * (255 - ActAux.Color.G));
                var azulClaro = ActAux.Color.B + (int)(factortonoclaro * (255 - ActAux.Color.B));

                var bgTonoPuntaFlecha = XLColor.FromArgb(alfa, rojo, verde, azul);
                var bgTonoTareaNoFlecha = XLColor.FromArgb(alfaClaro, rojoClaro, verdeClaro, azulClaro);
                // Fixed greys for days up to the last control: the lighter one on leaf rows, the
                // darker one on summary rows.
                var bgTonoTareaFinisLaborable = XLColor.FromArgb(240, 240, 240);
                var bgTonoTareaFinisLaborableSapObf = XLColor.FromArgb(200, 200, 200);

                // Leaf activities carry their own values; other activities become summary rows
                // whose formulas are added after this loop.
                if (ActAux.IsFinal)
                {                    
                    worksheet.Cell(FilaAux, ColumnaAux++).Value = ActAux.Duration;
                    worksheet.Cell(FilaAux, ColumnaAux++).Value = ActAux.Repeats;
                    worksheet.Cell(FilaAux, ColumnaAux++).Value = ActAux.StartDate;
                    // FinishDate works as exclusive, since the day loop below stops before it, so
                    // the sheet shows the day before it as the last day.
                    worksheet.Cell(FilaAux, ColumnaAux++).Value = ActAux.FinishDate.AddDays(-1);
                    // Offset in days from project start; column Columna+6+Gap is the activity's
                    // first day. Example: a start three days after ProjectStart writes to column
                    // 11.
                    int Gap = (int)(ActAux.StartDate.Subtract(project.ProjectStart).TotalDays);
                    // The left side's ColumnaAux++ is evaluated before the right side, so the
                    // formula lands in column 7 and sums from column 8, the first day, to
                    // ColumnaFinal.
                    worksheet.Cell(FilaAux, ColumnaAux++).FormulaA1 = "=SUM(" + worksheet.Cell(FilaAux, ColumnaAux).Address + ":" + worksheet.Cell(FilaAux, ColumnaFinal).Address + ")";

                    //Valor de presupuesto temporal en esa tarea, coloreado según la fecha del último control
                    Dictionary<DateTime, double> Valores = ComputeDaylyValues(ActAux, Caso);
                    // Walks every calendar day of the activity and colors it whether or not it has
                    // a value; Gap advances in step with the date.
                    for (DateTime i = ActAux.StartDate; i < ActAux.FinishDate; i = i.AddDays(1))
                    {
                        if (Valores.ContainsKey(i))
                        {
                            // Only positive amounts are written; zero days, such as marked or gap
                            // days, stay blank but still get a fill.
                            if (Valores[i] > 0)
                                worksheet.Cell(FilaAux, Columna + 6 + Gap).Value = Valores[i];
                        }
                        // Days after the last control date get the activity-tinted fill; days on
                        // or before it get grey.
                        if (i > LastSnapshotDate)
                        {
                            worksheet.Cell(FilaAux, Columna + 6 + Gap).Style.Fill.BackgroundColor = bgTonoTareaNoFlecha;
                        }
                        else
                        {
                            worksheet.Cell(FilaAux, Columna + 6 + Gap).Style.Fill.BackgroundColor = bgTonoTareaFinisLaborable;
                        }

                        Gap++;
                    }
                    FilasDeTareas.Add(ActAux.GlobalId, FilaAux);
                }
                else
                {
                    // Summary rows tint and bolden only the six fixed columns.
                    IXLRange RangoCabecera = worksheet.Range(FilaAux, Columna, FilaAux, Columna + 5);
                    RangoCabecera.Style.Fill.BackgroundColor = bgTonoPuntaFlecha;
                    RangoCabecera.Style.Font.Bold = true;

                    // Duration and sub-activity cells stay empty for summary rows.
                    worksheet.Cell(FilaAux, ColumnaAux++).Value = null;
                    worksheet.Cell(FilaAux, ColumnaAux++).Value = null;

                    worksheet.Cell(FilaAux, ColumnaAux++).Value = ActAux.StartDate;
                    worksheet.Cell(FilaAux, ColumnaAux++).Value = ActAux.FinishDate.AddDays(-1);
                    int Gap = (int)(ActAux.StartDate.Subtract(project.ProjectStart).TotalDays);
                    worksheet.Cell(FilaAux, ColumnaAux++).FormulaA1 = "=SUM(" + worksheet.Cell(FilaAux, ColumnaAux).Address + ":" + worksheet.Cell(FilaAux, ColumnaFinal).Address + ")";

                    // The same day walk as for leaf rows, but it only colors; the row's daily
                    // values come from the child-sum formulas written later.
                    DateTime? DiaSemana = (DateTime)ActAux.StartDate;

                    while (DiaSemana < ActAux.FinishDate)
                    {
                        if (DiaSemana > LastSnapshotDate)
                        {
                            worksheet.Cell(FilaAux, Columna + 6 + Gap).Style.Fill.BackgroundColor = bgTonoTareaNoFlecha;
                        }
                        else
                        {
                            worksheet.Cell(FilaAux, Columna + 6 + Gap).Style.Fill.BackgroundColor = bgTonoTareaFinisLaborableSapObf;
                        }
                        Gap++;
                        DiaSemana = DiaSemana.Value.AddDays(1);
                    }
                    FilasDeTareas.Add(ActAux.GlobalId, FilaAux);
                    // Summary nodes are collected in sheet order, so index 0 is the first summary
                    // row written.
                    ListaNodosParaSumar.Add(ActAux as ActivityNode);
                }
            }

            // Sumatorios (deben darse al final para tener las filas finales)
            for (int i = 0; i < ListaNodosParaSumar.Count; i++)
            {
                // These formulas are built only after the main loop, because a child's row is
                // known only once the child has been written.
                int FilaNodo = FilasDeTareas[ListaNodosParaSumar[i].GlobalId];
                String Filas = "";
                // Walks the node's children in list order and collects the rows of those that were
                // written to this sheet.
                for (LinkedListNode<ActivityNode> YoTarea = ListaNodosParaSumar[i].Childrens.First; YoTarea != null; YoTarea = YoTarea.Next)
                {
                    if (FilasDeTareas.ContainsKey(YoTarea.Value.GlobalId))
                    {
                        // Builds a list such as "#5,#6,#9"; each "#" is later replaced by a column
                        // letter, giving for example "H5,H6,H9".
                        Filas += "#" + FilasDeTareas[YoTarea.Value.GlobalId];
                        if (YoTarea.Next != null) Filas = Filas + ",";
                    }
                }
                // Covers columns 5 to ColumnaFinal-1 of the node's row: start, finish, total and
                // the daily columns.
                for (int j = 5; j < ColumnaFinal; j++)
                {
                    IXLCell Celda = worksheet.Cell(FilaNodo, j);
                    if (j == 5)
                    {
                        // Column 5 takes the earliest child start date, and column 6 below takes
                        // the latest child finish date.
                        Celda.FormulaA1 = "MIN(" + Filas.Replace("#", Celda.Address.ColumnLetter) + ")";
                    }
                    else if (j == 6)
                    {
                        Celda.FormulaA1 = "MAX(" + Filas.Replace("#", Celda.Address.ColumnLetter) + ")";
                    }
                    else if (j >= 8)
                    {
                        // A daily cell shows the children's sum only when it is positive and an
                        // empty string otherwise, so summary rows stay blank on zero days like
                        // leaf rows.
                        Celda.FormulaA1 = "IF(SUM(" + Filas.Replace("#", Celda.Address.ColumnLetter) + ")>0, SUM(" + Filas.Replace("#", Celda.Address.ColumnLetter) + "), \"\")";
                    }
                    else
                    {
                        // Reached only for column 7, where the children's totals are added.
                        Celda.FormulaA1 = "SUM(" + Filas.Replace("#", Celda.Address.ColumnLetter) + ")";
                    }

                }
            }

            // EXCEL: Cuadro resumen Sumas de costes mensuales a nivel total y anual
            ColumnaAux = Columna + 6;
            // Start column of the current month block; the daily columns begin at Columna+6, which
            // is column 8. Inside the loop, the row below the last activity gets a running total:
            // each cell adds row 3's value, when numeric, to the cell on its left.
            int ColumnaOri = ColumnaAux;
            // Label cell of the monthly totals row, two rows below the last activity row.
            IXLRange RangoSumMesesCab = worksheet.Range(FilaAux + 2, Columna, FilaAux + 2, Columna + 5);
            RangoSumMesesCab.Merge();
            RangoSumMesesCab.Value = Resources.Total_by_Month;
            RangoSumMesesCab.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            RangoSumMesesCab.Style.Font.FontColor = XLColor.White;
            RangoSumMesesCab.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            RangoSumMesesCab.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);


            //Celdas que componen el cuadro
            while (worksheet.Cell(FilaCab, ColumnaAux + 1).Value.ToString() != "")
            {
                //Fila para sumar acumulado y total
                worksheet.Cell(FilaAux + 1, ColumnaAux).FormulaR1C1 = "=IF(ISNUMBER(R3C" + ColumnaAux + "),R3C" + (ColumnaAux) + " + RC[-1], RC[-1])";

                // Compares each day with the next one. The loop stops when the next header cell is
                // empty, so the last day column is handled after the loop.
                DateTime A = worksheet.Cell(FilaCab, ColumnaAux).GetDateTime();
                DateTime B = worksheet.Cell(FilaCab, ColumnaAux + 1).GetDateTime();

                // Cambio mes en gantt a lvl gantt
                if (A.Month != B.Month)
                {
                    // A month change between A and B closes the block from ColumnaOri to A's
                    // column: the cells are merged, and their first cell sums row 3, the first
                    // activity row, over those days.
                    RangoSumMesesCab = worksheet.Range(FilaAux + 2, ColumnaOri, FilaAux + 2, ColumnaAux);//cuadro resumen abajo del todo de los costes (filas) por meses (columnas)
                    RangoSumMesesCab.Merge();
                    worksheet.Cell(FilaAux + 2, ColumnaOri).FormulaA1 = "SUM(" + worksheet.Cell(FilaCab + 1, ColumnaOri).Address + ":" + worksheet.Cell(FilaCab + 1, ColumnaAux).Address + ")";
                    RangoSumMesesCab.Style.NumberFormat.NumberFormatId = 40;
                    RangoSumMesesCab.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
                    RangoSumMesesCab.Style.Font.FontColor = XLColor.White;
                    RangoSumMesesCab.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    RangoSumMesesCab.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    worksheet.Range(FilaCab + 1, ColumnaAux, FilaAux, ColumnaAux).Style.Border.RightBorder = XLBorderStyleValues.Thin;

                    // Sheet-qualified relative reference made of the quoted sheet name, "!" and
                    // the cell address; the summary sheet uses it unchanged as a whole formula.
                    String ReferenciaMesYear = "'" + RangoSumMesesCab.FirstCell().WorksheetRow().Worksheet.Name + "'!" + RangoSumMesesCab.FirstCell().Address.ToStringRelative();
                    if (Caso == "Costs")
                    {
                        // Keyed by the last date of the month on the sheet. The summary sheet
                        // pairs costs and billing through these keys, so both Gantt sheets must
                        // produce the same dates.
                        ReferenciasCostesMes.Add(A, ReferenciaMesYear);
                    }
                    else
                    {
                        ReferenciasBillsMes.Add(A, ReferenciaMesYear);
                    }

                    // The next block starts on the first day of the new month.
                    ColumnaOri = ColumnaAux + 1;
                }
                // Línea vertical en la fecha del último control
                if (A == LastSnapshotDate)
                {
                    // Marks the last control date with a dashed right border over the activity
                    // rows.
                    worksheet.Range(FilaCab + 1, ColumnaAux, FilaAux, ColumnaAux).Style.Border.RightBorder = XLBorderStyleValues.MediumDashed;
                    worksheet.Range(FilaCab + 1, ColumnaAux, FilaAux, ColumnaAux).Style.Border.RightBorderColor = XLColor.FromHtml("#0000ff");
                }
                ColumnaAux = ColumnaAux + 1;
            }

            // Fuente gris en la zona de fechas
            IXLRange RangoCeldaInactivas = worksheet.Range(FilaCab + 1, Columna + 6, FilaAux, ColumnaAux);
            // Grey font over the whole daily area, from the first activity row to the last
            // activity row.
            RangoCeldaInactivas.Style.Font.FontColor = XLColor.LightGray;
            RangoCeldaInactivas.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Parte superior de caja sueprior con títulos                                
            RangoCeldaInactivas = worksheet.Range(FilaCab, Columna, FilaCab, Columna + 5);
            RangoCeldaInactivas.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            RangoCeldaInactivas.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            RangoCeldaInactivas.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            RangoCeldaInactivas.Style.Font.FontColor = XLColor.White;
            RangoCeldaInactivas.Style.Alignment.WrapText = true;

            //// Bordes de cada celda
            RangoCeldaInactivas = worksheet.Range(FilaCab, Columna, FilaAux, Columna + 5);
            RangoCeldaInactivas.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            RangoCeldaInactivas.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Borde superior nueva actividad: Física (con su bloque de mediciones) o lógica (con todo lo que hay debajo, a lo que aplica un resumen agregado)
            for (int FilaIt=1; FilaIt < ListaNodosParaSumar.Count; FilaIt++)
            {
                // Starting at index 1 skips the first summary node, so the light top border
                // appears above every later summary row.
                int FilaNodo = FilasDeTareas[ListaNodosParaSumar[FilaIt].GlobalId];
                RangoCeldaInactivas = worksheet.Range(FilaNodo, Columna + 6, FilaNodo, ColumnaAux);
                RangoCeldaInactivas.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                RangoCeldaInactivas.Style.Border.TopBorderColor = XLColor.LightGray;
            }

            // Fuente blanca en la fila de acumulados
            IXLRange LaborablesRallados = worksheet.Range(FilaAux + 1, 8, FilaAux + 1, ColumnaAux - 1);
            IXLRange Fechas = worksheet.Range(FilaCab, 8, FilaCab, ColumnaAux - 1);
            // White font hides the running-total row on the sheet.
            LaborablesRallados.Style.Font.FontColor = XLColor.White;

            // Sumatorio total de costes
            RangoSumMesesCab = worksheet.Range(FilaAux + 2, ColumnaOri, FilaAux + 2, ColumnaAux);
            // The last month has no following month change, so its block, from ColumnaOri to the
            // last day column, is closed here.
            RangoSumMesesCab.Merge();
            worksheet.Cell(FilaAux + 2, ColumnaOri).FormulaA1 = "SUM(" + worksheet.Cell(FilaCab + 1, ColumnaOri).Address + ":" + worksheet.Cell(FilaCab + 1, ColumnaAux).Address + ")";
            RangoSumMesesCab.Style.NumberFormat.NumberFormatId = 40;
            RangoSumMesesCab.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
            RangoSumMesesCab.Style.Font.FontColor = XLColor.White;
            RangoSumMesesCab.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            RangoSumMesesCab.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // ColumnaAux is the last day column here, so the final month's key is the last date on
            // the sheet, in line with the end-of-month keys above.
            DateTime B2 = worksheet.Cell(FilaCab, ColumnaAux).GetDateTime();
            String Ref2 = "'" + RangoSumMesesCab.FirstCell().WorksheetRow().Worksheet.Name + "'!" + RangoSumMesesCab.FirstCell().Address.ToStringRelative();
            if (Caso == "Costs")
            {
                ReferenciasCostesMes.Add(B2, Ref2);
            }
            else
            {
                ReferenciasBillsMes.Add(B2, Ref2);
            }

            // Cuadro resumen ANUAL

            ColumnaAux = Columna + 6;
            ColumnaOri = ColumnaAux;

            // The yearly row sits one row below the monthly row and uses the same block logic,
            // triggered by a change of year.
            RangoSumMesesCab = worksheet.Range(FilaAux + 3, Columna, FilaAux + 3, Columna + 5);
            RangoSumMesesCab.Merge();
            RangoSumMesesCab.Value = Resources.Total_by_Year;
            RangoSumMesesCab.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            RangoSumMesesCab.Style.Font.FontColor = XLColor.White;

            RangoSumMesesCab.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            RangoSumMesesCab.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            //Celdas que componen el cuadro
            while (worksheet.Cell(FilaCab, ColumnaAux + 1).Value.ToString() != "")
            {

                DateTime A = worksheet.Cell(FilaCab, ColumnaAux).GetDateTime();
                DateTime B = worksheet.Cell(FilaCab, ColumnaAux + 1).GetDateTime();
                // Example: moving from 31 December to 1 January closes the current year block.
                if (A.Year != B.Year)
                {
                    RangoSumMesesCab = worksheet.Range(FilaAux + 3, ColumnaOri, FilaAux + 3, ColumnaAux);
                    RangoSumMesesCab.Merge();
                    worksheet.Cell(FilaAux + 3, ColumnaOri).FormulaA1 = "SUM(" + worksheet.Cell(FilaCab + 1, ColumnaOri).Address + ":" + worksheet.Cell(FilaCab + 1, ColumnaAux).Address + ")";
                    RangoSumMesesCab.Style.NumberFormat.NumberFormatId = 40;
                    RangoSumMesesCab.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
                    RangoSumMesesCab.Style.Font.FontColor = XLColor.White;
                    RangoSumMesesCab.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
                    RangoSumMesesCab.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                    ColumnaOri = ColumnaAux + 1;
                }

                ColumnaAux = ColumnaAux + 1;
            }

            // Total Anual
            RangoSumMesesCab = worksheet.Range(FilaAux + 3, ColumnaOri, FilaAux + 3, ColumnaAux);
            RangoSumMesesCab.Merge();
            // Final year block, up to the last day column.
            worksheet.Cell(FilaAux + 3, ColumnaOri).FormulaA1 = "SUM(" + worksheet.Cell(FilaCab + 1, ColumnaOri).Address + ":" + worksheet.Cell(FilaCab + 1, ColumnaAux).Address + ")";
            RangoSumMesesCab.Style.NumberFormat.NumberFormatId = 40;
            RangoSumMesesCab.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
            RangoSumMesesCab.Style.Font.FontColor = XLColor.White;
            RangoSumMesesCab.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            RangoSumMesesCab.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Formato pagina modo horizontal
            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            worksheet.PageSetup.PrintAreas.Clear();
            // The print area runs to the last day column and three rows below the last activity,
            // which covers the monthly and yearly rows.
            worksheet.PageSetup.PrintAreas.Add(("B1:" + GetColumnLetter(ColumnaAux) + (FilaAux + 3).ToString()));
            worksheet.PageSetup.SetRowsToRepeatAtTop(2, 2);
            // Repeats the six fixed columns, B to G, on each printed page.
            worksheet.PageSetup.SetColumnsToRepeatAtLeft(2, 7);
            // Fits to one page tall and as many pages wide as needed.
            worksheet.PageSetup.FitToPages(10000, 1);
            String Encabezado = Resources.Project + ": " + project.Name + ": " + Resources.Temporal_Budget_Projection + ": " + Nombre;

            worksheet.PageSetup.Footer.Center.AddText(Encabezado.Substring(0, Math.Min(150, Encabezado.Length)));
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
            worksheet.PageSetup.Footer.Right.AddText(" / ");
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
            worksheet.SheetView.FreezeRows(2);
            worksheet.SheetView.FreezeColumns(2);
            worksheet.PageSetup.Margins.Left = 0.6;
            worksheet.PageSetup.Margins.Top = 1;
            worksheet.PageSetup.Margins.Right = 0.3;
            worksheet.PageSetup.Margins.Bottom = 0.4;
            worksheet.PageSetup.Margins.Footer = 0.3;
            worksheet.PageSetup.Margins.Header = 0.4;
        }

        /// <summary>
        /// Builds the summary sheet. It writes one row per key of ReferenciasCostesMes, with
        /// formulas linking to the monthly cost and billing totals of the Gantt sheets, a balance
        /// column and three rate inputs preset to zero. It adds NPV, IRR and MIRR formulas over the
        /// balances and a totals row. Both reference dictionaries must already be filled.
        /// </summary>
        public static void CrearHojaFinanciera(Proyect project, XLWorkbook workbook)
        {
            IXLWorksheet worksheet = workbook.Worksheets.Add(Resources.Summary);
            worksheet.ShowGridLines = false;

            int Columna, ColumnaAux, Fila, FilaAux;
            IXLRange Rango;

            Columna = 2;
            ColumnaAux = 2;
            Fila = 2;
            FilaAux = 2;
            // Columns: B month date, C budget, D billing, E balance, F discount rate, G inflation
            // rate, H reinvestment rate, I NPV, J IRR, K MIRR.
            worksheet.Cell(Fila, Columna).Value = Resources.Months;
            worksheet.Column(Columna).Style.NumberFormat.Format = "dd/mmm/yyyy";
            worksheet.Column(Columna).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Column(Columna++).Width = 15;
            worksheet.Cell(Fila, Columna).Value = Resources.Remaining_Budget;
            worksheet.Column(Columna).Style.NumberFormat.NumberFormatId = 40;
            worksheet.Column(Columna++).Width = 18;
            worksheet.Cell(Fila, Columna).Value = Resources.Remaining_Billing;
            worksheet.Column(Columna).Style.NumberFormat.NumberFormatId = 40;
            worksheet.Column(Columna++).Width = 18;
            worksheet.Cell(Fila, Columna).Value = Resources.Remaining_Balance;
            worksheet.Column(Columna).Style.NumberFormat.NumberFormatId = 40;
            worksheet.Column(Columna++).Width = 18;
            worksheet.Cell(Fila, Columna).Value = "Discount Rate(i)";
            worksheet.Column(Columna).Style.NumberFormat.Format = "0.00%";
            worksheet.Column(Columna).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Column(Columna++).Width = 15;
            worksheet.Cell(Fila, Columna).Value = "Inflation Rate (r)";
            worksheet.Column(Columna).Style.NumberFormat.Format = "0.00%";
            worksheet.Column(Columna).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Column(Columna++).Width = 15;
            worksheet.Cell(Fila, Columna).Value = "Reinvestment Rate (e)";
            worksheet.Column(Columna).Style.NumberFormat.Format = "0.00%";
            worksheet.Column(Columna).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Column(Columna++).Width = 15;
            worksheet.Cell(Fila, Columna).Value = "Net Present Value(NPV)";
            worksheet.Column(Columna).Style.NumberFormat.NumberFormatId = 40;
            worksheet.Column(Columna++).Width = 18;
            worksheet.Cell(Fila, Columna).Value = "Internal Rate of Return (IRR)";
            worksheet.Column(Columna).Style.NumberFormat.Format = "0.00%";
            worksheet.Column(Columna).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Column(Columna++).Width = 18;
            worksheet.Cell(Fila, Columna).Value = "Modified Internal Rate of Return (MIRR)";
            worksheet.Column(Columna).Style.NumberFormat.Format = "0.00%";
            worksheet.Column(Columna).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            worksheet.Column(Columna).Width = 18;

            // Rangos de la cabecera
            Rango = worksheet.Range(Fila, ColumnaAux, Fila, Columna);
            // The header range runs from column B to K, the last column set above.
            worksheet.Row(Fila).Height = 50;
            Rango.Style.Alignment.WrapText = true;
            Rango.Style.Fill.BackgroundColor = XLColor.FromHtml("#0099FF");
            Rango.Style.Font.FontColor = XLColor.White;
            Rango.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            Rango.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            Rango.Style.Alignment.WrapText = true;

            Fila++;

            // Rows follow the enumeration order of ReferenciasCostesMes; the NPV and IRR formulas
            // below treat that order as time order.
            foreach (KeyValuePair<DateTime, string> Par in ReferenciasCostesMes)
            {
                Columna = ColumnaAux;
                worksheet.Cell(Fila, Columna++).Value = Par.Key;
                // The stored reference becomes the whole formula, so this cell shows the Gantt
                // sheet's monthly cost total.
                worksheet.Cell(Fila, Columna++).FormulaA1 = Par.Value;
                // The indexer throws KeyNotFoundException if the billing pass produced no entry
                // for this date.
                worksheet.Cell(Fila, Columna++).FormulaA1 = ReferenciasBillsMes[Par.Key];
                // Balance is billing minus budget, column D minus column C.
                worksheet.Cell(Fila, Columna++).FormulaR1C1 = "RC[-1] - RC[-2]";
                // Discount, inflation and reinvestment rates start at zero as inputs; the formulas
                // below read them row by row.
                worksheet.Cell(Fila, Columna++).Value = 0;
                worksheet.Cell(Fila, Columna++).Value = 0;
                worksheet.Cell(Fila, Columna++).Value = 0;
                Fila++;
            }
            // Last month row. Example: 12 months fill rows 3 to 14, so this is 14.
            int UltimaFijaAnadida = (Fila - 1);

            // A second pass over the same rows, starting at the first data row, adds the financial
            // formulas to the right of the rates.
            Fila = 3;
            int CuentaXXX = 1;
            foreach (KeyValuePair<DateTime, string> Par in ReferenciasCostesMes)
            {
                Columna = ColumnaAux + 7;
                // The exponent is the month's position counted from 1, so row 3 uses power 1, row
                // 4 power 2 and so on.
                String Potencia = "POWER(1+RC[-3]," + CuentaXXX.ToString() + ")"; // Tasa Descuento
                String Potencia2 = "POWER(1+RC[-2]," + CuentaXXX.ToString() + ")"; // Tasa Inflacion

                worksheet.Cell(Fila, Columna++).FormulaR1C1 = "RC[-4]/(" + Potencia + "*" + Potencia2 + ")+R[1]C";
                // IRR over the balances from this row to the last month; IFERROR shows "nan" when
                // Excel finds no rate, for example when all balances have the same sign.
                worksheet.Cell(Fila, Columna++).FormulaR1C1 = "IFERROR(IRR(RC[-5]:R" + UltimaFijaAnadida + "C[-5]),\"nan\")";
                // MIRR over the same balances, with i + r + i*r (discount combined with inflation)
                // as the finance rate and e - r - e*r from columns H and G as the reinvestment
                // rate.
                worksheet.Cell(Fila, Columna++).FormulaR1C1 = "IFERROR(MIRR(RC[-6]:R" + UltimaFijaAnadida + "C[-6],RC[-5]+RC[-4]+RC[-5]*RC[-4],RC[-3]-RC[-4]-RC[-3]*RC[-4]),\"nan\")";

                Fila++;
                CuentaXXX++;
            }

            // FilaAux is 2, so this is the row right after the last month.
            int FilaSuma = UltimaFijaAnadida + FilaAux - 1;
            Columna = ColumnaAux + 1;
            // Sums budget, billing and balance from row 3 down to the row above.
            worksheet.Cell(FilaSuma, Columna++).FormulaR1C1 = "SUM(R" + (FilaAux + 1) + "C:R[-1]C)";
            worksheet.Cell(FilaSuma, Columna++).FormulaR1C1 = "SUM(R" + (FilaAux + 1) + "C:R[-1]C)";
            worksheet.Cell(FilaSuma, Columna++).FormulaR1C1 = "SUM(R" + (FilaAux + 1) + "C:R[-1]C)";
            // Borders the table from the header to the last month row, columns B to K.
            Rango = worksheet.Range(FilaAux, ColumnaAux, FilaSuma - 1, ColumnaAux + 9);
            Rango.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            Rango.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            Rango = worksheet.Range(FilaSuma, ColumnaAux + 1, FilaSuma, ColumnaAux + 3);
            Rango.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            Rango.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            Rango.Style.Font.Bold = true;

            // The header cells of the three rate columns, F to H, get their own fill, and their
            // data cells below get another, marking them as inputs.
            Rango = worksheet.Range(FilaAux, ColumnaAux + 4, FilaAux, ColumnaAux + 6);
            Rango.Style.Fill.BackgroundColor = XLColor.FromHtml("#33CC33");

            Rango = worksheet.Range(FilaAux + 1, ColumnaAux + 4, FilaSuma - 1, ColumnaAux + 6);
            Rango.Style.Fill.BackgroundColor = XLColor.LightYellow;

            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            worksheet.PageSetup.PrintAreas.Clear();
            worksheet.PageSetup.PrintAreas.Add(("B1:" + GetColumnLetter(ColumnaAux + 9) + FilaSuma));
            worksheet.PageSetup.SetRowsToRepeatAtTop(2, 2);
            worksheet.PageSetup.SetColumnsToRepeatAtLeft(2, 2);
            // The whole sheet fits onto one page.
            worksheet.PageSetup.FitToPages(1, 1);
            String Encabezado = Resources.Project + ": " + project.Name + ": " + Resources.Temporal_Budget_Projection + ": " + Resources.Summary;

            worksheet.PageSetup.Footer.Center.AddText(Encabezado.Substring(0, Math.Min(150, Encabezado.Length)));
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber);
            worksheet.PageSetup.Footer.Right.AddText(" / ");
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages);
            worksheet.SheetView.FreezeRows(2);
            worksheet.SheetView.FreezeColumns(2);
            worksheet.PageSetup.Margins.Left = 1;
            worksheet.PageSetup.Margins.Top = 1;
            worksheet.PageSetup.Margins.Right = 0.1;
            worksheet.PageSetup.Margins.Bottom = 0.4;
            worksheet.PageSetup.Margins.Footer = 0.3;
            worksheet.PageSetup.Margins.Header = 0.4;
        }

        /// <summary>
        /// Spreads an activity's pending amount over calendar days and returns a date-to-amount
        /// map; caso chooses between cost and billing. An activity with more than one repeat adds
        /// its sub-activities' days one after another. Any other activity spreads its pending
        /// quantity evenly, or along a learning curve for some resources, then moves the rounding
        /// difference onto the last day so the total equals TotalCost or TotalBilling.
        /// </summary>
        private static Dictionary<DateTime, Double> ComputeDaylyValues(Activity Act, String caso)
        {

            DateTime AuxStart;
            Dictionary<DateTime, Double> Valores = new Dictionary<DateTime, double>();

            // Sub-activity branch: each part's pending duration and quantity come from its
            // executed percentage and are spread evenly over its working days.
            if (Act.Repeats > 1)
            {
                foreach (Activity partida in Act.SubActivities)
                {
                    // Cálculos principales
                    int durationpending = (int)(Math.Ceiling(partida.Duration * ((100 - partida.Tpcexecuted) / 100)));
                    // Example: Duration 10 with Tpcexecuted 25 gives a pending duration of
                    // ceil(7.5) = 8 days, and a Quantity of 100 leaves 75 pending.
                    double qttypending2 = ((100 - partida.Tpcexecuted) / 100) * partida.Quantity;
                    // Amount per working day; in the example, 75 / 8 = 9.375.
                    double myValue = (1.0 / durationpending) * qttypending2;

                    // Comprobación de si ya está parcialmente iniciada y calculando adecuadamente la fecha de inicio
                    int executeddays = (int)Math.Floor(partida.RealExecutedDays);
                    // Skips the whole executed days; the day loop then runs from there up to
                    // real_duration.
                    AuxStart = partida.StartDate.AddDays(executeddays);

                    for (int j = executeddays; j < partida.real_duration; j++)
                    {
                        double Coste = 0.0;
                        // Marked days and days inside a continuous gap get zero, but still receive
                        // a date key.
                        if (!Act.IsMarked(AuxStart) && !Act.IsInContiniousGap(AuxStart))
                        {
                            List<int> idxnosqrd = null;

                            if (caso == "Billing")
                            {
                                // Billing uses the activity's billing price per unit of pending
                                // quantity; no resource takes part.
                                Coste = Act.Billingprice * myValue;
                            }
                            else // En caso de ser costes
                            {
                                // Computar recursos proporcionales o canalizadores llamados PORTANTES
                                for (int k = 0; k < Act.Resources.Count; k++)
                                {
                                    // Resources with "%" in the ID are kept for a second pass,
                                    // because their cost is a share of other resources.
                                    if (Act.Resources[k].Resource.ID.Contains("%"))
                                    {
                                        if (idxnosqrd == null) idxnosqrd = new List<int>();
                                        idxnosqrd.Add(k);
                                    }
                                    else
                                    {
                                        Coste += Act.Resources[k].UnitCost * myValue;
                                    }
                                }
                                // computamos los portantes con los datos anteriores
                                if (idxnosqrd != null)
                                {
                                    for (int k = 0; k < idxnosqrd.Count; k++)
                                    {
                                        // The criteria is the ID part before "%"; the share
                                        // applies to every resource of the activity whose ID
                                        // starts with it and has no "%".
                                        String criteria = Act.Resources[idxnosqrd[k]].Resource.ID.Substring(0, Act.Resources[idxnosqrd[k]].Resource.ID.IndexOf("%"));
                                        Double costeTemp = 0;
                                        foreach (ActivityResource Aspart in Act.Resources.Where(x => x.Resource.ID.StartsWith(criteria) && !x.Resource.ID.Contains("%")))
                                        {
                                            // Example: a "%" resource with Consuption 0.05, over
                                            // one sibling with CostByConsuption 20 and Consuption
                                            // 2 at a myValue of 3, adds 0.05 * 120 = 6.
                                            costeTemp += Aspart.Resource.CostByConsuption.Value * Aspart.Consuption * myValue;
                                        }
                                        Coste += Act.Resources[idxnosqrd[k]].Consuption * costeTemp;
                                    }
                                }
                            }
                        }
                        else
                        {
                            Coste = 0.0;
                        }
                        Valores.Add(AuxStart, Coste);
                        AuxStart = AuxStart.AddDays(1);
                    }
                }
            }
            else
            {
                // Cálculos principales
                int durationpending = (int)(Math.Ceiling(Act.real_duration - Act.RealExecutedDays));
                // Pending working days are the remaining calendar days from the executed point,
                // minus the gap days that CountGapsBetween finds between the whole executed days
                // and real_duration.
                durationpending -= Act.CountGapsBetween(
                    (int)Math.Floor(Act.RealExecutedDays),
                    Act.real_duration);

                // Dividing by 100.0 keeps the share fractional. Example: 40 percent executed of
                // 200 units leaves 120 pending.
                double qttypending2 = ((100 - Act.Tpcexecuted) / 100.0) * Act.Quantity;
                double myValue = (1.0 / durationpending) * qttypending2;

                // Comprobación de si ya está parcialmente iniciada y calculando adecuadamente la fecha de inicio
                AuxStart = Act.PreviewStartDate(Act.StartDate, Act.Duration - durationpending, false, 0, false);
                // Days from the planned start to the first pending day as given by
                // PreviewStartDate; both the day loop and the learning counter start there.
                int executeddays = (int)(AuxStart - Act.StartDate).TotalDays;

                //Datos para computar la evolucion de presupuesto REDUCTIVO CON EL APRENDIZAJE (assuming mass already exec)
                double QttyAlphaDeteriorationIni = Act.GetAlphaLearinig() * Act.Quantity / Act.Duration;
                // Learning curve: the cumulative amount after n working days is
                // QttyAlphaDeteriorationIni * n^ConsumptionLearningNeg, chosen so that n =
                // Duration gives Quantity. Example: alpha 0.5, Quantity 100 and Duration 10 give
                // an initial 5 and an exponent of (2 - 0.699) / 1 = 1.301, and 5 * 10^1.301 = 100.
                double ConsumptionLearningNeg = (Math.Log10(Act.Quantity) - Math.Log10(QttyAlphaDeteriorationIni)) / Math.Log10(Act.Duration);
                //Cálculo auxiliar, para hacer la suma en cada paso de montos de inversion
                int medida_en_el_numero_n_de_jornada = executeddays;

                // Iterates calendar days from the first pending day up to real_duration.
                for (int j = executeddays; j < Act.real_duration; j++)
                {
                    double Coste = 0.0;
                    if (!Act.IsMarked(AuxStart) && !Act.IsInContiniousGap(AuxStart))
                    {
                        List<int> idxnosqrd = null;

                        // Counts only working days, so the learning curve advances only on days
                        // that carry work.
                        medida_en_el_numero_n_de_jornada++;

                        if (caso == "Billing")
                        {
                            Coste = Act.Billingprice * myValue;
                        }
                        else // En caso de ser costes
                        {
                            // Computar recursos proporcionales o canalizadores llamados PORTANTES
                            for (int i = 0; i < Act.Resources.Count; i++)
                            {
                                //El recurso es apantallador de algo, lo dejamos para segunda pasada
                                if (Act.Resources[i].Resource.ID.Contains("%"))
                                {
                                    if (idxnosqrd == null) idxnosqrd = new List<int>();
                                    idxnosqrd.Add(i);
                                }
                                else
                                {
                                    //Computamos el recurso generico acumulando su coste a la actividad en curso
                                    if (Array.IndexOf(Variables.CapitulosLieneales, Act.Resources[i].Resource.Chapter) < 0
                                        && !Act.IsSubActivity && Act.GetAlphaLearinig() != 1)
                                    {
                                        //Simulacion APRENDIZAJE
                                        double myTempCost = QttyAlphaDeteriorationIni * (Math.Pow(medida_en_el_numero_n_de_jornada, ConsumptionLearningNeg) - (Math.Pow(medida_en_el_numero_n_de_jornada - 1, ConsumptionLearningNeg)));

                                        // Daily step of the curve between days n-1 and n; in the
                                        // example above, day 1 takes 5 * (1 - 0) = 5 units. This
                                        // path applies when the resource's chapter is not in
                                        // Variables.CapitulosLieneales, the activity is not a
                                        // sub-activity and the alpha differs from 1.
                                        Coste += Act.Resources[i].UnitCost * myTempCost;
                                    }
                                    else
                                    {
                                        // Otherwise the resource takes the even daily share.
                                        Coste += Act.Resources[i].UnitCost * myValue;
                                    }
                                }
                            }

                            //Una vez hemos recopilado todos los recursos generales, les computamos los "%" recogidos arriba
                            if (idxnosqrd != null)
                            {
                                for (int i = 0; i < idxnosqrd.Count; i++)
                                {
                                    string Irecurso = Act.Resources[idxnosqrd[i]].Resource.ID;
                                    // ID part before "%"; sibling resources whose IDs start with
                                    // it form the base that this resource's consumption
                                    // multiplies.
                                    String criteria = Irecurso.Substring(0, Irecurso.IndexOf("%"));

                                    //Buscamos los recursos hermanos en la misma actividad, multiplicando su coste por su consumo y acumulando
                                    Double costeTemp = 0;
                                    foreach (
                                        ActivityResource Aspart in
                                            Act.Resources.Where(x => x.Resource.ID.StartsWith(criteria) && !x.Resource.ID.Contains("%")))
                                    {
                                        // The base uses the even daily share myValue, not the
                                        // learning-curve amount.
                                        costeTemp += Aspart.Resource.CostByConsuption.Value * Aspart.Consuption * myValue;
                                    }
                                    Coste += Act.Resources[idxnosqrd[i]].Consuption * costeTemp;
                                }
                            }
                        }
                    }
                    else
                    {
                        Coste = 0.0;
                    }
                    // Adds to an existing entry when the date is already present.
                    if (Valores.ContainsKey(AuxStart))
                    {
                        Valores[AuxStart] = Valores[AuxStart] + Coste;
                    }
                    else
                    {
                        Valores.Add(AuxStart, Coste);
                    }
                    AuxStart = AuxStart.AddDays(1);
                }

                // Parche para descartar desfases de decimales en los ultimos dias de ejecución
                Double TotVal = 0;
                // Sums what was spread, so the remaining difference to the activity total can be
                // found.
                foreach (var item in Valores)
                {
                    TotVal = TotVal + item.Value;
                }
                if (caso == "Costs")
                {
                    if (TotVal != Act.TotalCost)
                    {
                        // The whole difference goes onto the last day the loop visited, since
                        // AuxStart has already moved one day past it. Example: days summing to
                        // 999.98 against a TotalCost of 1000 add 0.02 there. The indexer needs
                        // that day as a key, which holds whenever the loop ran at least once.
                        Valores[AuxStart.AddDays(-1)] = Valores[AuxStart.AddDays(-1)] + (Act.TotalCost - TotVal);
                    }
                }
                else
                {
                    if (TotVal != Act.TotalBilling)
                    {
                        Valores[AuxStart.AddDays(-1)] = Valores[AuxStart.AddDays(-1)] + (Act.TotalBilling - TotVal);
                    }
                }

            }

            return Valores;
        }

        /// <summary>
        /// Spreads the pending quantity of one resource in one activity over calendar days, or
        /// returns null when the activity is at or above 99.99 percent executed. It walks the
        /// working days and computes each day's full planned amount, optionally along a learning
        /// curve. Executed days are zeroed, and the day where execution stopped gets the remainder
        /// that makes the pending total come out right. Any difference left at the end is spread
        /// evenly over the non-zero days.
        /// </summary>
        private static Dictionary<DateTime, double> CalculaRecurso(Smart.Objetos.Resource res, Activity act)
        {

            if (act.Tpcexecuted >= 99.99) return null;
            Dictionary<DateTime, double> valores = new Dictionary<DateTime, double>();
            DateTime fechaini;
            int duracion;
            double cant, valor;
            double Alpha = 1;
            double durationalpha = 1;
            // The learning curve is allowed only for resources whose chapter is not in
            // Variables.CapitulosLieneales.
            Boolean AlphaBool = (Array.IndexOf(Variables.CapitulosLieneales, res.Chapter) < 0);

            // Factor from GetResourceConsuption that scales every quantity below.
            double myValue = act.GetResourceConsuption(res);

            if (act.Repeats == 1)
            {
                fechaini = act.StartDate;
                duracion = act.Duration;
                // Calendar days to walk; marked and gap days are skipped without advancing the
                // working-day counter j.
                int timelapse = act.TimeLapse;
                double EXD = act.RealExecutedDays;
                Alpha = act.GetAlphaLearinig();
                if (Alpha < 1)
                {
                    // Example: alpha 0.5 with a duration of 10 gives Alpha 0.05 and durationalpha
                    // 1.301, so Alpha * 10^1.301 = 1 and the day factors over days 1 to 10 add up
                    // to 1.
                    Alpha = Alpha / (double)duracion;
                    durationalpha = -Math.Log10(Alpha) / Math.Log10(duracion);
                }
                else
                {
                    Alpha = 1;
                }
                // cant accumulates the full planned amount up to and including day j, whether
                // executed or not.
                cant = 0;
                int j = 1;
                for (int i = 0; i < timelapse; i++)
                {
                    if (!act.IsMarked(fechaini) && !act.IsInContiniousGap(fechaini))
                    {
                        valor = act.Quantity * myValue / duracion;
                        // Learning version: the even amount times the duration times the curve
                        // step for day j, so the days still add up to Quantity * myValue.
                        if (AlphaBool && Alpha < 1 && duracion > 1) valor = valor * (Alpha * (Math.Pow(j, durationalpha) - Math.Pow(j - 1, durationalpha))) * duracion;
                        cant = cant + valor;
                        // Whole executed days get zero, and the day at ceil(EXD), handled by the
                        // next line, gets the pending amount minus what is planned after it.
                        // Example: Quantity 100, myValue 1, 10 days, EXD 3.4 and QttyPending 65
                        // give 0 on days 1 to 3, 65 - (100 - 40) = 5 on day 4 and 10 on each of
                        // days 5 to 10. When EXD is whole, floor equals ceil and that day is
                        // zeroed.
                        if (j <= Math.Floor(EXD)) valor = 0;
                        else if (j == (int)Math.Ceiling(EXD)) valor = (double)act.QttyPending * myValue - (act.Quantity * myValue - cant);
                        // Adds to an existing date, so several activity-days on one date combine.
                        if (valores.ContainsKey(fechaini)) { valores[fechaini] = valores[fechaini] + valor; } else { valores.Add(fechaini, valor); }
                        j++;
                    }
                    fechaini = fechaini.AddDays(1);
                }
            }
            else
            {
                // Each sub-activity below 99.99 percent adds its own days, without a learning
                // curve; amounts from several parts on the same date are added together.
                foreach (Activity actpart in act.SubActivities)
                {
                    cant = 0;
                    if (!(actpart.Tpcexecuted >= 99.99))
                    {
                        fechaini = actpart.StartDate;
                        duracion = actpart.Duration;
                        int timelapse = actpart.real_duration;
                        int j = 1;
                        // Executed days come from the sub-activity's percentage here, not from
                        // RealExecutedDays.
                        double EXD = actpart.Duration * actpart.Tpcexecuted / 100;
                        for (int i = 0; i < timelapse; i++)
                        {
                            // Working days are checked against the parent activity's calendar, not
                            // the sub-activity's.
                            if (!act.IsMarked(fechaini) && !act.IsInContiniousGap(fechaini))
                            {
                                valor = (double)actpart.Quantity * myValue / duracion;
                                cant = cant + valor;
                                if (j <= Math.Floor(EXD)) valor = 0;
                                else if (j == (int)Math.Ceiling(EXD)) valor = (double)actpart.QttyPending * myValue - (actpart.Quantity * myValue - cant);
                                if (valores.ContainsKey(fechaini)) { valores[fechaini] = valores[fechaini] + valor; } else { valores.Add(fechaini, valor); }
                                j++;
                            }
                            fechaini = fechaini.AddDays(1);
                        }
                    }
                }
            }
            //Reajuste de valores para que no se desajusten con el total en los ultimos decimales
            double total = valores.Sum(x => x.Value);
            // The comparison is exact, so any floating-point residue triggers the spreading below.
            if (total != (double)act.QttyPending * myValue)
            {
                // Spreads the difference evenly over the days with a non-zero amount. Example: a
                // shortfall of 0.03 over three such days adds 0.01 to each.
                double difdiv = (((double)act.QttyPending * myValue - total) / valores.Count(x => x.Value != 0));
                // Iterates over a copy of the keys, so the dictionary itself is not being
                // enumerated while its values change.
                foreach (var str in new List<DateTime>(valores.Keys))
                {
                    if (valores[str] != 0) valores[str] = valores[str] + difdiv;
                }
            }
            return valores;
        }

        /// <summary>
        /// Turns a 1-based column number into its spreadsheet letters; numbers below 1 give an
        /// empty string.
        /// </summary>
        public static string GetColumnLetter(int column)
        {
            if (column < 1)
            {
                return string.Empty;
            }
            // Bijective base 26: the recursion builds the leading letters and the remainder gives
            // the last letter. Example: 28 gives GetColumnLetter(1) = "A" plus 'B', so "AB", and
            // 26 gives "Z".
            return GetColumnLetter((column - 1) / 26) + (char)(65 + (column - 1) % 26);
        }
    }
}
