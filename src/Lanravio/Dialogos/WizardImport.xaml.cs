/*
 * Runs a two-step import dialog: step one chooses between a demo project, the IFC wizard or a
 * classification system, and step two lists classification XML files to pick from. The constructor
 * either starts at step one or, given a list, goes straight to step two. Next writes the chosen
 * mode into static flags on Smart.Objetos.Variables and, for the two non-demo options, rebuilds
 * the shared list of available classifications from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para WizardImport.xaml
    /// </summary>
    public partial class WizardImport : Window
    {
        /// <summary>
        /// The caller reads this after the window closes; only the demo option and
        /// FinishClassification set it, so it stays null otherwise.
        /// </summary>
        public Smart.Objetos.Proyect ProjectResult;
        public WizardImport(List<Smart.Objetos.Variables.Classification> classification)
        {
            InitializeComponent();
            Owner = System.Windows.Application.Current.MainWindow;
            // A null list means no classifications are known yet, so the wizard starts at the mode
            // choice and hides the grid's second column.
            if (classification == null)
            {
                this.Step01.Visibility = Visibility.Visible;
                this.Step02.Visibility = Visibility.Collapsed;
                dgClassification.Columns[1].Visibility = Visibility.Collapsed;
            }
            else
            {
                this.Step01.Visibility = Visibility.Collapsed;
                this.Step02.Visibility = Visibility.Visible;
                this.dgClassification.ItemsSource = classification;
            }
        }


        void Next(object sender, RoutedEventArgs e)
        {
            // Demo option: sets the flags for a project built from codes, fills it with DemoData
            // and closes at once without touching the classification list.
            if (rbCustom.IsChecked == true)
            {
                Smart.Objetos.Variables.WizardFromIFC = false;
                Smart.Objetos.Variables.CreateProyectFromACodes = true;
                Smart.Objetos.Proyect p = new Smart.Objetos.Proyect();
                p.DemoData();
                ProjectResult = p;
                Close();
                return;
            }
            else
            {
                Smart.Objetos.Variables.WizardFromIFC = true;
                Smart.Objetos.Variables.CreateProyectFromACodes = false;
                // The shared list is replaced rather than appended to, so each pass holds only the
                // files now on disk.
                Smart.Objetos.Variables.ListaDeClasificacionesDisponibles = new List<Smart.Objetos.Variables.Classification>();

                if (rbIFC.IsChecked == true || rbClassification.IsChecked == true)
                {
                    System.Reflection.Assembly thisExe;
                    thisExe = System.Reflection.Assembly.GetEntryAssembly();
                    // GetEntryAssembly can return null outside a normal executable launch, so the
                    // folder then falls back to one relative to the current directory;
                    // Directory.GetFiles throws if the folder doesn't exist.
                    string file = thisExe?.Location;
                    if (file != null)
                        file = System.IO.Path.GetDirectoryName(file) + "\\ClassificationSystems\\";
                    else
                        file = ".\\ClassificationSystems\\";

                    string[] Files = System.IO.Directory.GetFiles(file, "*.xml");
                    for (int fileIndex = 0; fileIndex < Files.Length; fileIndex++)
                    {
                        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                        doc.Load(Files[fileIndex]);
                        System.Xml.XmlNode xmlNode = doc.DocumentElement;
                        // Each XML needs a System attribute on its root, an Edition attribute on
                        // the root's first child and a Language attribute on its third child; a
                        // missing node or attribute throws and stops the load.
                        Smart.Objetos.Variables.ListaDeClasificacionesDisponibles.Add(new Smart.Objetos.Variables.Classification
                        {
                            Name = System.IO.Path.GetFileNameWithoutExtension(Files[fileIndex]),
                            Path = Files[fileIndex],
                            System = xmlNode.Attributes["System"].Value,
                            Version = xmlNode.ChildNodes[0].Attributes["Edition"].Value,
                            Language = xmlNode.ChildNodes[2].Attributes["Language"].Value
                        });
                    }
                    dgClassification.ItemsSource = Smart.Objetos.Variables.ListaDeClasificacionesDisponibles;
                }
                // The IFC option closes with ProjectResult still null, leaving WizardFromIFC as
                // the only sign of this outcome.
                if (rbIFC.IsChecked == true)
                {
                    Smart.Objetos.Variables.WizardFromIFC = true;
                    Close();
                    return;
                }
                if (rbClassification.IsChecked == true)
                {
                    Smart.Objetos.Variables.WizardFromIFC = false;
                    Step01.Visibility = Visibility.Collapsed;
                    Step02.Visibility = Visibility.Visible;
                }
            }


        }

        private void FinishClassification(object sender, RoutedEventArgs e)
        {
            // Finishing with no row selected does nothing and keeps the window open.
            if (dgClassification.SelectedItem == null) return;
            string path = ((Smart.Objetos.Variables.Classification)dgClassification.SelectedItem).Path;
            ProjectResult = Smart.Objetos.Proyect.LoadFromClassification(path);
            Close();
        }
    }
}
