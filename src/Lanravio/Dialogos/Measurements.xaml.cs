/*
 * A WPF dialog that collects measured 3D points with their lengths and areas into a grid, warns
 * when the points no longer lie in one plane, and builds quantity lines for the selected activity.
 * Callers push points through Add, which appends a Measure, retests planarity over every point so
 * far and rebinds the grid. A context menu copies a grid cell's value into one of the dimension
 * boxes. Their TextChanged handler then recomputes the total, guarded by IsModifing. Closing only
 * hides the window, so the collected points survive between uses.
 */
using HelixToolkit.Wpf;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para Measurements.xaml
    /// </summary>
    public partial class Measurements : Window
    {
        /// <summary>
        /// Bound to the grid; a List raises no change notifications, so every change is followed by
        /// rebinding ItemsSource.
        /// </summary>
        public readonly List<Measure> ListaPuntos = new List<Measure>();
        private Smart.Objetos.Activity selectedActivity;
        /// <summary>
        /// Set while text boxes are written in code, so tb_TextChanged ignores those writes.
        /// </summary>
        private bool IsModifing;

        public Measurements()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            dg_measures.ItemsSource = ListaPuntos;
            // Fills the default line values with the change handler suppressed.
            Clear_Line();
        }
        public Smart.Objetos.Activity SelectedActivity
        {
            get { return selectedActivity; }
            set
            {
                if (selectedActivity == value)
                    return;

                selectedActivity = value;
            }
        }

        /// <summary>
        /// Order is 1-based in insertion order, so the third point gets Order 3. The polygon is
        /// rebuilt from all stored points on each call.
        /// </summary>
        public void Add(Point3D p, double LP, double LA, double AZ, double AX, double AY, double AProyected)
        {

            Polygon3D polygon3D = new Polygon3D();

            bool IsPlanar = true;

            Measure m = new Measure()
            {
                Order = ListaPuntos.Count() + 1,
                PointX = p.X,
                PointY = p.Y,
                PointZ = p.Z,
                Length_Partial = LP,
                Length_Acumulated = LA,
                AreaZ = AZ,
                AreaX = AX,
                AreaY = AY,
                AreaProyected = AProyected
            };
            ListaPuntos.Add(m);
            foreach (Measure v3d in ListaPuntos)
            {
                Point3D p3d = new Point3D()
                {
                    X = v3d.PointX,
                    Y = v3d.PointY,
                    Z = v3d.PointZ,
                };

                polygon3D.Points.Add(p3d);
            }


            // With fewer than three points the set counts as planar and the warning stays hidden.
            if (ListaPuntos.Count >= 3)
            {
                IsPlanar = polygon3D.IsPlanar();
            }

            Warning.Visibility = !IsPlanar ? Visibility.Visible : Visibility.Collapsed;


            #region Refresh Table

            // Resetting to null first forces the grid to re-read the list.
            dg_measures.ItemsSource = null;
            dg_measures.ItemsSource = ListaPuntos;

            #endregion
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps this instance and ListaPuntos for reuse.
            e.Cancel = true;
            Visibility = Visibility.Hidden;
        }

        private void SendValueToLine(object sender, RoutedEventArgs e)
        {
            var cell = dg_measures.CurrentCell;
            // Display indexes 0 and 1 and the new-item placeholder row are skipped, so only
            // indexes 2 to 7 supply a value.
            if (cell.Column == null || cell.Column.DisplayIndex <= 1 || cell.Item.ToString() == "{NewItemPlaceholder}")
                return;

            double Value = 0;
            // DisplayIndex follows on-screen column order, so reordering columns changes which
            // Measure property is read; an index above 7 leaves Value at 0.
            switch (cell.Column.DisplayIndex)
            {
                case 1:
                    Value = ((Measure)cell.Item).PointZ;
                    break;
                case 2:
                    Value = ((Measure)cell.Item).Length_Partial;
                    break;
                case 3:
                    Value = ((Measure)cell.Item).Length_Acumulated;
                    break;
                case 4:
                    Value = ((Measure)cell.Item).AreaProyected;
                    break;
                case 5:
                    Value = ((Measure)cell.Item).AreaZ;
                    break;
                case 6:
                    Value = ((Measure)cell.Item).AreaX;
                    break;
                case 7:
                    Value = ((Measure)cell.Item).AreaY;
                    break;
            }

            // Parameters must match exactly, including "Heigth"; any other leaves all boxes
            // untouched. Setting Text triggers tb_TextChanged, which refreshes the total.
            switch ((sender as MenuItem).CommandParameter as string)
            {
                case "Length":
                    tb_Length.Text = Value.ToString("N2");
                    break;
                case "Width":
                    tb_Width.Text = Value.ToString("N2");
                    break;
                case "Heigth":
                    tb_Heigth.Text = Value.ToString("N2");
                    break;
                default:
                    return;
            }

        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsModifing)
                return;

            IsModifing = true;

            // An empty or unparsable box parses to 0.
            double.TryParse(tb_Repeats.Text, out double repeats);
            double.TryParse(tb_Length.Text, out double length);
            double.TryParse(tb_Width.Text, out double width);
            double.TryParse(tb_Heigth.Text, out double heigth);

            // Zero dimensions count as 1 but repeats does not: repeats 2, length 3, width empty,
            // height 4 gives 2×3×1×4 = 24.00, while repeats 0 gives 0.00.
            tb_Total.Text = (repeats * (length > 0 ? length : 1) * (width > 0 ? width : 1) * (heigth > 0 ? heigth : 1)).ToString("N2");
            // Zero repeats is highlighted because it zeroes the total.
            tb_Repeats.Foreground = repeats == 0 ? Brushes.Red : Brushes.Black;
            tb_Repeats.Background = repeats == 0 ? Brushes.Yellow : Brushes.White;
            IsModifing = false;
        }

        private void bt_clear_Click(object sender, RoutedEventArgs e)
        {
            Clear_Line();
        }

        private void bt_clear_grid_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Lanravio.Properties.Resources.Dialog_Measurements_Clean_Grid_Text_1,
                Lanravio.Properties.Resources.Dialog_Measurements_Clean_Grid_Cap,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            Clear_Grid();
        }

        /// <summary>
        /// Also hides the planarity warning, since no points remain.
        /// </summary>
        public void Clear_Grid()
        {
            Warning.Visibility = Visibility.Collapsed;
            ListaPuntos.Clear();
            dg_measures.ItemsSource = null;
            dg_measures.ItemsSource = ListaPuntos;
        }

        private void Clear_Line()
        {
            IsModifing = true;
            dg_measures.UnselectAllCells();
            tb_Repeats.Text = "1";
            tb_Length.Text = "";
            tb_Heigth.Text = "";
            tb_Width.Text = "";
            tb_Total.Text = 1.ToString("N2");
            IsModifing = false;
        }

        private void AddNewQttyLine(object sender, RoutedEventArgs e)
        {
            // Needs SelectedActivity to be set; a non-final activity gets a warning and nothing is
            // added.
            if (!SelectedActivity.IsFinal)
            {
                MessageBox.Show(Properties.Resources.Dialog_Measurement_Error_Text_1 + "\n" + Properties.Resources.Dialog_Measurement_Error_Text_2, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            double.TryParse(tb_Repeats.Text, out var repeats);
            double.TryParse(tb_Length.Text, out double length);
            double.TryParse(tb_Width.Text, out double width);
            double.TryParse(tb_Heigth.Text, out double heigth);

            // The width box goes to Wide and the height box to Width. Empty dimensions stay 0
            // here, unlike the 1 used for the displayed total.
            PropertyItemAssignment nPI = new PropertyItemAssignment()
            {
                ItemRepeats = repeats,
                Length = length,
                Wide = width,
                Width = heigth,
                Name = "No Description",
            };
            // Labels are numbered from the count before adding, so the first line gets 1.
            nPI.PropertyItem.EntityLabel = SelectedActivity.Quantities.Count() + 1;

            SelectedActivity.Quantities.Add(nPI);
            // Called after the add so the new line is included.
            SelectedActivity.UpdateConsumption();
        }
    }
}
