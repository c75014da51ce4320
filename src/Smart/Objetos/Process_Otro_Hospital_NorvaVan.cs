/*
 * Imports activities from worksheet "Hoja1", one per row from row 2 until an empty id in column 2
 * or past row 750, with name in column 3, level in column 4, unit in column 5 and consumption in
 * column 6. Each row hangs under the latest row one level up, tracked by a level-to-id map seeded
 * with the root at level 0. Every activity gets a quantity assignment of length 1 in its unit, and
 * a non-empty consumption becomes an assignment of the single "COP" resource, whose cost per unit
 * is 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Smart.Objetos
{
    public class Process_Otro_Hospital_NorvaVan
    {
        public static HNorvaVanLoadResult Procesar_HNorvaVan(string arhivo)
        {

            Dictionary<string, Resource> Resources = new Dictionary<string, Resource>();
            List<ActivityNode> Activities = new List<ActivityNode>();
            Dictionary<string, ActivityNode> ActivitiesHash = new Dictionary<string, ActivityNode>();
            ActivityNode act, Proy;
            ClosedXML.Excel.XLWorkbook wb = new ClosedXML.Excel.XLWorkbook(arhivo);
            string hoja = "Hoja1";


            Resource res = new Resource();

            int fila = 2;

            //Proyecto
            string borderKey = "HNorvaVanClass";

            Proy = new ActivityNode()
            {
                TempId = borderKey,
                Name = "Sistema de Clasificación " + "HNorvaVanClass",
                Unit = "",
                Description = "HNorvaVanClass by Lanravio Project"
            };

            Activities.Add(Proy);
            ActivitiesHash.Add(Proy.TempId, Proy);

            //ADD Resources & Default Resources:

            res = new Resource()
            {
                ID = "COP",
                Name = "Colombian Pesos",
                Unit = "COP",
                CostByConsuption = 1,
                MaximunAvalability = null,
                WorkByDay = null,
                Chapter = "0"
            };
            Resources.Add(res.ID, res);


            int LevelActual = 0;

            // Holds the id last read at each level; deeper entries stay in place and are
            // overwritten when those levels come up again.
            Dictionary<int, string> structure = new Dictionary<int, string>()
                {
                    { LevelActual , Proy.TempId}
                };

            while (fila <= 750)
            {

                try
                {
                    string id = wb.Worksheet(hoja).Cell(fila, 2).Value.ToString();

                    if (id == "")
                    {
                        break;
                    }

                    string NameCap;
                    string name = wb.Worksheet(hoja).Cell(fila, 3).Value.ToString().Trim();
                    // First letter upper case, the rest lower: "MURO DE CARGA" becomes "Muro de
                    // carga". An empty name makes Substring throw.
                    NameCap = name.Substring(0, 1).ToUpper() + name.Substring(1, name.Length - 1).ToLower();

                    string unit = wb.Worksheet(hoja).Cell(fila, 5).Value.ToString();

                    // The level comes from the first worksheet by position, not by the name in
                    // hoja; text that is not an integer makes int.Parse throw.
                    LevelActual = int.Parse(wb.Worksheet(1).Cell(fila, 4).Value.ToString());

                    if (structure.ContainsKey(LevelActual))
                    {
                        structure[LevelActual] = id;

                    }
                    else
                    {
                        structure.Add(LevelActual, id);
                    }


                    // Trace: rows at levels 1 A, 2 A1, 2 A2, 1 B put A and B under the root and
                    // A1, A2 under A. A level with no entry one below it, such as 0, makes the
                    // indexer throw; FirstOrDefault takes the first node with that id.
                    ActivityNode Padre = Activities.FirstOrDefault(x => x.TempId == structure[LevelActual - 1]);

                    // Every level takes the same path.
                    switch (LevelActual)
                    {
                        case 1:
                        case 2:
                        case 3:
                        case 4:
                        case 5:
                        case 6:
                        default:
                            act = new ActivityNode()
                            {
                                TempId = id,
                                Name = NameCap,
                                Unit = unit
                            };
                            double quantity = 1;
                            // The imported quantity is fixed at length 1 with one repeat, whatever
                            // the row holds.
                            act.Quantities.Add(new PropertyItemAssignment()
                            {
                                ItemRepeats = 1,
                                Length = quantity,
                                Width = 0,
                                Wide = 0,
                                Name = "Imported From from Excel",
                                IsImportedQuantity = true,
                                Units = unit
                            });

                            // A repeated id shows a warning and is not registered, but the new
                            // node is still added under its parent.
                            if (!ActivitiesHash.ContainsKey(id))
                            {
                                Activities.Add(act);
                                ActivitiesHash.Add(act.TempId, act);
                            }
                            else
                            {
                                System.Windows.MessageBox.Show("The item " + act.Id + " is duplicated", "Error Importing", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                            }

                            Padre.AddChildren(act);
                            break;
                    }



                    //Resources

                    string consume = wb.Worksheet(hoja).Cell(fila, 6).Value.ToString();
                    // double.Parse uses the current culture and throws on text that is not a
                    // number; an empty cell adds no resource.
                    double consumption = consume != "" ? double.Parse(consume.ToString()) : 0;

                    if (consume != "")
                    {
                        ActivityResource actRes = new ActivityResource(Resources["COP"], consumption);
                        act.Resources.Add(actRes);
                    }


                    fila++;
                }
                catch (Exception ex)
                {
                    throw ex;
                }



            }

            wb.Dispose();

            return new HNorvaVanLoadResult
            {
                Activities = Activities,
                Resources = Resources
            };
        }

    }
}
