/*
 * Collects one comment and its status in a modal window. The constructor fills both status combo
 * boxes from BCF_Manager.list_status, and picking an entry copies its text into the matching text
 * box. The Accept button closes the window only once the comment and its status hold text. The
 * outcome is left in the public AcceptTopic flag, which can still be read after the window has
 * closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanravio.Dialogos
{
    /// <summary>
    /// Lógica de interacción para BCF_Manager_Comment.xaml
    /// </summary>
    public partial class BCF_Manager_Comment : Window
    {
        /// <summary>
        /// Default false and set only by Validate_Dialog, so closing the window without a
        /// successful Accept leaves it false.
        /// </summary>
        public bool AcceptTopic;

        public Xbim.BCF.XMLNodes.BCFDocumentReference dr;
        public System.Collections.ObjectModel.ObservableCollection<System.Windows.Media.Imaging.BitmapImage> Limages = new System.Collections.ObjectModel.ObservableCollection<System.Windows.Media.Imaging.BitmapImage>();

        public BCF_Manager_Comment()
        {
            InitializeComponent();
            tb_Comment.Focus();

            //Load combobox
            this.cb_Comment_Status.ItemsSource = BCF_Manager.list_status;
            this.cb_Verbal_Comment_Status.ItemsSource = BCF_Manager.list_status;
        }

        #region **************************** Form control methods ******************************

        //Data validation
        private void Validate_Dialog()
        {
            // Both texts are trimmed, so a field holding only spaces counts as empty; the verbal
            // status box is not checked.
            AcceptTopic = (tb_Comment.Text.Trim().Length != 0) && (tb_Comment_Status.Text.Trim().Length != 0);
        }

        #endregion

        #region **************************** Form buttons - Accept ******************************
        private void Accept_Comment_Click(object sender, RoutedEventArgs e)
        {
            Validate_Dialog();
            if (AcceptTopic)
            {
                this.Close();
            }
            else
            {
                MessageBox.Show("There're some fields not filled correctly.\nPlease, check the form.", "BCF comment error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion

        #region **************************** Field highlighting and combobox selection ******************************

        private void tb_Comment_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tbx = (TextBox)sender;
            // Yellow marks an empty or whitespace-only field, light yellow a filled one.
            tbx.Background = tbx.Text.Trim().Length == 0 ? Brushes.Yellow : Brushes.LightYellow;
        }

        private void cb_Comment_Status_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Validation reads the text box, not the combo box, so a chosen status counts only
            // once it is copied here.
            this.tb_Comment_Status.Text = this.cb_Comment_Status.SelectedItem.ToString();
        }

        private void cb_Comment_Verbal_Status_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.tb_Comment_Verbal_Status.Text = this.cb_Verbal_Comment_Status.SelectedItem.ToString();
        }
        #endregion
    }
}
