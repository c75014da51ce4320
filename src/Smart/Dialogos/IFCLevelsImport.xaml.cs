/*
 * Window listing IFC levels in a grid so the user can choose how a model is imported; Import
 * records whether the import button closed it. Closing, by button or otherwise, is refused while
 * the model is new and its name matches one already in the project.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Smart.Objetos;

namespace Smart.Dialogos
{
    public partial class IFCLevelsImport : Window
    {
        public bool Import = false;
        public bool Embedded = false;

        readonly IFCModel IFCModel;

        readonly Proyect Project;

        public IFCLevelsImport(List<IFCLevel> Levels, IFCModel model, Proyect project)
        {
            InitializeComponent();
            dg_levels.ItemsSource = Levels;
            IFCModel = model;
            Project = project;
            Owner = Application.Current.MainWindow;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Import = sender == bt_import;
            if (!CheckFileName())
            {
                return;
            }

            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!CheckFileName())
            {
                e.Cancel = true;
            }
        }

        private bool CheckFileName()
        {
            // The IsNew test sits in the loop condition, so a model that is not new skips the
            // search and always passes.
            for (int i = 0; IFCModel.IsNew && i < Project.IFCModels.Count; i++)
            {
                if (Project.IFCModels[i].Name == IFCModel.Name)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
