/*
 * Confirmation dialog owned by the main window. Res becomes true only when its button is clicked,
 * so closing the window any other way leaves Res false.
 */
using Smart.Objetos;
using System.Windows;

namespace Smart.Dialogos
{
    /// <summary>
    /// Lógica de interacción para ControlTemplate.xaml
    /// </summary>
    public partial class ControlTemplate : Window
    {
        public bool Res = false;

        public ControlTemplate()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Res = true;
            Close();
        }

    }
}
