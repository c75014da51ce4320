/*
 * Reads a project tree from a SQL Server database into memory by running SQL scripts kept in a SQL
 * folder beside the entry assembly. GetProjects lists the projects and stores the connection
 * string on each one; LoadEdificarProject then fills a chosen project level by level: lines, then
 * the levels of each line, the activities of each level, and the resources of each activity,
 * issuing one query per parent row. Each query goes through ExecuteSp, or through
 * ImportBridge.GetDataTable when a bridge integration is passed. Resources are collected once per
 * project by code, while each activity keeps only codes and coefficients that point into that
 * shared map.
 */
using Lanravio.Dialogos;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Windows;

namespace Lanravio.Objetos
{
    /// <summary>
    /// Resource data shared by every activity of a project; there is one instance per resource
    /// code, built from the first result row that carries that code.
    /// </summary>
    public class EdificarResource
    {
        public string Codrec { get; set; }
        public string Undrec { get; set; }
        public string Nomrec { get; set; }
        public double Coscom { get; set; }
        public double Preuni { get; set; }
        public string Tipitm { get; set; }
        public string Chap { get; set; }
    }

    /// <summary>
    /// Activity row read from the activities script; its numeric values come from decimal columns
    /// converted to double.
    /// </summary>
    public class EdificarActivity
    {
        public string Codemp { get; set; }
        public string Codobr { get; set; }
        public string Codcap { get; set; }
        public string Codana { get; set; }
        public string Nomana { get; set; }
        public string Undana { get; set; }
        public string Nomlar { get; set; }
        public double Canana { get; set; }
        public string Codalt { get; set; }
        public string Descriptor { get; set; }
        public int Duration { get; set; }
        public double Poreje { get; set; }
        public double Cosact { get; set; }

        /// <summary>
        /// Maps resource code to coefficient for this activity; the full resource data is found
        /// under the same code in EdificarProject.EdificarResources.
        /// </summary>
        public Dictionary<string, double> EdificarResources;
    }

    /// <summary>
    /// Top level of the loaded tree, one per row of the lines script, holding its levels in query
    /// order.
    /// </summary>
    public class EdificarLine
    {
        public string Codemp { get; set; }
        public string Codobr { get; set; }
        public string Codfre { get; set; }
        public string Nomfre { get; set; }

        public List<EdificarLevel> EdificarLevels;
    }

    /// <summary>
    /// Second level of the tree; levels are loaded per line, so the same level code can appear
    /// under several lines with different activities.
    /// </summary>
    public class EdificarLevel
    {
        public string Codemp { get; set; }
        public string Codobr { get; set; }
        public string Codcap { get; set; }
        public string Nomcap { get; set; }
        public string Codcom { get; set; }

        public List<EdificarActivity> EdificarActivities;
    }

    public class EdificarProject
    {
        public string Codemp { get; set; }
        public string Codobra { get; set; }
        public string Nomobr { get; set; }
        public DateTime Fecpro { get; set; }

        /// <summary>
        /// Maps resource code to resource for the whole project; it is filled while activities are
        /// read and replaced with a new empty map each time the project is loaded.
        /// </summary>
        public Dictionary<string, EdificarResource> EdificarResources;

        public List<EdificarLine> EdificarLines;

        /// <summary>
        /// Set by GetProjects and used by LoadEdificarProject for every query when no bridge
        /// integration is given.
        /// </summary>
        public string connectionString;

        public static List<EdificarProject> GetProjects(string server, string database, string user, string password)
        {
            // Scripts are looked up in a SQL subfolder of the entry assembly's folder; when there
            // is no entry assembly the relative path .\SQL\ is used, which resolves against the
            // current working directory.
            string rootPath = Assembly.GetEntryAssembly()?.Location;
            if (rootPath != null)
                rootPath = Path.GetDirectoryName(rootPath) + "\\" + "SQL" + "\\";
            else
                rootPath = ".\\" + "SQL" + "\\";

            List<EdificarProject> Projects = new List<EdificarProject>();

            // Null arguments become empty strings so the builder never receives null; SQL
            // authentication with the given user and password is used.
            string connectionString = new SqlConnectionStringBuilder
            {
                DataSource = server ?? "",
                InitialCatalog = database ?? "",
                UserID = user ?? "",
                Password = password ?? ""
            }.ConnectionString;

            DataTable projects = ExecuteSp(connectionString, rootPath + "Edificar_Get_Projects.sql");

            // Each column is cast directly, so a NULL in any of the four columns throws
            // InvalidCastException and the exception reaches the caller instead of a list.
            for (int i = 0; i < projects.Rows.Count; i++)
            {
                EdificarProject project = new EdificarProject
                {
                    Codemp = (string)projects.Rows[i]["codemp"],
                    Codobra = (string)projects.Rows[i]["codobra"],
                    Nomobr = (string)projects.Rows[i]["nomobr"],
                    Fecpro = (DateTime)projects.Rows[i]["fecpro"],
                    connectionString = connectionString
                };
                Projects.Add(project);
            }
            return Projects;
        }

        /// <summary>
        /// Fills and returns the same instance that was passed in, replacing any previously loaded
        /// lines and resources. Without a bridge integration the project's connection string is
        /// used; with one, the script text is read from disk and sent through
        /// ImportBridge.GetDataTable with the same parameter names and values.
        /// </summary>
        public static EdificarProject LoadEdificarProject(EdificarProject project, ImportBridge.BridgeIntegration bridgeIntegration = null)
        {
            string rootPath = Assembly.GetEntryAssembly()?.Location;

            if (rootPath != null)
                rootPath = Path.GetDirectoryName(rootPath) + "\\" + "SQL" + "\\";
            else
                rootPath = ".\\" + "SQL" + "\\";


            // p and v are reused as name and value arrays for each query and must stay the same
            // length, since ExecuteSp pairs them by index.
            string[] p = { "@codemp", "@codobra" };
            string[] v = { project.Codemp, project.Codobra };

            project.EdificarLines = new List<EdificarLine>();

            project.EdificarResources = new Dictionary<string, EdificarResource>();


            DataTable Etapas;
            if(bridgeIntegration==null)
                Etapas = ExecuteSp(project.connectionString, rootPath + "Edificar_Get_Etapas.sql", p, v);
            else
                Etapas = ImportBridge.GetDataTable(bridgeIntegration, File.ReadAllText(rootPath + "Edificar_Get_Etapas.sql"), p, v);

            for (int i = 0; i < Etapas.Rows.Count; i++)
            {
                EdificarLine pline = new EdificarLine
                {
                    Codemp = (string)Etapas.Rows[i]["codemp"],
                    Codobr = (string)Etapas.Rows[i]["codobr"],
                    Codfre = (string)Etapas.Rows[i]["codfre"],
                    Nomfre = (string)Etapas.Rows[i]["nomfre"],
                    EdificarLevels = new List<EdificarLevel>()
                };

                p = new[] { "@codemp", "@codobra", "@codfre" };
                v = new[] { project.Codemp, project.Codobra, pline.Codfre };

                DataTable levels;
                if (bridgeIntegration == null)
                    levels = ExecuteSp(project.connectionString, rootPath + "Edificar_Get_Levels.sql", p, v);
                else
                    levels = ImportBridge.GetDataTable(bridgeIntegration, File.ReadAllText(rootPath + "Edificar_Get_Levels.sql"), p, v);

                for (int j = 0; j < levels.Rows.Count; j++)
                {
                    EdificarLevel plevel = new EdificarLevel
                    {
                        Codemp = (string)levels.Rows[j]["codemp"],
                        Codobr = (string)levels.Rows[j]["codobr"],
                        Codcap = (string)levels.Rows[j]["codcap"],
                        Nomcap = (string)levels.Rows[j]["nomcap"],
                        Codcom = (string)levels.Rows[j]["codcom"],
                    };


                    // Activities are selected by both the level code and the line code, so the
                    // activities of one level are split by the line they belong to.
                    p = new[] { "@codemp", "@codobra", "@codcap", "@codfre" };
                    v = new[] { plevel.Codemp, plevel.Codobr, plevel.Codcap, pline.Codfre };

                    DataTable activities;
                    if (bridgeIntegration == null)
                        activities = ExecuteSp(project.connectionString, rootPath + "Edificar_Get_Activities.sql", p, v);
                    else
                        activities = ImportBridge.GetDataTable(bridgeIntegration, File.ReadAllText(rootPath + "Edificar_Get_Activities.sql"), p, v);

                    plevel.EdificarActivities = new List<EdificarActivity>();

                    for (int k = 0; k < activities.Rows.Count; k++)
                    {
                        // A database NULL in any column cast here throws: strings are cast
                        // directly, and numeric columns must arrive as decimal before being
                        // converted to double.
                        EdificarActivity pact = new EdificarActivity
                        {

                            Codemp = (string)activities.Rows[k]["codemp"],
                            Codobr = (string)activities.Rows[k]["codobr"],
                            Codcap = (string)activities.Rows[k]["codcap"],
                            Codana = (string)activities.Rows[k]["codana"],
                            Nomana = (string)activities.Rows[k]["nomana"],
                            Undana = (string)activities.Rows[k]["undana"],
                            Nomlar = (string)activities.Rows[k]["nomlar"],
                            Descriptor = (string)activities.Rows[k]["descriptor"],
                            Canana = (double)(decimal)activities.Rows[k]["canana"],
                            Codalt = (string)activities.Rows[k]["codalt"],
                            Duration = (int)activities.Rows[k]["duration"],
                            Poreje = (double)(decimal)activities.Rows[k]["poreje"],
                            Cosact = (double)(decimal)activities.Rows[k]["cosact"]
                        };

                        // The resources script receives its work code as @codobr, while the other
                        // three scripts receive @codobra.
                        p = new[] { "@codemp", "@codobr", "@codana" };
                        v = new[] { pact.Codemp, pact.Codobr, pact.Codana };

                        DataTable resources;
                        if (bridgeIntegration == null)
                            resources = ExecuteSp(project.connectionString, rootPath + "Edificar_Get_Resources.sql", p, v);
                        else
                            resources = ImportBridge.GetDataTable(bridgeIntegration, File.ReadAllText(rootPath + "Edificar_Get_Resources.sql"), p, v);

                        pact.EdificarResources = new Dictionary<string, double>();

                        for (int r = 0; r < resources.Rows.Count; r++)
                        {
                            // A NULL resource code becomes an empty string and a NULL coefficient
                            // becomes 0, so such rows are still stored.
                            string codrec = (resources.Rows[r]["codrec"] as string) ?? "";
                            double ecoef = (double)(resources.Rows[r]["coef"] as decimal?).GetValueOrDefault();

                            // The first row for a code defines the project-wide resource; later
                            // rows with the same code, from any activity, leave its unit, name,
                            // costs and chapter unchanged.
                            if (!project.EdificarResources.ContainsKey(codrec))
                            {

                                // Nomrec is cast directly and throws on NULL, while the other text
                                // columns fall back to empty strings and a missing chapter
                                // defaults to "4".
                                EdificarResource resource = new EdificarResource
                                {
                                    Codrec = resources.Rows[r]["codrec"] as string ?? "",
                                    Undrec = resources.Rows[r]["undrec"] as string ?? "",
                                    Nomrec = (string)resources.Rows[r]["nomrec"],
                                    Coscom = (double)(resources.Rows[r]["coscom"] as decimal?).GetValueOrDefault(),
                                    Preuni = (double)(resources.Rows[r]["preuni"] as decimal?).GetValueOrDefault(),
                                    Tipitm = (resources.Rows[r]["tipitm"] as string) ?? "",
                                    Chap = (resources.Rows[r]["chap"] as string) ?? "4"
                                };
                                project.EdificarResources.Add(codrec, resource);
                            }

                            // When one activity lists the same code twice, the first coefficient
                            // is kept and the repeated code is only written to the console; for
                            // example, rows (A, 2) and (A, 5) leave A mapped to 2.
                            if (pact.EdificarResources.ContainsKey(codrec))
                            {
                                Console.WriteLine(codrec);
                            }
                            else
                            {
                                pact.EdificarResources.Add(codrec, ecoef);
                            }
                        }
                        plevel.EdificarActivities.Add(pact);
                    }
                    pline.EdificarLevels.Add(plevel);
                }
                project.EdificarLines.Add(pline);
            }

            return project;

        }

        /// <summary>
        /// procedure is a path to a script file, not a procedure name: its text becomes the command
        /// text and runs as a plain text batch. The result set is returned as one filled DataTable,
        /// and any error from reading the file, connecting or executing propagates to the caller.
        /// </summary>
        public static DataTable ExecuteSp(string connectionString, string procedure, string[] pars = null, object[] vals = null)
        {
            DataTable table = new DataTable();
            try
            {
                string request = File.ReadAllText(procedure);


                using (var connection = new SqlConnection(connectionString))
                using (var command = new SqlCommand(procedure, connection))
                {
                    command.CommandText = request;
                    // The timeout is in seconds, so a query may run for up to two hours before
                    // SqlClient cancels it.
                    command.CommandTimeout = 7200;

                    if (pars != null && vals != null)
                    {
                        // Only as many parameters as the shorter array holds are added; extra
                        // names or values are dropped.
                        for (int i = 0; i < Math.Min(pars.Length, vals.Length); i++)
                        {
                            // Every parameter is typed varchar with size 20; a declared size is
                            // needed because Prepare rejects variable-length parameters without
                            // one.
                            SqlParameter p = new SqlParameter(pars[i], SqlDbType.VarChar, 20)
                            {
                                Value = vals[i]
                            };
                            command.Parameters.Add(p);
                        }
                    }
                    var adaptador = new SqlDataAdapter(command);
                    connection.Open();
                    command.Prepare();
                    // Fill adds the result set's columns to the empty table, so the column names
                    // the callers read come straight from the script's select list.
                    adaptador.Fill(table);
                    connection.Close();
                    adaptador.Dispose();
                    command.Dispose();
                    connection.Dispose();
                }
            }
            catch
            {
                throw;
            }
            return table;
        }

    }
}
