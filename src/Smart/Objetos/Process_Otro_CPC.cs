using System;
using System.Collections.Generic;
using System.Data;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;

namespace Smart.Objetos
{
    public class Process_Otro_CPC
    {

        public static CPCLoadResult Procesar_CPC(string arhivo)
        {

            Dictionary<string, Resource> Resources = new Dictionary<string, Resource>();
            List<ActivityNode> Activities = new List<ActivityNode>();
            Dictionary<string, ActivityNode> ActivitiesHash = new Dictionary<string, ActivityNode>();
            ActivityNode act, Proy;
            // The workbook stays open through all three passes and is disposed at the end.
            ClosedXML.Excel.XLWorkbook wb = new ClosedXML.Excel.XLWorkbook(arhivo);

            Resource res;

            // Resources above the first roman-numeral row get chapter "0".
            string Chapter = "0";

            string ID;
            string Name;
            double Cost;



            string hoja = "ESTRUCTURA";



            int fila = 6;
            do
            {
                ID = wb.Worksheet(hoja).Cell(fila, 3).GetString();
                Name = wb.Worksheet(hoja).Cell(fila, 4).GetString();
                // A cell GetDouble cannot read as a number counts as cost 0, which keeps the row
                // out of the resources.
                try
                {
                    Cost = wb.Worksheet(hoja).Cell(fila, 8).GetDouble();
                }
                catch
                {
                    Cost = 0;
                }

                // The first row with a given id wins; later rows with the same id, and rows with
                // cost 0, create nothing.
                if (ID.Trim() != "" && !Resources.ContainsKey(ID) && Cost != 0)
                {
                    res = new Resource()
                        {
                            ID = ID,
                            Name = Name,
                            Unit = wb.Worksheet(hoja).Cell(fila, 6).GetString(),
                            CostByConsuption = Cost,
                            MaximunAvalability = 1,
                            WorkByDay = Variables.JornadaRecursos
                        };
                    res.Chapter = Chapter;

                    if (!Resources.ContainsKey(res.ID))
                    {
                        Resources.Add(res.ID, res);
                    }
                }
                else
                {
                    if (Cost == 0)
                    {
                        if (ID.Trim() == "I" || ID.Trim() == "II" || ID.Trim() == "III" || ID.Trim() == "IV" || ID.Trim() == "V")
                        {
                            //Identificar y asignar el capitulo de los recursos
                            if (ID.Trim() == "I")
                            {
                                Chapter = "2";

                            }
                            else if (ID.Trim() == "II")
                            {
                                Chapter = "3";

                            }
                            else if (ID.Trim() == "III")
                            {
                                Chapter = "1";
                            }
                            else if (ID.Trim() == "IV")
                            {
                                Chapter = "4";
                            }
                            else if (ID.Trim() == "V")
                            {
                                Chapter = "5";
                            }
                        }
                    }
                }



                fila++;
            } while (fila <= 3710);

            string NameCap = "CPC";

            // Root of the activity tree; its TempId "CPC" is also the fallback parent in the
            // second pass.
            Proy = new ActivityNode()
            {
                TempId = NameCap,
                Name = "CPCClass",
                Unit = "",
                Description = "CPCClass by Lanravio Project"
            };

            Activities.Add(Proy);
            ActivitiesHash.Add(Proy.TempId, Proy);


            //+++ Condiciones para cambiar el padre de las actividades

            fila = 5;
            string chapterID;
            string ActID;
            // fila is increased before it is read, so starting from 5 the rows visited are 6 to
            // 3610.
            while (true)
            {

                fila++;
                if (fila > 3610)
                {
                    break;
                }

                chapterID = wb.Worksheet(hoja).Cell(fila, 3).GetString().Trim();
                // Blank cells, roman-numeral markers and ids without a dot are not activities.
                if (chapterID.Trim() == "")
                {
                    continue;
                }
                else if (chapterID == "I" || chapterID == "II" || chapterID == "III" || chapterID == "IV" || chapterID == "V")
                {
                    continue;
                }
                else if (!chapterID.Contains("."))
                {
                    continue;
                }

                // The parent key is taken before the ".0" trim. Example: "3.0" gives parent "3"
                // and id "3"; "3" is not known yet, so it falls back to the root and becomes a top
                // chapter. Then "3.1" lands under "3" and "3.1.2" under "3.1". A row that comes
                // before its parent also falls to the root.
                NameCap = chapterID.Substring(0, chapterID.LastIndexOf("."));

                if (chapterID.EndsWith(".0"))
                {
                    chapterID = chapterID.Substring(0, chapterID.LastIndexOf("."));
                }

                string actName = wb.Worksheet(hoja).Cell(fila, 4).GetString();
                string actUnit = wb.Worksheet(hoja).Cell(fila, 5).GetString();

                act = new ActivityNode()
                {
                    TempId = chapterID,
                    Name = actName,
                    Unit = actUnit,
                    Description = "No description"
                };

                if (!ActivitiesHash.ContainsKey(NameCap))
                {
                    NameCap = "CPC";
                }
                if (ActivitiesHash.ContainsKey(NameCap))
                {
                    Proy = ActivitiesHash[NameCap];
                }
                else
                {
                    Proy = Activities[0];
                    MessageBox.Show(chapterID + " Not Chapter found for Activity in: " + hoja + ":row " + fila.ToString(), Lanravio.Properties.Resources.Error);
                }

                // A repeated id is not registered again, yet the new node is still added as a
                // child of the parent.
                if (!ActivitiesHash.ContainsKey(chapterID))
                {
                    Activities.Add(act);
                    ActivitiesHash.Add(act.TempId, act);
                }
                Proy.AddChildren(act);
            }

            //hasta actividad numero 3610

            fila = 5;
            // ActID carries the latest activity id down to the resource rows that follow it;
            // ItemID holds the current resource id.
            ActID = "";
            string ItemID = "";
            double quantity;
            while (true)
            {
                fila++;
                if (fila > 3610)
                {
                    break;
                }

                string cellContent = wb.Worksheet(hoja).Cell(fila, 3).GetString().Trim();
                //Los dos primeros if de esta condicion sirven para evitar datos que no se necesitan
                if (cellContent.Trim() == "")
                {
                    continue;
                }
                else if (cellContent == "I" || cellContent == "II" || cellContent == "III" || cellContent == "IV" || cellContent == "V")
                {
                    continue;
                }

                // Dotted cells switch the current activity, trimmed of ".0" as in the second pass
                // so the ids match; any other cell is a resource id.
                if (cellContent.Contains("."))
                {
                    ActID = cellContent;
                    if (ActID.EndsWith(".0"))
                    {
                        ActID = ActID.Substring(0, ActID.LastIndexOf("."));
                    }
                }
                else if (cellContent.Trim() != "")
                {
                    ItemID = cellContent;
                    try
                    {
                        // An unreadable quantity counts as 0 and still creates or updates the
                        // assignment.
                        quantity = wb.Worksheet(hoja).Cell(fila, 7).GetDouble();
                    }
                    catch
                    {
                        quantity = 0;
                    }

                    // Both must exist; a resource left out in the first pass, or a resource row
                    // before any activity while ActID is still empty, gets an error message box
                    // instead.
                    if (Resources.ContainsKey(ItemID) && ActivitiesHash.ContainsKey(ActID))
                    {
                        bool iterado = false;
                        int numRes = -1;
                        //SI el recurso ya existia en la actividad toca sumarle y no crear uno nuevo
                        var act_find = Activities.Find(x => x.TempId == ActID).Resources;
                        for (int i = 0; i < act_find.Count; i++)
                        {
                            if (act_find[i].Resource.ID == ItemID)
                            {
                                iterado = true;
                                numRes = i;
                                break;
                            }
                        }
                        // A resource met twice under one activity adds to the existing assignment
                        // instead of making a second one; quantities 2 and 3.5 give 5.5.
                        if (!iterado)
                        {
                            Activities.Find(x => x.TempId == ActID).AddResource(Resources[ItemID], quantity, false);
                        }
                        else
                        {
                            Activities.Find(x => x.TempId == ActID).Resources[numRes].Consuption += quantity;
                        }

                    }
                    else
                    {
                        MessageBox.Show(ItemID + ": Not Resource found for Activity; " + ActID + " in: " + hoja + ":" + fila.ToString(), Lanravio.Properties.Resources.Error);
                    }

                }


            }


            wb.Dispose();

            return new CPCLoadResult
            {
                Activities = Activities,
                Resources = Resources
            };
        }

    }
}
