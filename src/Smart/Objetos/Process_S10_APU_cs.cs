/*
 * Reads a cost-analysis sheet from the first worksheet of an Excel file with ClosedXML and turns
 * it into activity nodes with their resources. It finds the first "Partida" label in column 2,
 * then for each block reads the activity code and name, a yield value on the next row, and
 * resource rows grouped under section headings that set the resource chapter. Resources are shared
 * across activities by code, so the first row seen for a code sets its unit, name and cost. Null
 * is returned when no label appears in rows 11 to 20.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace Smart.Objetos
{
    public class Process_S10APU
    {
        public static S10APULoadResult Procesar_S10APU(string arhivo)
        {
            // Resources keyed by code; a repeated code reuses the same Resource object.
            Dictionary<string, Resource> resources = new Dictionary<string, Resource>();
            List<ActivityNode> Activiies = new List<ActivityNode>();
            Dictionary<string, ActivityNode> dicActivities = new Dictionary<string, ActivityNode>();
            ActivityNode activityNode;
            Resource resource = new Resource();

            XLWorkbook wb = new XLWorkbook(arhivo);
            int i = 0;
            int j = 11;
            // i counts rows scanned since the last section heading or resource row; reaching 10
            // ends the scan.
            int TotalBlankRow = 10;
            string res_cap = "";
            string res_cod = "";
            string res_uni;
            string res_nom = "";
            double res_cost = 0;

            // Looks for the first "Partida" label in column 2 of rows 11 to 20.
            for (; i < TotalBlankRow; i++)
            {
                if (wb.Worksheet(1).Cell(j, 2).GetString().Trim() == "Partida")
                    break;

                j++;
            }

            if (i == TotalBlankRow)
            {
                wb.Dispose();
                return null;
            }

            while (i < TotalBlankRow)
            {
                // j is on a "Partida" row here, and its column 4 holds the activity code.
                string kod = wb.Worksheet(1).Cell(j, 4).GetString().Trim();

                activityNode = new ActivityNode { TempId = kod };

                if (!dicActivities.ContainsKey(kod))
                {
                    dicActivities.Add(kod, activityNode);
                    Activiies.Add(activityNode);
                }

                activityNode.Name = wb.Worksheet(1).Cell(j, 7).GetString().Trim();
                j++;
                double? res_Per;
                // The row after the code holds the yield in column 7; a non-numeric cell leaves it
                // null.
                wb.Worksheet(1).Cell(j, 7).TryGetValue(out res_Per);
                activityNode.Rendimiento = res_Per;
                j++;

                while (true)
                {
                    while (i < TotalBlankRow)
                    {
                        res_cod = wb.Worksheet(1).Cell(j, 2).GetString().Trim();
                        string res_TL = wb.Worksheet(1).Cell(j, 4).GetString();
                        // Column-header rows inside a block are skipped without counting toward
                        // the blank limit.
                        if (res_cod == "Código" || res_cod == "Rendimiento")
                        {
                            j++;
                            continue;
                        }

                        if (res_cod == "Partida")
                        {
                            break;
                        }
                        else if (res_cod == "" && res_TL != "")
                        {
                            // A row with no code but text in column 4 is a section heading. It
                            // resets the counter and sets the chapter for the resources that
                            // follow.
                            i = 0;
                            // Known headings map to chapters 1, 2 and 3; any other heading gives
                            // 10.
                            switch (res_TL)
                            {
                                case "Mano de Obra":
                                    res_cap = "1";
                                    break;
                                case "Equipos":
                                    res_cap = "2";
                                    break;
                                case "Materiales":
                                    res_cap = "3";
                                    break;
                                default:
                                    res_cap = "10";
                                    break;
                            }

                            j++;
                            i++;
                            continue;
                        }

                        res_nom = wb.Worksheet(1).Cell(j, 4).GetString();
                        // Removes tabs and line breaks from inside the name.
                        res_nom = System.Text.RegularExpressions.Regex.Replace(res_nom, @"\t|\r|\n", "");
                        res_uni = wb.Worksheet(1).Cell(j, 11).GetString();
                        // A non-numeric cost cell gives 0.
                        wb.Worksheet(1).Cell(j, 14).TryGetValue(out res_cost);
                        // Only rows with a code, name and unit become resources and reset the
                        // counter; any other row just counts toward the limit.
                        if (res_cod != "" && res_nom != "" && res_uni != "")
                        {
                            i = 0;
                            res_cod = wb.Worksheet(1).Cell(j, 2).GetString();
                            // Column 13 holds the quantity the activity uses; GetDouble throws if
                            // the cell is not numeric.
                            double n = wb.Worksheet(1).Cell(j, 13).GetDouble();
                            string cap = res_cap;

                            // A unit containing '%' marks a percentage resource. The quantity
                            // becomes a fraction (5 becomes 0.05), the chapter is "0", and the
                            // units "%mo" and "%mt" get fixed codes ending in '%'.
                            // BaseLineActivity prices such codes against the resources that share
                            // the prefix before '%'.
                            if (res_uni.Contains("%"))
                            {
                                n /= 100;
                                cap = "0";
                                if (res_uni == "%mo")
                                    res_cod = "01%";
                                if (res_uni == "%mt")
                                    res_cod = "02%";
                            }

                            // Reuses an existing resource with this code, if there is one.
                            resource = resources.FirstOrDefault(x => x.Value.ID == res_cod).Value;
                            if (resource == null)
                            {
                                // Chapters listed in Variables.CapitulosJornadaTipo get
                                // Variables.JornadaRecursos as work per day; all others get 1.
                                double? jornada = ((Array.IndexOf(Variables.CapitulosJornadaTipo, cap) >= 0) ? Variables.JornadaRecursos : 1);
                                resource = new Resource { ID = res_cod, Unit = res_uni, Name = res_nom, Chapter = cap, WorkByDay = jornada, CostByConsuption = res_cost, MaximunAvalability = 1 };
                                resources.Add(res_cod, resource);
                            }

                            activityNode.AddResource(resource, n, false);
                        }

                        j++;
                        i++;
                    }

                    //Ultima vuelta para salir del bucle
                    if (i == TotalBlankRow || res_cod == "Partida")
                    {
                        // Leaves the block loop either at the limit, which also ends the outer
                        // loop, or at the next "Partida" row, whose code the outer loop reads
                        // next.
                        break;
                    }
                }
            }

            wb.Dispose();

            return new S10APULoadResult { Activities = Activiies, Resources = resources };
        }

    }

    public class S10APULoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
    }
}
