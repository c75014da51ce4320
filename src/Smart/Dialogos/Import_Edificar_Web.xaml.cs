/*
 * Dialog for the Edificar Web import with two modes. In login mode it shows a URL and token loaded
 * from an encrypted XML file in the app data folder and saves them again on Connect. In
 * project-selection mode it turns a flat list of company/work rows into a deduplicated, sorted
 * company grid. Selecting a company fills the works grid and sets the global currency. The caller
 * reads DialogResult, url, token, Sel_Empresa, Sel_Obra and Importar_PBasico_Actual after the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Xml;
using Smart.Objetos;
using Lanravio.Objetos;
using Lanravio.Dialogos;
using static Lanravio.Objetos.Process_Edificar_Web;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para Import_Edificar_Web.xaml
    /// </summary>
    public partial class Import_Edificar_Web : Window
    {
        public string Sel_Empresa = null;
        public string Sel_Obra = null;
        public bool Importar_PBasico_Actual = false;
        /// <summary>
        /// Filled from the saved file in login mode, and from the text boxes when Connect is
        /// clicked.
        /// </summary>
        public string url, token;

        /// <summary>
        /// The constructor acts only on LogiIn and ProjectSelection; any other value leaves both
        /// grids at their XAML visibility.
        /// </summary>
        public enum ViewMode { LogiIn, ProjectSelection, ObraSelection, Frente }

        private List<Empresa> ListEmpresas = new List<Empresa>();
        private List<Obra> ListObras = new List<Obra>();
        /// <summary>
        /// Each entry carries both company and work fields, so one company repeats once for each of
        /// its works.
        /// </summary>
        public List<Code_Name> List_Empresas_Obras;

        public Import_Edificar_Web(List<Code_Name> list_empresas_obras, ViewMode viewMode)
        {
            this.InitializeComponent();
            this.DataContext = this;
            this.Owner = Application.Current.MainWindow;

            this.List_Empresas_Obras = list_empresas_obras;

            if (viewMode == ViewMode.LogiIn)
            {
                Load_EdificarWeb_Fields();
                this.tb_url.Text = url;
                this.tb_token.Text = token;
                this.gLogin.Visibility = Visibility.Visible;
                this.gProjects.Visibility = Visibility.Hidden;
            }

            if (viewMode == ViewMode.ProjectSelection)
            {
                // Projects every row to a company, which gives duplicates; for example, rows
                // (E1,O1), (E1,O2), (E2,O3) give E1, E1, E2 before grouping.
                this.ListEmpresas = this.List_Empresas_Obras
                    .Select(x => new Empresa
                    {
                        id_empresa = x.id_empresa,
                        cod_empresa = x.cod_empresa,
                        nom_empresa = x.nom_empresa,
                        moneda = x.moneda
                    })
                    .ToList();

                // Keeps the first row for each cod_empresa, so E1, E1, E2 becomes E1, E2.
                this.ListEmpresas = this.ListEmpresas.GroupBy(p => p.cod_empresa)
                                                        .Select(g => g.First())
                                                        .ToList();

                this.gLogin.Visibility = Visibility.Hidden;
                this.gProjects.Visibility = Visibility.Visible;

                this.ListEmpresas.Sort((a, b) =>
                {
                    // Compares numerically when both IDs parse, so "2" sorts before "10";
                    // otherwise it falls back to an ordinal, case-insensitive text compare.
                    if (int.TryParse(a.id_empresa, out int idA) & int.TryParse(b.id_empresa, out int idB))
                    {
                        return idA.CompareTo(idB);
                    }
                    return string.Compare(a.id_empresa, b.id_empresa, StringComparison.OrdinalIgnoreCase);
                });

                this.dg_Empresas.ItemsSource = this.ListEmpresas;
                // Selecting the first row raises dg_Empresas_SelectionChanged, which fills the
                // works grid without any user action.
                this.dg_Empresas.SelectedIndex = 0;
            }
        }

        private void Load_EdificarWeb_Fields()
        {
            string path = Variables.AppDataFolder + "EdificarWeb_Fields.xml";

            try
            {
                XmlDocument xDoc = new XmlDocument();
                // Any failure here, such as a missing file, malformed XML or a decryption error,
                // falls through to the catch.
                xDoc.Load(path);
                var xSettings = xDoc["Settings"];

                if (xSettings == null) { return; }

                // A missing element gives an empty string, which is still passed through
                // decryption.
                url = xSettings["url"] != null ? xSettings["url"].FirstChild?.Value : "";
                url = Proyect.Desencriptar(Variables.CriptKey, url);

                token = xSettings["token"] != null ? xSettings["token"].FirstChild?.Value : "";
                token = Proyect.Desencriptar(Variables.CriptKey, token);
            }
            catch
            {
                // Rewrites the settings file so the next load finds a valid document; the checkbox
                // state decides whether the current values or empty strings are stored.
                Save_EdificarWeb_Fields();
            }
        }

        private void Save_EdificarWeb_Fields()
        {
            string path = Variables.AppDataFolder + "EdificarWeb_Fields.xml";

            // Encriptar url y token;
            string urlcript = url;
            string tokencript = token;

            try
            {
                // When credentials are not to be remembered, encrypted empty strings are written
                // instead, so the file still exists but holds no URL or token.
                if (cb_remember_credentials.IsChecked == false)
                {
                    urlcript = "";
                    tokencript = "";
                }

                XmlDocument xDoc = new XmlDocument();
                XmlNode xSettings = xDoc.CreateElement("Settings");
                xDoc.AppendChild(xSettings);
                AddTextNode(xDoc, xSettings, "url", Proyect.Encriptar(Variables.CriptKey, urlcript));
                AddTextNode(xDoc, xSettings, "token", Proyect.Encriptar(Variables.CriptKey, tokencript));

                xDoc.Save(path);
            }
            catch
            {
            }
        }

        private void dg_Empresas_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (dg_Empresas == null || dg_Empresas.SelectedItem == null) { return; }
            this.Sel_Empresa = ((Empresa)dg_Empresas.SelectedItem).cod_empresa;

            // Keeps only the rows of the selected company and then deduplicates them by cod_obra,
            // the same way companies are deduplicated.
            this.ListObras = this.List_Empresas_Obras
                    .Where(x => x.cod_empresa == this.Sel_Empresa)
                    .Select(x => new Obra
                    {
                        cod_obra = x.cod_obra,
                        nom_obra = x.nom_obra,
                        fec_obra = x.fec_obra
                    })
                    .ToList();

            this.ListObras = this.ListObras.GroupBy(p => p.cod_obra)
                                                .Select(g => g.First())
                                                .ToList();

            this.ListObras.Sort((a, b) =>
            {
                if (int.TryParse(a.id_obra, out int idA) & int.TryParse(b.id_obra, out int idB))
                {
                    return idA.CompareTo(idB);
                }
                return string.Compare(a.id_obra, b.id_obra, StringComparison.OrdinalIgnoreCase);
            });

            // Set Empresa Currency
            Variables.DDBB_Currency = ((Empresa)dg_Empresas.SelectedItem).moneda;

            this.dg_Obras.ItemsSource = this.ListObras;
            // Selecting the first work raises dg_Obras_SelectionChanged, which sets Sel_Obra.
            this.dg_Obras.SelectedIndex = 0;
        }

        private void dg_Obras_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (dg_Obras == null || dg_Obras.SelectedItem == null) { return; }
            this.Sel_Obra = ((Obra)dg_Obras.SelectedItem).cod_obra;
        }

        public class Empresa
        {
            public string id_empresa { get; set; }
            public string cod_empresa { get; set; }
            public string nom_empresa { get; set; }
            public string moneda { get; set; }
        }

        public class Obra
        {
            public string id_obra { get; set; }
            public string cod_obra { get; set; }
            public string nom_obra { get; set; }
            public DateTime fec_obra { get; set; }
        }

        private static void AddTextNode(XmlDocument doc, XmlNode main, string name, string value)
        {
            var node = doc.CreateElement(name);
            main.AppendChild(node);

            // The initial text is replaced on the next line, so the element's content is value and
            // not name.
            var textNode = doc.CreateTextNode(name);
            textNode.Value = value;
            node.AppendChild(textNode);
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            this.url = this.tb_url.Text;
            this.token = this.tb_token.Text;
            // Reads cb_remember_credentials to decide whether to persist the values just copied
            // from the text boxes.
            this.Save_EdificarWeb_Fields();
            DialogResult = true;
            Close();
        }

        private void Open_Project(object sender, RoutedEventArgs e)
        {
            // Reads the current selection again; with no work selected the dialog stays open.
            this.Sel_Obra = (this.dg_Obras.SelectedItem as Obra)?.cod_obra;
            if (this.Sel_Obra == null) { return; }

            DialogResult = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Any close that did not come through Connect or Open_Project, such as the title-bar
            // button, is reported as false.
            if (DialogResult != true)
            {
                DialogResult = false;
            }

            // Captured on every close in either mode, so the caller sees the radio button's final
            // state.
            this.Importar_PBasico_Actual = rb_precio_actual.IsChecked.Value;
        }

        private void bt_help_Click(object sender, RoutedEventArgs e)
        {
            List<Tuple<string, string>> list = new List<Tuple<string, string>>
            {
                Tuple.Create("Spanish", "Edificar_Web_SP.xps")
            };
            // Opens a non-modal help window listing a single Spanish document.
            var win = new ShowHelp($"Edificar Web ERP Integration Help", list);
            win.Show();
        }
    }
}
