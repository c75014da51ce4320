/*
 * A WPF dialog that publishes one project's figures into an Access portfolio database.
 * Establecer_Conexion copies a template .accdb into the chosen folder if none is there yet, opens
 * it with the typed password and reads the project list and the classification tables into the
 * grid and combo boxes. The combo handlers write into CurrentProject, and FormatControls
 * recomputes EverythingOK, which gates Update_PPM. Update_PPM deletes the project's rows from
 * seven tables and then rebuilds them in a fixed order, because later steps read dictionaries and
 * totals that earlier steps fill. ComputeResource spreads each resource's consumption over the
 * working days of its activities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.WindowsAPICodePack.Dialogs;
using Lanravio.Dialogos;
using Lanravio.Objetos;
using Lanravio.Properties;
using CommonFileDialog = Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialog;
using CommonFileDialogResult = Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult;
using MessageBox = System.Windows.MessageBox;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para PPMAccessDB.xaml
    /// </summary>
    public partial class PPMAccessDB : Window
    {
        /// <summary>
        /// Folder that holds the database and the XML export. It defaults to a folder under the
        /// user's Documents and can be changed with SelecDirectory.
        /// </summary>
        private string DBPath;
        private string DBFile;
        /// <summary>
        /// Built on connect and reused by every delete and insert, so no write can run before a
        /// connection attempt.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// Set by FormatControls. While false, Update_PPM refuses to write.
        /// </summary>
        private bool EverythingOK;
        private DataSet dtSet;

        private readonly string PName;
        /// <summary>
        /// Totals gathered during Update_PPM and written into the single Projects row by
        /// Update_Projects.
        /// </summary>
        private double MaxBAC;
        private double MaxPBilling;
        private double MaxETC;
        private double MaxRBilling;
        private double MaxAC;
        private double MaxEV;

        private readonly Objetos.Proyect Project;
        /// <summary>
        /// Classification being edited. It is either the matching row read from the Projects table
        /// or a placeholder flagged IsNew.
        /// </summary>
        private PPMDB_ProjectClassificacion CurrentProject;
        /// <summary>
        /// Kept so Group_Changed can rebuild the subgroup list without querying the database again.
        /// </summary>
        DataTable OrganizacionTable;
        DataTable TypesTable;
        DataTable StatusTable;

        private readonly List<PPMDB_ProjectClassificacion> Projecs = new List<PPMDB_ProjectClassificacion>();
        /// <summary>
        /// Per-day sums filled during an update. PValue is written by Update_PValues and read by
        /// Update_Controls to get the cumulative planned value.
        /// </summary>
        Dictionary<DateTime, double> PValue = new Dictionary<DateTime, double>();
        Dictionary<DateTime, double> PBilling = new Dictionary<DateTime, double>();
        Dictionary<DateTime, double> AC = new Dictionary<DateTime, double>();
        Dictionary<DateTime, double> PVt = new Dictionary<DateTime, double>();
        Dictionary<DateTime, double> EV = new Dictionary<DateTime, double>();
        /// <summary>
        /// Peak daily consumption per resource ID. Update_ResourcesDates fills it and
        /// Update_Resources reads it.
        /// </summary>
        Dictionary<string, double> MaxCon = new Dictionary<string, double>();
        private OleDbConnection conn = new OleDbConnection();
        /// <summary>
        /// Public lists used as combo ItemsSource. The window sets itself as DataContext.
        /// </summary>
        public List<string> groups = new List<string>();
        public List<string> subgroups = new List<string>();
        public List<string> types = new List<string>();
        public List<string> status = new List<string>();

        /// <summary>
        /// Until a connection succeeds, the classification combos and the Update button stay
        /// disabled. CurrentProject is still null at this point, so FormatControls returns at once.
        /// </summary>
        public PPMAccessDB(Objetos.Proyect project)
        {
            InitializeComponent();
            DataContext = this;
            Owner = Application.Current.MainWindow;

            Project = project;
            PName = Project.Name;

            tb_pasword.IsEnabled = true;

            bt_Update.IsEnabled = false;
            bt_Update.Background = Brushes.LightGray;

            bt_Connect.IsEnabled = true;
            bt_Connect.Background = Brushes.White;

            bt_EditPath.IsEnabled = true;
            bt_EditPath.Background = Brushes.White;

            tb_Project_Name.Text = project.Name;

            cb_Projec_status.IsEnabled = false;
            cb_Projec_type.IsEnabled = false;
            cb_Projec_Group.IsEnabled = false;
            cb_Projec_SubGroup.IsEnabled = false;


            DBPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Lanravio\PPM";
            tb_path.Text = DBPath;


            FormatControls();
        }

        /// <summary>
        /// Makes sure the database file exists, then opens it and loads the lists. Button colours
        /// show progress: orange while checking the path, light green when the file is in place,
        /// light green on Connect once the tables are read.
        /// </summary>
        private void Establecer_Conexion()
        {
            bt_EditPath.Background = Brushes.Orange;
            bt_EditPath.Content = Lanravio.Properties.Resources.PPM_Verify_Path;

            bt_Connect.Background = Brushes.White;
            bt_Connect.Content = Lanravio.Properties.Resources.PPM_Connect;


            try
            {

                // GetEntryAssembly can return null. In that case the template path is taken
                // relative to the current working directory.
                string src = Assembly.GetEntryAssembly()?.Location;
                if (src != null)
                {
                    src = Path.GetDirectoryName(src) + @"\SQL\AccessDB\LanravioPPM.accdb";
                }
                else
                {
                    src = @".\SQL\AccessDB\LanravioPPM.accdb";
                }

                var dest = DBPath;
                DBFile = dest + @"\LanravioPPM.accdb";
                if (!Directory.Exists(dest))
                {
                    Directory.CreateDirectory(dest);
                }
                // An existing database is never overwritten, so data from earlier updates is kept.
                if (!File.Exists(DBFile))
                {
                    File.Copy(src, DBFile);
                }

                bt_EditPath.Background = Brushes.LightGreen;
                bt_EditPath.Content = Lanravio.Properties.Resources.PPM_Verify_Path_Ok;
            }
            catch (Exception e)
            {
                // If copying fails, the method stops before any connection is tried and the path
                // button stays orange.
                MessageBox.Show(e.Message, Lanravio.Properties.Resources.Error);
                return;
            }

            dtSet = new DataSet();
            // The password typed in tb_pasword becomes part of the connection string used for
            // every later operation.
            connectionString = @"Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + DBFile + "; Jet OLEDB:Database Password=" + tb_pasword.Password + ";";

            conn = new OleDbConnection(connectionString);

            try
            {
                conn.Open();
                // Projects must be read first: Leemos_Estructure preselects the combos from
                // CurrentProject, which Leemos_proyectos sets.
                Leemos_proyectos();
                Leemos_Estructure();

                // Locking the password box after success keeps the stored connection string
                // matching what the user sees.
                tb_pasword.IsEnabled = false;

                bt_Connect.Background = Brushes.LightGreen;
                bt_Connect.Content = Lanravio.Properties.Resources.PPM_Connected;

                tb_path.IsEnabled = false;
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, Lanravio.Properties.Resources.Error);
            }
            // The connection is only used to read. Every later write goes through AccesBD with the
            // same connection string.
            conn.Close();

        }

        /// <summary>
        /// Reloads the grid from the Projects table and picks the row whose ProjectName equals
        /// PName exactly. Matching is case-sensitive.
        /// </summary>
        private void Leemos_proyectos()
        {
            OleDbDataAdapter adapter = new OleDbDataAdapter(@"SELECT * FROM Projects", conn);
            adapter.Fill(dtSet, @"Projects");
            var tabla = dtSet.Tables[0];
            // Removing the filled table leaves the DataSet empty, so every later Fill lands at
            // index 0. A repeat read of Projects then cannot merge into old rows.
            dtSet.Tables.RemoveAt(0);

            Projecs.Clear();
            foreach (DataRow row in tabla.Rows)
            {
                var pr = new PPMDB_ProjectClassificacion()
                {
                    ProjectName = row["ProjectName"].ToString(),
                    Description = row["Description"].ToString(),
                    Status = row["Status"].ToString(),
                    Type = row["Type"].ToString(),
                    Group = row["PGroup"].ToString(),
                    SubGroup = row["PSubGroup"].ToString(),
                };
                Projecs.Add(pr);
            }
            CurrentProject = Projecs.FirstOrDefault(x => x.ProjectName == PName);

            // Clearing ItemsSource first forces the grid to rebind even though the same list
            // instance is reassigned.
            dg_Projects.ItemsSource = null;
            dg_Projects.ItemsSource = Projecs;

            dg_Projects.SelectedItem = CurrentProject;

            if (CurrentProject == null)
            {
                // Empty strings, not nulls, so FormatControls' == "" checks mark every field
                // missing for a project not yet in the database.
                CurrentProject = new PPMDB_ProjectClassificacion() { IsNew = true, Status = "", Type = "", Group = "", SubGroup = "" };
                tb_Project_Name.Text = PName + " (New)";

            }
            else
            {
                CurrentProject.IsNew = false;
                tb_Project_Name.Text = PName;
            }

        }

        /// <summary>
        /// Each combo handler copies its selection into CurrentProject and then revalidates, which
        /// updates EverythingOK and the red borders.
        /// </summary>
        private void cb_Projec_status_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CurrentProject.Status = cb_Projec_status.SelectedItem.ToString();
            FormatControls();
        }

        private void cb_Projec_type_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CurrentProject.Type = cb_Projec_type.SelectedItem.ToString();
            FormatControls();
        }

        /// <summary>
        /// Rebuilds the subgroup choices for the selected group. Column 1 of Organization is the
        /// group and column 2 is the subgroup, with duplicates dropped. If the stored subgroup is
        /// not in the new list, nothing stays selected.
        /// </summary>
        private void Group_Changed(object sender, RoutedEventArgs e)
        {
            CurrentProject.Group = cb_Projec_Group.SelectedItem.ToString();

            subgroups.Clear();
            foreach (DataRow row in OrganizacionTable.Rows)
            {
                if (!subgroups.Contains(row[2].ToString()) && row[1].ToString() == CurrentProject.Group)
                {
                    subgroups.Add(row[2].ToString());
                }
            }
            cb_Projec_SubGroup.ItemsSource = null;
            cb_Projec_SubGroup.ItemsSource = subgroups;
            cb_Projec_SubGroup.SelectedItem = CurrentProject.SubGroup;

            FormatControls();
        }

        private void SubGroup_Changed(object sender, RoutedEventArgs e)
        {
            // A cleared selection becomes "", so FormatControls flags the subgroup as missing.
            CurrentProject.SubGroup = cb_Projec_SubGroup.SelectedItem != null ? cb_Projec_SubGroup.SelectedItem.ToString() : "";
            FormatControls();
        }

        /// <summary>
        /// Loads Organization, ProjectTypes and ProjectStatus, fills the three lists, and
        /// preselects each combo from CurrentProject. For a new project "" matches no item, so the
        /// combos start empty.
        /// </summary>
        private void Leemos_Estructure()
        {
            OleDbDataAdapter adapter = new OleDbDataAdapter(@"SELECT * FROM Organization", conn);
            adapter.Fill(dtSet, @"Organization");
            this.OrganizacionTable = dtSet.Tables[0];
            dtSet.Tables.RemoveAt(0);

            groups.Clear();
            foreach (DataRow row in OrganizacionTable.Rows)
            {
                if (!groups.Contains(row[1].ToString()))
                {
                    groups.Add(row[1].ToString());
                }

            }

            cb_Projec_Group.ItemsSource = groups;
            cb_Projec_Group.SelectedItem = CurrentProject.Group;

            subgroups.Clear();
            // Subgroups are listed only when the stored group exists in the Organization table.
            if (cb_Projec_Group.SelectedItem!=null)
            {
                
                foreach (DataRow row in OrganizacionTable.Rows)
                {
                    if (!subgroups.Contains(row[2].ToString()) && row[1].ToString() == cb_Projec_Group.SelectedItem.ToString())
                    {
                        subgroups.Add(row[2].ToString());
                    }

                }
            }
            
            cb_Projec_SubGroup.ItemsSource = subgroups;
            cb_Projec_SubGroup.SelectedItem = CurrentProject.SubGroup;

            adapter = new OleDbDataAdapter(@"SELECT * FROM ProjectTypes", conn);
            adapter.Fill(dtSet, @"ProjectTypes");
            this.TypesTable = dtSet.Tables[0];
            dtSet.Tables.RemoveAt(0);

            types.Clear();
            foreach (DataRow row in TypesTable.Rows)
            {
                if (!types.Contains(row[0].ToString()))
                {
                    types.Add(row[1].ToString());
                }

            }

            cb_Projec_type.ItemsSource = types;
            cb_Projec_type.SelectedItem = CurrentProject.Type;

            adapter = new OleDbDataAdapter(@"SELECT * FROM ProjectStatus", conn);
            adapter.Fill(dtSet, @"ProjectStatus");
            this.StatusTable = dtSet.Tables[0];
            dtSet.Tables.RemoveAt(0);

            status.Clear();
            foreach (DataRow row in StatusTable.Rows)
            {
                if (!status.Contains(row[0].ToString()))
                {
                    status.Add(row[0].ToString());
                }

            }

            cb_Projec_status.ItemsSource = status;
            cb_Projec_status.SelectedItem = CurrentProject.Status;

            // Reached only after all four tables are read, so the controls are enabled only on a
            // successful connection.
            UpdateDialog();
        }

        private void UpdateDialog()
        {
            bt_Update.IsEnabled = true;
            bt_Update.Background = Brushes.White;

            cb_Projec_status.IsEnabled = true;
            cb_Projec_type.IsEnabled = true;
            cb_Projec_Group.IsEnabled = true;
            cb_Projec_SubGroup.IsEnabled = true;

            FormatControls();

        }


        /// <summary>
        /// Replaces everything stored for this project. It deletes first so that the inserts do not
        /// duplicate rows. If any step throws, the cursor and window are restored and the exception
        /// is rethrown, and tables already written keep their new contents.
        /// </summary>
        private void Update_PPM(object sender, RoutedEventArgs e)
        {
            // A baseline is required because Update_PValues, Update_Controls and Update_Projects
            // all read CurrentBaseLine.
            if (Project.CurrentBaseLine == null)
            {
                System.Windows.Forms.MessageBox.Show(Lanravio.Properties.Resources.No_base_line_selected__Please_select_one_in_the_selector_or_create_a_new_one_the_Main_tab, Lanravio.Properties.Resources.No_Baseline_selected_, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return;
            }

            if (!EverythingOK)
            {
                System.Windows.Forms.MessageBox.Show(Lanravio.Properties.Resources.Dialog_PPM_Incomplete_Text_1 + "\n" + Lanravio.Properties.Resources.Dialog_PPM_Incomplete_Text_2, Lanravio.Properties.Resources.Dialog_PPM_Incomplete_Cap, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return;
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            IsEnabled = false;

            try
            {
            Remove_Project(PName);

            // Order matters. Update_PValues fills PValue for Update_Controls. MaxBAC, MaxETC and
            // MaxAC must exist before Update_Projects. Update_ResourcesDates fills MaxCon for
            // Update_Resources.
            Update_Budget();
            Update_PValues();
            Update_RValues();
            Update_Controls();
            Update_Projects();
            Update_ResourcesDates();
            Update_Resources();

            // Rereads Projects so the grid shows the row just written and CurrentProject points to
            // it.
            Leemos_proyectos();
            }
            catch
            {
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                IsEnabled = true;
                throw;
            }


            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            System.Windows.Forms.MessageBox.Show(Lanravio.Properties.Resources.Dialog_PPM_Portfolio_Updated_Text_1, Lanravio.Properties.Resources.Dialog_PPM_Portfolio_Updated_Cap, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);


            IsEnabled = true;

        }


        /// <summary>
        /// Actualiza los datos de presupuesto de proyecto
        /// </summary>
        private void Update_Budget()
        {
            // One row per final activity. Missing department, responsible, phase, zone or area are
            // stored as "", and the name is cut to its first 255 characters.
            DataTable dtProjects = new DataTable();

            dtProjects.Columns.Add("ProjectName", typeof(string));
            dtProjects.Columns.Add("ItemID", typeof(string));
            dtProjects.Columns.Add("Unit", typeof(string));
            dtProjects.Columns.Add("Tpc", typeof(double));
            dtProjects.Columns.Add("Description", typeof(string));
            dtProjects.Columns.Add("Qtty", typeof(double));
            dtProjects.Columns.Add("UnitCost", typeof(double));
            dtProjects.Columns.Add("Cost", typeof(double));
            dtProjects.Columns.Add("Billing", typeof(double));
            dtProjects.Columns.Add("Department", typeof(string));
            dtProjects.Columns.Add("Responsible", typeof(string));
            dtProjects.Columns.Add("Phase", typeof(string));
            dtProjects.Columns.Add("QZone", typeof(string));
            dtProjects.Columns.Add("Area", typeof(string));

            var actilist = Project.AllActivites.FindAll(x => x.IsFinal);

            foreach (var item in actilist)
            {
                var dep = item.Department?.ToString() ?? "";
                var resp = item.Responsible?.ToString() ?? "";
                var phase = item.Phase?.ToString() ?? "";
                var zone = item.Zone?.ToString() ?? "";
                var area = item.Area?.ToString() ?? "";

                // Values are positional and must follow the column order added above.
                object[] dr = { PName, item.Id, item.Unit, item.Tpcexecuted, item.Name.Substring(0, Math.Min(item.Name.Length, 255)), item.QttyPending, item.UnitCost, item.TotalCost, item.TotalBilling, dep, resp, phase, zone, area };
                dtProjects.Rows.Add(dr);
            }


            AccesBD.insertOleDB(connectionString, dtProjects, "DetailedBudget");
        }


        /// <summary>
        /// Actualiza los datos del valor planificado de proyecto
        /// </summary>
        private void Update_PValues()
        {
            // Sums the baseline's daily budget and billing over activities with Repeats <= 1. Each
            // day's value is rounded to a whole number before it is added. For example, two
            // activities with 10.4 on the same day give 10 + 10 = 20, not 21. MaxBAC and
            // MaxPBilling hold the rounded totals.
            DataTable dtProjects = new DataTable();

            dtProjects.Columns.Add("ProjectName", typeof(string));
            dtProjects.Columns.Add("PVDate", typeof(DateTime));
            dtProjects.Columns.Add("PVCost", typeof(double));
            dtProjects.Columns.Add("PVBilling", typeof(double));
            var bl = Project.CurrentBaseLine;

            PValue = new Dictionary<DateTime, double>();
            PBilling = new Dictionary<DateTime, double>();
            MaxBAC = 0;
            MaxPBilling = 0;

            foreach (var act in bl.Activities)
            {
                if (act.Value.Repeats <= 1)
                {
                    foreach (var value in act.Value.DayBudget)
                    {
                        var cost = (int)Math.Round(value.Value, 0);

                        if (PValue.ContainsKey(value.Key))
                        {
                            PValue[value.Key] += cost;
                        }
                        else
                        {
                            PValue.Add(value.Key, cost);
                        }

                        MaxBAC += cost;

                    }

                    foreach (var value in act.Value.DayBilling)
                    {
                        var cost = (int)Math.Round(value.Value, 0);

                        if (PBilling.ContainsKey(value.Key))
                        {
                            PBilling[value.Key] += cost;
                        }
                        else
                        {
                            PBilling.Add(value.Key, cost);
                        }

                        MaxPBilling += cost;
                    }
                }
            }


            // One row per budget date, with billing looked up for the same date.
            foreach (var value in PValue)
            {
                object[] dr = { PName, value.Key, value.Value, PBilling[value.Key] };
                dtProjects.Rows.Add(dr);
            }


            AccesBD.insertOleDB(connectionString, dtProjects, "PlannedValue");


        }


        /// <summary>
        /// Actualiza los datos de Remanente de proyecto
        /// </summary>
        private void Update_RValues()
        {
            // UpdateSCurve must run first to refresh RBudget and RBilling. MaxETC is the sum of
            // all remaining cost and later feeds the progress figure.
            DataTable dtProjects = new DataTable();

            dtProjects.Columns.Add("ProjectName", typeof(string));
            dtProjects.Columns.Add("RVDate", typeof(DateTime));
            dtProjects.Columns.Add("RVCost", typeof(double));
            dtProjects.Columns.Add("RVBilling", typeof(double));

            Project.UpdateSCurve();
            MaxETC = Project.RBudget.Values.Sum();
            MaxRBilling = Project.RBilling.Values.Sum();

            foreach (var value in Project.RBudget)
            {
                object[] dr = { PName, value.Key, value.Value, Project.RBilling[value.Key] };
                dtProjects.Rows.Add(dr);
            }


            AccesBD.insertOleDB(connectionString, dtProjects, "RemainingValue");


        }

        /// <summary>
        /// Actualza los datos del control
        /// </summary>
        private void Update_Controls()
        {
            // For each control it records actual cost, planned value up to that date, and earned
            // value. Dates are dictionary keys, so two controls on the same date make Add throw.
            DataTable dtProjects = new DataTable();

            dtProjects.Columns.Add("ControlName", typeof(string));
            dtProjects.Columns.Add("ControlDate", typeof(DateTime));
            dtProjects.Columns.Add("ProjectName", typeof(string));
            dtProjects.Columns.Add("ActualCost", typeof(double));
            dtProjects.Columns.Add("PlannedValue", typeof(double));
            dtProjects.Columns.Add("EarnedValue", typeof(double));

            AC = new Dictionary<DateTime, double>();
            PVt = new Dictionary<DateTime, double>();
            EV = new Dictionary<DateTime, double>();

            foreach (var ct in Project.Controls)
            {
                AC.Add(ct.Date, ct.ActualCost);
                // MaxAC is the largest actual cost among the controls, not their sum.
                MaxAC = Math.Max(MaxAC, ct.ActualCost);
                var tot = 0.0;
                // Cumulative planned value. If PValue has 100 on day 1, 200 on day 5 and 50 on day
                // 9, a control on day 6 gets 300.
                foreach (var x in PValue.Where(x => x.Key <= ct.Date))
                {
                    tot += x.Value;
                }
                PVt.Add(ct.Date, tot);
                var control = Objetos.Control.LoadControl(ct, Project);
                var ev = .0;
                foreach (var act in control.Activities)
                {
                    // Activities missing from the current baseline add nothing.
                    if (!Project.CurrentBaseLine.Activities.ContainsKey(act.Key)) continue;
                    var unitcost = Project.CurrentBaseLine.Activities[act.Key].UnitCost;
                    // Earned value is percent executed × quantity × baseline unit cost / 100. For
                    // example, 40 % of 50 units at 12 gives 240.
                    var cost = act.Value.TPCExecuted * act.Value.Quantity * unitcost / 100;
                    ev += cost;
                }
                EV.Add(ct.Date, ev);
                MaxEV = Math.Max(MaxEV, ev);
            }


            foreach (var value in Project.Controls)
            {
                object[] dr = { value.Name, value.Date, PName, AC[value.Date], PVt[value.Date], EV[value.Date] };
                dtProjects.Rows.Add(dr);
            }


            AccesBD.insertOleDB(connectionString, dtProjects, "Controls");


        }

        /// <summary>
        /// Actuliza los datos del proyecto
        /// </summary>
        private void Update_Projects()
        {
            // Writes the single summary row. Planned start and finish are the earliest start and
            // latest finish in the baseline. The description is the first activity's name, and the
            // deadline falls back to ProjectFinish.
            DataTable dtProjects = new DataTable();

            dtProjects.Columns.Add("ProjectName", typeof(string));
            dtProjects.Columns.Add("PCurrency", typeof(string));
            dtProjects.Columns.Add("Description", typeof(string));
            dtProjects.Columns.Add("Status", typeof(string));
            dtProjects.Columns.Add("Type", typeof(string));
            dtProjects.Columns.Add("PGroup", typeof(string));
            dtProjects.Columns.Add("PSubGroup", typeof(string));
            dtProjects.Columns.Add("DeadLine", typeof(DateTime));
            dtProjects.Columns.Add("StartPlanned", typeof(DateTime));
            dtProjects.Columns.Add("FinishPlanned", typeof(DateTime));
            dtProjects.Columns.Add("StartCurrent", typeof(DateTime));
            dtProjects.Columns.Add("FinishCurrent", typeof(DateTime));
            dtProjects.Columns.Add("Progress", typeof(double));
            dtProjects.Columns.Add("TotalBudget", typeof(double));
            dtProjects.Columns.Add("TotalBilling", typeof(double));
            dtProjects.Columns.Add("PlannedBudget", typeof(double));
            dtProjects.Columns.Add("PlannedBilling", typeof(double));

            // Sentinels: with an empty baseline these extreme values are written as they are.
            var StartPlan = DateTime.MaxValue;
            var EndPlan = DateTime.MinValue;

            foreach (var item in Project.CurrentBaseLine.Activities)
            {
                if (StartPlan > item.Value.StartDate)
                {
                    StartPlan = item.Value.StartDate;
                }
                if (EndPlan < item.Value.FinishDate)
                {
                    EndPlan = item.Value.FinishDate;
                }

            }

            // Progress is MaxAC / (MaxAC + MaxETC) × 100. For example, AC 300 and ETC 700 give 30.
            // When both are 0 the result is 0, which avoids dividing by zero.
            object[] dr =
            {
                 PName,
                 Smart.Objetos.Variables.ProjectCurrency.ToString(),
                 Project.Activities.First().Name??"",
                 CurrentProject.Status,
                 CurrentProject.Type,
                 CurrentProject.Group,
                 CurrentProject.SubGroup,
                 Project.ProjectDeadLine.HasValue? Project.ProjectDeadLine :Project.ProjectFinish,
                 StartPlan,
                 EndPlan,
                 Project.ProjectStart,
                 Project.ProjectFinish,
                 (MaxAC + MaxETC > 0) ? MaxAC / (MaxAC + MaxETC) * 100 : 0,
                  MaxETC,
                  MaxRBilling,
                  MaxBAC,
                  MaxPBilling,

            };

            dtProjects.Rows.Add(dr);

            AccesBD.insertOleDB(connectionString, dtProjects, "Projects");


        }

        /// <summary>
        /// Actualza la tabla de fechas de recurso
        /// </summary>
        private void Update_ResourcesDates()
        {
            // For each resource whose ID has no '%', writes one row per day of computed
            // consumption and records the day with the highest value. A resource with no days gets
            // 0. Because MaxCon.Add is used, the same resource ID in two chapters throws.
            MaxCon = new Dictionary<string, double>();

            DataTable dtProjects = new DataTable();

            dtProjects.Columns.Add("ProjectName", typeof(string));
            dtProjects.Columns.Add("Chapter", typeof(string));
            dtProjects.Columns.Add("ResourceID", typeof(string));
            dtProjects.Columns.Add("ResDate", typeof(DateTime));
            dtProjects.Columns.Add("Consuption", typeof(double));

            foreach (var chapter in Project.Chapters)
            {
                foreach (var res in chapter.Resources.Where(x => !x.ID.Contains("%")))
                {
                    var resdates = new Dictionary<DateTime, double>();
                    // ComputeResource also adds to the resource's Consumption and RealConsumption
                    // totals.
                    resdates = ComputeResource(res);

                    foreach (var value in resdates)
                    {
                        object[] lin = { PName, "#" + chapter.ID + " " + chapter.Name, res.ID, value.Key, value.Value };
                        dtProjects.Rows.Add(lin);
                    }

                    var maxCon = resdates.Values.Count > 0 ? resdates.Values.Max() : 0;

                    MaxCon.Add(res.ID, maxCon);

                }

            }

            AccesBD.insertOleDB(connectionString, dtProjects, "ResourcesDates");


        }

        /// <summary>
        /// Actualiza la tabla de recursos
        /// </summary>
        private void Update_Resources()
        {
            // Pending quantity for a resource is the sum over final activities of its consumption
            // per unit × the activity's pending quantity. For example, 2 per unit × 15 pending
            // gives 30, and at a price of 4 the pending cost is 120. MaxCon must already hold this
            // resource's ID.
            DataTable dtProjects = new DataTable();

            dtProjects.Columns.Add("ProjectName", typeof(string));
            dtProjects.Columns.Add("Chapter", typeof(string));
            dtProjects.Columns.Add("ResourceID", typeof(string));
            dtProjects.Columns.Add("Unit", typeof(string));
            dtProjects.Columns.Add("ResName", typeof(string));
            dtProjects.Columns.Add("Price", typeof(double));
            dtProjects.Columns.Add("MaxConsuption", typeof(double));
            dtProjects.Columns.Add("Availabiity", typeof(double));
            dtProjects.Columns.Add("PendingQtty", typeof(double));
            dtProjects.Columns.Add("PendingCost", typeof(double));

            foreach (var chapter in Project.Chapters)
            {
                foreach (var res in chapter.Resources.Where(x => !x.ID.Contains("%")))
                {
                    var pending = 0.0;
                    foreach (var act in Project.AllActivites.FindAll(x => x.IsFinal))
                    {
                        // RecQttyPte is cleared and then set to this resource's pending amount for
                        // activities that use it.
                        act.RecQttyPte = null;
                        foreach (var res1 in act.Resources)
                        {
                            if (res1.Resource.ID == res.ID && !res.ID.Contains("%"))
                            {
                                pending = pending + (res1.Consuption * (double)act.QttyPending);
                                act.RecQttyPte = res1.Consuption * (double)act.QttyPending;
                            }
                        }
                    }

                    object[] dr = {
                        PName,
                        "#" + chapter.ID + " " + chapter.Name,
                        res.ID,
                        res.Unit,
                          res.Name.Substring(0,Math.Min(res.Name.Length,100)),
                        res.CostByConsuption,
                        MaxCon[res.ID],
                        res.MaximunAvalability,
                        pending,
                        pending * res.CostByConsuption
                    };
                    dtProjects.Rows.Add(dr);


                }
            }


            AccesBD.insertOleDB(connectionString, dtProjects, "Resources");


        }


        /// <summary>
        /// Deletes the selected grid row's project from all tables after confirmation, then reloads
        /// the grid.
        /// </summary>
        private void Remove_Project(object sender, RoutedEventArgs e)
        {
            // With no row selected there is nothing to delete.
            var selected = dg_Projects.SelectedItem as PPMDB_ProjectClassificacion;
            if (selected == null)
            {
                return;
            }
            var ToRemove = selected.ProjectName;

            if (MessageBox.Show(Lanravio.Properties.Resources.Project + " [" + ToRemove + "] " + Lanravio.Properties.Resources.will_be_deleted__Do_you_want_to_continue_, Lanravio.Properties.Resources.Delete_Confirmation, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            Remove_Project(ToRemove);
            Leemos_proyectos();
        }


        /// <summary>
        /// Changes only DBPath. The new folder is used at the next connect and by Export_XML.
        /// </summary>
        private void SelecDirectory(object sender, RoutedEventArgs e)
        {
            var dialog = new CommonOpenFileDialog()
            {
                InitialDirectory = DBPath,
                IsFolderPicker = true
            };

            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                DBPath = dialog.FileName;
                tb_path.Text = DBPath;
            }


        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {

            List<Tuple<string, string>> resources = new List<Tuple<string, string>>()
            {
                new Tuple<string, string>("Spanish", "PoweBI_Templates_SP.xps"),
                new Tuple<string, string>("English", "PoweBI_Templates_EN.xps")
            };

            // The list pairs a language label with a help file name for the ShowHelp window.
            var showhelp = new ShowHelp("Download and Manage PowerBI Templates", resources);
            showhelp.Show();


        }

        /// <summary>
        /// Deletes every row named ToRemove from the seven tables, one statement at a time. OLE DB
        /// binds parameters by position, so the single value fills the single placeholder in each
        /// query.
        /// </summary>
        private void Remove_Project(string ToRemove)
        {
            AccesBD.executeOleDB_NoResults(connectionString, @"DELETE FROM DetailedBudget WHERE ProjectName = @ToRemove", new[] { "@ToRemove" }, new object[] { ToRemove });
            AccesBD.executeOleDB_NoResults(connectionString, @"DELETE FROM PlannedValue WHERE ProjectName = @ToRemove", new[] { "@ToRemove" }, new object[] { ToRemove });
            AccesBD.executeOleDB_NoResults(connectionString, @"DELETE FROM RemainingValue WHERE ProjectName = @ToRemove", new[] { "@ToRemove" }, new object[] { ToRemove });
            AccesBD.executeOleDB_NoResults(connectionString, @"DELETE FROM Controls WHERE ProjectName = @ToRemove", new[] { "@ToRemove" }, new object[] { ToRemove });
            AccesBD.executeOleDB_NoResults(connectionString, @"DELETE FROM Projects WHERE ProjectName = @ToRemove", new[] { "@ToRemove" }, new object[] { ToRemove });
            AccesBD.executeOleDB_NoResults(connectionString, @"DELETE FROM Resources WHERE ProjectName = @ToRemove", new[] { "@ToRemove" }, new object[] { ToRemove });
            AccesBD.executeOleDB_NoResults(connectionString, @"DELETE FROM ResourcesDates WHERE ProjectName = @ToRemove", new[] { "@ToRemove" }, new object[] { ToRemove });

        }


        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Opens the online portal through the shell and tries to bring its window to the front.
        /// Any failure is shown as an error message.
        /// </summary>
        private void Open_PPM(object sender, RoutedEventArgs e)
        {
            try
            {
                var proc = Process.Start(@"https://app.powerbi.com/");
                SetForegroundWindow(proc.MainWindowHandle);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, Lanravio.Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

   
        /// <summary>
        /// Writes the project as XML into DBPath, named after the project. It needs a baseline but
        /// no database connection.
        /// </summary>
        private void Export_XML(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            if (Project.CurrentBaseLine == null)
            {
                System.Windows.Forms.MessageBox.Show(Lanravio.Properties.Resources.No_base_line_selected__Please_select_one_in_the_selector_or_create_a_new_one_the_Main_tab, Lanravio.Properties.Resources.No_Baseline_selected_, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return;
            }

            try
            {
                var Newfile = Project.Save_PPM_XML(DBPath, PName + ".xml");

                if (Newfile != null)
                {
                    MessageBox.Show(Lanravio.Properties.Resources.Dialog_PPM_Portfolio_Updated_Text_2, Lanravio.Properties.Resources.Dialog_PPM_Portfolio_Updated_Cap, MessageBoxButton.OK);
                }

            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, Lanravio.Properties.Resources.Error);
            }


            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }

        private void bt_Connect_Click(object sender, RoutedEventArgs e)
        {
            Establecer_Conexion();
        }


        public Dictionary<DateTime, double> ComputeResource(Objetos.Resource res)
        {
            var RealConsuption = new Dictionary<DateTime, double>();

            DateTime begin;

            // Chapters listed in CapitulosEnteros get each day's amount rounded up after
            // RealConsumption is updated. For example, 2.3 adds 2.3 to RealConsumption and 3 to
            // Consumption.
            var intchapter = Array.IndexOf(Smart.Objetos.Variables.CapitulosEnteros, res.Chapter) >= 0;

            double alpha;
            double f = 1d;
            double g = 1d;
            // Learning-curve shaping applies only to chapters not listed in CapitulosLieneales.
            var nonlinear = Array.IndexOf(Smart.Objetos.Variables.CapitulosLieneales, res.Chapter) < 0;

            foreach (var activity in res.Activities)
            {
                // Activities that are practically finished (99.99 % or more) contribute nothing.
                // The same test is applied to each sub-activity below.
                if (activity.Tpcexecuted >= 99.99) continue;
                for (var iact = 0; iact < activity.Repeats; iact++)
                {
                    var day = 1;
                    var accqtty = 0.0;
                    int duration;
                    int actuality;
                    // A single activity uses its learning factor. With alpha 0.5 and duration 10:
                    // f = 0.05 and g = -log10(0.05)/log10(10) ≈ 1.301, so D^g = 1/f and the
                    // weights over all D days sum to D. Day 1 weighs 0.5 and day 10 about 1.28,
                    // which keeps the total the same but shifts it later.
                    if (activity.Repeats == 1)
                    {
                        begin = activity.StartDate;
                        duration = activity.Duration;
                        actuality = activity.TimeLapse;
                        alpha = activity.GetAlphaLearinig();
                        if (alpha < 1d)
                        {
                            f = alpha / activity.Duration;
                            g = -Math.Log10(f) / Math.Log10(activity.Duration);
                        }
                        accqtty = activity.Quantity;
                    }
                    else
                    {
                        // Repeated activities use each sub-activity's own start, duration and
                        // quantity, with alpha 1 so no curve is applied. accqtty restarts at 0 for
                        // each repetition.
                        if (activity.GetSubActivity(iact).Tpcexecuted >= 99.99) continue;
                        begin = activity.Getstartdate(iact);
                        duration = activity.GetsubactDur(iact);
                        actuality = activity.GetsubactRealDur(iact);
                        alpha = 1d;
                        accqtty += activity.SubActQuantitybyIFC(iact);
                    }


                    var resconsuption = activity.GetResourceConsuption(res);


                    // Walks TimeLapse calendar days from the start. Marked days and continuous
                    // gaps are skipped without advancing 'day', so the curve counts working days
                    // only.
                    for (var dd = 0; dd < actuality; dd++)
                    {
                        if (!(activity.IsMarked(begin) || activity.IsInContiniousGap(begin)))
                        {
                            // Linear daily share: 100 units × 0.5 per unit / 10 days = 5 per day.
                            var itemcost = accqtty * resconsuption / duration;

                            if (Array.IndexOf(Smart.Objetos.Variables.CapitulosJornadaTipo, res.Chapter) >= 0)
                            {
                                // For chapters in CapitulosJornadaTipo the amount is expressed in
                                // workdays: 5 / 8 hours per day = 0.625. A null WorkByDay counts
                                // as 1.
                                itemcost /= res.WorkByDay ?? 1;
                            }

                            if (nonlinear && alpha < 1d && duration > 1)
                            {
                                itemcost *= f * (Math.Pow(day, g) -
                                                 Math.Pow(day - 1, g)) * duration;
                            }


                            res.RealConsumption += itemcost;

                            if (intchapter)
                            {
                                itemcost = Math.Ceiling(itemcost);
                            }

                            res.Consumption += itemcost;



                            // Amounts from different activities falling on the same date are added
                            // together.
                            if (RealConsuption.ContainsKey(begin))
                            {
                                RealConsuption[begin] += itemcost;
                            }
                            else
                            {
                                RealConsuption.Add(begin, itemcost);
                            }
                            day++;


                        }

                        begin = begin.AddDays(1);
                    }
                }
            }

            return RealConsuption;

        }

        /// <summary>
        /// Outlines each empty classification field in red and sets EverythingOK. Type is
        /// highlighted but not required. Status, ProjectName, Group and SubGroup must be non-empty.
        /// </summary>
        private void FormatControls()
        {
            // Before any connection there is no project to validate, so EverythingOK keeps its
            // default of false.
            if (CurrentProject == null)
            {
                return;
            }

            EverythingOK = true;

            bd_status.BorderBrush = CurrentProject.Status == "" ? Brushes.Red : Brushes.Transparent;
            bd_type.BorderBrush = CurrentProject.Type == "" ? Brushes.Red : Brushes.Transparent;
            bd_Group.BorderBrush = CurrentProject.Group == "" ? Brushes.Red : Brushes.Transparent;
            bd_SubGroup.BorderBrush = CurrentProject.SubGroup == "" ? Brushes.Red : Brushes.Transparent;

            if (CurrentProject.Status == "" || CurrentProject.ProjectName == "" || CurrentProject.Group == "" || CurrentProject.SubGroup == "")
            {
                EverythingOK = false;
            }



        }
    }
}
