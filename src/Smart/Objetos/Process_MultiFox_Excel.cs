/*
 * Imports a Multifox budget into activity nodes and resources, either from a spreadsheet or
 * through HTTP calls to a bridge service that runs SQL files. Both paths build a two-level tree of
 * chapter nodes with activity children. Both attach resource consumptions to each activity and
 * reuse one Resource object per resource code. The spreadsheet reader depends on rows being
 * grouped consecutively by chapter and then by activity. The bridge reader sends one query for the
 * chapters, one per chapter for its activities and one per activity for its resources. Both map
 * resource family codes to the same chapter numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Lanravio.Dialogos;
using Smart.Paneles;

namespace Smart.Objetos
{
    /// <summary>
    /// Clase estática con las funciones necesarias para realizar la carga de datos del Multifox.
    /// </summary>
    public class Process_MultiFox_Excel
    {
        /// <summary>
        /// Se valida si el archivo seleccionado tiene la estructura aceptada por Paneles para archivos Multifox.
        /// </summary>
        /// <param name="arhivo">Ubicación del archivo que se desea procesar.</param>
        /// <returns>
        /// Retorna un objeto que contiene la jerarquía de actividades (debe ser un sólo nodo parent) y 
        /// su diccionario de recursos.
        /// </returns>
        public static MultiFoxLoadResult Procesar_MultiFox(string arhivo)
        {
            // Una lista de los recursos consumidos en las actividades del presupuesto.
            var Recursos = new Dictionary<string, Resource>();

            // Lista de actividades que se obtiene del presupuesto.
            var Actividades = new List<ActivityNode>();
            // Indexes every node added so far by TempId. It detects repeated ids, and its Add
            // refuses duplicates.
            var ActividadesTemp = new Dictionary<string, ActivityNode>();
            ActivityNode nuevaActividad, parentActividad;

            XLWorkbook excel = new XLWorkbook(arhivo);
            // Data starts on row 2 of the first worksheet. Row advances only in the innermost
            // loop, once per resource row, so the three nested loops read the sheet in a single
            // pass.
            int Row = 2;
            Resource TempRecurso;
            int CapIndex = 1;
            // A non-empty column 6 means data rows remain; a blank cell there ends the import.
            while (excel.Worksheet(1).Cell(Row, 6).GetString() != "")
            {
                // Chapters get synthetic ids in reading order, padded to three digits ("Cap 001",
                // "Cap 002"). Each chapter takes its name from column 26 of its first row.
                parentActividad = new ActivityNode
                {
                    TempId = "Cap " + string.Format("{0:000}", CapIndex),
                    Name = excel.Worksheet(1).Cell(Row, 26).GetString(),
                };
                Actividades.Add(parentActividad);
                ActividadesTemp.Add(parentActividad.TempId, parentActividad);

                string currentCap = parentActividad.Name;

                CapIndex++;
                // All consecutive rows that share the chapter name in column 26 belong to this
                // chapter. The name was read from this same row, so the body always runs at least
                // once.
                while (excel.Worksheet(1).Cell(Row, 26).GetString() == currentCap)
                {
                    nuevaActividad = new ActivityNode
                    {
                        TempId = excel.Worksheet(1).Cell(Row, 7).GetString(),
                        Name = excel.Worksheet(1).Cell(Row, 19).GetString(),
                        Unit = excel.Worksheet(1).Cell(Row, 20).GetString(),
                        Description = "No description",
                        Quantity = excel.Worksheet(1).Cell(Row, 45).GetDouble()
                    };
                    // The column 45 quantity is stored twice: as the node's Quantity and as an
                    // imported quantity assignment.
                    nuevaActividad.Quantities.Add(new PropertyItemAssignment()
                    {
                        DoubleValue = excel.Worksheet(1).Cell(Row, 45).GetDouble(),
                        IsImportedQuantity = true,
                        Units = "Quantity",
                    });

                    // Los ids que aparecen en el Multifox son únicos por tipo de actividad. Para generar el id temporal
                    // de la actividad. 
                    string tempId = nuevaActividad.TempId;
                    int additional = 0;
                    // A repeated id gets counters appended cumulatively. If "A" and "A(1)" exist,
                    // the next "A" tries "A(1)" and then becomes "A(1)(2)". A first occurrence
                    // keeps its id unchanged.
                    if (ActividadesTemp.ContainsKey(tempId))
                    {
                        while (ActividadesTemp.ContainsKey(tempId))
                        {
                            tempId = tempId + "(" + ++additional + ")";
                        }

                        nuevaActividad.TempId = tempId;
                    }

                    Actividades.Add(nuevaActividad);
                    ActividadesTemp.Add(nuevaActividad.TempId, nuevaActividad);
                    parentActividad.AddChildren(nuevaActividad);

                    // Cargar los recursos de la actividad CU.
                    while (excel.Worksheet(1).Cell(Row, 19).GetString() == nuevaActividad.Name)
                    {
                        // Column 28 is the resource code. The first row with a given code defines
                        // the Resource; later rows reuse that instance and ignore their own name,
                        // unit and cost.
                        string Id = excel.Worksheet(1).Cell(Row, 28).GetString();
                        if (!Recursos.ContainsKey(Id))
                        {
                            TempRecurso = new Resource
                            {
                                ID = excel.Worksheet(1).Cell(Row, 28).GetString(),
                                Name = excel.Worksheet(1).Cell(Row, 21).GetString(),
                                Unit = excel.Worksheet(1).Cell(Row, 20).GetString(),
                                CostByConsuption = excel.Worksheet(1).Cell(Row, 29).GetDouble(),
                                MaximunAvalability = 1,
                                WorkByDay = Variables.JornadaRecursos
                            };

                            // Column 24 holds the family code, which maps to chapters 1 to 6. Any
                            // other code, including a blank cell, goes to chapter 7.
                            var ResourceFamily = excel.Worksheet(1).Cell(Row, 24).GetString();
                            if (ResourceFamily == "M.O")
                            {
                                TempRecurso.Chapter = "1";
                            }
                            else if (ResourceFamily == "MCE" || ResourceFamily == "MHE")
                            {
                                TempRecurso.Chapter = "2";
                            }
                            else if (ResourceFamily == "MAT")
                            {
                                TempRecurso.Chapter = "3";
                            }
                            else if (ResourceFamily == "SUB")
                            {
                                TempRecurso.Chapter = "4";
                            }
                            else if (ResourceFamily == "TFA" || ResourceFamily == "TFE")
                            {
                                TempRecurso.Chapter = "5";
                            }
                            else if (ResourceFamily == "TEC" || ResourceFamily == "ATE")
                            {
                                TempRecurso.Chapter = "6";
                            }
                            else
                            {
                                TempRecurso.Chapter = "7";
                            }
                            Recursos.Add(TempRecurso.ID, TempRecurso);
                        }
                        else
                        {
                            TempRecurso = Recursos[Id];
                        }

                        // Column 13 is the amount of this resource that the activity consumes.
                        nuevaActividad.AddResource(TempRecurso, excel.Worksheet(1).Cell(Row, 13).GetDouble(), false);
                        Row++;
                    }
                }
            }
            // The returned Activities list is flat and holds chapters and activities in reading
            // order; the tree itself is kept through AddChildren.
            excel.Dispose();
            return new MultiFoxLoadResult
            {
                Activities = Actividades,
                Resources = Recursos
            };
        }


        /// <summary>
        /// Builds the same chapter, activity and resource structure from a bridge service. Each
        /// request posts XML that ImportBridge.CreateBasicXML builds from the credentials, the
        /// integration name and one SQL file. Rows come back as attribute sets under
        /// //Response/Data. The number of posts grows with the data: 3 chapters of 10 activities
        /// take 1 + 3 + 30 = 34 posts.
        /// </summary>
        public static List<ActivityNode> MultifoxBridgeImport(
            string endpoint,
            string method,
            string username,
            string password,
            string integration,
            string project)
        {
            // Query location.
            var ExecutionDirectory = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            // SQL files are looked up in a SQL folder beside the entry assembly, or under the
            // current directory when there is no entry assembly. Each integration has its own
            // subfolder.
            if (ExecutionDirectory != null)
            {
                ExecutionDirectory = Path.GetDirectoryName(ExecutionDirectory) + "\\SQL\\";
            }
            else
            {
                ExecutionDirectory = ".\\SQL\\";
            }

            var Activities = new List<ActivityNode>();
            var Resources = new Dictionary<string, Resource>();

            // One dictionary holds the query variables for every request. Before each query it is
            // cleared and refilled with only the keys that query uses.
            var variables = new Dictionary<string, string>() {{"capiobra", project}};

            // The SQL files are read from disk again for every request in the loops below.
            var sqlQuery = File.ReadAllText(ExecutionDirectory + integration + @"\Get_Levels.sql");
            XmlDocument doc = ImportBridge.CreateBasicXML(username, password, integration, "Explicit", sqlQuery, variables);

            var Levels = ImportBridge.PostXMLSync($"{endpoint}/api/Bridge/?action={method}", doc);
            foreach (XmlNode Level in Levels.SelectSingleNode("//Response/Data").ChildNodes)
            {
                // Chapter Id and TempId come straight from capitulo, with no suffixing for
                // repeats, unlike in the spreadsheet path.
                var Capitulo = new ActivityNode
                {
                    Id = Level.Attributes["capitulo"].Value,
                    Name = Level.Attributes["capidesc"].Value.Trim(),
                    TempId = Level.Attributes["capitulo"].Value
                };
                Activities.Add(Capitulo);

                variables.Clear();
                variables.Add("capitulo", Capitulo.TempId);

                sqlQuery = File.ReadAllText(ExecutionDirectory + integration + @"\Get_Activities.sql");
                doc = ImportBridge.CreateBasicXML(username, password, integration, "Explicit", sqlQuery, variables);

                var Tasks = ImportBridge.PostXMLSync($"{endpoint}/api/Bridge/?action={method}", doc);
                foreach (XmlNode TaskData in Tasks.SelectSingleNode("//Response/Data").ChildNodes)
                {
                    // cantcant is parsed with the current culture, so its decimal separator must
                    // match the machine's settings.
                    var Task = new ActivityNode
                    {
                        Id = TaskData.Attributes["actividad"].Value,
                        Name = TaskData.Attributes["unitdesc"].Value.Trim(),
                        TempId = TaskData.Attributes["actividad"].Value,
                        Unit = TaskData.Attributes["unitunid"].Value.Trim(),
                        Quantity = double.Parse(TaskData.Attributes["cantcant"].Value.Trim())
                    };
                    Task.Quantities.Add(new PropertyItemAssignment()
                    {
                        DoubleValue = Task.Quantity.GetValueOrDefault(),
                        IsImportedQuantity = true,
                        Units = "Quantity",
                    });

                    Task.TempId = TaskData.Attributes["actividad"].Value;
                    Capitulo.AddChildren(Task);
                    Activities.Add(Task);

                    // The resource query needs both the project and the activity id.
                    variables.Clear();
                    variables.Add("capiobra", project);
                    variables.Add("actividad", Task.TempId);

                    sqlQuery = File.ReadAllText(ExecutionDirectory + integration + @"\Get_Quantities.sql");
                    doc = ImportBridge.CreateBasicXML(username, password, integration, "Explicit", sqlQuery, variables);

                    var Results = ImportBridge.PostXMLSync($"{endpoint}/api/Bridge/?action={method}", doc);
                    foreach (XmlNode data in Results.SelectSingleNode("//Response/Data").ChildNodes)
                    {
                        Resource TempRecurso;
                        string Id = data.Attributes["insucodi"].Value;

                        // Resources are shared across the whole import by insucodi; the first row
                        // for a code sets the resource's name, unit and price.
                        if (!Resources.ContainsKey(Id))
                        {
                            TempRecurso = new Resource
                            {
                                ID = Id,
                                Name = data.Attributes["insudesc"].Value.Trim(),
                                Unit = data.Attributes["insuunid"].Value.Trim(),
                                CostByConsuption = double.Parse(data.Attributes["precvalo"].Value.Trim()),
                                MaximunAvalability = 1,
                                WorkByDay = Variables.JornadaRecursos,
                            };

                            // Uses the same family-to-chapter mapping as the spreadsheet import,
                            // applied to the trimmed insutipo.
                            var ResourceFamily = data.Attributes["insutipo"].Value.Trim();
                            if (ResourceFamily == "M.O")
                            {
                                TempRecurso.Chapter = "1";
                            }
                            else if (ResourceFamily == "MCE" || ResourceFamily == "MHE")
                            {
                                TempRecurso.Chapter = "2";
                            }
                            else if (ResourceFamily == "MAT")
                            {
                                TempRecurso.Chapter = "3";
                            }
                            else if (ResourceFamily == "SUB")
                            {
                                TempRecurso.Chapter = "4";
                            }
                            else if (ResourceFamily == "TFA" || ResourceFamily == "TFE")
                            {
                                TempRecurso.Chapter = "5";
                            }
                            else if (ResourceFamily == "TEC" || ResourceFamily == "ATE")
                            {
                                TempRecurso.Chapter = "6";
                            }
                            else
                            {
                                TempRecurso.Chapter = "7";
                            }

                            Resources.Add(TempRecurso.ID, TempRecurso);
                        }
                        else
                        {
                            TempRecurso = Resources[Id];
                        }

                        // detacant is the amount consumed, parsed with the current culture like
                        // the other numbers here.
                        double valor = double.Parse(data.Attributes["detacant"].Value.Trim());
                        Task.AddResource(TempRecurso, valor, false);
                    }
                }
            }
            // Only activities are returned, not the Resources dictionary, so callers reach
            // resources through each activity's assignments.
            return Activities;
        }
    }

    /// <summary>
    /// Pairs the flat activity list from Procesar_MultiFox with its resources, keyed by resource
    /// ID.
    /// </summary>
    public class MultiFoxLoadResult
    {
        public List<ActivityNode> Activities;
        public Dictionary<string, Resource> Resources;
    }
}
