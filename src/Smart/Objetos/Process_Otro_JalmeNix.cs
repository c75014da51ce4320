/*
 * Imports activities from the first worksheet of a workbook, reading id, name and unit from
 * columns 9, 10 and 11, from row 3 down to the first empty id. Each activity is placed under the
 * activity whose id is its own id up to the last dot, or under the root when the id has no dot.
 * Rows must come after their parents; an unknown parent puts the row under the root and shows an
 * error box. The result has no resources.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;

namespace Smart.Objetos
{
    public class Process_Otro_JalmeNix
    {

        public static JalmeNixLoadResult Procesar_JalmeNix(string arhivo)
        {

            List<ActivityNode> Activities = new List<ActivityNode>();
            Dictionary<string, ActivityNode> ActivitiesHash = new Dictionary<string, ActivityNode>();
            ActivityNode act, Proy;
            ClosedXML.Excel.XLWorkbook wb = new ClosedXML.Excel.XLWorkbook(arhivo);

            string id;


            //Proyecto
            string borderKey = "JALMENIXClass";

            Proy = new ActivityNode()
            {
                TempId = borderKey,
                Name = "TalrilioClass",
                Unit = "",
                Description = "TalrilioClass by Lanravio Project"
            };

            Activities.Add(Proy);
            ActivitiesHash.Add(Proy.TempId, Proy);

            // The sheet is chosen by position, then looked up again by name on every cell read.
            string Hoja_Actual = wb.Worksheet(1).Name;
            int filaTemp = 3;
            int columnTemp = 9;
            do
            {
                id = wb.Worksheet(Hoja_Actual).Cell(filaTemp, columnTemp).GetString();
                if (id == "" || id == null)
                {
                    break;
                }
                else
                {
                    string name = wb.Worksheet(Hoja_Actual).Cell(filaTemp, (columnTemp + 1)).GetString();
                    string unit = wb.Worksheet(Hoja_Actual).Cell(filaTemp, (columnTemp + 2)).GetString();
                    act = new ActivityNode()
                    {
                        TempId = id,
                        Name = name,
                        Unit = unit,
                        Description = "No description"
                    };

                    // Example: "2.3.1" looks for parent "2.3", while "2" goes under the root
                    // "JALMENIXClass".
                    borderKey = "";
                    if (id.Contains("."))
                    {
                        borderKey = id.Substring(0, id.LastIndexOf("."));
                    }
                    else
                    {
                        borderKey = "JALMENIXClass";
                    }
                    if (ActivitiesHash.ContainsKey(borderKey))
                    {
                        Proy = ActivitiesHash[borderKey];
                    }
                    else
                    {
                        // Activities[0] is the root added before the loop.
                        Proy = Activities[0];
                        MessageBox.Show(id + " Not Chapter found for Activity in: " + Hoja_Actual + ": row " + filaTemp.ToString(), Lanravio.Properties.Resources.Error);
                    }
                    // A repeated id is not registered again, though the new node is still attached
                    // to the parent.
                    if (!ActivitiesHash.ContainsKey(id))
                    {
                        Activities.Add(act);
                        ActivitiesHash.Add(act.TempId, act);
                    }

                    Proy.AddChildren(act);
                }

                filaTemp++;
            } while (id != "");
            wb.Dispose();

            return new JalmeNixLoadResult
            {
                Activities = Activities,
                Resources = null
            };
        }

    }
}
