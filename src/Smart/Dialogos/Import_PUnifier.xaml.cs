/*
 * Dialog with four panels (login, project list, subproject list and field mapping), shown one at a
 * time according to the view mode the caller passes. Connection settings and field names are kept
 * in an XML settings file in the app-data folder. The constructor loads them before filling the
 * login boxes, and both connecting and saving the field panel write them back, with the URL and
 * token encrypted. The caller reads the public fields and the selected project or subproject after
 * the dialog returns with a true result.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows;
using static Lanravio.Objetos.Process_PUnifier;
using System.Windows.Controls;
using Smart.Objetos;

namespace Smart.Dialogos
{
    public partial class Import_PUnifier : Window
    {
        /// <summary>
        /// Public so the caller can read the values after the dialog closes; they stay empty
        /// strings until loaded from the settings file.
        /// </summary>
        public string Url = "";
        public string Token = "";
        public string bproccess = "";
        public string ResId = "";
        public string ResUnit = "";
        public string ResName = "";
        public string ResConsup = "";
        public string ResPrice = "";
        public string ResChapter = "";
        public string ActId = "";
        public string ActName = "";
        public string ActUnit = "";
        public string Actwpid = "";

        /// <summary>
        /// Full list given by the caller. The status and text filters always search this list, not
        /// the rows currently shown.
        /// </summary>
        private List<ProjectClassificacion> Projecs;
        public ProjectClassificacion Sel_Project;
        public ProjectClassificacion Sel_SubProject;

        public enum ViewMode
        {
            LogiIn,
            ProjectSelection,
            SubProjectSelection
        }

        public Import_PUnifier(List<ProjectClassificacion> ListProject, List<string> Liststatus, ViewMode viewMode)
        {
            InitializeComponent();

            DataContext = this;

            Owner = Application.Current.MainWindow;
            // Must run before the login branch below, which copies the loaded Url and Token into
            // the text boxes.
            Load_Punifier_Fields();

            if (viewMode == ViewMode.LogiIn)
            {
                tb_url.Text = Url;
                tb_token.Text = Token;
                gLogin.Visibility = Visibility.Visible;
                gProjects.Visibility = Visibility.Hidden;
                gSubProjects.Visibility = Visibility.Hidden;
                gFields.Visibility = Visibility.Hidden;
            }

            if (viewMode == ViewMode.ProjectSelection)
            {
                Projecs = ListProject;
                dg_Projects.ItemsSource = ListProject;
                cb_status.ItemsSource = Liststatus;
                cb_status.SelectedIndex = 0;

                gLogin.Visibility = Visibility.Hidden;
                gProjects.Visibility = Visibility.Visible;
                gSubProjects.Visibility = Visibility.Hidden;
                gFields.Visibility = Visibility.Hidden;
            }
            else if (viewMode == ViewMode.SubProjectSelection)
            {
                Projecs = ListProject;
                dg_SubProjects.ItemsSource = ListProject;

                gLogin.Visibility = Visibility.Hidden;
                gProjects.Visibility = Visibility.Hidden;
                gSubProjects.Visibility = Visibility.Visible;
                gFields.Visibility = Visibility.Hidden;
            }
        }

        private void Changed_Status(object sender, SelectionChangedEventArgs e)
        {
            object status = ((ComboBox)sender).SelectedItem;

            if (status == null)
                return;

            // The literal "All" shows the unfiltered list; any other value keeps only projects
            // whose Status equals it exactly.
            if (status.ToString() == "All")
            {
                dg_Projects.ItemsSource = Projecs;
            }
            else
            {
                dg_Projects.ItemsSource = Projecs.FindAll(x => x.Status == status.ToString());
            }
        }

        private void tb_Project_Number_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Both boxes must match as case-sensitive substrings, and an empty box matches every
            // project. The filter starts from the full list, so it replaces any status filter
            // already applied.
            dg_Projects.ItemsSource = Projecs.FindAll(x => x.Id.Contains(tb_Project_Number.Text) && x.Name.Contains(tb_Project_Name.Text));
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved before closing so the next dialog opens with these values.
            Url = tb_url.Text;
            Token = tb_token.Text;

            Save_Punifier_Fields();

            DialogResult = true;
            Close();
        }

        private void Open_Project(object sender, RoutedEventArgs e)
        {
            Sel_Project = ((ProjectClassificacion)dg_Projects.SelectedItem);

            // Without a selection the dialog stays open and Sel_Project stays null.
            if (Sel_Project == null) return;

            DialogResult = true;
            Close();
        }

        private void Open_Package(object sender, RoutedEventArgs e)
        {
            Sel_SubProject = ((ProjectClassificacion)dg_SubProjects.SelectedItem);

            if (Sel_SubProject == null) return;

            DialogResult = true;
            Close();
        }

        private void Edit_Fields(object sender, RoutedEventArgs e)
        {
            // Copies the stored field names into the combo boxes and swaps the project panel for
            // the field panel; Save_Fields takes the reverse path.
            cb_bproccess.Text = bproccess;

            cb_ResId.Text = ResId;
            cb_ResUnit.Text = ResUnit;
            cb_ResName.Text = ResName;
            cb_ResConsup.Text = ResConsup;
            cb_ResPrice.Text = ResPrice;
            cb_ResChapter.Text = ResChapter;

            cb_ActId.Text = ActId;
            cb_ActName.Text = ActName;
            cb_ActUnit.Text = ActUnit;
            cb_Actwpid.Text = Actwpid;

            gProjects.Visibility = Visibility.Hidden;
            gFields.Visibility = Visibility.Visible;
        }

        private void Save_Fields(object sender, RoutedEventArgs e)
        {
            bproccess = cb_bproccess.Text;

            ResId = cb_ResId.Text;
            ResUnit = cb_ResUnit.Text;
            ResName = cb_ResName.Text;
            ResConsup = cb_ResConsup.Text;
            ResPrice = cb_ResPrice.Text;
            ResChapter = cb_ResChapter.Text;

            ActId = cb_ActId.Text;
            ActName = cb_ActName.Text;
            ActUnit = cb_ActUnit.Text;
            Actwpid = cb_Actwpid.Text;

            // Writes the whole file, including the current Url and Token, not only the field
            // names.
            Save_Punifier_Fields();

            gProjects.Visibility = Visibility.Visible;
            gFields.Visibility = Visibility.Hidden;
        }

        private void Load_Punifier_Fields()
        {
            // Plain concatenation, so AppDataFolder must already end with a path separator.
            string filename = Variables.AppDataFolder + "Punifier_Fields.xml";

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(filename);

                // A root other than Settings returns early, keeping the defaults without rewriting
                // the file.
                XmlNode node = doc["Settings"];
                if (node == null)
                    return;

                // A missing url or token element gives an empty string before decryption, while an
                // element with no text gives null.
                Url = node["url"] != null ? node["url"].FirstChild?.Value : "";
                Url = Proyect.Desencriptar(Variables.CriptKey, Url);

                Token = node["token"] != null ? node["token"].FirstChild?.Value : "";
                Token = Proyect.Desencriptar(Variables.CriptKey, Token);

                // The remaining settings fall back to their current values when their element is
                // absent.
                bproccess = node["bpname"] != null ? node["bpname"].FirstChild?.Value : bproccess;

                ResId = node["resourceId"] != null ? node["resourceId"].FirstChild?.Value : ResId;
                ResUnit = node["resourceUnit"] != null ? node["resourceUnit"].FirstChild?.Value : ResUnit;
                ResName = node["resourceName"] != null ? node["resourceName"].FirstChild?.Value : ResName;
                ResConsup = node["resourceConsumption"] != null ? node["resourceConsumption"].FirstChild?.Value : ResConsup;
                ResPrice = node["resourcePrice"] != null ? node["resourcePrice"].FirstChild?.Value : ResPrice;
                ResChapter = node["resourceChapter"] != null ? node["resourceChapter"].FirstChild?.Value : ResChapter;

                ActId = node["activityId"] != null ? node["activityId"].FirstChild?.Value : ActId;
                ActName = node["activityName"] != null ? node["activityName"].FirstChild?.Value : ActName;
                ActUnit = node["activityUnit"] != null ? node["activityUnit"].FirstChild?.Value : ActUnit;
                Actwpid = node["activityWpid"] != null ? node["activityWpid"].FirstChild?.Value : Actwpid;
            }
            catch
            {
                // Any failure, such as a missing or malformed file, writes a new file from the
                // values held at that point, which may include some already loaded.
                Save_Punifier_Fields();
            }
        }

        private void Save_Punifier_Fields()
        {
            string filename = Variables.AppDataFolder + "Punifier_Fields.xml";

            try
            {
                XmlDocument doc = new XmlDocument();
                // Builds the document from scratch, so the saved file contains only these
                // elements, in this order.
                XmlNode main = doc.CreateElement("Settings");
                doc.AppendChild(main);

                AddTextNode(doc, main, "url", Proyect.Encriptar(Variables.CriptKey, Url));
                AddTextNode(doc, main, "token", Proyect.Encriptar(Variables.CriptKey, Token));

                AddTextNode(doc, main, "bpname", bproccess);

                AddTextNode(doc, main, "resourceId", ResId);
                AddTextNode(doc, main, "resourceUnit", ResUnit);
                AddTextNode(doc, main, "resourceName", ResName);
                AddTextNode(doc, main, "resourceConsumption", ResConsup);
                AddTextNode(doc, main, "resourcePrice", ResPrice);
                AddTextNode(doc, main, "resourceChapter", ResChapter);
                // These two elements are written with fixed values equal to their names.
                AddTextNode(doc, main, "uuu_tab_id", "uuu_tab_id");
                AddTextNode(doc, main, "wpid", "wpid");

                AddTextNode(doc, main, "activityId", ActId);
                AddTextNode(doc, main, "activityName", ActName);
                AddTextNode(doc, main, "activityUnit", ActUnit);
                AddTextNode(doc, main, "activityWpid", Actwpid);

                // Any error here, in encryption or in writing, is swallowed, so a failed save is
                // silent.
                doc.Save(filename);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each value becomes the text of its own child element. The text node is created with the
        /// name and then given the value, so only the value is saved.
        /// </summary>
        private static void AddTextNode(XmlDocument doc, XmlNode main, string name, string value)
        {
            XmlNode node = doc.CreateElement(name);
            main.AppendChild(node);
            XmlNode text = doc.CreateTextNode(name);
            text.Value = value;
            node.AppendChild(text);
        }
    }
}
