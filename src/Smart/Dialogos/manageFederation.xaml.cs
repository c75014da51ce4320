/*
 * Lists the project's non-federated IFC models in name order as check boxes, each holding its
 * model as DataContext. Toggling a box writes the new state straight to that model's
 * InFederattion, as it happens. Ok and Cancel then only set Result and close the window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;


using Smart.Objetos;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para ManageFederation.xaml
    /// </summary>
    
    public partial class ManageFederation : Window
    {
        Proyect Project;
        public bool Result;


        public ManageFederation(Proyect p)
        {
            InitializeComponent();
            Project = p;
            Fill();
        }

        void Fill() //Fill list with models
        {
            CheckBox cb;
            // i counts only the models actually added, so rows stay contiguous. For example, with
            // models A (federated), B and C, B goes in row 0 and C in row 1.
            int i = 0;
            foreach (IFCModel model in Project.IFCModels.OrderBy(x => x.Name))
            {
                if (!model.IsFederated)
                {
                    string label = model.Name;
                    cb = new CheckBox()
                    {
                        Content = label,
                        DataContext = model,
                        IsChecked = model.InFederattion ? true : false,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    RowDefinition rowdef = new RowDefinition()
                    {
                        Height = new GridLength(23, GridUnitType.Pixel)                       
                    };
                    // Adds one fixed 23-pixel row for each check box.
                    gr_models.RowDefinitions.Add(rowdef);
                    cb.Margin = new Thickness()
                    {
                        Left=10,                       
                    };
                    Grid.SetRow(cb, i);
                    Grid.SetColumn(cb, 0);
                    gr_models.Children.Add(cb);
                    
                    // The handlers are attached after IsChecked is set, so the initial state does
                    // not fire a write back to the model.
                    cb.Checked += CheckedChanged;
                    cb.Unchecked += CheckedChanged;
                    i++;
                }

            }

        }

        private void CheckedChanged(object sender, RoutedEventArgs e)
        {
            // The cast expects true or false, which are the two states the Checked and Unchecked
            // events report.
            bool r = (bool)((ToggleButton)sender).IsChecked;
            ((IFCModel)((FrameworkElement)sender).DataContext).InFederattion = r;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            Result = false;
            this.Close();
        }

        /// <summary>
        /// Result reports only which button closed the dialog; the check box changes have already
        /// been applied to the models.
        /// </summary>
        private void Ok(object sender, RoutedEventArgs e)
        {
            Result = true;
            this.Close();
        }
    }
}
