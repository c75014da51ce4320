/*
 * Fills the about window's version text with a fixed prefix, followed by the file version read
 * from the file of the running assembly.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para info.xaml
    /// </summary>
    public partial class Info : Window
    {
        public Info()
        {
            InitializeComponent();

            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string version = fvi.FileVersion;
            rVersion.Text = "2027-" + version;
        }
    }
}
