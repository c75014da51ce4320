/*
 * Builds a tree of activity nodes with their resources from three named worksheets of an Excel
 * workbook read with ClosedXML. Resources are read first and keyed by code, so the activity sheet
 * can look them up. The budget sheet then builds chapter nodes under a fixed root, linking each
 * one to the parent found by dropping the last segment of its code. The activity sheet adds leaf
 * nodes, creating any not yet seen under the longest matching code prefix, and attaches their
 * resource rows. Missing parents or resources are reported in a message box, and nodes without a
 * parent go under the root.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ClosedXML.Excel;
using Lanravio.Properties;

namespace Smart.Objetos
{
    /// <summary>
    /// Imports the Talrilio workbook: resources from "ITEMS (ARTICULOS)", the chapter tree from
    /// "PPTO (ITEMS)", and activity resources from "ACTIVIDADES (APU)".
    /// </summary>
    public class Talrilio
    {
        public static TalrilioLoadResult Procesar_Talrilio(string arhivo)
        {
            // Resources keyed by the code in column 1 of the resource sheet.
            System.Collections.Generic.Dictionary<string, Resource> resources = new Dictionary<string, Resource>();

            List<ActivityNode> Activiies = new List<ActivityNode>();
            Dictionary<string, ActivityNode> dicActivities = new Dictionary<string, ActivityNode>();

            ActivityNode nuevoPadre, nuevoAPU;

            XLWorkbook wb = new XLWorkbook(arhivo);

            string hojaActual;
            string kod;
            Resource nuevoResource;
            // Chapter applied to resources until the next heading row changes it; rows before any
            // heading get "0".
            string R_cap = "0";


            ////primera hojya recursos 2
            hojaActual = "ITEMS (ARTICULOS)";

            string pName, dName;
            pName = "";
            dName = "";
            double pCost;

            // Row 1 is skipped, and reading stops at the first row where both code and name are
            // blank.
            int i = 2;

            while (true)
            {
                pName = wb.Worksheet(hojaActual).Cell(i, 1).GetString();
                dName = wb.Worksheet(hojaActual).Cell(i, 2).GetString();
                if (pName.Trim() == "" && dName.Trim() == "")
                {
                    break;
                }

                // A repeated code keeps the resource from its first row, and the later row is
                // ignored.
                if (pName.Trim() != "" && !resources.ContainsKey(pName))
                {
                    try
                    {
                        pCost = wb.Worksheet(hojaActual).Cell(i, 4).GetDouble();
                        // Base cost in column 4 is raised by the rates in columns 5, 6 and 8 in
                        // turn, e.g. 100 × 1.1 × 1.05 × 1.2 = 138.6. A blank or non-numeric rate
                        // adds nothing; an unreadable base cost makes the cost 0.
                        pCost = pCost * (1 + (wb.Worksheet(hojaActual).Cell(i, 5).TryGetValue(out double rate5) ? rate5 : 0));
                        pCost = pCost * (1 + (wb.Worksheet(hojaActual).Cell(i, 6).TryGetValue(out double rate6) ? rate6 : 0));
                        pCost = pCost * (1 + (wb.Worksheet(hojaActual).Cell(i, 8).TryGetValue(out double rate8) ? rate8 : 0));
                    }
                    catch
                    {
                        pCost = 0;
                    }

                    nuevoResource = new Resource();
                    nuevoResource.ID = pName;
                    nuevoResource.Name = dName;
                    nuevoResource.Unit = wb.Worksheet(hojaActual).Cell(i, 3).GetString();
                    nuevoResource.CostByConsuption = pCost;
                    nuevoResource.MaximunAvalability = 1;
                    nuevoResource.WorkByDay = Variables.JornadaRecursos;

                    nuevoResource.Chapter = R_cap;
                    resources.Add(nuevoResource.ID, nuevoResource);
                }
                else if (pName.Trim() == "")
                {
                    // A row with a name but no code is a heading that sets the chapter: known
                    // headings map to 1 to 6, and any other heading maps to 7.
                    kod = dName;
                    if (kod == "DISCIPLINAS")
                        R_cap = "1";
                    else if (kod == "HERRAMIENTAS")
                        R_cap = "2";
                    else if (kod == "MATERIALES")
                        R_cap = "3";
                    else if (kod == "PRODUCTOS")
                        R_cap = "4";
                    else if (kod == "SERVICIOS")
                        R_cap = "5";
                    else if (kod == "PERSONAL")
                        R_cap = "6";
                    else
                        R_cap = "7";
                }

                i++;
            }

            hojaActual = "PPTO (ITEMS)";

            string sName, sUnit;

            // The root node stays at index 0 of the list and is the fallback parent for both later
            // sheets.
            string LastParent = "Talrilio";
            nuevoPadre = new ActivityNode();
            nuevoPadre.TempId = LastParent;
            nuevoPadre.Name = "TalrilioClass";
            nuevoPadre.Unit = "";
            nuevoPadre.Description = "TalrilioClass by Lanravio Project";

            Activiies.Add(nuevoPadre);
            dicActivities.Add(nuevoPadre.TempId, nuevoPadre);

            // Budget rows start at row 34 and end at the first row whose code is empty after
            // all-zero segments are removed.
            i = 34;
            do
            {
                pName = wb.Worksheet(hojaActual).Cell(i, 1).GetString();
                // Drops segments made only of zeros, so "01-02-00" becomes "01-02". An empty
                // segment from a double dash is dropped too.
                List<string> Partes = new List<string>(pName.Split('-'));
                for (int j = Partes.Count - 1; j >= 0; j--)
                {
                    if (Partes[j].Replace("0", "") == "")
                    {
                        Partes.RemoveAt(j);
                    }
                }
                pName = "";
                for (int j = 0; j <= Partes.Count - 1; j++)
                {
                    pName += Partes[j];
                    if (j < Partes.Count - 1)
                        pName += "-";
                }

                sName = wb.Worksheet(hojaActual).Cell(i, 2).GetString();
                sUnit = wb.Worksheet(hojaActual).Cell(i, 3).GetString();

                // The node is built before the end check; on the blank row it is discarded.
                nuevoPadre = new ActivityNode();
                nuevoPadre.TempId = pName;
                nuevoPadre.Name = sName;
                nuevoPadre.Unit = sUnit;
                nuevoPadre.Description = "No description";


                if(pName=="")
                    break;

                LastParent = "";
                // The parent code is every segment but the last, keeping only segments shorter
                // than four characters: "01-02-0003" gives "01-02". A single-segment code gets the
                // root.
                for (int j = 0; j <= Partes.Count - 2; j++)
                {
                    if (Partes[j].Length < 4 && j < Partes.Count - 1)
                        LastParent += Partes[j] + "-";
                }
                if (LastParent != "")
                    LastParent = LastParent.Substring(0, LastParent.Length - 1);
                else
                    LastParent = "Talrilio";

                // Parents must appear above their children in the sheet, since only nodes already
                // read can be found.
                if(dicActivities.ContainsKey(LastParent))
                    nuevoAPU = dicActivities[LastParent];
                else
                {
                    nuevoAPU = Activiies[0];
                    System.Windows.MessageBox.Show(pName + " Not Chapter found for Activity in: " + hojaActual + ":row " + i.ToString(), Resources.Error);
                }

                if (!dicActivities.ContainsKey(pName))
                {
                    Activiies.Add(nuevoPadre);
                    dicActivities.Add(nuevoPadre.TempId, nuevoPadre);
                }

                nuevoAPU.AddChildren(nuevoPadre);

                i++;
            } while (pName!="");

            hojaActual = "ACTIVIDADES (APU)";
            // Scanning starts at row 3, because i is incremented before each read.
            i = 2;

            // Counts blank code cells since the last activity row. More than 100 of them in a row
            // ends the sheet.
            int TempBlanks = 0;

            while (true)
            {
                i++;

                pName = wb.Worksheet(hojaActual).Cell(i, 1).GetString();
                if (TempBlanks > 100)
                    break;
                if (pName.Trim() == "")
                {
                    TempBlanks++;
                    continue;
                }

                sUnit = wb.Worksheet(hojaActual).Cell(i, 3).GetString();
                // sName here holds the activity's own name from column 2.
                sName = wb.Worksheet(hojaActual).Cell(i, 2).GetString();
                // A row with a code but neither a unit nor a name ends the sheet.
                if (sUnit.Trim() == "" && sName.Trim() == "")
                {
                    break;
                }

                // An activity already created from the budget sheet is only marked final and keeps
                // its place in the tree.
                if (dicActivities.ContainsKey(pName))
                {
                    nuevoAPU = dicActivities[pName];
                    nuevoAPU.IsFinal = true;
                }
                else
                {
                    sName = wb.Worksheet(hojaActual).Cell(i, 2).GetString();
                    nuevoAPU = new ActivityNode();
                    nuevoAPU.TempId = pName;
                    nuevoAPU.Name = sName;
                    nuevoAPU.Unit = sUnit;
                    nuevoAPU.Description = "No description";
                    nuevoAPU.IsFinal = true;

                    // The parent search tries the full code, then drops one trailing segment at a
                    // time: for "01-02-003" it tries "01-02-003", then "01-02", then "01". Unlike
                    // the budget sheet, segments are neither filtered by length nor stripped of
                    // zeros.
                    List<string> ParentList = new List<string>(pName.Split('-'));

                    int lessGETP = ParentList.Count;
                    nuevoPadre = null;
                    do
                    {
                        string ParentName = "";
                        for (int j = 0; j < lessGETP; j++)
                        {
                            ParentName += ParentList[j] + "-";
                        }
                        ParentName = ParentName.Substring(0, ParentName.Length - 1);

                        if (dicActivities.ContainsKey(ParentName))
                        {
                            nuevoPadre = dicActivities[ParentName];
                            break;
                        }

                        lessGETP--;

                    } while (lessGETP > 0);

                
                    Activiies.Add(nuevoAPU);
                    dicActivities.Add(nuevoAPU.TempId, nuevoAPU);

                    
                    // When no prefix matches, the activity goes under the root and a message is
                    // shown.
                    if (nuevoPadre == null)
                    {
                        nuevoPadre = Activiies[0];
                        System.Windows.MessageBox.Show(pName + " Not Chapter found for Activity in: " + hojaActual + ":row " + i.ToString() +"\nActivity added to main root." , Resources.Error);
                    }

                    nuevoPadre.AddChildren(nuevoAPU);
                    
                }



                //resources!!
                while (true)
                {
                    // Every pass resets the blank counter, including the pass that ends the block,
                    // so blanks are counted again from zero after each activity.
                    TempBlanks = 0;
                    i++;
                    // Resource rows follow the activity row until column 5 or column 1 is empty.
                    string R_P = wb.Worksheet(hojaActual).Cell(i, 5).GetString();
                    if (R_P.Trim() == "")
                        break;

                    pName = wb.Worksheet(hojaActual).Cell(i, 1).GetString();
                    if (pName == "")
                    {
                        break;
                    }

                    //resource...
                    double n, l;
                    // An unreadable quantity or rate cell counts as 0.
                    try
                    {
                        n = wb.Worksheet(hojaActual).Cell(i, 4).GetDouble();
                    }
                    catch
                    {
                        n = 0;
                    }
                    try
                    {
                        l = wb.Worksheet(hojaActual).Cell(i, 5).GetDouble();
                    }
                    catch
                    {
                        l = 0;
                    }

                    if (resources.ContainsKey(pName))
                    {
                        // The quantity is raised by the rate in column 5, e.g. 2 with rate 0.1
                        // gives 2.2.
                        nuevoAPU.AddResource(resources[pName], n * (1 + l), false);
                    }
                    else
                        System.Windows.MessageBox.Show(pName + ": Not Resource found for Activity; " + nuevoAPU.TempId + " in: " + hojaActual + ":" + i.ToString(), Resources.Error);
                }

                // Steps back to the row that ended the block, so the outer loop's increment reads
                // it as the next activity row.
                i--;
            }


            wb.Dispose();

            return new TalrilioLoadResult { Activities = Activiies, Resources = resources };
        }

    }

    public class TalrilioLoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
    }
}
