/*
 * Imports a project from a database in two steps. DBConnect loads the list of projects, and
 * DBImport loads the selected one, each on a BackgroundWorker, so the query runs off the UI
 * thread. Three grids (connection, loading, projects) are switched so that only one is visible at
 * a time. A string worker result means failure. A successful import fills result through
 * ParseEdificarProject and closes the window, so a caller that finds result still null knows
 * nothing was imported.
 */
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para import_edificar_db.xaml
    /// </summary>
    public partial class ImportEdificar_DB : Window
    {
        /// <summary>
        /// Set only on a successful import; stays null if the window is closed any other way.
        /// </summary>
        public List<ActivityNode> result;

        public ImportEdificar_DB()
        {
            InitializeComponent();

            this.Owner = Application.Current.MainWindow;

            // Saved server, database and user are filled in only when the stored database name is
            // non-empty; the password is never stored or prefilled.
            if (Variables.EdificarDatabase != "")
            {
                tb_server.Text = Variables.EdificarServer;
                tb_database.Text = Variables.EdificarDatabase;
                tb_usermane.Text = Variables.EdificarUser;
            }
        }

        void DBConnect(object sender, RoutedEventArgs e)
        {
            // Values are copied to locals on the UI thread because the DoWork lambda runs on a
            // worker thread and must not touch the controls.
            string server = tb_server.Text;
            string username = tb_usermane.Text;
            string password = tb_password.Password;
            string database = tb_database.Text;

            BackgroundWorker loadFile = new BackgroundWorker();
            loadFile.WorkerReportsProgress = false;
            loadFile.DoWork += (isender, ie) =>
            {
                try
                {
                    ie.Result = Objetos.EdificarProject.GetProjects(server, database, username, password);
                }
                catch (Exception ex)
                {
                    // Exceptions are turned into their message so the completion handler can tell
                    // failure apart by the result's type.
                    ie.Result = ex.Message;
                }
            };
            // Runs back on the UI thread that started the worker, so it can update the controls.
            loadFile.RunWorkerCompleted += (isender, ie) =>
            {
                if (ie.Result is string)
                {
                    MessageBox.Show((string)ie.Result, Lanravio.Properties.Resources.Import_error, MessageBoxButton.OK, MessageBoxImage.Error);
                    gr_connection.Visibility = Visibility.Visible;
                    gr_loading.Visibility = Visibility.Hidden;
                    // On failure the connection form comes back so the user can correct the
                    // settings and retry.
                    gr_projects.Visibility = Visibility.Hidden;
                }
                else
                {
                    dg_projects.Items.Clear();
                    dg_projects.ItemsSource = (List<Objetos.EdificarProject>)ie.Result;
                    gr_connection.Visibility = Visibility.Hidden;
                    gr_loading.Visibility = Visibility.Hidden;
                    gr_projects.Visibility = Visibility.Visible;

                    // Connection settings are remembered only after a successful query, so a
                    // failed attempt does not overwrite the last working values.
                    Variables.EdificarServer = tb_server.Text;
                    Variables.EdificarDatabase = tb_database.Text;
                    Variables.EdificarUser = tb_usermane.Text;
                }
            };

            gr_connection.Visibility = Visibility.Hidden;
            gr_loading.Visibility = Visibility.Visible;
            gr_projects.Visibility = Visibility.Hidden;
            loadFile.RunWorkerAsync();
        }

        void DBImport(object sender, RoutedEventArgs e)
        {
            // With no project selected the click does nothing and the projects grid stays visible.
            if (dg_projects.SelectedValue == null) return;
            Objetos.EdificarProject project = (Objetos.EdificarProject)dg_projects.SelectedValue;

            BackgroundWorker loadFile = new BackgroundWorker();
            loadFile.WorkerReportsProgress = false;
            loadFile.DoWork += (isender, ie) =>
            {
                try
                {
                    ie.Result = Objetos.EdificarProject.LoadEdificarProject(project, null);
                }
                catch (Exception ex)
                {
                    ie.Result = ex.Message;
                }
            };
            loadFile.RunWorkerCompleted += (isender, ie) =>
            {
                if (ie.Result is string)
                {
                    MessageBox.Show((string)ie.Result, Lanravio.Properties.Resources.Import_error, MessageBoxButton.OK, MessageBoxImage.Error);
                    gr_connection.Visibility = Visibility.Hidden;
                    gr_loading.Visibility = Visibility.Hidden;
                    // On failure the projects list is shown again rather than the connection form,
                    // so another project can be picked.
                    gr_projects.Visibility = Visibility.Visible;
                }
                else
                {
                    Objetos.EdificarProject p = (Objetos.EdificarProject)ie.Result;

                    result = ParseEdificarProject(p);

                    gr_connection.Visibility = Visibility.Hidden;
                    gr_loading.Visibility = Visibility.Hidden;
                    gr_projects.Visibility = Visibility.Visible;

                    Close();
                }
            };

            gr_connection.Visibility = Visibility.Hidden;
            gr_loading.Visibility = Visibility.Visible;
            gr_projects.Visibility = Visibility.Hidden;
            loadFile.RunWorkerAsync();
        }

        /// <summary>
        /// Flattens the three-level project into one list in pre-order: each line becomes a root
        /// node, each level that has activities becomes a child node under it, and each activity
        /// becomes a leaf under that level. For example, one line with an empty level and a level
        /// of two activities yields four nodes: root, level, activity, activity. Levels without
        /// activities produce no node.
        /// </summary>
        public static List<ActivityNode> ParseEdificarProject(Objetos.EdificarProject nProject)
        {
            List<ActivityNode> nodes = new List<ActivityNode>();
            Dictionary<string, Resource> resources = new Dictionary<string, Resource>();
            foreach (Objetos.EdificarResource res in nProject.EdificarResources.Values)
            {
                Resource r;

                r = new Resource
                {
                    ID = res.Codrec,
                    Unit = res.Undrec,
                    Name = res.Nomrec,
                    CostByConsuption = res.Preuni,
                    Chapter = res.Chap,
                    WorkByDay = 1
                };
                // Add throws if two resources share the same code, which aborts the whole parse.
                resources.Add(r.ID, r);
            }

            ActivityNode nRoot = null;
            ActivityNode parent1 = null;
            ActivityNode node = null;

            for (int i = 0; i < nProject.EdificarLines.Count; i++)
            {
                Objetos.EdificarLine nLevel1 = nProject.EdificarLines[i];
                nRoot = new ActivityNode
                {
                    Id = nLevel1.Codfre,
                    Name = nLevel1.Nomfre,
                    TempId = nLevel1.Codfre
                };
                nodes.Add(nRoot);

                for (int j = 0; j < nLevel1.EdificarLevels.Count; j++)
                {
                    Objetos.EdificarLevel nlevel2 = nLevel1.EdificarLevels[j];
                    if (nlevel2.EdificarActivities.Count > 0)
                    {
                        parent1 = new ActivityNode
                        {
                            Id = nlevel2.Codcom.Trim(),
                            Name = nlevel2.Nomcap.Trim(),
                            TempId = nlevel2.Codcom.Trim()
                        };
                        nodes.Add(parent1);

                        for (int k = 0; k < nlevel2.EdificarActivities.Count; k++)
                        {
                            Objetos.EdificarActivity nnode = nlevel2.EdificarActivities[k];
                            {
                                node = new ActivityNode
                                {
                                    Id = nnode.Codalt.Trim(),
                                    Name = nnode.Nomana.Trim(),
                                    Unit = nnode.Undana.Trim(),
                                    Description = nnode.Descriptor.Trim(),
                                    Quantity = nnode.Canana,
                                    Duration = nnode.Duration,
                                    Tpcexecuted = (int)nnode.Poreje,
                                    Actualcost = nnode.Cosact,
                                    TempId = nnode.Codalt.Trim()
                                };

                                foreach (KeyValuePair<string, double> kv in nnode.EdificarResources)
                                    node.AddResource(resources[kv.Key], kv.Value, false);

                                if (nnode.Canana > 0)
                                    Console.WriteLine("");

                                // The activity's quantity is also recorded as an imported quantity
                                // assignment, so it can later be told apart from the quantities
                                // that are linked.
                                node.Quantities.Add(new PropertyItemAssignment() { DoubleValue = nnode.Canana, IsImportedQuantity = true, Units = "Quantity" });

                                parent1.AddChildren(node);
                                nodes.Add(node);
                            }
                        }

                        // The level is attached to its root only after all of its activities have
                        // been added to it.
                        nRoot.AddChildren(parent1);
                    }
                }
            }

            return nodes;
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in a text box starts the connection as though the connect button had been
            // clicked, passing a null sender and null event args.
            if (e.Key == Key.Return || e.Key == Key.Return)
            {
                DBConnect(null, null);
                return;
            }
            if (e.Key == Key.Escape)
            {
                Close();
                return;
            }
        }
    }
}
