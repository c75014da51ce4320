/*
 * Asks for a project ID and a name before a new BCF is created. The Create button closes the
 * window only when both fields hold text, and it leaves the result in the public AcceptBCF flag.
 * Each of the two fields turns yellow while empty and light yellow once it holds text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para BCF_Manager_New.xaml
    /// </summary>
    public partial class BCF_Manager_New : Window
    {
        /// <summary>
        /// Stays false unless Create passes its check, so closing the window any other way leaves
        /// it false.
        /// </summary>
        public bool AcceptBCF;

        #region **************************** Form control methods ******************************
        public BCF_Manager_New()
        {
            InitializeComponent();
        }
        #endregion

        #region **************************** Form buttons - Create ******************************
        private void Create_BCF_Click(object sender, RoutedEventArgs e)
        {
            // Trimming means a field holding only spaces is treated as empty.
            if (tb_Project_ID.Text.Trim().Length == 0 || tb_Project_Name.Text.Trim().Length == 0)
            {
                MessageBox.Show("There're some fields not filled correctly.\nPlease, check the form.", "BCF creation error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                // Set before Close, so the flag is already true by the time the window has closed.
                AcceptBCF = true;
                this.Close();
            }

        }
        #endregion

        #region **************************** Field highlighting ******************************

        private void tb_Project_ID_TextChanged(object sender, TextChangedEventArgs e)
        {
            tb_Project_ID.Background = tb_Project_ID.Text.Trim().Length == 0 ? Brushes.Yellow : Brushes.LightYellow;
        }
        private void tb_Project_Name_TextChanged(object sender, TextChangedEventArgs e)
        {
            tb_Project_Name.Background = tb_Project_Name.Text.Trim().Length == 0 ? Brushes.Yellow : Brushes.LightYellow;
        }

        private void tb_Extension_Schema_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
        #endregion
    }
}
