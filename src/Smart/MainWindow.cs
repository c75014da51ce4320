using System.Windows;

namespace Smart
{
    /// <summary>
    /// Lógica de interacción para MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Parameterless callback type for when printing completes; it carries no result or status.
        /// </summary>
        public delegate void PrintEventCompleteDelegate();
    }
}
