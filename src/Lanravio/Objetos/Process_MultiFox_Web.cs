/*
 * Imports a construction budget from a SQL Server database into the project's activity and
 * resource model. The user is walked through four modal steps of Import_MultiFox_Web: connection
 * details, mapping source groups to project chapters, choosing Codigo or CodigoBIM as item id, and
 * choosing between the general tables or one specific budget. ProcesarMultiFoxWeb drives the whole
 * flow. The Read_ helpers each open the one shared SqlConnection, load a whole table into a
 * dictionary keyed by its id column, and close it again, so they run strictly one after another.
 * Local builder functions turn those tables, held in static fields, into Resources and
 * ActivityNodes, which come back in a MultiFoxWebResult; every cancel or caught error returns that
 * result with null lists.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Lanravio.Objetos;
using Smart.Dialogos;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;

namespace Lanravio.Objetos
{
    /// <summary>
    /// All loaded tables and results live in static fields that each run reassigns, so two runs at
    /// the same time would overwrite each other's tables and results.
    /// </summary>
    public static class Process_MultiFox_Web
    {

        /// <summary>
        /// Keyed by IdMoneda. It is used only to turn the selected budget's company currency id
        /// into its Abreviatura.
        /// </summary>
        private static Dictionary<string, Moneda> currencies;
        /// <summary>
        /// Keyed by IdUnidadMedida. Every resource and activity takes its unit abbreviation from
        /// here, and an id missing from this table throws KeyNotFoundException, which ends the
        /// import through the enclosing catch.
        /// </summary>
        private static Dictionary<string, UnidadMedida> UnidadesMedida;
        /// <summary>
        /// Keyed by IdGrupo. LanravioChapter_Id and LanravioChapter_Name are set by this class and
        /// the mapping dialog, not read from the database; the chapter id decides the Chapter of
        /// every resource built from that group.
        /// </summary>
        private static Dictionary<string, Grupo> grupos;
        /// <summary>
        /// Keyed by IdInsumo. The budget branch also searches it by Codigo and by IdInsumo with
        /// linear scans.
        /// </summary>
        private static Dictionary<string, InsumoGral> insumosGral;
        /// <summary>
        /// Keyed by the IdAnalisisUnitario column (stored as IdPUnitario), which is the same id the
        /// detail rows carry. That is how the details join to their unit analysis.
        /// </summary>
        private static Dictionary<string, PUnitarioGral> punitariosGral;
        /// <summary>
        /// Keyed by detail id. Each row links one unit analysis to one supply with a quantity, a
        /// waste factor and a subtotal percent.
        /// </summary>
        private static Dictionary<string, DetallesUnitario> pudetalles;

        /// <summary>
        /// Keyed by IdTercero, yet looked up with a project's IdEmpresa. The budget currency only
        /// resolves when those two ids agree.
        /// </summary>
        private static Dictionary<string, MonedaEmpresa> monedasempresas;
        /// <summary>
        /// Filled just before the source dialog opens and replaced on every run, together with
        /// proyectos and presupuestos.
        /// </summary>
        public static Dictionary<string, NombreEmpresa> empresas;
        public static Dictionary<string, Proyecto> proyectos;
        public static Dictionary<string, Presupuesto> presupuestos;

        /// <summary>
        /// Initialised once from Variables.ProjectCurrency when the type is first used. The budget
        /// branch overwrites it with the company currency and nothing resets it, so a later general
        /// import returns the currency of the last budget import.
        /// </summary>
        static string currency = Variables.ProjectCurrency;

        /// <summary>
        /// These four tables are filled only when a specific budget is imported; the general branch
        /// never reads them.
        /// </summary>
        private static Dictionary<string, Capitulo> capitulos;
        private static Dictionary<string, InsumosPresupuesto> insumospresupuesto;
        private static Dictionary<string, PUnitarioPresupuesto> punitariospresupuesto;
        private static Dictionary<string, CantidadesObra> cantidadesObra;

        /// <summary>
        /// Rows returned by the external valor-causado query. Chapters, units and supplies of the
        /// budget tree are found by grouping these rows by their code columns.
        /// </summary>
        private static List<BudgetValues> DatosPresupuesto;

        /// <summary>
        /// Result resources keyed by their chosen id (Codigo or CodigoBIM). A second resource with
        /// the same id is not added and is reported through duplicados instead.
        /// </summary>
        private static Dictionary<string, Resource> Resources;
        /// <summary>
        /// Flat list of every ActivityNode created, root included. Parent links are set separately
        /// with AddChildren.
        /// </summary>
        private static List<ActivityNode> Activities;

        private static Proyect project;

        /// <summary>
        /// Connection settings filled from the settings XML before the first dialog and written
        /// back after it. They keep their values between calls.
        /// </summary>
        private static string datasource;
        private static string catalog;
        private static string userid;
        private static string password;
        private static bool rememberpassword = false;

        /// <summary>
        /// Returns a full result only when all four dialogs are accepted and no read or build step
        /// throws. In every other case Activities, Resources and Project are null, and Currency
        /// holds the current value of the static field.
        /// </summary>
        public static MultiFoxWebResult ProcesarMultiFoxWeb(Proyect pr)
        {
            project = pr;
            // Fresh collections on each call, so a previous import's nodes and resources are never
            // mixed into this one.
            Activities = new List<ActivityNode>() { };
            Resources = new Dictionary<string, Resource>();


            // Prefills the connection dialog with the stored values. A non-empty stored password
            // also pre-ticks the save-password box.
            Load_MultiFx_Fields();
            if (password != "") { rememberpassword = true; }


            // Step one, fase 1, collects the connection settings. The window is 720 by 380.
            Import_MultiFox_Web p = new Import_MultiFox_Web() { fase = 1 };
            p.tb_DataSource.Text = datasource;
            p.tb_Catalog.Text = catalog;
            p.tb_UserID.Text = userid;
            p.tb_password.Password = password;
            p.cb_savepassword.IsChecked = rememberpassword;


            p.Width = 300 + 420;
            p.Height = 220 + 160;
            p.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            p.ShowDialog();

            // accept stays false when the user cancels, and nothing has been read yet at this
            // point.
            if (!p.accept)
            {
                return new MultiFoxWebResult { Activities = null, Resources = null, Project = null, Currency = currency };
            }

            // The edited values are copied back and saved at once, so they are kept even if the
            // connection then fails.
            datasource = p.tb_DataSource.Text;
            catalog = p.tb_Catalog.Text;
            userid = p.tb_UserID.Text;
            password = p.tb_password.Password;
            rememberpassword = p.cb_savepassword.IsChecked.Value;
            // The password is written only when the save box is ticked; otherwise an empty value
            // is stored in its place.
            Save_MultiFox_Fields();


            // Only the server, catalog, user and password are set; every other connection option
            // keeps the builder's default.
            var constructor = new SqlConnectionStringBuilder()
            {
                DataSource = datasource,
                InitialCatalog = catalog,
                UserID = userid,
                Password = password
            };
            string s = constructor.ConnectionString;

            // One connection object is shared by every Read_ helper. Each helper opens and closes
            // it, so the object is never left open between reads.
            SqlConnection con = new SqlConnection(s);

            // One progress window serves the whole import. It is hidden while a modal dialog is
            // up, shown again for each reading phase, and closed on every exit path.
            DialogoProgreso dp = new DialogoProgreso("Importing MultiFox Azure DataBase", "Importing MultiFox Azure DataBase", false) { ReportaProgreso = true };

            // Dispatcher.Invoke runs the action synchronously on the UI dispatcher. The 50 ms
            // sleeps in later calls also run on that thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                dp.SetOwner();
                dp.Show();
            }), DispatcherPriority.Input);


            try
            {

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    dp.agragar_linea("Reading Main Tables");
                    Thread.Sleep(50);
                }), DispatcherPriority.Input);

                // Currencies, units and groups are read first because the mapping dialog needs the
                // groups, and every builder needs the units.
                currencies = Read_Currencies("SELECT * FROM Monedas", con);
                UnidadesMedida = new Dictionary<string, UnidadMedida>(Read_UnidadesMedida("SELECT * FROM UnidadesMedida", con));
                grupos = new Dictionary<string, Grupo>(Read_Grupos("SELECT * FROM Grupos", con));

                // Every group gets the chapter id stored for its Codigo in the shared equivalence
                // table. Unknown codes are stored as "0", so afterwards the table has an entry for
                // every group code. For example, a new group code gets "0" and the name of
                // project.Chapters[0].
                foreach (var gr in grupos)
                {
                    if (Variables.MultiFoxEquivalences.ContainsKey(gr.Value.Codigo))
                    {
                        gr.Value.LanravioChapter_Id = Variables.MultiFoxEquivalences[gr.Value.Codigo];
                    }
                    else
                    {
                        gr.Value.LanravioChapter_Id = "0";
                        Variables.MultiFoxEquivalences.Add(gr.Value.Codigo, "0");
                    }
                    // The chapter id is parsed as an index into project.Chapters. Ids that are not
                    // numeric or are out of range throw here and end the import through the
                    // catch below.
                    gr.Value.LanravioChapter_Name = gr.Value.LanravioChapter_Id != "" ? project.Chapters[int.Parse(gr.Value.LanravioChapter_Id)].Name : "";
                }

            }
            catch (Exception e)
            {

                // Any read or mapping failure closes the progress window, shows the exception
                // message and returns the empty result.
                dp.Close();

                MessageBox.Show(e.Message,
                    "MultiFox Azure Conection Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return new MultiFoxWebResult { Activities = null, Resources = null, Project = null, Currency = currency };
            }


            // The progress window is hidden so it does not sit over the modal dialog that follows.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                dp.Hide();
            }), DispatcherPriority.Input);




            // Step two, fase 2, shows the groups for mapping. GR receives the same Grupo objects
            // held in grupos, so chapter ids edited in the dialog change grupos directly. The
            // window is 720 by 480.
            p = new Import_MultiFox_Web() { fase = 2 };
            p.tb_title.Text = "Establece la equivalencia entre los grupos de MultiFox y los capítulos según FIEBDC.";
            p.GR = grupos.Values.ToList();
            p.Width = 300 + 420;
            p.Height = 220 + 260;
            p.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            p.ShowDialog();

            // The progress window still exists after the Hide above, so it is closed before
            // returning.
            if (!p.accept)
            {
                dp.Close();
                return new MultiFoxWebResult { Activities = null, Resources = null, Project = null, Currency = currency };
            }

            // The user's mapping overwrites the shared equivalence table, which the resource
            // builders read for every supply's chapter.
            foreach (var gr in grupos.Values)
            {
                Variables.MultiFoxEquivalences[gr.Codigo] = gr.LanravioChapter_Id;
            }

            // Each flag picks the id source: true uses Codigo, and false uses CodigoBIM, falling
            // back to Codigo whenever CodigoBIM is empty. The defaults are replaced by the
            // dialog's choices below.
            bool Import_Insumos_Codigo = true, Import_PUnitarios_Codigo = true, Import_Capitulo_Codigo = true;

            // Collects code-to-description pairs of items that lack CodigoBIM, used only for
            // warning messages. It is reassigned or added to by each check below.
            Dictionary<string, string> Vacias = new Dictionary<string, string>();

            // Step three, fase 3, shows the indexing choices at the dialog's default size.
            p = new Import_MultiFox_Web() { fase = 3 };
            p.tb_title.Text = "Selecciona los criterios de Indexación de los ítems.";
            p.ShowDialog();

            if (!p.accept)
            {
                dp.Close();
                return new MultiFoxWebResult { Activities = null, Resources = null, Project = null, Currency = currency };
            }
            Import_Insumos_Codigo = p.IndexInsumo_Cod;
            Import_PUnitarios_Codigo = p.IndexPUnitario_Cod;
            Import_Capitulo_Codigo = p.IndexCapitulo_Cod;


            // Shared by the local builders. Resource ids seen more than once map to the resource
            // names involved. In the budget branch it also maps each unit-analysis code to the
            // chapter codes it appears under.
            Dictionary<string, List<string>> duplicados = new Dictionary<string, List<string>>();

            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    dp.Show();
                    dp.agragar_linea("Reading Empresas, Proyectos and Presupuestos in DB");
                    Thread.Sleep(50);
                }), DispatcherPriority.Input);

                // Companies, projects and budgets are loaded before step four. Afterwards the
                // dialog's presupuesto holds the budget the user chose, and its radio buttons tell
                // which source was picked.
                monedasempresas = new Dictionary<string, MonedaEmpresa>(Read_Moneda_Empresas("SELECT * FROM Empresas", con));
                empresas = new Dictionary<string, NombreEmpresa>(Read_Nombre_Empresas("SELECT * FROM ListaEmpresas", con));
                proyectos = new Dictionary<string, Proyecto>(Read_Proyectos("SELECT * FROM Proyectos", con));
                presupuestos = new Dictionary<string, Presupuesto>(Read_Presupuestos("SELECT * FROM Presupuestos", con));

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    dp.Hide();
                }), DispatcherPriority.Input);

                p = new Import_MultiFox_Web() { fase = 4 };
                p.tb_title.Text = "Selecciona el origen entre la Base de Datos General o la Empresa/Proyecto/Presupuesto específico.";

                // Step four, fase 4, uses a larger window of 960 by 540.
                p.Width = 540 + 420;
                p.Height = 280 + 260;
                p.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                p.ShowDialog();

                if (!p.accept)
                {
                    dp.Close();
                    return new MultiFoxWebResult { Activities = null, Resources = null, Project = null, Currency = currency };
                }


            }
            catch (Exception e)
            {

                dp.Close();

                MessageBox.Show(e.Message,
                    "MultiFox Azure Conection Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return new MultiFoxWebResult { Activities = null, Resources = null, Project = null, Currency = currency };
            }

            // For a modified budget, the chosen budget's title is compared with the name of the
            // current project's first activity. A mismatch asks the user, and answering No cancels
            // the import.
            if (p.rb_Modified_Budget.IsChecked.Value && p.presupuesto.Titulo != project.AllActivites[0].Name)
            {
                if (MessageBox.Show("The Current Project:" + "\n"
                               + "\t• [" + project.AllActivites[0].Name + @"]" + "\nand the Imported Project: " + "\n"
                               + "\t• [" + p.presupuesto.Titulo + @"]" + "\n\n"
                               + "Does Not match." + "\n" + "Do you want to continue?",
                               "",
                               MessageBoxButton.YesNo,
                               MessageBoxImage.Asterisk) == MessageBoxResult.No)
                {
                    dp.Close();
                    return new MultiFoxWebResult { Activities = null, Resources = null, Project = null, Currency = currency };
                }
            }

            // Root name: "Base General" for the general tables, otherwise the chosen budget's
            // title.
            string Project = p.rb_Gral.IsChecked.Value ? "Base General" : p.presupuesto.Titulo;

            // The root TempId is the name with spaces turned into underscores, so "Base General"
            // gives "Base_General".
            ActivityNode PrjNode = new ActivityNode()
            {
                TempId = Project.Replace(" ", "_"),
                Name = Project,
                Description = "",
                IsFinal = false,
            };
            // The root is added first, so it is always Activities[0] in a successful result.
            // Budget chapters are attached under it.
            Activities.Add(PrjNode);


            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    dp.Show();
                    dp.agragar_linea("Reading Tables in DataBase General");
                    Thread.Sleep(50);
                }), DispatcherPriority.Input);

                // The general tables are read in both branches, because the budget branch also
                // resolves supplies, unit analyses and units through them.
                insumosGral = new Dictionary<string, InsumoGral>(Read_Insumos("SELECT * FROM insumos", con));
                punitariosGral = new Dictionary<string, PUnitarioGral>(Read_PUnitario("SELECT * FROM AnalisisUnitarios", con));
                pudetalles = new Dictionary<string, DetallesUnitario>(Read_DET_Unitario("SELECT * FROM DetallesAnalisisUnitario", con));

                if (p.rb_Gral.IsChecked.Value)
                {
                    #region "Paso 1.5 Elegir Codigos Insumo"

                    if (!Import_Insumos_Codigo)
                    {
                        // Supplies without CodigoBIM are grouped by Codigo, keeping the first,
                        // because ToDictionary throws on a repeated key. Two blank-BIM rows
                        // sharing one Codigo give a single entry.
                        Vacias = insumosGral.Where(x => x.Value.CodigoBIM == "" || x.Value.CodigoBIM == null).GroupBy(g => g.Value.Codigo)
                            .Select(g => g.First())
                            .ToDictionary(v => v.Value.Codigo, v => v.Value.Descripcion);

                        if (Vacias.Count > 0)
                        {
                            string mensx1 = "Los siguientes Insumos de la BBDD general carecen de CódigoBIM:";
                            mensx1 += "\nSe adoptará en CódigoId cuando CódigoBIM sea vacio";
                            Mostr_Espec_Vacias(Vacias, mensx1);
                        }
                    }
                    #endregion  "Paso 1.5 Elegir Codigos Insumo"


                    #region "Paso 1.5 Chequear Precios vacios"

                    if (!Import_PUnitarios_Codigo)
                    {
                        // Only "" is tested here. The readers store ToString() of every column,
                        // and a database NULL becomes "" that way.
                        Vacias = punitariosGral.Where(x => x.Value.CodigoBIM == "")
                       .GroupBy(g => g.Value.Codigo)
                       .Select(g => g.First())
                       .ToDictionary(v => v.Value.Codigo, v => v.Value.Descripcion);

                        if (Vacias.Count > 0)
                        {
                            string mensx2 = "Los siguientes Precios Unitarios de la BBDD General carecen de CódigoBIM:";
                            mensx2 += "\nSe adoptará en CódigoId cuando CódigoBIM sea vacio";
                            Mostr_Espec_Vacias(Vacias, mensx2);
                        }
                    }

                    #endregion  "Paso 1.5 Chequear Precios vacios"

                    // Resources must be built before activities, because an activity links only
                    // supplies already present in Resources and skips the rest.
                    Grear_Resources_Generales();
                    Crear_Actividades_Generales();


                }


                if (p.rb_empresa.IsChecked.Value)
                {
                    // The currency is resolved through a chain of lookups: budget, then its
                    // IdProyecto, then that project's IdEmpresa, then the company row, then its
                    // IdMoneda, then that currency's Abreviatura. A missing link at any step
                    // throws KeyNotFoundException, and the catch below ends the import.
                    currency = currencies[monedasempresas[proyectos[p.presupuesto.IdProyecto].IdEmpresa].IdMoneda].Abreviatura;
                    string PUnitPres_SQL = "SELECT * FROM AnalisisUnitariosPresupuesto where IdPresupuesto = @IdPresupuesto";

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        dp.agragar_linea("Reading Analisis Unitarios Presupuesto " + p.presupuesto.Titulo);
                        Thread.Sleep(50);
                    }), DispatcherPriority.Input);



                    // The budget id is bound as @IdPresupuesto, so only that budget's
                    // unit-analysis prices are read.
                    punitariospresupuesto = new Dictionary<string, PUnitarioPresupuesto>(Read_PUnitarioPresupuesto(PUnitPres_SQL, con, p.presupuesto.IdPresupuesto));

                    string Insumos_SQL = "SELECT * FROM InsumosPresupuesto where IdPresupuesto = @IdPresupuesto";


                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        dp.agragar_linea("Reading Insumos Presupuesto " + p.presupuesto.Titulo);
                        Thread.Sleep(50);
                    }), DispatcherPriority.Input);

                    insumospresupuesto = new Dictionary<string, InsumosPresupuesto>(Read_Insumos_Presupuestos(Insumos_SQL, con, p.presupuesto.IdPresupuesto));


                    string CantObras_SQL = "SELECT * FROM CantidadesObra";


                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        dp.agragar_linea("Reading Cantidades Obra Presupuesto " + p.presupuesto.Titulo);
                        Thread.Sleep(50);
                    }), DispatcherPriority.Input);

                    // This must follow the read of punitariospresupuesto. Read_CantidadesObra
                    // keeps only the quantity rows whose analysis id is already in that
                    // dictionary.
                    cantidadesObra = new Dictionary<string, CantidadesObra>(Read_CantidadesObra(CantObras_SQL, con));


                    string Capitulos_SQL = "SELECT * FROM Capitulos";

                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        dp.agragar_linea("Building Chapters DB from " + p.presupuesto.Titulo);
                        Thread.Sleep(50);
                    }), DispatcherPriority.Input);

                    // All chapters of every budget are read, then only the chosen budget's are
                    // kept, still keyed by IdCapitulo.
                    capitulos = new Dictionary<string, Capitulo>(Read_Capitulos(Capitulos_SQL, con).Where(x => x.Value.IdPresupuesto == p.presupuesto.IdPresupuesto).ToDictionary(x => x.Key, x => x.Value));


                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        dp.agragar_linea("Reading Presupuesto " + p.presupuesto.Titulo);
                        Thread.Sleep(50);
                    }), DispatcherPriority.Input);

                    // These rows drive the whole budget tree built in
                    // Crear_Relaciones_Presupuesto.
                    DatosPresupuesto = Read_Costes_Causados(p.presupuesto.IdPresupuesto, con);

                    #region "Paso 1.5 Chequear Capitulos vacios"

                    if (!Import_Capitulo_Codigo)
                    {
                        // Each distinct chapter code of the budget rows is looked up in capitulos.
                        // A code with no chapter there leaves FirstOrDefault's Value null, which
                        // throws and ends the import through the catch.
                        foreach (string cap in DatosPresupuesto.Select(x => x.CodigoCapitulo).Distinct().OrderBy(x => x))
                        {

                            string puni = capitulos.FirstOrDefault(x => x.Value.Codigo == cap).Value.CodigoBIM;
                            string nomU = capitulos.FirstOrDefault(x => x.Value.Codigo == cap).Value.Nombre;
                            if (puni == "")
                            {
                                if (!Vacias.ContainsKey(cap))
                                {
                                    Vacias.Add(cap, nomU);
                                }
                            }
                        }

                        if (Vacias.Count > 0)
                        {
                            string mensx = "Los siguientes Capítulos de la BBDD carecen de CódigoBIM:";
                            mensx += "\nSe adoptará en CódigoId cuando CódigoBIM sea vacio";
                            Mostr_Espec_Vacias(Vacias, mensx);
                        }
                    }
                    #endregion  "Paso 1.5 Chequear Capitulos vacios"



                    // Both progress lines are posted before the two builders run, one after the
                    // other.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        dp.agragar_linea("Building Resources DB from " + p.presupuesto.Titulo);
                        Thread.Sleep(50);
                    }), DispatcherPriority.Input);


                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        dp.agragar_linea("Building Unit Costs DB from " + p.presupuesto.Titulo);
                        Thread.Sleep(50);
                    }), DispatcherPriority.Input);


                    // Resources come first, because the relation builder links only supplies
                    // already present in Resources.
                    Grear_Resources_Presupuesto();
                    Crear_Relaciones_Presupuesto();
                }

                // Lists at most 20 entries, each description cut to 35 characters, then a count of
                // the rest. For 25 entries, items 1 to 20 are listed, and the 21st hits the else
                // branch, which appends "Y 5 mas..." and stops.
                void Mostr_Espec_Vacias(Dictionary<string, string> vacios, string título)
                {
                    int cont = 0;
                    string mensx = título + "\n";
                    foreach (KeyValuePair<string, string> item in vacios)
                    {
                        if (cont++ < 20)
                            mensx += "  • " + item.Key + " - " + item.Value.Substring(0, Math.Min(item.Value.Length, 35)) + "\n";
                        else
                        {
                            mensx += "\n" + "Y " + (vacios.Count - 20).ToString("N0") + " mas...";
                            break;
                        }
                    }
                    MessageBox.Show(mensx,
                        "Error en Especificaiones de insumo",
                        MessageBoxButton.OK,
                        MessageBoxImage.Hand);
                }


            }
            catch (Exception e)
            {

                dp.Close();

                MessageBox.Show(e.Message,
                    "MultiFox Azure Conection Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                return new MultiFoxWebResult { Activities = null, Resources = null, Project = null, Currency = currency };
            }

            // Reached only on success, where the progress window is closed through the dispatcher.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                dp.Close();
            }), DispatcherPriority.Input);

            // Variables.Processing is reset only on this path; the cancel and error returns leave
            // it as it was.
            Variables.Processing = false;
            return new MultiFoxWebResult { Activities = Activities, Resources = Resources, Project = Project, Currency = currency };

            #region "Create DB's from MultiFox DB"

            // Builds one Resource per general supply, all in one pass, and records repeated ids in
            // duplicados.
            void Grear_Resources_Generales()
            {

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    dp.agragar_linea("Reading Resources from Base General.");
                    Thread.Sleep(50);
                }), DispatcherPriority.Input);

                // A percentage pseudo-resource with no cost. Activities add it with consumption
                // percent/100 to carry a subtotal percentage.
                Resource res = new Resource()
                {
                    ID = "%SubTotal",
                    Unit = "%",
                    Name = "Porcentaje Subtotal",
                    CostByConsuption = null,
                    Chapter = "0",
                    MaximunAvalability = 1,
                    WorkByDay = 0
                };
                Resources.Add(res.ID, res);

                int total = insumosGral.Count();
                int cont = 0;

                foreach (KeyValuePair<string, InsumoGral> se in insumosGral)
                {
                    // The guard keeps the percentage from dividing by zero when there are no
                    // supplies.
                    if (total > 0)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            dp.ReportarProgreso(100 * cont / total);
                        }), DispatcherPriority.Input);
                    }

                    // A price that does not parse under the current culture leaves precio at 0.
                    double.TryParse(se.Value.Precio, out double precio);

                    string eq = "";
                    // The chapter comes from the supply's group mapping. When the group or its
                    // code is unknown, the first entry of the shared table is used, and First
                    // throws if that table is empty.
                    if (grupos.ContainsKey(se.Value.IdGrupo) && Variables.MultiFoxEquivalences.ContainsKey(grupos[se.Value.IdGrupo].Codigo))
                    {
                        eq = Variables.MultiFoxEquivalences[grupos[se.Value.IdGrupo].Codigo];
                    }
                    else
                    {
                        eq = Variables.MultiFoxEquivalences.First().Value;
                    }

                    string cod = se.Value.Codigo.ToString().Trim();
                    string codBim = se.Value.CodigoBIM.ToString().Trim();
                    // With the Codigo flag on, or with an empty CodigoBIM, the id is Codigo. For
                    // example, Codigo "101" with CodigoBIM "B-7" gives "B-7" only when the flag is
                    // off.
                    string ID = Import_Insumos_Codigo || codBim == "" ? cod : codBim;

                    res = new Resource()
                    {
                        ID = ID,
                        Unit = UnidadesMedida[se.Value.IdUnidadMedida].Abreviatura,
                        Name = se.Value.Descripcion,
                        CostByConsuption = precio,
                        Chapter = eq,
                        MaximunAvalability = 1
                    };
                    // Resources whose chapter is listed in Variables.CapitulosJornadaTipo get
                    // Variables.JornadaRecursos as work per day; all others get 1.
                    res.WorkByDay = (double)(Array.IndexOf(Variables.CapitulosJornadaTipo, res.Chapter) >= 0 ? Variables.JornadaRecursos : 1);


                    // The first supply with an id wins. A later one is dropped and reported, and a
                    // new duplicados list starts with the kept resource's name so the message
                    // shows both names.
                    if (!Resources.ContainsKey(res.ID))
                    {
                        Resources.Add(res.ID, res);
                    }
                    else
                    {
                        if (duplicados.ContainsKey(res.ID))
                        {
                            duplicados[res.ID].Add(res.Name);
                        }
                        else
                        {
                            duplicados[res.ID] = new List<string>
                            {
                                Resources[res.ID].Name,
                                res.Name
                            };
                        }
                    }
                }

                print_duplicados();
            }

            // Builds resources from the chosen budget's supply rows, taking names, units and
            // groups from the matching general supply.
            void Grear_Resources_Presupuesto()
            {
                Resource res = new Resource()
                {
                    ID = "%SubTotal",
                    Unit = "%",
                    Name = "Porcentaje Subtotal",
                    CostByConsuption = null,
                    Chapter = "0",
                    MaximunAvalability = 1,
                    WorkByDay = 0
                };
                Resources.Add(res.ID, res);

                // Rows are filtered again by budget id, on top of the query's own IdPresupuesto
                // filter.
                foreach (KeyValuePair<string, InsumosPresupuesto> sel in insumospresupuesto.Where(x => x.Value.IdPresupuesto == p.presupuesto.IdPresupuesto))
                {

                    // The budget row is joined to its general supply by IdInsumo. With no match
                    // the result is null and the next line throws, which ends the import.
                    InsumoGral se = insumosGral.FirstOrDefault(x => x.Value.IdInsumo == sel.Value.IdInsumo).Value;

                    string cod = se.Codigo.ToString().Trim();
                    string codBim = se.CodigoBIM.ToString().Trim();
                    string ID = Import_Insumos_Codigo || codBim == "" ? cod : codBim;

                    // Only ids not yet in Resources are built, so a supply appearing twice in the
                    // budget keeps its first price.
                    if (!Resources.ContainsKey(ID))
                    {
                        double.TryParse(sel.Value.Precio, out double precio);
                        double.TryParse(sel.Value.PrecioAutorizado, out double preciomod);
                        // A modified budget uses the authorised price whenever it parses to
                        // non-zero. For example, Precio "1200" with PrecioAutorizado "1350" gives
                        // 1350, and with PrecioAutorizado "0" gives 1200.
                        double pu = p.rb_Modified_Budget.IsChecked.Value && preciomod != 0 ? preciomod : precio;


                        string eq = "";
                        if (grupos.ContainsKey(se.IdGrupo) && Variables.MultiFoxEquivalences.ContainsKey(grupos[se.IdGrupo].Codigo))
                        {
                            eq = Variables.MultiFoxEquivalences[grupos[se.IdGrupo].Codigo];
                        }
                        else
                        {
                            eq = Variables.MultiFoxEquivalences.First().Value;
                        }

                        res = new Resource()
                        {
                            ID = ID,
                            Unit = UnidadesMedida[se.IdUnidadMedida].Abreviatura,
                            Name = se.Descripcion,
                            CostByConsuption = pu,
                            Chapter = eq,
                            MaximunAvalability = 1
                        };

                        res.WorkByDay = (double)(Array.IndexOf(Variables.CapitulosJornadaTipo, res.Chapter) >= 0 ? Variables.JornadaRecursos : 1);

                        if (!Resources.ContainsKey(res.ID))
                        {
                            Resources.Add(res.ID, res);
                        }
                        else
                        {
                            if (duplicados.ContainsKey(res.ID))
                            {
                                duplicados[res.ID].Add(res.Name);
                            }
                            else
                            {
                                duplicados[res.ID] = new List<string>
                                {
                                    res.Name
                                };
                            }
                        }
                    }

                }
                print_duplicados();
            }

            // Builds one final ActivityNode per general unit analysis and links the supplies of
            // its detail rows as resources.
            void Crear_Actividades_Generales()
            {

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    dp.agragar_linea("Reading Unit Prices from Base General.");
                    Thread.Sleep(50);
                }), DispatcherPriority.Input);

                int total = punitariosGral.Count();
                int cont = 0;

                foreach (var item in punitariosGral)
                {

                    if (total > 0)
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            dp.ReportarProgreso(100 * cont / total);
                        }), DispatcherPriority.Input);
                    }

                    // Details are matched on the analysis key with a linear scan of all details,
                    // once for every analysis.
                    var details = pudetalles.Values.Where(x => x.IdAnalisisUnitario == item.Key).ToList();



                    string cod = item.Value.Codigo.ToString().Trim();
                    string codBim = item.Value.CodigoBIM.ToString().Trim();

                    // Same id rule as supplies, driven by the unit-price flag.
                    string uID = Import_PUnitarios_Codigo || codBim == "" ? cod : codBim;

                    ActivityNode act = new ActivityNode()
                    {
                        TempId = uID,
                        Name = item.Value.Descripcion,
                        Unit = UnidadesMedida[item.Value.IdUnidadMedida].Abreviatura,
                        Description = item.Value.Especificaciones,
                        IsFinal = true,
                    };
                    Activities.Add(act);

                    foreach (var det in details)
                    {
                        // insumosGral is indexed by the detail's IdInsumo, so a detail that points
                        // to an unknown supply throws here.
                        string codeIns = insumosGral[det.IdInsumo].Codigo;
                        string codeInsBim = insumosGral[det.IdInsumo].CodigoBIM;

                        string insID = Import_Insumos_Codigo || codeInsBim == "" ? codeIns : codeInsBim;

                        // Details whose supply id is not in Resources are skipped silently.
                        if (Resources.ContainsKey(insID))
                        {
                            Resource recurso = Resources[insID];
                            double.TryParse(det.Cantidad, out double can);
                            double.TryParse(det.PorcentajeDesperdicio, out double des);
                            // Consumption is the quantity times one plus the waste factor. For
                            // example, Cantidad 2 with PorcentajeDesperdicio 0.05 gives 2 × 1.05 =
                            // 2.1.
                            act.AddResource(recurso, can * (1 + des), false);

                            double.TryParse(det.PorcentajeSubtotal, out double subtotalpercent);
                            // A positive subtotal percent adds the %SubTotal pseudo-resource with
                            // that percent divided by 100, so 10 gives 0.1.
                            if (subtotalpercent > 0)
                            {
                                act.AddResource(Resources["%SubTotal"], subtotalpercent / 100, false);
                            }

                        }
                    }
                }
            }

            // Builds the budget tree: root, then chapters, then unit analyses. Unit analyses get
            // prices, quantities, supply consumptions and, for modified budgets, executed cost.
            void Crear_Relaciones_Presupuesto()
            {
                bool flag = false;
                // First pass: each unit-analysis code collects the chapter codes it appears under.
                // flag turns true as soon as one code shows up in a second chapter.
                foreach (var item in DatosPresupuesto)
                {
                    string cap = item.CodigoCapitulo;
                    if (duplicados.ContainsKey(item.CodigoAnalisisUnitario))
                    {
                        if (duplicados[item.CodigoAnalisisUnitario].All(x => x != cap))
                        {
                            flag = true;
                            duplicados[item.CodigoAnalisisUnitario].Add(cap);
                        }
                    }
                    else
                    {
                        duplicados[item.CodigoAnalisisUnitario] = new List<string> { cap };
                    }
                }

                // The message lists codes with more than one entry and stops after the twelfth
                // listed code.
                if (flag)
                {
                    string mensx = "Algunos IDs están duplicados.";
                    mensx += "\n" + "Para garantizar la integridad de la BBDD, el Id del Capítulo\nse agregará al Id de los items de actividad:" + "\n";
                    mensx += @" con [" + Variables.IFC_ACodeSeparator + "] como caracter separador.\n";
                    int cont = 0;
                    foreach (KeyValuePair<string, List<string>> item in duplicados)
                    {
                        int cc = item.Value.Count();
                        if (cc > 1)
                        {
                            mensx += "\t• " + item.Key + "\t" + cc + " items" + "\n";
                            if (cont++ > 10) { mensx += "\t And " + (cc - 10) + " more ..."; break; }
                        }
                    }

                    MessageBox.Show(mensx,
                                 "MultiFox Duplicated Items.",
                                 MessageBoxButton.OK,
                                 MessageBoxImage.Asterisk);

                }

                // Second pass, over distinct chapter codes in sorted order. Each becomes a chapter
                // node under the root.
                int cont1 = 0;
                foreach (string capcod in DatosPresupuesto.Select(x => x.CodigoCapitulo).Distinct().OrderBy(x => x))
                {
                    // A chapter code with no match in capitulos leaves Value null and throws here.
                    string puni = capitulos.FirstOrDefault(x => x.Value.Codigo == capcod).Value.CodigoBIM;
                    // The chapter id is the chapter's CodigoBIM, unless the Codigo flag is on or
                    // the BIM code is empty.
                    string cID = Import_Capitulo_Codigo || puni == "" ? capcod : puni;                

                    var prnt = new ActivityNode()
                    {
                        TempId = cID,
                        Name = DatosPresupuesto.FirstOrDefault(x => x.CodigoCapitulo == capcod).NombreCapitulo,
                        Description = "",
                        IsFinal = false
                    };
                    Activities.Add(prnt);
                    PrjNode.AddChildren(prnt);

                    foreach (string codUnit in DatosPresupuesto.Where(x => x.CodigoCapitulo == capcod).Select(x => x.CodigoAnalisisUnitario).Distinct().OrderBy(x => x))
                    {
                        // A progress line is posted for every 25th unit processed, counting across
                        // all chapters.
                        if ((cont1 % 25) == 0)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                dp.agragar_linea("Reading items from: " + p.presupuesto.Titulo + "\t" + ((double)cont1 / (double)DatosPresupuesto.Count()).ToString("P2"));
                                Thread.Sleep(20);
                            }), DispatcherPriority.Input);
                        }
                        cont1++;

                        // sf counts the distinct chapters in which this unit code appears.
                        int sf = duplicados[codUnit].Select(x => x).Distinct().ToList().Count();


                        string cod  = codUnit.ToString().Trim();
                        string puniUnit = punitariosGral.FirstOrDefault(x => x.Value.Codigo == cod).Value.CodigoBIM;
                        // A unit used in more than one chapter gets the chapter code appended. For
                        // example, "3.01" used under "01" and "04" becomes "3.01", then the
                        // separator, then "Chapter_01" inside chapter 01. The suffix applies only
                        // to this code-based id; a CodigoBIM id is used as it is.
                        string m = sf > 1 ? codUnit + Variables.IFC_ACodeSeparator + "Chapter_" + capcod.ToString().Trim() : codUnit.ToString().Trim();
                        string IDaux = Import_PUnitarios_Codigo || puniUnit == "" ? m : puniUnit;


                        // A unit whose id already exists in Activities is skipped, so each id is
                        // built once. The check scans the whole list.
                        if (!Activities.Any(x => x.TempId == IDaux))
                        {

                            // The general unit analysis is found by Codigo. A code absent from
                            // punitariosGral throws in the lookup above.
                            PUnitarioGral punit = punitariosGral.FirstOrDefault(x => x.Value.Codigo == cod).Value;
                            string uni2 = UnidadesMedida[punit.IdUnidadMedida].Abreviatura;

                            var unit = new ActivityNode() 
                            { 
                                TempId = IDaux, 
                                Name = DatosPresupuesto.FirstOrDefault(x => x.CodigoCapitulo == capcod && x.CodigoAnalisisUnitario == codUnit).NombreAnalisisUnitario, 
                                Unit = uni2, 
                                Description = "", 
                                IsFinal = true 
                            };                      
                            
                            Activities.Add(unit);
                            prnt.AddChildren(unit);

                            // The billing price is reached through the first matching row's
                            // quantity id, then the budget's unit-analysis id, then PrecioVenta.
                            // cantidadesObra throws if the quantity id was filtered out on
                            // reading.
                            string cantID = DatosPresupuesto.FirstOrDefault(x => x.CodigoCapitulo == capcod && x.CodigoAnalisisUnitario == codUnit).IdCantidadObra;
                            string PUnitarioPres = cantidadesObra[cantID].IdAnalisisUnitarioPresupuesto;
                            if (punitariospresupuesto.ContainsKey(PUnitarioPres))
                            {
                                double.TryParse(punitariospresupuesto[PUnitarioPres].PrecioVenta, out double punit_venta);
                                unit.Billingprice = punit_venta;
                            }

                            // The budgeted quantity of the first matching row goes into Length of
                            // a single assignment with ItemRepeats 1. A value that does not parse
                            // gives 0.
                            double.TryParse(DatosPresupuesto.FirstOrDefault(x => x.CodigoCapitulo == capcod && x.CodigoAnalisisUnitario == codUnit).CantidadObra, out double nObras);
                            PropertyItemAssignment Q1 = new PropertyItemAssignment()
                            {
                                IsUnity = false,
                                IsZero = false,
                                Units = uni2,
                                ItemRepeats = 1.0,
                                Length = nObras,
                                Wide = 0,
                                Width = 0,
                                Name = "Presupuesto Inicial"
                            };
                            unit.Quantities.Add(Q1);

                            // Every budget row of this chapter and unit links its supply. A row
                            // whose CodigoInsumo matches no general supply leaves Value null and
                            // throws.
                            foreach (BudgetValues item in DatosPresupuesto.Where(x => x.CodigoCapitulo == capcod && x.CodigoAnalisisUnitario == codUnit))
                            {
                                double.TryParse(item.CantidadDetalle, out double cantunitario);
                                double.TryParse(item.CantidadAdicional, out double porddesperd);


                                var i = insumosGral.FirstOrDefault(x => x.Value.Codigo == item.CodigoInsumo);

                                string iCod = i.Value.Codigo;
                                string iCodBim = i.Value.CodigoBIM;

                                string insID = Import_Insumos_Codigo || iCodBim == "" ? iCod : iCodBim;

                                if (Resources.ContainsKey(insID))
                                {
                                    Resource recurso = Resources[insID];
                                    double pri = cantunitario;
                                    if (p.rb_Modified_Budget.IsChecked.Value)
                                    {
                                        if ((double)unit.Quantity > 0)
                                        {
                                            // For a modified budget the additional quantity is
                                            // spread over the unit quantity. For example, a detail
                                            // of 2, a quantity of 50 and an additional 5 give (2 ×
                                            // 50 + 5) / 50 = 2.1. When the quantity is 0 or less,
                                            // the plain detail quantity is kept.
                                            pri = (cantunitario * (double)unit.Quantity + porddesperd) / (double)unit.Quantity;
                                        }
                                    }

                                    unit.AddResource(
                                        Resource: recurso,
                                        Consuption: pri,
                                        TwoWay: false
                                        );
                                }
                            }

                            // For a modified budget, the executed cost of all rows of this unit is
                            // summed into Actualcost. Values that do not parse add 0.
                            if (p.rb_Modified_Budget.IsChecked.Value)
                            {
                                double actualCost = 0;
                                foreach (BudgetValues detalle in DatosPresupuesto.Where(x => x.CodigoCapitulo == capcod && x.CodigoAnalisisUnitario == codUnit).ToList())
                                {
                                    double.TryParse(detalle.CostoEjecutado, out double ac);
                                    actualCost += ac;
                                }
                                unit.Actualcost = actualCost;
                            }
                        }
                    }
                }
            }

            // Shows nothing when no duplicates were recorded. Otherwise it lists up to 31 id and
            // name lines, each name cut to 30 characters.
            void print_duplicados()
            {

                if (duplicados.Count == 0)
                {
                    return;
                }

                string mensx = "";
                int cont = 0;
                foreach (KeyValuePair<string, List<string>> item in duplicados)
                {
                    foreach (string items in item.Value)
                    {
                        if (cont++ <= 30)
                            mensx += "  • " + item.Key + "\t" + items.Substring(0, Math.Min(30, items.Length)) + "\n";
                        else
                        {
                            mensx += "\n" + "Y " + (duplicados.Count - 20).ToString("N0") + " mas...";
                            break;
                        }
                    }
                    // The inner loop stops at the 32nd entry, and this check then ends the outer
                    // loop as well.
                    if (cont > 31) break;

                }
                MessageBox.Show("Los insumos:" + "\n"
                    + mensx + "\n Tienen Id duplicado y las repeticiones serán omitidas.",
                    "Insumo error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
            }

            #endregion "Create DB's from MultiFox DB"
        }

        #region "Objetos para esta importación"

        class Moneda
        {
            public string IdMoneda { get; set; }
            public string Abreviatura { get; set; }
            public string Nombre { get; set; }
        }

        class UnidadMedida
        {
            public string IdUnidadMedida { get; set; }
            public string Abreviatura { get; set; }
            public string Nombre { get; set; }
            public string CodigoEstandarDIAN { get; set; }
        }

        /// <summary>
        /// Public, unlike most of these row classes, because its list is handed to the mapping
        /// dialog through GR.
        /// </summary>
        public class Grupo
        {
            public string IdGrupo { get; set; }
            public string Codigo { get; set; }
            public string Nombre { get; set; }
            public string Tipo { get; set; }
            public string LanravioChapter_Id { get; set; }
            public string LanravioChapter_Name { get; set; }
        }

        class InsumoGral
        {
            public string IdInsumo { get; set; }
            public string Codigo { get; set; }
            public string CodigoBIM { get; set; }
            public string Descripcion { get; set; }
            public string Especificaciones { get; set; }
            public string Referencia { get; set; }
            public string Referencia2 { get; set; }
            public string Precio { get; set; }
            public DateTime FechaActualizacionPrecio { get; set; }
            public bool ManejaInventario { get; set; }
            public bool Activo { get; set; }
            public string IdUnidadMedida { get; set; }
            public string IdGrupo { get; set; }
            public string IdSubGrupo { get; set; }
            public string IdAnalisisUnitario { get; set; }
        }

        /// <summary>
        /// IdPUnitario holds the IdAnalisisUnitario column, which detail rows use to reference this
        /// analysis.
        /// </summary>
        class PUnitarioGral
        {
            public string IdPUnitario { get; set; }
            public string Codigo { get; set; }
            public string CodigoBIM { get; set; }
            public string Descripcion { get; set; }
            public string Especificaciones { get; set; }
            public string DescripcionManoObra { get; set; }
            public string EsSubAnalisis { get; set; }
            public string IdUnidadMedida { get; set; }

        }

        /// <summary>
        /// All numeric columns are kept as strings and parsed with double.TryParse only when used,
        /// so bad values become 0.
        /// </summary>
        class DetallesUnitario
        {
            public string IdDetalleAnalisisUnitario { get; set; }
            public string Ordinal { get; set; }
            public string PorcentajeSubtotal { get; set; }
            public string PorcentajeDesperdicio { get; set; }
            public string Cantidad { get; set; }
            public string IdAnalisisUnitario { get; set; }
            public string IdInsumo { get; set; }
        }

        public class MonedaEmpresa
        {
            public string IdMoneda { get; set; }
            public string IdTercero { get; set; }
            public string HabeasData { get; set; }
        }

        public class NombreEmpresa
        {
            public string IdTercero { get; set; }
            public string NombreCompleto { get; set; }
            public string Id { get; set; }
        }


        public class Proyecto
        {
            public string IdProyecto { get; set; }
            public string Nombre { get; set; }
            public bool Activo { get; set; }
            public string IdEmpresa { get; set; }
            public string NombreAlterno { get; set; }
        }

        public class Presupuesto
        {
            public string IdPresupuesto { get; set; }
            public string Titulo { get; set; }
            public string AreaConstruida { get; set; }
            public string FechaInicio { get; set; }
            public string FechaTerminacion { get; set; }
            public bool Activo { get; set; }
            public bool Fijado { get; set; }
            public string IdProyecto { get; set; }
            public string IdCantidadObra { get; set; }
            public string IdDetalleAnalisisUnitarioPresupuesto { get; set; }
            public string AreaVendible { get; set; }
        }

        public class Capitulo
        {
            public string IdCapitulo { get; set; }
            public string Codigo { get; set; }
            public string CodigoBIM { get; set; }
            public string Nombre { get; set; }
            public string TipoCosto { get; set; }
            public bool Fijado { get; set; }
            public string IdPresupuesto { get; set; }
        }

        class PUnitarioPresupuesto
        {
            public string IdAnalisisUnitarioPresupuesto { get; set; }
            public string IdAnalisisUnitario { get; set; }
            public string IdPresupuesto { get; set; }
            public string PrecioVenta { get; set; }
            public string DescripcionAlterna { get; set; }
        }

        class DetallesUnitarioPresupuesto
        {
            public string IdDetalleAnalisisUnitarioPresupuesto { get; set; }
            public string Ordinal { get; set; }
            public string PorcentajeSubtotal { get; set; }
            public string PorcentajeDesperdicio { get; set; }
            public string Cantidad { get; set; }
            public string IdInsumo { get; set; }
            public string IdAnalisisUnitario { get; set; }
        }

        class InsumosPresupuesto
        {
            public string IdInsumoPresupuesto { get; set; }
            public string Precio { get; set; }
            public string PrecioVenta { get; set; }
            public string PrecioAutorizado { get; set; }
            public string FechaActualizacionPrecio { get; set; }
            public bool ManejaInventario { get; set; }
            public string IdInsumo { get; set; }
            public string IdPresupuesto { get; set; }
            public string IdAnalisisUnitario { get; set; }
        }

        class CantidadesObra
        {
            public string IdCantidadObra { get; set; }
            public string Cantidad { get; set; }
            public string IdAnalisisUnitarioPresupuesto { get; set; }
            public string IdCapitulo { get; set; }
        }

        /// <summary>
        /// One row of the external query. Only the fields read in Read_Costes_Causados are filled;
        /// the others stay null.
        /// </summary>
        class BudgetValues
        {

            public string CodigoCapitulo { get; set; }
            public string NombreCapitulo { get; set; }
            public string CodigoAnalisisUnitario { get; set; }
            public string NombreAnalisisUnitario { get; set; }
            public string UMUnitario { get; set; }
            public string IdDetalleAnalisisUnitarioPresupuesto { get; set; }
            public string IdCantidadObra { get; set; }
            public string CodigoInsumo { get; set; }
            public string NombreInsumo { get; set; }
            public string UMInsumo { get; set; }
            public string CantidadObra { get; set; }
            public string CantidadDetalle { get; set; }
            public string CantidadAdicional { get; set; }
            public string CantidadPresupuestada { get; set; }
            public string PrecioPresupuestado { get; set; }
            public string PrecioAutorizado { get; set; }
            public string ValorCausadoTotal { get; set; }
            public string ValorCausadoSinControl { get; set; }
            public string ValorPromedioCausado { get; set; }
            public string CostoEjecutado { get; set; }

        }

        /// <summary>
        /// Returned to the caller. On cancel or error Activities, Resources and Project are null,
        /// while Currency is always set.
        /// </summary>
        public class MultiFoxWebResult
        {
            public List<ActivityNode> Activities;
            public Dictionary<string, Resource> Resources;
            public string Project;
            public string Currency;
        }

        #endregion "Objetos para esta importación"

        #region "Read from BBDD MultiFox"

        /// <summary>
        /// Every Read_ helper follows the same pattern: open the shared connection, read all rows,
        /// add each row under its id, then close the connection.
        /// </summary>
        private static Dictionary<string, Moneda> Read_Currencies(string sql, SqlConnection con)
        {
            Dictionary<string, Moneda> l = new Dictionary<string, Moneda>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                // Opening a connection that is already open throws, which is why the helpers can
                // only run one at a time.
                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        Moneda mon = new Moneda()
                        {
                            IdMoneda = dr["IdMoneda"].ToString().Trim(),
                            Abreviatura = dr["Abreviatura"].ToString().Trim(),
                            Nombre = dr["Nombre"].ToString().Trim()
                        };
                        // Dictionary.Add throws on a repeated id. Such a row ends the import
                        // through the caller's catch.
                        l.Add(mon.IdMoneda, mon);
                    }
                }
                con.Close();
            }
            return l;
        }

        private static Dictionary<string, UnidadMedida> Read_UnidadesMedida(string sql, SqlConnection con)
        {
            Dictionary<string, UnidadMedida> l = new Dictionary<string, UnidadMedida>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        UnidadMedida mon = new UnidadMedida()
                        {
                            IdUnidadMedida = dr["IdUnidadMedida"].ToString().Trim(),
                            Abreviatura = dr["Abreviatura"].ToString().Trim(),
                            Nombre = dr["Nombre"].ToString().Trim(),
                            CodigoEstandarDIAN = dr["CodigoEstandarDIAN"].ToString().Trim()
                        };
                        l.Add(mon.IdUnidadMedida, mon);
                    }
                }
                con.Close();
            }
            return l;
        }

        private static Dictionary<string, Grupo> Read_Grupos(string sql, SqlConnection con)
        {
            Dictionary<string, Grupo> l = new Dictionary<string, Grupo>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        Grupo mon = new Grupo()
                        {
                            IdGrupo = dr["IdGrupo"].ToString().Trim(),
                            Codigo = dr["Codigo"].ToString().Trim(),
                            Nombre = dr["Nombre"].ToString().Trim(),
                            Tipo = dr["Tipo"].ToString().Trim()
                        };
                        l.Add(mon.IdGrupo, mon);
                    }
                }
                con.Close();
            }
            return l;
        }

        private static Dictionary<string, InsumoGral> Read_Insumos(string sql, SqlConnection con)
        {

            Dictionary<string, InsumoGral> l = new Dictionary<string, InsumoGral>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        // The casts to DateTime and bool throw on a NULL column value, because
                        // they do not go through ToString.
                        InsumoGral mon = new InsumoGral()
                        {
                            IdInsumo = dr["IdInsumo"].ToString().Trim(),
                            Codigo = dr["Codigo"].ToString().Trim(),
                            CodigoBIM = dr["CodigoBIM"].ToString().Trim(),
                            Descripcion = dr["Descripcion"].ToString().Trim(),
                            Especificaciones = dr["Especificaciones"].ToString().Trim(),
                            Referencia = dr["Referencia"].ToString().Trim(),
                            Referencia2 = dr["Referencia2"].ToString().Trim(),
                            Precio = dr["Precio"].ToString().Trim(),
                            FechaActualizacionPrecio = (DateTime)dr["FechaActualizacionPrecio"],
                            ManejaInventario = (bool)dr["ManejaInventario"],
                            Activo = (bool)dr["Activo"],
                            IdUnidadMedida = dr["IdUnidadMedida"].ToString().Trim(),
                            IdGrupo = dr["IdGrupo"].ToString().Trim(),
                            IdSubGrupo = dr["IdSubGrupo"].ToString().Trim(),
                            IdAnalisisUnitario = dr["IdAnalisisUnitario"].ToString().Trim()

                        };
                        l.Add(mon.IdInsumo, mon);
                    }
                }
                con.Close();
            }
            return l;
        }

        private static Dictionary<string, PUnitarioGral> Read_PUnitario(string sql, SqlConnection con)
        {
            Dictionary<string, PUnitarioGral> d = new Dictionary<string, PUnitarioGral>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        PUnitarioGral mon = new PUnitarioGral()
                        {
                            IdPUnitario = dr["IdAnalisisUnitario"].ToString().Trim(),
                            Codigo = dr["Codigo"].ToString().Trim(),
                            CodigoBIM = dr["CodigoBIM"].ToString().Trim(),
                            Descripcion = dr["Descripcion"].ToString().Trim(),
                            Especificaciones = dr["Especificaciones"].ToString().Trim(),
                            IdUnidadMedida = dr["IdUnidadMedida"].ToString().Trim(),
                        };
                        d.Add(mon.IdPUnitario, mon);
                    }
                }
                con.Close();
            }
            return d;
        }

        private static Dictionary<string, DetallesUnitario> Read_DET_Unitario(string sql, SqlConnection con)
        {
            Dictionary<string, DetallesUnitario> d = new Dictionary<string, DetallesUnitario>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {


                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        DetallesUnitario mon = new DetallesUnitario()
                        {
                            IdDetalleAnalisisUnitario = dr["IdDetalleAnalisisUnitario"].ToString().Trim(),
                            Ordinal = dr["Ordinal"].ToString().Trim(),
                            PorcentajeSubtotal = dr["PorcentajeSubtotal"].ToString().Trim(),
                            PorcentajeDesperdicio = dr["PorcentajeDesperdicio"].ToString().Trim(),
                            Cantidad = dr["Cantidad"].ToString().Trim(),
                            IdAnalisisUnitario = dr["IdAnalisisUnitario"].ToString().Trim(),
                            IdInsumo = dr["IdInsumo"].ToString().Trim(),
                        };
                        d.Add(mon.IdDetalleAnalisisUnitario, mon);
                    }
                }
                con.Close();
            }
            return d;
        }


        private static Dictionary<string, MonedaEmpresa> Read_Moneda_Empresas(string sql, SqlConnection con)
        {
            Dictionary<string, MonedaEmpresa> l = new Dictionary<string, MonedaEmpresa>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        MonedaEmpresa mon = new MonedaEmpresa()
                        {
                            IdMoneda = dr["IdMoneda"].ToString().Trim(),
                            IdTercero = dr["IdTercero"].ToString().Trim(),
                            HabeasData = dr["HabeasData"].ToString().Trim()
                        };
                        // Company rows are keyed by IdTercero, not by any company id column.
                        l.Add(mon.IdTercero, mon);
                    }
                }
                con.Close();
            }
            return l;
        }

        private static Dictionary<string, NombreEmpresa> Read_Nombre_Empresas(string sql, SqlConnection con)
        {
            Dictionary<string, NombreEmpresa> l = new Dictionary<string, NombreEmpresa>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        NombreEmpresa mon = new NombreEmpresa()
                        {
                            IdTercero = dr["IdTercero"].ToString().Trim(),
                            NombreCompleto = dr["NombreCompleto"].ToString().Trim(),
                            Id = dr["Id"].ToString().Trim()
                        };
                        l.Add(mon.IdTercero, mon);
                    }
                }
                con.Close();
            }
            return l;
        }

        private static Dictionary<string, Proyecto> Read_Proyectos(string sql, SqlConnection con)
        {
            Dictionary<string, Proyecto> l = new Dictionary<string, Proyecto>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        Proyecto mon = new Proyecto()
                        {
                            IdProyecto = dr["IdProyecto"].ToString().Trim(),
                            Nombre = dr["Nombre"].ToString().Trim(),
                            Activo = (bool)dr["Activo"],
                            IdEmpresa = dr["IdEmpresa"].ToString().Trim(),
                            NombreAlterno = dr["NombreAlterno"].ToString().Trim()
                        };
                        l.Add(mon.IdProyecto, mon);
                    }
                }
                con.Close();
            }
            return l;
        }

        private static Dictionary<string, Presupuesto> Read_Presupuestos(string sql, SqlConnection con)
        {
            Dictionary<string, Presupuesto> l = new Dictionary<string, Presupuesto>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        Presupuesto mon = new Presupuesto()
                        {
                            IdPresupuesto = dr["IdPresupuesto"].ToString().Trim(),
                            Titulo = dr["Titulo"].ToString().Trim(),
                            AreaConstruida = dr["AreaConstruida"].ToString().Trim(),
                            FechaInicio = dr["FechaInicio"].ToString().Trim(),
                            FechaTerminacion = dr["FechaTerminacion"].ToString().Trim(),
                            Activo = (bool)dr["Activo"],
                            Fijado = (bool)dr["Fijado"],
                            IdProyecto = dr["IdProyecto"].ToString().Trim(),
                            IdCantidadObra = dr["IdCantidadObra"].ToString().Trim(),
                            IdDetalleAnalisisUnitarioPresupuesto = dr["IdDetalleAnalisisUnitarioPresupuesto"].ToString().Trim()
                        };
                        l.Add(mon.IdPresupuesto, mon);
                    }
                }
                con.Close();
            }
            return l;
        }

        private static Dictionary<string, Capitulo> Read_Capitulos(string sql, SqlConnection con)
        {
            Dictionary<string, Capitulo> l = new Dictionary<string, Capitulo>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        Capitulo mon = new Capitulo()
                        {
                            Codigo = dr["Codigo"].ToString().Trim(),
                            CodigoBIM = dr["CodigoBIM"].ToString().Trim(),
                            IdCapitulo = dr["IdCapitulo"].ToString().Trim(),
                            IdPresupuesto = dr["IdPresupuesto"].ToString().Trim(),
                            Nombre = dr["Nombre"].ToString().Trim()
                        };
                        // Keyed by IdCapitulo, while the builders look chapters up by Codigo with
                        // linear scans.
                        l.Add(mon.IdCapitulo, mon);
                    }
                }
                con.Close();
            }
            return l;
        }

        private static Dictionary<string, PUnitarioPresupuesto> Read_PUnitarioPresupuesto(string sql, SqlConnection con, string idPresupuesto)
        {
            Dictionary<string, PUnitarioPresupuesto> l = new Dictionary<string, PUnitarioPresupuesto>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                // A null budget id is sent as DBNull, which matches no rows in an equality test.
                cmd.Parameters.AddWithValue("@IdPresupuesto", (object)idPresupuesto ?? DBNull.Value);

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        PUnitarioPresupuesto mon = new PUnitarioPresupuesto()
                        {
                            IdAnalisisUnitarioPresupuesto = dr["IdAnalisisUnitarioPresupuesto"].ToString().Trim(),
                            IdAnalisisUnitario = dr["IdAnalisisUnitario"].ToString().Trim(),
                            IdPresupuesto = dr["IdPresupuesto"].ToString().Trim(),
                            PrecioVenta = dr["PrecioVenta"].ToString().Trim(),
                            DescripcionAlterna = dr["DescripcionAlterna"].ToString().Trim()
                        };
                        l.Add(mon.IdAnalisisUnitarioPresupuesto, mon);
                    }
                }
                con.Close();
            }
            return l;
        }

        private static Dictionary<string, InsumosPresupuesto> Read_Insumos_Presupuestos(string sql, SqlConnection con, string idPresupuesto)
        {
            Dictionary<string, InsumosPresupuesto> d = new Dictionary<string, InsumosPresupuesto>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                cmd.Parameters.AddWithValue("@IdPresupuesto", (object)idPresupuesto ?? DBNull.Value);

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        InsumosPresupuesto mon = new InsumosPresupuesto()
                        {
                            IdInsumoPresupuesto = dr["IdInsumoPresupuesto"].ToString().Trim(),
                            Precio = dr["Precio"].ToString().Trim(),
                            PrecioVenta = dr["PrecioVenta"].ToString().Trim(),
                            PrecioAutorizado = dr["PrecioAutorizado"].ToString().Trim(),
                            FechaActualizacionPrecio = dr["FechaActualizacionPrecio"].ToString().Trim(),
                            ManejaInventario = (bool)dr["ManejaInventario"],
                            IdInsumo = dr["IdInsumo"].ToString().Trim(),
                            IdPresupuesto = dr["IdPresupuesto"].ToString().Trim(),
                            IdAnalisisUnitario = dr["IdAnalisisUnitario"].ToString().Trim()
                        };
                        d.Add(mon.IdInsumoPresupuesto, mon);
                    }
                }
                con.Close();
            }
            return d;
        }

        private static Dictionary<string, CantidadesObra> Read_CantidadesObra(string sql, SqlConnection con)
        {
            Dictionary<string, CantidadesObra> l = new Dictionary<string, CantidadesObra>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        CantidadesObra mon = new CantidadesObra()
                        {
                            IdCantidadObra = dr["IdCantidadObra"].ToString().Trim(),
                            Cantidad = dr["Cantidad"].ToString().Trim(),
                            IdAnalisisUnitarioPresupuesto = dr["IdAnalisisUnitarioPresupuesto"].ToString().Trim(),
                            IdCapitulo = dr["IdCapitulo"].ToString().Trim()
                        };
                        // Only rows whose analysis belongs to the already-loaded budget analyses
                        // are kept, and repeated quantity ids are skipped instead of throwing.
                        if ((punitariospresupuesto.ContainsKey(mon.IdAnalisisUnitarioPresupuesto)) && !l.ContainsKey(mon.IdCantidadObra))
                        {
                            l.Add(mon.IdCantidadObra, mon);
                        }
                    }
                }
                con.Close();
            }
            return l;
        }

        private static List<BudgetValues> Read_Costes_Causados(string ID_Presp, SqlConnection con)
        {

            // The query text is loaded from SQL\MultiFox next to the entry assembly, or from
            // .\SQL\ when no entry assembly exists.
            string root = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            if (root != null)
            {
                root = System.IO.Path.GetDirectoryName(root) + "\\SQL\\MultiFox\\";
            }
            else
            {
                root = @".\SQL\";
            }

            // Every "?" in the query text is replaced by the budget id before the query runs.
            string sql = File.ReadAllText(root + @"\Get_WEB_ValorCausado.sql").Replace("?", ID_Presp);

            List<BudgetValues> l = new List<BudgetValues>();

            using (SqlCommand cmd = new SqlCommand(sql, con))
            {

                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {

                    while (dr.Read())
                    {
                        // Only these columns are read. DescripcionAnalisisUnitario and
                        // DescripcionInsumo fill the Nombre fields.
                        BudgetValues mon = new BudgetValues()
                        {
                            CodigoCapitulo = dr["CodigoCapitulo"].ToString().Trim(),
                            CodigoAnalisisUnitario = dr["CodigoAnalisisUnitario"].ToString().Trim(),
                            CodigoInsumo = dr["CodigoInsumo"].ToString().Trim(),
                            NombreCapitulo = dr["NombreCapitulo"].ToString().Trim(),
                            NombreAnalisisUnitario = dr["DescripcionAnalisisUnitario"].ToString().Trim(),
                            NombreInsumo = dr["DescripcionInsumo"].ToString().Trim(),
                            IdDetalleAnalisisUnitarioPresupuesto = dr["IdDetalleAnalisisUnitarioPresupuesto"].ToString().Trim(),
                            IdCantidadObra = dr["IdCantidadObra"].ToString().Trim(),
                            CantidadObra = dr["CantidadObra"].ToString().Trim(),
                            CantidadDetalle = dr["CantidadDetalle"].ToString().Trim(),
                            CantidadAdicional = dr["CantidadAdicional"].ToString().Trim(),
                            CantidadPresupuestada = dr["CantidadPresupuestada"].ToString().Trim(),
                            CostoEjecutado = dr["CostoEjecutado"].ToString().Trim()

                        };
                        l.Add(mon);
                    }
                }
                con.Close();

            }
            return l;
        }

        #endregion "Read from BBDD MultiFox 💾️"

        #region "Fields for MultiFox"

        /// <summary>
        /// Loads the four connection settings from the Settings element, passing each value through
        /// Proyect.Desencriptar with Variables.CriptKey.
        /// </summary>
        private static void Load_MultiFx_Fields()
        {
            string path = Variables.AppDataFolder + "MulFox_Fields.xml";

            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(path);

                XmlNode root = document["Settings"];

                // Without a Settings root the fields keep whatever values they already had.
                if (root is null)
                    return;
                // A missing element becomes "", which is still passed through
                // Proyect.Desencriptar.
                datasource = root["datasource"] != null ? root["datasource"].FirstChild?.Value : "";
                datasource = Proyect.Desencriptar(Variables.CriptKey, datasource);

                catalog = root["catalog"] != null ? root["catalog"].FirstChild?.Value : "";
                catalog = Proyect.Desencriptar(Variables.CriptKey, catalog);

                userid = root["userid"] != null ? root["userid"].FirstChild?.Value : "";
                userid = Proyect.Desencriptar(Variables.CriptKey, userid);

                password = root["password"] != null ? root["password"].FirstChild?.Value : "";
                password = Proyect.Desencriptar(Variables.CriptKey, password);

            }
            catch
            {
                // Any failure, such as a missing or unreadable file, writes a new settings file
                // from the current field values.
                Save_MultiFox_Fields();
            }
        }

        /// <summary>
        /// Rewrites the whole settings file, passing each value through Proyect.Encriptar. Any
        /// error is swallowed, so saving never stops the import.
        /// </summary>
        private static void Save_MultiFox_Fields()
        {
            string path = Variables.AppDataFolder + "MulFox_Fields.xml";

            try
            {
                XmlDocument document = new XmlDocument();

                XmlNode main = document.CreateElement("Settings");
                document.AppendChild(main);

                AddTextNode(document, main, "datasource", Proyect.Encriptar(Variables.CriptKey, datasource));
                AddTextNode(document, main, "catalog", Proyect.Encriptar(Variables.CriptKey, catalog));
                AddTextNode(document, main, "userid", Proyect.Encriptar(Variables.CriptKey, userid));
                // The password is stored only when remembering is on; otherwise an empty string is
                // stored in its place.
                string pass = rememberpassword ? password : "";
                AddTextNode(document, main, "password", Proyect.Encriptar(Variables.CriptKey, pass));

                document.Save(path);
            }
            catch
            { }
        }

        /// <summary>
        /// Adds one child element holding a single text node, whose Value is set to the given value
        /// after the node is created.
        /// </summary>
        private static void AddTextNode(XmlDocument doc, XmlNode main, string name, string value)
        {
            XmlNode element = doc.CreateElement(name);
            main.AppendChild(element);
            XmlNode text = doc.CreateTextNode(name);
            text.Value = value;
            element.AppendChild(text);
        }

        #endregion
    }
}
