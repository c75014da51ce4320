using ClosedXML.Excel;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Smart.Reports
{
    /// <summary>
    /// Writes a sheet with one row per chosen activity: data in columns B to G, then one narrow
    /// column per day from column H onward.
    /// </summary>
    public sealed class GanttReport
    {
        #region Methods

        public static void CreateGanttReport(Proyect project, String filePath, List<Activity> listact, DateTime? dateFrom, DateTime? dateTo)
        {
            // Utilizamos la libreria ClosedXML para crear reportes en Excel
            XLWorkbook Workbook = new XLWorkbook();

            // Replaces characters that are not allowed in sheet names.
            IXLWorksheet worksheet = Workbook.Worksheets.Add(project.Name.Replace("[", "_").
                                                                          Replace("]", "_").
                                                                          Replace("*", "_").
                                                                          Replace("/", "_").
                                                                          Replace("\\", "_").
                                                                          Replace("?", "_").
                                                                          Replace("?", "_").
                                                                          Replace(":", "_").Substring(0, Math.Min(31, project.Name.Length)));

            string formula;

            // Definicion de Colores para diagrama Gantt
            XLColor color_node, color_gantt;
            int A, R, G, B; // Colores

            // Desplazamiento en días desde el inicio del diagrama
            int delta;

            worksheet.ShowGridLines = false;

            // Inicializacion de filas y columnas del Excel inicial
            int row = 2;
            int column = 2;

            // Inicializacion de fila y columna para Gantt
            int row_gantt = row;
            int column_gantt = column;

            // Definición de los encabezados del reporte de datos
            worksheet.Cell(row, column++).Value = "Id";
            worksheet.Cell(row, column++).Value = Lanravio.Properties.Resources.Duration;
            worksheet.Cell(row, column++).Value = "# Sub-Act";
            worksheet.Cell(row, column++).Value = Lanravio.Properties.Resources.Start_Date;
            worksheet.Cell(row, column++).Value = Lanravio.Properties.Resources.Finish_Date;
            // Column 7 holds the responsible person. Number format 40 is applied to the whole
            // column.
            worksheet.Column(column).Style.NumberFormat.NumberFormatId = 40;
            worksheet.Cell(row, column++).Value = Lanravio.Properties.Resources.Responsible;

            // Se separan aquí los encabezados de los datos de dias de GAnnt
            DateTime Gantt_Ini = dateFrom == null ? project.ProjectStart : dateFrom.Value;      // Fecha de Inicio Diagrama
            // The date range is half-open, [Gantt_Ini, Gantt_Fin), so the finish day itself gets
            // no column.
            DateTime Gantt_Fin = dateTo == null ? project.ProjectFinish : dateTo.Value;      // Fecha de Final Diagrama

            // Dibuja las marcas de la actividad en los días comprendidos dentro del diagrama
            void DrawMark(Activity activity)
            {
                // delta is the day offset from the first day column. It advances only for dates
                // inside the range, so marks start at column + delta, where column is 8 after the
                // data cells are written. Each mark is written one cell further right in the next
                // loop pass.
                for (DateTime date = activity.StartDate; date < activity.FinishDate; date = date.AddDays(1))
                {
                    if (date >= Gantt_Ini && date < Gantt_Fin)
                    {
                        // In a final activity, marked dates are skipped but still take a column,
                        // which leaves a visible gap.
                        if (!(activity.IsMarked(date) && activity.IsFinal))
                        {
                            worksheet.Cell(row, column + delta).Value = activity.IsFinal ? "▄▄" : "██";
                            worksheet.Cell(row, column + delta).Style.Font.FontColor = color_gantt;
                            worksheet.Cell(row, column + delta).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                        }
                        delta++;
                    }
                }
                // Writes a blank cell after the last mark.
                worksheet.Cell(row, column + delta).Value = " ";
            }

            // The header cells hold text dates in "dd / MM / yy" form. The month-border loop
            // further down reads these cells back as dates.
            for (DateTime d = Gantt_Ini; d < Gantt_Fin; d = d.AddDays(1))
            {
                worksheet.Cell(row, column).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
                worksheet.Cell(row, column++).Value = d.ToString("dd / MM / yy");
            }

            #region Separadores

            // Column 8 (H) is the first day column, because the six data columns start at B.
            int lastColumn = column - 1;
            // Estos daros separan días de actividades y el encabezado
            IXLRange range = worksheet.Range(row, 8, row, lastColumn);
            range.Style.Alignment.SetTextRotation(90);                          // Hacerlo de forma VERTICAL
            range.Style.Font.SetFontSize(8);                                    // Pequeña Fuente Teselas
            range.Style.Alignment.SetShrinkToFit();                             // Centrar
            range.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            range.Style.Fill.BackgroundColor = XLColor.FromHtml("#0066ff");
            range.Style.Font.FontColor = XLColor.White;
            range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;       // Bordear
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Escribir encabezado de fecha en (ROW)
            worksheet.Columns(6, lastColumn).Width = 2.5;
            #endregion

            // Inicio escritura de nodos y actividades
            double r1 = 0.5;    // r1 = 50% Color más oscuro para resumen de Nodo
            double r2 = 0.2;    // r2 = 20% Color más claro para diagrama de Gantt

            Dictionary<int, int> rows = new Dictionary<int, int>();
            List<ActivityNode> nodes = new List<ActivityNode>();

            // Recorre todos los nodos para escribir resumen e inicar
            for (int i = 0; i < project.AllActivites.Count; i++)
            {
                Activity node = project.AllActivites[i];

                if (listact.Contains(node))
                {
                    // Inicio de escritura para el nodo seleccionado
                    column = 2;
                    worksheet.Cell(++row, column++).Value = BudgetReport.ComputeNodeLevel(node as ActivityNode) + node.Id;

                    // Hallar aquí los colores para escritura de fondo, Guardar Color de Nodo (más oscuro + r1 más claro)
                    A = node.Color.A + (int)(r1 * (255 - node.Color.A));
                    // Lightens each channel toward 255 by r1. Example: R=100 with r1=0.5 gives
                    // 100+(int)(0.5*155)=177.
                    R = node.Color.R + (int)(r1 * (255 - node.Color.R));
                    G = node.Color.G + (int)(r1 * (255 - node.Color.G));
                    B = node.Color.B + (int)(r1 * (255 - node.Color.B));
                    color_node = XLColor.FromArgb(A, R, G, B);

                    // Guardar color para la escritura del rango de Gantt comprendido entre la fecha Inicial y Final de la Sub-Actividad
                    A = node.Color.A + (int)(r2 * (255 - node.Color.A));
                    R = node.Color.R + (int)(r2 * (255 - node.Color.R));
                    G = node.Color.G + (int)(r2 * (255 - node.Color.G));
                    B = node.Color.B + (int)(r2 * (255 - node.Color.B));
                    color_gantt = XLColor.FromArgb(A, R, G, B);

                    // Escritura del resumen de actividades y nodos
                    worksheet.Cell(row, column++).Value = node.Duration;
                    worksheet.Cell(row, column++).Value = node.Repeats;
                    worksheet.Cell(row, column++).Value = node.StartDate;
                    // FinishDate is exclusive, so the last day shown is the day before it.
                    worksheet.Cell(row, column++).Value = node.FinishDate.AddDays(-1);
                    worksheet.Cell(row, column++).Value = node.Responsible;

                    // Add throws if the same GlobalId appears twice among the selected activities.
                    rows.Add(node.GlobalId, row);

                    // Escritura de mariquitas en Fechas de las actividades
                    delta = (int)(node.StartDate - Gantt_Ini).TotalDays;
                    // delta is clamped at 0 for activities that start before the range, so
                    // DrawMark draws only their days inside it.
                    if (delta < 0) delta = 0;

                    if (node.IsFinal)
                    {
                        if (node.Repeats == 1)
                        {
                            DrawMark(node);
                        }
                        else
                        {
                            // A repeated final activity draws each sub-activity separately, each
                            // offset from the start of the range.
                            foreach (Activity act in node.SubActivities)
                            {
                                delta = (int)(act.StartDate - Gantt_Ini).TotalDays;
                                if (delta >= 0)
                                    DrawMark(act);
                            }
                        }
                    }
                    else
                    {
                        // Escritura de nodo, Formato solo para nodos con más de uan actividad
                        IXLRange node_range = worksheet.Range(row, 2, row, 7);
                        node_range.Style.Fill.BackgroundColor = color_node;
                        node_range.Style.Font.Bold = true;

                        DrawMark(node);

                        // nodes keeps the rows of summary nodes so separator borders can be drawn
                        // across the chart later.
                        nodes.Add(node as ActivityNode);
                    }
                }

            }

            /// Formatear ancho de las columnas introducida de datos de Actividades y Nodos
            worksheet.Column(1).Width = 3;
            worksheet.Column(2).Width = 15;
            worksheet.Column(3).Width = 10;
            worksheet.Column(4).Width = 10;
            worksheet.Columns(5, 7).Width = 13;
            worksheet.Row(1).Height = 10;
            worksheet.Row(2).Height = 50;
            worksheet.Range("A2:G2").SetAutoFilter();
            // Preparando un rango dentro de la inforamción a ser autofiltrada en los encabezados
            IXLRange range1 = worksheet.Range(2, 2, 2, 7);
            range1.Style.Alignment.SetVertical(XLAlignmentVerticalValues.Center);
            range1.Style.Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center);
            range1.Style.Fill.BackgroundColor = XLColor.FromHtml("#006600");
            range1.Style.Font.FontColor = XLColor.White;
            // Escribir en el rango general de datos, bordes
            IXLRange range2 = worksheet.Range(2, 2, row, 7);
            range2.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            range2.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            DateTime init, finish;

            // Reconocer los meses para añadir bordes en la continuacón de todas las teselas de cada una de las semanas de cada uno de los meses
            while (worksheet.Cell(row_gantt, column + 1).Value.ToString() != "")
            {
                init = worksheet.Cell(row_gantt, column).GetDateTime();
                finish = worksheet.Cell(row_gantt, column + 1).GetDateTime();
                if (init.Month != finish.Month)
                {
                    // Bordes en los lados dentro del grafico complete
                    worksheet.Range(row_gantt + 1, column, row, column).Style.Border.RightBorder = XLBorderStyleValues.Thin;
                }
                column++;
            }

            // Bordes en los lados dentro del grafico complete
            worksheet.Range(row_gantt + 1, column_gantt + 6, row, column).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

            // Recorre el arreglo de nodos
            for (int n = 1; n < nodes.Count; n++)
            {
                // Obtiene el número de fila del nodo
                int nrow = rows[nodes[n].GlobalId];

                // Escribe los bordes de separación de los nodos del reporte de Gantt
                IXLRange node_range = worksheet.Range(nrow, column_gantt + 6, nrow, column);
                node_range.Style.Border.TopBorder = XLBorderStyleValues.Thin;
                node_range.Style.Border.TopBorderColor = XLColor.LightGray;
            }

            // Configurando impresión del archivo en Excel
            worksheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            worksheet.PageSetup.PrintAreas.Clear();
            // The print area runs 3 rows past the last data row.
            worksheet.PageSetup.PrintAreas.Add("B1:" + GetColumnLetter(column) + (row + 3));
            worksheet.PageSetup.SetRowsToRepeatAtTop(2, 2);
            worksheet.PageSetup.SetColumnsToRepeatAtLeft(2, 7);
            // Fits the chart to one page high. The 10000 acts as an effectively unlimited page
            // count across.
            worksheet.PageSetup.FitToPages(10000, 1);
            formula = Lanravio.Properties.Resources.Project + ": " + project.Name;
            worksheet.PageSetup.Footer.Center.AddText(formula.Substring(0, Math.Min(150, formula.Length)));
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.PageNumber, XLHFOccurrence.AllPages);
            worksheet.PageSetup.Footer.Right.AddText(" / ", XLHFOccurrence.AllPages);
            worksheet.PageSetup.Footer.Right.AddText(XLHFPredefinedText.NumberOfPages, XLHFOccurrence.AllPages);

            // Inmovilizar Filas y Columnas que se desean prseveradas
            worksheet.SheetView.FreezeRows(2);
            worksheet.SheetView.FreezeColumns(2);

            // Configurar márgenes internos de la hoja de cálculo
            worksheet.PageSetup.Margins.Left = 0.6;
            worksheet.PageSetup.Margins.Top = 1.0;
            worksheet.PageSetup.Margins.Right = 0.3;
            worksheet.PageSetup.Margins.Bottom = 0.4;
            worksheet.PageSetup.Margins.Footer = 0.3;
            worksheet.PageSetup.Margins.Header = 0.4;


            // Intenta guardar el archivo de Excel en el folder de reportes
            try
            {
                Workbook.SaveAs(filePath);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 1-based column number to letters, in base 26 with no zero digit. Example: 28 becomes
        /// (27/26=1 -&gt; "A") + 'A'+27%26 -&gt; "AB". Zero or less gives "".
        /// </summary>
        public static string GetColumnLetter(int column)
        {
            if (column < 1)
                return string.Empty;

            return GetColumnLetter((column - 1) / 26) + (char)('A' + (column - 1) % 26);
        }

        #endregion

        public GanttReport()
        {
        }
    }
}
