/*
 * Imports one project from an Edificar Web API into a tree of ActivityNode objects plus a table of
 * priced resources. The entry method shows a login dialog, reads the list of companies and works
 * from "/projects", and lets the user pick one. It then walks "/levels" grouped by frente and
 * chapter, calls "/activities" for each chapter and "/resources" for each activity, and builds the
 * tree as it goes. All ids go through a single dictionary so every TempId stays unique; repeated
 * activity codes get an "@[n]" suffix and are reported at the end. Any failed request closes the
 * progress dialog, shows the error and returns a result whose lists are null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lanravio.Properties;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media.Media3D;

namespace Lanravio.Objetos
{
    public static class Process_Edificar_Web
    {
        /// <summary>
        /// Runs the whole import: two dialogs, then nested HTTP calls per frente, chapter and
        /// activity. Every exit other than the final success returns Activities, Resources and
        /// ProjectName as null, so callers can tell a cancel or failure from a finished import.
        /// </summary>
        public static Edificar_Web_Result Procesar_EdificarWeb()
        {
            string cod_frente;
            string cod_act;
            Smart.Dialogos.DialogoProgreso dp = new Smart.Dialogos.DialogoProgreso("Importing Edificar Web DataBase", "Reading Empresas y Obras", false);
            // These node variables are declared outside the try so the outer catch can report the
            // frente, chapter, activity and resource that were being processed when an error
            // occurred.
            ActivityNode project_node = new ActivityNode(), frente_node = new ActivityNode();
            ActivityNode capitulo_node = new ActivityNode();
            ActivityNode Act_node = new ActivityNode();
            string nom_frente, cod_capitulo;

            // Default value, replaced by the selected project's currency before the successful
            // return.
            string currency = "COP";
            string url, token;
            List<Code_Name> obras = new List<Code_Name>();
            Resource recurso = new Resource();
            try
            {
                string response;
                // Consultar Empresas y obras ...

                Smart.Dialogos.Import_Edificar_Web dialogo = new Smart.Dialogos.Import_Edificar_Web(null, Smart.Dialogos.Import_Edificar_Web.ViewMode.LogiIn) { Topmost = true };
                dialogo.ShowDialog();
                // Closing or cancelling the login dialog ends the import before any request is
                // sent.
                if (dialogo.DialogResult == false)
                {
                    return new Edificar_Web_Result { Activities = null, Resources = null, ProjectName = null };
                }
                url = dialogo.url;
                token = dialogo.token;
                // Every request below sends the token from the login dialog in the X-Api-Key
                // header.
                Dictionary<string, string> headers = new Dictionary<string, string>()
                 {
                     { "X-Api-Key", token }
                 };
                // Read before Close so the choice between current and initial base prices is kept
                // for the resource loop.
                bool importar_pbasico_actual = dialogo.Importar_PBasico_Actual;
                dialogo.Close();
                dp.Show();
                // Sets the progress window's owner on the UI dispatcher at Render priority so it
                // is drawn before the blocking requests start.
                Application.Current.Dispatcher.Invoke(() => dp.SetOwner(), System.Windows.Threading.DispatcherPriority.Render);
                dp.Show();
                JArray projects = null;
                try
                {
                    response = OWebRequest(url + "/projects", null, "GET", null, headers);
                    // The response must be a JSON array; any other shape makes the cast throw, and
                    // the catch treats that the same as a network error.
                    projects = (JArray)JsonConvert.DeserializeObject(response);
                }
                catch (Exception ex)
                {
                    dp.Close();
                    System.Windows.MessageBox.Show(Resources.Connectivity_Error + "\n" + ex.Message, Resources.Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return new Edificar_Web_Result { Activities = null, Resources = null, ProjectName = null };
                }
                foreach (JObject json_obra in projects.Cast<JObject>())
                {
                    Code_Name obra = new Code_Name
                    {
                        id_empresa = json_obra["id_emp"]?.Value<string>().Trim(),
                        cod_empresa = json_obra["cod_empresa"]?.Value<string>().Trim(),
                        nom_empresa = json_obra["nom_empresa"]?.Value<string>().Trim(),
                        moneda = json_obra["moneda"]?.Value<string>().Trim(),
                        id_obra = json_obra["id_obra"]?.Value<string>().Trim(),
                        cod_obra = json_obra["cod_obra"]?.Value<string>().Trim(),
                        nom_obra = json_obra["nom_obra"]?.Value<string>().Trim(),
                        fec_obra = (DateTime)json_obra["fec_obra"]?.Value<DateTime>()
                    };
                    string moneda_obra = json_obra["moneda"]?.Value<string>().Trim();
                    // Turns the API's currency text into a code: text containing "US$" becomes
                    // "USD", text containing "RD$" becomes "DOP", and anything else falls back to
                    // "COP". For example, "US$ dólares" gives "USD".
                    obra.moneda = moneda_obra.Contains("US$") ? "USD" : moneda_obra.Contains("RD$") ? "DOP" : "COP";
                    obras.Add(obra);
                }
                dp.Close();
                dialogo = new Smart.Dialogos.Import_Edificar_Web(obras, Smart.Dialogos.Import_Edificar_Web.ViewMode.ProjectSelection) { Topmost = true };
                dialogo.ShowDialog();
                // A missing project selection is treated the same as a cancel.
                if (dialogo.DialogResult == false || dialogo.Sel_Obra == null)
                {
                    return new Edificar_Web_Result { Activities = null, Resources = null, ProjectName = null };
                }
                dialogo.Close();
                // Process ProjectData and Activities ...
                List<ActivityNode> activities = new List<ActivityNode>();
                // Resources are keyed by cod_item. Only the first object seen for each code is
                // kept here, although every occurrence is still attached to its activity.
                Dictionary<string, Resource> resources = new Dictionary<string, Resource>();
                // Maps each repeated activity code to the suffixed ids it was given, for the
                // warning shown at the end.
                Dictionary<string, List<string>> duplicados = new Dictionary<string, List<string>>();
                // Holds every TempId used so far (project, frentes, chapters and activities), so
                // suffix choices are checked against all of them.
                Dictionary<string, ActivityNode> nodes_by_id = new Dictionary<string, ActivityNode>();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                dp = new Smart.Dialogos.DialogoProgreso("Importing Edificar Web DataBase", "Importing WeDataBase.", false);
                dp.Show();
                Application.Current.Dispatcher.Invoke(() => dp.SetOwner(), System.Windows.Threading.DispatcherPriority.Render);
                // The project id joins the company and work codes, e.g. "E01 / O05". It also
                // becomes ProjectName in the result.
                string project_id = dialogo.Sel_Empresa + " / " + dialogo.Sel_Obra;
                // Currency comes from the entry matching both the company and the work code; the
                // name below is looked up by work code alone.
                currency = obras.FirstOrDefault(x => x.cod_empresa == dialogo.Sel_Empresa && x.cod_obra == dialogo.Sel_Obra).moneda;
                project_node = new ActivityNode
                {
                    TempId = project_id,
                    Name = obras.FirstOrDefault(x => x.cod_obra == dialogo.Sel_Obra).nom_obra,
                    Unit = "",
                    Description = "Project Imported from Edificar Web: " + project_id + " / " + DateTime.Now.ToString()
                };
                // The project node must stay at index 0, because frentes are attached through
                // activities[0] and the result's ProjectName is read from it.
                activities.Add(project_node);
                nodes_by_id.Add(project_node.TempId, project_node);
                JArray obj_capitulos = null;
                try
                {
                    string query_levels = "?cod_empresa=" + dialogo.Sel_Empresa + "&cod_obra=" + dialogo.Sel_Obra;
                    response = OWebRequest(url + "/levels" + query_levels, null, "GET", null, headers);
                    obj_capitulos = (JArray)JsonConvert.DeserializeObject(response);
                }
                catch (Exception ex)
                {
                    dp.Close();
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    System.Windows.MessageBox.Show(Resources.Connectivity_Error + "\n" + ex.Message, Resources.Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return new Edificar_Web_Result { Activities = null, Resources = null, ProjectName = null };
                }
                // Counters used only for the progress text: current and total for frentes, for
                // chapters within a frente, and for activities within a chapter.
                int cont_frt = 0, cont_cap = 0, cont_act = 0; int total_frt = 0, total_cap = 0, total_act = 0;
                // Builds one entry per distinct non-empty cod_frente, compared without case. Each
                // entry takes nom_frente from the first level row whose code matches exactly. The
                // query is deferred, so Count() and the foreach each run it again over
                // obj_capitulos.
                IEnumerable<JObject> frentes = obj_capitulos
                           .OfType<JObject>()
                           .Select(cod => (string)cod["cod_frente"])
                           .Where(obj => !string.IsNullOrEmpty(obj))
                           .Distinct(StringComparer.OrdinalIgnoreCase)
                           .Select(obj => new JObject
                           {
                               ["cod_frente"] = obj,
                               ["nom_frente"] = obj_capitulos.FirstOrDefault(x => (string)x["cod_frente"] == obj)["nom_frente"]
                           });
                total_frt = frentes.Count();
                cod_frente = "";
                foreach (JObject json_frentes in frentes.Cast<JObject>())
                {
                    cont_frt++;
                    cod_frente = SafeGetString(json_frentes, "cod_frente");
                    nom_frente = SafeGetString(json_frentes, "nom_frente");
                    // A frente whose code equals the project id is skipped together with all its
                    // chapters.
                    if (cod_frente != project_node.TempId)
                    {
                        string frente_id = cod_frente;
                        int indice_frt = 1;
                        // Finds the first free id. If "F1" is already used, it tries "F1@[1]",
                        // then "F1@[2]", and so on.
                        while (nodes_by_id.ContainsKey(frente_id) == true)
                        {
                            frente_id = cod_frente + "@[" + indice_frt++ + "]";
                        }
                        frente_node = new ActivityNode
                        {
                            TempId = frente_id,
                            Name = nom_frente,
                            Description = nom_frente
                        };
                        // When the name is missing, the frente falls back to a name built from its
                        // code.
                        if (frente_node.Name == null || frente_node.Name == "")
                        {
                            frente_node.Name = "Frente " + cod_frente;
                        }
                        activities.Add(frente_node);
                        nodes_by_id.Add(frente_node.TempId, frente_node);
                        activities[0].AddChildren(frente_node);
                        // Collects the level rows of this frente. The match ignores case, like the
                        // Distinct above.
                        JArray json_capitulos = new JArray(obj_capitulos.Where(obj => string.Equals((string)obj["cod_frente"], cod_frente, StringComparison.OrdinalIgnoreCase)));
                        if (json_capitulos.Count != 0)
                        {
                            cont_cap = 0; total_cap = json_capitulos.Count;
                            cod_capitulo = "";
                            foreach (JObject obj_cap_item in json_capitulos.Cast<JObject>())
                            {
                                cont_cap++;
                                cod_capitulo = SafeGetString(obj_cap_item, "cod_capitulo");
                                // Chapter ids combine the raw frente code and the chapter code,
                                // e.g. "01.02". They do not use the suffixed frente_id, and Add
                                // throws if the id already exists, which the outer catch reports.
                                string capitulo_id = cod_frente + "." + cod_capitulo;
                                capitulo_node = new ActivityNode
                                {
                                    TempId = capitulo_id,
                                    Name = SafeGetString(obj_cap_item, "nom_capitulo"),
                                    Unit = "",
                                    Description = SafeGetString(obj_cap_item, "nom_capitulo")
                                };
                                activities.Add(capitulo_node);
                                nodes_by_id.Add(capitulo_node.TempId, capitulo_node);
                                frente_node.AddChildren(capitulo_node);
                                Application.Current.Dispatcher.Invoke(() => dp.agragar_linea("Frente " + cont_frt.ToString() + "/" + total_frt.ToString() + " / Capítulo: " + cont_cap.ToString() + "/" + total_cap.ToString() + "   " + new string('-', 73)),
                                        System.Windows.Threading.DispatcherPriority.Render);
                                JArray json_activitis = null;
                                try
                                {
                                    // Activities are requested with the raw frente and chapter
                                    // codes, the same values the API returned in "/levels".
                                    string query_activities = "?cod_empresa=" + dialogo.Sel_Empresa + "&cod_obra=" + dialogo.Sel_Obra + "&cod_frente=" + cod_frente + "&cod_capitulo=" + cod_capitulo;
                                    response = OWebRequest(url + "/activities" + query_activities, null, "GET", null, headers);
                                    json_activitis = (JArray)JsonConvert.DeserializeObject(response);
                                }
                                catch (Exception ex)
                                {
                                    dp.Close();
                                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                                    System.Windows.MessageBox.Show(Resources.Connectivity_Error + "\n" + ex.Message, Resources.Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                    return new Edificar_Web_Result { Activities = null, Resources = null, ProjectName = null };
                                }
                                // Resets the per-chapter counters before iterating the activities.
                                cont_act = 0; total_act = json_activitis.Count; cod_act = "";
                                foreach (JObject json_act in json_activitis.Cast<JObject>())
                                {
                                    cont_act++;
                                    string id_actividad = SafeGetString(json_act, "id_actividad");
                                    // SafeGetString can return null, so a missing cod_alterno
                                    // becomes an empty code, which still takes part in duplicate
                                    // detection.
                                    cod_act = SafeGetString(json_act, "cod_alterno") ?? "";
                                    string activity_id = cod_act;
                                    // For a repeated code the first free suffixed id is used.
                                    // Example: if "A" and "A@[1]" are taken, the loop tries
                                    // "A@[1]" again and then settles on "A@[2]". The new id is
                                    // recorded under "A".
                                    if (nodes_by_id.ContainsKey(cod_act) == true)
                                    {
                                        if (!duplicados.ContainsKey(cod_act))
                                        {
                                            duplicados.Add(cod_act, new List<string>());
                                        }
                                        activity_id = cod_act + "@[1]";
                                        int indice = 1;
                                        while (nodes_by_id.ContainsKey(activity_id) == true)
                                        {
                                            activity_id = cod_act + "@[" + indice++ + "]";
                                        }
                                        duplicados[cod_act].Add(activity_id);
                                    }
                                    ActivityNode activity_node = new ActivityNode
                                    {
                                        TempId = activity_id,
                                        Name = SafeGetString(json_act, "nom_actividad"),
                                        Unit = SafeGetString(json_act, "und_actividad"),
                                        Description = SafeGetString(json_act, "nom_actividad"),
                                        Actualcost = json_act["costo_ejecutado"]?.Value<double?>() ?? 0
                                    };
                                    Act_node = activity_node;
                                    // The budgeted quantity is stored as a single enabled
                                    // measurement line: Length holds cantidad_ppto, with one
                                    // repeat and the other dimensions set to 0.
                                    CPropertyItem cantidad_total = new CPropertyItem
                                    {
                                        Name = "Cantidad Total",
                                        Units = Act_node.Unit,
                                        ItemRepeats = 1,
                                        Length = json_act["cantidad_ppto"]?.Value<double?>() ?? 0,
                                        Width = 0,
                                        Wide = 0,
                                        IsEnabled = true
                                    };
                                    Act_node.AddQuantity(cantidad_total, false, false);

                                    double? cantidad_ejecutada = json_act["cantidad_ejecutada"]?.Value<double>();
                                    // Percent executed is 100 × executed ÷ total, e.g. 25 of 200
                                    // gives 12.5. The check skips activities with a zero total,
                                    // and a missing cantidad_ejecutada makes the result null.
                                    if (Act_node.TotalQuantity != 0)
                                    {
                                        Act_node.Tpcexecuted = ((100 * cantidad_ejecutada) / Act_node.TotalQuantity);
                                    }

                                    activities.Add(Act_node);
                                    nodes_by_id.Add(Act_node.TempId, Act_node);
                                    capitulo_node.AddChildren(Act_node);
                                    string nombre_act = Act_node.Name ?? "";
                                    // Progress text cuts the name to 45 characters and appends "
                                    // ..." when it was longer.
                                    Application.Current.Dispatcher.Invoke(() => dp.agragar_linea("\tActividad: " + cont_act.ToString() + "/" + total_act.ToString() + ":\t" + cod_act + ": " + nombre_act.Substring(0, Math.Min(nombre_act.Length, 45)) +
                                        ((nombre_act.Length > 45) ? " ..." : "")),
                                        System.Windows.Threading.DispatcherPriority.Render);
                                    JArray json_recursos = null;

                                    // Resources are fetched by id_actividad rather than by the
                                    // code, so activities with suffixed ids still get their own
                                    // resources.
                                    try
                                    {
                                        string query_resources = "?cod_empresa=" + dialogo.Sel_Empresa + "&cod_obra=" + dialogo.Sel_Obra + "&id_actividad=" + id_actividad;
                                        response = OWebRequest(url + "/resources" + query_resources, null, "GET", null, headers);
                                        json_recursos = (JArray)JsonConvert.DeserializeObject(response);
                                    }
                                    catch (Exception ex)
                                    {
                                        dp.Close();
                                        System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                                        System.Windows.MessageBox.Show(Resources.Connectivity_Error + "\n" + ex.Message, Resources.Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                                        return new Edificar_Web_Result { Activities = null, Resources = null, ProjectName = null };
                                    }
                                    foreach (JObject json_recursos_parse in json_recursos.Cast<JObject>())
                                    {
                                        string tipo = SafeGetString(json_recursos_parse, "tipo");
                                        // A failed parse leaves the value at 0. This means a
                                        // missing incidencia adds nothing and a missing distancia
                                        // zeroes transport consumption.
                                        double.TryParse(SafeGetString(json_recursos_parse, "incidencia"), out double incidencia);
                                        double.TryParse(SafeGetString(json_recursos_parse, "distancia"), out double distancia);
                                        double.TryParse(SafeGetString(json_recursos_parse, "factor_prest"), out double factor_prest);
                                        double.TryParse(SafeGetString(json_recursos_parse, "valor_inicial"), out double valor_inicial);
                                        double.TryParse(SafeGetString(json_recursos_parse, "valor_actual"), out double valor_actual);
                                        recurso = new Resource
                                        {
                                            ID = SafeGetString(json_recursos_parse, "cod_item"),
                                            Name = SafeGetString(json_recursos_parse, "nom_item") ?? "No Name",
                                            Unit = SafeGetString(json_recursos_parse, "unidad"),
                                            MaximunAvalability = 1,
                                            CostByConsuption = importar_pbasico_actual
                                                ? json_recursos_parse["pbasico_actual"]?.Value<double>()
                                                : json_recursos_parse["pbasico_inicial"]?.Value<double>()
                                        };
                                        // Consumption starts as the quantity parsed from cantidad,
                                        // or 0 if the parse fails.
                                        double.TryParse(SafeGetString(json_recursos_parse, "cantidad"), out recurso.Consumption);
                                        if (tipo != "H")
                                        {
                                            // Waste or incidence is applied to every type except
                                            // "H". For example, a cantidad of 10 with incidencia 5
                                            // gives 10.5.
                                            recurso.Consumption *= ((1 + (incidencia / 100)));
                                        }
                                        switch (tipo)
                                        {
                                            // For type "H", the base price is moved into
                                            // Consumption, unit cost becomes 1 and unit becomes
                                            // "%".
                                            case "H":
                                                recurso.Chapter = "0";
                                                recurso.Consumption = (double)recurso.CostByConsuption;
                                                recurso.CostByConsuption = 1;
                                                recurso.Unit = "%";
                                                break;

                                            case "T":
                                                recurso.Chapter = "0";
                                                // Transport consumption is scaled by distance, e.g.
                                                // 10.5 × 3 = 31.5.
                                                recurso.Consumption = recurso.Consumption * distancia;
                                                break;

                                            case "O":
                                                recurso.Chapter = "1";
                                                // Labour cost is multiplied by factor_prest when it
                                                // is positive and left as is otherwise, e.g. 50000 ×
                                                // 1.5 = 75000.
                                                recurso.CostByConsuption = recurso.CostByConsuption * (factor_prest > 0 ? factor_prest : 1);
                                                recurso.WorkByDay = Variables.JornadaRecursos;
                                                break;

                                            case "E":
                                                recurso.Chapter = "2";
                                                recurso.WorkByDay = Variables.JornadaRecursos;
                                                break;

                                            case "M":
                                                recurso.Chapter = "3";
                                                break;

                                            case "A":
                                                recurso.Chapter = "4";
                                                break;

                                            case "V":
                                                recurso.Chapter = "5";
                                                break;

                                            // Types not listed above fall into chapter "10".
                                            default:
                                                recurso.Chapter = "10";
                                                break;
                                        }
                                        if (!resources.ContainsKey(recurso.ID))
                                        {
                                            resources.Add(recurso.ID, recurso);
                                        }
                                        // Each resource row is added to the current activity with
                                        // its own adjusted consumption, even when the shared
                                        // dictionary already had that code.
                                        Act_node.AddResource(recurso, recurso.Consumption);
                                    }
                                }
                            }
                        }
                    }
                }
                dp.Close();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                // Lists the repeated codes, adding "Y mas ..." and stopping once the 21st code has
                // been written.
                if (duplicados.Count > 0)
                {
                    string mensaje = "las siguientes actividades tienes Ids duplicados y se han reindexado:";
                    int contador = 0;
                    foreach (string cod_duplicado in duplicados.Keys)
                    {
                        contador++;
                        mensaje += "\n\t" + cod_duplicado;
                        if (contador > 20)
                        {
                            mensaje += "\nY mas ...";
                            break;
                        }
                    }
                    mensaje += "\n" + new string('-', 70);
                    mensaje += "\nImportante:";
                    mensaje += "\n    La existencia de Ids duplicados imposibilita la automatización";
                    mensaje += "\n    con modelos BIM.";
                    mensaje += "\n" + new string('-', 70);
                    System.Windows.MessageBox.Show(mensaje, "Ids Duplicados", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
                // Successful result: the flat node list with the project first, resources by code,
                // the project id and the selected currency.
                return new Edificar_Web_Result { Activities = activities, Resources = resources, ProjectName = activities[0].TempId, Currency = currency };
            }
            catch (Exception ex)
            {
                // The message includes the ids of the last frente, chapter, activity and resource
                // reached, which shows where the import stopped.
                dp.Close();
                System.Windows.MessageBox.Show(ex.Message + "\n" +
                    "\nFrente:\t" + frente_node.TempId +
                    "\nCapítulo:\t" + capitulo_node.TempId +
                    "\nActividad:\t" + Act_node.TempId +
                    "\nRecurso:\t" + recurso.ID, Resources.Error, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return new Edificar_Web_Result { Activities = null, Resources = null, ProjectName = null };
            }
        }

        /// <summary>
        /// Returns a property's value as trimmed text, or null when the object is null, the name is
        /// blank, the property is missing, its JSON value is null, or the text is empty after
        /// trimming. Non-string tokens are converted with ToString, so numbers arrive as text for
        /// the double.TryParse calls above.
        /// </summary>
        private static string SafeGetString(JObject obj, string propertyName)
        {
            if (obj == null || string.IsNullOrWhiteSpace(propertyName))
                return null;

            var value = obj[propertyName];

            if (value == null || value.Type == JTokenType.Null)
                return null;

            var str = value.ToString().Trim();
            return string.IsNullOrEmpty(str) ? (string)null : str;
        }

        /// <summary>
        /// Sends one HTTP request and returns the whole response body as a string. Headers are
        /// copied onto the request, a body is written only when one is given, and a non-success
        /// status surfaces as an exception from GetResponse that the callers catch.
        /// </summary>
        private static string OWebRequest(string url, string body, string method,
    string contentType = null, Dictionary<string, string> headers = null)
        {
            string json = null;

            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
            // The timeout is in milliseconds and applies to each request, not to the whole import.
            http.Timeout = 300000; // 5 minutes

            if (contentType != null)
                http.ContentType = contentType;

            if (headers != null)
            {
                foreach (var header in headers)
                    http.Headers.Add(header.Key, header.Value);
            }

            http.Method = method;

            // Callers here pass null, so GET requests are sent without a request stream.
            if (body != null)
            {
                using (var streamWriter = new System.IO.StreamWriter(http.GetRequestStream()))
                {
                    streamWriter.Write(body);
                    streamWriter.Flush();
                }
            }

            using (var response = (HttpWebResponse)http.GetResponse())
            using (var streamReader = new System.IO.StreamReader(response.GetResponseStream()))
            {
                json = streamReader.ReadToEnd();
            }

            return json;
        }

        /// <summary>
        /// One company and work entry from "/projects". It feeds the selection dialog and the
        /// currency and name lookups. Its moneda is overwritten with the normalized code.
        /// </summary>
        public class Code_Name
        {
            public string id_empresa { get; set; }
            public string cod_empresa { get; set; }
            public string nom_empresa { get; set; }
            public string moneda { get; set; }
            public string id_obra { get; set; }
            public string cod_obra { get; set; }
            public string nom_obra { get; set; }
            public DateTime fec_obra { get; set; }

            public Code_Name() { }
        }

        /// <summary>
        /// Value returned by the import. On a cancel or error, Activities, Resources and
        /// ProjectName are null and Currency is left unset.
        /// </summary>
        public class Edificar_Web_Result
        {
            public List<ActivityNode> Activities;
            public Dictionary<string, Resource> Resources;
            public string ProjectName;
            public string Currency;
        }
    }
}
