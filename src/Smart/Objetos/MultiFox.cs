/*
 * Builds activity trees and shared resources for import from two sources: a spreadsheet read row
 * by row, and a remote bridge queried level by level. Both produce a flat list holding each
 * chapter node followed by its activities, each chapter linked to its activities through
 * AddChildren. Resources are deduplicated by code in a dictionary, so repeated rows attach the
 * same Resource object to several activities, and resource type codes map to chapter numbers 1 to
 * 7. Each activity quantity is stored both as Quantity and as an imported PropertyItemAssignment.
 */
using ClosedXML.Excel;
using Lanravio.Dialogos;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml;

namespace Smart.Objetos
{
    public class MultiFox
    {
        /// <summary>
        /// Expects rows sorted so each chapter's rows, and within them each activity's rows, are
        /// contiguous: a chapter runs while column 26 keeps its name and an activity while column
        /// 19 keeps its name, one resource per row. Reading starts at row 2.
        /// </summary>
        public static MultiFoxLoadResult Procesar_MultiFox(string arhivo)
        {
            Dictionary<string, Resource> resources = new Dictionary<string, Resource>();
            List<ActivityNode> Result = new List<ActivityNode>();
            Dictionary<string, ActivityNode> Activities = new Dictionary<string, ActivityNode>();
            ActivityNode activity;

            ActivityNode Chapter;
            XLWorkbook Archivo_excel = new XLWorkbook(arhivo);

            int Fila = 2;
            Resource recurso;
            int i = 1;
            while (Archivo_excel.Worksheet(1).Cell(Fila, 6).GetString() != "")//columna F
            {

                // Chapter ids are numbered in reading order with three digits, e.g. the first
                // chapter gets "Cap 001".
                Chapter = new ActivityNode() { TempId = "Cap " + String.Format("{0:000}", i), Name = Archivo_excel.Worksheet(1).Cell(Fila, 26).GetString() };
                Result.Add(Chapter);
                Activities.Add(Chapter.TempId, Chapter);
                string ChapterName = Chapter.Name;
                i++;
                while (Archivo_excel.Worksheet(1).Cell(Fila, 26).GetString() == ChapterName)//columna capitulo
                {
                    activity = new ActivityNode()
                    {
                        TempId = Archivo_excel.Worksheet(1).Cell(Fila, 7).GetString(),
                        Name = Archivo_excel.Worksheet(1).Cell(Fila, 19).GetString(),
                        Unit = Archivo_excel.Worksheet(1).Cell(Fila, 20).GetString(),
                        Description = "No description",
                        Quantity = Archivo_excel.Worksheet(1).Cell(Fila, 45).GetDouble()
                    };

                    // Column 45 supplies both the activity quantity and its imported quantity
                    // entry.
                    activity.Quantities.Add(new PropertyItemAssignment() { DoubleValue = Archivo_excel.Worksheet(1).Cell(Fila, 45).GetDouble(), IsImportedQuantity = true, Units = "Quantity" });


                    string oldID = activity.TempId;
                    int j = 0;
                    // Repeated activity codes get a counter suffix that accumulates: if "A1" and
                    // "A1(1)" are taken, the loop yields "A1(1)(2)".
                    if (Activities.ContainsKey(oldID))
                    {
                        while (Activities.ContainsKey(oldID))
                        {
                            oldID = oldID + "(" + (++j).ToString() + ")";
                        }
                        activity.TempId = oldID;
                    }


                    Result.Add(activity);
                    Activities.Add(activity.TempId, activity);
                    Chapter.AddChildren(activity);
                    activity.UseModelQuantity = true;

                    // This loop advances Fila, so when it ends the chapter loop tests the next
                    // activity's row; two adjacent activities with the same name merge into one.
                    for (; Archivo_excel.Worksheet(1).Cell(Fila, 19).GetString() == activity.Name; Fila++)//columna activity
                    {

                        string oldresid = Archivo_excel.Worksheet(1).Cell(Fila, 28).GetString();
                        // Only the first row for a resource code sets its name, unit and cost;
                        // later rows reuse that object and add only their consumption from column
                        // 13.
                        if (!resources.ContainsKey(oldresid))
                        {

                            recurso = new Resource()
                            {
                                ID = Archivo_excel.Worksheet(1).Cell(Fila, 28).GetString(),
                                Name = Archivo_excel.Worksheet(1).Cell(Fila, 21).GetString(),
                                Unit = Archivo_excel.Worksheet(1).Cell(Fila, 20).GetString(),
                                CostByConsuption = Archivo_excel.Worksheet(1).Cell(Fila, 29).GetDouble(),
                                MaximunAvalability = 1,
                                WorkByDay = Variables.JornadaRecursos
                            };
                            // Column 24 holds the type code; this mapping matches ResourceChapter.
                            oldresid = Archivo_excel.Worksheet(1).Cell(Fila, 24).GetString();
                            if (oldresid == "M.O") { recurso.Chapter = "1"; }
                            else if (oldresid == "MCE" || oldresid == "MHE") { recurso.Chapter = "2"; }
                            else if (oldresid == "MAT") { recurso.Chapter = "3"; }
                            else if (oldresid == "SUB") { recurso.Chapter = "4"; }
                            else if (oldresid == "TFA" || oldresid == "TFE") { recurso.Chapter = "5"; }
                            else if (oldresid == "TEC" || oldresid == "ATE") { recurso.Chapter = "6"; }
                            else { recurso.Chapter = "7"; }
                            resources.Add(recurso.ID, recurso);

                        }
                        else
                        {
                            recurso = resources[oldresid];
                        }
                        activity.AddResource(recurso, Archivo_excel.Worksheet(1).Cell(Fila, 13).GetDouble(), false);
                    }
                }
            }
            Archivo_excel.Dispose();

            return new MultiFoxLoadResult() { Activities = Result, Resources = resources };
        }

        /// <summary>
        /// Issues one request for the chapters, one per chapter for its activities and one per
        /// activity for its resources, so 3 chapters with 10 activities cost 14 synchronous
        /// requests. The SQL text comes from files under SQL\&lt;integration&gt; beside the entry
        /// assembly.
        /// </summary>
        public static List<ActivityNode> MultifoxBridgeImport(string endpoint, string method, string username, string password, string integration, string project)
        {
            string sqlFolder = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (sqlFolder != null)
                sqlFolder = Path.GetDirectoryName(sqlFolder) + "\\SQL\\";
            else
                sqlFolder = ".\\SQL\\";

            List<ActivityNode> Result = new List<ActivityNode>();
            Dictionary<string, Resource> resources = new Dictionary<string, Resource>();
            // The parameters dictionary is reused and cleared before each later request, so every
            // query carries exactly one named value.
            Dictionary<string, string> parameters = new Dictionary<string, string>() { { "capiobra", project } };
            string url = endpoint + "/api/Bridge/?action=" + method;

            string query = File.ReadAllText(sqlFolder + integration + "\\Get_Levels.sql");
            XmlDocument request = Lanravio.Dialogos.ImportBridge.CreateBasicXML(username, password, integration, "Explicit", query, parameters);
            // Each request wraps the query and parameters with the credentials; the rows are the
            // child elements of Response/Data, with columns as attributes.
            XmlNodeList chapters = Lanravio.Dialogos.ImportBridge.PostXMLSync(url, request).SelectSingleNode("//Response/Data").ChildNodes;

            foreach (XmlNode chapterNode in chapters)
            {
                ActivityNode Chapter = new ActivityNode()
                {
                    Id = chapterNode.Attributes["capitulo"].Value,
                    Name = chapterNode.Attributes["capidesc"].Value.Trim(),
                    TempId = chapterNode.Attributes["capitulo"].Value
                };
                Result.Add(Chapter);

                parameters.Clear();
                parameters.Add("capitulo", Chapter.TempId);
                query = File.ReadAllText(sqlFolder + integration + "\\Get_Activities.sql");
                request = Lanravio.Dialogos.ImportBridge.CreateBasicXML(username, password, integration, "Explicit", query, parameters);
                XmlNodeList activities = Lanravio.Dialogos.ImportBridge.PostXMLSync(url, request).SelectSingleNode("//Response/Data").ChildNodes;

                foreach (XmlNode activityNode in activities)
                {
                    // Numbers are parsed with the invariant culture, so the bridge must send a dot
                    // as decimal separator, e.g. "12.5".
                    ActivityNode activity = new ActivityNode()
                    {
                        Id = activityNode.Attributes["actividad"].Value,
                        Name = activityNode.Attributes["unitdesc"].Value.Trim(),
                        TempId = activityNode.Attributes["actividad"].Value,
                        Unit = activityNode.Attributes["unitunid"].Value.Trim(),
                        Quantity = double.Parse(activityNode.Attributes["cantcant"].Value.Trim(), CultureInfo.InvariantCulture)
                    };
                    activity.Quantities.Add(new PropertyItemAssignment() { DoubleValue = activity.Quantity.GetValueOrDefault(), IsImportedQuantity = true, Units = "Quantity" });
                    Chapter.AddChildren(activity);
                    Result.Add(activity);

                    parameters.Clear();
                    parameters.Add("actividad", activity.TempId);
                    query = File.ReadAllText(sqlFolder + integration + "\\Get_Quantities.sql");
                    request = Lanravio.Dialogos.ImportBridge.CreateBasicXML(username, password, integration, "Explicit", query, parameters);
                    XmlNodeList quantities = Lanravio.Dialogos.ImportBridge.PostXMLSync(url, request).SelectSingleNode("//Response/Data").ChildNodes;

                    foreach (XmlNode resourceNode in quantities)
                    {
                        Resource recurso;
                        string resourceId = resourceNode.Attributes["insucodi"].Value;
                        // Resources are shared across all chapters by insucodi; the first row's
                        // description, unit and price win.
                        if (!resources.ContainsKey(resourceId))
                        {
                            recurso = new Resource()
                            {
                                ID = resourceId,
                                Name = resourceNode.Attributes["insudesc"].Value.Trim(),
                                Unit = resourceNode.Attributes["insuunid"].Value.Trim(),
                                CostByConsuption = double.Parse(resourceNode.Attributes["precvalo"].Value.Trim(), CultureInfo.InvariantCulture),
                                MaximunAvalability = 1,
                                WorkByDay = Variables.JornadaRecursos
                            };
                            recurso.Chapter = ResourceChapter(resourceNode.Attributes["insutipo"].Value.Trim());
                            resources.Add(recurso.ID, recurso);
                        }
                        else
                        {
                            recurso = resources[resourceId];
                        }
                        activity.AddResource(recurso, double.Parse(resourceNode.Attributes["detacant"].Value.Trim(), CultureInfo.InvariantCulture), false);
                    }
                }
            }
            // Unlike the spreadsheet import, duplicate codes are not renamed and the resource
            // dictionary is not returned; resources reach the caller only through the activities.
            return Result;
        }

        /// <summary>
        /// Maps a type code to a chapter number as a string; any unlisted code, including an empty
        /// one, falls into "7". Example: "MHE" gives "2".
        /// </summary>
        private static string ResourceChapter(string type)
        {
            if (type == "M.O") return "1";
            if (type == "MCE" || type == "MHE") return "2";
            if (type == "MAT") return "3";
            if (type == "SUB") return "4";
            if (type == "TFA" || type == "TFE") return "5";
            if (type == "TEC" || type == "ATE") return "6";
            return "7";
        }
    }
}
