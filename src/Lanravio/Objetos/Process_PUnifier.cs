/*
 * Imports a project from a remote REST service into ActivityNode and Resource objects through a
 * sequence of modal dialogs and HTTP calls. The user first enters a base URL and token, and the
 * token is sent as the Authorization header on every request; the project list and base currency
 * are then fetched and a project is chosen. Business-process records for that project are read
 * with their line items, the user picks one work package, and each record of that package becomes
 * a leaf activity under a root node, with intermediate nodes built from its code path and
 * resources attached from its line items. The project's cost breakdown then names the placeholder
 * nodes. Cancelling any dialog returns a result whose lists are null.
 */
using Newtonsoft.Json.Linq;
using Lanravio.Dialogos;
using Smart.Dialogos;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Threading;

namespace Lanravio.Objetos
{
    public static class Process_PUnifier
    {
        /*
            ImportProject
        */
        public static PUnifierdResult Procesar_PUnifier()
        {
            // currency stays empty and the lists stay empty until the login dialog succeeds; the
            // same dialog type is reused in three view modes, each built with the lists as they
            // stand at that point.
            string currency = "";
            List<ProjectClassificacion> infoProbr = new List<ProjectClassificacion>();
            List<string> estados = new List<string>(new string[] { "All" });

            string url = "";
            string token = "";

            //* Get UrlBase and Connection Parameters  *//
            Import_PUnifier argsd = new Import_PUnifier(infoProbr,estados, Import_PUnifier.ViewMode.LogiIn)
            {
                Topmost = true
            };
            argsd.ShowDialog();
            // Only an explicit false counts as cancelling; the returned result also leaves
            // Currency null.
            if (argsd.DialogResult == false)
            {
                return new PUnifierdResult() { Activities = null, Resources = null, Project = null };
            }

            url = argsd.Url;
            token = argsd.Token;
            argsd.Close();

            var head = new Dictionary<string, string>
                {
                    { "Authorization", token}
                };



            DialogoProgreso dp = new DialogoProgreso("Importing Primavera Unifier DataBase", "Importing Primavera Unifier", false);
            dp.Show();
            // Invoke runs synchronously, so SetOwner has completed before the requests below
            // start; the same call follows each progress update further down.
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                dp.SetOwner();
            }), DispatcherPriority.Render);

            // Get Project List

            JObject projL = null;
            // Only the project list request is guarded: a failure here closes the progress window,
            // shows the message and returns an empty result, while errors from later requests
            // propagate to the caller.
            try
            {
                projL = JObject.Parse(OWebRequest(url + "/admin/projectshell", null, "GET", null, head));
            }
            catch (Exception ex)
            {
                dp.Close();
                MessageBox.Show(Properties.Resources.Connectivity_Error + "\n" + ex.Message, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
                return new PUnifierdResult() { Activities = null, Resources = null, Project = null };
            }

            currency = JObject.Parse(OWebRequest(url + "/exchange", null, "GET", null, head))["data"]["base_currency"].ToString();
            // The base currency text carries the code in parentheses, and only the code is kept.
            // For example, with "Euro (EUR)", start is 6, end is 9, and Substring(6, 3) yields
            // "EUR"; without "(" start becomes 0, and without ")" end is -1 and Substring throws.
            int start = currency.IndexOf("(") + 1;
            int end = currency.LastIndexOf(")");
            currency = currency.Substring(start, end - start);


            // Both lists are rebuilt from the response, so the "All" entry given to the login
            // dialog is not part of the status list shown for project selection.
            JArray  lpq = (JArray)projL["data"];
            infoProbr = new List<ProjectClassificacion>();
            estados = new List<string>();

            foreach (JToken p in lpq)
            {
                // Entries are kept only when their first property holds a value; each distinct
                // status is added once, in order of first appearance.
                if (p.First.HasValues)
                {
                    ProjectClassificacion pq = new ProjectClassificacion()
                    {
                        Id = p["projectnumber"].Value<string>(),
                        Name = p["projectname"].Value<string>(),
                        Status = p["status"].Value<string>(),
                        Type = p["type"].Value<string>()
                    };
                    infoProbr.Add(pq);
                    if (!estados.Contains(pq.Status)) { estados.Add(pq.Status); }

                }
            }

            // Projects are ordered by Id with string CompareTo, which compares text rather than
            // numbers, so "10" sorts before "9".
            infoProbr.Sort((p, q) => { return p.Id.CompareTo(q.Id); });

            dp.Close();
            // GetProyects
            argsd = new Import_PUnifier(infoProbr, estados, Import_PUnifier.ViewMode.ProjectSelection);
            argsd.ShowDialog();
            // A null selection is treated as cancel; the dialog is only closed on the path that
            // continues.
            if (argsd.Sel_Project == null)
            {
                return new PUnifierdResult() { Activities = null, Resources = null, Project = null };
            }
            argsd.Close();
            var ppq = argsd.Sel_Project;



            //(2) Create activities and resource list:
            List<ActivityNode> Activities = new List<ActivityNode>();
            Dictionary<string, Resource> Resources = new Dictionary<string, Resource>();


            if (ppq != null)
            {
                Dictionary<string, ActivityNode> Acts = new Dictionary<string, ActivityNode>();

                // The business-process name and most field names come from the selection dialog;
                // the sync id, quantity and unit cost fields use fixed names.
                string bproccess = argsd.bproccess;

                // lfields maps the roles used below to line-item field names and bfields maps
                // roles to record field names; their values are joined with semicolons to tell the
                // service which fields to return.
                var lfields = new Dictionary<string, string>()
                {    { "resourceId",      argsd.ResId },
                    { "resourceUnit",    argsd.ResUnit },
                    { "resourceName",    argsd.ResName },
                    { "resourceConsumption",    argsd.ResConsup },
                    { "resourcePrice",    argsd.ResPrice  },
                    { "uuu_tab_id", "uuu_tab_id" },
                    { "wpid", "wpid" },
                };


                var bfields = new Dictionary<string, string>()
                {    { "activityId",      argsd.ActId },
                    { "activityName",    argsd.ActName },
                    { "activityUnit",    argsd.ActUnit },
                    { "activityWpid",    argsd.Actwpid  },
                    { "activitySyncId",  "record_no" },
                    { "activityQuantity",  "AMA_ER_CANTIDAD_TOTAL" },
                    { "activityUnitCost",  "AMA_ER_VALOR_UNITARIO_ACTVI" }
                };


                // The request asks for the records of the chosen business process together with
                // their line items, which arrive under _bp_lineitems on each record.
                JObject query = new JObject()
                {
                    ["bpname"] = (JToken)bproccess,
                    ["lineitem"] = "yes",
                    ["lineitem_fields"] = (JToken)String.Join(";", lfields.Values),
                    ["record_fields"] = String.Join(";", bfields.Values)
                };


                dp = new DialogoProgreso("Reading Project Work-Packages", "Importing Primavera Unifier", false);
                dp.Show();
                Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    dp.SetOwner();
                }), DispatcherPriority.Render);

                JObject lbpi = JObject.Parse(OWebRequest(url + "/bp/records/" + ppq.Id, query.ToString(Newtonsoft.Json.Formatting.None), "POST", null, head));


                // When data is not an array, no activities or resources are read, the CBS step
                // below still runs, and the result holds no root node.
                if (lbpi["data"] is JArray)
                {

                    JArray lrs = (JArray)lbpi["data"];


                    infoProbr = new List<ProjectClassificacion>();

                    // The work-package list offered for selection holds each distinct wpid once,
                    // with the id also used as its name.
                    foreach (JObject o in lrs)
                    {
                        string wpid = o[bfields["activityWpid"]].Value<string>();
                        if (infoProbr.Find((p) => { return p.Id == wpid; }) == null)
                        {
                            ProjectClassificacion pq = new ProjectClassificacion()
                            {
                                Id = wpid,
                                Name = wpid,
                            };
                            infoProbr.Add(pq);
                        }
                    }


                    dp.Close();
                    argsd = new Import_PUnifier(infoProbr, estados, Import_PUnifier.ViewMode.SubProjectSelection);
                    argsd.ShowDialog();
                    // Cancelling here returns the empty result; the progress window was already
                    // closed above.
                    if (argsd.Sel_SubProject == null)
                    {
                        return new PUnifierdResult() { Activities = null, Resources = null, Project = null };
                    }
                    var subProject = argsd.Sel_SubProject;



                    string[] sep = { "~~" };

                    string Project = ppq.Id;

                    // The root node is the first activity in the list and is keyed by "project:
                    // wpid"; every chain of intermediate nodes starts from it through
                    // Activities[0].
                    var raiz = new ActivityNode
                    {
                        TempId = Project + ": " + subProject.Id,
                        Name = ppq.Name + ": " + subProject.Id,
                            Unit = "",
                            Description = "Project Imported from PUnifier: " + Project + ": " + ppq.Name + " / WPID: " + subProject.Id

                        };
                        Activities.Add(raiz);
                        Acts.Add(raiz.TempId, raiz);



                        if (lrs.Count > 0)
                        {

                            foreach (JObject o in lrs)

                            {
                                string code = o[bfields["activityId"]].Value<string>();
                                string wpid = o[bfields["activityWpid"]].Value<string>();

                                // Records from other work packages, or without a wpid, are
                                // skipped, so only the chosen package is imported.
                                if (wpid == null || wpid != subProject.Id)
                                {
                                    continue;
                                }

                                // The record code is a path split on "~~", and its last part is
                                // the activity code. For example, "A~~B~~C" gives items A, B and C
                                // with code C: A is found or created under the root, B under A,
                                // and C is then added as a leaf under B.
                                string[] items = code.Split(sep, StringSplitOptions.None);
                                code = items[items.Length - 1];

                                // A code already seen is ignored together with its line items, so
                                // the first record with that code defines the leaf and its
                                // resources.
                                if (!Acts.ContainsKey(code))
                                {


                                    ActivityNode pnode = Activities[0];

                                    for (int i = 0; i < items.Length - 1; i++)
                                    {
                                        ActivityNode a;
                                        // Missing path nodes are created with the placeholder name
                                        // "NA", which the CBS step may later replace; existing
                                        // ones are reused, so records sharing a prefix share their
                                        // parent nodes.
                                        if (!Acts.TryGetValue(items[i], out a))
                                        {
                                            a = new ActivityNode
                                            {
                                                TempId = items[i],
                                                Name = "NA",
                                                Unit = "",
                                                Description = "NA"
                                            };
                                            Activities.Add(a);
                                            Acts.Add(a.TempId, a);
                                            pnode.AddChildren(a);
                                        }
                                        pnode = a;
                                    }

                                    var act = new ActivityNode
                                    {
                                        TempId = code,
                                        Name = o[bfields["activityName"]].Value<string>(),
                                        Unit = o[bfields["activityUnit"]].Value<string>(),
                                        Description = "No description",
                                        IsFinal = true,
                                    };

                                    dp.agragar_linea("Reading Cost Item: " + act.TempId);
                                    Application.Current.Dispatcher.Invoke(new Action(delegate
                                    {
                                        dp.SetOwner();
                                    }), DispatcherPriority.Render);

                                    // The quantity is stored as a single measurement whose length
                                    // holds the record's total quantity, with width and wide set
                                    // to 0.
                                    CPropertyItem measurement = new CPropertyItem
                                    {
                                        Units = act.Unit,
                                        ItemRepeats = 1,
                                        Length = o[bfields["activityQuantity"]].Value<double>(),
                                        Width = 0,
                                        Wide = 0,
                                        IsEnabled = true,
                                    };
                                    act.AddQuantity(measurement, false, false);


                                    Activities.Add(act);
                                    Acts.Add(act.TempId, act);
                                    pnode.AddChildren(act);

                                    // A record without line items gets an empty array, so the leaf
                                    // is kept with no resources.
                                    JArray resources = ((JArray)o["_bp_lineitems"]) ?? new JArray();

                                foreach (JObject li in resources)

                                    {



                                    string codrec = li[lfields["resourceId"]].Value<string>();

                                    // Line items whose resource id is null are skipped.
                                    if (codrec == null)
                                    {
                                        continue;
                                    }

                                    // Resource data comes from the first line item that carries a
                                    // code; later items with that code only add consumption to
                                    // their own activity.
                                    if (!Resources.TryGetValue(codrec, out Resource resource))
                                    {
                                        resource = new Resource()
                                        {
                                            ID = codrec,
                                            Unit = li[lfields["resourceUnit"]].Value<string>(),
                                            Name = li[lfields["resourceName"]].Value<string>(),
                                            CostByConsuption = li[lfields["resourcePrice"]].Value<double>(),
                                        };

                                        // The chapter follows the code's first letter regardless
                                        // of case: L gives 1, H gives 2, M gives 3, S gives 4, P
                                        // gives 5 and Z gives 6, while any other letter leaves
                                        // Chapter unset.
                                        switch (codrec.Substring(0, 1))
                                        {
                                            case "L":
                                            case "l":
                                                resource.Chapter = ("1");
                                                break;
                                            case "H":
                                            case "h":
                                                resource.Chapter = ("2");
                                                break;
                                            case "M":
                                            case "m":
                                                resource.Chapter = ("3");
                                                break;
                                            case "S":
                                            case "s":
                                                resource.Chapter = ("4");
                                                break;
                                            case "P":
                                            case "p":
                                                resource.Chapter = ("5");
                                                break;
                                            case "Z":
                                            case "z":
                                                resource.Chapter = ("6");
                                                break;
                                            default: break;
                                        }

                                            Resources.Add(codrec, resource);
                                        }

                                    // Each line item's consumption is attached to the leaf
                                    // together with the shared resource instance.
                                    act.AddResource(resource, li[lfields["resourceConsumption"]].Value<double>());


                                    }
                                }


                            }

                        }

                }

                dp.Close();



                dp = new DialogoProgreso("Reading Project CBS", "Importing Primavera Unifier", false);
                dp.Show();
                Application.Current.Dispatcher.Invoke(new Action(delegate
                {
                    dp.SetOwner();
                }), DispatcherPriority.Render);


                // The cost breakdown is fetched with a POST that has no body; its entries only
                // rename path nodes that still hold the placeholder "NA", matched by code.
                JObject lcodigos = JObject.Parse(OWebRequest(url + "/cost/cbs/list/" + ppq.Id, null, "POST", null, head));

                // When data is an array or has no costcodes, no names are changed.
                if (!(lcodigos["data"] is JArray) && ((JObject)lcodigos["data"]).ContainsKey("costcodes"))
                {
                    JArray rscs = (JArray)lcodigos["data"]["costcodes"];


                    if (rscs.Count > 0)
                    {
                        foreach (JToken rsc in rscs)
                        {
                            string code = rsc["code"].Value<string>();
                            string item = rsc["item"].Value<string>();

                            if (Acts.ContainsKey(code) && Acts[code].Name == "NA")
                            {
                                Acts[code].Name = item;
                                dp.agragar_linea("Reading CBS Item :" + item);
                                Application.Current.Dispatcher.Invoke(new Action(delegate
                                {
                                    dp.SetOwner();
                                }), DispatcherPriority.Render);
                            }
                        }
                    }
                }

                dp.Close();

                }


            // Project is the chosen project's Id, and Activities starts with the root node when
            // records were read.
            return new PUnifierdResult() { Activities = Activities, Resources = Resources, Project = ppq.Id, Currency = currency };

        }

        /// <summary>
        /// Sends one synchronous HTTP request and returns the whole response body as a string. The
        /// timeout is 300000 ms, or five minutes; a body, when given, is written to the request
        /// stream before GetResponse, and a non-success status makes GetResponse throw
        /// WebException, which reaches the caller.
        /// </summary>
        private static string OWebRequest(string url, string body, string method, string contentType = null, Dictionary<string, string> headers = null)
        {
            string result = null;

            var httpReQ = (HttpWebRequest)WebRequest.Create(url);

            httpReQ.Timeout = 300000;

            if (contentType != null)
            {
                httpReQ.ContentType = contentType;
            }

            if (headers != null)
            {
                foreach (var head in headers)
                {
                    // Headers are added as given, so the token reaches the service exactly as the
                    // user entered it.
                    httpReQ.Headers.Add(head.Key, head.Value);
                }
            }

            httpReQ.Method = method;

            if (body != null)
            {
                using (var streamWriter = new StreamWriter(httpReQ.GetRequestStream()))
                {
                    streamWriter.Write(body);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
            }

            var httpResponse = (HttpWebResponse)httpReQ.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                result = streamReader.ReadToEnd();
            }

            return result;
        }

        /// <summary>
        /// Row used for both the project list and the work-package list shown in the selection
        /// dialog; work packages fill only Id and Name.
        /// </summary>
        public class ProjectClassificacion
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Status { get; set; }
            public string Type { get; set; }
        }
        /// <summary>
        /// Import result; on cancel, Activities, Resources and Project are null.
        /// </summary>
        public class PUnifierdResult
        {
            public List<ActivityNode> Activities;
            public Dictionary<string, Resource> Resources;
            public string Project;
            public string Currency;
        }
    }
}
